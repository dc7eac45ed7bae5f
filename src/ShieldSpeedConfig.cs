/*
 * Binds and reads the sled coast speeds for each shield. Init creates a Skill0 and a Skill100
 * float entry under [ShieldCoastSpeeds] for each prefab in
 * ShieldSpeedRegistry.VanillaShieldPrefabs, with defaults scaled by that prefab's position in the
 * list. It also binds fallback entries and a free-form string for other shields. GetSkill0 and
 * GetSkill100 look a prefab up in the bound entries, then in the parsed string, then in the
 * fallbacks, and GetSoftCoast interpolates between the two by Blocking skill. Before Init runs,
 * every lookup returns the built-in constants.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Player soft-coast speed in m/s per shield type.
/// Vanilla shields: <prefab>_Skill0 / _Skill100 — speed goes Skill0 → Skill100 as Blocking goes 0 → 100.
/// Modded shields (fallback + CustomModdedSpeeds): Skill0 = baseline, Skill100 = full.
/// Each shield class has its own curve (wood is not the only fast shield).
/// </summary>
internal static class ShieldSpeedConfig {
    /// <summary>
    /// Built-in speeds for the first listed shield, where the tier factor is 1, and the final
    /// fallback while the modded entries are still unbound.
    /// </summary>
    private const float DefaultWoodSkill0 = 18f;
    private const float DefaultWoodSkill100 = 25f;
    private const float BestHardCapAtSkill100 = 40f;

    /// <summary>
    /// Both maps are keyed by exact vanilla prefab name and use the default case-sensitive
    /// comparer. Init clears and refills them, so running it again rebinds cleanly.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<float>> Skill0Entries = new();
    private static readonly Dictionary<string, ConfigEntry<float>> Skill100Entries = new();

    internal static ConfigEntry<float>? DefaultModdedSkill0;
    internal static ConfigEntry<float>? DefaultModdedSkill100;
    internal static ConfigEntry<string>? CustomModdedSpeeds;

    internal static void Init(ConfigFile config) {
        Skill0Entries.Clear();
        Skill100Entries.Clear();

        string[] prefabs = ShieldSpeedRegistry.VanillaShieldPrefabs;
        for (int index = 0; index < prefabs.Length; index++) {
            string prefab = prefabs[index];
            string label = GetDisplayName(prefab);
            // With 21 prefabs, index 10 gives factor 1.3, so Skill0 defaults to 23.4 and Skill100
            // to 32.5. Index 0 keeps 18 and 25, and the last index gives 28.8 and 40.
            float tierFactor = GetDefaultTierFactor(index, prefabs.Length);
            float skill0Default = RoundCoast(DefaultWoodSkill0 * tierFactor);
            float skill100Default = RoundCoast(DefaultWoodSkill100 * tierFactor);

            // The default applies only when the key is absent from the file; a stored value wins,
            // and BepInEx holds it within the 5–80 range.
            Skill0Entries[prefab] = config.Bind(
                "ShieldCoastSpeeds",
                prefab + "_Skill0",
                skill0Default,
                new ConfigDescription(
                    label + " — max sled speed at Blocking 0 (m/s). Prefab: " + prefab + ".",
                    new AcceptableValueRange<float>(5f, 80f)));

            Skill100Entries[prefab] = config.Bind(
                "ShieldCoastSpeeds",
                prefab + "_Skill100",
                skill100Default,
                new ConfigDescription(
                    label + " — max sled speed at Blocking 100 (m/s). Prefab: " + prefab + ".",
                    new AcceptableValueRange<float>(5f, 80f)));
        }

        DefaultModdedSkill0 = config.Bind(
            "ShieldCoastSpeeds",
            "DefaultModdedSkill0",
            DefaultWoodSkill0,
            new ConfigDescription(
                "Modded shields (fallback) — max sled speed at Blocking 0 (m/s).",
                new AcceptableValueRange<float>(5f, 80f)));

        DefaultModdedSkill100 = config.Bind(
            "ShieldCoastSpeeds",
            "DefaultModdedSkill100",
            DefaultWoodSkill100,
            new ConfigDescription(
                "Modded shields (fallback) — max sled speed at Blocking 100 (m/s).",
                new AcceptableValueRange<float>(5f, 80f)));

        // TryGetCustomSpeeds reads this raw string on every lookup, so a changed Value applies
        // without rebinding.
        CustomModdedSpeeds = config.Bind(
            "ShieldCoastSpeeds",
            "CustomModdedSpeeds",
            string.Empty,
            "Extra modded shields as Prefab:Skill0:Skill100 pairs. Example: MyShield:20:30,OtherShield:18:25");
    }

    /// <summary>
    /// Produces labels for the config descriptions; any name not listed comes back unchanged.
    /// </summary>
    internal static string GetDisplayName(string prefab) {
        return prefab switch {
            "ShieldWood" => "Wood",
            "ShieldWoodTower" => "Wood Tower",
            "ShieldBronzeBuckler" => "Bronze Buckler",
            "ShieldBoneTower" => "Bone Tower",
            "ShieldIronBuckler" => "Iron Buckler",
            "ShieldBanded" => "Banded",
            "ShieldIronSquare" => "Iron Square",
            "ShieldIronTower" => "Iron Tower",
            "ShieldSerpentscale" => "Serpent Scale",
            "ShieldSilver" => "Silver",
            "ShieldRoots" => "Shield of Roots",
            "ShieldBlackmetal" => "Black Metal",
            "ShieldBlackmetalTower" => "Black Metal Tower",
            "ShieldCarapace" => "Carapace",
            "ShieldCarapaceBuckler" => "Carapace Buckler",
            "ShieldFlametal" => "Flametal",
            "ShieldFlametalTower" => "Flametal Tower",
            "ShieldKnight" => "Knight",
            "ShieldGold" => "Nord Shield",
            "ShieldGoldBuckler" => "Nord Buckler",
            "ShieldGoldTower" => "Nord Greatshield",
            _ => prefab
        };
    }

    /// <summary>
    /// Lookup order: the bound vanilla entry, then a matching CustomModdedSpeeds pair, then the
    /// modded fallback. A vanilla name therefore ignores any custom pair with the same name.
    /// </summary>
    internal static float GetSkill0(string prefabName) {
        if (!string.IsNullOrEmpty(prefabName) && Skill0Entries.TryGetValue(prefabName, out ConfigEntry<float>? entry)) {
            return entry.Value;
        }

        if (!string.IsNullOrEmpty(prefabName) && TryGetCustomSpeeds(prefabName, out float skill0Custom, out _)) {
            return skill0Custom;
        }

        // The null-coalescing covers calls made before Init, when the fallback entry does not
        // exist yet.
        return DefaultModdedSkill0?.Value ?? DefaultWoodSkill0;
    }

    internal static float GetSkill100(string prefabName) {
        if (!string.IsNullOrEmpty(prefabName) && Skill100Entries.TryGetValue(prefabName, out ConfigEntry<float>? entry)) {
            return entry.Value;
        }

        if (!string.IsNullOrEmpty(prefabName) && TryGetCustomSpeeds(prefabName, out _, out float skill100Custom)) {
            return skill100Custom;
        }

        return DefaultModdedSkill100?.Value ?? DefaultWoodSkill100;
    }

    /// <summary>Soft-coast cap: minimum (Skill0) at 0 Blocking, maximum (Skill100) at 100 Blocking.</summary>
    internal static float GetSoftCoast(string prefabName, float skill01) {
        float skill0 = GetSkill0(prefabName);
        // Raising Skill100 to at least Skill0 keeps speed from dropping as skill rises: Skill0 30
        // with Skill100 20 gives a flat 30.
        float skill100 = Mathf.Max(skill0, GetSkill100(prefabName));
        // Example: 18 and 25 at Blocking factor 0.4 give 18 + 0.4 × 7 = 20.8. A factor outside 0–1
        // is clamped first.
        return Mathf.Lerp(skill0, skill100, Mathf.Clamp01(skill01));
    }

    private static bool TryGetCustomSpeeds(string prefabName, out float skill0, out float skill100) {
        skill0 = DefaultWoodSkill0;
        skill100 = DefaultWoodSkill100;
        string? raw = CustomModdedSpeeds?.Value;
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrEmpty(prefabName)) {
            return false;
        }

        // For "MyShield:20:30,OtherShield:18:25" this yields two entries, and a lookup for
        // myshield returns 20 and 30. Entries without exactly two colons are skipped. If a
        // matching entry fails to parse, the scan goes on to later entries, and the first one that
        // parses wins.
        foreach (string entry in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
            string[] parts = entry.Split(':');
            if (parts.Length != 3) {
                continue;
            }

            // The name match is case-insensitive and ignores surrounding spaces.
            if (!string.Equals(parts[0].Trim(), prefabName, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            // Decimals are read with a point in every culture, as commas separate the entries; the
            // outs are overwritten even on failure, but false is returned then.
            if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out skill0)
                && float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out skill100)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keep this in step with ShieldSpeedRegistry.GetShieldTierSpeedFactor, which uses the same
    /// 1-to-1.6 line. Index 0, or a list with a single entry, gives 1.
    /// </summary>
    private static float GetDefaultTierFactor(int index, int count) {
        int last = count - 1;
        if (last <= 0 || index <= 0) {
            return 1f;
        }

        float t = Mathf.Clamp01((float)index / last);
        return Mathf.Lerp(1f, 1.6f, t);
    }

    /// <summary>
    /// Rounds to one decimal place: 23.44 becomes 23.4.
    /// </summary>
    private static float RoundCoast(float value) {
        return Mathf.Round(value * 10f) / 10f;
    }

    /// <summary>Removes leftover keys from the previous wood-relative config layout.</summary>
    internal static void RemoveObsoleteShieldSpeedsSection(ConfigFile config) {
        // Automatic saving is switched off for the removals and restored in finally, even if a
        // removal throws.
        bool oldWriteEnabled = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try {
            // Removes each vanilla prefab name as a bare key in [ShieldSpeeds], plus the fixed
            // names below. Keys under [ShieldCoastSpeeds] are left untouched.
            foreach (string prefab in ShieldSpeedRegistry.VanillaShieldPrefabs) {
                config.Remove(new ConfigDefinition("ShieldSpeeds", prefab));
            }

            string[] obsoleteKeys = {
                "DefaultModdedSpeed",
                "CustomModdedSpeeds",
                "ShieldAesir",
                "ShieldNord",
                "ShieldNordBuckler",
                "ShieldNordTower"
            };
            foreach (string key in obsoleteKeys) {
                config.Remove(new ConfigDefinition("ShieldSpeeds", key));
            }
        }
        finally {
            config.SaveOnConfigSet = oldWriteEnabled;
        }
    }
}
