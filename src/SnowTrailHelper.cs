/*
 * Reproduces deep-snow walking effects for a player at its current position. Tick first refreshes
 * the heightmap and biome from ZoneSystem ground data, with a fallback lookup, and caches the
 * heightmap on the player. Only in the DeepNorth biome, with deep-snow slowdown enabled and enough
 * mask height, does it go on. It then stamps a local visual-only trail object and scrapes snow
 * from nearby build pieces. Both steps are spaced by distance using the player's own last-position
 * fields, so repeated Ticks while moving produce evenly spaced effects.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding
{
    internal static class SnowTrailHelper
    {
        /// <summary>
        /// Shared overlap buffer; at most 32 colliders are handled per scrape and any beyond that
        /// are ignored.
        /// </summary>
        private static readonly Collider[] PieceHits = new Collider[32];

        internal static void Tick(Player player)
        {
            if (player == null) return;

            Vector3 pos = player.transform.position;

            Heightmap heightmap = player.m_lastHeightmap;
            Heightmap.Biome biome = player.m_lastBiome;
            if (ZoneSystem.instance != null)
            {
                // A copy is passed by ref so the player's position is not changed by the ground
                // query.
                Vector3 groundPos = pos;
                ZoneSystem.instance.GetGroundData(ref groundPos, out _, out biome, out _, out heightmap);
            }
            if (heightmap == null)
                heightmap = Heightmap.FindHeightmap(pos);
            if (heightmap != null)
                player.m_lastHeightmap = heightmap;

            if (biome != Heightmap.Biome.DeepNorth)
                return;
            if (player.m_deepSnowSlowMax <= 0f || heightmap == null)
                return;
            // The mask is scaled by the max height and must exceed the start height. For example,
            // a mask of 0.5 with max 1 gives 0.5, which passes a start height of 0.3.
            if (heightmap.GetCultivationMask(pos) * player.m_deepSnowSlowMaxHeight <= player.m_deepSnowSlowStartHeight)
                return;

            StampWalkTrail(player, pos);
            ScrapePieceSnow(player, pos);
        }

        private static void StampWalkTrail(Player player, Vector3 pos)
        {
            GameObject walkObj = player.m_deepSnowWalkObj;
            if (walkObj == null) return;

            float minDist = player.m_deepSnowWalkObjDist;
            // Spacing below 0.15 is replaced by 0.45.
            if (minDist < 0.15f) minDist = 0.45f;

            if (Vector3.Distance(player.m_lastDeepSnowWalkPos, pos) <= minDist)
                return;

            // Spawned locally at the player's position and facing; the stripping below leaves it
            // as a visual only.
            GameObject stamp = Object.Instantiate(walkObj, pos, player.transform.rotation);
            StripNetworkAndCollision(stamp);
            player.m_lastDeepSnowWalkPos = pos;
        }

        /// <summary>
        /// Removes network sync, build-piece, damage, floating, rigidbody and every child collider
        /// component. Destroy takes effect at the end of the frame, so the components exist until
        /// then.
        /// </summary>
        private static void StripNetworkAndCollision(GameObject stamp)
        {
            if (stamp == null) return;

            ZNetView nv = stamp.GetComponent<ZNetView>();
            if (nv != null) Object.Destroy(nv);

            ZSyncTransform sync = stamp.GetComponent<ZSyncTransform>();
            if (sync != null) Object.Destroy(sync);

            Piece piece = stamp.GetComponent<Piece>();
            if (piece != null) Object.Destroy(piece);

            WearNTear wnt = stamp.GetComponent<WearNTear>();
            if (wnt != null) Object.Destroy(wnt);

            Floating fl = stamp.GetComponent<Floating>();
            if (fl != null) Object.Destroy(fl);

            Rigidbody rb = stamp.GetComponent<Rigidbody>();
            if (rb != null) Object.Destroy(rb);

            Collider[] colliders = stamp.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                    Object.Destroy(colliders[i]);
            }
        }

        private static void ScrapePieceSnow(Player player, Vector3 pos)
        {
            float minDist = player.m_snowWalkPieceDist;
            // Spacing below 0.05 is replaced by 0.75, and a radius below 0.1 becomes 1.2.
            if (minDist < 0.05f) minDist = 0.75f;

            if (Vector3.Distance(player.m_lastSnowPieceRemove, pos) <= minDist)
                return;

            // Recorded before the query, so the next scrape waits another full spacing even when
            // nothing was hit.
            player.m_lastSnowPieceRemove = pos;

            float radius = player.m_snowWalkPieceRadius;
            if (radius < 0.1f) radius = 1.2f;

            int mask = Character.m_snowPieceRayMask;
            if (mask == 0)
            {
                int layer = LayerMask.NameToLayer("piece");
                mask = layer >= 0 ? (1 << layer) : Physics.AllLayers;
            }

            int n = Physics.OverlapSphereNonAlloc(pos, radius, PieceHits, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = PieceHits[i];
                if (col == null) continue;

                WearNTear wnt = col.GetComponentInParent<WearNTear>();
                if (wnt == null) continue;
                // Each collider hit removes snow separately, so a piece with several colliders in
                // range can lose snow more than once per scrape.
                if (wnt.m_snowBuildup <= player.m_snowWalkPieceMin) continue;

                wnt.ChangeSnow(-player.m_snowWalkPieceRemove);
                player.m_snowWalkPiecelEffect?.Create(col.transform.position, col.transform.rotation, null);
            }
        }
    }
}
