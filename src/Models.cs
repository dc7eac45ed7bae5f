/*
 * Plain data types for the sledding code: enums for sled state, end reasons and stamina modes, and
 * value structs for a physics step result, a ground probe sample, a run's statistics and a timed
 * pose frame.
 */
using UnityEngine;

namespace ShieldSledding
{
    /// <summary>
    /// SledState and SledStaminaMode are public, while the other types here are internal to the
    /// assembly.
    /// </summary>
    public enum SledState
    {
        Idle,
        Armed,
        Sledding
    }

    internal enum SledEndReason
    {
        Manual,
        Water,
        Death,
        ShieldBroken,
        CombatHit,
        TooSlow,
        Stuck,
        Exhausted,
        ActivationReversal
    }

    /// <summary>
    /// Holds a GroundSample by value, so copying a PhysicsResult also copies its ground data.
    /// </summary>
    internal struct PhysicsResult
    {
        public float HorizontalSpeed;
        public float LandingImpact;
        public bool OnGround;
        public GroundSample Ground;
        public Vector3 Velocity;
    }

    internal struct GroundSample
    {
        public Vector3 Point;
        public Vector3 Normal;
        public Collider Collider;
        public float SlopeAngle;
        public Vector3 Downhill;
        public Vector3 SlopeDown;
        public Heightmap.Biome Biome;
        public bool IsWaterSurface;
        public float WaterSurfaceY;
    }

    internal struct SledRunRecord
    {
        public float Distance;
        public float MaxSpeed;
        public float LongestJump;
        public string TimestampUtc;
    }

    public enum SledStaminaMode
    {
        None,
        Constant,
        ActivationOnly,
        JumpBurst,
        QualityScaled
    }

    internal struct GhostFrame
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float Time;
    }
}
