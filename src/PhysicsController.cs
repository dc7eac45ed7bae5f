/*
 * Drives a player riding a shield as a sled, using its own velocity model in place of the engine's
 * character physics. ConfigureBodyForSled saves the player's Rigidbody settings and retunes the
 * body: no gravity or damping, collisions off, and a frictionless capsule. PrepareSledStart seeds
 * the velocity and the start timers, and RestoreBody writes the saved settings back; RestoreBody
 * does nothing unless ConfigureBodyForSled ran first. On each physics tick, Simulate integrates
 * _lastVelocity over ground, water surface or air, moves the body through capsule sweeps in
 * ResolveObstacleMovement, then corrects feet height and overlaps and keeps the velocity for the
 * next tick. Simulate captures the body pose before moving it and CommitInterpolatedPose records
 * the pose after, so ApplyRenderPose can blend the visual mesh between the two on rendered frames.
 * Timers are absolute Time.time deadlines shared by Simulate, TryJump and IsAirborneForPhysics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding
{
   /// <summary>
   /// Holds the state of one ride. Most fields are written by one entry point (configure, prepare,
   /// jump, simulate) and read by another, so the order in which those calls happen decides which
   /// values are current.
   /// </summary>
   internal sealed class PhysicsController
   {
      /// <summary>
      /// Exposes the velocity Simulate carries between ticks. This is not the Rigidbody's own
      /// velocity, which this class only writes to.
      /// </summary>
      internal Vector3 SimulatedVelocity => _lastVelocity;
      /// <summary>
      /// True until the deadline PrepareSledStart sets to Time.time plus _sledStartDuration. A
      /// zero-length window makes it false immediately.
      /// </summary>
      internal bool IsInStartupGrace => Time.time < _sledStartGraceUntil;
      internal bool ShouldSkipMinSpeedCheck => Time.time < _minSpeedSkipUntil;
      /// <summary>
      /// Fraction of the start window still left: 1 at mount, falling to 0. Example: a 0.5 s window
      /// with 0.2 s elapsed gives 0.3 / 0.5 = 0.6. A zero or negative duration returns 0, which
      /// avoids a division by zero.
      /// </summary>
      internal float StartupBlend =>
         _sledStartDuration <= 0f
            ? 0f
            : Mathf.Clamp01(
               (_sledStartGraceUntil - Time.time) / _sledStartDuration
            );

      /// <summary>
      /// Serves as a fallback when Physics.gravity.y is near zero. It is also the divisor in
      /// GetSlopePullStrength, so BaseAcceleration is read relative to standard gravity.
      /// </summary>
      private const float ReferenceGravity = 9.81f;
      /// <summary>
      /// One material shared by all instances and assigned to the rider's capsule while sledding.
      /// Minimum combine modes make each contact take the smaller friction and bounce of the two
      /// materials, so zero here wins against any surface.
      /// </summary>
      private static readonly PhysicsMaterial _frictionlessMaterial =
         new PhysicsMaterial("ShieldSledFrictionless")
         {
            dynamicFriction = 0f,
            staticFriction = 0f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum,
            bounciness = 0f
         };

      /// <summary>
      /// Velocity carried between ticks and the input to the next Simulate while the body is tuned.
      /// TryJump, PeelFromPin, PrepareSledStart, FinalizeDynamicStartup and the capture methods
      /// also overwrite it.
      /// </summary>
      private Vector3 _lastVelocity;
      /// <summary>
      /// Airborne state of the previous tick. The first grounded tick after an airborne one
      /// computes a landing impact.
      /// </summary>
      private bool _wasAirborne;

      /// <summary>
      /// Set by ConfigureBodyForSled and cleared by RestoreBody. It guards the restore so saved
      /// values are written back only after they were captured. It also makes Simulate trust
      /// _lastVelocity over the body's own velocity.
      /// </summary>
      private bool _bodyTuned;
      /// <summary>
      /// The saved fields hold the body's settings from before tuning. RestoreBody writes them
      /// back.
      /// </summary>
      private bool _savedUseGravity;
      private bool _savedIsKinematic;
      private float _savedDrag;
      private float _savedAngularDrag;
      private bool _savedDetectCollisions;
      private RigidbodyInterpolation _savedInterpolation;
      /// <summary>
      /// Body pose before (from) and after (to) the last Simulate tick. ApplyRenderPose
      /// interpolates between the two.
      /// </summary>
      private Vector3 _interpFromPos;
      private Vector3 _interpToPos;
      private Quaternion _interpFromRot = Quaternion.identity;
      private Quaternion _interpToRot = Quaternion.identity;
      private bool _interpPoseCaptured;
      /// <summary>
      /// Set when a valid from/to pose pair exists. ApplyRenderPose does nothing while it is false.
      /// </summary>
      private bool _renderPoseActive;
      /// <summary>
      /// Time.fixedTime when the to-pose was recorded. ApplyRenderPose measures the render blend
      /// from this time.
      /// </summary>
      private float _renderFixedTime;
      /// <summary>
      /// Child transform that ApplyRenderPose places in world space each frame. Its original local
      /// pose is kept in the fields below and written back by RestoreVisualMeshLocal.
      /// </summary>
      private Transform _visualMesh;
      private Vector3 _savedVisualLocalPos;
      private Quaternion _savedVisualLocalRot = Quaternion.identity;
      private Vector3 _savedVisualLocalScale = Vector3.one;
      private bool _visualMeshCaptured;
      /// <summary>
      /// Deadline-style fields like this one compare against Time.time. Zero means expired.
      /// </summary>
      private float _jumpCooldownUntil;
      private float _airborneGraceUntil;
      private float _sledStartGraceUntil;
      /// <summary>
      /// Seed speed held as a floor shortly after a moving mount.
      /// </summary>
      private float _entrySpeedFloor;
      /// <summary>
      /// End of the entry-speed hold. The floor applies only while Time.time is before this and
      /// _entrySpeedFloor is above 0.12.
      /// </summary>
      private float _entrySpeedFloorUntil;
      /// <summary>
      /// Duration of the startup window on fresh mounts.
      /// Zero for running starts, longer for standing starts.
      /// </summary>
      private float _sledStartDuration = 0.65f;
      /// <summary>
      /// True when the body was still dynamic at configure time. Simulate counts down
      /// _kinematicDeferFrames, then FinalizeDynamicStartup switches the body to kinematic.
      /// </summary>
      private bool _dynamicStartup;
      /// <summary>
      /// While true, FinalizeDynamicStartup returns without switching the body.
      /// </summary>
      private bool _preferDynamicBody;
      private int _kinematicDeferFrames;
      /// <summary>
      /// Pairs of each collider changed and the material it had before. ApplyFrictionlessColliders
      /// fills the list and RestoreColliderMaterials empties it.
      /// </summary>
      private readonly List<(Collider collider, PhysicsMaterial material)> _savedColliderMaterials =
         new List<(Collider, PhysicsMaterial)>();
      /// <summary>
      /// Ground normal smoothed across ticks. When _hasSmoothedGround is false, the next sample
      /// snaps to the raw normal instead of blending.
      /// </summary>
      private Vector3 _smoothedGroundNormal = Vector3.up;
      private bool _hasSmoothedGround;
      /// <summary>
      /// Steering direction smoothed across ticks. Any tick without steering input clears
      /// _hasSmoothedSteer, so the next input starts fresh.
      /// </summary>
      private Vector3 _smoothedSteerDir;
      private bool _hasSmoothedSteer;
      /// <summary>
      /// Short hold on downhill momentum after the slope pull was last applied.
      /// </summary>
      private float _postDownhillCarryUntil;
      /// <summary>
      /// -1 means no stall watch is running. Otherwise it is the Time.time when Simulate first saw
      /// intended motion without real motion, and _stuckWatchPos is where the body was then.
      /// </summary>
      private float _stuckWatchSince = -1f;
      private Vector3 _stuckWatchPos;
      /// <summary>
      /// Short window after peeling off a pin during which the minimum-speed check is skipped.
      /// </summary>
      private float _minSpeedSkipUntil;

      /// <summary>
      /// Throttles for debug logging: each log kind fires at most once per second.
      /// </summary>
      private float _slowHitchLogUntil;
      private float _yJitterLogUntil;

      /// <summary>
      /// Pushes the rider out of a spot where it is lodged. It keeps the flat heading and raises
      /// speed to at least MinimumSledSpeed + 0.5, moves the body 5 cm along the heading, and opens
      /// a 0.85 s window in which ShouldSkipMinSpeedCheck is true.
      /// </summary>
      internal void PeelFromPin(Player player)
      {
         if (player == null)
            return;

         Rigidbody body = Utility.GetBody(player);
         Vector3 flat = Utility.Flatten(_lastVelocity);
         float flatSpeed = flat.magnitude;
         // Example: flat speed 0.2 with MinimumSledSpeed 1.5 gives a peel speed of 2.0. With no
         // config entry the floor is 0.5.
         float peelSpeed = Mathf.Max(
            flatSpeed,
            (ConfigManager.MinimumSledSpeed?.Value ?? 0f) + 0.5f
         );
         // Heading falls back from the velocity to the rider's flat facing, then to world forward.
         // That way the nudge always has a direction, even when standing still and facing straight
         // up or down.
         Vector3 dir = flatSpeed > 0.0001f
            ? flat.normalized
            : Utility.Flatten(player.transform.forward);
         if (dir.sqrMagnitude < 0.0001f)
            dir = Vector3.forward;
         dir.Normalize();

         // Min(0, y) keeps any downward speed but drops upward speed, so the peel never launches
         // the rider.
         _lastVelocity = dir * peelSpeed
            + Vector3.up * Mathf.Min(0f, _lastVelocity.y);
         _minSpeedSkipUntil = Time.time + 0.85f;

         if (body != null)
         {
            // Writes the body and the transform together so the two stay in agreement.
            // SeedRenderPose makes the from and to poses equal, so the render blend does not
            // streak across the 5 cm jump.
            Vector3 pos = body.position + dir * 0.05f;
            body.position = pos;
            player.transform.position = pos;
            SeedRenderPose(pos, body.rotation);
            Utility.TrySetLinearVelocity(body, _lastVelocity);
         }
      }

      /// <summary>
      /// On a missing body the velocity resets to zero. A body moving slower than 1 cm/s (squared
      /// magnitude 0.0001) falls back to the player's own reported velocity.
      /// </summary>
      internal void CaptureBodyVelocity(Player player)
      {
         Rigidbody body = Utility.GetBody(player);
         if (body == null)
         {
            _lastVelocity = Vector3.zero;
            return;
         }

         _lastVelocity = body.linearVelocity;
         if (_lastVelocity.sqrMagnitude < 0.0001f)
            _lastVelocity = player.GetVelocity();
      }

      /// <summary>
      /// Keeps the simulated velocity and the Rigidbody in step. Callers use it when the velocity
      /// changes outside Simulate.
      /// </summary>
      internal void SetSimulatedVelocity(Player player, Vector3 velocity)
      {
         _lastVelocity = velocity;
         Rigidbody body = Utility.GetBody(player);
         Utility.TrySetLinearVelocity(body, velocity);
      }

      /// <summary>
      /// Every rejection check runs before stamina is spent, so a refused jump costs nothing. On
      /// success the jump replaces the velocity and marks the rider airborne for the next ticks.
      /// </summary>
      internal bool TryJump(Player player)
      {
         if (player == null || Time.time < _jumpCooldownUntil)
            return false;
         if (player.InTar())
            return false;

      // In water, a jump is allowed only while the owner reports water sledding at the current
      // speed. Otherwise a rider standing or swimming in water is refused.
      ShieldSledController owner = ShieldSledController.Instance;
      float jumpHorizSpeed = owner?.CurrentSpeed ?? Utility.HorizontalSpeed(_lastVelocity);
      bool jumpWaterSledding = owner != null
         && owner.IsSledding
         && WaterSledHelper.IsWaterSledding(player, jumpHorizSpeed);
      if (player.InWater() && !jumpWaterSledding)
         return false;
         if (IsAirborneForPhysics(player))
            return false;

         // Needs ground either within sled contact range or within 1.5 m below. The second probe
         // allows jumps during brief bounces off the contact band.
         if (!Utility.TryGetSledGround(player, out GroundSample ground, Utility.SledGroundContactMax)
             && !Utility.TryProbeGroundBelow(player, 1.5f, out ground))
            return false;
         if (Utility.GetFeetHeightAboveGround(player, ground) > Utility.SledJumpFeetMax)
            return false;
         // On land, a rider already moving away from the ground faster than 0.35 along its normal
         // cannot jump again. Water surfaces skip this check.
         if (!ground.IsWaterSurface && Utility.IsSeparatingFromGround(_lastVelocity, in ground, 0.35f))
            return false;

         float jumpStam = player.m_jumpStaminaUsage;
         if (jumpStam > 0f && player.GetStamina() < jumpStam)
            return false;
         if (jumpStam > 0f)
            player.UseStamina(jumpStam);

         // Keeps the velocity along the ground plane and adds jump force along the normal. This
         // preserves sled speed through the jump. The 0.25 threshold is a squared value, so this
         // branch needs more than 0.5 m/s along the plane.
         Vector3 flat = Vector3.ProjectOnPlane(_lastVelocity, ground.Normal);
         Vector3 newVelocity;
         if (flat.sqrMagnitude > 0.25f)
         {
            newVelocity = flat + ground.Normal * player.m_jumpForce;
         }
         else
         {
            // Slow case: jumps along the facing projected onto the ground. If facing is parallel
            // to the normal it uses the slope direction, then the flat facing. Forward push is at
            // least 1.
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, ground.Normal);
            if (forward.sqrMagnitude < 0.0001f && ground.SlopeDown.sqrMagnitude > 0.0001f)
               forward = ground.SlopeDown;
            else if (forward.sqrMagnitude < 0.0001f)
               forward = Utility.Flatten(player.transform.forward);
            forward.Normalize();
            newVelocity = forward * Mathf.Max(player.m_jumpForceForward, 1f)
               + ground.Normal * player.m_jumpForce;
         }

         _lastVelocity = newVelocity;
         player.m_groundContact = false;
         player.m_sliding = false;
         // Resets the air-altitude marker to the takeoff height and clears the contact flags, so
         // the character state matches a fresh jump.
         player.m_maxAirAltitude = player.transform.position.y;
         _wasAirborne = true;
         // 0.22 s of forced airborne state, so IsAirborneForPhysics does not report ground while
         // the feet are still inside the contact band. A 0.35 s cooldown blocks repeat jumps.
         _airborneGraceUntil = Time.time + 0.22f;
         _jumpCooldownUntil = Time.time + 0.35f;
         if (ground.IsWaterSurface)
            WaterSledHelper.ResetSurfaceSmoothing();
         SetSimulatedVelocity(player, newVelocity);

         Rigidbody body = Utility.GetBody(player);
         // A tuned kinematic body is lifted 12 cm with MovePosition immediately, in addition to
         // the velocity set just above.
         if (body != null && _bodyTuned && body.isKinematic)
            body.MovePosition(body.position + Vector3.up * 0.12f);
         return true;
      }

      /// <summary>
      /// Grounded/airborne decision for Simulate and TryJump. The checks run in a fixed order and
      /// the first one that matches decides, so reordering them changes which rule wins.
      /// </summary>
      internal bool IsAirborneForPhysics(Player player)
      {
         if (player == null)
            return false;

         if (Time.time < _airborneGraceUntil)
            return true;

         // During the start window, the character's own ground contact flag is enough to count as
         // grounded.
         if (Time.time < _sledStartGraceUntil && player.m_groundContact)
            return false;

         ShieldSledController owner = ShieldSledController.Instance;
      // While water sledding, feet up to 0.73 m (0.38 + 0.35) above the water surface count as
      // grounded.
      if (owner != null && owner.IsSledding
        && WaterSledHelper.TryGetWaterSledGround(player, owner.CurrentSpeed, out GroundSample waterGround)
        && Utility.GetFeetPosition(player).y <= waterGround.WaterSurfaceY + 0.38f + 0.35f)
      {
         return false;
      }

   // Outdoors near liquid, feet from 8 cm below the terrain heightmap up to the sled contact limit
   // above it count as grounded, even if the ground probe finds nothing better.
   if (!Utility.IsInInterior(player)
      && WaterSledHelper.IsLiquidNearPlayer(player)
      && Utility.TryGetTerrainHeightPublic(player.transform.position, out float terrainY))
   {
      float feetGap = Utility.GetFeetPosition(player).y - terrainY;
         if (feetGap >= -0.08f && feetGap <= Utility.SledGroundContactMax)
            return false;
      }

         const float supportDistance = 1.5f;
      // No support within 1.5 m below means airborne.
      if (!Utility.TryProbeGroundBelow(player, supportDistance, out GroundSample ground))
         return true;

         if (Utility.GetFeetHeightAboveGround(player, ground) > Utility.SledGroundContactMax)
            return true;

         // Within contact height, the rider is airborne only if moving away from the ground faster
         // than SledAirborneSeparation along its normal.
         return Utility.IsSeparatingFromGround(_lastVelocity, in ground, Utility.SledAirborneSeparation);
      }

      /// <summary>
      /// Re-reads the body's velocity and clears smoothing, timers and render state. It does not
      /// touch the saved body settings, the start window or the entry floor.
      /// </summary>
      internal void Reset(Player player)
      {
         CaptureBodyVelocity(player);
         _wasAirborne = false;
         _airborneGraceUntil = 0f;
         _hasSmoothedGround = false;
         _hasSmoothedSteer = false;
         _postDownhillCarryUntil = 0f;
         _stuckWatchSince = -1f;
         _minSpeedSkipUntil = 0f;
         _slowHitchLogUntil = 0f;
         _yJitterLogUntil = 0f;
         _interpPoseCaptured = false;
         _renderPoseActive = false;
         ClearVisualMeshCapture();
      }

      /// <summary>
      /// Same as the two-argument form with a zero seed velocity.
      /// </summary>
      internal void ConfigureBodyForSled(Player player)
      {
         ConfigureBodyForSled(player, Vector3.zero);
      }

      /// <summary>
      /// Saves the body settings, then overrides them. A second call before RestoreBody would save
      /// the already tuned values as the ones to restore.
      /// </summary>
      internal void ConfigureBodyForSled(Player player, Vector3 seedVelocity)
      {
         Rigidbody body = Utility.GetBody(player);
         if (body == null)
            return;

         _savedUseGravity = body.useGravity;
         _savedIsKinematic = body.isKinematic;
         _savedDrag = body.linearDamping;
         _savedAngularDrag = body.angularDamping;
         _savedDetectCollisions = body.detectCollisions;
         _savedInterpolation = body.interpolation;
         // Engine interpolation is turned off because ApplyRenderPose interpolates the visual mesh
         // itself. Leaving both on would blend the pose twice.
         body.interpolation = RigidbodyInterpolation.None;
         _renderPoseActive = false;
         ClearVisualMeshCapture();

         body.useGravity = false;
         body.linearDamping = 0f;
         body.angularDamping = 0f;
         // We drive transform.position ourselves and sweep motion via
         // Physics.CapsuleCast, so the body's own collision detection is off.
         body.detectCollisions = false;

         ApplyFrictionlessColliders(player);
         _lastVelocity = seedVelocity;

         // A body that is still dynamic keeps running for one deferred tick before Simulate makes
         // it kinematic. An already kinematic body switches immediately and skips the deferral.
         if (!body.isKinematic)
         {
            _dynamicStartup = true;
            _preferDynamicBody = false;
            // Let the dynamic body run one deferred frame before switching to kinematic.
            _kinematicDeferFrames = 1;
            Utility.TrySetLinearVelocity(body, seedVelocity);
         }
         else
         {
            body.isKinematic = true;
            _dynamicStartup = false;
            _preferDynamicBody = false;
            _kinematicDeferFrames = 0;
         }
         _bodyTuned = true;
      }

      /// <summary>
      /// Assigns the frictionless material to the capsule and puts the original back straight away.
      /// The capsule ends up unchanged.
      /// </summary>
      internal void PrewarmBodyTune(Player player)
      {
         if (player == null || _frictionlessMaterial == null)
            return;

         CapsuleCollider capsule = player.m_collider;
         if (capsule == null)
            return;

         PhysicsMaterial original = capsule.sharedMaterial;
         capsule.sharedMaterial = _frictionlessMaterial;
         capsule.sharedMaterial = original;
      }

   /// <summary>
   /// Briefly flips a dynamic body to kinematic with interpolation, moves it to its own position,
   /// then restores both settings. Bodies that are already kinematic return early, so wasKinematic
   /// is false whenever the toggle runs.
   /// </summary>
   internal void PrewarmKinematicSwitch(Player player)
   {
      Rigidbody body = Utility.GetBody(player);
      if (body == null || body.isKinematic)
         return;

      bool wasKinematic = body.isKinematic;
      RigidbodyInterpolation interpolation = body.interpolation;
      Vector3 pos = body.position;
      body.isKinematic = true;
      body.interpolation = RigidbodyInterpolation.Interpolate;
      body.MovePosition(pos);
      body.isKinematic = wasKinematic;
      body.interpolation = interpolation;
   }

      /// <summary>
      /// Chooses the velocity a landing continues with. It takes the fastest candidate velocity
      /// projected onto the ground plane, may raise it to the armed peak horizontal speed, then
      /// rejects or bends uphill motion and caps the result at the board's natural speed.
      /// </summary>
      internal Vector3 ResolveLandingSeed(Player player, in GroundSample ground, ItemDrop.ItemData shield,
         Vector3 armedMomentum, float armedPeakHorizontal, bool armedLanding = false)
   {
      if (player == null || ground.Normal.sqrMagnitude < 0.01f)
         return Vector3.zero;

      Vector3 groundNormal = ground.Normal;
      Vector3 slopeDown = ground.SlopeDown;
      Vector3 best = Vector3.zero;
      float bestSpeed = 0f;

      // Keeps the longest on-plane projection seen so far. Inputs slower than 0.1 m/s (squared
      // 0.01) are ignored.
      void Consider(Vector3 worldVel)
      {
         if (worldVel.sqrMagnitude < 0.01f)
            return;
         Vector3 onPlane = Vector3.ProjectOnPlane(worldVel, groundNormal);
         float spd = onPlane.magnitude;
         if (spd > bestSpeed)
         {
            bestSpeed = spd;
            best = onPlane;
         }
      }

      // Turns a scalar horizontal speed into a candidate along the flattened hint. If the hint is
      // vertical it uses the slope's flat direction, and with neither it adds nothing.
      void ConsiderCarriedHorizontal(float horizontalSpeed, Vector3 hint)
      {
         if (horizontalSpeed < 0.12f)
            return;
         Vector3 flatHint = Utility.Flatten(hint);
         if (flatHint.sqrMagnitude < 0.01f && slopeDown.sqrMagnitude > 0.0001f)
            flatHint = Utility.Flatten(slopeDown);
         if (flatHint.sqrMagnitude < 0.01f)
            return;
         Consider(flatHint.normalized * horizontalSpeed);
      }

      // Heading hint chain: armed momentum, then current move velocity, then reported velocity. A
      // faster body velocity replaces the hint, and the look direction or facing is the last
      // resort.
      Vector3 carriedHint = armedMomentum;
      if (carriedHint.sqrMagnitude < 0.01f)
         carriedHint = player.m_currentVel;
      if (carriedHint.sqrMagnitude < 0.01f)
         carriedHint = player.GetVelocity();
      Rigidbody body = Utility.GetBody(player);
      if (body != null && body.linearVelocity.sqrMagnitude > carriedHint.sqrMagnitude)
         carriedHint = body.linearVelocity;
      if (carriedHint.sqrMagnitude < 0.01f && player != null)
      {
         Vector3 lookHint = Utility.GetSledLookOnPlane(player, groundNormal);
         carriedHint = lookHint.sqrMagnitude > 0.01f
            ? lookHint
            : player.transform.forward;
      }

      Consider(armedMomentum);
      Consider(player.GetVelocity());
      if (body != null)
         Consider(body.linearVelocity);
      Consider(player.m_currentVel);
      ConsiderCarriedHorizontal(armedPeakHorizontal, carriedHint);
      // Projecting a horizontal speed onto a slope shortens it. Example: 5 m/s aligned with a 30°
      // slope becomes 4.33, so a 5.0 peak still beats best by more than 0.05 and is reapplied
      // along the plane at the full 5.0.
      if (armedPeakHorizontal > bestSpeed + 0.05f)
      {
         Vector3 motionHint = best.sqrMagnitude > 0.0001f
            ? best
            : carriedHint.sqrMagnitude > 0.01f
               ? carriedHint
               : slopeDown;
         if (motionHint.sqrMagnitude > 0.0001f)
         {
            Vector3 onPlane = Vector3.ProjectOnPlane(motionHint, groundNormal);
            if (onPlane.sqrMagnitude > 0.0001f)
               Consider(onPlane.normalized * armedPeakHorizontal);
         }
      }

      float naturalSpeed = ShieldSpeedRegistry.EstimateNaturalSpeed(in ground, player, shield);
      // Below 0.12 m/s nothing measurable remains. Example: peak 4 gives a floor of max(0.75, 1.4)
      // = 1.4, reduced to the natural speed when that is lower (1.0 becomes 1.0).
      if (bestSpeed < 0.12f)
      {
         // No measurable motion: a real landing still seeds a modest speed
         // along the carried heading or the slope.
         if (armedLanding
             && (armedPeakHorizontal > 0.25f
                 || ground.SlopeAngle >= Utility.GetActivationMinimumSlope()))
         {
            float floor = Mathf.Max(0.75f, armedPeakHorizontal * 0.35f);
            if (naturalSpeed > 0.5f)
               floor = Mathf.Min(floor, naturalSpeed);
            Vector3 flat = carriedHint.sqrMagnitude > 0.01f
               ? Vector3.ProjectOnPlane(carriedHint, groundNormal)
               : Vector3.zero;
            if (flat.sqrMagnitude < 0.0001f && slopeDown.sqrMagnitude > 0.0001f)
               flat = slopeDown;
            if (flat.sqrMagnitude > 0.0001f)
               return flat.normalized * floor;
         }
         // Otherwise never invent board speed from SlopeDown.
         return Vector3.zero;
      }

      if (slopeDown.sqrMagnitude > 0.0001f)
      {
         float alignment = Vector3.Dot(best.normalized, slopeDown.normalized);
         // An alignment below -0.35 means heading more than about 110° away from downhill. The
         // rescue blends 0 at -0.35 to 1 at -0.95 and turns the heading at most 55% toward the
         // slope, at no less than 0.75 m/s.
         if (alignment < -0.35f)
         {
            // Motion points uphill: only rescue real landings.
            if (armedLanding && armedPeakHorizontal > 0.25f)
            {
               float blend = Mathf.InverseLerp(-0.35f, -0.95f, alignment);
               Vector3 seed = Vector3.Slerp(best.normalized, slopeDown.normalized, blend * 0.55f);
               // The speed is capped by the natural speed when that exceeds 0.5. Otherwise best
               // speed is kept unchanged.
               float clamp = Mathf.Min(bestSpeed, naturalSpeed > 0.5f ? naturalSpeed : bestSpeed);
               return seed.normalized * Mathf.Max(clamp, 0.75f);
            }
            return Vector3.zero;
         }
      }

      // Natural speed above 0.5 caps the result. Smaller values are treated as unknown and leave
      // the best speed as it is.
      float speed = naturalSpeed > 0.5f
         ? Mathf.Min(bestSpeed, naturalSpeed)
         : bestSpeed;
      if (speed < 0.12f)
         return Vector3.zero;

      return best.normalized * speed;
      }

   /// <summary>
   /// A simpler seed than ResolveLandingSeed. It takes a single candidate instead of the fastest,
   /// blends sideways motion toward the slope, and caps at 98% of natural speed.
   /// </summary>
   internal Vector3 ComputeLandingSeed(Player player, in GroundSample ground, ItemDrop.ItemData shield, Vector3 armedMomentum)
   {
      if (player == null || ground.Normal.sqrMagnitude < 0.01f)
         return Vector3.zero;

      Vector3 candidate = armedMomentum;
      // 0.12 here is a squared magnitude, about 0.35 m/s, unlike the 0.12 m/s speed thresholds
      // further down.
      if (candidate.sqrMagnitude < 0.12f)
      {
         candidate = player.GetVelocity();
         Rigidbody body = Utility.GetBody(player);
         // Only a dynamic body's velocity is trusted here.
         if (body != null && !body.isKinematic && body.linearVelocity.sqrMagnitude > candidate.sqrMagnitude)
            candidate = body.linearVelocity;
      }
      if (candidate.sqrMagnitude < 0.12f && player.m_currentVel.sqrMagnitude > 0.12f)
         candidate = player.m_currentVel;

      Vector3 onPlane = Vector3.ProjectOnPlane(candidate, ground.Normal);
      float speed = onPlane.magnitude;
      // If the chosen candidate mostly pointed into the ground, this retries with the armed
      // momentum.
      if (speed < 0.12f && armedMomentum.sqrMagnitude > 0.12f)
      {
         onPlane = Vector3.ProjectOnPlane(armedMomentum, ground.Normal);
         speed = onPlane.magnitude;
      }
      if (speed < 0.12f)
         return Vector3.zero;

      float naturalSpeed = ShieldSpeedRegistry.EstimateNaturalSpeed(in ground, player, shield);
      Vector3 slopeDown = ground.SlopeDown;
      if (slopeDown.sqrMagnitude > 0.0001f)
      {
         // Below -0.35 (moving more than about 110° from downhill) returns no seed. Below 0.45
         // (more than about 63° off) the velocity moves 35% toward downhill at the same speed.
         float alignment = Vector3.Dot(onPlane.normalized, slopeDown.normalized);
         if (alignment < -0.35f)
         {
            // Never seed uphill movement as a downhill sled.
            return Vector3.zero;
         }
         if (alignment < 0.45f)
            onPlane = Vector3.Lerp(onPlane, slopeDown.normalized * speed, 0.35f);
      }

      // Example: speed 6 with natural speed 5 gives min(6, 4.9) = 4.9.
      float clamped = naturalSpeed > 0.5f
         ? Mathf.Min(speed, naturalSpeed * 0.98f)
         : speed;
      if (clamped < 0.12f)
         return Vector3.zero;

      return onPlane.normalized * clamped;
   }

      /// <summary>
      /// Readies a fresh ride: clamps the seed, clears per-ride state, seeds the smoothed ground
      /// normal, and chooses the length of the start window and entry floor from how fast the mount
      /// already moves.
      /// </summary>
      internal void PrepareSledStart(Player player, Vector3 seedVelocity,
         in GroundSample ground, ItemDrop.ItemData shield)
      {
      float naturalSpeed = ShieldSpeedRegistry.EstimateNaturalSpeed(in ground, player, shield);
      float coastCap = ShieldSpeedRegistry.GetSoftCoastHardCap(player, shield);
      // The soft coast cap is preferred; natural speed is the fallback. Example: a seed of 9 m/s
      // with a cap of 7 is scaled to 7 along the same direction.
      float startHardCap = coastCap > 0.5f ? coastCap : naturalSpeed;
      if (startHardCap > 0.5f && seedVelocity.magnitude > startHardCap)
         seedVelocity = seedVelocity.normalized * startHardCap;
      _lastVelocity = seedVelocity;
      _wasAirborne = false;
      _airborneGraceUntil = 0f;
      _hasSmoothedSteer = false;
      _postDownhillCarryUntil = 0f;

      // A zero normal, as from the parameterless overload's default sample, clears smoothing so
      // the first Simulate snaps to real ground.
      if (ground.Normal.sqrMagnitude > 0.01f)
      {
         _smoothedGroundNormal = ground.Normal.normalized;
         _hasSmoothedGround = true;
      }
      else
         _hasSmoothedGround = false;

      // Startup window length depends on how fast the mount already moves:
      // longest on a standing mount, none on a moving mount.
      float seedSpeed = seedVelocity.magnitude;
      float seedRatio = naturalSpeed > 0.5f
         ? Mathf.Clamp01(seedSpeed / naturalSpeed)
         : 0f;
      // Examples with natural speed 5: a seed of 0.5 m/s exceeds 0.4, so there is no window. A
      // seed of 0.3 gives ratio 0.06, so the window is 0.5 + (0.18 - 0.5) × 0.0036 ≈ 0.499 s.
      if (seedSpeed > 0.4f || seedRatio >= 0.2f)
         _sledStartDuration = 0f;
      else if (seedRatio >= 0.15f)
         _sledStartDuration = 0.12f;
      else
      {
         const float standstillWindow = 0.5f;
         const float slowMountWindow = 0.18f;
         _sledStartDuration = Mathf.Lerp(standstillWindow, slowMountWindow, seedRatio * seedRatio);
      }
      _sledStartGraceUntil = Time.time + _sledStartDuration;
      // Only moving mounts get an entry floor: the seed speed is held for 0.55 s. Simulate also
      // caps it at the soft coast cap.
      if (seedSpeed > 0.4f)
      {
         _entrySpeedFloor = seedSpeed;
         _entrySpeedFloorUntil = Time.time + 0.55f;
      }
      else
      {
         _entrySpeedFloor = 0f;
         _entrySpeedFloorUntil = 0f;
      }

      if (player != null)
      {
            player.m_running = false;
            player.m_walk = false;
         // The sliding flag follows a 0.25 m/s threshold, and the character motion state is synced
         // from the clamped seed.
         player.m_sliding = seedSpeed > 0.25f;
         SledGroundSolver.SyncCharacterMotionState(player, seedVelocity, true);
      }
      }

      internal void ApplySledStartMotion(Player player)
      {
      }

      /// <summary>
      /// Clears start state with no seed, ground or shield. The zero ground normal also resets
      /// normal smoothing.
      /// </summary>
      internal void PrepareSledStart(Player player)
      {
         PrepareSledStart(player, Vector3.zero, default, null);
      }

      /// <summary>
      /// Does nothing unless ConfigureBodyForSled ran. The visual mesh gets its local pose back
      /// before ClearVisualMeshCapture forgets it; the reverse order would leave the mesh at its
      /// last rendered offset.
      /// </summary>
      internal void RestoreBody(Player player)
      {
         if (!_bodyTuned)
            return;

         RestoreColliderMaterials();
         RestoreVisualMeshLocal(player);

         Rigidbody body = Utility.GetBody(player);
         if (body != null)
         {
            body.useGravity = _savedUseGravity;
            body.isKinematic = _savedIsKinematic;
            body.linearDamping = _savedDrag;
            body.angularDamping = _savedAngularDrag;
            body.detectCollisions = _savedDetectCollisions;
            body.interpolation = _savedInterpolation;
         }

         _interpPoseCaptured = false;
         _renderPoseActive = false;
         ClearVisualMeshCapture();
         _bodyTuned = false;
         _dynamicStartup = false;
         _preferDynamicBody = false;
         _kinematicDeferFrames = 0;
         _entrySpeedFloor = 0f;
         _entrySpeedFloorUntil = 0f;
         _hasSmoothedGround = false;
         _hasSmoothedSteer = false;
         _postDownhillCarryUntil = 0f;
         _stuckWatchSince = -1f;
         _minSpeedSkipUntil = 0f;
         _slowHitchLogUntil = 0f;
         _yJitterLogUntil = 0f;
      }

      /// <summary>
      /// Records the pre-move pose of a kinematic body. The visual mesh returns to its rest local
      /// pose first, so Simulate works with the mesh where it belongs under the root.
      /// </summary>
      private void CaptureInterpolatedPose(Player player, Rigidbody body)
      {
         _interpPoseCaptured = false;
         if (player == null || body == null || !body.isKinematic)
            return;

         RestoreVisualMeshLocal(player);
         body.interpolation = RigidbodyInterpolation.None;
         _interpFromPos = body.position;
         _interpFromRot = body.rotation;
         _interpPoseCaptured = true;
      }

      internal void CommitInterpolatedPose(Player player)
      {
         if (!_interpPoseCaptured)
            return;

         // The flag is consumed here, so a second commit without a new Simulate tick does nothing.
         // A body that is gone or dynamic stops render blending.
         _interpPoseCaptured = false;
         if (player == null)
            return;

         Rigidbody body = Utility.GetBody(player);
         if (body == null || !body.isKinematic)
         {
            _renderPoseActive = false;
            return;
         }

         // Reasserts the tuned settings, then records the post-move pose and the fixed time, and
         // syncs the root transform to the body.
         body.isKinematic = true;
         body.useGravity = false;
         body.detectCollisions = false;
         body.interpolation = RigidbodyInterpolation.None;
         _interpToPos = body.position;
         _interpToRot = body.rotation;
         _renderFixedTime = Time.fixedTime;
         _renderPoseActive = true;
         player.transform.SetPositionAndRotation(body.position, body.rotation);
         EnsureVisualMeshCaptured(player);
      }

      /// <summary>
      /// Places the visual mesh between the last two body poses on rendered frames. The root stays
      /// at the physics pose.
      /// </summary>
      internal void ApplyRenderPose(Player player)
      {
         if (!_renderPoseActive || player == null)
            return;

         EnsureVisualMeshCaptured(player);
         if (_visualMesh == null)
            return;

         // Example: fixedDeltaTime 0.02 and 0.01 s since commit gives t = 0.5, halfway. Clamping
         // keeps the unclamped lerp and slerp from extrapolating past the latest pose.
         float fixedStep = Time.fixedDeltaTime;
         float t = fixedStep > 0.00001f
            ? Mathf.Clamp01((Time.time - _renderFixedTime) / fixedStep)
            : 1f;
         Vector3 bodyPos = Vector3.LerpUnclamped(_interpFromPos, _interpToPos, t);
         Quaternion bodyRot = Quaternion.SlerpUnclamped(
            _interpFromRot, _interpToRot, t);
         // Rebuilds the mesh's world pose from the interpolated body pose and the mesh's saved
         // local offset.
         _visualMesh.SetPositionAndRotation(
            bodyPos + bodyRot * _savedVisualLocalPos,
            bodyRot * _savedVisualLocalRot);
      }

      /// <summary>
      /// Sets the from and to poses equal, so rendering holds still after a teleport instead of
      /// sweeping across it.
      /// </summary>
      private void SeedRenderPose(Vector3 pos, Quaternion rot)
      {
         _interpFromPos = pos;
         _interpFromRot = rot;
         _interpToPos = pos;
         _interpToRot = rot;
         _renderFixedTime = Time.fixedTime;
         _renderPoseActive = true;
      }

      private void EnsureVisualMeshCaptured(Player player)
      {
         // Recaptures when the stored mesh has been destroyed: Unity's null comparison is true for
         // destroyed objects.
         if (_visualMeshCaptured && _visualMesh != null)
            return;
         if (_visualMeshCaptured)
            ClearVisualMeshCapture();

         Transform mesh = TryGetVisualMesh(player);
         if (mesh == null)
            return;

         _visualMesh = mesh;
         _savedVisualLocalPos = mesh.localPosition;
         _savedVisualLocalRot = mesh.localRotation;
         _savedVisualLocalScale = mesh.localScale;
         _visualMeshCaptured = true;
      }

      private void RestoreVisualMeshLocal(Player player)
      {
         if (!_visualMeshCaptured || _visualMesh == null)
            return;

         _visualMesh.localPosition = _savedVisualLocalPos;
         _visualMesh.localRotation = _savedVisualLocalRot;
         _visualMesh.localScale = _savedVisualLocalScale;
      }

      private void ClearVisualMeshCapture()
      {
         _visualMesh = null;
         _visualMeshCaptured = false;
         _savedVisualLocalPos = Vector3.zero;
         _savedVisualLocalRot = Quaternion.identity;
         _savedVisualLocalScale = Vector3.one;
      }

      /// <summary>
      /// Looks for a child named "Visual" first, then the animator's transform. The root itself is
      /// never returned, because moving it would move the physics pose.
      /// </summary>
      private static Transform TryGetVisualMesh(Player player)
      {
         if (player == null)
            return null;

         Transform root = player.transform;
         Transform direct = root.Find("Visual");
         if (direct != null && direct != root)
            return direct;

         Animator animator = player.m_animator;
         if (animator != null
             && animator.transform != null
             && animator.transform != root)
         {
            return animator.transform;
         }
         return null;
      }

      /// <summary>
      /// Ends the dynamic startup. It adopts the body's velocity, falling back to the move velocity
      /// below 0.1 m/s, then makes the body kinematic at the root position and seeds a still render
      /// pose.
      /// </summary>
      private void FinalizeDynamicStartup(Player player, Rigidbody body)
      {
         if (player == null || body == null || body.isKinematic
             || !_dynamicStartup || _preferDynamicBody)
         {
            return;
         }

         _lastVelocity = body.linearVelocity;
         if (_lastVelocity.sqrMagnitude < 0.01f)
            _lastVelocity = player.m_currentVel;

         body.isKinematic = true;
         body.interpolation = RigidbodyInterpolation.None;
         body.position = player.transform.position;
         SeedRenderPose(body.position, body.rotation);
         _dynamicStartup = false;
         _kinematicDeferFrames = 0;
      }

      /// <summary>
      /// Clears the saved list first, so repeated calls keep only one original material.
      /// </summary>
      private void ApplyFrictionlessColliders(Player player)
      {
         _savedColliderMaterials.Clear();
         if (player == null)
            return;

         // Only the player capsule is made frictionless; equipped item colliders stay untouched.
         CapsuleCollider playerCapsule = player.m_collider;
         if (playerCapsule != null)
         {
            _savedColliderMaterials.Add((playerCapsule, playerCapsule.sharedMaterial));
            playerCapsule.sharedMaterial = _frictionlessMaterial;
         }
      }

      private void RestoreColliderMaterials()
      {
         for (int i = 0; i < _savedColliderMaterials.Count; i++)
         {
            (Collider collider, PhysicsMaterial material) = _savedColliderMaterials[i];
            // Destroyed colliders are skipped, and the list is emptied either way.
            if (collider != null)
               collider.sharedMaterial = material;
         }
         _savedColliderMaterials.Clear();
      }

      /// <summary>
      /// One physics tick: pick ground, change velocity for ground, water or air, apply global and
      /// board caps, move through sweeps, unstick, depenetrate, fit feet to ground or water, rescue
      /// penetrations, and store the velocity. The result reports the final velocity, ground and
      /// landing impact.
      /// </summary>
      internal PhysicsResult Simulate(Player player, ItemDrop.ItemData shield,
         Vector3 steerInput, bool brake, bool leanForward, float dt)
      {
         PhysicsResult result = default;
         Rigidbody body = Utility.GetBody(player);
         if (body == null)
            return result;

         // Configure sets the defer count to 1, so the first tick only decrements it and the
         // second calls FinalizeDynamicStartup.
         if (_dynamicStartup)
         {
            if (_kinematicDeferFrames > 0)
               _kinematicDeferFrames--;
            else
               FinalizeDynamicStartup(player, body);
         }

         // Must run before any movement in this tick, because the pose taken here is the start of
         // the render blend.
         CaptureInterpolatedPose(player, body);

         // A tuned body trusts the carried velocity, because the body's own velocity is not
         // advanced by this code between ticks.
         Vector3 velocity = _bodyTuned ? _lastVelocity : body.linearVelocity;
         WaterSledHelper.BeginPhysicsTick(player, Utility.HorizontalSpeed(velocity));
         bool hasGround = Utility.TryGetSledGround(player, out GroundSample rawGround, Utility.SledGroundContactMax);
         // Built pieces get faster normal smoothing and, later, their own feet lock. Water samples
         // are never smoothed.
         bool onBuiltPiece = hasGround && !rawGround.IsWaterSurface
            && Utility.IsBuiltSledSurface(rawGround.Collider);
         GroundSample ground = rawGround;
         if (hasGround && !ground.IsWaterSurface)
         {
            ground = SmoothGroundSample(
               in ground, dt, onBuiltPiece, WaterSledHelper.IsLiquidNearPlayer(player));
         }
         else if (!hasGround)
            _hasSmoothedGround = false;
         // Grounded needs both a ground sample and IsAirborneForPhysics saying no.
         bool onGround = result.OnGround = hasGround && !IsAirborneForPhysics(player);
         result.Velocity = velocity;
         result.Ground = ground;

         float steerVectorMult = ShieldSpeedRegistry.GetSteeringMultiplier(shield);
         float slopePull = GetSlopePullStrength();
         float softCoastCap = ShieldSpeedRegistry.GetSoftCoastHardCap(player, shield);
         float frictionMultiplier = ConfigManager.FrictionMultiplier.Value;

         if (hasGround)
         {
            // Friction compounds: config multiplier × surface ride friction × optional shield-surf
            // friction × brake factor.
            frictionMultiplier *= Utility.GetRideFriction(in ground);
            if (Utility.TryGetShieldSurfFriction(ground.Collider, out float shieldSurfFriction))
               frictionMultiplier *= shieldSurfFriction;
         }

         // Ice-like colliders scale steering on land only.
         if (hasGround && !ground.IsWaterSurface)
            steerVectorMult *= Utility.GetIceSteeringScale(ground.Collider);

         // Example: BrakeStrength 2 triples friction.
         if (brake)
            frictionMultiplier *= 1f + ConfigManager.BrakeStrength.Value;

         // Startup blend tapers from 1 to 0 over the start window.
         bool inStartGrace = Time.time < _sledStartGraceUntil;
         float startupBlend = StartupBlend;
         // The entry floor counts only above 0.12 m/s and before its deadline.
         bool hasEntryFloor = _entrySpeedFloor > 0.12f && Time.time < _entrySpeedFloorUntil;

         if (onGround && hasGround)
         {
            Vector3 groundNormal = ground.Normal;
            bool liquidNear = WaterSledHelper.IsLiquidNearPlayer(player);
            // Steep terrain (normal y below 0.78, about 39°) is treated as flatter. Example: y 0.6
            // gives t = 0.18 / 0.33 = 0.545, so the normal slerps 46% toward up. Built pieces and
            // liquid edges keep their real normal.
            if (!onBuiltPiece && !liquidNear && groundNormal.y < 0.78f)
            {
               float t = Mathf.InverseLerp(0.78f, 0.45f, groundNormal.y);
               groundNormal = Vector3.Slerp(groundNormal, Vector3.up, t * 0.85f)
                  .normalized;
            }

            // Near liquid, follow the solid terrain normal when it is noticeably steeper.
            if (liquidNear
                && !onBuiltPiece
                && !ground.IsWaterSurface
                && Utility.TryGetSolidHeightPublic(
                      player.transform.position, out float terrainY, out Vector3 terrainMeshNormal)
                && terrainMeshNormal.sqrMagnitude > 0.01f)
            {
               terrainMeshNormal.Normalize();
               // Switches to the terrain mesh normal only when it differs by more than 8° and is
               // steeper, with its y at least 0.02 lower.
               bool collapseToTerrain = Vector3.Angle(groundNormal, terrainMeshNormal) > 8f
                  && terrainMeshNormal.y + 0.02f < groundNormal.y;
               if (collapseToTerrain)
                  groundNormal = terrainMeshNormal;
            }

            // Projecting onto a new slope loses speed on creases; retention lerps back toward the
            // old magnitude. Example: 10 m/s meeting a 20° change projects to 9.40, and retention
            // 0.5 gives 9.70.
            float preSlopeSpeed = velocity.magnitude;
            Vector3 slopeRetained = Vector3.ProjectOnPlane(velocity, groundNormal);
            if (slopeRetained.sqrMagnitude > 0.0001f && preSlopeSpeed > 0.25f)
            {
               float retention = Mathf.Clamp01(ConfigManager.SlopeTransitionRetention.Value);
               float newSpeed = Mathf.Lerp(slopeRetained.magnitude, preSlopeSpeed, retention);
               velocity = slopeRetained.normalized * newSpeed;
            }
            else
            {
               // Below 0.25 m/s the plain projection is kept without any retention.
               velocity = slopeRetained;
            }

            // Water skimming: flat velocity, steering, speed-proportional drag, then a soft follow
            // of the water surface.
            if (ground.IsWaterSurface)
            {
               // Skim flat on the water surface.
               velocity = Utility.Flatten(velocity);
               float planarSpeed = velocity.magnitude;
               Vector3 planarHeading = planarSpeed > 0.01f
                  ? velocity.normalized
                  : Utility.Flatten(player.transform.forward);
               if (planarHeading.sqrMagnitude < 0.0001f)
                  planarHeading = Vector3.forward;

               if (steerInput.sqrMagnitude > 0.0001f)
               {
                  // The rate is in radians per second for RotateTowards, reduced by speed.
                  // Example: strength 3, multiplier 1 gives 2.55 rad/s; at 10 m/s with falloff 0.1
                  // it becomes 1.275.
                  float waterSteerRate = (ConfigManager.SteeringStrength.Value * steerVectorMult) * 0.85f;
                  waterSteerRate /= 1f + (planarSpeed * ConfigManager.SteeringSpeedFalloff.Value);
                  Vector3 waterSteerDir = SmoothSteerDirection(
                     Utility.Flatten(steerInput.normalized), dt);
                  Vector3 turnedHeading = Vector3.RotateTowards(
                     planarHeading, waterSteerDir, waterSteerRate * dt, 0f);
                  velocity = turnedHeading.normalized * planarSpeed;
                  planarHeading = turnedHeading.normalized;
               }
               else
                  _hasSmoothedSteer = false;

               float waterFriction = ConfigManager.WaterSledFriction.Value;
               // Drag is proportional to speed, so speed decays roughly exponentially; braking
               // multiplies it by 2.4. Speed never goes below zero.
               if ((brake || waterFriction > 0f) && planarSpeed > 0.01f)
               {
                  float decel = waterFriction * (brake ? 2.4f : 1f) * planarSpeed * dt;
                  float newSpeed = Mathf.Max(0f, planarSpeed - decel);
                  velocity = planarHeading * newSpeed;
               }

               WaterSledHelper.ApplySoftWaterFollow(
                  player, in ground, ref velocity, dt);
            }
            else
            {
               Vector3 downhill = ground.SlopeDown;
               // ny is the sine of the slope angle: the share of gravity acting along the slope.
               // It is 0.5 on a 30° slope.
               float ny = Mathf.Sin(ground.SlopeAngle * Mathf.Deg2Rad);
               Vector3 slideHeading = velocity.sqrMagnitude > 0.01f
                  ? velocity.normalized
                  : downhill;
               if (slideHeading.sqrMagnitude < 0.0001f && downhill.sqrMagnitude > 0.0001f)
                  slideHeading = downhill;

               // Dotted with -downhill, so +1 means straight uphill and -1 straight downhill. A
               // value below 0.4 therefore means not climbing much. Zero velocity counts as
               // neutral.
               float downhillAlignment = velocity.sqrMagnitude > 0.01f
                  ? Vector3.Dot(velocity.normalized, -downhill)
                  : 0f;

               float preSpeed = velocity.magnitude;
               // The speed the start ramp aims at and the lean bonus respects: the soft coast cap,
               // or natural speed if no cap.
               float ceiling = softCoastCap > 0.5f
                  ? softCoastCap
                  : ShieldSpeedRegistry.EstimateNaturalSpeed(in ground, player, shield);
               // 1 just after the slope pull last ran, fading to 0 over 0.45 s. It softens climb
               // penalties and flat deceleration right after a descent.
               float carryBlend = Time.time < _postDownhillCarryUntil
                  ? Mathf.Clamp01(
                     (_postDownhillCarryUntil - Time.time) / 0.45f)
                  : 0f;
               // Nearly flat means within 2° of MinimumSlope and ny below 0.08, about 4.6°.
               bool nearlyFlat = ground.SlopeAngle < ConfigManager.MinimumSlope.Value + 2f
                  && ny < 0.08f;

               // Startup ramp: while the start window runs, ease toward the
               // board's natural speed along the slope.
               bool startRamp = inStartGrace
                  && !hasEntryFloor
                  && ny > 0.01f
                  && downhillAlignment < 0.4f
                  && !nearlyFlat
                  && downhill.sqrMagnitude > 0.0001f
                  && preSpeed < ceiling * 0.88f;

               // Only one of the four slope branches runs each tick: start ramp, downhill pull,
               // uphill penalty, or flat deceleration. Slopes that fit none of them leave velocity
               // unchanged here.
               if (startRamp)
               {
                  // Assist is the smoothstep of elapsed window. Example: blend 0.75 gives assist
                  // 0.25, smoothed to 0.156, a floor of 0.144 × ceiling. At blend 0.5 the floor is
                  // 0.46 × ceiling.
                  float assist = 1f - startupBlend;
                  assist = assist * assist * (3f - 2f * assist);
                  float hillFloor = ceiling * assist * 0.92f;
                  float targetSpeed = Mathf.Max(hillFloor, preSpeed);
                  Vector3 hillVel = downhill.normalized * targetSpeed;
                  // The acceleration toward the target is the larger of 2.5× the slope pull and
                  // 1.8× the ceiling per second, so even gentle slopes reach speed inside the
                  // short window.
                  float hillAccel = Mathf.Max(
                     slopePull * ny * 2.5f,
                     ceiling * 1.8f);
                  velocity = Vector3.MoveTowards(velocity, hillVel, hillAccel * dt);
                  preSpeed = velocity.magnitude;
                  // Keep steering toward the new flow, not the stale flat heading.
                  slideHeading = preSpeed > 0.01f ? velocity.normalized : downhill;
               }
               else if (!nearlyFlat && ny > 0.01f && downhillAlignment < 0.4f)
               {
                  // The slope pull accelerates along the slope and re-arms the 0.45 s carry
                  // window.
                  velocity += downhill * (slopePull * ny * dt);
                  _postDownhillCarryUntil = Time.time + 0.45f;
               }
               else if (!nearlyFlat && !hasEntryFloor && !inStartGrace
                        && downhillAlignment > 0.15f && ny > 0.01f)
               {
                  // The penalty grows from 0 at alignment 0.15 to full when heading straight
                  // uphill; 0.575 gives half. A fresh carry cuts it by up to 55%.
                  float backSpeed = Mathf.Clamp01((downhillAlignment - 0.15f) / 0.85f);
                  float backPenalty = ConfigManager.UphillPenalty.Value
                     * slopePull * ny * backSpeed;
                  if (carryBlend > 0.001f)
                     backPenalty *= Mathf.Lerp(1f, 0.45f, carryBlend);
                  velocity -= slideHeading * (backPenalty * dt);
               }
               else if (!hasEntryFloor && !inStartGrace && nearlyFlat)
               {
                  // Braking uses full flat deceleration instead of the coast scale. A fresh carry
                  // reduces coasting decel to as little as 25%.
                  float flatBrake = brake ? 1f : ConfigManager.CoastFlatDecelScale;
                  if (!brake && carryBlend > 0.001f)
                     flatBrake *= Mathf.Lerp(1f, 0.25f, carryBlend);
                  velocity -= slideHeading * (ConfigManager.FlatDeceleration.Value * flatBrake * dt);
               }

               if (leanForward && slideHeading.sqrMagnitude > 0.0001f)
               {
                  float leanGradientFade = 0f;
                  // Lean only adds speed on real slopes when not climbing. It fades in from ny
                  // 0.04 to full at 0.16 (0.1 gives half) and stops once the ceiling is reached.
                  if (!nearlyFlat && downhillAlignment < 0.35f && ny > 0.04f)
                     leanGradientFade = Mathf.Clamp01((ny - 0.04f) / 0.12f);

                  if (leanGradientFade > 0.001f)
                  {
                     bool canBuild = ceiling < 0.5f || preSpeed < ceiling;
                     if (canBuild)
                        velocity += slideHeading
                           * (ConfigManager.ForwardLeanBonus.Value * leanGradientFade * dt);
                  }
               }

               if (steerInput.sqrMagnitude > 0.0001f)
               {
               float steerRate = ConfigManager.SteeringStrength.Value * steerVectorMult;
               float steerSpeed = velocity.magnitude;
               steerRate /= 1f + (steerSpeed * ConfigManager.SteeringSpeedFalloff.Value);
               // Steering input is projected onto the true ground plane. Rotating the unit slide
               // heading and multiplying by the current speed turns the motion without changing
               // speed.
               Vector3 steer = Vector3.ProjectOnPlane(steerInput.normalized, ground.Normal);
                  if (steer.sqrMagnitude > 0.0001f)
                  {
                     Vector3 turnDir = SmoothSteerDirection(steer.normalized, dt);
                     Vector3 turnedHeading = Vector3.RotateTowards(
                        slideHeading, turnDir, steerRate * dt, 0f);
                     float speedLock = velocity.magnitude;
                     velocity = turnedHeading * speedLock;
                  }
               }
               else
                  _hasSmoothedSteer = false;

               // Start friction is scaled to 8% at mount and rises to 100% as the window ends.
               // Downhill starts skip friction entirely unless braking.
               bool downhillPull = ny > 0.02f && downhillAlignment < 0.4f;
               float startupScale = startupBlend > 0.001f
                  ? Mathf.Lerp(1f, 0.08f, startupBlend)
                  : 1f;
               preSpeed = velocity.magnitude;

               // Drag is proportional to speed. Example: friction 0.1, multipliers 1, 10 m/s and
               // dt 0.02 remove 0.02 m/s. The entry floor suspends friction while it holds.
               if (!hasEntryFloor && frictionMultiplier > 0f && preSpeed > 0.01f)
               {
                  // Downhill starts skip rolling friction during the start window unless braking.
                  bool inStartupGrip = inStartGrace && !brake && downhillPull;
                  if (!inStartupGrip)
                  {
                     float brakeMultiplier = brake ? 1f : ConfigManager.CoastFrictionScale;
                     // Climbing blends the multiplier toward ClimbFrictionScale as the climb gets
                     // steeper. A fresh carry reduces that by up to 45%.
                     if (!brake && downhillAlignment > 0.15f && ny > 0.01f)
                     {
                        float backSpeed = Mathf.Clamp01((downhillAlignment - 0.15f) / 0.85f);
                        float brakeScale = Mathf.Lerp(1f, ConfigManager.ClimbFrictionScale, backSpeed);
                        if (carryBlend > 0.001f)
                           brakeScale *= Mathf.Lerp(1f, 0.55f, carryBlend);
                        brakeMultiplier *= brakeScale;
                     }

                     // Above 8 m/s coasting drag tapers, down to 72% at 30 m/s. Example: 19 m/s
                     // gives half the taper, a factor of 0.86.
                     if (!brake && preSpeed > 8f)
                     {
                        float speedDragTaper = Mathf.Clamp01((preSpeed - 8f) / 22f);
                        brakeMultiplier *= Mathf.Lerp(1f, 0.72f, speedDragTaper);
                     }

                     float dragPerSecond = frictionMultiplier * brakeMultiplier
                        * startupScale * preSpeed;
                     float dragDelta = dragPerSecond * dt;
                     float newSpeed = Mathf.Max(0f, preSpeed - dragDelta);
                     velocity = velocity.normalized * newSpeed;
                  }
               }

               // Hold the entry speed floor shortly after a moving mount.
               if (softCoastCap > 0.5f && _entrySpeedFloor > softCoastCap)
                  _entrySpeedFloor = softCoastCap;
               // If friction or slope pulled speed more than 2 cm/s under the floor, speed is
               // restored to the floor along the current direction, or along the slide heading
               // when nearly stopped.
               if (hasEntryFloor && velocity.magnitude + 0.02f < _entrySpeedFloor)
               {
                  Vector3 keepDir = velocity.sqrMagnitude > 0.01f
                     ? velocity.normalized
                     : slideHeading;
                  if (keepDir.sqrMagnitude > 0.0001f)
                  {
                     float floorSpeed = _entrySpeedFloor;
                     if (softCoastCap > 0.5f)
                        floorSpeed = Mathf.Min(floorSpeed, softCoastCap);
                     velocity = keepDir * floorSpeed;
                  }
               }

               // The order matters: cap speed, remove motion into the ground, then pull down
               // toward the ground. Built pieces skip the soft follow and rely on the feet lock
               // later.
               ClampToBoardHardCap(ref velocity, softCoastCap);
               RemoveIntoGroundVelocity(player, ground, ref velocity, dt);

               if (!onBuiltPiece)
                  ApplySoftGroundFollow(player, in ground, ref velocity, dt);
            }
         }
         else
         {
            // Airborne: the body's gravity is off, so gravity is added here. Steering only turns
            // the flat heading at AirControl strength and keeps vertical speed.
            _hasSmoothedSteer = false;
            float gravityMagnitude = Mathf.Abs(Physics.gravity.y);
            if (gravityMagnitude < 0.01f)
               gravityMagnitude = ReferenceGravity;
            velocity += Vector3.down * (gravityMagnitude * dt);

            if (steerInput.sqrMagnitude > 0.0001f)
            {
            // With no flat motion, the heading starts from the steering input itself. Flat speed
            // is then zero, so the turn adds no speed.
            Vector3 flat = Utility.Flatten(velocity);
               Vector3 heading = flat.sqrMagnitude > 0.01f
                  ? flat.normalized
                  : steerInput.normalized;
               float steerRate = ConfigManager.SteeringStrength.Value
                  * ConfigManager.AirControl.Value * steerVectorMult;
               Vector3 steerDir = SmoothSteerDirection(
                  Utility.Flatten(steerInput.normalized), dt);
               Vector3 turnedHeading = Vector3.RotateTowards(
                  heading, steerDir, steerRate * dt, 0f);
               float planarSpeed = flat.magnitude;
               velocity = turnedHeading * planarSpeed + Vector3.up * velocity.y;
            }
         }

         // The global cap applies to total speed in every state; zero or below disables it.
         float maximumSpeed = ConfigManager.MaximumSpeed.Value;
         if (maximumSpeed > 0f && velocity.magnitude > maximumSpeed)
            velocity = velocity.normalized * maximumSpeed;

         if (_wasAirborne && onGround && hasGround && !ground.IsWaterSurface)
         {
            // The downward vertical speed from the last tick counts as impact. A quarter of the
            // horizontal change from landing is added to it.
            float verticalImpact = Mathf.Max(0f, -_lastVelocity.y);
            Vector3 stickDelta = velocity - _lastVelocity;
            result.LandingImpact = verticalImpact
               + Utility.Flatten(stickDelta).magnitude * 0.25f;
         }

         // Water handling covers this tick's water contact or a skim already committed, as long as
         // the ground is still water. Otherwise land rules apply.
         bool committingWaterSkim = hasGround && ground.IsWaterSurface;
         bool preferWaterLock = committingWaterSkim
            || (WaterSledHelper.IsSkimCommitted && ground.IsWaterSurface);

         // Near shore, feet within 38 cm of the heightmap may still settle downward while the
         // rider counts as airborne.
         bool nearShoreTerrain = !preferWaterLock
            && !Utility.IsInInterior(player)
            && WaterSledHelper.IsLiquidNearPlayer(player)
            && Utility.TryGetTerrainHeightPublic(player.transform.position, out float preApplyTerrain)
            && Mathf.Abs(Utility.GetFeetPosition(player).y - preApplyTerrain) <= 0.38f;
         Vector3 preApplyPos = body != null ? body.position : player.transform.position;
         // A NaN water height tells ApplySimulatedMotion to sample the surface itself. Built-piece
         // mode applies only when grounded on the piece.
         ApplySimulatedMotion(
            player, body, ref velocity, dt, false,
            allowDownwardSettle: (onGround || nearShoreTerrain) && !preferWaterLock,
            waterSkimming: preferWaterLock,
            waterSurfaceY: committingWaterSkim ? ground.WaterSurfaceY : float.NaN,
            onBuiltPiece: onBuiltPiece && onGround);

         Vector3 postApplyPos = body != null ? body.position : player.transform.position;
         Vector3 appliedHorizontal = Utility.Flatten(postApplyPos - preApplyPos);
         float appliedHorizontalDelta = appliedHorizontal.magnitude;
         float sweepShiftY = postApplyPos.y - preApplyPos.y;

         // Stall watch: intending over 6 cm this tick but moving under 1.2 cm starts a timer.
         // After 0.45 s, less than 6 cm of net travel forces a PeelFromPin-style push. Any free
         // tick cancels the watch.
         if (onGround && !preferWaterLock && body != null)
         {
            Vector3 actualMove = Utility.Flatten(body.position - preApplyPos);
            if (Utility.HorizontalSpeed(velocity) * dt > 0.06f
                && actualMove.magnitude < 0.012f)
            {
               if (_stuckWatchSince < 0f)
               {
                  _stuckWatchSince = Time.time;
                  _stuckWatchPos = body.position;
               }
               else if (Time.time - _stuckWatchSince >= 0.45f)
               {
                  Vector3 travelled = Utility.Flatten(body.position - _stuckWatchPos);
                  if (travelled.magnitude < 0.06f)
                  {
                     // Sustained resistance — force momentum forward out of a lodged pin.
                     Vector3 flat = Utility.Flatten(velocity);
                     // Forced speed is at least MinimumSledSpeed + 0.5, and only downward vertical
                     // speed is kept. The 0.85 s skip window stops a minimum-speed check from
                     // undoing the push.
                     float minSpeed = (ConfigManager.MinimumSledSpeed?.Value ?? 0f) + 0.5f;
                     float speed = Mathf.Max(flat.magnitude, minSpeed);
                     if (flat.sqrMagnitude > 0.0001f)
                     {
                        velocity = flat.normalized * speed + Vector3.up * Mathf.Min(0f, velocity.y);
                        body.position += flat.normalized * 0.05f;
                        player.transform.position = body.position;
                     }
                     else
                     {
                        Vector3 heading = Utility.Flatten(player.transform.forward);
                        if (heading.sqrMagnitude < 0.0001f)
                           heading = Vector3.forward;
                        velocity = heading.normalized * speed;
                        body.position += heading.normalized * 0.05f;
                        player.transform.position = body.position;
                     }
                     _minSpeedSkipUntil = Time.time + 0.85f;
                  }
                  // The watch clears after the 0.45 s check whether or not it pushed, so a new
                  // stall needs another 0.45 s.
                  _stuckWatchSince = -1f;
               }
            }
            else
               _stuckWatchSince = -1f;
         }
         else
            _stuckWatchSince = -1f;

         // Position before and after depenetration are kept only for the tick trace.
         Vector3 depPos = body != null ? body.position : player.transform.position;
         DepenetrateBlockingSolids(player, body, ref velocity, preferWaterLock);
         Vector3 afterDepen = body != null ? body.position : player.transform.position;
         float depenDelta = Utility.Flatten(afterDepen - depPos).magnitude;

         // Logs when the body moved less than half its claimed horizontal step. The throttle
         // limits this to once per second.
         bool dbgEnabled = Plugin.DebugLogEnabled;
         if (dbgEnabled && onGround && !preferWaterLock && body != null
             && Time.time >= _slowHitchLogUntil)
         {
            Vector3 movedHoriz = Utility.Flatten(body.position - preApplyPos);
            float claimedHoriz = Utility.HorizontalSpeed(velocity) * dt;
            float speedNow = Utility.HorizontalSpeed(velocity);
            if (claimedHoriz > 0.04f && movedHoriz.magnitude < claimedHoriz * 0.5f)
            {
               _slowHitchLogUntil = Time.time + 1f;
               LogSlowHitch(player, body, speedNow, claimedHoriz, movedHoriz.magnitude, in ground);
            }
         }

         // Feet height is measured around the ground constraint to report vertical jitter. The
         // terrain gap is sampled only when logging is on.
         float feetYBeforeGround = Utility.GetFeetPosition(player).y;
         float gapBefore = 0f;
         if (dbgEnabled && Utility.TryGetTerrainHeightPublic(player.transform.position, out float terrainBeforeGround))
            gapBefore = feetYBeforeGround - terrainBeforeGround;
         float preGroundRideNy = hasGround ? ground.Normal.y : 0f;

         // On water, land contact may end the skim. If it does not and the skim is still committed
         // on water, the soft water follow runs instead.
         if (preferWaterLock)
         {
            if (!ConstrainWaterSkimAgainstLand(player, body, ref velocity, dt)
                && WaterSledHelper.IsSkimCommitted && hasGround && ground.IsWaterSurface)
            {
               WaterSledHelper.ApplySoftWaterFollow(player, in ground, ref velocity, dt);
            }
         }
         else
         {
            ConstrainFeetToGround(player, body, ref velocity, dt, startupBlend,
               allowDownwardSettle: onGround,
               preferBuiltPieceLock: onBuiltPiece && onGround);
         }
         float feetYAfterGround = Utility.GetFeetPosition(player).y;
         float groundShiftY = feetYAfterGround - feetYBeforeGround;

         // Near liquid, a feet shift above 8 cm at real speed is logged. Above 15 cm the tick
         // trace is also dumped.
         if (dbgEnabled && onGround && !preferWaterLock && body != null
             && Time.time >= _yJitterLogUntil
             && WaterSledHelper.IsLiquidNearPlayer(player))
         {
            float jitterMag = Mathf.Abs(groundShiftY);
            float speedNow = Utility.HorizontalSpeed(velocity);
            float minSpd = ConfigManager.MinimumSledSpeed?.Value ?? 0f;
            if (jitterMag > 0.08f && speedNow > minSpd + 0.5f)
            {
               _yJitterLogUntil = Time.time + 1f;
               LogShoreYJitter(player, groundShiftY, gapBefore, preGroundRideNy, speedNow, in ground);
               if (jitterMag > 0.15f)
                  SledTickTrace.TryDump("shore Y jitter");
            }
         }

         // Final penetration rescues run after the ground fit. The hard cap is then re-read and
         // applied again, because rescues can change velocity.
         float feetYBeforeRescue = Utility.GetFeetPosition(player).y;
         SledGroundSolver.RescueTerrainPenetration(player, ref velocity);
         SledGroundSolver.RescueBuiltPiecePenetration(player, ref velocity);
         float rescueChangeY = Utility.GetFeetPosition(player).y - feetYBeforeRescue;

         ClampToBoardHardCap(ref velocity, ShieldSpeedRegistry.GetSoftCoastHardCap(player, shield));

         result.Velocity = velocity;
         result.Ground = ground;
         result.HorizontalSpeed = Utility.HorizontalSpeed(velocity);

         SledTickTrace.Record(
            player,
            in ground,
            hasGround,
            onGround,
            velocity,
            appliedHorizontalDelta,
            sweepShiftY,
            depenDelta,
            groundShiftY,
            rescueChangeY);

         // Stored for the next tick; airborne state is taken from this tick's grounded check.
         _lastVelocity = velocity;
         _wasAirborne = !onGround;
         return result;
      }

      /// <summary>
      /// Caps horizontal speed first, then total speed. Example: (6, -8, 0) with a cap of 5 becomes
      /// (5, -8, 0), then is scaled by 5 / 9.43 to (2.65, -4.24, 0). Caps below 0.5 mean no cap.
      /// </summary>
      private static void ClampToBoardHardCap(ref Vector3 velocity, float hardCap)
      {
         if (hardCap < 0.5f || velocity.sqrMagnitude < 0.0001f)
            return;

         float horizontal = Utility.HorizontalSpeed(velocity);
         if (horizontal > hardCap)
         {
            float hScale = hardCap / horizontal;
            velocity.x *= hScale;
            velocity.z *= hScale;
         }

         float total = velocity.magnitude;
         if (total > hardCap)
            velocity *= hardCap / total;
      }

   /// <summary>
   /// Blends the ground normal toward the raw sample with factor 1 - exp(-k·dt), which is
   /// frame-rate independent. Example: k 12 and dt 0.02 give 0.213.
   /// </summary>
   private GroundSample SmoothGroundSample(in GroundSample raw, float dt,
      bool onBuiltPiece = false, bool liquidNear = false)
   {
      GroundSample smoothed = raw;
      // The first sample, or a degenerate stored normal, snaps directly with no blending.
      if (!_hasSmoothedGround || _smoothedGroundNormal.sqrMagnitude < 0.01f)
      {
         _smoothedGroundNormal = raw.Normal.normalized;
         _hasSmoothedGround = true;
      }
      else if (onBuiltPiece)
      {
         // Lock onto the actual piece top/ramp quickly.
         float snap = 1f - Mathf.Exp(-36f * Mathf.Max(dt, 0.001f));
         // Built pieces use k 36, a factor of 0.513 at dt 0.02, so ramps and tops are followed
         // almost immediately.
         _smoothedGroundNormal = Vector3.Slerp(
            _smoothedGroundNormal, raw.Normal, snap).normalized;
      }
      else
      {
         // Liquid edges smooth faster (k 22) than open terrain (k 12).
         float baseSmoothing = liquidNear ? 22f : 12f;
         float smoothFactor = 1f - Mathf.Exp(-baseSmoothing * Mathf.Max(dt, 0.001f));
         float normalDelta = Vector3.Angle(_smoothedGroundNormal, raw.Normal);
         // Jumps over 25° are slowed. Example: a 40° jump inland scales 0.213 to 0.153. The step
         // below can override this.
         if (normalDelta > 25f)
         {
            float deltaScale = !liquidNear
               ? normalDelta > 50f
                  ? 0.48f
                  : normalDelta > 35f
                     ? 0.72f
                     : 0.88f
               : normalDelta > 50f
                  ? 0.72f
                  : normalDelta > 35f
                     ? 0.88f
                     : 0.95f;
            smoothFactor = Mathf.Clamp01(smoothFactor * deltaScale);

            // Opposing downhill directions: converge faster.
            Vector3 smoothedDownhill = Vector3.ProjectOnPlane(Vector3.down, _smoothedGroundNormal);
            Vector3 rawDownhill = Vector3.ProjectOnPlane(Vector3.down, raw.Normal);
            if (smoothedDownhill.sqrMagnitude > 0.0001f
                && rawDownhill.sqrMagnitude > 0.0001f
                && Vector3.Dot(smoothedDownhill.normalized, rawDownhill.normalized) < 0.25f)
            {
               // If the two downhill directions differ by more than about 75° (dot below 0.25),
               // the faster k 18 or 28 wins. Example: k 18 at dt 0.02 gives 0.302.
               float opposeSmoothing = liquidNear ? 28f : 18f;
               smoothFactor = Mathf.Max(
                  smoothFactor,
                  1f - Mathf.Exp(-opposeSmoothing * Mathf.Max(dt, 0.001f)));
            }
         }
         _smoothedGroundNormal = Vector3.Slerp(
            _smoothedGroundNormal, raw.Normal, smoothFactor).normalized;
      }

      // Slope angle, slope-down and flat downhill are recomputed from the smoothed normal, so
      // every derived field agrees with it.
      smoothed.Normal = _smoothedGroundNormal;
      smoothed.SlopeAngle = Vector3.Angle(smoothed.Normal, Vector3.up);
      smoothed.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, smoothed.Normal);
      if (smoothed.SlopeDown.sqrMagnitude > 0.0001f)
         smoothed.SlopeDown.Normalize();
      smoothed.Downhill = Utility.Flatten(smoothed.SlopeDown);
      if (smoothed.Downhill.sqrMagnitude > 0.0001f)
         smoothed.Downhill.Normalize();
      return smoothed;
   }

   /// <summary>
   /// Smooths the steering direction so stick input does not turn the board instantly.
   /// </summary>
   private Vector3 SmoothSteerDirection(Vector3 desired, float dt)
   {
      if (desired.sqrMagnitude < 0.0001f)
         return desired;

      desired.Normalize();
      // The first input after steering stops is returned unsmoothed.
      if (!_hasSmoothedSteer || _smoothedSteerDir.sqrMagnitude < 0.0001f)
      {
         _smoothedSteerDir = desired;
         _hasSmoothedSteer = true;
         return desired;
      }

      // k 22: at dt 0.02 the direction moves 35.6% toward the new input each tick.
      float factor = 1f - Mathf.Exp(-22f * Mathf.Max(dt, 0.001f));
      _smoothedSteerDir = Vector3.Slerp(
         _smoothedSteerDir, desired, factor).normalized;
      return _smoothedSteerDir;
   }

      /// <summary>
      /// Closes a small float above the ground by changing velocity along the surface normal, not
      /// position. Normals steeper than y 0.72 use world up.
      /// </summary>
      private static void ApplySoftGroundFollow(Player player, in GroundSample ground,
         ref Vector3 velocity, float dt)
      {
         if (player == null || ground.Normal.sqrMagnitude < 0.01f)
            return;

         Vector3 surfaceNormal = ground.Normal.y >= 0.72f
            ? ground.Normal
            : Vector3.up;

         float clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
         float feetAboveGround = Utility.GetFeetHeightAboveGround(player, ground);
         float gap = feetAboveGround - clearance;

         // Gaps of 2 cm or less beyond clearance are left alone.
         if (gap <= 0.02f)
            return;

         float normalVelocity = Vector3.Dot(velocity, surfaceNormal);
         float settleGain = 9f;
         float desiredNormal = -gap * settleGain;
         // Target normal speed is -9 × gap; gaps over 18 cm get at least -2.5 unless already
         // falling faster than 0.5. Example: gap 0.1 targets -0.9, and at dt 0.02 the change is
         // limited to 0.56.
         if (gap > 0.18f && normalVelocity > -0.5f)
            desiredNormal = Mathf.Min(desiredNormal, -2.5f);

         // Move the normal velocity toward closing the float gap at a bounded rate.
         float maxNormalChange = 28f * Mathf.Max(dt, 0.001f);
         float newNormalVelocity = Mathf.MoveTowards(normalVelocity, desiredNormal, maxNormalChange);
         velocity += surfaceNormal * (newNormalVelocity - normalVelocity);
      }

   /// <summary>
   /// Moves the body so the feet sit at the configured clearance over support, with a small dead
   /// band. It delegates to the water-skim, heightmap or rescue paths when those situations apply.
   /// </summary>
   private static void ConstrainFeetToGround(Player player, Rigidbody body, ref Vector3 velocity,
      float dt, float startupBlend, bool allowDownwardSettle = true,
      bool preferBuiltPieceLock = false)
   {
      if (player == null || body == null)
         return;

      // While a skim is committed, only the water-to-land handling runs.
      if (WaterSledHelper.IsSkimCommitted)
      {
         ConstrainWaterSkimAgainstLand(player, body, ref velocity, dt);
         return;
      }

      float feetYBefore = Utility.GetFeetPosition(player).y;
      bool rootInInterior = Utility.IsInInterior(player);
      bool liquidNear = !rootInInterior && WaterSledHelper.IsLiquidNearPlayer(player);

      // Overlapping soft outdoor solids: follow the heightmap instead of their meshes.
      if (!rootInInterior
          && !preferBuiltPieceLock
          && HasOutdoorSoftSolidOverlap(player)
          && Utility.TryGetTerrainHeightPublic(player.transform.position, out float heightmapY))
      {
         // Overlapping soft outdoor objects would give misleading probe hits, so feet follow the
         // terrain heightmap instead. Built-piece locks skip this path.
         ConstrainFeetToHeightmap(player, body, ref velocity, dt, startupBlend, allowDownwardSettle,
            heightmapY, liquidNear);
         return;
      }

      // Without solid support within 3 m, only the penetration rescues run.
      if (!Utility.TryProbeGroundBelow(player, 3f, out GroundSample support)
          || support.IsWaterSurface)
      {
         RescueDeepPenetration(player, body, ref velocity);
         SledGroundSolver.RescueTerrainPenetration(player, ref velocity);
         SledGroundSolver.RescueBuiltPiecePenetration(player, ref velocity);
         return;
      }

      bool supportBuiltPiece = Utility.IsBuiltSledSurface(support.Collider);

      // Support more than 22 cm (interior) or 40 cm (outdoor) above the feet, or 55 cm / 1 m for
      // built pieces, is not trusted. Usually the fit is skipped.
      if (support.Point.y
          > feetYBefore + (rootInInterior ? supportBuiltPiece ? 0.55f : 0.22f : supportBuiltPiece ? 1f : 0.4f))
      {
         float terrainY;
         // The exception is outdoors with the feet more than 5 cm under the terrain heightmap. If
         // the support is also over 85 cm from that heightmap, the terrain rescue runs.
         if (rootInInterior
             || !Utility.TryGetTerrainHeightPublic(player.transform.position, out terrainY)
             || feetYBefore >= terrainY - 0.05f)
            return;
         if (Mathf.Abs(support.Point.y - terrainY) > 0.85f)
      {
         // Probe hit something far from the terrain surface; rescue onto the
         // real terrain instead of skipping.
         SledGroundSolver.RescueTerrainPenetration(player, ref velocity);
            return;
         }
      }

      bool preferBuiltPiece = preferBuiltPieceLock || supportBuiltPiece;

      float clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
      float feetAboveGround = Utility.GetFeetHeightAboveGround(player, support);
      float error = feetAboveGround - clearance;

      // The dead band around clearance: open terrain is -0.8 cm to +10 cm, while built pieces and
      // liquid edges allow -2 cm and up to 16 / 14 cm.
      float band = preferBuiltPiece ? 0.02f : liquidNear ? 0.02f : 0.008f;
      float upperTolerance = preferBuiltPiece ? 0.16f : liquidNear ? 0.14f : 0.10f;
      if (error >= -band && error <= upperTolerance)
         return;

      float correction;
      if (error < 0f)
      {
         // Lifts are capped per call: 22 or 55 cm interior, 3.5 m outdoors, 1.25 m on built
         // pieces.
         float correctionVerticalCap = rootInInterior
            ? preferBuiltPiece ? 0.55f : 0.22f
            : !preferBuiltPiece ? 3.5f : 1.25f;
         correction = Mathf.Min(-error, correctionVerticalCap);
         // During startup, lifts under 10 cm are softened, to 70% at mount and full by the end of
         // the window.
         if (correction < 0.1f && startupBlend > 0.001f)
            correction *= Mathf.Lerp(0.7f, 1f, 1f - startupBlend);
      }
      else
      {
         // Downward settling needs permission and feet within 38 cm; higher feet are left to fall.
         if (!allowDownwardSettle || feetAboveGround > 0.38f)
            return;

         float settleGain = 1f - Mathf.Exp(-(preferBuiltPiece ? 22f : 14f)
            * Mathf.Max(dt, 0.001f));
         float settleCap = preferBuiltPiece ? 10f * dt : 18f * dt;
         // Moves down by at least settleCap but never past the target. Example: dt 0.02 and error
         // 0.05 give max(0.012, 0.36), clamped to 0.05, so small gaps close in one tick.
         correction = -Mathf.Min(error, Mathf.Max(error * settleGain, settleCap));
      }

      if (Mathf.Abs(correction) < 0.001f)
         return;

      // Built pieces and slopes steeper than normal y 0.7 correct straight up; gentler ground
      // corrects along its normal.
      Vector3 normal = preferBuiltPiece || support.Normal.y < 0.7f
         ? Vector3.up
         : support.Normal;
      body.position += normal * correction;
      player.transform.position = body.position;

      // After a lift, velocity into the ground is removed so the next tick does not sink again.
      if (error < 0f)
      {
         float intoGround = Vector3.Dot(velocity, -normal);
         if (intoGround > 0f)
            velocity += normal * intoGround;
      }
   }

      /// <summary>
      /// Heightmap version of the feet fit: same dead band, cap and settle rules as the
      /// open-terrain case, always along world up.
      /// </summary>
      private static void ConstrainFeetToHeightmap(Player player, Rigidbody body, ref Vector3 velocity,
         float dt, float startupBlend, bool allowDownwardSettle, float terrainY, bool liquidNear)
      {
         float clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
         float feetAboveTerrain = Utility.GetFeetPosition(player).y - terrainY;
         float error = feetAboveTerrain - clearance;
         float band = liquidNear ? 0.02f : 0.008f;
         float upperTolerance = liquidNear ? 0.14f : 0.10f;

         if (error >= -band && error <= upperTolerance)
            return;

         float correction;
         if (error < 0f)
         {
            correction = Mathf.Min(-error, 3.5f);
            if (correction < 0.1f && startupBlend > 0.001f)
               correction *= Mathf.Lerp(0.7f, 1f, 1f - startupBlend);
         }
         else
         {
            if (!allowDownwardSettle || feetAboveTerrain > 0.38f)
               return;

            float settleGain = 1f - Mathf.Exp(-14f * Mathf.Max(dt, 0.001f));
            float settleCap = 18f * dt;
            correction = -Mathf.Min(error, Mathf.Max(error * settleGain, settleCap));
         }

         if (Mathf.Abs(correction) < 0.001f)
            return;

         body.position += Vector3.up * correction;
         player.transform.position = body.position;

         if (error < 0f)
         {
            float intoGround = Vector3.Dot(velocity, -Vector3.up);
            if (intoGround > 0f)
               velocity += Vector3.up * intoGround;
         }
      }

   /// <summary>
   /// Last-resort rescue: if solid ground within 6 m is more than 2 cm above the feet, the root is
   /// placed directly at clearance and motion into that ground is removed.
   /// </summary>
   private static void RescueDeepPenetration(Player player, Rigidbody body,
      ref Vector3 velocity)
   {
      if (player == null || body == null)
         return;

      if (!Utility.TryProbeGroundBelow(
            player, 6f, out GroundSample ground) || ground.IsWaterSurface)
      {
         return;
      }

      float feetAboveGround = Utility.GetFeetHeightAboveGround(player, ground);
      const float rescueThreshold = -0.02f;
      if (feetAboveGround >= rescueThreshold)
         return;

      float clearance = Mathf.Clamp(
         ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
      Vector3 position = Utility.GetRootPositionForFeetOnGround(
         player, ground, clearance);
      body.position = position;
      player.transform.position = position;
      float intoGround = Vector3.Dot(velocity, -ground.Normal);
      if (intoGround > 0f)
         velocity += ground.Normal * intoGround;
   }

      /// <summary>
      /// Moves the body by velocity × dt in capsule-swept segments. The feet are refitted between
      /// segments, so fast travel follows terrain instead of cutting through it.
      /// </summary>
      private void ApplySimulatedMotion(Player player, Rigidbody body, ref Vector3 velocity,
      float dt, bool lockVertical = false, bool allowDownwardSettle = true,
      bool waterSkimming = false, float waterSurfaceY = float.NaN,
      bool onBuiltPiece = false)
      {
         Vector3 delta = velocity * dt;
         if (lockVertical)
            delta.y = 0f;

         float distance = delta.magnitude;
         float maxSegment = 0.28f;
         // Segments are at most 0.28 m and there are at most 10. Example: 1 m of travel makes 4
         // segments of 0.25 m; beyond 2.8 m, segments grow longer.
         int steps = distance > maxSegment
            ? Mathf.Clamp(Mathf.CeilToInt(distance / maxSegment), 1, 10)
            : 1;

         Vector3 segment = delta / steps;
         float segmentDt = dt / steps;

         // With no water height passed in, it is sampled once for all segments.
         if (waterSkimming && float.IsNaN(waterSurfaceY))
         {
            if (WaterSledHelper.TryGetWaterSurface(player, out float sampledWater))
               waterSurfaceY = sampledWater;
         }

         // Each segment's sweep may shorten or bend the step and adjust velocity, which later
         // segments then use.
         for (int step = 0; step < steps; step++)
         {
            Vector3 resolved = ResolveObstacleMovement(
               player, segment, ref velocity, waterSkimming, waterSurfaceY);
            Vector3 pos = body.position + resolved;
            body.position = pos;
            player.transform.position = pos;

            // Re-fit feet between segments.
         if (step < steps - 1)
         {
            // Refits run only between segments. After the last one, Simulate's own ground or water
            // constraint handles the final fit.
            if (waterSkimming)
            {
               if (ConstrainWaterSkimAgainstLand(
                     player, body, ref velocity, segmentDt))
               {
                  // Once the rider has moved onto land, the remaining segments use land rules.
                  waterSkimming = false;
               }
            }
            else if (!onBuiltPiece)
            {
               ConstrainFeetToGround(
                  player, body, ref velocity, segmentDt, 0f,
                  allowDownwardSettle: allowDownwardSettle,
                  preferBuiltPieceLock: false);
            }
            else
            {
               // On a built piece, only lift the capsule back onto the piece
               // when the feet sank below it.
               if (Utility.TryProbeGroundBelow(
                     player, 1.5f, out GroundSample trackedPiece)
                   && !trackedPiece.IsWaterSurface
                   && Utility.GetFeetHeightAboveGround(player, trackedPiece) < -0.02f)
               {
                  ConstrainFeetToGround(
                     player, body, ref velocity, segmentDt, 0f,
                     allowDownwardSettle: allowDownwardSettle,
                     preferBuiltPieceLock: true);
               }
            }

            // Penetration rescues follow every intermediate refit.
            SledGroundSolver.RescueTerrainPenetration(player, ref velocity);
            SledGroundSolver.RescueBuiltPiecePenetration(player, ref velocity);
         }
      }
   }

   /// <summary>
   /// Sweeps the capsule along the step in up to 3 passes (4 interior). On contact it advances to
   /// the contact and slides the rest along the surface. It returns the accepted displacement and
   /// adjusts velocity for the contact.
   /// </summary>
   private static Vector3 ResolveObstacleMovement(Player player, Vector3 delta, ref Vector3 velocity,
      bool waterSkimming = false, float waterSurfaceY = float.NaN)
      {
         if (player == null || delta.sqrMagnitude < 0.000001f)
            return delta;

         if (!TryGetPlayerCapsule(player, out Vector3 point1, out Vector3 point2, out float radius))
            return delta;

      // Interior handling never applies while water skimming.
      bool interiorZone = !waterSkimming && Utility.IsInInterior(player);
      Vector3 probeSpan = point1 - point2;
      float probeLength = probeSpan.magnitude;
      if (probeLength > 0.05f)
      {
         // Raises the lower capsule end so small bumps at the feet do not catch the sweep.
         // Example: a 1.2 m span outdoors lifts min(0.22, 0.24) = 0.22 m.
         float probeLift = waterSkimming
            ? Mathf.Min(0.22f, probeLength * 0.18f)
            : interiorZone
               ? Mathf.Min(0.06f, probeLength * 0.06f)
               : Mathf.Min(0.22f, probeLength * 0.2f);
         point2 += (probeSpan / probeLength) * probeLift;
      }

      // The cast uses a slightly thinner radius: 85% on water, 95% interior, 88% outdoors, never
      // below 0.08.
      float castRadius = Mathf.Max(0.08f, radius * (waterSkimming ? 0.85f : interiorZone ? 0.95f : 0.88f));
      int maximumPasses = interiorZone ? 4 : 3;
         int layerMask = Utility.GetObstacleLayerMask();
         float feetY = Utility.GetFeetPosition(player).y;
         float terrainY = feetY;
         if (Utility.TryGetTerrainHeightPublic(player.transform.position, out float terrainSample))
            terrainY = terrainSample;

         Vector3 accepted = Vector3.zero;
         Vector3 remaining = delta;
         Vector3 acceptedNormal = Vector3.zero;
         bool hasAcceptedNormal = false;
         bool acceptedHitCommitsFeet = false;
         float initialSpeed = velocity.magnitude;
         Vector3 intendedDir = delta.normalized;
         int softPassCount = 0;
         CapsuleCollider playerCol = player.m_collider;
         Rigidbody body = Utility.GetBody(player);
         Vector3 bodyPos = body != null ? body.position : player.transform.position;
         Quaternion rootRot = player.transform.rotation;
         // Reset on every call. A sweep that ends without recording a hit reads as "clear" in
         // logs.
         _lastSweep = new SweepRecord { HasSweep = true };

         for (int pass = 0;
            pass < maximumPasses && remaining.sqrMagnitude > 0.000001f;
            pass++)
         {
            float distance = remaining.magnitude;
            Vector3 direction = remaining / distance;

            // Trigger colliders are ignored. The cast reaches 3 cm past the step, and advances
            // stop 3 cm short of contact, keeping a small skin gap.
            if (!Physics.CapsuleCast(
               point1, point2, castRadius, direction,
               out RaycastHit hit, distance + 0.03f, layerMask,
               QueryTriggerInteraction.Ignore))
            {
               accepted += remaining;
               break;
            }

            // A cast that starts inside a collider reports zero distance and no usable contact
            // point, so the capsule middle at feet height stands in.
            bool initialOverlap = hit.distance <= 0.0001f;
            if (initialOverlap)
            {
               Vector3 overlapPoint = (point1 + point2) * 0.5f;
               overlapPoint.y = feetY;
               hit.point = overlapPoint;
            }
            // Terrain the capsule already overlaps never blocks the sweep.
            if (initialOverlap && Utility.IsTerrainCollider(hit.collider))
            {
               RecordSweepSummary(hit.collider, true, false, hit.normal.y, softPassCount);
               accepted += remaining;
               break;
            }

            if (initialOverlap && !Utility.IsTerrainCollider(hit.collider))
            {
               // Other overlaps are confirmed with ComputePenetration. No real depth means the
               // whole step is accepted.
               if (playerCol == null
                  || hit.collider == null
                  || !Physics.ComputePenetration(
                     playerCol, bodyPos, rootRot,
                     hit.collider, hit.collider.transform.position,
                     hit.collider.transform.rotation,
                     out Vector3 penetrationDir, out float penetrationDepth)
                  || penetrationDepth < 0.001f
                  || penetrationDir.sqrMagnitude < 0.0001f)
               {
                  // The cast reports an overlap, but no real penetration exists:
                  // accept the sweep instead of treating it as blocked.
                  RecordSweepSummary(hit.collider, true, false, 0f, softPassCount);
                  accepted += remaining;
                  break;
               }

               // A confirmed overlap takes its normal from the penetration direction. Only hard
               // blockers keep blocking; soft objects let the step through.
               hit.normal = penetrationDir.normalized;
               bool wantsHardOverlapBlock = IsLegitHardOverlapBlocker(
                  hit.collider, interiorZone, feetY, terrainY);
               if (!wantsHardOverlapBlock)
               {
                  RecordSweepSummary(hit.collider, true, false, hit.normal.y, softPassCount);
                  accepted += remaining;
                  break;
               }
            }

            // Picks the blocking test for the mode: water skimming, interior, or outdoor wall
            // test.
            bool blocks = (waterSkimming && !float.IsNaN(waterSurfaceY)
               ? IsWaterSkimBlockingSolid(in hit, waterSurfaceY, feetY)
               : interiorZone
                  ? IsInteriorBlockingSolid(in hit, feetY)
                  : IsHardBlockingWall(in hit, direction, feetY, terrainY));
            // Low outdoor clutter never blocks, even if the wall test said it would.
            if (blocks
                && !interiorZone
                && !waterSkimming
                && IsOutdoorGroundRubble(in hit, feetY, terrainY))
            {
               blocks = false;
            }

            if (!blocks)
            {
               bool terrainHit = Utility.IsTerrainCollider(hit.collider);
               bool waterTerrainOverlap = waterSkimming
                  && !float.IsNaN(waterSurfaceY)
                  && hit.point.y < waterSurfaceY - 0.15f
                  && hit.point.y < feetY - 0.35f;
               bool builtStructure = Utility.IsBuiltStructureObstacle(hit.collider);
               bool wallLike = Utility.IsWallLikeObstacle(hit.collider);
               bool beeswaxSealed = Utility.IsBeeswaxSealedObstacle(hit.collider);
               bool tallOutdoorPillar = !initialOverlap
                  && hit.collider.bounds.max.y - feetY >= 1.15f
                  && hit.normal.y < 0.4f;
               bool groundRubble = !interiorZone
                  && !waterSkimming
                  && IsOutdoorGroundRubble(in hit, feetY, terrainY);

               // Outdoors, terrain hit within 45 cm above the feet lets the whole step through;
               // the feet fit handles the rise.
               if (!waterSkimming && !interiorZone && terrainHit
                   && hit.point.y <= feetY + 0.45f)
               {
                  RecordSweepSummary(hit.collider, initialOverlap, false, hit.normal.y, softPassCount);
                  accepted += remaining;
                  break;
               }

               bool shipHull = Utility.IsShipObstacle(hit.collider);
               bool largeOutdoorSolid = IsLargeOutdoorSolid(hit.collider, feetY, terrainY);

               // Walkable surfaces (normal y at least 0.2, of a known solid kind) advance to
               // contact and project the rest onto the surface. They also remove velocity into it,
               // then take another pass.
               if (!waterTerrainOverlap && !wallLike && !groundRubble
                   && hit.normal.y >= 0.2f
                   && (interiorZone || terrainHit || builtStructure || shipHull
                       || (largeOutdoorSolid && hit.normal.y >= 0.5f)
                       || (waterSkimming && !float.IsNaN(waterSurfaceY)
                           && hit.point.y >= waterSurfaceY - 0.55f)))
               {
                  // Walkable surface: advance to contact and slide along it.
                  float overlapAdvance = Mathf.Max(0f, hit.distance - 0.03f);
                  Vector3 overlapCommit = direction * overlapAdvance;
                  accepted += overlapCommit;
                  point1 += overlapCommit;
                  point2 += overlapCommit;

                  remaining -= overlapCommit;
                  remaining = Vector3.ProjectOnPlane(remaining, hit.normal);
                  float intoSurface = Vector3.Dot(velocity, -hit.normal);
                  if (intoSurface > 0f)
                     velocity += hit.normal * intoSurface;
                  continue;
               }

               // Anything else that is not a hard wall is pushed past by at least 6 cm. pass--
               // means these pushes do not use up passes, but at most 6 are allowed.
               if (groundRubble
                   || !(builtStructure || wallLike || beeswaxSealed || tallOutdoorPillar
                        || Utility.IsTreeLikeObstacle(hit.collider) || shipHull
                        || largeOutdoorSolid)
                   || hit.normal.y >= 0.55f)
               {
                  // Not a hard blocker: push a little past it instead of
                  // consuming the whole sweep.
                  if (!interiorZone && !waterSkimming && !terrainHit
                      && softPassCount < 6)
                  {
                     softPassCount++;
                     RecordSweepSummary(hit.collider, initialOverlap, false, hit.normal.y, softPassCount);
                     float softAdvance = Mathf.Min(
                        distance, Mathf.Max(hit.distance + 0.06f, 0.06f));
                     Vector3 softCommit = direction * softAdvance;
                     accepted += softCommit;
                     point1 += softCommit;
                     point2 += softCommit;
                     remaining -= softCommit;
                     pass--;
                     continue;
                  }

                  // With soft pushes used up, or for interior, water or terrain hits, the rest of
                  // the step is accepted.
                  RecordSweepSummary(hit.collider, initialOverlap, false, hit.normal.y, softPassCount);
                  accepted += remaining;
                  break;
               }
            }

            // Hard contact: advance to it minus 3 cm and keep the part of the step along its
            // surface. No advance and nothing left to slide ends the loop.
            hasAcceptedNormal = true;
            acceptedNormal = hit.normal;
            acceptedHitCommitsFeet = initialOverlap;
            RecordSweepSummary(hit.collider, initialOverlap, true, hit.normal.y, softPassCount);
            float advance = Mathf.Max(0f, hit.distance - 0.03f);
            Vector3 toContact = direction * advance;
            accepted += toContact;
            point1 += toContact;
            point2 += toContact;
            remaining -= toContact;
            Vector3 slid = Vector3.ProjectOnPlane(remaining, hit.normal);

            if (advance <= 0.001f && slid.sqrMagnitude < 0.000001f)
               break;
            remaining = slid;
         }

         if (hasAcceptedNormal && acceptedNormal.sqrMagnitude > 0.0001f
             && velocity.sqrMagnitude > 0.0001f)
         {
            // Only strip flow that is still driving into the contact (dot < 0).
            float intoSurface = Vector3.Dot(velocity, acceptedNormal);
            // Only velocity still driving into the last blocking contact is removed.
            if (intoSurface < 0f)
               velocity -= acceptedNormal * intoSurface;

            if (interiorZone && velocity.sqrMagnitude > 0.0001f)
            {
               float normalInto = Vector3.Dot(velocity, acceptedNormal);
               if (normalInto < 0f)
                  velocity -= acceptedNormal * normalInto;
            }

            float intendedHoriz = Utility.Flatten(delta).magnitude;
            float acceptedHoriz = Utility.Flatten(accepted).magnitude;
            // Wedged means less than 8% of the intended horizontal travel was accepted. Interior
            // contacts damp velocity hard.
            if (intendedHoriz > 0.01f && acceptedHoriz < intendedHoriz * 0.08f)
            {
               // Wedged against the contact.
               if (interiorZone)
               {
                  float adherence = Mathf.Clamp01(
                     acceptedHoriz / Mathf.Max(0.01f, intendedHoriz));
                  velocity *= adherence * 0.35f;
               }
               else if (!acceptedHitCommitsFeet)
               {
                  // Slide along the contact in the travel direction instead of stopping dead.
                  Vector3 slideDir = Vector3.ProjectOnPlane(
                     intendedDir.sqrMagnitude > 0.0001f
                        ? intendedDir
                        : velocity, acceptedNormal);
                  if (slideDir.sqrMagnitude < 0.0001f)
                  {
                     // When heading straight into the contact, the slide follows the horizontal
                     // axis of the contact, on the side of the rider's right.
                     Vector3 worldSlideAxis = Vector3.Cross(acceptedNormal, Vector3.up);
                     if (Vector3.Dot(worldSlideAxis, player.transform.right) < 0f)
                        worldSlideAxis = -worldSlideAxis;
                     slideDir = Vector3.ProjectOnPlane(worldSlideAxis, acceptedNormal);
                  }
                  if (slideDir.sqrMagnitude > 0.0001f)
                  {
                     float slideSpeed = Mathf.Max(
                        initialSpeed * 0.82f,
                        Utility.HorizontalSpeed(velocity));
                     velocity = slideDir.normalized * slideSpeed;
                     Vector3 bleed = slideDir.normalized * 0.04f;
                     accepted += bleed;
                  }
               }
            }
            else if (initialSpeed > 0.25f)
            {
               // If not wedged, turning is limited. A deflection over about 87° (dot below 0.05)
               // follows the contact tangent at full entry speed. Otherwise turns over 40° (25°
               // interior) are limited to that angle.
               Vector3 flatIntended = Utility.Flatten(intendedDir);
               Vector3 flatVel = Utility.Flatten(velocity);
               if (flatIntended.sqrMagnitude > 0.0001f
                   && flatVel.sqrMagnitude > 0.0001f)
               {
                  if (Vector3.Dot(flatIntended.normalized, flatVel.normalized) < 0.05f)
                  {
                     // Velocity was turned away from the intended travel; follow the contact tangent.
                     Vector3 followTangent = Vector3.ProjectOnPlane(intendedDir, acceptedNormal);
                     if (followTangent.sqrMagnitude > 0.0001f)
                        velocity = followTangent.normalized * initialSpeed;
                     else
                        velocity = intendedDir * (initialSpeed * 0.85f);
                  }
                  else
                  {
                     // Limit how far a contact may turn the travel direction.
                     float angleDeg = Vector3.Angle(flatIntended, flatVel);
                     float maxTurnDeg = interiorZone ? 25f : 40f;
                     if (angleDeg > maxTurnDeg)
                     {
                        velocity = Vector3.RotateTowards(
                           intendedDir,
                           velocity.normalized,
                           maxTurnDeg * Mathf.Deg2Rad,
                           0f).normalized * Mathf.Max(velocity.magnitude, initialSpeed * 0.7f);
                     }
                  }
               }
            }
         }

         return accepted;
      }

      /// <summary>
      /// Indoors every overlap blocks. Outdoors only known hard kinds and large solids block.
      /// </summary>
      private static bool IsLegitHardOverlapBlocker(Collider collider, bool interior,
      float feetY, float terrainY)
      {
         if (collider == null)
            return false;

         if (interior)
            return true;

         return Utility.IsWallLikeObstacle(collider)
            || Utility.IsBuiltStructureObstacle(collider)
            || Utility.IsBeeswaxSealedObstacle(collider)
            || Utility.IsTreeLikeObstacle(collider)
            || Utility.IsShipObstacle(collider)
            || IsLargeOutdoorSolid(collider, feetY, terrainY);
      }

      /// <summary>
      /// Ships always count as large. Walls, sealed pieces and trees are handled by their own
      /// rules. Anything else qualifies by its top rising 1.15 m over terrain or 1 m over the feet.
      /// </summary>
      private static bool IsLargeOutdoorSolid(Collider collider, float feetY, float terrainY)
      {
         if (collider == null || Utility.IsTerrainCollider(collider))
            return false;

         if (Utility.IsShipObstacle(collider))
            return true;

         if (Utility.IsWallLikeObstacle(collider)
             || Utility.IsBeeswaxSealedObstacle(collider)
             || Utility.IsTreeLikeObstacle(collider))
         {
            return false;
         }

         float top = collider.bounds.max.y;
         return top - terrainY >= 1.15f || top - feetY >= 1f;
      }

   /// <summary>
   /// Soft means an outdoor, non-terrain collider that is not a hard blocker. These are passed
   /// through and ignored by depenetration.
   /// </summary>
   private static bool IsOutdoorSoftSolid(Collider collider, bool interior,
      float feetY, float terrainY)
   {
      if (collider == null || interior)
         return false;
      if (Utility.IsTerrainCollider(collider))
         return false;

      return !IsLegitHardOverlapBlocker(collider, false, feetY, terrainY);
   }

      /// <summary>
      /// Overwrites the shared record with the latest hit decision. Only the last one per sweep
      /// survives for logging.
      /// </summary>
      private static void RecordSweepSummary(Collider collider, bool initialOverlap,
         bool block, float normalY, int softPasses)
      {
         _lastSweep = new SweepRecord
         {
            HasSweep = true,
            HasHit = true,
            Collider = collider,
            InitialOverlap = initialOverlap,
            Block = block,
            NormalY = normalY,
            SoftPasses = softPasses
         };
      }

      private static bool IsOutdoorGroundRubble(in RaycastHit hit, float feetY, float terrainY)
      {
         return IsOutdoorGroundRubble(hit.collider, feetY, terrainY);
      }

      /// <summary>
      /// Low outdoor clutter that barely rises above terrain or feet —
      /// treat as a soft surface, not a blocker.
      /// </summary>
      private static bool IsOutdoorGroundRubble(Collider collider, float feetY, float terrainY)
      {
         // Known solid kinds and large solids are never rubble. Only low leftovers qualify.
         if (collider == null)
            return false;

         if (Utility.IsTerrainCollider(collider)
             || Utility.IsBuiltStructureObstacle(collider)
             || Utility.IsWallLikeObstacle(collider)
             || Utility.IsBeeswaxSealedObstacle(collider)
             || Utility.IsTreeLikeObstacle(collider)
             || Utility.IsShipObstacle(collider)
             || IsLargeOutdoorSolid(collider, feetY, terrainY))
         {
            return false;
         }

         float top = collider.bounds.max.y;
         float aboveTerrain = top - terrainY;
         float aboveFeet = top - feetY;
         return aboveTerrain < 1.15f && aboveFeet < 1f;
      }

      /// <summary>
      /// Pushes the body out of obstacles it overlaps after moving, removing velocity into each
      /// one. The push for a single tick is limited.
      /// </summary>
      private static void DepenetrateBlockingSolids(Player player, Rigidbody body,
         ref Vector3 velocity, bool waterSkimming = false)
      {
         if (player == null || body == null || !TryGetPlayerCapsule(player, out Vector3 point1, out Vector3 point2, out float radius))
            return;

      float overlapRadius = Mathf.Max(0.08f, radius * 0.85f);
      int layerMask = Utility.GetObstacleLayerMask();
         Collider[] overlaps = Physics.OverlapCapsule(
            point1, point2, overlapRadius, layerMask, QueryTriggerInteraction.Ignore);
         if (overlaps == null || overlaps.Length == 0)
            return;

         CapsuleCollider playerCol = player.m_collider;
         float feetY = Utility.GetFeetPosition(player).y;
         bool interior = Utility.IsInInterior(player);
         float terrainY = feetY;
         // Terrain height is only sampled for the outdoor soft-object checks. Otherwise feet
         // height stands in.
         if (!waterSkimming && !interior)
            Utility.TryGetTerrainHeightPublic(player.transform.position, out terrainY);

         Vector3 totalDepenetration = Vector3.zero;

         foreach (Collider obstacle in overlaps)
         {
            if (obstacle == null || obstacle == playerCol)
               continue;

            if (Utility.IsTerrainCollider(obstacle))
               continue;

            if (!waterSkimming && !interior && IsOutdoorSoftSolid(obstacle, interior, feetY, terrainY))
               continue;

            if (!waterSkimming && !interior && IsOutdoorGroundRubble(obstacle, feetY, terrainY))
               continue;

            if (!Physics.ComputePenetration(
                  playerCol,
                  body.position,
                  player.transform.rotation,
                  obstacle,
                  obstacle.transform.position,
                  obstacle.transform.rotation,
                  out Vector3 direction,
                  out float distance)
               || distance < 0.001f
               || direction.sqrMagnitude < 0.0001f)
            {
               continue;
            }

            bool builtSledSurface = Utility.IsBuiltSledSurface(obstacle);
            // Upward pushes from low non-built objects, with tops within 55 cm of the feet, are
            // skipped.
            if (!builtSledSurface && direction.y > 0.55f
                && obstacle.bounds.max.y <= feetY + 0.55f)
            {
               // Low non-built lips pushing upward are not worth a correction.
               continue;
            }

            bool mostlyHorizontal = direction.y < 0.45f;
            bool builtStructure = Utility.IsBuiltStructureObstacle(obstacle) || builtSledSurface;
            bool wallLike = Utility.IsWallLikeObstacle(obstacle);
            bool beeswaxSealed = Utility.IsBeeswaxSealedObstacle(obstacle);
            bool treeLike = Utility.IsTreeLikeObstacle(obstacle);

            // Mostly upward pushes (y 0.45 or more) are only taken from known solid kinds or
            // interiors.
            if (!mostlyHorizontal && !builtStructure && !wallLike
                && !beeswaxSealed && !treeLike && !interior)
            {
               continue;
            }

            // Pushes 2 cm beyond the measured depth. Near-horizontal pushes keep 15% of their
            // vertical part. Upward pushes from built sled surfaces keep 20% of their horizontal
            // part and at most 1.25 m up.
            Vector3 correction = direction * (distance + 0.02f);
            if (direction.y < 0.35f)
               correction.y *= 0.15f;
            else if (builtSledSurface && direction.y > 0.55f)
            {
               correction.x *= 0.2f;
               correction.z *= 0.2f;
               correction.y = Mathf.Min(correction.y, 1.25f);
            }

            totalDepenetration += correction;
            float intoObstacle = Vector3.Dot(velocity, -direction);
            if (intoObstacle > 0f)
               velocity += direction * intoObstacle;
         }

         if (totalDepenetration.sqrMagnitude < 0.000001f)
            return;

      // The total push per tick is capped at 45 cm.
      if (totalDepenetration.magnitude > 0.45f)
         totalDepenetration = totalDepenetration.normalized * 0.45f;

         Vector3 pos = body.position + totalDepenetration;
         body.position = pos;
         player.transform.position = pos;
      }

      /// <summary>
      /// While skimming, a hit blocks only when it is steep (normal y below 0.35) and no more than
      /// 35 cm under the water surface. Deeper terrain under the water never blocks.
      /// </summary>
      private static bool IsWaterSkimBlockingSolid(in RaycastHit hit, float waterSurfaceY, float feetY)
      {
         if (hit.collider == null)
            return false;
         if (Utility.IsTerrainCollider(hit.collider) && hit.distance <= 0.0001f)
            return false;
         if (hit.point.y < waterSurfaceY - 0.15f
             && hit.point.y < feetY - 0.35f)
            return false;
         if (hit.normal.y >= 0.35f)
            return false;
         return hit.point.y >= waterSurfaceY - 0.35f;
      }

      /// <summary>
      /// Floor-like hits from 2.5 m below to 35 cm above the feet pass. Any hit with normal y below
      /// 0.45 blocks.
      /// </summary>
      private static bool IsInteriorBlockingSolid(in RaycastHit hit, float feetY)
      {
         if (hit.collider == null)
            return false;

         // Floor-like hits around feet height do not block.
         if (hit.normal.y >= 0.45f
             && hit.point.y <= feetY + 0.35f
             && hit.point.y >= feetY - 2.5f)
            return false;

         return hit.normal.y < 0.15f
            || hit.point.y > feetY + 0.55f
            || hit.normal.y < 0.45f;
      }

      /// <summary>
      /// oppose measures how head-on the travel meets the surface: 1 is head-on, and 0.12 is about
      /// 83° off. Each kind of collider has its own slope and angle thresholds.
      /// </summary>
      private static bool IsHardBlockingWall(in RaycastHit hit,
         Vector3 travelDir, float feetY, float terrainY)
      {
         if (hit.collider == null)
            return false;

         if (Utility.IsTerrainCollider(hit.collider) && hit.distance <= 0.0001f)
            return false;

         float oppose = travelDir.sqrMagnitude > 0.0001f
            ? -Vector3.Dot(travelDir.normalized, hit.normal)
            : 1f;

         bool wallLike = Utility.IsWallLikeObstacle(hit.collider);
         bool beeswaxSealed = Utility.IsBeeswaxSealedObstacle(hit.collider);
         if (wallLike)
         {
            if (hit.normal.y >= 0.55f)
               return false;
            return oppose >= 0.12f;
         }

         if (beeswaxSealed)
         {
            if (hit.normal.y >= 0.45f)
               return false;
            return oppose >= 0.18f;
         }

         bool builtStructure = Utility.IsBuiltStructureObstacle(hit.collider);
         if (builtStructure)
         {
            if (hit.normal.y >= 0.45f)
               return false;
            return oppose >= 0.22f;
         }

         if (Utility.IsShipObstacle(hit.collider))
         {
            if (hit.normal.y >= 0.45f)
               return false;
            return oppose >= 0.22f;
         }

         bool treeLike = Utility.IsTreeLikeObstacle(hit.collider);
         if (treeLike)
         {
            // Trees only block on steep hits that oppose travel.
            if (hit.normal.y >= 0.55f)
               return false;
            return oppose >= 0.28f && hit.normal.y < 0.55f;
         }

         if (IsLargeOutdoorSolid(hit.collider, feetY, terrainY))
         {
            // Large solids block laterally, but their tops stay walkable.
            if (hit.normal.y >= 0.5f)
               return false;
            return oppose >= 0.28f;
         }

         if (hit.normal.y >= 0.35f)
            return false;

         if (oppose < 0.5f)
            return false;

         // Unclassified colliders block only when tall at the contact (0.9 m over feet and 1.05 m
         // over terrain) or tall overall (1.15 m over both), steep, and hit nearly head-on.
         float boundsTopY = hit.collider.bounds.max.y;
         float top = Mathf.Max(hit.point.y, boundsTopY);
         float aboveFeet = top - feetY;
         float aboveTerrain = top - terrainY;
         float pointRise = hit.point.y - feetY;
         float pointTerrainRise = hit.point.y - terrainY;

         // Only tall contacts or tall silhouettes stop lateral travel.
         bool tallAtImpact = pointRise >= 0.9f && pointTerrainRise >= 1.05f;
         bool distinctSilhouette = aboveFeet >= 1.15f && aboveTerrain >= 1.15f;
         return (tallAtImpact || distinctSilhouette) && hit.normal.y < 0.28f && oppose >= 0.45f;
      }

 	/// <summary>
 	/// Returns true when the rider has moved onto land and the skim was cleared. Callers use that
 	/// to stop water handling.
 	/// </summary>
 	private static bool ConstrainWaterSkimAgainstLand(Player player, Rigidbody body,
 		ref Vector3 velocity, float dt)
	{
		if (player == null || body == null)
			return false;

		// Real dry land first: leave the skim when the terrain rises clearly above the water.
		if (SledGroundSolver.RescueTerrainPenetration(player, ref velocity))
		{
			// Terrain that penetration rescue met counts as dry land when it is 12 cm or more
			// above the water.
			if (WaterSledHelper.TryGetDecisionWaterSurface(player, out float sweptWater)
				&& Utility.TryGetTerrainHeightPublic(player.transform.position, out float shoreTerrain)
				&& shoreTerrain >= sweptWater + 0.12f)
			{
				WaterSledHelper.ClearSkimForLandTransition();
				return true;
			}
		}

		if (!WaterSledHelper.TryGetDecisionWaterSurface(player, out float waterSurfaceY))
			return false;

		if (!Utility.TryProbeSolidLandNearFeet(player, waterSurfaceY, out GroundSample land))
			return false;

		float clearance = Mathf.Clamp(ConfigManager.SledGroundClearance.Value, 0f, 0.6f);
		float feetAboveLand = Utility.GetFeetHeightAboveGround(player, land);
		Vector3 liftNormal = land.Normal.y >= 0.45f ? land.Normal : Vector3.up;

		// Feet more than 1 cm under land clearance are lifted up to 3.5 m. The rider keeps at
		// least 92% of its speed along the land surface.
		if (feetAboveLand < clearance - 0.01f)
		{
			// Feet below the land surface: lift onto it immediately.
			float lift = Mathf.Min(3.5f, clearance - feetAboveLand);
			Vector3 p = body.position + liftNormal * lift;
			body.position = p;
			player.transform.position = p;

			float speedBefore = velocity.magnitude;
			float into = Vector3.Dot(velocity, -liftNormal);
			if (into > 0f)
				velocity += liftNormal * into;
			Vector3 tangent = Vector3.ProjectOnPlane(velocity, liftNormal);
			if (tangent.sqrMagnitude > 0.0001f && speedBefore > 0.25f)
				velocity = tangent.normalized * Mathf.Max(tangent.magnitude, speedBefore * 0.92f);

			WaterSledHelper.ClearSkimForLandTransition();
			return true;
		}

		// Land at least 8 cm above the water with feet within 22 cm: the feet ease down. The drop
		// is at least 14·dt per tick but never past clearance.
		if (feetAboveLand < 0.22f && land.Point.y >= waterSurfaceY + 0.08f)
		{
			// Land just above the waterline: ease the feet down onto it.
			float easing = 1f - Mathf.Exp(-16f * Mathf.Max(dt, 0.001f));
			float drop = Mathf.Min(feetAboveLand - clearance, Mathf.Max((feetAboveLand - clearance) * easing, 14f * dt));
			if (drop > 0.001f)
			{
				Vector3 p = body.position - liftNormal * drop;
				body.position = p;
				player.transform.position = p;
				WaterSledHelper.ClearSkimForLandTransition();
				return true;
			}
		}

		return false;
	}

   /// <summary>
   /// Debug line for a stalled step, with the ground name, the last sweep record and nearby
   /// non-terrain overlaps.
   /// </summary>
   private static void LogSlowHitch(Player player, Rigidbody body, float speed,
      float claimedHoriz, float movedHoriz, in GroundSample ground)
   {
      string groundName = ground.Collider != null
         ? ground.Collider.name
         : ground.IsWaterSurface ? "water" : "none";
      string overlaps = GatherOverlappingNonTerrainNames(player);
      Plugin.Log.LogInfo(
         $"Shield Sledding: slow hitch speed={speed:F1} "
         + $"claimed={claimedHoriz * 100f:F0}cm "
         + $"moved={movedHoriz * 100f:F0}cm ground='{groundName}' "
         + $"sweep=[{LastSweepSummary}] overlaps=[{overlaps}]");
   }

   /// <summary>
   /// Summary of one sweep decision, kept only for logs. HasSweep without HasHit means the cast was
   /// made and found no recorded hit.
   /// </summary>
   internal struct SweepRecord
   {
      public bool HasSweep;
      public bool HasHit;
      public Collider Collider;
      public bool InitialOverlap;
      public bool Block;
      public float NormalY;
      public int SoftPasses;

      public override string ToString()
      {
         if (!HasSweep)
            return "none";
         if (!HasHit)
            return "clear";
         string name = Collider != null ? Collider.name : "null";
         return $"hit='{name}' overlap={InitialOverlap} block={Block} "
            + $"nY={NormalY:F2} soft={SoftPasses}";
      }
   }

   /// <summary>
   /// Static, so every controller instance shares the latest sweep record.
   /// </summary>
   private static SweepRecord _lastSweep;

   internal static SweepRecord LastSweep => _lastSweep;
   internal static string LastSweepSummary => _lastSweep.ToString();

   /// <summary>
   /// Names up to 6 non-terrain colliders overlapping the slightly thinned capsule, for logging.
   /// </summary>
   internal static string GatherOverlappingNonTerrainNames(Player player)
   {
      if (!TryGetPlayerCapsule(player, out Vector3 point1, out Vector3 point2,
         out float radius))
      {
         return "none";
      }

      float overlapRadius = Mathf.Max(0.08f, radius * 0.85f);
      int layerMask = Utility.GetObstacleLayerMask();
      Collider[] overlaps = Physics.OverlapCapsule(
         point1, point2, overlapRadius, layerMask,
         QueryTriggerInteraction.Ignore);
      if (overlaps == null || overlaps.Length == 0)
         return "none";

      CapsuleCollider playerCol = player.m_collider;
      List<string> names =
         new List<string>(overlaps.Length);
      foreach (Collider col in overlaps)
      {
         if (col == null || col == playerCol || Utility.IsTerrainCollider(col))
            continue;
         names.Add(col.name);
         if (names.Count >= 6)
            break;
      }
      return names.Count > 0
         ? string.Join(", ", names)
         : "none";
   }

   /// <summary>
   /// Debug line for vertical feet jumps near shore, in centimetres, with an explicit plus sign on
   /// rises.
   /// </summary>
   private static void LogShoreYJitter(Player player, float signedFeetDelta,
      float preGap, float rideNy, float speed, in GroundSample ground)
   {
      string groundName = ground.Collider != null
         ? ground.Collider.name
         : ground.IsWaterSurface ? "water" : "none";
      string terrainY = Utility.TryGetTerrainHeightPublic(player.transform.position, out float ty)
         ? ty.ToString("F2")
         : "none";
      float feetY = Utility.GetFeetPosition(player).y;
      string softSolids = GatherOutdoorSoftSolidNames(player);
      string sign = signedFeetDelta >= 0f ? "+" : "";
      Plugin.Log.LogInfo(
         $"Shield Sledding: shore Y jitter Δfeet={sign}{signedFeetDelta * 100f:F0}cm "
         + $"preGap={preGap * 100f:F0}cm rideNy={rideNy:F2} speed={speed:F1} "
         + $"feetY={feetY:F2} terrainY={terrainY} ground='{groundName}' "
         + $"sweep=[{LastSweepSummary}] soft=[{softSolids}]");
   }

   /// <summary>
   /// Reports whether any overlapping collider counts as an outdoor soft solid. The interior flag
   /// is passed as false because the caller already excludes interiors.
   /// </summary>
   private static bool HasOutdoorSoftSolidOverlap(Player player)
   {
      if (!TryGetPlayerCapsule(player, out Vector3 point1, out Vector3 point2,
         out float radius))
      {
         return false;
      }

      float overlapRadius = Mathf.Max(0.08f, radius * 0.85f);
      int layerMask = Utility.GetObstacleLayerMask();
      Collider[] overlaps = Physics.OverlapCapsule(
         point1, point2, overlapRadius, layerMask,
         QueryTriggerInteraction.Ignore);
      if (overlaps == null || overlaps.Length == 0)
         return false;

      CapsuleCollider playerCol = player.m_collider;
      float feetY = Utility.GetFeetPosition(player).y;
      float terrainY = feetY;
      Utility.TryGetTerrainHeightPublic(player.transform.position, out terrainY);
      foreach (Collider col in overlaps)
      {
         if (col == null || col == playerCol)
            continue;
         if (IsOutdoorSoftSolid(col, false, feetY, terrainY))
            return true;
      }
      return false;
   }

   /// <summary>
   /// Lists up to 6 overlapping soft outdoor colliders, for the shore jitter log.
   /// </summary>
   private static string GatherOutdoorSoftSolidNames(Player player)
   {
      if (!TryGetPlayerCapsule(player, out Vector3 point1, out Vector3 point2,
         out float radius))
      {
         return "none";
      }

      float overlapRadius = Mathf.Max(0.08f, radius * 0.85f);
      int layerMask = Utility.GetObstacleLayerMask();
      Collider[] overlaps = Physics.OverlapCapsule(
         point1, point2, overlapRadius, layerMask,
         QueryTriggerInteraction.Ignore);
      if (overlaps == null || overlaps.Length == 0)
         return "none";

      CapsuleCollider playerCol = player.m_collider;
      float feetY = Utility.GetFeetPosition(player).y;
      float terrainY = feetY;
      Utility.TryGetTerrainHeightPublic(player.transform.position, out terrainY);

      List<string> names =
         new List<string>(4);
      foreach (Collider col in overlaps)
      {
         if (col == null || col == playerCol)
            continue;
         if (IsOutdoorSoftSolid(col, false, feetY, terrainY))
         {
            names.Add(col.name);
            if (names.Count >= 6)
               break;
         }
      }
      return names.Count > 0
         ? string.Join(", ", names)
         : "none";
   }

      /// <summary>
      /// Converts the capsule to world endpoints of its inner segment. Direction 0, 1 and 2 map to
      /// the X, Y and Z axes. Example: height 1.8, radius 0.3 and unit scale give endpoints 0.6 m
      /// either side of the centre.
      /// </summary>
      private static bool TryGetPlayerCapsule(Player player,
         out Vector3 point1, out Vector3 point2, out float radius)
      {
         point1 = Vector3.zero;
         point2 = Vector3.zero;
         radius = 0f;

         CapsuleCollider capsule = player?.m_collider;
         if (capsule == null)
            return false;

         Transform t = capsule.transform;
         Vector3 center = t.TransformPoint(capsule.center);
         Vector3 axis = capsule.direction == 0
            ? t.right
            : capsule.direction == 2 ? t.forward : t.up;
         float scale = Mathf.Abs(capsule.direction == 1 ? t.lossyScale.y : t.lossyScale.x);
         float radialScale = Mathf.Max(t.lossyScale.x, t.lossyScale.z);
         radius = capsule.radius * radialScale;
         float halfSpan = Mathf.Max(0f, (capsule.height * scale * 0.5f) - radius);

         point1 = center + axis * halfSpan;
         point2 = center - axis * halfSpan;
         return true;
      }

      /// <summary>
      /// Slope pull strength in m/s², scaled by config. Example: gravity 9.81, multiplier 1 and
      /// BaseAcceleration 4 give 4; Simulate multiplies this by ny, so a 30° slope pulls at 2.
      /// </summary>
      private static float GetSlopePullStrength()
      {
         float gravity = Mathf.Abs(Physics.gravity.y);
         if (gravity < 0.01f)
            gravity = ReferenceGravity;
         return gravity
            * ConfigManager.GravityMultiplier.Value
            * (ConfigManager.BaseAcceleration.Value / ReferenceGravity);
      }

      /// <summary>
      /// Removes only the velocity component pointing into the ground and leaves motion along or
      /// away from it unchanged.
      /// </summary>
      private static void RemoveIntoGroundVelocity(Player player, GroundSample ground,
         ref Vector3 velocity, float dt)
      {
         float intoGround = Vector3.Dot(velocity, -ground.Normal);
         if (intoGround > 0f)
            velocity += ground.Normal * intoGround;
      }
   }
}
