/*
 * Keeps the last 60 physics ticks of sled state in a fixed ring and writes them out as one
 * multi-line log entry on request. Record fills slots in turn and overwrites the oldest once the
 * ring is full. TryDump walks the ring from oldest to newest and emits at most once until ResetRun
 * clears the count and the once-per-run flag. Both do nothing while debug logging is off.
 */
using System.Text;
using UnityEngine;

namespace ShieldSledding
{
    /// <summary>
    /// Per-tick trace for diagnosing slope problems. A ring buffer of the last
    /// fixed ticks, rendered once per run to one log line. Only active when
    /// debug logging is enabled.
    /// </summary>
    internal static class SledTickTrace
    {
        /// <summary>
        /// Ring size, which also caps a dump at 60 tick lines.
        /// </summary>
        private const int Capacity = 60;

        private struct Entry
        {
            public float FixedTime;
            public Vector3 Pos;
            public float FeetY;
            public float TerrainY; // NaN when unavailable
            public float WaterY;   // NaN when unavailable
            public float CalmY;    // NaN when unavailable
            /// <summary>
            /// The dump uses HasWater and HasCalm to choose between the stored height and "none";
            /// for terrain it checks TerrainY for NaN instead.
            /// </summary>
            public bool HasWater;
            public bool HasCalm;
            public bool Skim;
            public bool Handoff;
            public bool TickWater;
            public bool Grounded;
            public bool HasGround;
            public bool WaterGround;
            public float GroundNy;
            /// <summary>
            /// Held as a reference, so the dump shows the collider's name at dump time, or "solid"
            /// once the collider has been destroyed.
            /// </summary>
            public Collider GroundCol;
            public float Speed;
            public float VelY;
            public float MotionXZ;
            public float MotionY;
            public float DepenXZ;
            public float ConstrainY;
            public float RescueY;
            /// <summary>
            /// Taken from PhysicsController.LastSweep when the tick is recorded and printed through
            /// its string form.
            /// </summary>
            public PhysicsController.SweepRecord Sweep;
        }

        private static readonly Entry[] _ring = new Entry[Capacity];
        /// <summary>
        /// _write is the next slot to fill, and _count is how many slots hold data, up to Capacity.
        /// </summary>
        private static int _write;
        private static int _count;
        private static bool _dumpedThisRun;

        /// <summary>
        /// Old entries are not erased; resetting _count is enough, because only the newest _count
        /// slots are ever read.
        /// </summary>
        internal static void ResetRun()
        {
            _write = 0;
            _count = 0;
            _dumpedThisRun = false;
        }

        internal static void Record(
            Player player,
            in GroundSample ground,
            bool hasGround,
            bool groundedEnough,
            Vector3 velocity,
            float motionXZ,
            float motionY,
            float depenXZ,
            float constrainY,
            float rescueY)
        {
            if (player == null || !Plugin.DebugLogEnabled)
            {
                return;
            }

            Vector3 pos = player.transform.position;
            float feet = Utility.GetFeetPosition(player).y;
            // Failed lookups are stored as NaN, so a missing height is not mistaken for zero.
            bool haveTerrain = Utility.TryGetTerrainHeightPublic(pos, out float terrainY);
            bool haveWater = WaterSledHelper.TryGetWaterSurface(player, out float waterY);
            bool haveCalm = WaterSledHelper.TryGetCalmOceanLevel(out float calmY);

            _ring[_write] = new Entry
            {
                FixedTime = Time.fixedTime,
                Pos = pos,
                FeetY = feet,
                TerrainY = haveTerrain ? terrainY : float.NaN,
                WaterY = haveWater ? waterY : float.NaN,
                CalmY = haveCalm ? calmY : float.NaN,
                HasWater = haveWater,
                HasCalm = haveCalm,
                Skim = WaterSledHelper.IsSkimCommitted,
                Handoff = WaterSledHelper.IsInLandHandoff,
                TickWater = WaterSledHelper.IsTickWaterSledding,
                Grounded = groundedEnough,
                HasGround = hasGround,
                WaterGround = hasGround && ground.IsWaterSurface,
                GroundNy = hasGround ? ground.Normal.y : 0f,
                GroundCol = hasGround ? ground.Collider : null,
                Speed = Utility.HorizontalSpeed(velocity),
                VelY = velocity.y,
                MotionXZ = motionXZ,
                MotionY = motionY,
                DepenXZ = depenXZ,
                ConstrainY = constrainY,
                RescueY = rescueY,
                Sweep = PhysicsController.LastSweep
            };
            // Example: after 65 records, _write is 5 and _count stays at 60, so slots 5 to 59 and
            // then 0 to 4 hold ticks 6 through 65 in order.
            _write = (_write + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }
        }

