/*
 * Binds and reads the durability wear multipliers for sledding under [ShieldWear]. There is one
 * entry per vanilla prefab with defaults from GetDefaultWear, a fallback for other shields, and a
 * Prefab:Wear string. GetWear checks these in that order, and ApplyCustomWear passes the string on
 * for ShieldSpeedRegistry's wear table. The Migrate methods rebind single entries and replace a
 * stored value with the current default only when it approximately equals a given older value; any
 * other stored value is kept.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Per-shield wear multiplier while sledding. Higher = faster durability loss.
/// </summary>
internal static class ShieldWearConfig {
    /// <summary>
    /// Keyed by exact vanilla prefab name, with case-sensitive lookups; Init clears and refills it.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<float>> Entries = new();

    internal static ConfigEntry<float>? DefaultModdedWear;
    internal static ConfigEntry<string>? CustomModdedWear;

    internal static void Init(ConfigFile config) {
        Entries.Clear();

        foreach (string prefab in ShieldSpeedRegistry.VanillaShieldPrefabs) {
            // Entries are limited to 0.1–10, so a bound wear value is never zero or negative.
            float defaultWear = GetDefaultWear(prefab);
            Entries[prefab] = config.Bind(
                "ShieldWear",
                prefab,
                defaultWear,
                new ConfigDescription(
                    "Durability wear multiplier while sledding. Higher = wears faster. Soft coast speeds are under [ShieldCoastSpeeds].",
                    new AcceptableValueRange<float>(0.1f, 10f)));
        }

        DefaultModdedWear = config.Bind(
            "ShieldWear",
            "DefaultModdedWear",
            1f,
            new ConfigDescription(
                "Wear multiplier for modded shields not listed above.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        // TryGetCustomWear reads this string on every call, and ApplyCustomWear reads it whenever
        // the registry rebuilds.
        CustomModdedWear = config.Bind(
            "ShieldWear",
            "CustomModdedWear",
            string.Empty,
            "Extra modded shields as PrefabName:Wear pairs. Example: MyShield:1.2,OtherShield:0.8");
    }

    /// <summary>
    /// A vanilla entry wins over a custom pair of the same name. An unknown name with no pair gets
    /// DefaultModdedWear, or 1 before Init.
    /// </summary>
    internal static float GetWear(string prefabName) {
        if (!string.IsNullOrEmpty(prefabName) && Entries.TryGetValue(prefabName, out ConfigEntry<float>? entry)) {
            return entry.Value;
        }

        if (!string.IsNullOrEmpty(prefabName) && TryGetCustomWear(prefabName, out float custom)) {
            return custom;
        }

        return DefaultModdedWear?.Value ?? 1f;
    }

    internal static void ApplyCustomWear(Dictionary<string, float> target) {
        // Hands the raw string, or an empty one before Init, to Utility.ParseCustomShieldSpeeds to
        // fill target.
        Utility.ParseCustomShieldSpeeds(CustomModdedWear?.Value ?? string.Empty, target);
    }

    private static bool TryGetCustomWear(string prefabName, out float wear) {
        // The out value starts at 1 for the no-match case, and the caller sees false then.
        wear = 1f;
        string? raw = CustomModdedWear?.Value;
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrEmpty(prefabName)) {
            return false;
        }

        // The first matching, parsable entry wins; matching is case-insensitive and decimals are
        // read with a point in every culture.
        foreach (string entry in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
            string[] parts = entry.Split(':');
            // "MyShield:1.2" gives 1.2. Entries without exactly one colon are skipped, and the
            // first matching entry that parses wins.
            if (parts.Length != 2) {
                continue;
            }

            if (!string.Equals(parts[0].Trim(), prefabName, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out wear)) {
                return true;
            }
        }

        return false;
    }

    internal static void MigrateLegacyWearDefaults(ConfigFile config) {
        foreach (string prefab in ShieldSpeedRegistry.VanillaShieldPrefabs) {
            float defaultWear = GetDefaultWear(prefab);
            float legacyDefault = GetLegacyDefaultWear(prefab);
            // Bind yields the entry holding the stored value, or the current default if the key is
            // new.
            ConfigEntry<float> entry = config.Bind(
                "ShieldWear",
                prefab,
                defaultWear);

            // Approximately tolerates float noise from the file. For example, ShieldWood stored at
            // 2.25 becomes 6, while 2.5 is kept. A chosen value that equals the older one is
            // replaced too.
            if (Mathf.Approximately(entry.Value, legacyDefault)) {
                entry.Value = defaultWear;
            }
        }
    }

    internal static void MigrateWoodWearDefault(ConfigFile config) {
        // ShieldWood moves from 3 to 6 only if it still holds exactly 3.
        MigrateWearIfPreviousDefault(config, "ShieldWood", 3f);
    }

    /// <summary>Moves early shields still on a previous wear default to the current one.</summary>
    internal static void MigrateEarlyShieldWearDoubling(ConfigFile config) {
        // Each prefab moves only from the value given: ShieldWoodTower 3.2 becomes 5.6, and
        // ShieldBanded 1 becomes 2.
        MigrateWearIfPreviousDefault(config, "ShieldWood", 3f);
        MigrateWearIfPreviousDefault(config, "ShieldWoodTower", 3.2f);
        MigrateWearIfPreviousDefault(config, "ShieldBoneTower", 2.25f);
        MigrateWearIfPreviousDefault(config, "ShieldBronzeBuckler", 1.75f);
        MigrateWearIfPreviousDefault(config, "ShieldBanded", 1f);
    }

    /// <summary>Moves tower shields still on a previous wear default to the current one.</summary>
    internal static void MigrateTowerWearAdvantage(ConfigFile config) {
        // ShieldWoodTower 6.4 becomes 5.6, and ShieldIronTower 0.9 becomes 0.75.
        MigrateWearIfPreviousDefault(config, "ShieldWoodTower", 6.4f);
        MigrateWearIfPreviousDefault(config, "ShieldBoneTower", 4.5f);
        MigrateWearIfPreviousDefault(config, "ShieldIronTower", 0.9f);
        MigrateWearIfPreviousDefault(config, "ShieldBlackmetalTower", 0.58f);
        MigrateWearIfPreviousDefault(config, "ShieldFlametalTower", 0.38f);
    }

    internal static void MigrateShieldRootsToSilverTier(ConfigFile config) {
        // Two values are checked, so either 0.28 or 0.30 becomes 0.65.
        MigrateWearIfPreviousDefault(config, "ShieldRoots", 0.28f);
        MigrateWearIfPreviousDefault(config, "ShieldRoots", 0.30f);
    }

    private static void MigrateWearIfPreviousDefault(ConfigFile config, string prefab, float previousDefault) {
        float currentDefault = GetDefaultWear(prefab);
        // Rebinding with the current default only creates the key if it is missing. A missing key
        // therefore already holds the current default and is not rewritten.
        ConfigEntry<float> entry = config.Bind("ShieldWear", prefab, currentDefault);
        if (Mathf.Approximately(entry.Value, previousDefault)) {
            entry.Value = currentDefault;
        }
    }

    private static float GetLegacyDefaultWear(string prefab) {
        // A prefab not listed maps to 1 here and in GetDefaultWear, so the migration leaves it
        // unchanged unless it is stored at exactly 1.
        return prefab switch {
            "ShieldWood" => 2.25f,
            "ShieldWoodTower" => 2.4f,
            "ShieldBoneTower" => 1.85f,
            "ShieldKnight" => 1.55f,
            "ShieldBronzeBuckler" => 1.55f,
            "ShieldBanded" => 1f,
            "ShieldIronBuckler" => 0.85f,
            "ShieldIronSquare" => 0.9f,
            "ShieldIronTower" => 0.95f,
            "ShieldSerpentscale" => 0.75f,
            "ShieldSilver" => 0.7f,
            "ShieldRoots" => 0.7f,
            "ShieldBlackmetal" => 0.6f,
            "ShieldBlackmetalTower" => 0.65f,
            "ShieldCarapace" => 0.5f,
            "ShieldCarapaceBuckler" => 0.45f,
            "ShieldFlametal" => 0.4f,
            "ShieldFlametalTower" => 0.45f,
            "ShieldGold" => 0.3f,
            "ShieldGoldBuckler" => 0.3f,
            "ShieldGoldTower" => 0.3f,
            _ => 1f
        };
    }

    private static float GetDefaultWear(string prefab) {
        // These values serve both as Bind defaults and as migration targets, so changing one also
        // changes what every migration writes for that prefab.
        return prefab switch {
            "ShieldWood" => 6f,
            "ShieldWoodTower" => 5.6f,
            "ShieldBoneTower" => 4.2f,
            "ShieldKnight" => 3.7f,
            "ShieldBronzeBuckler" => 3.5f,
            "ShieldBanded" => 2f,
            "ShieldIronBuckler" => 0.8f,
            "ShieldIronSquare" => 0.85f,
            "ShieldIronTower" => 0.75f,
            "ShieldSerpentscale" => 0.7f,
            "ShieldSilver" => 0.65f,
            "ShieldRoots" => 0.65f,
            "ShieldBlackmetal" => 0.55f,
            "ShieldBlackmetalTower" => 0.52f,
            "ShieldCarapace" => 0.45f,
            "ShieldCarapaceBuckler" => 0.4f,
            "ShieldFlametal" => 0.35f,
            "ShieldFlametalTower" => 0.32f,
            "ShieldGold" => 0.28f,
            "ShieldGoldBuckler" => 0.28f,
            "ShieldGoldTower" => 0.26f,
            _ => 1f
        };
    }
}
