/*
 * Keeps a sledding player's feet at a configured clearance above terrain, built floors or land
 * beside water, and keeps the Character's cached ground and motion fields in step with the sled.
 * Each correction writes the same new root to the rigidbody (when there is one) and to the
 * transform, then updates m_lastGroundPoint, m_lastGroundNormal and m_groundContact so the next
 * physics step finds support. FixGroundClip and RescueUnderWorld try terrain penetration first,
 * then built-piece penetration, then a general downward probe, and WaterSledHelper's skim state
 * changes which of these run. SnapToGroundOnSledStart seeds ground contact when a sled run begins,
 * and UpdateSledFacing turns the character toward its travel direction at a rate that depends on
 * speed.
 */
using UnityEngine;

namespace ShieldSledding;

/// <summary>Ground logic for <see cref="ShieldSledController"/> only.</summary>
internal static class SledGroundSolver
{
    /// <summary>
    /// The success flag from FixGroundClip is discarded here.
    /// </summary>
    internal static void SeparateFromGround(Player player)
    {
        FixGroundClip(player);
    }

    /// <summary>
    /// Returns true when the player was lifted or already sits at clearance. Returns false when no
    /// ground is found, the ground is water, the hit lies too far above the feet, or the skim
    /// branch finds no land to lift onto.
    /// </summary>
    internal static bool FixGroundClip(Player player)
    {
        if (player == null) return false;

        // The rescue helpers cancel downward velocity through their ref argument. A throwaway
        // vector is passed so that only the position changes here.
        var ignoredVelocity = Vector3.zero;
        if (RescueTerrainPenetration(player, ref ignoredVelocity)) return true;
        if (RescueBuiltPiecePenetration(player, ref ignoredVelocity)) return true;

        var sled = ShieldSledController.Instance;

        // While skimming, the general ground probe is skipped entirely, and the call returns false
        // unless solid land is found near the feet.
        if (WaterSledHelper.IsTickWaterSledding || WaterSledHelper.IsSkimCommitted)
        {
            // While skimming, only lift onto solid land found near the feet.
            if (WaterSledHelper.TryGetDecisionWaterSurface(player, out var waterSurfaceY) &&
                Utility.TryProbeSolidLandNearFeet(player, waterSurfaceY, out var waterLand))
            {
                var feetClearance = GetTargetFeetClearance();
                var waterFeetHeight = Utility.GetFeetHeightAboveGround(player, waterLand);
                if (waterFeetHeight < feetClearance - 0.01f)
                {
                    // The lift is capped at 3.5 per call. For example, with a clearance of 0.3 and
                    // feet 0.1 below the land (height -0.1), the lift is 0.4.
                    var lift = Mathf.Min(3.5f, feetClearance - waterFeetHeight);
                    var waterBody = Utility.GetBody(player);
                    var waterRoot = waterBody != null ? waterBody.position : player.transform.position;
                    // Land normals with y below 0.45 are replaced by straight up, so a steep face
                    // lifts the player vertically instead of sideways.
                    var liftNormal = waterLand.Normal.y >= 0.45f ? waterLand.Normal : Vector3.up;
                    waterRoot += liftNormal * lift;
                    if (waterBody != null) waterBody.position = waterRoot;
                    player.transform.position = waterRoot;
                    // The skim state is cleared once the player has been placed on land.
                    WaterSledHelper.ClearSkimForLandTransition();
                    return true;
                }
            }

            return false;
        }

        if (!Utility.TryProbeGroundBelow(player, 3f, out var ground))
        {
            return false;
        }

        if (ground.IsWaterSurface)
        {
            return false;
        }

        var targetFeetHeight = GetTargetFeetClearance();
        var actualFeetHeight = Utility.GetFeetHeightAboveGround(player, ground);

        // Feet at or above the target, within a 0.01 tolerance, count as success, and the player
        // is not moved.
        if (actualFeetHeight >= targetFeetHeight - 0.01f)
        {
            return true;
        }

        var inInterior = Utility.IsInInterior(player);
        var toleranceAbove = inInterior ? 0.22f : 0.45f;

        // A hit point more than 0.45 above the feet (0.22 indoors) is rejected, so the player is
        // not pulled up onto it.
        if (ground.Point.y >
            Utility.GetFeetPosition(player).y + toleranceAbove)
        {
            return false;
        }

        // The correction is capped at 3.5 outdoors and 0.22 indoors.
        var correction = Mathf.Min(inInterior ? 0.22f : 3.5f, targetFeetHeight - actualFeetHeight);
        // During the startup blend, corrections under 0.12 are scaled by Lerp(0.55, 1, 1 -
        // StartupBlend). With a blend of 1 the factor is 0.55, so a correction of 0.1 becomes
        // 0.055. With a blend of 0.5 the factor is 0.775.
        if (correction < 0.12f && sled != null && sled.StartupBlend > 0.001f)
        {
            correction *= Mathf.Lerp(0.55f, 1f, 1f - sled.StartupBlend);
        }

        if (correction <= 0.001f)
        {
            return true;
        }

        var body = Utility.GetBody(player);
        var root = body != null ? body.position : player.transform.position;
        // The ground normal is used only when its y is at least 0.7; otherwise the push is
        // straight up.
        var normal = ground.Normal.y >= 0.7f ? ground.Normal : Vector3.up;
        root += normal * correction;

        if (body != null) body.position = root;
        player.transform.position = root;

        // The cached ground is refreshed only after an actual move, so the character's ground
        // state matches the corrected position.
        player.m_lastGroundPoint = ground.Point;
        player.m_lastGroundNormal = ground.Normal;
        player.m_lastGroundCollider = ground.Collider;
        player.m_groundContact = true;
        return true;
    }

