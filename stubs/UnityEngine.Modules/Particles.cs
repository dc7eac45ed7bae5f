// Stand-in for the Unity engine's particle system: ParticleSystem with its main/emission/shape/colorOverLifetime
// modules (struct views whose setters store into the system, as in the engine), Burst, MinMaxCurve,
// MinMaxGradient, Gradient and ParticleSystemRenderer. Nothing is simulated or drawn; a system knows whether it
// is playing, how long it has run (Simulate) and whether it was cleared.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each module getter builds a new struct around the owning system, so any copy of a module
    /// stays live and its setters write the system's private fields. Play, Stop and Simulate then
    /// go over the system, and with withChildren over every ParticleSystem below it, changing only
    /// flags and the time counter.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Holds only a single constant, unlike Unity's MinMaxCurve, which also has curve and
        /// random-between modes.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            /// <summary>
            /// Unity refuses a new duration while the system is playing and logs an error; this
            /// stub stores it at any time.
            /// </summary>
            public float duration { get => system.duration; set => system.duration = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => system.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float angle { get => system.shapeAngle; set => system.shapeAngle = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.colorOverLifetime_; set => system.colorOverLifetime_ = value; }
        }

        // Module state, as the engine's defaults.
        private float duration = 5f;
        private bool loop = true;
        private MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f;
        private MinMaxGradient startColor = Color.white, colorOverLifetime_ = Color.white;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private bool emissionEnabled = true, shapeEnabled = true, colorOverLifetimeEnabled;
        private Burst[] bursts = Array.Empty<Burst>();
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeAngle = 25f, shapeRadius = 1f;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        /// <summary>Seconds the system has run since it was last restarted or cleared (advanced by Simulate).</summary>
        public float time { get; set; }
        /// <summary>Stand-in state: true once Stop(..., StopEmittingAndClear) removed all particles, until the next Play.</summary>
        public bool cleared { get; private set; } = true;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.isPlaying = ps.isEmitting = true; ps.cleared = false; }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.isPlaying = ps.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.cleared = true; ps.time = 0f; }
            }
        }
        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true);
        /// <summary>
        /// Unity's Simulate also takes a fixedTimeStep argument, which this stub lacks; here t is
        /// added to time in one step, so Simulate(1) then Simulate(0.5f, true, false) gives time
        /// 1.5.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            // As in the engine, simulating leaves the system paused at the simulated time.
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (restart) ps.time = 0f;
                ps.time += t;
                ps.isPlaying = ps.isEmitting = false;
                ps.cleared = false;
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren && transform != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }
}
