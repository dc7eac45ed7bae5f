/*
 * Resolves equipped items to shield prefab names and derives per-shield sledding values from them.
 * ResolveShieldPrefab is the shared entry point: it checks a token cache built from ObjectDB, then
 * the drop prefab's name, then ObjectDB lookups. The speed cap, wear, steering, tier factor and
 * vegetation check all start from its result. Speed comes from ShieldSpeedConfig, interpolated by
 * the Blocking skill factor, and wear from ShieldWearConfig. Rebuild and RegisterUnknownShields
 * refresh the wear table and the token cache, and the cache fills only once ObjectDB exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Maps shield prefabs to sled wear and tier factor. Max speed uses per-shield Skill0/Skill100 in ShieldCoastSpeeds.
/// Vanilla shields use per-prefab config keys; modded shields use fallback or CustomModdedSpeeds.
/// Tier factor is wood-relative and rises linearly with the shield's place in the vanilla list.
/// </summary>
internal static class ShieldSpeedRegistry {
    /// <summary>
    /// Order matters: each prefab's index sets its default coast speeds in ShieldSpeedConfig, its
    /// tier factor here and CanBreakVegetation's threshold. Inserting or moving an entry shifts all
    /// three for every later shield. Names must match game prefab names exactly, because
    /// comparisons are ordinal.
    /// </summary>
    internal static readonly string[] VanillaShieldPrefabs = {
        "ShieldWood",
        "ShieldWoodTower",
        "ShieldBronzeBuckler",
        "ShieldBoneTower",
        "ShieldIronBuckler",
        "ShieldBanded",
        "ShieldIronSquare",
        "ShieldIronTower",
        "ShieldSerpentscale",
        "ShieldSilver",
        "ShieldRoots",
        "ShieldBlackmetal",
        "ShieldBlackmetalTower",
        "ShieldCarapace",
        "ShieldCarapaceBuckler",
        "ShieldFlametal",
        "ShieldFlametalTower",
        "ShieldKnight",
        "ShieldGold",
        "ShieldGoldBuckler",
        "ShieldGoldTower"
    };

    /// <summary>
    /// Holds the vanilla entries from config, then the custom wear pairs, then eligible ObjectDB
    /// items at the default wear. RegisterUnknownShields never overwrites a key that is already
    /// present.
    /// </summary>
    private static readonly Dictionary<string, float> WearByPrefab = new();
    /// <summary>
    /// Maps both prefab names and item name tokens to a prefab name. It stays empty if ObjectDB was
    /// null when BuildTokenCache last ran.
    /// </summary>
    private static readonly Dictionary<string, string> TokenToPrefab = new();
    private static bool _initialized;
    /// <summary>
    /// Each flag limits its message to once per process; nothing resets them.
    /// </summary>
    private static bool _loggedUnresolvedWear;
    private static bool _loggedUnresolvedTier;

    internal static void Init() {
        // Only the first call builds; a later refresh must call Rebuild directly.
        if (_initialized) {
            return;
        }

        _initialized = true;
        Rebuild();
    }

    internal static void Rebuild() {
        // Clearing drops items added by RegisterUnknownShields, so that method must run again
        // after a rebuild to restore them.
        WearByPrefab.Clear();

        foreach (string prefab in VanillaShieldPrefabs) {
            WearByPrefab[prefab] = ShieldWearConfig.GetWear(prefab);
        }

        ShieldWearConfig.ApplyCustomWear(WearByPrefab);
        // If ObjectDB is null the cache stays empty, and ResolveShieldPrefab then falls through to
        // the drop prefab path.
        BuildTokenCache();
        Plugin.Log.LogInfo($"Shield Sledding: registered {VanillaShieldPrefabs.Length} vanilla shields ([ShieldCoastSpeeds] Skill0→Skill100, tier wear).");
    }

    /// <summary>
    /// Returns an empty string when the item or its shared data is null, or when no step below
    /// finds a name.
    /// </summary>
    internal static string ResolveShieldPrefab(ItemDrop.ItemData? shield) {
        if (shield?.m_shared == null) {
            return string.Empty;
        }

        string name = shield.m_shared.m_name;
        if (!string.IsNullOrEmpty(name)) {
            // Fastest path: the item's name token or prefab name, as cached by BuildTokenCache.
            if (TokenToPrefab.TryGetValue(name, out string? fromName)) {
                return fromName;
            }
        }

        if (shield.m_dropPrefab != null) {
            string dropName = StripCloneSuffix(shield.m_dropPrefab.name);
            if (!string.IsNullOrEmpty(dropName)) {
                foreach (string prefab in VanillaShieldPrefabs) {
                    if (string.Equals(prefab, dropName, StringComparison.Ordinal)) {
                        return dropName;
                    }
                }

                // Otherwise the longest vanilla name contained in the drop name wins. A name
                // containing ShieldWoodTower also contains ShieldWood, and the longer match
                // selects ShieldWoodTower.
                string partial = string.Empty;
                foreach (string prefab in VanillaShieldPrefabs) {
                    if (dropName.IndexOf(prefab, StringComparison.OrdinalIgnoreCase) >= 0 && prefab.Length > partial.Length) {
                        partial = prefab;
                    }
                }

                if (!string.IsNullOrEmpty(partial)) {
                    return partial;
                }

                // An unmatched drop name is returned as is, so a modded shield resolves to its own
                // prefab name for the config lookups.
                return dropName;
            }
        }

        // Reached only when the item has no drop prefab. ObjectDB is asked for the name as given,
        // then for the name with every $ removed.
        if (ObjectDB.instance != null && !string.IsNullOrEmpty(name)) {
            GameObject? prefabGo = ObjectDB.instance.GetItemPrefab(name);
            if (prefabGo != null) {
                return StripCloneSuffix(prefabGo.name);
            }

            string noDollar = name.Replace("$", string.Empty);
            prefabGo = ObjectDB.instance.GetItemPrefab(noDollar);
            if (prefabGo != null) {
                return StripCloneSuffix(prefabGo.name);
            }
        }

        return string.Empty;
    }

    private static string StripCloneSuffix(string name) {
        if (string.IsNullOrEmpty(name)) {
            return string.Empty;
        }

        // "ShieldWood(Clone)" becomes "ShieldWood", and "X (Clone)" loses the trailing space too.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal)) {
            return name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }

        return name;
    }

    /// <summary>Returns 0 on near-flat ground, otherwise the soft-coast cap.</summary>
    internal static float EstimateNaturalSpeed(in GroundSample ground, Player? player = null,
        ItemDrop.ItemData? shield = null) {
        // A slope under 0.5 gives 0. Otherwise the result is the skill-based cap, which does not
        // grow with a steeper slope.
        if (ground.SlopeAngle < 0.5f) {
            return 0f;
        }

        return GetSoftCoastHardCap(player ?? Player.m_localPlayer, shield);
    }

    /// <summary>Maximum speed for soft coast from Skill0 (Blocking 0) to Skill100 (Blocking 100).</summary>
    internal static float GetSoftCoastTarget(Player player, ItemDrop.ItemData? shield, float slopeAngle) {
        // slopeAngle is ignored; the target always equals the hard cap.
        return GetSoftCoastHardCap(player, shield);
    }

    internal static float GetSoftCoastHardCap(Player player, ItemDrop.ItemData? shield) {
        float skill01 = 0f;
        // Without a player the skill factor stays 0, so the cap is the Skill0 speed.
        if (player != null) {
            skill01 = Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Blocking));
        }

        string prefabName = ResolveShieldPrefab(shield);
        // An empty prefab name falls through to the modded fallbacks in ShieldSpeedConfig.
        return ShieldSpeedConfig.GetSoftCoast(prefabName, skill01);
    }

    internal static float GetMaxSpeed(Player player, ItemDrop.ItemData shield) {
        // A null player falls back to the local player, which may itself be null and then counts
        // as skill 0.
        return GetSoftCoastHardCap(player ?? Player.m_localPlayer, shield);
    }

    internal static float GetWearMultiplier(ItemDrop.ItemData shield) {
        string prefab = ResolveShieldPrefab(shield);
        // An unresolved item logs one warning per process and uses DefaultModdedWear, or 1 before
        // config is bound.
        if (string.IsNullOrEmpty(prefab)) {
            if (!_loggedUnresolvedWear) {
                _loggedUnresolvedWear = true;
                Plugin.Log.LogWarning("Shield Sledding: could not resolve shield prefab for wear lookup — using DefaultModdedWear.");
            }

            return ShieldWearConfig.DefaultModdedWear?.Value ?? 1f;
        }

        // A resolved modded name goes through GetWear's custom-string and fallback lookups.
        return ShieldWearConfig.GetWear(prefab);
    }

    /// <summary>Use Blocking soft-coast cap only; legacy bonus must stay neutral.</summary>
    internal static float GetSpeedMultiplier(Player player, ItemDrop.ItemData shield) {
        return GetBlockSkillMultiplier(player, shield);
    }

    internal static float GetBlockSkillMultiplier(Player player, ItemDrop.ItemData? shield) {
        // Returns a constant 1 for any input, so a caller multiplying by it leaves speed to the
        // soft-coast cap.
        return 1f;
    }

    /// <summary>
    /// Tier speed factor: shields are measured against wood (vanilla list index 0),
    /// rising linearly up to +60% for the last listed shield.
    /// Two-handed weapons skip tier factor (1.0).
    /// </summary>
    internal static float GetShieldTierSpeedFactor(ItemDrop.ItemData? shield) {
        // Two-handed weapons skip the tier factor entirely.
        if (SledItems.IsTwoHandedWeapon(shield)) {
            return 1f;
        }

        int index = GetVanillaShieldIndex(shield);
        // Unresolved items log once and count as wood-level.
        if (index < 0) {
            LogUnresolvedTierOnce(shield);
            return 1f;
        }

        int last = VanillaShieldPrefabs.Length - 1;
        if (last <= 0 || index <= 0) {
            return 1f;
        }

        // With 21 prefabs, index 10 gives t = 0.5 and factor 1.3, and index 20 gives 1.6.
        float t = Mathf.Clamp01(index / (float)last);
        return Mathf.Lerp(1f, 1.6f, t);
    }

    private static void LogUnresolvedTierOnce(ItemDrop.ItemData? shield) {
        if (!_loggedUnresolvedTier && shield != null) {
            _loggedUnresolvedTier = true;
            // The label prefers the drop prefab name, then the name token, then "?".
            string label = shield.m_dropPrefab != null
                ? shield.m_dropPrefab.name
                : shield.m_shared?.m_name ?? "?";
            Plugin.Log.LogInfo($"Shield Sledding: could not resolve shield tier for '{label}' — using wood-relative 1.0.");
        }
    }

    internal static bool CanBreakVegetation(ItemDrop.ItemData? shield) {
        int index = GetVanillaShieldIndex(shield);
        // Indices 0 and 1 (ShieldWood, ShieldWoodTower) and unresolved items (-1) cannot break
        // vegetation; every later listed shield can.
        return index >= 2;
    }

    private static int GetVanillaShieldIndex(ItemDrop.ItemData? shield) {
        // Tries an exact match of the resolved name first, then keyword matching on the resolved
        // name, the name token and the drop prefab name, in that order.
        string resolved = ResolveShieldPrefab(shield);
        if (!string.IsNullOrEmpty(resolved)) {
            for (int i = 0; i < VanillaShieldPrefabs.Length; i++) {
                if (string.Equals(VanillaShieldPrefabs[i], resolved, StringComparison.Ordinal)) {
                    return i;
                }
            }

            // A resolved name that is not a listed prefab, such as a modded one, gets the keyword
            // match.
            int resolvedIndex = ResolveIndexFromNameKeys(resolved);
            if (resolvedIndex >= 0) {
                return resolvedIndex;
            }
        }

        if (shield?.m_shared != null && !string.IsNullOrEmpty(shield.m_shared.m_name)) {
            int nameIndex = ResolveIndexFromNameKeys(shield.m_shared.m_name);
            if (nameIndex >= 0) {
                return nameIndex;
            }
        }

        if (shield?.m_dropPrefab != null && !string.IsNullOrEmpty(shield.m_dropPrefab.name)) {
            return ResolveIndexFromNameKeys(StripCloneSuffix(shield.m_dropPrefab.name));
        }

        return -1;
    }

    private static int ResolveIndexFromNameKeys(string name) {
        if (string.IsNullOrEmpty(name)) {
            return -1;
        }

        // Removing underscores and $ lets tokens like nord_buckler match the joined keys below.
        // All matching is case-insensitive.
        string normalized = name.Replace("_", string.Empty).Replace("$", string.Empty);

        // Nord set: nord_buckler / nord_tower / nord_shield must not match bare "shieldnord".
        if (ContainsKey(normalized, "goldtower") || ContainsKey(normalized, "nordtower") || ContainsKey(normalized, "nordgreat")) {
            return IndexOfPrefab("ShieldGoldTower");
        }

        if (ContainsKey(normalized, "goldbuckler") || ContainsKey(normalized, "nordbuckler")) {
            return IndexOfPrefab("ShieldGoldBuckler");
        }

        // && binds tighter than ||, so a bare "nord" counts only when neither "buckler" nor
        // "tower" appears.
        if (ContainsKey(normalized, "shieldgold") || ContainsKey(normalized, "nordshield") || ContainsKey(normalized, "nord") && !ContainsKey(normalized, "buckler") && !ContainsKey(normalized, "tower")) {
            return IndexOfPrefab("ShieldGold");
        }

        // woodtower is tested before the wood rule because "shieldwoodtower" also contains
        // "shieldwood".
        if (ContainsKey(normalized, "woodtower")) {
            return IndexOfPrefab("ShieldWoodTower");
        }

        if (ContainsKey(normalized, "shieldwood") || ContainsKey(normalized, "wood") && ContainsKey(normalized, "shield") && !ContainsKey(normalized, "tower")) {
            return IndexOfPrefab("ShieldWood");
        }

        // Only the gold/Nord and wood families have keyword rules; any other unlisted name yields
        // -1.
        return -1;
    }

    private static int IndexOfPrefab(string prefab) {
        for (int i = 0; i < VanillaShieldPrefabs.Length; i++) {
            if (string.Equals(VanillaShieldPrefabs[i], prefab, StringComparison.Ordinal)) {
                return i;
            }
        }

        return -1;
    }

    private static bool ContainsKey(string normalized, string needle) {
        return normalized.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static float GetSteeringMultiplier(ItemDrop.ItemData shield) {
        if (shield?.m_shared == null) {
            return 1f;
        }

        string prefab = ResolveShieldPrefab(shield);
        // Tower shields steer at 0.85. The word "Tower" is checked case-insensitively in the
        // resolved prefab name first and then in the name token.
        if (!string.IsNullOrEmpty(prefab) && prefab.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0) {
            return 0.85f;
        }

        string name = shield.m_shared.m_name;
        if (!string.IsNullOrEmpty(name) && name.IndexOf("tower", StringComparison.OrdinalIgnoreCase) >= 0) {
            return 0.85f;
        }

        return 1f;
    }

    /// <summary>Effective block power (not damage) for hard-collision breaking checks.</summary>
    internal static float GetEffectiveBlockPower(Player player, ItemDrop.ItemData? shield) {
        if (shield == null || player == null) {
            return 0f;
        }

        // This is the game's block power for the shield at the player's Blocking factor; a null
        // player or shield gives 0.
        float blockingSkillFactor = player.GetSkillFactor(Skills.SkillType.Blocking);
        return shield.GetBlockPower(blockingSkillFactor);
    }

    /// <summary>
    /// Registers any eligible sled item in ObjectDB that has no wear entry yet, at the default modded wear.
    /// </summary>
    internal static void RegisterUnknownShields() {
        // Needs ObjectDB loaded; without it, or with an empty item list, nothing is registered and
        // the token cache is not rebuilt.
        if (ObjectDB.instance == null) {
            return;
        }

        List<GameObject>? items = ObjectDB.instance.m_items;
        if (items == null || items.Count == 0) {
            return;
        }

        int found = 0;
        int added = 0;
        float defaultWear = ShieldWearConfig.DefaultModdedWear?.Value ?? 1f;

        for (int i = 0; i < items.Count; i++) {
            GameObject? go = items[i];
            if (go == null) {
                continue;
            }

            ItemDrop? drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData? data = drop?.m_itemData;
            if (!SledItems.IsEligible(data)) {
                continue;
            }

            // found counts every eligible item, vanilla included, while added counts only the new
            // wear entries.
            found++;
            string prefab = go.name;
            if (WearByPrefab.ContainsKey(prefab)) {
                continue;
            }

            WearByPrefab[prefab] = defaultWear;
            added++;
            if (Plugin.DebugLogEnabled) {
                Plugin.Log.LogInfo($"Shield Sledding: auto-registered sled item '{prefab}' at default wear.");
            }
        }

        // The cache is rebuilt so that newly seen items and their name tokens resolve.
        BuildTokenCache();
        Plugin.Log.LogInfo(
            $"Shield Sledding: ObjectDB has {found} eligible shields and two-handed weapons ({added} auto-registered).");
    }

    private static void BuildTokenCache() {
        TokenToPrefab.Clear();

        if (ObjectDB.instance == null) {
            return;
        }

        // Each vanilla prefab maps to itself even when it is missing from ObjectDB. Its name token
        // is added only when the prefab exists.
        foreach (string prefab in VanillaShieldPrefabs) {
            TokenToPrefab[prefab] = prefab;

            GameObject? prefabGo = ObjectDB.instance.GetItemPrefab(prefab);
            if (prefabGo == null) {
                if (Plugin.DebugLogEnabled) {
                    Plugin.Log.LogInfo($"Shield Sledding: '{prefab}' is not in ObjectDB (spawn {prefab} will fail).");
                }

                continue;
            }

            string? nameToken = prefabGo.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(nameToken)) {
                TokenToPrefab[nameToken] = prefab;
            }
        }

        // This pass runs after the vanilla one, and later writes win. A name token shared by
        // several items maps to whichever eligible item comes last in m_items, overriding the
        // vanilla mapping.
        foreach (GameObject go in ObjectDB.instance.m_items) {
            if (go == null) {
                continue;
            }

            ItemDrop.ItemData? data = go.GetComponent<ItemDrop>()?.m_itemData;
            if (!SledItems.IsEligible(data)) {
                continue;
            }

            string prefab = go.name;
            TokenToPrefab[prefab] = prefab;
            if (!string.IsNullOrEmpty(data!.m_shared.m_name)) {
                TokenToPrefab[data.m_shared.m_name] = prefab;
            }
        }
    }
}
