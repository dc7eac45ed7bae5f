/*
 * Tests one full load and unload. Loading must write the main and Visuals config files with every
 * entry, patch each listed game method under Plugin.GUID, and create the manager object with its
 * speedometer. Destroying the plugin's object must remove the patches and the manager.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class LoadTests : HostTest
{
    /// <summary>
    /// Reads the static fields of a type, public and private, through GetValue(null), and keeps
    /// only the config entries, so every setting declared there is checked without a list.
    /// </summary>
    private static IEnumerable<ConfigEntryBase> Entries(System.Type type) =>
        type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>();

    private static readonly (System.Type type, string method)[] PatchedMethods =
    {
        (typeof(Character), "Jump"), (typeof(Player), "SetControls"), (typeof(Humanoid), "UpdateBlock"),
        (typeof(Humanoid), "EquipItem"), (typeof(Humanoid), "UnequipItem"), (typeof(Character), "UpdateMotion"),
        (typeof(Character), "Damage"), (typeof(Character), "RPC_Damage"), (typeof(Character), "UpdateGroundContact"),
        (typeof(Character), "UpdateWater"), (typeof(Character), "UnderWorldCheck"), (typeof(VisEquipment), "UpdateEquipmentVisuals"),
        (typeof(ZNetView), "OnDestroy"), (typeof(ZNetView), "Awake"), (typeof(ObjectDB), "Awake"),
        (typeof(ZInput), "ResetKBMButtons"), (typeof(ZInput), "Load"), (typeof(ZInput), "Save"), (typeof(ZInput), "ApplyRebind"),
        (typeof(ZInput), "ResetToDefault"), (typeof(Valheim.SettingsGui.KeyboardMouseSettings), "SetupKeys"),
        (typeof(GameCamera), "UpdateCameraShake"),
    };

    /// <summary>
    /// GetPatchInfo is null for a method with no patches, which the `?? false` turns into false; a
    /// patch owned only by some other id also counts as not patched.
    /// </summary>
    private static bool Patched(System.Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains(Plugin.GUID) ?? false;

    [Fact]
    public void LoadWritesBothConfigsPatchesTheGameAndUnloadRemovesIt()
    {
        _ = Host;

        string main = File.ReadAllText(Path.Combine(ConfigDir, "ShieldSurfer.cfg"));
        // Every entry of the three config classes must appear as "Key = " in the main file.
        foreach (ConfigEntryBase entry in Entries(typeof(ConfigManager)).Concat(Entries(typeof(ShieldWearConfig))).Concat(Entries(typeof(ShieldSpeedConfig))))
            Assert.Contains($"{entry.Definition.Key} = ", main);
        Assert.Contains("ConfigSchemaVersion = 53", main);
        // Per-shield coast speeds go in their own section, with a ShieldWood key.
        Assert.Contains("[ShieldCoastSpeeds]", main);
        Assert.Contains("ShieldWood = ", main);
        string visuals = File.ReadAllText(Path.Combine(ConfigDir, "ShieldSurfer.Visuals.cfg"));
        Assert.Contains("[Placement]", visuals);
        foreach (ConfigEntryBase entry in Entries(typeof(VisualPlacementConfig)))
            Assert.Contains($"{entry.Definition.Key} = ", visuals);

        Assert.Contains(Log, l => l.Contains("Shield Surfer v1.0.6 loaded"));
        foreach (var (type, method) in PatchedMethods)
            Assert.True(Patched(type, method), $"{type.Name}.{method} is not patched");
        // UpdateMotion must have a prefix from this plugin in particular, not just any patch.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "UpdateMotion")).Prefixes, p => p.owner == Plugin.GUID);
        GameObject manager = GameObject.FindObjectsByType<ShieldSledManager>(FindObjectsSortMode.None).Single().gameObject;
        Assert.Equal("ShieldSledding_Manager", manager.name);
        Assert.NotNull(manager.GetComponent<SpeedometerHud>());

        // Destroying the plugin's GameObject unloads it. A destroyed Unity object tests false,
        // which is why Assert.False(manager) holds.
        Object.Destroy(Host.Plugin.gameObject);
        Assert.All(PatchedMethods, m => Assert.False(Patched(m.type, m.method), $"{m.type.Name}.{m.method} is still patched"));
        Assert.False(manager);
        Assert.Empty(GameObject.FindObjectsByType<ShieldSledManager>(FindObjectsSortMode.None));
    }
}
