/*
 * Sets up a mod plugin in Awake: it loads settings from the main config and a separate visuals
 * file, initialises the shield speed registry, applies Harmony patches and key bindings, then
 * creates a manager object that survives scene loads. OnDestroy reverses this by shutting down
 * bindings, destroying the manager and removing the patches. RecordsManager appends each finished
 * run as one pipe-separated text line to a file in the config folder.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace ShieldSledding
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "ShieldSurfer";
        public const string NAME = "Shield Surfer";
        public const string VERSION = "1.0.6";
        
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        
        // Use an internal manager to handle lifecycle outside of specific Valheim objects
        private GameObject _manager;
        private Harmony _harmony;
        
        /// <summary>
        /// Falls back to false whenever the DebugLogging entry is null.
        /// </summary>
        internal static bool DebugLogEnabled => ConfigManager.DebugLogging?.Value ?? false;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            ConfigManager.Init(Config);
            VisualPlacementConfig.Init(new ConfigFile(
                Path.Combine(Paths.ConfigPath, "ShieldSurfer.Visuals.cfg"),
                saveOnInit: true,
                metadata: Info.Metadata));
            ShieldSpeedRegistry.Init();

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only patches
            // made under this id.
            _harmony = new Harmony(GUID);
            SledPatches.Apply(_harmony);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            SledBindings.Initialize();

            _manager = new GameObject("ShieldSledding_Manager");
            _manager.AddComponent<ShieldSledManager>();
            DontDestroyOnLoad(_manager);

            Logger.LogInfo($"Shield Surfer v{VERSION} loaded (quality-scaled stamina drain).");
        }

        void OnDestroy()
        {
            SledBindings.Shutdown();
            if (_manager != null)
            {
                Destroy(_manager);
                _manager = null;
            }
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }

    internal static class RecordsManager
    {
        private static string FilePath => Path.Combine(Paths.ConfigPath, "ShieldSledding_Records.json");

        internal static void SaveRun(SledRunRecord record)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (File.Exists(FilePath)) lines.AddRange(File.ReadAllLines(FilePath));
            // Numbers use two decimals, so a distance of 12.345 is written as 12.35.
            lines.Add($"{record.TimestampUtc}|{record.Distance:F2}|{record.MaxSpeed:F2}|{record.LongestJump:F2}");
            
            // Trim to a manageable size after adding the new record to preserve the latest history
            if (lines.Count > 200) lines.RemoveAt(0);
            
            // The whole file is rewritten on each save; with 200 lines stored, the new line makes
            // 201 and the oldest is dropped, leaving 200.
            File.WriteAllLines(FilePath, lines);
        }
    }
}
