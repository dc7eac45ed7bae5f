// Stand-in for the BepInEx mod loader's plugin side: BaseUnityPlugin (Config, Logger, Info),
// the BepInPlugin attribute, PluginInfo and Paths (the host sets Paths.ConfigPath).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        private static string configPath;

        // The folder of the .cfg files; the host sets it, otherwise BepInEx/config under the working folder.
        public static string ConfigPath
        {
            get => configPath ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        // Created on first use, so that the host may set Paths.ConfigPath up to the plugin's Awake.
        public PluginInfo Info => info ??= new PluginInfo
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute."),
            Instance = this
        };

        public ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);

        public ConfigFile Config => config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
    }
}