    /// <summary>
    /// Pushes the player up when their feet sit below the terrain.
    /// Cancels downward velocity.
    /// </summary>
    internal static bool RescueTerrainPenetration(Player player, ref Vector3 velocity)
    {
        if (player == null || Utility.IsInInterior(player)) return false;

        var zone = ZoneSystem.instance;
        // The height comes from ZoneSystem.GetGroundHeight at the player's position, so only
        // terrain is considered, not built pieces.
        if (zone == null || !zone.GetGroundHeight(player.transform.position, out var terrainHeight))
        {
            return false;
        }

        var targetClearance = GetTargetFeetClearance();
        var feetY = Utility.GetFeetPosition(player).y;
        var terrainFloor = terrainHeight + targetClearance;

        // The method acts only when the feet are more than 0.02 below the terrain, and then lifts
        // them to terrain plus clearance. For example, with terrain at 10, clearance 0.3 and feet
        // at 9.9, the correction is 0.4.
        if (feetY >= terrainHeight - 0.02f)
        {
            return false;
        }

        var inSkimSurfaceBand = WaterSledHelper.IsSkimCommitted ||
                                WaterSledHelper.IsTickWaterSledding;

        // When the bed lies at least 0.25 below the water surface and the feet are within 0.55
        // below that surface, no correction is made.
        if (inSkimSurfaceBand &&
            WaterSledHelper.TryGetWaterSurface(player, out var waterSurfaceY))
        {
            // Deep test: real bed or bridge arch well under the surface.
            if (terrainHeight <= waterSurfaceY - 0.25f &&
                feetY >= waterSurfaceY - 0.55f)
            {
                // Genuine skim approach over an arch — do not treat probe as terrain penetration.
                return false;
            }

            // Shallow seabed: lift feet clear of seabed without inventing a solid floor.
            terrainFloor = Mathf.Max(terrainFloor, terrainHeight + targetClearance);
        }

        var correction = terrainFloor - feetY;
        if (correction <= 0.01f)
        {
            return false;
        }

        var position = player.transform.position;
        position.y += correction;

        var body = Utility.GetBody(player);
        if (body != null) body.position = position;
        player.transform.position = position;

        // Downward vertical velocity is zeroed so the caller does not carry fall speed back into
        // the ground after the lift.
        if (velocity.y < 0f)
        {
            velocity.y = 0f;
        }

        var downSpeed = Vector3.Dot(velocity, Vector3.down);
        if (downSpeed > 0f)
        {
            velocity += Vector3.up * downSpeed;
        }

        var needsWaterClear = false;
        if (inSkimSurfaceBand &&
            WaterSledHelper.TryGetDecisionWaterSurface(player, out var surface))
        {
            // The skim state is cleared only when the terrain stands at least 0.12 above the
            // decision water surface, that is, real land above water.
            needsWaterClear = terrainHeight >= surface + 0.12f;
        }

        if (needsWaterClear)
        {
            WaterSledHelper.ClearSkimForLandTransition();
        }

        // The ground point is placed at terrain height under the player with an up normal. The
        // collider field is left unchanged.
        player.m_lastGroundPoint = new Vector3(position.x, terrainHeight, position.z);
        player.m_lastGroundNormal = Vector3.up;
        player.m_groundContact = true;
        return true;
    }