        /// <summary>
        /// Dumps the buffered window once per run.
        /// </summary>
        internal static bool TryDump(string reason)
        {
            // Returns false without logging when debug logging is off, a dump already happened
            // this run, or nothing is recorded. The flag is set before the text is built.
            if (!Plugin.DebugLogEnabled || _dumpedThisRun || _count <= 0)
            {
                return false;
            }

            _dumpedThisRun = true;
            // Pre-sizes the builder at roughly 260 characters per tick.
            StringBuilder sb = new StringBuilder(_count * 260);
            sb.Append(string.Format("Shield Sledding: tick trace dump ({0}), {1} ticks:", reason, _count));

            // Index of the oldest entry; adding Capacity keeps the value non-negative before the
            // modulo. Example: _write 5 with _count 60 gives start 5, and _write 3 with _count 3
            // gives start 0.
            int start = (_write - _count + Capacity) % Capacity;
            for (int i = 0; i < _count; i++)
            {
                Entry e = _ring[(start + i) % Capacity];
                string terr = float.IsNaN(e.TerrainY) ? "none" : e.TerrainY.ToString("F2");
                string wtr = e.HasWater ? e.WaterY.ToString("F2") : "none";
                string calm = e.HasCalm ? e.CalmY.ToString("F2") : "none";
                // Ground label: "none" without ground, "water" for a water surface, otherwise the
                // collider's name, or "solid" when no collider is held.
                string groundName = !e.HasGround
                    ? "none"
                    : e.WaterGround ? "water" : e.GroundCol != null ? e.GroundCol.name : "solid";

                sb.Append('\n');
                sb.Append(string.Format(
                    "  t={0:F2} pos=({1:F1},{2:F2},{3:F1}) ",
                    e.FixedTime,
                    e.Pos.x,
                    e.Pos.y,
                    e.Pos.z));
                sb.Append(string.Format(
                    "feet={0:F2} terr={1} water={2} calm={3} ",
                    e.FeetY,
                    terr,
                    wtr,
                    calm));
                sb.Append(string.Format(
                    "skim={0} handoff={1} tickW={2} ",
                    e.Skim,
                    e.Handoff,
                    e.TickWater));
                sb.Append(string.Format(
                    "gnd={0} wGnd={1} nY={2:F2} col='{3}' ",
                    e.Grounded,
                    e.WaterGround,
                    e.GroundNy,
                    groundName));
                sb.Append(string.Format(
                    "spd={0:F1} vy={1:F2} ",
                    e.Speed,
                    e.VelY));
                // These distances are multiplied by 100 and printed as whole numbers with a "c"
                // suffix, so each line shows hundredths of the stored value.
                sb.Append(string.Format(
                    "mXZ={0:F0}c mY={1:F0}c ",
                    e.MotionXZ * 100f,
                    e.MotionY * 100f));
                sb.Append(string.Format(
                    "depXZ={0:F0}c cY={1:F0}c rY={2:F0}c ",
                    e.DepenXZ * 100f,
                    e.ConstrainY * 100f,
                    e.RescueY * 100f));
                sb.Append(string.Format(
                    "sweep=[{0}]",
                    e.Sweep));
            }

            Plugin.Log.LogInfo(sb.ToString());
            return true;
        }
    }
}
