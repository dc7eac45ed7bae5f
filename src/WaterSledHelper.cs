/*
 * Decides when a sledding player skims across water instead of ending the ride, and keeps the
 * rider on a flat plane a little above the liquid surface. BeginPhysicsTick evaluates the skim
 * once per fixed step and caches the result. IsWaterSledding and TryGetWaterSledGround read that
 * cache, and ShouldEndSledForWater decides whether water ends the sled. ApplySoftWaterFollow moves
 * body and transform toward the ride plane, or hands off to terrain or ice. Every height comes
 * from TryGetAnyWaterSurface, which prefers the live wave level, falls back to character and ocean
 * levels, and smooths the result. All methods share static commit, latch, grace and cache fields,
 * and ResetSurfaceSmoothing clears them.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ShieldSledding
{
    internal static class WaterSledHelper
    {
        /// <summary>
        /// Smoothed liquid height returned by TryGetAnyWaterSurface. CommitSkim reseeds it to the
        /// engage height, and it is meaningful only while _hasSmoothedSurface is true.
        /// </summary>
        private static float _smoothedSurfaceY;
        private static bool _hasSmoothedSurface;
        /// <summary>Time.time of the last blend, so the many reads within one step blend once.</summary>
        private static float _smoothedAt = -1f;
        /// <summary>
        /// Time.time deadline set WaterLatchSeconds ahead by RefreshWaterLatch. Once it passes,
        /// IsSkimCommitted is false even if _skimCommitted is still set, and the smoothed surface
        /// can no longer stand in for a missing reading.
        /// </summary>
        private static float _waterLatchUntil;
        /// <summary>
        /// Time.time when speed first fell below the cancel threshold during a skim, or -1 while it
        /// is not below.
        /// </summary>
        private static float _belowCancelSpeedSince = -1f;
        /// <summary>
        /// Raw commit flag. Callers outside this class should use IsSkimCommitted, which also
        /// requires the latch.
        /// </summary>
        private static bool _skimCommitted;
        /// <summary>
        /// Deadline during which a committed skim survives a loss of speed or of water contact.
        /// Each kept tick pushes it CancelGraceSeconds ahead.
        /// </summary>
        private static float _skimExitGraceUntil;
        private static float _lastEngageLogTime = -999f;
        /// <summary>
        /// Until this time, CanEngageSkimAtSurface refuses a new skim unless the player is back in
        /// water.
        /// </summary>
        private static float _landHandoffUntil;
        /// <summary>
        /// End of the window after a land handoff during which ShouldSkipLandMinSpeed stays true.
        /// </summary>
        private static float _postSkimMinSpeedSkipUntil;
        /// <summary>
        /// Per-fixed-step cache. _tickStamp holds the Time.fixedTime it was filled for, or -1 after
        /// a reset, and the next three fields hold that step's verdict and surface.
        /// </summary>
        private static float _tickStamp = -1f;
        private static bool _tickWaterSledding;
        private static float _tickSurfaceY;
        private static bool _tickHasSurface;

        private const float WaterLatchSeconds = 1.35f;
        private const float CancelGraceSeconds = 0.18f;
        private const float LandHandoffSeconds = 0.35f;
        private const float EngageLogCooldownSeconds = 2f;
        /// <summary>
        /// Engage window around the surface: feet may sit at most 0.35 above it or 2.1 below it.
        /// </summary>
        private const float EngageFeetAboveMax = 0.35f;
        private const float EngageFeetBelowMax = 2.1f;
        internal const float WadeDepth = 0.25f;
        private const float KneeDepthExit = 0.4f;
        /// <summary>
        /// Terrain higher than the decision liquid height plus this margin (0.25 below the liquid)
        /// counts as emergent land.
        /// </summary>
        private const float EmergentLandClearMargin = -0.25f;
        private const float SoftDeadzone = 0.04f;
        private const float HardSettleAbove = 0.08f;
        private const float HardSettleBelow = 0.1f;
        /// <summary>
        /// The ride plane sits this far below the liquid surface before the configured clearance is
        /// added back.
        /// </summary>
        private const float RideInset = 0.18f;
        /// <summary>
        /// Any height at or below this value means "no reading". The readers return it on failure.
        /// </summary>
        private const float InvalidLiquidSentinel = -5000f;
        /// <summary>
        /// Caps how far a wave reading may lift the decision height above the calm ocean level.
        /// </summary>
        private const float DecisionWaveMaxAboveCalm = 1.5f;

        /// <summary>
        /// Requires both the flag and an unexpired latch, so a committed skim lapses by itself 1.35
        /// s after its last refresh.
        /// </summary>
        internal static bool IsSkimCommitted =>
            _skimCommitted && Time.time <= _waterLatchUntil;

        internal static bool IsInLandHandoff =>
            Time.time <= _landHandoffUntil;

        /// <summary>
        /// True while a stable skim holds, during the land handoff, or for 1.15 s after a skim
        /// handed over to land.
        /// </summary>
        internal static bool ShouldSkipLandMinSpeed =>
            IsStableWaterSkim || IsInLandHandoff || Time.time <= _postSkimMinSpeedSkipUntil;

        internal static bool IsStableWaterSkim =>
            IsSkimCommitted && !IsInLandHandoff;

        /// <summary>
        /// True only when the cache was filled in the current fixed step and its verdict was
        /// positive.
        /// </summary>
        internal static bool IsTickWaterSledding =>
            Mathf.Approximately(_tickStamp, Time.fixedTime) && _tickWaterSledding;

        /// <summary>
        /// An upward entry snap larger than this, in metres below the plane, triggers a trace dump.
        /// </summary>
        const float EntrySnapDumpThreshold = 0.30f;

        internal static bool CanWaterSled(float speed) =>
            ConfigManager.EnableWaterSledding.Value && speed >= GetEngageMinSpeed();

        internal static bool CanKeepWaterSled(float speed) =>
            ConfigManager.EnableWaterSledding.Value && speed >= GetCancelMinSpeed();

        /// <summary>
        /// The engage threshold is never lower than the cancel threshold, so a skim starts at a
        /// higher speed than it needs to continue. For example, WaterSledMinSpeed 6 and sustain 3
        /// mean engaging at 6 and keeping the skim down to 3.
        /// </summary>
        private static float GetEngageMinSpeed() =>
            Mathf.Max(GetCancelMinSpeed(), ConfigManager.WaterSledMinSpeed.Value);

        /// <summary>
        /// The cancel threshold has a floor of 0.5. A sustain speed configured at 0.2 still cancels
        /// below 0.5.
        /// </summary>
        private static float GetCancelMinSpeed() =>
            Mathf.Max(0.5f, ConfigManager.WaterSledSustainSpeed.Value);

        /// <summary>
        /// Fills the per-step cache once per fixed step, with state changes allowed; later calls in
        /// the same step return at once. Call it before IsWaterSledding in a step, or readers see
        /// the previous step's verdict.
        /// </summary>
        internal static void BeginPhysicsTick(Player player, float speed)
        {
            // Compares against Time.fixedTime, so repeated calls inside one physics step share a
            // single evaluation.
            if (!Mathf.Approximately(_tickStamp, Time.fixedTime))
            {
                _tickStamp = Time.fixedTime;
                _tickWaterSledding = EvaluateWaterSledding(player, speed, allowMutate: true);
                _tickHasSurface = TryGetAnyWaterSurface(player, out _tickSurfaceY);
                if (!_tickHasSurface)
                    _tickSurfaceY = 0f;
            }
        }

        /// <summary>
        /// Ignores player and speed and returns the last cached verdict from whichever step filled
        /// it. It returns false only before the first fill or after a reset.
        /// </summary>
        internal static bool IsWaterSledding(Player player, float speed)
        {
            if (_tickStamp >= 0f)
                return _tickWaterSledding;
            return false;
        }

        /// <summary>
        /// A committed skim is kept while speed stays at or above the cancel threshold and water is
        /// near. Each kept tick renews the latch, clears the below-speed timer and extends the exit
        /// grace. Without a commit, it needs engage speed, a surface and CanEngageSkimAtSurface to
        /// pass, and then it commits at that surface.
        /// </summary>
        private static bool EvaluateWaterSledding(Player player, float speed, bool allowMutate)
        {
            if (player == null || !ConfigManager.EnableWaterSledding.Value)
                return false;

            if (_skimCommitted)
            {
                if (CanKeepWaterSled(speed) && IsNearWaterBody(player))
                {
                    if (allowMutate)
                    {
                        RefreshWaterLatch();
                        _belowCancelSpeedSince = -1f;
                        _skimExitGraceUntil = Time.time + CancelGraceSeconds;
                    }

                    return true;
                }

                // During the short exit grace, which each kept tick renews, an already committed skim
                // survives a dip below the sustain speed or a brief loss of water contact, unless the
                // player is really under water.
                if (Time.time <= _skimExitGraceUntil && IsNearWaterBody(player) && !IsTrulySubmerged(player))
                    return true;

                // Grace ran out or the player went under, so the commit is dropped. The next
                // evaluation goes through the engage path with its higher speed threshold.
                if (allowMutate)
                    ClearSkimCommit();
                return false;
            }

            if (!CanWaterSled(speed))
                return false;

            if (!TryGetAnyWaterSurface(player, out var surface))
                return false;

            if (!CanEngageSkimAtSurface(player, surface, allowMutate))
                return false;

            if (allowMutate)
            {
                CommitSkim(surface);
            }

            return true;
        }

        /// <summary>
        /// A committed skim counts as over water without checking position. Otherwise the answer
        /// comes from the proximity test.
        /// </summary>
        internal static bool IsOverWater(Player player)
        {
            if (player == null)
                return false;

            if (IsSkimCommitted)
                return true;

            return IsNearWaterBody(player);
        }

        internal static bool IsLiquidNearPlayer(Player player) =>
            player != null && IsNearWaterBody(player);

        /// <summary>
        /// Full reset of skim, latch, handoff and tick-cache state. After it, IsWaterSledding
        /// returns false until BeginPhysicsTick runs. _smoothedAt and the engage log time keep
        /// their values.
        /// </summary>
        internal static void ResetSurfaceSmoothing()
        {
            _hasSmoothedSurface = false;
            _waterLatchUntil = 0f;
            _landHandoffUntil = 0f;
            _postSkimMinSpeedSkipUntil = 0f;
            _tickStamp = -1f;
            _tickWaterSledding = false;
            _tickHasSurface = false;
            _tickSurfaceY = 0f;
            ClearSkimCommit();
        }

        internal static bool TryGetWaterSurface(Player player, out float surfaceY) =>
            TryGetAnyWaterSurface(player, out surfaceY);

        /// <summary>
        /// Builds a flat, upward-facing ground sample directly under the feet at the ride plane. It
        /// refuses when the feet are more than 4.5 m from the surface, unless a skim is committed.
        /// </summary>
        internal static bool TryBuildWaterGround(Player player, out GroundSample ground)
        {
            ground = default;
            if (player == null || !TryGetAnyWaterSurface(player, out var surfaceY))
                return false;

            var feet = Utility.GetFeetPosition(player);
            if (Mathf.Abs(feet.y - surfaceY) > 4.5f && !IsSkimCommitted)
                return false;

            // Example: surface 30 and clearance 0.1 give 30 - 0.18 + 0.1 = 29.92. Clearance is
            // clamped to 0..0.6, so the plane lies between 0.18 below and 0.42 above the liquid.
            var rideY = GetRidePlaneY(surfaceY);

            ground.Point = new Vector3(feet.x, rideY, feet.z);
            ground.Normal = Vector3.up;
            ground.Collider = null;
            ground.SlopeAngle = 0f;
            ground.SlopeDown = Vector3.zero;
            ground.Downhill = Vector3.zero;
            ground.Biome = Heightmap.Biome.Ocean;
            ground.IsWaterSurface = true;
            // WaterSurfaceY stores the ride plane, not the liquid height.
            // GetLiquidSurfaceFromRidePlane converts it back.
            ground.WaterSurfaceY = rideY;
            return true;
        }

        /// <summary>
        /// Relies on the per-step cache, so it yields nothing in a step before BeginPhysicsTick or
        /// ShouldEndSledForWater has filled it.
        /// </summary>
        internal static bool TryGetWaterSledGround(Player player, float speed, out GroundSample ground)
        {
            ground = default;
            if (!IsWaterSledding(player, speed))
                return false;

            return TryBuildWaterGround(player, out ground);
        }

        /// <summary>
        /// Returns true when water should end the sled. The checks run in order: disabled sledding
        /// ends only in water; a true submersion ends; an active skim ends after the speed grace; a
        /// fresh engage keeps the sled; standing on terrain near the waterline keeps it; deep or
        /// knee-deep water ends it; feet more than 0.35 under the surface end it.
        /// </summary>
        internal static bool ShouldEndSledForWater(Player player, float speed)
        {
            if (player == null || !ConfigManager.EnableWaterSledding.Value)
            {
                var nonWaterExit = Utility.IsInDeepWater(player) || (player != null && player.InWater());
                if (nonWaterExit)
                    LogWaterEnd(player, "waterDisabled", speed);
                return nonWaterExit;
            }

            if (IsTrulySubmerged(player))
            {
                ClearSkimCommit();
                LogWaterEnd(player, "trulySubmerged", speed);
                return true;
            }

            if (IsWaterSledding(player, speed))
            {
                if (!CanKeepWaterSled(speed))
                {
                    // Timer example: speed drops at t = 10.00. The sled ends at the first check
                    // after 10.18. Until then, the extended exit grace keeps EvaluateWaterSledding
                    // from dropping the commit.
                    if (_belowCancelSpeedSince < 0f)
                        _belowCancelSpeedSince = Time.time;

                    if (Time.time - _belowCancelSpeedSince > CancelGraceSeconds)
                    {
                        ClearSkimCommit();
                        LogWaterEnd(player, "skimTooSlow", speed);
                        return true;
                    }

                    _skimExitGraceUntil = Time.time + CancelGraceSeconds;
                    return false;
                }

                _belowCancelSpeedSince = -1f;
                return false;
            }

            if (CanWaterSled(speed)
                && TryGetAnyWaterSurface(player, out var surface)
                && CanEngageSkimAtSurface(player, surface, allowMutate: true)
                && !IsTrulySubmerged(player))
            {
                // Writes the tick cache directly, so later reads in this step already see the
                // skim. A following BeginPhysicsTick in the same step will not overwrite it.
                CommitSkim(surface);
                _tickStamp = Time.fixedTime;
                _tickWaterSledding = true;
                _tickHasSurface = true;
                _tickSurfaceY = surface;
                return false;
            }

            // Never end on deep-water while planted on heightmap that sits near or above the waterline.
            if (Utility.IsPlantedOnHeightmap(player))
            {
                if (Utility.TryGetTerrainHeightPublic(Utility.GetFeetPosition(player), out var terrainUnder))
                {
                    // Uses the decision surface, or the calm ocean when none is plausible. Terrain
                    // no more than 0.4 below that height keeps the sled. Example: water 30 and
                    // terrain 29.7 stay, since 29.7 ≥ 29.6.
                    var oceanY = TryGetDecisionWaterSurface(player, out var liquidUnder)
                        ? liquidUnder
                        : ReadCalmOceanLevel();
                    if (oceanY > InvalidLiquidSentinel && terrainUnder >= oceanY - KneeDepthExit)
                        return false;
                }
            }

            // Submersion depth is measured from the root transform, not the feet.
            if (Utility.IsInDeepWater(player) || GetSubmersionDepth(player) > KneeDepthExit)
            {
                ClearSkimCommit();
                LogWaterEnd(player, "kneeDepth", speed);
                return true;
            }

            if (TryGetAnyWaterSurface(player, out var surfaceY)
                && Utility.GetFeetPosition(player).y < surfaceY - EngageFeetAboveMax)
            {
                ClearSkimCommit();
                LogWaterEnd(player, "feetUnderSurface", speed);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Debug-only trace of the ending reason. Unavailable heights print as NaN. Its surface
        /// read can advance the shared smoothing when it runs at a new Time.time.
        /// </summary>
        private static void LogWaterEnd(Player player, string branch, float speed)
        {
            if (!Plugin.DebugLogEnabled)
                return;

            var feetY = player != null ? Utility.GetFeetPosition(player).y : float.NaN;
            var terrainY = float.NaN;
            if (player != null)
                Utility.TryGetTerrainHeightPublic(Utility.GetFeetPosition(player), out terrainY);

            var surfaceY = float.NaN;
            var depth = 0f;
            if (player != null && TryGetAnyWaterSurface(player, out var surface))
            {
                surfaceY = surface;
                depth = GetSubmersionDepth(player);
            }

            var planted = player != null && Utility.IsPlantedOnHeightmap(player);

            Plugin.Log.LogInfo(
                $"Shield sledding water-end branch={branch} spd={speed:F1} " +
                $"feet={feetY:F2} terr={terrainY:F2} surface={surfaceY:F2} " +
                $"depth={depth:F2} planted={planted}");
        }

        /// <summary>
        /// Swimming or deep water always counts as submerged. Standing on the heightmap never does.
        /// Otherwise, the root must be more than 0.75 under the surface, or the feet more than 1.15
        /// under it with the root more than 0.35 under.
        /// </summary>
        private static bool IsTrulySubmerged(Player player)
        {
            if (player == null)
                return false;

            if (Utility.IsInDeepWater(player) || player.IsSwimming())
                return true;

            if (Utility.IsPlantedOnHeightmap(player))
                return false;

            var depth = GetSubmersionDepth(player);
            if (depth > 0.75f)
                return true;

            if (TryGetAnyWaterSurface(player, out var surface)
                && Utility.GetFeetPosition(player).y < surface - 1.15f
                && depth > 0.35f)
                return true;

            return false;
        }

        /// <summary>
        /// Picks a target height: the ride plane, terrain above the emergent line (a land handoff),
        /// terrain above the plane when not skimming, or ice above the water. It then moves body
        /// and transform toward that height without sinking below terrain, zeroes vertical velocity
        /// and marks ground contact. Unless a handoff happened, it also renews or establishes the
        /// skim commit and latch.
        /// </summary>
        internal static void ApplySoftWaterFollow(
            Player player,
            in GroundSample waterGround,
            ref Vector3 velocity,
            float dt)
        {
            if (player == null || !waterGround.IsWaterSurface)
                return;

            // Uses the controller's speed when it exists; otherwise the horizontal part of the
            // given velocity.
            float speed = ShieldSledController.Instance != null
                ? ShieldSledController.Instance.CurrentSpeed
                : Utility.HorizontalSpeed(velocity);
            // Counts as active when speed alone qualifies, even before any commit.
            var skimActive = _skimCommitted || CanWaterSled(speed) || CanKeepWaterSled(speed);
            var surfaceY = waterGround.WaterSurfaceY;
            // Converts the ride plane back to a liquid height, then bounds it against the calm
            // ocean for land decisions.
            var liquidSurfaceY = GetLiquidSurfaceFromRidePlane(waterGround.WaterSurfaceY);
            var decisionLiquidY = ResolveDecisionLiquidY(player, liquidSurfaceY);
            // Example: decision liquid 30 gives an emergent line at 29.75. Terrain at 29.8 under
            // the root then hands off to land.
            var emergentLandY = GetEmergentLandY(decisionLiquidY);
            bool handoffToLand = false;

            // Land wins when calm ocean is the decision reference — wave crests stay on WaterSurfaceY.
            if (Utility.TryGetTerrainHeightPublic(player.transform.position, out var terrainUnder)
                && terrainUnder > emergentLandY)
            {
                surfaceY = terrainUnder;
                handoffToLand = true;
                ClearSkimForLandTransition();
            }
            else if (Utility.TryGetTerrainHeightPublic(player.transform.position, out terrainUnder)
                && terrainUnder > surfaceY
                && !skimActive)
            {
                surfaceY = terrainUnder;
            }

            // Rock/beach ice on top of a low/stale ocean surface — settle on the ice plane, not the sea.
            if (Utility.TryProbeGroundBelow(player, 3f, out var iceAbove)
                && Utility.IsIceRideSurface(iceAbove.Collider)
                && iceAbove.Point.y > waterGround.WaterSurfaceY + 0.05f)
            {
                var clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
                surfaceY = iceAbove.Point.y + clearance;
                handoffToLand = true;
                ClearSkimForLandTransition();
            }

            var feetY = Utility.GetFeetPosition(player).y;
            // Positive delta means the feet are above the target height.
            var delta = feetY - surfaceY;
            // True when speed qualifies but nothing is committed yet, which is a rider still
            // entering from below the plane.
            var belowWaterSkimSettle = skimActive && !_skimCommitted && !handoffToLand;

            // Offsets within ±0.04 are left alone to avoid jitter.
            if (Mathf.Abs(delta) > SoftDeadzone)
            {
                float settle;
                // Larger offsets settle in one step; small ones move toward the plane at a capped rate.
                bool hardSettle = delta > HardSettleAbove || delta < -HardSettleBelow;
                if (hardSettle)
                {
                    settle = -delta;
                    if (belowWaterSkimSettle && settle > 0f)
                    {
                        // Cap only the upward snap while still below the ride plane (entry).
                        float maxUp = Mathf.Max(3f, speed * KneeDepthExit) * Mathf.Max(dt, 0.001f);
                        settle = Mathf.Min(settle, maxUp);

                        if (-delta > EntrySnapDumpThreshold)
                            SledTickTrace.TryDump("water entry snap");
                    }
                }
                else
                {
                    // Example: dt 0.005 gives max(0.06, 0.04) = 0.06, so an offset of -0.1 rises
                    // only 0.06 this step.
                    float maxStep = Mathf.Max(0.06f, 8f * Mathf.Max(dt, 0.001f));
                    settle = Mathf.Clamp(-delta, -maxStep, maxStep);
                }

                // Body and transform get the same target, so neither lags the other.
                var body = Utility.GetBody(player);
                var target = body != null ? body.position : player.transform.position;
                target.y += settle;

                if (Utility.TryGetTerrainHeightPublic(target, out var terrainBelow))
                {
                    // Adds the root-to-feet offset so the clamp keeps the feet, not the root, at
                    // or above the terrain.
                    var rootDeltaToFeet = player.transform.position.y - feetY;
                    var minRootY = terrainBelow + rootDeltaToFeet;
                    if (target.y < minRootY)
                    {
                        target.y = minRootY;
                        // Only count as handoff when the heightmap sits above the emergent-land line.
                        if (terrainBelow > emergentLandY)
                        {
                            handoffToLand = true;
                            ClearSkimForLandTransition();
                        }
                    }
                }

                if (body != null)
                    body.position = target;
                player.transform.position = target;
            }

            // Vertical velocity is zeroed and ground contact is set, so the plane acts as ground
            // this step. The swim timer is reset to 1.
            velocity.y = 0f;
            player.m_lastGroundPoint = new Vector3(
                player.transform.position.x,
                surfaceY,
                player.transform.position.z);
            player.m_lastGroundNormal = Vector3.up;
            player.m_groundContact = true;
            player.m_swimTimer = 1f;

            // After a handoff, it returns before the latch refresh, so the cleared commit stays
            // cleared.
            if (handoffToLand)
                return;

            // A qualifying skim over water ends any pending land handoff at once.
            if (IsInLandHandoff && skimActive)
                _landHandoffUntil = 0f;

            // True when terrain raised the target more than 0.02 above the ride plane.
            var terrainLiftsRidePlane = surfaceY > waterGround.WaterSurfaceY + 0.02f;
            if (!IsInLandHandoff)
            {
                // Sustain the latch on seam ticks; only frames where terrain lifts the
                // ride plane above the water surface without an active skim are skipped.
                var needEngage = (!terrainLiftsRidePlane || _skimCommitted) || skimActive;
                if (needEngage)
                {
                    if (!_skimCommitted && skimActive)
                        CommitSkim(liquidSurfaceY);
                    else if (!terrainLiftsRidePlane && !_skimCommitted)
                        _skimCommitted = true; // wave-chop / seam dips: reinforce, stay in water
                    // The latch is refreshed only at or above the cancel speed. Below it,
                    // IsSkimCommitted lapses 1.35 s later even though the flag stays set.
                    if (speed >= GetCancelMinSpeed())
                        RefreshWaterLatch();
                }
            }
        }

        /// <summary>
        /// Runs the follow step with a throwaway zero velocity, so only position, ground fields and
        /// skim state change.
        /// </summary>
        internal static void MaintainWaterSurface(
            Player player,
            in GroundSample waterGround,
            float dt)
        {
            if (player == null || !waterGround.IsWaterSurface)
                return;

            var velocity = Vector3.zero;
            ApplySoftWaterFollow(player, waterGround, ref velocity, dt);
        }

        /// <summary>
        /// Marks the skim committed, resets the speed timer and grace, and reseeds smoothing at the
        /// given height, so the plane starts there instead of blending in. It also renews the
        /// latch. Only a new commit logs: at info level at most every 2 s, otherwise at debug
        /// level.
        /// </summary>
        private static void CommitSkim(float surfaceY)
        {
            var wasInactive = !_skimCommitted;
            _skimCommitted = true;
            _belowCancelSpeedSince = -1f;
            _skimExitGraceUntil = Time.time + CancelGraceSeconds;

            _smoothedSurfaceY = surfaceY;
            _hasSmoothedSurface = true;
            RefreshWaterLatch();

            if (wasInactive && Plugin.DebugLogEnabled)
            {
                var msg = $"Shield Sledding: water skim engaged at Y={surfaceY:F1}.";
                if (Time.time - _lastEngageLogTime >= EngageLogCooldownSeconds)
                {
                    _lastEngageLogTime = Time.time;
                    Plugin.Log.LogInfo(msg);
                }
                else
                {
                    Plugin.Log.LogDebug(msg);
                }
            }
        }

        /// <summary>
        /// Drops the commit and its timers but leaves the latch and smoothed surface. The tick
        /// verdict is cleared only if the cache belongs to the current step.
        /// </summary>
        private static void ClearSkimCommit()
        {
            _skimCommitted = false;
            _belowCancelSpeedSince = -1f;
            _skimExitGraceUntil = 0f;
            if (Mathf.Approximately(_tickStamp, Time.fixedTime))
                _tickWaterSledding = false;
        }

        /// <summary>
        /// Also zeroes the latch. The handoff and min-speed-skip windows start only if a skim was
        /// actually committed.
        /// </summary>
        internal static void ClearSkimForLandTransition()
        {
            var wasSkimming = _skimCommitted;
            ClearSkimCommit();
            _waterLatchUntil = 0f;
            if (wasSkimming)
            {
                _landHandoffUntil = Time.time + LandHandoffSeconds;
                _postSkimMinSpeedSkipUntil = Time.time + 1.15f;
            }

            if (Mathf.Approximately(_tickStamp, Time.fixedTime))
                _tickWaterSledding = false;
        }

        private static float GetRidePlaneY(float surfaceY)
        {
            var clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
            return surfaceY - RideInset + clearance;
        }

        /// <summary>
        /// Exact inverse of GetRidePlaneY for the same clearance setting.
        /// </summary>
        private static float GetLiquidSurfaceFromRidePlane(float rideY)
        {
            var clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
            return rideY + RideInset - clearance;
        }

        private static float GetEmergentLandY(float liquidY) =>
            liquidY + EmergentLandClearMargin;

        /// <summary>
        /// Returns the world ocean level, or the sentinel when there is no zone system or the value
        /// is invalid. The negated comparison also rejects NaN.
        /// </summary>
        private static float ReadCalmOceanLevel()
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
                return InvalidLiquidSentinel;

            var ocean = zoneSystem.m_waterLevel;
            if (!(ocean > InvalidLiquidSentinel))
                return InvalidLiquidSentinel;

            return ocean;
        }

        /// <summary>
        /// When both readings are plausible, the result lies between calm and calm + 1.5. For
        /// example, calm 30 with wave 32 gives 31.5, and wave 29 gives 30. Otherwise it falls back
        /// to calm, then to the wave value unchecked. Without a player, only the sentinel and NaN
        /// decide plausibility.
        /// </summary>
        private static float ResolveDecisionLiquidY(Player player, float waveLiquidY)
        {
            var calm = ReadCalmOceanLevel();
            var root = 0f;
            var feet = 0f;
            var hasPlayer = player != null;
            if (hasPlayer)
            {
                root = player.transform.position.y;
                feet = Utility.GetFeetPosition(player).y;
            }

            var calmPlausible = hasPlayer
                ? IsPlausibleSurface(calm, root, feet)
                : calm > InvalidLiquidSentinel;
            var wavePlausible = hasPlayer
                ? IsPlausibleSurface(waveLiquidY, root, feet)
                : !float.IsNaN(waveLiquidY) && waveLiquidY > InvalidLiquidSentinel;

            if (calmPlausible && wavePlausible)
            {
                // Cap wave-above-calm inside skim envelope only (never raises to full wave height).
                return Mathf.Max(calm, Mathf.Min(waveLiquidY, calm + DecisionWaveMaxAboveCalm));
            }

            if (calmPlausible)
                return calm;

            return waveLiquidY;
        }

        /// <summary>
        /// Same bounding rule as ResolveDecisionLiquidY, but the wave value is the smoothed
        /// surface. It returns false instead of an unchecked value when neither reading is
        /// plausible.
        /// </summary>
        internal static bool TryGetDecisionWaterSurface(Player player, out float surfaceY)
        {
            surfaceY = 0f;
            if (player == null)
                return false;

            // Raw wave/liquid for land-gate comparison (not RidePlane-mapped).
            var waveY = float.NaN;
            if (TryGetAnyWaterSurface(player, out var waveRaw))
                waveY = waveRaw;

            var calm = ReadCalmOceanLevel();
            var root = player.transform.position.y;
            var feet = Utility.GetFeetPosition(player).y;
            var calmOk = IsPlausibleSurface(calm, root, feet);
            var waveOk = !float.IsNaN(waveY) && IsPlausibleSurface(waveY, root, feet);

            if (calmOk && waveOk)
            {
                surfaceY = Mathf.Max(calm, Mathf.Min(waveY, calm + DecisionWaveMaxAboveCalm));
                return true;
            }

            if (calmOk)
            {
                surfaceY = calm;
                return true;
            }

            if (waveOk)
            {
                surfaceY = waveY;
                return true;
            }

            return false;
        }

        internal static bool TryGetCalmOceanLevel(out float calmY)
        {
            calmY = ReadCalmOceanLevel();
            return calmY > InvalidLiquidSentinel;
        }

        /// <summary>
        /// Example: ride 29.92 with clearance 0.1 gives liquid 30; with calm ocean also at 30, the
        /// emergent line is 29.75.
        /// </summary>
        internal static float GetEmergentLandYFromRidePlane(Player player, float rideY)
        {
            var liquidY = GetLiquidSurfaceFromRidePlane(rideY);
            return GetEmergentLandY(ResolveDecisionLiquidY(player, liquidY));
        }

        /// <summary>
        /// Samples terrain under the root first, then under the feet. It returns false when neither
        /// sample exists.
        /// </summary>
        private static bool IsHeightmapEmergentLand(Player player, float waveLiquidY)
        {
            if (player == null)
                return false;

            if (!Utility.TryGetTerrainHeightPublic(
                    player.transform.position,
                    out var terrainY)
                && !Utility.TryGetTerrainHeightPublic(
                    Utility.GetFeetPosition(player),
                    out terrainY))
                return false;

            var liquidY = ResolveDecisionLiquidY(player, waveLiquidY);
            return terrainY > GetEmergentLandY(liquidY);
        }

        /// <summary>
        /// A dry bank means terrain more than 0.05 above the decision liquid, with the feet between
        /// 0.35 below and 0.55 above that terrain. Terrain is sampled at the feet first, then at
        /// the root.
        /// </summary>
        private static bool IsDryBankPlanted(Player player, float waveLiquidY)
        {
            if (player == null)
                return false;

            if (!Utility.TryGetTerrainHeightPublic(
                    Utility.GetFeetPosition(player),
                    out var terrainY)
                && !Utility.TryGetTerrainHeightPublic(
                    player.transform.position,
                    out terrainY))
                return false;

            var liquidY = ResolveDecisionLiquidY(player, waveLiquidY);
            if (terrainY <= liquidY + 0.05f)
                return false;

            var feetY = Utility.GetFeetPosition(player).y;
            return feetY >= terrainY - 0.35f && feetY <= terrainY + 0.55f;
        }

        /// <summary>
        /// Rules run in order. During a handoff, a dry bank or solid emergent land blocks the
        /// engage and extends the handoff; being out of water blocks it; being in water ends the
        /// handoff. Then a dry bank blocks, a deep column allows, and feet in the window allow when
        /// in water or not over emergent land. Over emergent land, the feet must be in the window
        /// with no solid land near them.
        /// </summary>
        private static bool CanEngageSkimAtSurface(
            Player player,
            float surfaceY,
            bool allowMutate = false)
        {
            if (player == null)
                return false;

            var decisionWaterY = ResolveDecisionLiquidY(player, surfaceY);

            if (IsInLandHandoff)
            {
                var exitedWater = Utility.TryProbeSolidLandNearFeet(
                    player,
                    decisionWaterY,
                    out _);
                if (IsDryBankPlanted(player, surfaceY)
                    || (exitedWater && IsHeightmapEmergentLand(player, surfaceY)))
                {
                    if (allowMutate)
                        _landHandoffUntil = Time.time + LandHandoffSeconds;
                    return false;
                }

                if (!player.InWater())
                    return false;

                if (allowMutate)
                    _landHandoffUntil = 0f;
            }

            if (IsDryBankPlanted(player, surfaceY))
                return false;

            // Shoreline lip: metres of water still under the capsule reads solid to ground probes.
            if (IsOverDeepWaterColumn(player, surfaceY))
                return true;

            if (player.InWater())
            {
                if (IsFeetCloseEnoughToEngage(player, surfaceY)
                    || IsFeetCloseEnoughToEngage(player, decisionWaterY))
                    return true;
            }

            if (!IsHeightmapEmergentLand(player, surfaceY))
            {
                if (IsFeetCloseEnoughToEngage(player, surfaceY)
                    || IsFeetCloseEnoughToEngage(player, decisionWaterY))
                    return true;
            }

            if (!IsFeetCloseEnoughToEngage(player, surfaceY)
                && !IsFeetCloseEnoughToEngage(player, decisionWaterY))
                return false;

            if (Utility.TryProbeSolidLandNearFeet(
                    player,
                    decisionWaterY,
                    out _))
                return false;

            // Example: surface 30 needs feet at or below 29.75, or no solid non-water ground
            // within 0.6 m below.
            var feetBelowSurface = Utility.GetFeetPosition(player).y <= surfaceY - WadeDepth;
            var noSolidBeneath = !Utility.TryProbeGroundBelow(player, 0.6f, out var ground)
                || ground.IsWaterSurface
                || Utility.GetFeetHeightAboveGround(player, ground) > 0.6f;

            return feetBelowSurface || noSolidBeneath;
        }

        /// <summary>
        /// Example: surface 30 accepts feet from 27.9 to 30.35 inclusive.
        /// </summary>
        private static bool IsFeetCloseEnoughToEngage(Player player, float surfaceY)
        {
            var feetY = Utility.GetFeetPosition(player).y;
            return feetY <= surfaceY + EngageFeetAboveMax
                && feetY >= surfaceY - EngageFeetBelowMax;
        }

        private static void RefreshWaterLatch() =>
            _waterLatchUntil = Time.time + WaterLatchSeconds;

        /// <summary>
        /// Near water means in water, or feet or root near a surface, or over a deep column.
        /// Failing that, a committed skim whose smoothed surface is within 1.6 m of the feet still
        /// counts.
        /// </summary>
        private static bool IsNearWaterBody(Player player)
        {
            if (player == null)
                return false;

            if (player.InWater())
                return true;

            if (TryGetAnyWaterSurface(player, out var surface))
            {
                if (IsFeetNearSurface(player, surface) || IsOverDeepWaterColumn(player, surface))
                    return true;
            }

            if (IsSkimCommitted && _hasSmoothedSurface
                && Mathf.Abs(Utility.GetFeetPosition(player).y - _smoothedSurfaceY) < 1.6f)
                return true;

            return false;
        }

        /// <summary>
        /// Feet from 2.1 below to 1.1 above the surface, or root from 1.1 below to 1.85 above,
        /// count as near.
        /// </summary>
        private static bool IsFeetNearSurface(Player player, float surfaceY)
        {
            var feetY = Utility.GetFeetPosition(player).y;
            var rootY = player.transform.position.y;
            var feetNear = feetY <= surfaceY + 1.1f && feetY >= surfaceY - EngageFeetBelowMax;
            var rootDipping = rootY <= surfaceY + 1.85f && rootY >= surfaceY - 1.1f;
            return feetNear || rootDipping;
        }

        /// <summary>
        /// Requires feet between 2.5 below and 1.35 above the surface. Then no ground within 6 m,
        /// ground that is itself water, or ground at least 0.25 below the surface means deep.
        /// Example: surface 30 with ground 29.8 is not deep; ground 29.7 is.
        /// </summary>
        private static bool IsOverDeepWaterColumn(Player player, float surfaceY)
        {
            var feetY = Utility.GetFeetPosition(player).y;
            if (feetY > surfaceY + 1.35f || feetY < surfaceY - 2.5f)
                return false;

            if (!Utility.TryProbeGroundBelow(player, 6f, out var ground))
                return true;

            if (ground.IsWaterSurface)
                return true;

            return ground.Point.y <= surfaceY - WadeDepth;
        }

        /// <summary>
        /// Depth of the root below the smoothed surface, clamped at 0. It returns 0 when no surface
        /// is found.
        /// </summary>
        private static float GetSubmersionDepth(Player player)
        {
            if (!TryGetAnyWaterSurface(player, out var surfaceY))
                return 0f;

            return Mathf.Max(0f, surfaceY - player.transform.position.y);
        }

        /// <summary>
        /// Raw height priority: the live wave level at the feet; then the character liquid level,
        /// capped at ocean + 0.45 when the ocean is plausible; then the ocean level. Each candidate
        /// must pass IsPlausibleSurface. The raw value then feeds a smoothed height that advances
        /// at most once per Time.time.
        /// </summary>
        private static bool TryGetAnyWaterSurface(Player player, out float surfaceY)
        {
            surfaceY = 0f;
            if (player == null)
                return false;

            float raw = float.NaN;
            var feet = Utility.GetFeetPosition(player);
            var feetY = feet.y;
            var rootY = player.transform.position.y;
            var waveY = ReadLiveWaveSurface(feet);
            var oceanY = ReadOceanSurfaceY(player.transform.position);

            // Prefer live wave height so skim latch can rise with the sea; ocean is fallback only.
            if (IsPlausibleSurface(waveY, rootY, feetY))
            {
                raw = waveY;
            }
            else
            {
                var liquidY = ReadCharacterLiquidLevel(player);
                if (IsPlausibleSurface(liquidY, rootY, feetY))
                {
                    raw = IsPlausibleSurface(oceanY, rootY, feetY)
                        ? Mathf.Min(liquidY, oceanY + 0.45f)
                        : liquidY;
                }
                else if (IsPlausibleSurface(oceanY, rootY, feetY))
                {
                    raw = oceanY;
                }
            }

            // When no reading is plausible, the last smoothed height is reused while the latch
            // holds and it lies within 2 m of the feet.
            if (float.IsNaN(raw) && _hasSmoothedSurface
                && Time.time <= _waterLatchUntil
                && Mathf.Abs(feetY - _smoothedSurfaceY) < 2f)
            {
                if (!IsPlausibleSurface(oceanY, rootY, feetY))
                {
                    surfaceY = _smoothedSurfaceY;
                    return true;
                }

                raw = Mathf.Lerp(_smoothedSurfaceY, oceanY, KneeDepthExit);
            }

            if (float.IsNaN(raw))
                return false;

            // Keep the skim smoother than the waves so the rider hovers on a stable average.
            if (!_hasSmoothedSurface)
            {
                _smoothedSurfaceY = raw;
                _hasSmoothedSurface = true;
            }
            else if (_smoothedAt != Time.time)
            {
                _smoothedAt = Time.time;
                var dt = Mathf.Max(Time.deltaTime, 0.001f);
                var delta = raw - _smoothedSurfaceY;
                // ~70 ms time constant; large steps blend faster.
                var blend = 1f - Mathf.Exp(-14f * dt);
                if (Mathf.Abs(delta) > KneeDepthExit)
                    blend = Mathf.Clamp01(blend * 3f);

                _smoothedSurfaceY = Mathf.Lerp(_smoothedSurfaceY, raw, blend);
            }

            surfaceY = _smoothedSurfaceY;
            return true;
        }

        /// <summary>
        /// Any exception or invalid level becomes the sentinel, so callers only need the
        /// plausibility check.
        /// </summary>
        private static float ReadLiveWaveSurface(Vector3 worldPos)
        {
            try
            {
                var level = Floating.GetLiquidLevel(worldPos, 1f);
                if (level > InvalidLiquidSentinel)
                    return level;
            }
            catch
            {
            }

            return InvalidLiquidSentinel;
        }

        /// <summary>
        /// Falls back to the m_liquidLevel field when the method throws or returns an invalid
        /// level.
        /// </summary>
        private static float ReadCharacterLiquidLevel(Player player)
        {
            try
            {
                var level = player.GetLiquidLevel();
                if (level > InvalidLiquidSentinel)
                    return level;
            }
            catch
            {
            }

            var field = player.m_liquidLevel;
            return field > InvalidLiquidSentinel ? field : InvalidLiquidSentinel;
        }

        /// <summary>
        /// Reports the ocean level only where ground height is known and lies at least 0.25 below
        /// it. Example: ocean 30 with terrain 29.8 returns the sentinel.
        /// </summary>
        private static float ReadOceanSurfaceY(Vector3 worldPos)
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
                return InvalidLiquidSentinel;

            var ocean = zoneSystem.m_waterLevel;
            if (ocean <= InvalidLiquidSentinel)
                return InvalidLiquidSentinel;

            if (!zoneSystem.GetGroundHeight(worldPos, out var terrain) || terrain > ocean - WadeDepth)
                return InvalidLiquidSentinel;

            return ocean;
        }

        /// <summary>
        /// Accepts heights strictly between feet - 8 and feet + 6, and strictly between root - 9
        /// and root + 6. Example: feet 29 and root 30.8 reject 35, since 35 is not below 35.
        /// </summary>
        private static bool IsPlausibleSurface(float surfaceY, float rootY, float feetY)
        {
            if (float.IsNaN(surfaceY) || surfaceY <= InvalidLiquidSentinel)
                return false;

            const float maxBelow = 8f;
            const float maxAbove = 6f;
            return surfaceY > feetY - maxBelow && surfaceY < feetY + maxAbove
                && surfaceY > rootY - 9f && surfaceY < rootY + maxAbove;
        }
    }
}