    /// <summary>Step up onto solid built floor when feet are below but not deeply inside terrain.</summary>
    internal static bool RescueBuiltPiecePenetration(Player player, ref Vector3 velocity)
    {
        if (player == null)
        {
            return false;
        }

        // No step-up is attempted while a skim is committed.
        if (WaterSledHelper.IsSkimCommitted)
        {
            return false;
        }

        // This limit bounds both the search distance above the feet and the size of the
        // correction: 0.55 indoors, 1.5 outdoors.
        var maxCorrection = Utility.IsInInterior(player) ? 0.55f : 1.5f;
        if (!Utility.TryFindBuiltFloorAboveFeet(player, maxCorrection, out var floor))
        {
            return false;
        }

        // When direct ground is close below, only step up if it belongs to the same built piece.
        if (Utility.TryProbeGroundBelow(player, 2.5f, out var direct) &&
            !direct.IsWaterSurface)
        {
            var directClearance = Utility.GetFeetHeightAboveGround(player, direct);
            // Direct ground that puts the feet between -0.08 and 0.58 above it blocks the step-up.
            // The exceptions are when both colliders exist and are the same collider or share a
            // root transform, in which case the step-up proceeds.
            if (directClearance >= -0.08f && directClearance <= 0.58f &&
                (direct.Collider == null || floor.Collider == null ||
                 (direct.Collider != floor.Collider &&
                  direct.Collider.transform.root != floor.Collider.transform.root)))
            {
                return false;
            }
        }

        var targetFeetHeight = GetTargetFeetClearance();
        var actualFeetHeight = Utility.GetFeetHeightAboveGround(player, floor);
        if (actualFeetHeight >= targetFeetHeight - 0.01f)
        {
            return false;
        }

        var deficit = targetFeetHeight - actualFeetHeight;
        // For example, with a target of 0.3 and an actual height of -0.4, the deficit is 0.7. That
        // moves the player 0.7 outdoors but only 0.55 indoors.
        var correction = Mathf.Min(maxCorrection, deficit);
        if (correction <= 0.01f)
        {
            return false;
        }

        var body = Utility.GetBody(player);
        var position = body != null ? body.position : player.transform.position;
        position += Vector3.up * correction;

        if (body != null) body.position = position;
        player.transform.position = position;

        if (velocity.y < 0f)
        {
            velocity.y = 0f;
        }

        var downSpeed = Vector3.Dot(velocity, Vector3.down);
        if (downSpeed > 0f)
        {
            velocity += Vector3.up * downSpeed;
        }

        player.m_lastGroundPoint = floor.Point;
        // Up is used as the normal when the floor normal is near zero length.
        player.m_lastGroundNormal = floor.Normal.sqrMagnitude > 0.01f
            ? floor.Normal
            : Vector3.up;
        player.m_lastGroundCollider = floor.Collider;
        player.m_groundContact = true;
        return true;
    }

    /// <summary>Rescue from under-world or penetration; do not fight ocean surface water.</summary>
    internal static void RescueUnderWorld(Player player)
    {
        // The order matches FixGroundClip: terrain rescue, then built-piece rescue, then the
        // general clip fix.
        if (player == null)
        {
            return;
        }

        var ignoredVelocity = Vector3.zero;
        if (RescueTerrainPenetration(player, ref ignoredVelocity) ||
            RescueBuiltPiecePenetration(player, ref ignoredVelocity))
        {
            return;
        }

        FixGroundClip(player);
    }

    /// <summary>Cast at sled start and set cached ground so first physics tick has valid support.</summary>
    internal static void SnapToGroundOnSledStart(Player player, float seedSpeed = 0f)
    {
        // TrySampleGround is tried first, then a 2-unit downward probe. If neither finds ground,
        // nothing is changed.
        if (player == null ||
            (!Utility.TrySampleGround(player, out var ground) &&
             !Utility.TryProbeGroundBelow(player, 2f, out ground)))
        {
            return;
        }

        player.m_lastGroundPoint = ground.Point;
        player.m_lastGroundNormal = ground.Normal;
        player.m_lastGroundCollider = ground.Collider;
        player.m_groundContact = true;

        // Do not move feet at sled start while already moving.
        if (seedSpeed > 1.25f)
        {
            var simVel = ShieldSledController.Instance != null
                ? ShieldSledController.Instance.SimulatedVelocity
                : Vector3.zero;
            SyncCharacterMotionState(player, simVel, true);
            return;
        }

        var targetClearance = GetTargetFeetClearance();
        var feetHeight = Utility.GetFeetHeightAboveGround(player, ground);
        var body = Utility.GetBody(player);

        // An error over 0.08 moves the player 35% of the way to the target root. An error between
        // 0.025 and 0.08 moves it 22% of the way, and anything at or below 0.025 leaves the player
        // in place. For example, a target 0.5 above the current root yields a move of 0.175.
        if (Mathf.Abs(feetHeight - targetClearance) > 0.08f)
        {
            var rootPosition = Utility.GetRootPositionForFeetOnGround(player, ground, targetClearance);
            var blended = Vector3.Lerp(
                body != null ? body.position : player.transform.position,
                rootPosition,
                0.35f);
            if (body != null) body.position = blended;
            player.transform.position = blended;
        }
        else if (Mathf.Abs(feetHeight - targetClearance) > 0.025f)
        {
            var rootPosition = Utility.GetRootPositionForFeetOnGround(player, ground, targetClearance);
            var blended = Vector3.Lerp(
                body != null ? body.position : player.transform.position,
                rootPosition,
                0.22f);
            if (body != null) body.position = blended;
            player.transform.position = blended;
        }

        var simVelocity = ShieldSledController.Instance != null
            ? ShieldSledController.Instance.SimulatedVelocity
            : Vector3.zero;
        SyncCharacterMotionState(player, simVelocity, true);
    }

