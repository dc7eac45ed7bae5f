using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ShieldSledding;

internal static class ConfigManager
{
    internal const float DefaultMinimumSlope = 6f;
    internal const KeyCode DefaultActivationKey = KeyCode.Y;

    internal static ConfigEntry<bool> EnableShieldSledding = null!;
    internal static ConfigEntry<KeyboardShortcut> ActivationKey = null!;
    internal static ConfigEntry<float> ActivationWindow = null!;
    internal static ConfigEntry<float> ArmedWindow = null!;
    internal static ConfigEntry<float> MinimumSlope = null!;
    internal static ConfigEntry<float> SledGroundClearance = null!;
    internal static ConfigEntry<bool> EnableWaterSledding = null!;
    internal static ConfigEntry<float> WaterSledMinSpeed = null!;
    internal static ConfigEntry<float> WaterSledSustainSpeed = null!;
    internal static ConfigEntry<float> WaterSledFriction = null!;
    internal static ConfigEntry<float> MinimumSledSpeed = null!;
    internal static ConfigEntry<float> BaseAcceleration = null!;
    internal static ConfigEntry<float> MaximumSpeed = null!;
    internal static ConfigEntry<float> MinBlockSkillSpeedScale = null!;
    internal static ConfigEntry<float> MaxBlockSkillSpeedScale = null!;
    internal static ConfigEntry<float> WoodSoftCoastMin = null!;
    internal static ConfigEntry<float> WoodSoftCoastMax = null!;
    internal static ConfigEntry<float> GravityMultiplier = null!;
    internal static ConfigEntry<float> FrictionMultiplier = null!;

    /// <summary>Friction applied while coasting with no S brake (fraction of FrictionMultiplier).</summary>
    internal const float CoastFrictionScale = 0.28f;

    /// <summary>Flat deceleration while coasting (fraction of FlatDeceleration).</summary>
    internal const float CoastFlatDecelScale = 0.35f;
    internal static ConfigEntry<float> AirControl = null!;
    internal static ConfigEntry<float> SteeringStrength = null!;
    internal static ConfigEntry<bool> InvertSteering = null!;
    internal static ConfigEntry<bool> CameraRelativeSteering = null!;
    internal static ConfigEntry<float> BrakeStrength = null!;
    internal static ConfigEntry<float> ForwardLeanBonus = null!;
    internal static ConfigEntry<float> SteeringSpeedFalloff = null!;
    internal static ConfigEntry<float> UphillPenalty = null!;
    internal static ConfigEntry<float> SlopeTransitionRetention = null!;

    internal const float ClimbFrictionScale = 0.38f;

    internal static ConfigEntry<float> FlatDeceleration = null!;
    internal static ConfigEntry<bool> AbsorbDamageToShield = null!;
    internal static ConfigEntry<bool> EndSledOnCombatHit = null!;
    internal static ConfigEntry<bool> StaggerOnCombatHit = null!;
    internal static ConfigEntry<float> CombatHitMinDamage = null!;
    internal static ConfigEntry<bool> EnableDurabilityLoss = null!;
    internal static ConfigEntry<float> DurabilityPerMeter = null!;
    internal static ConfigEntry<float> DurabilityPerSecond = null!;
    internal static ConfigEntry<float> LandingDamageMultiplier = null!;
    internal static ConfigEntry<float> DamageToDurabilityMultiplier = null!;
    internal static ConfigEntry<bool> StumbleOnShieldBreak = null!;
    internal static ConfigEntry<float> SnowFriction = null!;
    internal static ConfigEntry<float> IceFriction = null!;
    internal static ConfigEntry<float> IceSteeringScale = null!;
    internal static ConfigEntry<float> GrassFriction = null!;
    internal static ConfigEntry<float> BlackForestFriction = null!;
    internal static ConfigEntry<float> SwampFriction = null!;
    internal static ConfigEntry<float> AshlandsFriction = null!;
    internal static ConfigEntry<float> MountainFriction = null!;
    internal static ConfigEntry<float> MeadowsFriction = null!;
    internal static ConfigEntry<float> MistlandsFriction = null!;
    internal static ConfigEntry<float> OceanFriction = null!;
    internal static ConfigEntry<float> DeepNorthFriction = null!;
    internal static ConfigEntry<float> AshlandsDurabilityWearMultiplier = null!;
    internal static ConfigEntry<bool> EnableShieldSurf = null!;
    internal static ConfigEntry<float> ShieldSurfFriction = null!;
    internal static ConfigEntry<float> CollisionSpeedThreshold = null!;
    internal static ConfigEntry<float> CollisionSpeedDamageScale = null!;
    internal static ConfigEntry<bool> EnableWildlifeImpactKill = null!;
    internal static ConfigEntry<SledStaminaMode> StaminaMode = null!;
    internal static ConfigEntry<float> StaminaActivationCost = null!;
    internal static ConfigEntry<float> StaminaPerSecond = null!;
    internal static ConfigEntry<float> StaminaWeakestMultiplier = null!;
    internal static ConfigEntry<float> StaminaStrongestMultiplier = null!;
    internal static ConfigEntry<float> StaminaJumpCost = null!;
    internal static ConfigEntry<bool> EnableParticles = null!;
    internal static ConfigEntry<bool> EnableCameraEffects = null!;
    internal static ConfigEntry<bool> EnableSoundEffects = null!;
    internal static ConfigEntry<bool> EnableSpeedometer = null!;
    internal static ConfigEntry<float> CameraShakeStrength = null!;
    internal static ConfigEntry<float> RiderYawDegrees = null!;
    internal static ConfigEntry<float> TorsoForwardLeanDegrees = null!;
    internal static ConfigEntry<float> SledBackwardOffset = null!;
    internal static ConfigEntry<float> RiderHeightOffset = null!;
    internal static ConfigEntry<float> SpeedFovIncrease = null!;
    internal static ConfigEntry<float> CameraTiltStrength = null!;
    internal static ConfigEntry<bool> EnableShieldSparks = null!;
    internal static ConfigEntry<bool> DebugLogging = null!;
    internal static ConfigEntry<int> ConfigSchemaVersion = null!;

