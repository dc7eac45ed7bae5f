/*
 * Breaks vegetation in front of a fast-moving player whose shield allows it. TryRam checks the
 * shield and a configured speed, picks a horizontal direction, then probes ahead twice, with a
 * sphere cast along the path and an overlap sphere pushed forward. Each collider goes to
 * TryHitCollider, which finds its IDestructible parent and skips objects still listed in
 * RecentHits. ApplyBreak then sends one heavy HitData.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding
{
    internal static class VegetationImpact
    {
        /// <summary>
        /// Maps a destructible component's instance ID to the Time.time when it may be hit again,
        /// so both probes and later frames damage each object at most once per 0.75 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> RecentHits = new Dictionary<int, float>();

        internal static void TryRam(Player player, ItemDrop.ItemData shield, PhysicsResult result)
        {
            if (player == null || !ShieldSpeedRegistry.CanBreakVegetation(shield))
            {
                return;
            }

            var speed = result.HorizontalSpeed;
            if (speed < ConfigManager.CollisionSpeedThreshold.Value)
            {
                return;
            }

            CleanupRecent();

            var dir = Utility.Flatten(result.Velocity);
            // Falls back to the player's facing when velocity is nearly zero, and gives up if that
            // flattened vector is also almost zero.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Utility.Flatten(player.transform.forward);
            }
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            dir.Normalize();

            var center = player.transform.position + Vector3.up * 0.55f;
            const float radius = 0.85f;
            // Probe length scales with speed: 10 m/s gives 1.2 m, 5 m/s is clamped up to 0.9 m,
            // and 25 m/s is clamped down to 2.2 m.
            var distance = Mathf.Clamp(speed * 0.12f, 0.9f, 2.2f);

            var hits = Physics.SphereCastAll(center, radius, dir, distance, Physics.AllLayers);
            for (var i = 0; i < hits.Length; i++)
            {
                TryHitCollider(player, hits[i].collider, hits[i].point, dir);
            }

            // Shifted 0.85 * 0.45 ≈ 0.38 m ahead of the cast origin, so colliders already touching
            // the rider are also considered.
            var overlapCenter = center + dir * (radius * 0.45f);
            var overlaps = Physics.OverlapSphere(overlapCenter, radius, Physics.AllLayers);
            for (var i = 0; i < overlaps.Length; i++)
            {
                var col = overlaps[i];
                if (col == null)
                {
                    continue;
                }
                var to = col.bounds.center - center;
                var toFlat = Utility.Flatten(to).normalized;
                // Keeps only colliders roughly ahead; a dot below 0.15 means more than about 81
                // degrees off the travel direction.
                if (Vector3.Dot(toFlat, dir) < 0.15f)
                {
                    continue;
                }
                // Also drops bounds centers beyond cast reach plus radius, e.g. 1.2 + 0.85 = 2.05
                // m.
                if (to.sqrMagnitude > (distance + radius) * (distance + radius))
                {
                    continue;
                }
                TryHitCollider(player, col, col.bounds.center, dir);
            }
        }

        private static void TryHitCollider(Player player, Collider collider, Vector3 point, Vector3 dir)
        {
            if (collider == null || !Utility.IsBreakableSledVegetation(collider))
            {
                return;
            }

            var destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null)
            {
                return;
            }

            var destructibleComponent = destructible as Component;
            if (destructibleComponent == null)
            {
                return;
            }
            var id = destructibleComponent.GetInstanceID();
            if (RecentHits.ContainsKey(id))
            {
                return;
            }
            // Recorded before damage, so another collider of the same object in this pass, or the
            // other probe, is skipped.
            RecentHits[id] = Time.time + 0.75f;

            ApplyBreak(player, destructible, point, dir);
        }

        private static void ApplyBreak(Player player, IDestructible destructible, Vector3 point, Vector3 dir)
        {
            var hit = new HitData();
            hit.m_damage.m_chop = 9999f;
            hit.m_damage.m_pickaxe = 9999f;
            hit.m_damage.m_blunt = 9999f;
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_toolTier = 100;
            hit.m_hitType = HitData.HitType.PlayerHit;

            var view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The attacker is set only when the player has a valid network view; otherwise the
                // hit carries none.
                hit.m_attacker = view.GetZDO().m_uid;
            }
            hit.m_skill = Skills.SkillType.WoodCutting;
            hit.m_skillLevel = player.GetSkillLevel(Skills.SkillType.WoodCutting);

            destructible.Damage(hit);
        }

        private static void CleanupRecent()
        {
            if (RecentHits.Count == 0)
            {
                return;
            }

            var now = Time.time;
            List<int> expired = null;
            // Expired keys are gathered first because removing from a Dictionary inside foreach
            // throws; the list is allocated only when something has expired.
            foreach (var kvp in RecentHits)
            {
                if (kvp.Value <= now)
                {
                    expired ??= new List<int>();
                    expired.Add(kvp.Key);
                }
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