    private static float GetTargetFeetClearance()
    {
        // A negative config value gives zero clearance, and values above 0.6 are clamped to 0.6.
        return Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
    }

    /// <summary>Keep Character velocity/sliding state in step with the sled.</summary>
    internal static void SyncCharacterMotionState(Character character, Vector3 velocity,
        bool grounded)
    {
        if (character == null)
        {
            return;
        }

        // The velocity is projected onto the cached ground plane, with up as the fallback when no
        // valid normal is stored.
        var normal = character.m_lastGroundNormal.sqrMagnitude > 0.01f
            ? character.m_lastGroundNormal
            : Vector3.up;
        var tangent = Vector3.ProjectOnPlane(velocity, normal);

        var sledActive = ShieldSledController.Instance?.IsSledding == true;
        character.m_currentVel = tangent;
        character.m_running = false;
        character.m_walk = false;
        // The sliding threshold is 0.25 while sledding and 0.5 otherwise. It applies only when
        // grounded.
        character.m_sliding = sledActive
            ? grounded && tangent.magnitude > 0.25f
            : grounded && tangent.magnitude > 0.5f;

        if (sledActive && grounded)
        {
            character.m_groundContact = true;
        }
    }

    /// <summary>Face down-slope or travel direction so the shield contacts the ground.</summary>
    internal static void UpdateSledFacing(Character character, in GroundSample ground, float dt)
    {
        // Facing is not changed over water, when the time step is non-positive, or when the ground
        // normal is degenerate.
        if (character == null || dt <= 0f ||
            ground.Normal.sqrMagnitude < 0.01f || ground.IsWaterSurface)
        {
            return;
        }

        var controller = ShieldSledController.Instance;
        var surfaceNormal = ground.Normal;
        var travel = Vector3.zero;

        if (controller != null)
        {
            travel = Vector3.ProjectOnPlane(controller.SimulatedVelocity, surfaceNormal);
        }

        // Below a squared speed of 0.08, the slope-down direction is used only during startup
        // grace. Otherwise the current facing is kept.
        if (travel.sqrMagnitude < 0.08f)
        {
            if (controller != null && controller.IsInStartupGrace &&
                ground.SlopeDown.sqrMagnitude >= 0.0001f)
            {
                travel = ground.SlopeDown;
            }
            else
            {
                return;
            }
        }

        var planarForward = Vector3.ProjectOnPlane(character.transform.forward, surfaceNormal);
        if (planarForward.sqrMagnitude < 0.01f)
        {
            return;
        }

        planarForward.Normalize();
        travel.Normalize();

        var angle = Vector3.Angle(planarForward, travel);
        // Differences under 4 degrees are ignored to avoid constant small corrections.
        if (angle < 4f)
        {
            return;
        }

        var speed = controller?.CurrentSpeed ?? 0f;
        // The turn rate rises linearly from 100 deg/s at speed 0 to 210 deg/s at speed 10 and
        // above. A speed of 5 gives 155 deg/s. During startup grace, angles over 40 degrees turn
        // at least 160 deg/s.
        var maxDegPerSecond = Mathf.Lerp(100f, 210f, Mathf.Clamp01(speed / 10f));
        if (controller != null && controller.IsInStartupGrace && angle > 40f)
        {
            maxDegPerSecond = Mathf.Max(maxDegPerSecond, 160f);
        }

        // Using the surface normal as the up vector tilts the character to match the slope while
        // it turns.
        var targetRotation = Quaternion.LookRotation(travel, surfaceNormal);
        character.transform.rotation = Quaternion.RotateTowards(
            character.transform.rotation,
            targetRotation,
            maxDegPerSecond * dt);

        var body = Utility.GetBody(character as Player);
        if (body != null)
        {
            // The body rotation is copied from the transform so physics and the visuals agree.
            body.rotation = character.transform.rotation;
        }
    }
}