    private static ConfigDescription FloatRange(float min, float max, string description = "")
    {
        return new ConfigDescription(description, new AcceptableValueRange<float>(min, max));
    }

    private static ConfigDescription IntRange(int min, int max, string description = "")
    {
        return new ConfigDescription(description, new AcceptableValueRange<int>(min, max));
    }

    internal static void Init(ConfigFile config)
    {
        ConfigSchemaVersion = config.Bind(
            "General",
            nameof(ConfigSchemaVersion),
            1,
            "Internal config migration version. Do not edit unless you know what you are doing.");

        EnableShieldSledding = config.Bind(
            "General",
            nameof(EnableShieldSledding),
            true,
            "Master toggle for shield sledding.");

        ActivationKey = config.Bind(
            "General",
            nameof(ActivationKey),
            new KeyboardShortcut(DefaultActivationKey),
            "Press while airborne after a jump to arm shield sled mode. Default Y. Only this bind is active after you rebind.");
        ActivationKey.SettingChanged += (_, _) =>
            Plugin.Log?.LogInfo($"Shield Sledding: ActivationKey is now {ActivationKey.Value}.");

        ActivationWindow = config.Bind(
            "General",
            nameof(ActivationWindow),
            2.5f,
            new ConfigDescription(
                "Grounded jump-input grace window in seconds. Activation remains available throughout a fall, regardless of this setting or downward speed.",
                new AcceptableValueRange<float>(0.1f, 5f)));

        ArmedWindow = config.Bind(
            "General",
            nameof(ArmedWindow),
            6f,
            new ConfigDescription(
                "Grounded cleanup timeout in seconds if landing does not start or cancel a ride. Armed mode never expires while airborne.",
                new AcceptableValueRange<float>(1f, 15f)));

        MinimumSlope = config.Bind(
            "General",
            nameof(MinimumSlope),
            DefaultMinimumSlope,
            new ConfigDescription(
                "Minimum ground slope in degrees required to start sledding on landing.",
                new AcceptableValueRange<float>(0f, 45f)));

        SledGroundClearance = config.Bind(
            "Physics",
            nameof(SledGroundClearance),
            0f,
            new ConfigDescription(
                "Target height of the player's feet above the slope while sledding (meters). 0 = full contact.",
                new AcceptableValueRange<float>(0f, 0.6f)));

        EnableWaterSledding = config.Bind(
            "Physics",
            nameof(EnableWaterSledding),
            true,
            "Allow sledding across water when moving fast enough.");

        WaterSledMinSpeed = config.Bind(
            "Physics",
            nameof(WaterSledMinSpeed),
            6f,
            new ConfigDescription(
                "Minimum speed (m/s) to START water skim. Clamped up to WaterSledSustainSpeed so skim cannot engage below the cancel floor.",
                new AcceptableValueRange<float>(0.5f, 20f)));

        WaterSledSustainSpeed = config.Bind(
            "Physics",
            nameof(WaterSledSustainSpeed),
            6f,
            new ConfigDescription(
                "ONLY water speed restriction while skimming: end skim when horizontal speed falls below this (m/s). Default 6. Short flicker grace only — cancel should read ~6, not ~3.",
                new AcceptableValueRange<float>(2f, 25f)));

        WaterSledFriction = config.Bind(
            "Physics",
            nameof(WaterSledFriction),
            0.4f,
            new ConfigDescription(
                "Friction while skimming water only (not multiplied by OceanFriction). Lower = longer skim. No W-propulsion on water — skim must coast in.",
                new AcceptableValueRange<float>(0.05f, 2f)));

        MinimumSledSpeed = config.Bind(
            "Physics",
            nameof(MinimumSledSpeed),
            4f,
            new ConfigDescription(
                "Reference horizontal speed (m/s) for camera shake and collision recovery. Slowing down or stopping on land never dismounts the rider; stamina continues to drain until exhaustion.",
                new AcceptableValueRange<float>(0f, 20f)));

        BaseAcceleration = config.Bind(
            "Physics",
            nameof(BaseAcceleration),
            10f,
            new ConfigDescription(
                "Slope pull strength (~10 ≈ gravity). Higher = faster coast on the same hill.",
                new AcceptableValueRange<float>(1f, 100f)));

        MaximumSpeed = config.Bind(
            "Physics",
            nameof(MaximumSpeed),
            0f,
            new ConfigDescription(
                "Optional safety speed cap in m/s. 0 = disabled — speed follows slope steepness and terrain friction.",
                new AcceptableValueRange<float>(0f, 80f)));

        WoodSoftCoastMin = config.Bind(
            "Physics",
            nameof(WoodSoftCoastMin),
            18f,
            new ConfigDescription(
                "Legacy. Max speed uses [ShieldCoastSpeeds] Prefab_Skill0 / Prefab_Skill100 instead.",
                new AcceptableValueRange<float>(8f, 40f)));

        WoodSoftCoastMax = config.Bind(
            "Physics",
            nameof(WoodSoftCoastMax),
            25f,
            new ConfigDescription(
                "Legacy. Max speed uses [ShieldCoastSpeeds] Prefab_Skill0 / Prefab_Skill100 instead.",
                new AcceptableValueRange<float>(10f, 50f)));

        MinBlockSkillSpeedScale = config.Bind(
            "Physics",
            "BlockSkillSpeedScaleMin",
            1.35f,
            new ConfigDescription(
                "Legacy unused. Blocking only sets max speed via [ShieldCoastSpeeds].",
                new AcceptableValueRange<float>(0.35f, 3f)));

        MaxBlockSkillSpeedScale = config.Bind(
            "Physics",
            "BlockSkillSpeedScaleMax",
            1.9f,
            new ConfigDescription(
                "Legacy unused. Blocking only sets max speed via [ShieldCoastSpeeds].",
                new AcceptableValueRange<float>(1.0f, 3f)));

        GravityMultiplier = config.Bind(
            "Physics",
            nameof(GravityMultiplier),
            1f,
            new ConfigDescription(
                "Multiplier applied to downhill gravity acceleration.",
                new AcceptableValueRange<float>(0.1f, 5f)));

        FrictionMultiplier = config.Bind(
            "Physics",
            nameof(FrictionMultiplier),
            1f,
            new ConfigDescription(
                "Global friction multiplier. Always applied (including downhill). Free-coast uses a lighter fraction so glide stays long; braking uses full strength. Biome/shield frictions still scale with this.",
                new AcceptableValueRange<float>(0.1f, 5f)));

        AirControl = config.Bind(
            "Physics",
            nameof(AirControl),
            0.15f,
            new ConfigDescription(
                "Fraction of ground steering applied while airborne.",
                new AcceptableValueRange<float>(0f, 1f)));

        SteeringStrength = config.Bind(
            "Physics",
            nameof(SteeringStrength),
            4.75f,
            new ConfigDescription(
                "How quickly velocity direction can change while sledding.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        InvertSteering = config.Bind(
            "Physics",
            nameof(InvertSteering),
            false,
            "Swap A/D while sledding. Leave false for natural left/right; enable if steering feels backwards.");

        CameraRelativeSteering = config.Bind(
            "Physics",
            nameof(CameraRelativeSteering),
            true,
            "When true, A/D lean uses screen left/right when the camera has a clear lateral view of the slide; " +
            "sideways freelook and slope-align keep sled/body left/right. Looking against travel stays sled-natural (no lean swap). " +
            "When false, A/D always turn relative to slide direction.");

        BrakeStrength = config.Bind(
            "Physics",
            nameof(BrakeStrength),
            1.5f,
            new ConfigDescription(
                "Extra friction multiplier when holding S.",
                new AcceptableValueRange<float>(0f, 10f)));

        ForwardLeanBonus = config.Bind(
            "Physics",
            nameof(ForwardLeanBonus),
            1.5f,
            new ConfigDescription(
                "Extra acceleration when holding W on real downhill slopes. No effect on flat / near-flat ground (cannot sustain sledding forever with Shift+W).",
                new AcceptableValueRange<float>(0f, 30f)));

        SteeringSpeedFalloff = config.Bind(
            "Physics",
            nameof(SteeringSpeedFalloff),
            0.035f,
            new ConfigDescription(
                "Higher values reduce steering responsiveness at speed.",
                new AcceptableValueRange<float>(0f, 1f)));

        UphillPenalty = config.Bind(
            "Physics",
            nameof(UphillPenalty),
            0.5f,
            new ConfigDescription(
                "Uphill deceleration relative to downhill slope pull (1 = mirror gravity × grade). Scaled by slope steepness. Lower = more climb carry from downhill runs.",
                new AcceptableValueRange<float>(0.25f, 10f)));

        SlopeTransitionRetention = config.Bind(
            "Physics",
            nameof(SlopeTransitionRetention),
            0.9f,
            new ConfigDescription(
                "How much speed to keep when the ground normal changes (valleys / downhill→uphill). 1 = full retain, 0 = raw ProjectOnPlane bleed.",
                new AcceptableValueRange<float>(0f, 1f)));

        FlatDeceleration = config.Bind(
            "Physics",
            nameof(FlatDeceleration),
            8f,
            new ConfigDescription(
                "Deceleration on flat ground (m/s² scale). Free-coast applies a lighter fraction; braking uses full strength.",
                new AcceptableValueRange<float>(0f, 30f)));

        AbsorbDamageToShield = config.Bind(
            "Damage",
            nameof(AbsorbDamageToShield),
            true,
            "When true, fall and impact damage go to shield durability instead of player HP while sledding.");

        EndSledOnCombatHit = config.Bind(
            "Damage",
            nameof(EndSledOnCombatHit),
            true,
            "When true, creature or player attacks knock you off the sled while sledding.");

        StaggerOnCombatHit = config.Bind(
            "Damage",
            nameof(StaggerOnCombatHit),
            true,
            "Apply a stagger when knocked off the sled by a creature or player attack.");

        CombatHitMinDamage = config.Bind(
            "Damage",
            nameof(CombatHitMinDamage),
            1f,
            new ConfigDescription(
                "Minimum damage before a combat hit can knock you off the sled.",
                new AcceptableValueRange<float>(0f, 50f)));

        DamageToDurabilityMultiplier = config.Bind(
            "Damage",
            nameof(DamageToDurabilityMultiplier),
            0.15f,
            new ConfigDescription(
                "Shield durability lost per point of HP damage absorbed while sledding.",
                new AcceptableValueRange<float>(0f, 5f)));

        EnableDurabilityLoss = config.Bind(
            "Durability",
            nameof(EnableDurabilityLoss),
            true,
            "Whether sledding wears down the equipped shield.");

        DurabilityPerMeter = config.Bind(
            "Durability",
            nameof(DurabilityPerMeter),
            0.02f,
            FloatRange(0f, 5f));

        DurabilityPerSecond = config.Bind(
            "Durability",
            nameof(DurabilityPerSecond),
            0.05f,
            FloatRange(0f, 5f));

        LandingDamageMultiplier = config.Bind(
            "Durability",
            nameof(LandingDamageMultiplier),
            1.5f,
            FloatRange(0f, 10f));

        StumbleOnShieldBreak = config.Bind(
            "Durability",
            nameof(StumbleOnShieldBreak),
            true,
            "Apply a stagger when the shield breaks from sledding.");

        SnowFriction = config.Bind(
            "Terrain",
            nameof(SnowFriction),
            0.55f,
            FloatRange(0.1f, 3f, "Snow-surface friction blended with MountainFriction / DeepNorthFriction."));

        IceFriction = config.Bind(
            "Terrain",
            nameof(IceFriction),
            ClimbFrictionScale,
            FloatRange(0.1f, 3f, "Friction on ice sheets / floes (Deep North and mountain ice). Lower = faster than snow."));

        IceSteeringScale = config.Bind(
            "Terrain",
            nameof(IceSteeringScale),
            0.58f,
            FloatRange(0.2f, 1.5f, "A/D turn rate on ice. Lower = slipperier / less handling."));

        GrassFriction = config.Bind(
            "Terrain",
            nameof(GrassFriction),
            0.85f,
            FloatRange(0.1f, 3f));

        BlackForestFriction = config.Bind(
            "Terrain",
            nameof(BlackForestFriction),
            0.95f,
            FloatRange(0.1f, 3f));

        SwampFriction = config.Bind(
            "Terrain",
            nameof(SwampFriction),
            1.45f,
            FloatRange(0.1f, 3f));

        AshlandsFriction = config.Bind(
            "Terrain",
            nameof(AshlandsFriction),
            0.75f,
            FloatRange(0.1f, 3f));

        MountainFriction = config.Bind(
            "Terrain",
            nameof(MountainFriction),
            0.5f,
            FloatRange(0.1f, 3f));

        MeadowsFriction = config.Bind(
            "Terrain",
            nameof(MeadowsFriction),
            1.0f,
            FloatRange(0.1f, 3f));

        MistlandsFriction = config.Bind(
            "Terrain",
            nameof(MistlandsFriction),
            0.9f,
            FloatRange(0.1f, 3f));

        OceanFriction = config.Bind(
            "Terrain",
            nameof(OceanFriction),
            1.2f,
            FloatRange(0.1f, 3f));

        DeepNorthFriction = config.Bind(
            "Terrain",
            nameof(DeepNorthFriction),
            0.5f,
            FloatRange(0.1f, 3f));

        AshlandsDurabilityWearMultiplier = config.Bind(
            "Terrain",
            nameof(AshlandsDurabilityWearMultiplier),
            1.35f,
            FloatRange(1f, 5f));

        EnableShieldSurf = config.Bind(
            "Terrain",
            nameof(EnableShieldSurf),
            true,
            "Reduced friction when sledding on player-built pieces / wood ramps (piece layer, wood WearNTear, ramp-like names).");

        ShieldSurfFriction = config.Bind(
            "Terrain",
            nameof(ShieldSurfFriction),
            0.4f,
            FloatRange(0.1f, 3f, "Friction multiplier on built wood/piece surfaces. Lower = faster (0.4 default)."));

        CollisionSpeedThreshold = config.Bind(
            "Impacts",
            nameof(CollisionSpeedThreshold),
            6f,
            new ConfigDescription(
                "Minimum speed (m/s) before impact camera/audio effects trigger.",
                new AcceptableValueRange<float>(1f, 30f)));

        CollisionSpeedDamageScale = config.Bind(
            "Impacts",
            nameof(CollisionSpeedDamageScale),
            1.25f,
            new ConfigDescription(
                "Impact intensity scale for camera shake and sound.",
                new AcceptableValueRange<float>(0f, 5f)));

        EnableWildlifeImpactKill = config.Bind(
            "Impacts",
            nameof(EnableWildlifeImpactKill),
            true,
            "Instantly kill small wildlife when sledding into them at or above CollisionSpeedThreshold (Boar, Greyling, Neck, Crow, Gull, Hare, Ash crow). Deer are not killed.");

        StaminaMode = config.Bind(
            "Stamina",
            nameof(StaminaMode),
            SledStaminaMode.QualityScaled,
            "Stamina drain behavior while sledding. QualityScaled uses upgrade-adjusted block armor for continuous drain, with no extra activation fee. Constant retains flat continuous drain plus StaminaActivationCost; None disables sled stamina costs. Native jumps still cost stamina.");

        StaminaActivationCost = config.Bind(
            "Stamina",
            nameof(StaminaActivationCost),
            10f,
            FloatRange(0f, 100f));

        StaminaPerSecond = config.Bind(
            "Stamina",
            nameof(StaminaPerSecond),
            1f,
            new ConfigDescription(
                "Base stamina per second during a ride. QualityScaled multiplies this by the armor-based curve; Constant uses this flat rate. 0 disables continuous drain.",
                new AcceptableValueRange<float>(0f, 50f)));

        StaminaWeakestMultiplier = config.Bind(
            "Stamina",
            nameof(StaminaWeakestMultiplier),
            7.0f,
            new ConfigDescription(
                "QualityScaled multiplier at/below the weakest registered shield's quality-1 block armor. Default 7 gives 7 stamina/sec at base rate 1.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        StaminaStrongestMultiplier = config.Bind(
            "Stamina",
            nameof(StaminaStrongestMultiplier),
            1.0f,
            new ConfigDescription(
                "QualityScaled multiplier at/above the strongest registered shield's fully upgraded block armor. Default 1 gives 1 stamina/sec at base rate 1. The armor midpoint gives about 2.65/sec. Blocking skill is excluded from this curve.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        StaminaJumpCost = config.Bind(
            "Stamina",
            nameof(StaminaJumpCost),
            8f,
            FloatRange(0f, 100f));

        EnableParticles = config.Bind(
            "Effects",
            nameof(EnableParticles),
            true);

        EnableCameraEffects = config.Bind(
            "Effects",
            nameof(EnableCameraEffects),
            true,
            "Master switch for sled camera FOV boost, tilt, and shake.");

        EnableSoundEffects = config.Bind(
            "Effects",
            nameof(EnableSoundEffects),
            true,
            "Slide / wind / impact audio while sledding.");

        EnableSpeedometer = config.Bind(
            "Effects",
            nameof(EnableSpeedometer),
            false);

        CameraShakeStrength = config.Bind(
            "Effects",
            nameof(CameraShakeStrength),
            0.1f,
            FloatRange(0f, 2f,
                "Maximum sled camera shake angle in degrees. Scales linearly from zero at MinimumSledSpeed to this amount " +
                "at the sled's speed limit for current Blocking skill (or a lower positive MaximumSpeed cap). " +
                "Requires EnableCameraEffects=true and Valheim camera shake enabled. 0 disables shake during a ride."));

        RiderYawDegrees = config.Bind(
            "Visuals",
            nameof(RiderYawDegrees),
            25f,
            FloatRange(-90f, 90f,
                "Rider turn while sledding, around the center of the feet. Positive = clockwise viewed from above; negative = counterclockwise; 0 = original pose. Visual only; does not change steering."));

        TorsoForwardLeanDegrees = config.Bind(
            "Visuals",
            nameof(TorsoForwardLeanDegrees),
            10f,
            FloatRange(-30f, 45f,
                "Forward bend at the spine while armed or sledding. Positive leans toward the rider's facing direction; negative leans back; " +
                "0 = original torso pose. Leaves hips, legs and feet unchanged."));

        SledBackwardOffset = config.Bind(
            "Visuals",
            nameof(SledBackwardOffset),
            0.25f,
            FloatRange(-0.5f, 0.5f,
                "Sled visual offset in meters relative to its previous position under the feet. Positive moves backward along the " +
                "sled heading; negative moves forward; 0 restores the previous placement. Applies to shields and two-handed weapons while armed or sledding."));

        RiderHeightOffset = config.Bind(
            "Visuals",
            nameof(RiderHeightOffset),
            0.1f,
            FloatRange(-0.25f, 0.5f,
                "Raises the entire riding pose in meters along the character's up direction while armed or sledding. " +
                "Positive raises the body and feet above the sled; negative lowers them; 0 restores the previous height. " +
                "Applies to shields and two-handed weapons. Visual only; does not move the sled or change physics."));

        SpeedFovIncrease = config.Bind(
            "Effects",
            nameof(SpeedFovIncrease),
            8f,
            FloatRange(0f, 30f,
                "Extra FOV (degrees) at full sled speed. Requires EnableCameraEffects=true. Restores when you exit the sled."));

        CameraTiltStrength = config.Bind(
            "Effects",
            nameof(CameraTiltStrength),
            4f,
            FloatRange(0f, 20f,
                "Steer roll (degrees) while sledding. Requires EnableCameraEffects=true."));

        EnableShieldSparks = config.Bind(
            "Effects",
            nameof(EnableShieldSparks),
            true,
            "Spawn brief spark bursts on collisions / wildlife impacts. Also requires EnableParticles.");

        DebugLogging = config.Bind(
            "Debug",
            nameof(DebugLogging),
            false,
            "Write sled diagnostics (activation details, stuck / hitch / shore traces, tick dumps) to the BepInEx log. Leave off for normal play — logging while sledding causes hitches.");

        ShieldWearConfig.Init(config);
        ShieldSpeedConfig.Init(config);
        MigrateLegacyConfig(config);
    }

    private static void MigrateLegacyConfig(ConfigFile config)
    {
        if (ConfigSchemaVersion.Value < 27)
        {
            MigrateRenamedFloat(config, "Physics", "MinBlockSkillSpeedScale", MinBlockSkillSpeedScale);
            MigrateRenamedFloat(config, "Physics", "MaxBlockSkillSpeedScale", MaxBlockSkillSpeedScale);
        }

        if (ConfigSchemaVersion.Value < 2)
        {
            if (ActivationWindow.Value <= 0.6f)
            {
                ActivationWindow.Value = 2.5f;
                Plugin.Log.LogInfo("Shield Sledding: raised ActivationWindow to 2.5s (was too short).");
            }

            if (MinimumSlope.Value >= 10f)
            {
                MinimumSlope.Value = DefaultMinimumSlope;
                Plugin.Log.LogInfo("Shield Sledding: set MinimumSlope to 6°.");
            }
        }

        if (ConfigSchemaVersion.Value < 3)
        {
            if (MinimumSlope.Value > 0f)
            {
                MinimumSlope.Value = DefaultMinimumSlope;
                Plugin.Log.LogInfo("Shield Sledding: set MinimumSlope to 6°.");
            }

            ConfigSchemaVersion.Value = 3;
        }

        if (ConfigSchemaVersion.Value < 4)
        {
            ConfigSchemaVersion.Value = 4;
        }

        if (ConfigSchemaVersion.Value < 5)
        {
            if (SledGroundClearance.Value > 0.1f)
            {
                SledGroundClearance.Value = 0.06f;
                Plugin.Log.LogInfo("Shield Sledding: lowered SledGroundClearance to 0.06m for slope contact.");
            }

            ConfigSchemaVersion.Value = 5;
        }

        if (ConfigSchemaVersion.Value < 6)
        {
            SledGroundClearance.Value = 0f;
            Plugin.Log.LogInfo("Shield Sledding: set SledGroundClearance to 0m for full slope contact.");
            ConfigSchemaVersion.Value = 6;
        }

        if (ConfigSchemaVersion.Value < 7)
        {
            if (DamageToDurabilityMultiplier.Value >= 0.99f)
            {
                DamageToDurabilityMultiplier.Value = 0.15f;
                Plugin.Log.LogInfo("Shield Sledding: lowered DamageToDurabilityMultiplier to 0.15 (was melting shields).");
            }

            ConfigSchemaVersion.Value = 7;
        }

        if (ConfigSchemaVersion.Value < 8)
        {
            ConfigSchemaVersion.Value = 8;
        }

        if (ConfigSchemaVersion.Value < 9)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v9 — removed legacy collision/ghost options.");
            ConfigSchemaVersion.Value = 9;
        }

        if (ConfigSchemaVersion.Value < 10)
        {
            Plugin.Log.LogInfo(
                "Shield Sledding: config v10 — simplified damage toggle and per-shield speed entries in [ShieldSpeeds].");
            ConfigSchemaVersion.Value = 10;
        }

        if (ConfigSchemaVersion.Value < 11)
        {
            if (MaximumSpeed.Value >= 20f)
            {
                MaximumSpeed.Value = 13f;
            }

            if (BaseAcceleration.Value >= 16f)
            {
                BaseAcceleration.Value = 10f;
            }

            if (ForwardLeanBonus.Value >= 3f)
            {
                ForwardLeanBonus.Value = 1.5f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v11 — lowered default speeds and removed stats section.");
            ConfigSchemaVersion.Value = 11;
        }

        if (ConfigSchemaVersion.Value < 12)
        {
            if (MaximumSpeed.Value <= 13.5f)
            {
                MaximumSpeed.Value = 10f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v12 — ShieldBanded baseline 10 m/s, tier scaling, Blocking skill affects speed.");
            ConfigSchemaVersion.Value = 12;
        }

        if (ConfigSchemaVersion.Value < 13)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v13 — Blocking skill scales 80% to 100% of max speed (10 m/s on banded at skill 100).");
            ConfigSchemaVersion.Value = 13;
        }

        if (ConfigSchemaVersion.Value < 14)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v14 — uniform sled speed; shield tier affects durability wear ([ShieldWear]).");
            ConfigSchemaVersion.Value = 14;
        }

        if (ConfigSchemaVersion.Value < 15)
        {
            ResetObsoleteSpeedConfig(config);
            Plugin.Log.LogInfo("Shield Sledding: config v15 — cleared obsolete [ShieldSpeeds] values. Speed is uniform; edit [ShieldWear] only.");
            ConfigSchemaVersion.Value = 15;
        }

        if (ConfigSchemaVersion.Value < 16)
        {
            MaximumSpeed.Value = 0f;
            Plugin.Log.LogInfo("Shield Sledding: config v16 — slope-natural speed (MaximumSpeed 0 = no cap; speed follows hill steepness).");
            ConfigSchemaVersion.Value = 16;
        }

        if (ConfigSchemaVersion.Value < 17)
        {
            ResetObsoleteSpeedConfig(config);
            ShieldWearConfig.MigrateLegacyWearDefaults(config);
            Plugin.Log.LogInfo("Shield Sledding: config v17 — updated [ShieldWear] defaults; use ShieldSurfer.cfg only.");
            ConfigSchemaVersion.Value = 17;
        }

        if (ConfigSchemaVersion.Value < 18)
        {
            if (MinimumSlope.Value < 12f)
            {
                MinimumSlope.Value = DefaultMinimumSlope;
                Plugin.Log.LogInfo("Shield Sledding: restored MinimumSlope to 6° — flat ground cannot start sledding.");
            }

            ConfigSchemaVersion.Value = 18;
        }

        if (ConfigSchemaVersion.Value < 19)
        {
            if (MinimumSlope.Value < 12f)
            {
                MinimumSlope.Value = DefaultMinimumSlope;
                Plugin.Log.LogInfo("Shield Sledding: set MinimumSlope to 6° (flat ground cannot start sledding).");
            }
            ConfigSchemaVersion.Value = 19;
        }

        if (ConfigSchemaVersion.Value < 20)
        {
            if (UphillPenalty.Value >= 2.9f)
            {
                UphillPenalty.Value = 1f;
                Plugin.Log.LogInfo("Shield Sledding: lowered UphillPenalty to 1 (was stopping hard on climbs; now grade-scaled).");
            }
            ConfigSchemaVersion.Value = 20;
        }

        if (ConfigSchemaVersion.Value < 21)
        {
            ShieldWearConfig.MigrateWoodWearDefault(config);
            Plugin.Log.LogInfo("Shield Sledding: config v21 — ShieldWood wear default 6.00 (2× prior); [ShieldWear] range max 10.");
            ConfigSchemaVersion.Value = 21;
        }

        if (ConfigSchemaVersion.Value < 22)
        {
            ShieldWearConfig.MigrateEarlyShieldWearDoubling(config);
            Plugin.Log.LogInfo("Shield Sledding: config v22 — early shield wear (Wood→Banded) defaults doubled.");
            ConfigSchemaVersion.Value = 22;
        }

        if (ConfigSchemaVersion.Value < 23)
        {
            ShieldWearConfig.MigrateTowerWearAdvantage(config);
            Plugin.Log.LogInfo("Shield Sledding: config v23 — tower shields wear slower than matching non-tower boards.");
            ConfigSchemaVersion.Value = 23;
        }

        if (ConfigSchemaVersion.Value < 24)
        {
            if (Mathf.Approximately(MinimumSlope.Value, 12f))
            {
                MinimumSlope.Value = DefaultMinimumSlope;
                Plugin.Log.LogInfo("Shield Sledding: config v24 — MinimumSlope default 6°.");
            }
            else
            {
                Plugin.Log.LogInfo("Shield Sledding: config v24 — MinimumSledSpeed added (default 2 m/s to stay sledding).");
            }

            ConfigSchemaVersion.Value = 24;
        }

        if (ConfigSchemaVersion.Value < 25)
        {
            if (Mathf.Approximately(MinBlockSkillSpeedScale.Value, 0.8f))
            {
                MinBlockSkillSpeedScale.Value = 1f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v25 — Blocking skill speed scale 1.0 at skill 0 → 1.7 at skill 100.");
            ConfigSchemaVersion.Value = 25;
        }

        if (ConfigSchemaVersion.Value < 26)
        {
            if (Mathf.Approximately(MinBlockSkillSpeedScale.Value, 1f))
            {
                MinBlockSkillSpeedScale.Value = 0.8f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v26 — Blocking skill speed scale 0.80 at skill 0 → 1.7 at skill 100.");
            ConfigSchemaVersion.Value = 26;
        }

        if (ConfigSchemaVersion.Value < 27)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v27 — renamed Blocking skill scales to BlockSkillSpeedScaleMin / BlockSkillSpeedScaleMax (kept adjacent in config UI).");
            ConfigSchemaVersion.Value = 27;
        }

        if (ConfigSchemaVersion.Value < 28)
        {
            if (Mathf.Approximately(SteeringStrength.Value, 2.5f))
            {
                SteeringStrength.Value = 4.75f;
            }

            if (Mathf.Approximately(SteeringSpeedFalloff.Value, 0.08f))
            {
                SteeringSpeedFalloff.Value = 0.035f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v28 — stronger default steering; softer rock/obstacle sled collisions.");
            ConfigSchemaVersion.Value = 28;
        }

        if (ConfigSchemaVersion.Value < 29)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v29 — aggressive rock skim (pass-through low obstacles; heightmap ride plane).");
            ConfigSchemaVersion.Value = 29;
        }

        if (ConfigSchemaVersion.Value < 30)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v30 — fixed canopy/roof upward snaps; restored water skim ground.");
            ConfigSchemaVersion.Value = 30;
        }

        if (ConfigSchemaVersion.Value < 31)
        {
            if (Mathf.Approximately(WaterSledMinSpeed.Value, 6f))
            {
                WaterSledMinSpeed.Value = 3.5f;
            }

            if (Mathf.Approximately(WaterSledFriction.Value, 0.35f))
            {
                WaterSledFriction.Value = 0.22f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v31 — water skim latch/hysteresis; lower engage speed; fixed water friction.");
            ConfigSchemaVersion.Value = 31;
        }

        if (ConfigSchemaVersion.Value < 32)
        {
            if (Mathf.Approximately(ShieldSurfFriction.Value, 0.65f))
            {
                ShieldSurfFriction.Value = 0.4f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v32 — water skim blocks shore terrain; faster wood/piece ramp friction.");
            ConfigSchemaVersion.Value = 32;
        }

        if (ConfigSchemaVersion.Value < 33)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v33 — wood ramp lock (no micro-bounce); solid collision inside dungeons.");
            ConfigSchemaVersion.Value = 33;
        }

        if (ConfigSchemaVersion.Value < 34)
        {
            if (Mathf.Approximately(WaterSledFriction.Value, 0.22f))
            {
                WaterSledFriction.Value = 0.48f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v34 — water skim rides live wave height; higher water friction + sustain speed.");
            ConfigSchemaVersion.Value = 34;
        }

        if (ConfigSchemaVersion.Value < 35)
        {
            if (Mathf.Approximately(WaterSledMinSpeed.Value, 3.5f))
            {
                WaterSledMinSpeed.Value = 5.5f;
            }

            if (Mathf.Approximately(WaterSledSustainSpeed.Value, 5f))
            {
                WaterSledSustainSpeed.Value = 6.5f;
            }

            if (Mathf.Approximately(WaterSledFriction.Value, 0.48f) || Mathf.Approximately(WaterSledFriction.Value, 0.22f))
            {
                WaterSledFriction.Value = 0.55f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v35 — no water W-propulsion; harder skim engage/decay; soft particle spray.");
            ConfigSchemaVersion.Value = 35;
        }

        if (ConfigSchemaVersion.Value < 36)
        {
            if (Mathf.Approximately(WaterSledMinSpeed.Value, 5.5f))
            {
                WaterSledMinSpeed.Value = 4.5f;
            }

            if (Mathf.Approximately(WaterSledSustainSpeed.Value, 6.5f))
            {
                WaterSledSustainSpeed.Value = 5f;
            }

            if (Mathf.Approximately(WaterSledFriction.Value, 0.55f))
            {
                WaterSledFriction.Value = 0.4f;
            }

            if (Mathf.Approximately(MinimumSledSpeed.Value, 2f))
            {
                MinimumSledSpeed.Value = 0.75f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v36 — softer water coast/exit; end sled when submerged; gentler ground min speed.");
            ConfigSchemaVersion.Value = 36;
        }

        if (ConfigSchemaVersion.Value < 37)
        {
            if (Mathf.Approximately(WaterSledSustainSpeed.Value, 5f))
            {
                WaterSledSustainSpeed.Value = 6f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v37 — water skim sustain/exit near ~6 m/s (no longer cancels around ~4).");
            ConfigSchemaVersion.Value = 37;
        }

        if (ConfigSchemaVersion.Value < 38)
        {
            WaterSledSustainSpeed.Value = 6f;
            if (WaterSledMinSpeed.Value < 6f)
            {
                WaterSledMinSpeed.Value = 6f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v38 — water skim cancel hard-forced to 6 m/s (sole water speed restriction).");
            ConfigSchemaVersion.Value = 38;
        }

        if (ConfigSchemaVersion.Value < 39)
        {
            if (Mathf.Approximately(MinimumSledSpeed.Value, 0.75f))
            {
                MinimumSledSpeed.Value = 2f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v39 — ground min speed default 2 m/s (water cancel stays at 6).");
            ConfigSchemaVersion.Value = 39;
        }

        if (ConfigSchemaVersion.Value < 40)
        {
            if (Mathf.Approximately(UphillPenalty.Value, 1f))
            {
                UphillPenalty.Value = 0.5f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v40 — better downhill→uphill momentum (UphillPenalty 0.5 + SlopeTransitionRetention).");
            ConfigSchemaVersion.Value = 40;
        }

        if (ConfigSchemaVersion.Value < 41)
        {
            if (Mathf.Approximately(MinimumSledSpeed.Value, 2f))
            {
                MinimumSledSpeed.Value = 4f;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v41 — ground min speed default 4 m/s (water cancel stays at 6).");
            ConfigSchemaVersion.Value = 41;
        }

        if (ConfigSchemaVersion.Value < 42)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v42 — InvertSteering + CameraRelativeSteering (natural A/D default).");
            ConfigSchemaVersion.Value = 42;
        }

        if (ConfigSchemaVersion.Value < 43)
        {
            ConfigSchemaVersion.Value = 43;
        }

        if (ConfigSchemaVersion.Value < 44)
        {
            KeyboardShortcut shortcut = ActivationKey.Value;
            if (shortcut.MainKey == KeyCode.G)
            {
                string shortLabel = shortcut.ToString() ?? string.Empty;
                bool isPlainG = shortLabel.IndexOf('+') < 0;
                if (isPlainG)
                {
                    ActivationKey.Value = new KeyboardShortcut(DefaultActivationKey);
                    Plugin.Log.LogInfo("Shield Sledding: config v44 — ActivationKey G -> Y (vanilla 1.0 uses G).");
                }
            }

            ConfigSchemaVersion.Value = 44;
        }

        if (ConfigSchemaVersion.Value < 45)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v45 — IceFriction / IceSteeringScale (faster, slipperier ice).");
            ConfigSchemaVersion.Value = 45;
        }

        if (ConfigSchemaVersion.Value < 46)
        {
            ShieldWearConfig.MigrateShieldRootsToSilverTier(config);
            Plugin.Log.LogInfo("Shield Sledding: config v46 — Shield of Roots wear matches Silver (swamp-tier).");
            ConfigSchemaVersion.Value = 46;
        }

        if (ConfigSchemaVersion.Value < 47)
        {
            if (Mathf.Approximately(MaxBlockSkillSpeedScale.Value, 1.7f))
            {
                MaxBlockSkillSpeedScale.Value = 2.25f;
                Plugin.Log.LogInfo("Shield Sledding: config v47 — BlockSkillSpeedScaleMax raised to 2.25 (was 1.7).");
            }
            Plugin.Log.LogInfo("Shield Sledding: config v47.");
            ConfigSchemaVersion.Value = 47;
        }

        if (ConfigSchemaVersion.Value < 48)
        {
            bool atLegacyBlockScaleMin = Mathf.Approximately(MinBlockSkillSpeedScale.Value, 0.8f) ||
                Mathf.Approximately(MinBlockSkillSpeedScale.Value, 1f);
            bool atLegacyBlockScaleMax = Mathf.Approximately(MaxBlockSkillSpeedScale.Value, 2.25f) ||
                Mathf.Approximately(MaxBlockSkillSpeedScale.Value, 1.7f);
            if (atLegacyBlockScaleMin || atLegacyBlockScaleMax)
            {
                MinBlockSkillSpeedScale.Value = 1.35f;
                MaxBlockSkillSpeedScale.Value = 1.9f;
                Plugin.Log.LogInfo("Shield Sledding: config v48 — BlockSkillSpeedScaleMin/Max → 1.35 / 1.90 (wood soft ~18→25).");
            }

            Plugin.Log.LogInfo("Shield Sledding: config v48 — wood soft speed band; other shields scale from wood.");
            ConfigSchemaVersion.Value = 48;
        }

        if (ConfigSchemaVersion.Value < 49)
        {
            Plugin.Log.LogInfo("Shield Sledding: config v49 — WoodSoftCoastMin/Max (18→25 m/s) drive coast aims.");
            ConfigSchemaVersion.Value = 49;
        }

        if (ConfigSchemaVersion.Value < 50)
        {
            bool prevAutosave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                ConfigEntry<bool> oldSlide = config.Bind(
                    "Effects",
                    "EnableSlideSound",
                    true);
                ConfigEntry<bool> oldWind = config.Bind(
                    "Effects",
                    "EnableWindSound",
                    true);
                ConfigEntry<bool> oldImpact = config.Bind(
                    "Effects",
                    "EnableImpactSound",
                    true);
                EnableSoundEffects.Value = oldSlide.Value || oldWind.Value || oldImpact.Value;
                config.Remove(new ConfigDefinition("Effects", "EnableSlideSound"));
                config.Remove(new ConfigDefinition("Effects", "EnableWindSound"));
                config.Remove(new ConfigDefinition("Effects", "EnableImpactSound"));
                config.Remove(new ConfigDefinition("Effects", "SlideVolumeScale"));
                config.Remove(new ConfigDefinition("Effects", "WindVolumeScale"));
            }
            finally
            {
                config.SaveOnConfigSet = prevAutosave;
            }

            Plugin.Log.LogInfo("Shield Sledding: config v50 — restored single EnableSoundEffects (slide/wind/impact).");
            ConfigSchemaVersion.Value = 50;
        }

        if (ConfigSchemaVersion.Value < 51)
        {
            ShieldSpeedConfig.RemoveObsoleteShieldSpeedsSection(config);
            Plugin.Log.LogInfo("Shield Sledding: config v51 — per-shield coast aims in [ShieldCoastSpeeds] (Prefab_Skill0 / Prefab_Skill100).");
            ConfigSchemaVersion.Value = 51;
        }

        if (ConfigSchemaVersion.Value < 52)
        {
            if (Mathf.Approximately(MinimumSlope.Value, 8f))
            {
                MinimumSlope.Value = DefaultMinimumSlope;
            }

            if (Mathf.Approximately(CameraShakeStrength.Value, 0.2f))
            {
                CameraShakeStrength.Value = 0.1f;
            }

            ConfigSchemaVersion.Value = 52;
        }

        if (ConfigSchemaVersion.Value < 53)
        {
            if (Mathf.Approximately(UphillPenalty.Value, 0.75f))
            {
                UphillPenalty.Value = 0.5f;
            }

            ConfigSchemaVersion.Value = 53;
        }
    }

    private static void MigrateRenamedFloat(
        ConfigFile config,
        string section,
        string oldKey,
        ConfigEntry<float> newEntry)
    {
        ConfigDefinition oldDefinition = new(section, oldKey);
        bool prevAutosave = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            ConfigEntry<float> oldEntry = config.Bind(
                section,
                oldKey,
                float.NegativeInfinity);
            if (!float.IsNegativeInfinity(oldEntry.Value))
            {
                newEntry.Value = oldEntry.Value;
            }

            config.Remove(oldDefinition);
        }
        finally
        {
            config.SaveOnConfigSet = prevAutosave;
        }
    }

    private static void ResetObsoleteSpeedConfig(ConfigFile config)
    {
        for (int i = 0; i < ShieldSpeedRegistry.VanillaShieldPrefabs.Length; i++)
        {
            string id = ShieldSpeedRegistry.VanillaShieldPrefabs[i];
            ConfigEntry<float> entry = config.Bind("ShieldSpeeds", id, 1f);
            if (!Mathf.Approximately(entry.Value, 1f))
            {
                entry.Value = 1f;
                Plugin.Log.LogInfo(
                    $"Shield Sledding: reset obsolete ShieldSpeeds.{id} to 1.0 (unused).");
            }
        }

        ConfigEntry<float> defaultEntry = config.Bind("ShieldSpeeds", "DefaultModdedSpeed", 1f);
        if (!Mathf.Approximately(defaultEntry.Value, 1f))
        {
            defaultEntry.Value = 1f;
        }

        ConfigEntry<string> customEntry = config.Bind("ShieldSpeeds", "CustomModdedSpeeds", string.Empty);
        if (!string.IsNullOrEmpty(customEntry.Value))
        {
            customEntry.Value = string.Empty;
        }
    }
}
