/*
 * Runs the local player's shield-sled lifecycle as a three-state machine (Idle, Armed, Sledding)
 * and drives the physics, durability, collision, effects, audio, stats and multiplayer
 * sub-controllers it owns. Update is the per-frame path: it reads keys, buffers an activation
 * press made in the air or inside a jump window into an arm request, handles exits, tracks ground
 * edges and armed momentum, and publishes local state to other players. A later call to
 * TryActivateOnLanding turns an arm into a ride on a steep enough landing, seeding the ride's
 * speed from the largest momentum recorded while armed. ApplySledPhysics is the fixed-step path:
 * it runs queued jumps, stamina drain, the simulation, stuck detection and landing handling, and
 * an exception there ends the ride. EndSledding clears the shared timers and carry fields so the
 * next arm starts from zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Every construction overwrites the static Instance, so the most recently built controller is the
/// one reached through it. The sub-controllers below are created per instance and live as long as
/// it does.
/// </summary>
internal sealed class ShieldSledController
{
    /// <summary>
    /// Time.time deadline for the jump-activation window. NotifyJumpIntentFromInput, NotifyJump and
    /// NotifyLeftGround push it forward. Landing, disarming or ending a ride sets it to 0, which
    /// makes WithinJumpWindow false.
    /// </summary>
    private float _jumpIntentUntil;
    private float _armedUntil;
    private float _lastArmPressTime;
    /// <summary>
    /// Deadline, 0.35 s after an accepted activation press, during which TryArm may still act on
    /// that press. A value of 0 means nothing is buffered.
    /// </summary>
    private float _activationBufferedUntil;
    private float _lastActivationFailLogTime;
    /// <summary>
    /// Until this time the activation key can't end a ride. It is set 0.08 s ahead when a ride
    /// starts, and the dismount key is not affected by it.
    /// </summary>
    private float _exitInputBlockedUntil;
    /// <summary>
    /// Cooldown deadline checked by TryArm and TryActivateSled. EndSledding sets it 0.6 s ahead
    /// after an ActivationReversal or CombatHit ending.
    /// </summary>
    private float _activationBlockedUntil;
    private bool _exitRequested;
    /// <summary>
    /// True once the activation stamina cost has been handled for the current ride. EndSledding and
    /// ResetLocalState clear it.
    /// </summary>
    private bool _activationStaminaPaid;
    /// <summary>
    /// False until the first Update that sees a local player. It is cleared again when the player
    /// goes away, so orphan cleanup and warmup run again for the next session.
    /// </summary>
    private bool _sessionCleaned;
    /// <summary>
    /// Warmup stage. 0 means done or not started, 1 to 5 are fixed one-frame steps, and any higher
    /// value runs one JIT batch per frame until the list is used up.
    /// </summary>
    private int _warmupStep;
    /// <summary>
    /// Grounded flag from the previous check. It starts true so that the first airborne frame
    /// registers as a takeoff edge.
    /// </summary>
    private bool _wasOnGround = true;
    private Vector3 _progressAnchorPos;
    /// <summary>
    /// Time the current progress window began. A value of -1 means no window is open, and the next
    /// committed tick anchors one.
    /// </summary>
    private float _progressAnchorSince = -1f;
    /// <summary>
    /// Distance the ride claims to have covered in the current window, integrated from
    /// CurrentSpeed.
    /// </summary>
    private float _progressClaimed;
    /// <summary>
    /// Number of consecutive one-second windows judged pinned. Any unpinned window resets it.
    /// </summary>
    private int _pinWindows;
    /// <summary>
    /// Set by RequestSledJump and consumed at the start of the next physics tick.
    /// </summary>
    private bool _pendingSledJump;
    private GroundSample _lastGround;
    private bool _lastHasGround;
    /// <summary>
    /// These are static, so the method list and batch position outlive sessions and instances. Once
    /// every method is prepared, later warmups end at their first JIT step.
    /// </summary>
    private static System.Reflection.MethodBase[] _jitMethods;
    private static int _jitIndex;
    /// <summary>
    /// Largest ground-plane velocity seen while armed. It is replaced only by a longer vector until
    /// TryArm, BeginSledding, EndSledding or ResetLocalState zero it.
    /// </summary>
    private Vector3 _armedMomentumSnapshot;
    /// <summary>
    /// Peak horizontal speeds seen while armed, overall and while airborne. Together with
    /// _jumpCarryHorizontal they set the carry used to seed the ride.
    /// </summary>
    private float _armedPeakHorizontal;
    private float _armedAirPeakHorizontal;
    /// <summary>
    /// Horizontal speed sampled at a takeoff near a jump intent. The larger value is kept.
    /// </summary>
    private float _jumpCarryHorizontal;
    /// <summary>
    /// True once the armed player counts as having left the ground. TryActivateOnLanding requires
    /// it.
    /// </summary>
    private bool _armedLeftGround;
    private bool _jumpSequenceActive;
    private bool _activationRequested;
    /// <summary>
    /// Deadline, set on takeoff and extended on touchdown, within which a landing may still start
    /// the ride.
    /// </summary>
    private float _armedLandGraceUntil;

    private readonly PhysicsController _physics = new();
    private readonly DurabilityController _durability = new();
    private readonly CollisionController _collision = new();
    private readonly EffectController _effects = new();
    private readonly AudioController _audio = new();
    private readonly MultiplayerSync _sync = new();
    private readonly StatsTracker _stats = new();

    internal static ShieldSledController Instance { get; private set; }

    internal SledState State { get; private set; }
    internal bool IsSledding => State == SledState.Sledding;
    internal bool IsArmed => State == SledState.Armed;
    internal bool IsShieldSledActive => IsSledding || IsArmed;
    internal float CurrentSpeed { get; private set; }
    internal Vector3 SimulatedVelocity => _physics.SimulatedVelocity;
    internal ItemDrop.ItemData LockedShield { get; private set; }
    internal bool IsInStartupGrace => _physics.IsInStartupGrace;
    internal float StartupBlend => _physics.StartupBlend;
    internal Vector3 MoveInput { get; private set; }
    internal float SteerAxis { get; private set; }
    internal bool BrakeInput { get; private set; }
    internal bool LeanForwardInput { get; private set; }
    internal GroundSample LastGround => _lastGround;
    internal bool LastHasGround => _lastHasGround;

    internal bool IsAirborneForSledJump(Player player) =>
        _physics.IsAirborneForPhysics(player);

    internal void SetSimulatedVelocity(Player player, Vector3 velocity) =>
        _physics.SetSimulatedVelocity(player, velocity);

    internal ShieldSledController()
    {
        Instance = this;
    }

    /// <summary>
    /// Refreshes the activation window on a jump, but only inside a jump sequence already opened by
    /// input. Other jumps leave the window alone.
    /// </summary>
    internal void NotifyJump()
    {
        if (_jumpSequenceActive)
        {
            _jumpIntentUntil = Time.time + ConfigManager.ActivationWindow.Value;
        }
    }

    /// <summary>
    /// A jump key press opens a sequence and drops any earlier activation request. It extends the
    /// window without ever shortening it, because Max keeps a later existing deadline.
    /// </summary>
    internal void NotifyJumpIntentFromInput()
    {
        _jumpSequenceActive = true;
        _activationRequested = false;
        _jumpIntentUntil = Mathf.Max(_jumpIntentUntil, Time.time + ConfigManager.ActivationWindow.Value);
    }

    internal void NotifyLeftGround()
    {
        Player player = Player.m_localPlayer;
        // A takeoff counts as jump carry if it comes up to 0.25 s after the intent window closed.
        // The larger of the stored and sampled speeds is kept, e.g. stored 6 and sampled 8.5
        // leaves 8.5.
        if (player is not null && Time.time <= _jumpIntentUntil + 0.25f)
        {
            float carry = SampleBestHorizontalSpeed(player);
            if (carry > _jumpCarryHorizontal)
            {
                _jumpCarryHorizontal = carry;
            }
        }

        // An armed player leaving the ground qualifies for landing activation and gets 0.35 s of
        // landing grace.
        if (IsArmed)
        {
            _armedLeftGround = true;
            _armedLandGraceUntil = Time.time + 0.35f;
        }

        // A takeoff within 0.15 s of the window's end restarts the full window from now, so a late
        // takeoff still leaves time for an activation press in the air.
        if (_jumpSequenceActive && Time.time <= _jumpIntentUntil + 0.15f)
        {
            _jumpIntentUntil = Time.time + ConfigManager.ActivationWindow.Value;
        }
    }

    internal void Update()
    {
        Player player = Player.m_localPlayer;
        // With no local player, state is reset and session cleanup is re-armed, so the next spawn
        // repeats orphan cleanup and starts warmup again at step 1.
        if (player is null)
        {
            _sessionCleaned = false;
            _warmupStep = 0;
            ResetLocalState();
            return;
        }

        // Runs once per player session, before warmup starts at step 1.
        if (!_sessionCleaned)
        {
            ShieldSledVisual.DestroyTrackedOrphans();
            _effects.CleanupOrphans();
            _sessionCleaned = true;
            _warmupStep = 1;
        }

        if (_warmupStep > 0)
        {
            RunSessionWarmup(player);
        }

        // Death ends an arm or a ride. A dead player skips the rest of the frame, including
        // effects and sync.
        if (player.IsDead())
        {
            if (IsSledding || IsArmed)
            {
                EndSledding(player, SledEndReason.Death);
            }

            return;
        }

        // With the feature off, no input, state or sync is processed this frame, and an existing
        // arm or ride is left as it is.
        if (!ConfigManager.EnableShieldSledding.Value)
        {
            return;
        }

        // While sledding, a jump press is queued for the physics tick. Otherwise it opens the
        // jump-activation sequence.
        if (!Utility.IsUiBlockingInput() && Utility.WasJumpPressed())
        {
            if (IsSledding)
            {
                RequestSledJump();
            }
            else
            {
                NotifyJumpIntentFromInput();
            }
        }

        // Order matters here. HandleActivationInput buffers a press while idle, and TryArm runs
        // inside UpdateArmedState after HandleExitInput. Because of that, a press that arms the
        // sled this frame was already checked while the state was still Idle, and is not read as a
        // disarm.
        ReadInput(player);
        HandleActivationInput(player);
        HandleExitInput(player);
        UpdateArmedState(player);
        ValidateHandShield(player);

        // Visuals update for both Armed and Sledding. Leaving either state hides the sled through
        // CancelArm, EndSledding or the expiry paths.
        if (IsArmed || IsSledding)
        {
            ShieldSledVisual.Update(player, active: true, sledding: IsSledding);
        }

        if (IsSledding)
        {
            _stats.Update(player, CurrentSpeed);
            _effects.Update(player, CurrentSpeed, SteerAxis);
            _audio.Update(player, CurrentSpeed);
            _sync.WriteLocalState(player, active: true, speed: CurrentSpeed);
        }
        else
        {
            _effects.Update(player, 0f, 0f);
            _audio.Update(player, 0f);
            if (IsArmed)
            {
                _sync.WriteLocalState(player, active: true, speed: 0f);
            }
            else
            {
                _sync.WriteLocalState(player, active: false, speed: 0f);
            }
        }

        _sync.UpdateRemotePlayers();
    }

    /// <summary>
    /// Fixed-step entry for the ride. Any exception ends the ride as Manual. If ending also throws,
    /// the state is forced to Idle so later calls return at the IsSledding check.
    /// </summary>
    internal void ApplySledPhysics(Player player, float dt)
    {
        if (player is null || !IsSledding)
        {
            return;
        }

        try
        {
            ApplySledPhysicsInternal(player, dt);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Shield Sledding: physics tick failed — ending sled. {ex}");
            try
            {
                EndSledding(player, SledEndReason.Manual);
            }
            catch (Exception ex2)
            {
                Plugin.Log.LogError($"Shield Sledding: failed to end sled after physics error. {ex2}");
                State = SledState.Idle;
            }
        }
    }

    private void ApplySledPhysicsInternal(Player player, float dt)
    {
        // The step is clamped to between 1 and 50 ms. For example, a 0.2 s hitch simulates as 0.05
        // s and a zero step as 0.001 s.
        dt = Mathf.Clamp(dt, 0.001f, 0.05f);

        // The shield locked at ride start wins. The hand item is only a fallback when no lock
        // exists.
        ItemDrop.ItemData shield = LockedShield ?? Utility.GetHandShield(player);
        if (shield is null || shield.m_durability <= 0f)
        {
            EndSledding(player, SledEndReason.ShieldBroken);
            return;
        }

        // Jumps requested from Update or the control override are carried out here, before this
        // tick's stamina drain and simulation.
        if (_pendingSledJump)
        {
            _pendingSledJump = false;
            PerformSledJumpNow(player);
        }

        // Stuck detection reads CurrentSpeed from the previous tick, because this tick's
        // simulation hasn't run yet.
        WatchCommittedProgress(player, dt);

        // Running out of stamina ends the ride before any simulation this tick.
        if (!SledStamina.TryDrain(player, shield, dt))
        {
            EndSledding(player, SledEndReason.Exhausted);
            return;
        }

        PhysicsResult result = _physics.Simulate(player, shield, MoveInput, BrakeInput, LeanForwardInput, dt);
        CurrentSpeed = result.HorizontalSpeed;
        _lastGround = result.Ground;
        // A usable ground normal counts as ground for LastHasGround even when the result isn't
        // flagged as grounded.
        _lastHasGround = result.OnGround || result.Ground.Normal.sqrMagnitude > 0.01f;

        CheckEnvironmentalExits(player);

        // CheckEnvironmentalExits may have ended the ride. In that case, stop before touching the
        // player's ground fields, wear or sync.
        if (!IsSledding)
        {
            return;
        }

        // Solid ground is copied into the character's own ground fields and contact flag, and
        // facing and snow trail are updated. Water surfaces skip all of this.
        if (result.OnGround && !result.Ground.IsWaterSurface)
        {
            player.m_lastGroundPoint = result.Ground.Point;
            player.m_lastGroundNormal = result.Ground.Normal;
            player.m_lastGroundCollider = result.Ground.Collider;
            player.m_groundContact = true;
            SledGroundSolver.UpdateSledFacing(player, result.Ground, dt);
            SnowTrailHelper.Tick(player);
        }

        // Wear, collision checks and sync run every tick, grounded or not.
        _durability.Tick(player, shield, result);
        _collision.Tick(player, shield, result);
        _sync.WriteLocalState(player, active: true, speed: CurrentSpeed);

        // Landings are detected by comparing against the previous tick's grounded flag.
        // While sledding only this tick writes _wasOnGround (UpdateArmedState leaves it alone).
        bool onGroundNow = player.IsOnGround();
        // A landing's impact goes either to shield durability or to the player, depending on
        // config. The collision, effect, audio and stats listeners hear every landing either way.
        if (!_wasOnGround && onGroundNow)
        {
            if (ConfigManager.AbsorbDamageToShield.Value)
            {
                _durability.OnLanding(player, shield, result.LandingImpact);
            }
            else
            {
                DamageAbsorption.ApplyLandingDamage(player, result.LandingImpact);
            }

            _collision.OnLanding(player, result.LandingImpact);
            _effects.OnLanding(player, result.LandingImpact);
            _audio.OnLanding(player, result.LandingImpact);
            _stats.OnLanding(player, result.LandingImpact);
        }

        _wasOnGround = onGroundNow;
        // Ground clip correction is skipped over water. The interpolated pose is committed last,
        // after every position change of the tick.
        if (!result.Ground.IsWaterSurface)
        {
            SledGroundSolver.FixGroundClip(player);
        }
        _physics.CommitInterpolatedPose(player);
    }

    internal void ApplyRenderPose(Player player)
    {
        _physics.ApplyRenderPose(player);
    }

    /// <summary>
    /// Returns true when the sled state owns the player's controls this frame. While sledding,
    /// block, run and movement are cleared, and a jump becomes a queued sled jump instead of a
    /// character jump.
    /// </summary>
    internal bool TryOverrideControls(
        Player player,
        ref Vector3 moveDir,
        ref bool block,
        ref bool jump,
        ref bool run)
    {
        if (IsSledding)
        {
            block = false;
            if (jump)
            {
                RequestSledJump();
                jump = false;
            }

            moveDir = Vector3.zero;
            run = false;
            return true;
        }

        // An armed player in the air is steered along the fastest of three velocity readings,
        // compared by horizontal speed. The 0.35 squared threshold is about 0.59 m/s; below it
        // moveDir is left as given and run is not forced.
        if (IsArmed && Utility.IsAirborne(player))
        {
            block = false;
            jump = false;

            Vector3 momentum = player.GetVelocity();
            Rigidbody body = Utility.GetBody(player);
            if (body is not null && !body.isKinematic &&
                Utility.HorizontalSpeed(body.linearVelocity) > Utility.HorizontalSpeed(momentum))
            {
                momentum = body.linearVelocity;
            }

            if (Utility.HorizontalSpeed(player.m_currentVel) > Utility.HorizontalSpeed(momentum))
            {
                momentum = player.m_currentVel;
            }

            Vector3 flat = Utility.Flatten(momentum);
            if (flat.sqrMagnitude > 0.35f)
            {
                moveDir = flat.normalized;
                run = true;
            }

            return true;
        }

        // Idle players and grounded armed players keep their normal controls.
        return false;
    }

    /// <summary>
    /// Spreads startup costs over frames. Each call runs one case and advances the step, so steps 1
    /// to 5 take five frames, and the JIT batches that follow take one frame each.
    /// </summary>
    private void RunSessionWarmup(Player player)
    {
        switch (_warmupStep)
        {
            case 1:
                // First warmup tick: clear leftover sleds from the scene.
                ShieldSledVisual.DestroySceneOrphans();
                break;
            case 2:
                AudioController.Prewarm();
                _audio.Begin(player);
                _audio.WarmPlaybackStart();
                break;
            case 3:
                _audio.WarmPlaybackStop();
                EffectController.Prewarm();
                _effects.Begin(player);
                _effects.WarmSimulate();
                break;
            case 4:
                Utility.PrewarmPhysicsQueries(player);
                _physics.PrewarmBodyTune(player);
                PrewarmWorldQueries(player);
                break;
            case 5:
                _physics.PrewarmKinematicSwitch(player);
                break;
            default:
                // The JIT step stays in the default case until PrepareJitBatch reports nothing
                // left. Then warmup switches off without advancing.
                if (!PrepareJitBatch())
                {
                    _warmupStep = 0;
                    return;
                }
                break;
        }

        if (_warmupStep > 0)
        {
            _warmupStep++;
        }
    }

    /// <summary>
    /// Prime the terrain, solid-ground and water-surface queries the ride uses
    /// later, so their first real call mid-slide is cheap.
    /// </summary>
    private static void PrewarmWorldQueries(Player player)
    {
        if (player is null)
        {
            return;
        }

        Vector3 feet = player.transform.position;
        Utility.TryGetTerrainHeightPublic(feet, out _);
        Utility.TryGetSolidHeightPublic(feet, out _, out _);

        // Results unused — only the side effects.
        WaterSledHelper.TryGetWaterSurface(player, out _);
    }

    /// <summary>
    /// Prepares up to 50 methods per call. With 230 collected methods, the calls end at 50, 100,
    /// 150, 200 and 230, and only the fifth returns false.
    /// </summary>
    private static bool PrepareJitBatch()
    {
        if (_jitMethods is null)
        {
            _jitMethods = CollectJitMethods();
            _jitIndex = 0;
        }

        int end = Math.Min(_jitIndex + 50, _jitMethods.Length);
        while (_jitIndex < end)
        {
            System.Reflection.MethodBase m = _jitMethods[_jitIndex];
            if (m is not null)
            {
                try
                {
                    // Failures on single methods are swallowed, so one method that can't be
                    // prepared doesn't stop the rest of the batch.
                    System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
                }
                catch (Exception)
                {
                }
            }

            _jitIndex++;
        }

        return _jitIndex < _jitMethods.Length;
    }

    /// <summary>
    /// Gathers the constructors and methods declared in the plugin's assembly. Generic or abstract
    /// ones are left out, because PrepareMethod needs a closed method with a body.
    /// </summary>
    private static System.Reflection.MethodBase[] CollectJitMethods()
    {
        List<System.Reflection.MethodBase> list = new(512);
        Type[] types;
        try
        {
            types = typeof(Plugin).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            // On a partial load, the types that did load are used. Entries for types that failed
            // are null and are skipped below.
            types = ex.Types;
        }

        if (types is null)
        {
            return Array.Empty<System.Reflection.MethodBase>();
        }

        const System.Reflection.BindingFlags flags =
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.DeclaredOnly;

        foreach (Type type in types)
        {
            if (type is null || type.IsGenericTypeDefinition || type.ContainsGenericParameters)
            {
                continue;
            }

            // A type whose members can't be read is skipped as a whole.
            try
            {
                foreach (System.Reflection.ConstructorInfo ctor in type.GetConstructors(flags))
                {
                    if (ctor is not null && !ctor.ContainsGenericParameters)
                    {
                        list.Add(ctor);
                    }
                }

                foreach (System.Reflection.MethodInfo method in type.GetMethods(flags))
                {
                    if (method is null || method.IsAbstract || method.IsGenericMethodDefinition ||
                        method.ContainsGenericParameters)
                    {
                        continue;
                    }

                    list.Add(method);
                }
            }
            catch (Exception)
            {
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Detects a ride that reports speed but doesn't move. Windows of at least 1 s are judged only
    /// while speed stays at least 1.5 m/s above the configured minimum; falling below that resets
    /// the watch.
    /// </summary>
    private void WatchCommittedProgress(Player player, float dt)
    {
        Rigidbody body = Utility.GetBody(player);
        if (body is null)
        {
            return;
        }

        float minSpeed = ConfigManager.MinimumSledSpeed?.Value ?? 0f;
        // For example, with a 5 m/s minimum, the watch runs only at 6.5 m/s or more. With the
        // config entry missing, the threshold is 1.5 m/s.
        bool committedNow = CurrentSpeed >= minSpeed + 1.5f;
        if (!committedNow)
        {
            ResetProgressWatch();
            return;
        }

        Vector3 bodyPos = body.position;
        // The first committed tick anchors the window and claims no distance yet.
        if (_progressAnchorSince < 0f)
        {
            _progressAnchorPos = bodyPos;
            _progressAnchorSince = Time.time;
            _progressClaimed = 0f;
            return;
        }

        // Odometer: integrate commanded speed between window boundaries so a
        // single hitched frame can't fail a window.
        _progressClaimed += CurrentSpeed * Mathf.Max(dt, 0.001f);

        if (Time.time - _progressAnchorSince < 1f)
        {
            return;
        }

        // A window is pinned when it claimed over 3 m but the body moved under 0.35 m
        // horizontally. For example, 6.5 m/s for 1.1 s claims 7.15 m, so moving 0.2 m counts as
        // pinned. Every judged window re-anchors at the current position.
        float traveled = Utility.Flatten(bodyPos - _progressAnchorPos).magnitude;
        bool pinned = _progressClaimed > 3f &&
                      traveled < 0.35f;
        _progressAnchorPos = bodyPos;
        _progressAnchorSince = Time.time;
        _progressClaimed = 0f;

        if (!pinned)
        {
            _pinWindows = 0;
            return;
        }

        _pinWindows++;
        // Two pinned windows in a row zero the horizontal velocity, keep only downward vertical
        // speed, and reset the watch. A single pinned window just peels off the pin.
        if (_pinWindows >= 2)
        {
            LogStuckDiagnostic(player);
            _physics.SetSimulatedVelocity(player, Vector3.up * Mathf.Min(0f, _physics.SimulatedVelocity.y));
            CurrentSpeed = 0f;
            ResetProgressWatch();
        }
        else
        {
            // Pinned once: peel off and let gravity do the rest.
            _physics.PeelFromPin(player);
            Rigidbody peeledBody = Utility.GetBody(player);
            if (peeledBody is not null)
            {
                _progressAnchorPos = peeledBody.position; // peel displacement isn't progress
            }
        }
    }

    private void LogStuckDiagnostic(Player player)
    {
        // Logs only with debug logging on. The water depth is computed only when both the terrain
        // and water heights were found.
        if (Plugin.DebugLogEnabled)
        {
            string ground = "none";
            if (Utility.TryProbeGroundBelow(player, 3f, out GroundSample g))
            {
                string col = g.Collider is not null ? g.Collider.name : "null";
                string kind = g.IsWaterSurface ? "water" : "solid";
                ground = $"{kind} slope {g.SlopeAngle:F0}° col '{col}'";
            }

            string terrainY = Utility.TryGetTerrainHeightPublic(player.transform.position, out float terrain)
                ? terrain.ToString("F2")
                : "none";
            string waterY = WaterSledHelper.TryGetWaterSurface(player, out float water) ? water.ToString("F2") : "none";
            string waterDepth = "n/a";
            if (terrainY != "none" && waterY != "none")
            {
                waterDepth = (water - terrain).ToString("F2");
            }

            float feetY = Utility.GetFeetPosition(player).y;
            string overlaps = PhysicsController.GatherOverlappingNonTerrainNames(player);
            float bodyGap = 0f;
            Rigidbody gapBody = Utility.GetBody(player);
            if (gapBody is not null)
            {
                bodyGap = Utility.Flatten(gapBody.position - player.transform.position).magnitude;
            }

            Plugin.Log.LogInfo(
                $"Shield sledding stuck: speed {CurrentSpeed:F1} m/s, skim {WaterSledHelper.IsSkimCommitted}, " +
                $"handoff {WaterSledHelper.IsInLandHandoff}, liquidNear {WaterSledHelper.IsLiquidNearPlayer(player)}, " +
                $"inWater {player.InWater()}, feetY {feetY:F2}, terrainY {terrainY}, waterY {waterY}, " +
                $"waterDepth {waterDepth}, ground {ground}, sweep=[{PhysicsController.LastSweepSummary}], " +
                $"overlaps=[{overlaps}], bodyXfGap {bodyGap:F3}m.");
        }
    }

    private void ResetProgressWatch()
    {
        // Setting -1 closes the window, so the next committed tick re-anchors.
        _progressAnchorSince = -1f;
        _progressClaimed = 0f;
        _pinWindows = 0;
    }

    private void ReadInput(Player player)
    {
        // Inputs are rebuilt from scratch each frame, so a UI block leaves all of them neutral.
        MoveInput = Vector3.zero;
        SteerAxis = 0f;
        BrakeInput = false;
        LeanForwardInput = false;

        if (Utility.IsUiBlockingInput())
        {
            return;
        }

        // The default axes come from the player's facing. While sledding, the steer frame from
        // TryGetSledSteerAxes replaces them; when it isn't used, the stored steer frame is reset.
        Vector3 forward = Utility.Flatten(player.transform.forward);
        Vector3 right = player.transform.right;

        if (IsSledding &&
            Utility.TryGetSledSteerAxes(player, SimulatedVelocity, out Vector3 steerForward, out Vector3 steerRight))
        {
            forward = steerForward;
            right = steerRight;
        }
        else
        {
            Utility.ResetSledSteerFrame();
            if (forward.sqrMagnitude > 0.01f)
            {
                forward.Normalize();
            }
        }

        // Holding A and D together cancels to 0.
        if (ZInput.GetKey(KeyCode.A, alwaysRecord: true) || ZInput.GetKey(KeyCode.LeftArrow, alwaysRecord: true))
        {
            SteerAxis -= 1f;
        }

        if (ZInput.GetKey(KeyCode.D, alwaysRecord: true) || ZInput.GetKey(KeyCode.RightArrow, alwaysRecord: true))
        {
            SteerAxis += 1f;
        }

        if (ConfigManager.InvertSteering is not null && ConfigManager.InvertSteering.Value)
        {
            SteerAxis = -SteerAxis;
        }

        // Movement input exists only while steering; W and S set flags but give no direction. With
        // forward (0,0,1), right (1,0,0) and SteerAxis -1, combined is (-1,0,1), which normalizes
        // to about (-0.71,0,0.71).
        if (Mathf.Abs(SteerAxis) > 0.01f)
        {
            Vector3 combined = forward + right * SteerAxis;
            if (combined.sqrMagnitude > 0.0001f)
            {
                MoveInput = combined.normalized;
            }
            else
            {
                // When forward and the steer offset cancel out, the input steers purely sideways.
                MoveInput = (right * SteerAxis).normalized;
            }
        }

        if (ZInput.GetKey(KeyCode.W, alwaysRecord: true) || ZInput.GetKey(KeyCode.UpArrow, alwaysRecord: true))
        {
            LeanForwardInput = true;
        }

        if (ZInput.GetKey(KeyCode.S, alwaysRecord: true) || ZInput.GetKey(KeyCode.DownArrow, alwaysRecord: true))
        {
            BrakeInput = true;
        }

        // Ends with SteerAxis in -1..1 and MoveInput of at most unit length.
        SteerAxis = Mathf.Clamp(SteerAxis, -1f, 1f);
        if (MoveInput.sqrMagnitude > 1f)
        {
            MoveInput.Normalize();
        }
    }

    /// <summary>
    /// Tracks ground edges and drives the Armed state. The ground test also accepts the character's
    /// contact flag.
    /// </summary>
    private void UpdateArmedState(Player player)
    {
        bool onGround = player.IsOnGround() || player.m_groundContact;

        if (_wasOnGround && !onGround)
        {
            NotifyLeftGround();
        }
        else if (onGround && !_wasOnGround)
        {
            _jumpSequenceActive = false;
            _jumpIntentUntil = 0f;
            _activationBufferedUntil = 0f;
            _activationRequested = false;
            if (IsArmed && !IsSledding)
            {
                _armedLandGraceUntil = Mathf.Max(_armedLandGraceUntil, Time.time + 0.3f);
            }
        }

        if (IsArmed && !IsSledding)
        {
            UpdateArmedMomentum(player);

            // While airborne, the arm window is refreshed every frame, so it counts from the last
            // airborne frame.
            if (!onGround)
            {
                _armedUntil = Time.time + ConfigManager.ArmedWindow.Value;
            }

            if (SledActivation.ShouldExpire(onGround, Time.time, _armedUntil))
            {
                State = SledState.Idle;
                _armedLeftGround = false;
                _armedLandGraceUntil = 0f;
                _jumpCarryHorizontal = 0f;
                _jumpSequenceActive = false;
                _jumpIntentUntil = 0f;
                ShieldSledVisual.Hide(player);
                if (Plugin.DebugLogEnabled)
                {
                    Plugin.Log.LogInfo("Shield sled arm expired after landing without starting a ride.");
                }
            }
        }
        else if (!IsSledding && !IsArmed)
        {
            TryArm(player);
        }

        if (!IsSledding) _wasOnGround = onGround;
    }

    /// <summary>
    /// Lets outside callers sample armed momentum between Updates, with the same guard as
    /// UpdateArmedMomentumFixed.
    /// </summary>
    internal void TrackArmedMomentum(Player player)
    {
        if (player is not null && IsArmed && !IsSledding)
        {
            UpdateArmedMomentum(player);
        }
    }

    /// <summary>
    /// Turns an arm into a ride on touchdown. It needs an armed player who has left the ground, is
    /// grounded now, and has activation ground underneath.
    /// </summary>
    internal bool TryActivateOnLanding(Player player)
    {
        if (player is null || !IsArmed || IsSledding)
        {
            return false;
        }

        if (!_armedLeftGround)
        {
            return false;
        }

        if (!player.IsOnGround() && !player.m_groundContact)
        {
            return false;
        }

        if (!Utility.TryGetActivationGround(player, out GroundSample landingGround))
        {
            return false;
        }

        float feetGap = Utility.GetFeetHeightAboveGround(player, landingGround);
        // landedNow is true only while _wasOnGround still holds the previous airborne reading.
        // Otherwise the landing grace window must still be open.
        bool landedNow = !_wasOnGround;
        bool graceNow = Time.time <= _armedLandGraceUntil;
        if (!landedNow && !graceNow)
        {
            return false;
        }

        // Momentum is captured before activation so that BeginSledding can seed the ride from it.
        CaptureLandingMomentum(player);

        bool activated = TryActivateSled(player, true, landingGround, feetGap);
        // This call disarms on a too-flat landing. A cooldown or missing ground leaves the arm in
        // place for another try while grace lasts.
        if (!activated)
        {
            if (Utility.GetActivationSlopeAngle(player, landingGround) < Utility.GetActivationMinimumSlope())
            {
                CancelArm(player, "Landing too flat to start sledding.");
            }

            return false;
        }

        // A successful start consumes the landing qualification and grace.
        _armedLeftGround = false;
        _armedLandGraceUntil = 0f;
        return true;
    }

    /// <summary>
    /// Adds ground-plane projections of the character velocity and of a non-kinematic body's
    /// velocity to the snapshot, keeping the longest one. It then promotes the snapshot toward the
    /// recorded peak.
    /// </summary>
    private void CaptureLandingMomentum(Player player)
    {
        UpdateArmedMomentum(player);
        if (Utility.TryProbeGroundBelow(player, 2f, out GroundSample ground) &&
            ground.Normal.sqrMagnitude >= 0.01f)
        {
            Vector3 along = Vector3.ProjectOnPlane(player.m_currentVel, ground.Normal);
            if (along.sqrMagnitude > _armedMomentumSnapshot.sqrMagnitude)
            {
                _armedMomentumSnapshot = along;
            }

            Rigidbody body = Utility.GetBody(player);
            if (body is not null && !body.isKinematic)
            {
                Vector3 bodyAlong = Vector3.ProjectOnPlane(body.linearVelocity, ground.Normal);
                if (bodyAlong.sqrMagnitude > _armedMomentumSnapshot.sqrMagnitude)
                {
                    _armedMomentumSnapshot = bodyAlong;
                }
            }

            PromoteSnapshotToPeakHorizontal(player, ground);
        }
    }

    /// <summary>
    /// Raises the snapshot to the best recorded horizontal peak while keeping its direction.
    /// Nothing changes unless the peak beats the snapshot by more than 0.05 m/s.
    /// </summary>
    private void PromoteSnapshotToPeakHorizontal(Player player, GroundSample ground)
    {
        float peak = Mathf.Max(_armedPeakHorizontal, _armedAirPeakHorizontal, _jumpCarryHorizontal);
        if (peak <= _armedMomentumSnapshot.magnitude + 0.05f)
        {
            return;
        }

        // The heading falls back from the snapshot to character velocity, then to physics
        // velocity, then to the look direction on the slope, then to the facing.
        Vector3 heading = _armedMomentumSnapshot;
        if (heading.sqrMagnitude < 0.01f)
        {
            heading = player.m_currentVel;
        }

        if (heading.sqrMagnitude < 0.01f)
        {
            heading = player.GetVelocity();
        }

        Vector3 flat = Utility.Flatten(heading);
        if (flat.sqrMagnitude < 0.01f)
        {
            // Fall back to the look direction projected onto the slope, then the facing.
            Vector3 lookOnPlane = Utility.GetSledLookOnPlane(player, ground.Normal);
            flat = lookOnPlane.sqrMagnitude > 0.01f
                ? Utility.Flatten(lookOnPlane)
                : Utility.Flatten(player.transform.forward);
        }

        if (flat.sqrMagnitude < 0.01f)
        {
            return;
        }

        // A horizontal vector projected onto a slope gets shorter. A peak of 9 along the fall line
        // of a 30° slope becomes about 9 × cos 30° ≈ 7.8, and it still replaces the snapshot only
        // if it is longer.
        Vector3 promoted = Vector3.ProjectOnPlane(flat.normalized * peak, ground.Normal);
        if (promoted.sqrMagnitude > _armedMomentumSnapshot.sqrMagnitude)
        {
            _armedMomentumSnapshot = promoted;
        }
    }

    internal void UpdateArmedMomentumFixed(Player player)
    {
        if (player is not null && IsArmed && !IsSledding)
        {
            UpdateArmedMomentum(player);
        }
    }

    /// <summary>
    /// Picks the largest of three velocity readings by full 3D length. It projects that onto ground
    /// found within 2 m, or flattens it when there is none, and only ever raises the snapshot and
    /// both peaks.
    /// </summary>
    private void UpdateArmedMomentum(Player player)
    {
        Vector3 velocity = player.GetVelocity();
        Rigidbody body = Utility.GetBody(player);
        if (body is not null && !body.isKinematic && body.linearVelocity.sqrMagnitude > velocity.sqrMagnitude)
        {
            velocity = body.linearVelocity;
        }

        if (player.m_currentVel.sqrMagnitude > velocity.sqrMagnitude)
        {
            velocity = player.m_currentVel;
        }

        Vector3 momentum;
        if (Utility.TryProbeGroundBelow(player, 2f, out GroundSample snapshotGround) &&
            snapshotGround.Normal.sqrMagnitude > 0.01f)
        {
            momentum = Vector3.ProjectOnPlane(velocity, snapshotGround.Normal);
        }
        else
        {
            momentum = Utility.Flatten(velocity);
        }

        if (momentum.sqrMagnitude > _armedMomentumSnapshot.sqrMagnitude)
        {
            _armedMomentumSnapshot = momentum;
        }

        // Both peaks use the horizontal speed of the chosen reading. The air peak grows only while
        // airborne.
        float horizontal = Utility.HorizontalSpeed(velocity);
        if (horizontal > _armedPeakHorizontal)
        {
            _armedPeakHorizontal = horizontal;
        }

        if (Utility.IsAirborne(player) && horizontal > _armedAirPeakHorizontal)
        {
            _armedAirPeakHorizontal = horizontal;
        }
    }

    /// <summary>
    /// Returns the best horizontal speed among the three readings, leaving out a kinematic body's
    /// velocity. Returns 0 for a null player.
    /// </summary>
    private static float SampleBestHorizontalSpeed(Player player)
    {
        if (player is null)
        {
            return 0f;
        }

        float best = Utility.HorizontalSpeed(player.GetVelocity());
        Rigidbody body = Utility.GetBody(player);
        if (body is not null && !body.isKinematic)
        {
            best = Mathf.Max(best, Utility.HorizontalSpeed(body.linearVelocity));
        }

        return Mathf.Max(best, Utility.HorizontalSpeed(player.m_currentVel));
    }

    /// <summary>
    /// Turns an activation press while idle into a buffered arm request. Without a usable shield,
    /// the request and buffer are cleared and a throttled hint is logged.
    /// </summary>
    private void HandleActivationInput(Player player)
    {
        if (player is null || IsSledding || IsArmed || Utility.IsUiBlockingInput())
        {
            return;
        }

        bool activatePressed = Utility.WasActivationPressed();
        if (!activatePressed)
        {
            return;
        }

        if (!Utility.HasUsableShield(player))
        {
            _activationRequested = false;
            _activationBufferedUntil = 0f;
            LogArmFailureThrottled("Equip a shield or two-handed weapon to sled.");
            return;
        }

        // The buffer is set even when the request below is refused.
        _activationBufferedUntil = Time.time + 0.35f;

        // A request is made when arming in the air is possible now, or when a jump sequence's
        // window is still open.
        _activationRequested = Utility.CanArmInAir(player) || (_jumpSequenceActive && WithinJumpWindow());
        if (!_activationRequested)
        {
            LogArmFailureThrottled($"Press {Utility.GetActivationKeyLabel()} while in the air to surf.");
        }
    }

    /// <summary>
    /// Arms when SledActivation.CanArm accepts the air state, the request and the buffer, and a
    /// non-broken hand shield exists. The cooldown and UI block are checked first.
    /// </summary>
    internal void TryArm(Player player)
    {
        if (player is null || IsSledding || IsArmed || Time.time < _activationBlockedUntil || Utility.IsUiBlockingInput())
        {
            return;
        }

        if (!SledActivation.CanArm(
                Utility.CanArmInAir(player),
                _activationRequested,
                Time.time,
                _activationBufferedUntil))
        {
            return;
        }

        ItemDrop.ItemData shield = Utility.GetHandShield(player);
        if (shield is null || shield.m_durability <= 0f)
        {
            _activationRequested = false;
            _activationBufferedUntil = 0f;
            LogArmFailureThrottled("Equip a shield or two-handed weapon to sled.");
            return;
        }

        _activationBufferedUntil = 0f;
        _lastArmPressTime = Time.time;
        _activationRequested = false;
        State = SledState.Armed;
        _armedUntil = Time.time + ConfigManager.ArmedWindow.Value;
        _armedMomentumSnapshot = Vector3.zero;
        // Arming counts as having left the ground, so a landing can start the ride without a
        // separate takeoff event.
        _armedLeftGround = true;
        UpdateArmedMomentum(player);
        // The carry is the largest of current speed and all stored peaks. For example, a current
        // 7, a jump carry of 9 and peaks of 0 set the overall peak to 9, and the air peak too when
        // airborne.
        float armCarry = Mathf.Max(SampleBestHorizontalSpeed(player), _jumpCarryHorizontal, _armedPeakHorizontal, _armedAirPeakHorizontal);
        _armedPeakHorizontal = armCarry;
        if (Utility.IsAirborne(player))
        {
            _armedAirPeakHorizontal = armCarry;
        }

        ShieldSledVisual.Show(player, shield);

        if (Plugin.DebugLogEnabled)
        {
            Plugin.Log.LogInfo($"Shield sled armed with {Utility.GetShieldPrefabName(shield)}.");
        }
    }

    /// <summary>
    /// Checks cooldown, grounding, activation ground, slope and a usable shield, in that order,
    /// before BeginSledding. Only a manual start logs a slope failure; an armed start cancels the
    /// arm on a missing shield.
    /// </summary>
    private bool TryActivateSled(Player player, bool fromArmed, GroundSample ground, float feetGap = 0f)
    {
        if (player is null || IsSledding)
        {
            return false;
        }

        if (Time.time < _activationBlockedUntil)
        {
            return false;
        }

        // Any one of the three grounded signals is enough.
        if (!player.IsOnGround() && !player.m_groundContact && !Utility.IsSledGrounded(player))
        {
            return false;
        }

        if (!Utility.TryGetActivationGround(player, out GroundSample activationGround))
        {
            LogActivationFailureThrottled("no ground under player");
            return false;
        }

        if (!CanActivateOnGround(player, activationGround, fromArmed))
        {
            if (!fromArmed)
            {
                LogActivationFailureThrottled(
                    $"Need a {Utility.GetActivationMinimumSlope():F0}° slope to start (ground is {activationGround.SlopeAngle:F0}°).");
            }

            return false;
        }

        ItemDrop.ItemData shield = Utility.GetHandShield(player);
        if (shield is null || shield.m_durability <= 0f)
        {
            LogActivationFailureThrottled("Equip a shield or two-handed weapon to sled.");
            if (fromArmed)
            {
                CancelArm(player, "Equip a shield or two-handed weapon to sled.");
            }

            return false;
        }

        BeginSledding(player, shield, fromArmed, activationGround);
        return true;
    }

    /// <summary>
    /// Samples activation ground itself. If none is found, ground stays default and feetGap is 0.
    /// </summary>
    private bool TryActivateSled(Player player, bool fromArmed)
    {
        Utility.TryGetActivationGround(player, out GroundSample ground);
        float feetGap = ground.Normal.sqrMagnitude > 0.01f
            ? Utility.GetFeetHeightAboveGround(player, ground)
            : 0f;
        return TryActivateSled(player, fromArmed, ground, feetGap);
    }

    /// <summary>
    /// Activation needs at least the minimum slope. For example, a 15° minimum rejects a 12°
    /// landing and accepts a 15° one.
    /// </summary>
    private bool CanActivateOnGround(Player player, GroundSample ground, bool fromArmed)
    {
        float minSlope = Utility.GetActivationMinimumSlope();
        return Utility.GetActivationSlopeAngle(player, ground) >= minSlope;
    }

    /// <summary>
    /// Does nothing unless armed. It clears the arm and activation fields, hides the sled, and logs
    /// the optional reason.
    /// </summary>
    private void CancelArm(Player player, string reason = null)
    {
        if (IsArmed && !IsSledding)
        {
            State = SledState.Idle;
            _armedUntil = 0f;
            _armedLeftGround = false;
            _armedLandGraceUntil = 0f;
            _jumpSequenceActive = false;
            _jumpIntentUntil = 0f;
            _activationBufferedUntil = 0f;
            _activationRequested = false;
            ShieldSledVisual.Hide(player);

            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo("Shield sled disarmed." + (string.IsNullOrEmpty(reason) ? string.Empty : " " + reason));
            }
        }
    }

    /// <summary>
    /// Both throttled loggers share one timestamp, so either one suppresses the other. The
    /// timestamp moves even when debug logging is off.
    /// </summary>
    private void LogArmFailureThrottled(string message)
    {
        if (Time.time - _lastActivationFailLogTime < 1.5f)
        {
            return;
        }

        _lastActivationFailLogTime = Time.time;
        if (Plugin.DebugLogEnabled)
        {
            Plugin.Log.LogInfo("Shield sled: " + message);
        }
    }

    /// <summary>
    /// Same throttle as above, with a 1 s gap and a different message prefix.
    /// </summary>
    private void LogActivationFailureThrottled(string reason)
    {
        if (Time.time - _lastActivationFailLogTime < 1f)
        {
            return;
        }

        _lastActivationFailLogTime = Time.time;
        if (Plugin.DebugLogEnabled)
        {
            Plugin.Log.LogInfo($"Shield sled not ready: {reason}.");
        }
    }

    /// <summary>
    /// Starts a ride after shield, stamina and slope checks. A failure in any of them returns
    /// without entering Sledding.
    /// </summary>
    private void BeginSledding(
        Player player,
        ItemDrop.ItemData shield,
        bool fromArmedLanding,
        GroundSample activationGroundIn)
    {
        if (shield is null || shield.m_durability <= 0f || !shield.m_equipped)
        {
            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo("Shield sled not ready: no equipped sled item.");
            }

            if (fromArmedLanding && IsArmed)
            {
                CancelArm(player, "Equip a shield or two-handed weapon to sled.");
            }

            return;
        }

        // Without enough stamina, the state drops to Idle and the visual is hidden, which also
        // ends an arm.
        if (!PayActivationStamina(player))
        {
            State = SledState.Idle;
            ShieldSledVisual.Hide(player);
            return;
        }

        // Ground is sampled again here instead of taken from the argument. A failed activation
        // probe falls back to a plain ground sample.
        if (!Utility.TryGetActivationGround(player, out GroundSample ground))
        {
            Utility.TrySampleGround(player, out ground);
        }

        float minSlope = Utility.GetActivationMinimumSlope();
        float activationSlope = Utility.GetActivationSlopeAngle(player, ground);
        if (activationSlope < minSlope)
        {
            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo($"Shield sled not ready: landing slope {activationSlope:F1}° (need {minSlope:F0}°).");
            }

            if (fromArmedLanding && IsArmed)
            {
                CancelArm(player, "Landing too flat to start sledding.");
            }

            return;
        }

        // From here the ride is committed: the shield is locked, and the progress watch and ground
        // flag start fresh.
        State = SledState.Sledding;
        LockedShield = shield;
        SledTickTrace.ResetRun();
        _armedUntil = 0f;
        _exitInputBlockedUntil = Time.time + 0.08f;
        ResetProgressWatch();
        _wasOnGround = player.IsOnGround() || player.m_groundContact;

        // The carry is read before the fields are zeroed below. Only an armed landing passes it
        // into the seed; a direct start seeds zero velocity.
        float carryPeak = Mathf.Max(_armedAirPeakHorizontal, _armedPeakHorizontal, _jumpCarryHorizontal);
        Vector3 landingSeed = fromArmedLanding
            ? _physics.ResolveLandingSeed(player, ground, shield, _armedMomentumSnapshot, carryPeak, true)
            : Vector3.zero;

        _armedMomentumSnapshot = Vector3.zero;
        _armedPeakHorizontal = 0f;
        _armedAirPeakHorizontal = 0f;
        _jumpCarryHorizontal = 0f;
        _armedLeftGround = false;
        _armedLandGraceUntil = 0f;

        // Commit to the ride, then seed.
        _physics.ConfigureBodyForSled(player, landingSeed);
        _physics.PrepareSledStart(player, landingSeed, ground, shield);

        SledGroundSolver.SnapToGroundOnSledStart(player, landingSeed.magnitude);

        ShieldSledVisual.EnsureReadyForSledding(player, shield);
        _durability.Begin(player);
        _collision.Begin(player);
        _effects.Begin(player);
        _audio.Begin(player);
        _stats.Begin(player);
        GhostReplaySystem.BeginSession();
        TimeTrialManager.BeginSession();
        // The speed reported at start comes from the seeded simulated velocity.
        CurrentSpeed = Utility.HorizontalSpeed(_physics.SimulatedVelocity);

        if (Plugin.DebugLogEnabled)
        {
            float estimatedCoast = ShieldSpeedRegistry.EstimateNaturalSpeed(ground, player, shield);
            float hardCap = ShieldSpeedRegistry.GetSoftCoastHardCap(player, shield);
            float tierFactor = ShieldSpeedRegistry.GetShieldTierSpeedFactor(shield);
            float skillFactor = ShieldSpeedRegistry.GetBlockSkillMultiplier(player, shield);
            string shieldName = Utility.GetShieldPrefabName(shield);
            Plugin.Log.LogInfo(
                $"Shield sledding activated on {shieldName} at {CurrentSpeed:F1} m/s " +
                $"(carry {carryPeak:F1} m/s, slope {ground.SlopeAngle:F0}°, coast ~{estimatedCoast:F1} m/s, " +
                $"hardCap {hardCap:F1}, tier×{tierFactor:F2}, skill×{skillFactor:F2}).");
        }
    }

    /// <summary>
    /// Charges the activation cost at most once per ride, only in the ActivationOnly, Constant and
    /// JumpBurst modes, and only when the cost is positive. For example, a cost of 20 with 15
    /// stamina refuses, and with 25 stamina charges 20.
    /// </summary>
    private bool PayActivationStamina(Player player)
    {
        if (_activationStaminaPaid)
        {
            return true;
        }

        if (ConfigManager.StaminaMode.Value != SledStaminaMode.ActivationOnly &&
            ConfigManager.StaminaMode.Value != SledStaminaMode.Constant &&
            ConfigManager.StaminaMode.Value != SledStaminaMode.JumpBurst)
        {
            _activationStaminaPaid = true;
            return true;
        }

        float cost = ConfigManager.StaminaActivationCost.Value;
        if (cost <= 0f)
        {
            _activationStaminaPaid = true;
            return true;
        }

        if (player.GetStamina() < cost)
        {
            return false;
        }

        player.UseStamina(cost);
        _activationStaminaPaid = true;
        return true;
    }

    /// <summary>
    /// The activation key ends a ride once the start block has passed. Either key disarms an armed
    /// player. The dismount key ends a ride without that block and also raises the one-shot exit
    /// request.
    /// </summary>
    private void HandleExitInput(Player player)
    {
        if (Utility.IsUiBlockingInput())
        {
            return;
        }

        bool activatePressed = Utility.WasActivationPressed();
        bool dismountPressed = Utility.WasDismountPressed();

        if (IsSledding && Time.time >= _exitInputBlockedUntil && activatePressed)
        {
            EndSledding(player, SledEndReason.Manual);
            return;
        }

        if (IsArmed && !IsSledding && (activatePressed || dismountPressed))
        {
            CancelArm(player);
            return;
        }

        if (IsSledding && dismountPressed)
        {
            EndSledding(player, SledEndReason.Manual);
            _exitRequested = true;
        }
    }

    private void CheckEnvironmentalExits(Player player)
    {
        if (IsSledding)
        {
            // Surface smoothing is reset before ending the ride for water.
            if (WaterSledHelper.ShouldEndSledForWater(player, CurrentSpeed))
            {
                WaterSledHelper.ResetSurfaceSmoothing();
                EndSledding(player, SledEndReason.Water);
            }
        }
    }

    /// <summary>
    /// While sledding, the ride ends as ShieldBroken if the hand item was swapped for another, is
    /// gone or broken, or no shield was locked. An armed player without a usable shield drops to
    /// Idle.
    /// </summary>
    private void ValidateHandShield(Player player)
    {
        if (!IsShieldSledActive || player is null)
        {
            return;
        }

        if (IsSledding)
        {
            ItemDrop.ItemData current = Utility.GetHandShield(player);
            ItemDrop.ItemData locked = LockedShield;
            // changed compares by reference, so any other item instance in hand counts as a
            // change.
            bool changed = current is not null && !ReferenceEquals(current, locked);
            bool missingLock = locked is null;
            bool broken = current is null || current.m_durability <= 0f;
            if (changed || missingLock || broken)
            {
                EndSledding(player, SledEndReason.ShieldBroken);
                if (Plugin.DebugLogEnabled)
                {
                    Plugin.Log.LogInfo("Shield sledding ended: sled item changed or removed.");
                }
            }
        }
        else
        {
            if (!Utility.HasUsableShield(player))
            {
                State = SledState.Idle;
                _armedUntil = 0f;
                ShieldSledVisual.Hide(player);
                if (Plugin.DebugLogEnabled)
                {
                    Plugin.Log.LogInfo("Shield sled arm cancelled: sled item not in hand.");
                }
            }
        }
    }

    /// <summary>
    /// Only queues the jump; ApplySledPhysicsInternal carries it out on the next tick.
    /// </summary>
    internal void RequestSledJump()
    {
        if (IsSledding)
        {
            _pendingSledJump = true;
        }
    }

    /// <summary>
    /// Returns false when the physics refuses the jump. In that case the window, carry, stamina and
    /// stats are left unchanged.
    /// </summary>
    private bool PerformSledJumpNow(Player player)
    {
        if (player is null || !IsSledding)
        {
            return false;
        }

        if (!_physics.TryJump(player))
        {
            return false;
        }

        // Opens the jump window and records takeoff carry, the same as for a normal takeoff.
        NotifyJump();
        NotifyLeftGround();

        // In JumpBurst mode, the cost is charged only if affordable. The jump has already happened
        // either way.
        if (ConfigManager.StaminaMode.Value == SledStaminaMode.JumpBurst)
        {
            float cost = ConfigManager.StaminaJumpCost.Value;
            if (cost > 0f && player.GetStamina() >= cost)
            {
                player.UseStamina(cost);
            }
        }

        _stats.OnJump(player);
        return true;
    }

    /// <summary>
    /// True means a jump was queued, not that it succeeded.
    /// </summary>
    internal bool TryPerformSledJump(Player player)
    {
        RequestSledJump();
        return IsSledding;
    }

    /// <summary>
    /// Ends an arm or a ride and resets all arm, jump and ride fields. Does nothing when idle.
    /// </summary>
    internal void EndSledding(Player player, SledEndReason reason)
    {
        if (!IsSledding && !IsArmed)
        {
            return;
        }

        bool wasSledding = IsSledding;
        bool wasArmed = IsArmed;

        // A reversed activation or a combat hit gets a cooldown so a lingering
        // key hold can't start the ride straight back up.
        if (wasSledding && (reason == SledEndReason.ActivationReversal || reason == SledEndReason.CombatHit))
        {
            _activationBlockedUntil = Time.time + 0.6f;
        }

        State = SledState.Idle;
        LockedShield = null;
        Utility.ResetSledSteerFrame();
        _activationStaminaPaid = false;
        _armedUntil = 0f;
        _exitInputBlockedUntil = 0f;
        ResetProgressWatch();
        CurrentSpeed = 0f;
        _armedMomentumSnapshot = Vector3.zero;
        _armedPeakHorizontal = 0f;
        _armedAirPeakHorizontal = 0f;
        _jumpCarryHorizontal = 0f;
        _armedLeftGround = false;
        _armedLandGraceUntil = 0f;
        _jumpSequenceActive = false;
        _jumpIntentUntil = 0f;
        _activationBufferedUntil = 0f;
        _activationRequested = false;
        _pendingSledJump = false;
        _lastHasGround = false;
        _lastGround = default;

        Rigidbody body = Utility.GetBody(player);
        // Captured before the body is restored, so the ride's velocity is what gets handed off.
        Vector3 exitVelocity = _physics.SimulatedVelocity;

        if (body is not null)
        {
            _physics.RestoreBody(player);
            if (wasSledding)
            {
                Vector3 carriedFlat = Utility.Flatten(exitVelocity);
                // The handoff keeps half of the horizontal speed plus the full vertical speed. For
                // example, exit (10,-2,0) gives (5,-2,0). An ActivationReversal keeps a fifth,
                // with upward speed capped at 0.5: (10,3,0) gives (2,0.5,0).
                Vector3 handoff = reason != SledEndReason.ActivationReversal
                    ? carriedFlat * 0.5f + Vector3.up * exitVelocity.y
                    : carriedFlat * 0.2f + Vector3.up * Mathf.Min(exitVelocity.y, 0.5f);
                Utility.TrySetLinearVelocity(body, handoff);

                // Clear the character's sliding latch and resync its move state
                // so the release velocity isn't overwritten.
                player.m_sliding = false;
                SledGroundSolver.SyncCharacterMotionState(player, handoff, player.IsOnGround());
            }
        }

        if (wasSledding || wasArmed)
        {
            ShieldSledVisual.Hide(player);
        }

        if (wasSledding)
        {
            // A broken shield with the stumble option set staggers the player and zeroes body
            // velocity, replacing the handoff above.
            if (reason == SledEndReason.ShieldBroken && ConfigManager.StumbleOnShieldBreak.Value)
            {
                player.Stagger(Vector3.zero);
                // body may be null here; TrySetLinearVelocity ignores a null body.
                Utility.TrySetLinearVelocity(body, Vector3.zero);
            }

            _stats.End(player);
            _effects.End(player);
            _audio.End(player);
            WaterSledHelper.ResetSurfaceSmoothing();
            GhostReplaySystem.EndSession();
            TimeTrialManager.EndSession();

            // A trace dump happens only for Stuck, Water and TooSlow endings.
            if (reason == SledEndReason.Stuck ||
                reason == SledEndReason.Water ||
                reason == SledEndReason.TooSlow)
            {
                SledTickTrace.TryDump(reason.ToString());
            }

            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo($"Shield sledding ended: {reason}.");
            }
        }

        // Sync is told the player is inactive on every ending, armed or sledding.
        _sync.WriteLocalState(player, active: false, speed: 0f);
    }

    private bool WithinJumpWindow()
    {
        return Time.time <= _jumpIntentUntil;
    }

    /// <summary>
    /// Used when no local player exists, so the sled visual is hidden with a null player.
    /// </summary>
    private void ResetLocalState()
    {
        State = SledState.Idle;
        CurrentSpeed = 0f;
        _activationStaminaPaid = false;
        _armedUntil = 0f;
        _armedMomentumSnapshot = Vector3.zero;
        _armedPeakHorizontal = 0f;
        _armedAirPeakHorizontal = 0f;
        _jumpCarryHorizontal = 0f;
        _armedLeftGround = false;
        _jumpSequenceActive = false;
        _activationRequested = false;
        _armedLandGraceUntil = 0f;
        _activationBufferedUntil = 0f;
        ResetProgressWatch();
        _pendingSledJump = false;
        _lastHasGround = false;
        _lastGround = default;
        ShieldSledVisual.Hide(null);
    }

    /// <summary>
    /// One-shot: returns true once after a dismount-key exit, then false until the next one.
    /// </summary>
    internal bool ConsumeExitRequest()
    {
        if (!_exitRequested)
        {
            return false;
        }

        _exitRequested = false;
        return true;
    }

    internal void ReportCollisionWear(Player player, ItemDrop.ItemData shield, float impact)
    {
        // Collision wear and damage taken as wear both go to the durability sub-controller that
        // ticks during rides.
        _durability.OnCollision(player, shield, impact);
    }

    internal void ReportDamageAsShieldWear(Player player, ItemDrop.ItemData shield, float damage)
    {
        _durability.OnDamage(player, shield, damage);
    }
}
