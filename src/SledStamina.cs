/*
 * Works out how much stamina sledding costs per physics tick and takes it from the player.
 * TryDrain reads the configured mode and base rate. In the quality-scaled mode it first calibrates
 * an armor range from the current item database's listed shield prefabs. It then maps the sled
 * item's block power through a log-linear curve. The range is cached in static fields and rebuilt
 * when the database instance changes or the last calibration did not succeed.
 */
using System;
using UnityEngine;

namespace ShieldSledding
{
    internal static class SledStamina
    {
        /// <summary>
        /// Database the cached range was built from. A different instance, including null, triggers
        /// recalibration.
        /// </summary>
        private static ObjectDB calibrationDatabase;
        private static float minimumArmor;
        private static float maximumArmor;
        private static bool calibrated;

        internal static bool IsContinuousMode(SledStaminaMode mode)
        {
            return mode == SledStaminaMode.Constant || mode == SledStaminaMode.QualityScaled;
        }

        /// <summary>
        /// Maps a finite armor value through a log-linear curve. Armor is clamped
        /// into [minimum, maximum]; invalid inputs return the flat base rate.
        /// </summary>
        internal static float CalculateRate(
            float armor,
            float minimum,
            float maximum,
            float baseRate,
            float weakestMultiplier,
            float strongestMultiplier)
        {
            // A non-positive or non-finite base rate yields zero, which TryDrain treats as no
            // cost.
            if (!IsFinite(baseRate) || baseRate <= 0f)
            {
                return 0f;
            }

            if (!IsFinite(armor)
                || !IsFinite(minimum)
                || !IsFinite(maximum)
                || maximum <= minimum
                || !IsFinite(weakestMultiplier)
                || !IsFinite(strongestMultiplier)
                || weakestMultiplier <= 0f
                || strongestMultiplier <= 0f)
            {
                // An uncalibrated range arrives here as +infinity and -infinity, so it falls back
                // to the flat base rate.
                return baseRate;
            }

            // Example: min 10, max 90 and armor 50 give normalized 0.5. With base 2, weakest 2 and
            // strongest 0.5, the rate is 2 × 2 × 0.25^0.5 = 2. Armor at or below min gives base ×
            // weakest, and armor at or above max gives base × strongest.
            double normalized = ((double)armor - minimum) / ((double)maximum - minimum);
            normalized = Math.Max(0.0, Math.Min(1.0, normalized));
            return (float)(
                baseRate * weakestMultiplier
                * Math.Pow(strongestMultiplier / weakestMultiplier, normalized));
        }

        /// <summary>Current Blocking-0 armor of the item's own crafted quality.</summary>
        internal static float RateForItem(
            ItemDrop.ItemData item,
            float minimum,
            float maximum,
            float baseRate,
            float weakestMultiplier,
            float strongestMultiplier)
        {
            // A missing item or missing shared data becomes NaN, which CalculateRate turns into
            // the base rate.
            float armor = item?.m_shared == null ? float.NaN : item.GetBlockPower(item.m_quality, 0f);
            return CalculateRate(armor, minimum, maximum, baseRate, weakestMultiplier, strongestMultiplier);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void Calibrate()
        {
            ObjectDB db = ObjectDB.instance;
            // Reuses the cached range only when the database is the same and the last calibration
            // succeeded.
            if (db == calibrationDatabase && calibrated)
            {
                return;
            }

            calibrationDatabase = db;
            calibrated = false;
            minimumArmor = float.PositiveInfinity;
            maximumArmor = float.NegativeInfinity;
            if (db == null)
            {
                return;
            }

            int shieldCount = 0;
            foreach (string prefab in ShieldSpeedRegistry.VanillaShieldPrefabs)
            {
                ItemDrop.ItemData data = db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                if (data?.m_shared == null || data.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                {
                    continue;
                }

                // A quality below 1 is raised to 1. Both the quality-1 and max-quality block
                // powers widen the range, whichever is larger.
                int maxQuality = Math.Max(1, data.m_shared.m_maxQuality);
                float minArmor = data.GetBlockPower(1, 0f);
                float maxArmor = data.GetBlockPower(maxQuality, 0f);
                if (!IsFinite(minArmor) || !IsFinite(maxArmor) || minArmor <= 0f || maxArmor <= 0f)
                {
                    continue;
                }

                minimumArmor = Math.Min(minimumArmor, Math.Min(minArmor, maxArmor));
                maximumArmor = Math.Max(maximumArmor, Math.Max(minArmor, maxArmor));
                shieldCount++;
            }

            // Needs more than one usable shield and a non-empty range. Otherwise calibrated stays
            // false and the next call recalibrates.
            calibrated = shieldCount > 1 && maximumArmor > minimumArmor;
            if (calibrated)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "Shield Sledding: stamina armor range {0:F1}–{1:F1} from {2} shield prefabs "
                    + "(quality 1 through max upgrades, Blocking 0).",
                    minimumArmor,
                    maximumArmor,
                    shieldCount));
            }
        }

        /// <summary>Applies continuous cost for one physics tick.</summary>
        internal static bool TryDrain(Player player, ItemDrop.ItemData sled, float dt)
        {
            SledStaminaMode mode = ConfigManager.StaminaMode.Value;
            // Non-continuous modes and non-finite or non-positive tick lengths cost nothing and
            // let sledding continue.
            if (!IsContinuousMode(mode) || !IsFinite(dt) || dt <= 0f)
            {
                return true;
            }

            float rate = ConfigManager.StaminaPerSecond.Value;
            if (mode == SledStaminaMode.QualityScaled)
            {
                Calibrate();
                rate = RateForItem(
                    sled,
                    minimumArmor,
                    maximumArmor,
                    rate,
                    ConfigManager.StaminaWeakestMultiplier.Value,
                    ConfigManager.StaminaStrongestMultiplier.Value);
            }

            if (!IsFinite(rate) || rate <= 0f)
            {
                return true;
            }

            float drain = rate * dt;
            // If the player cannot pay the whole tick cost, nothing is taken and false is
            // returned; there is no partial drain. Example: a rate of 5 per second over a 0.02 s
            // tick drains 0.1.
            if (player.GetStamina() < drain)
            {
                return false;
            }

            player.UseStamina(drain);
            return true;
        }
    }
}
