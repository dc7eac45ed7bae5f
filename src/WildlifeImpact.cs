/*
 * Deals heavy damage to wildlife-like creatures that the player moves into at speed. TryRam checks
 * speed against a config threshold and expires old cooldown entries. It then probes ahead with a
 * sphere cast and a forward overlap sphere, passing every collider found to TryHitCollider. That
 * method filters by IsKillTarget and the cooldown before ApplyKill damages the creature and
 * reports wear to the controllers. The static RecentHits table is shared across calls, so a
 * creature found by both probes or on consecutive frames is hit once per 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding
{
    internal static class WildlifeImpact
    {
        /// <summary>
        /// Matched as case-insensitive substrings of the prefab token, so any longer token
        /// containing one of these also counts.
        /// </summary>
        private static readonly string[] KindHints = { "Boar", "Greyling", "Neck", "Crow", "Gull", "Seagull", "Hare", "AshCrow" };
        /// <summary>
        /// Maps a character's instance ID to the Time.time until which it cannot be hit again.
        /// </summary>
        private static readonly Dictionary<int, float> RecentHits = new Dictionary<int, float>();

        internal static void TryRam(Player player, ItemDrop.ItemData shield, PhysicsResult result)
        {
            if (player == null || !ConfigManager.EnableWildlifeImpactKill.Value)
            {
                return;
            }

            float speed = result.HorizontalSpeed;
            if (speed < ConfigManager.CollisionSpeedThreshold.Value)
            {
                return;
            }

            CleanupRecent();

            Vector3 start = player.transform.position + (Vector3.up * 0.75f);
            // Uses the flattened velocity; below a squared length of 0.01 (0.1 m/s) it falls back
            // to the flattened facing.
            Vector3 dir = Utility.Flatten(result.Velocity);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Utility.Flatten(player.transform.forward);
            }

            // If the facing is also near vertical or zero, there is no usable direction and
            // nothing is probed.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            dir.Normalize();

            const float radius = 0.72f;
            // Reach grows with speed: 10 m/s gives 1.4, clamped to 1.0 below about 7.1 and to 2.4
            // above about 17.1.
            float distance = Mathf.Clamp(speed * 0.14f, 1.00f, 2.40f);
            // SphereCastAll does not report colliders already overlapping the start sphere, so the
            // overlap pass below covers point-blank targets.
            RaycastHit[] hits = Physics.SphereCastAll(start, radius, dir, distance, Physics.AllLayers);
            for (int i = 0; i < hits.Length; i++)
            {
                TryHitCollider(player, shield, hits[i].collider, hits[i].point, dir, speed);
            }

            Vector3 forwardCenter = start + (dir * (radius * 0.5f));
            Collider[] overlaps = Physics.OverlapSphere(forwardCenter, radius, Physics.AllLayers);
            for (int i = 0; i < overlaps.Length; i++)
            {
                Collider col = overlaps[i];
                if (col == null)
                {
                    continue;
                }

                Vector3 toTarget = col.bounds.center - start;
                float align = Vector3.Dot(Utility.Flatten(toTarget).normalized, dir);
                // Keeps colliders within about 75 degrees of travel (dot 0.25) and within distance
                // plus radius, e.g. 2.12 at 10 m/s.
                if (align < 0.25f || toTarget.sqrMagnitude > ((distance + radius) * (distance + radius)))
                {
                    continue;
                }

                TryHitCollider(player, shield, col, col.bounds.center, dir, speed);
            }
        }

        private static void TryHitCollider(Player player, ItemDrop.ItemData shield, Collider collider, Vector3 point, Vector3 dir, float speed)
        {
            if (collider == null)
            {
                return;
            }

            // Searching parents lets a hit on a child collider resolve to its owning character.
            Character character = collider.GetComponentInParent<Character>();
            if (!IsKillTarget(character))
            {
                return;
            }

            int id = character.GetInstanceID();
            if (RecentHits.ContainsKey(id))
            {
                return;
            }

            // The cooldown is written before damage, so a second probe hit in the same call is
            // skipped.
            RecentHits[id] = Time.time + 1.5f;
            ApplyKill(player, shield, character, point, dir, speed);
        }

        private static bool IsKillTarget(Character character)
        {
            // Players, dead characters and tamed creatures are never targets.
            if (character == null || character.IsDead() || character is Player)
            {
                return false;
            }

            if (character.m_tamed)
            {
                return false;
            }

            string token = Utility.GetCharacterPrefabToken(character);
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            for (var i = 0; i < KindHints.Length; i++)
            {
                if (token.IndexOf(KindHints[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void ApplyKill(Player player, ItemDrop.ItemData shield, Character character, Vector3 point, Vector3 dir, float speed)
        {
            var hit = new HitData();
            // At least twice max health with a floor of 200: a 30 HP creature takes 200 and a 150
            // HP one takes 300.
            hit.m_damage.m_blunt = Mathf.Max(character.GetMaxHealth() * 2f, 200f);
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_pushForce = speed * 0.75f;

            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                // Attacker is set only when the player's network view is valid; otherwise it keeps
                // its default.
                hit.m_attacker = netView.GetZDO().m_uid;
            }

            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_skillLevel = player.GetSkillLevel(Skills.SkillType.Clubs);

            character.Damage(hit);

            // Wear is speed times the config scale, e.g. 12 m/s at 0.5 gives 6. Each controller is
            // skipped when its Instance is null.
            float wear = speed * ConfigManager.CollisionSpeedDamageScale.Value;
            ShieldSledController.Instance?.ReportCollisionWear(player, shield, wear);
            EffectController.Instance?.OnWildlifeImpact(player, point, dir, wear);
            AudioController.Instance?.PlayImpact(player, wear);
            MultiplayerSync.Instance?.SendImpactEvent(player, point, wear);
        }

        private static void CleanupRecent()
        {
            if (RecentHits.Count == 0)
            {
                return;
            }

            float now = Time.time;
            // Expired keys are collected during the loop and removed afterwards, so the dictionary
            // is not changed while being enumerated. The list is allocated only once an expired
            // entry is found.
            List<int> expired = null;
            foreach (KeyValuePair<int, float> pair in RecentHits)
            {
                if (pair.Value > now)
                {
                    continue;
                }

                if (expired == null)
                {
                    expired = new List<int>();
                }

                expired.Add(pair.Key);
            }

            if (expired != null)
            {
                for (var i = 0; i < expired.Count; i++)
                {
                    RecentHits.Remove(expired[i]);
                }
            }
        }
    }
}
