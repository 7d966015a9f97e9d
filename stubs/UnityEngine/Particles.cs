// Stand-in for the Unity engine's particle system (ParticleSystem and its modules, MinMaxCurve,
// MinMaxGradient, Gradient, AnimationCurve, ParticleSystemRenderer), written from how the game calls
// them. Nothing is simulated or drawn: the modules keep their values; particleCount is the count given
// to SetParticles, or while emitting, what the emission rate has produced within one lifetime.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Play, Stop and SetParticles set three private fields (playing, playedAt, setCount), and
    /// isPlaying, isEmitting and particleCount read them, so the reported state depends only on
    /// those calls and Time.time; the modules just hold values, and reading main, Play and Stop are
    /// the calls that attach a renderer.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Box }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class AnimationCurve
    {
        public readonly float timeStart, valueStart, timeEnd, valueEnd;
        AnimationCurve(float t0, float v0, float t1, float v1) { timeStart = t0; valueStart = v0; timeEnd = t1; valueEnd = v1; }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            internal float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = new Color(1, 1, 1, 1); this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public Color32 startColor;
        }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5;
            public MinMaxCurve startSpeed { get; set; } = 5;
            public MinMaxCurve startSize { get; set; } = 1;
            public MinMaxGradient startColor { get; set; } = new Color(1, 1, 1, 1);
            public MinMaxCurve gravityModifier { get; set; } = 0;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1;
            public float radiusThickness { get; set; } = 1;
            public Vector3 scale { get; set; } = new Vector3(1, 1, 1);
            public Vector3 rotation { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        readonly MainModule mainModule = new MainModule();
        public MainModule main { get { EnsureRenderer(); return mainModule; } }
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        // A new system plays from its creation, as playOnAwake is set by default.
        bool playing = true;
        float playedAt = Time.time;
        int setCount;

        /// <summary>
        /// The engine gives every particle system a renderer. The object model has no hook for that, so the
        /// renderer is added when the system is first used (the callers stop, play or set it up before
        /// asking for its renderer).
        /// </summary>
        void EnsureRenderer() { if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        public bool isPlaying => playing;
        public bool isEmitting => playing && emission.enabled;
        public void Play() { EnsureRenderer(); if (!playing) { playing = true; playedAt = Time.time; } }
        /// <summary>
        /// withChildren is ignored, whereas the engine also stops child particle systems when it is
        /// true.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            EnsureRenderer();
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) setCount = 0;
        }
        public void SetParticles(Particle[] particles, int size) => setCount = Math.Max(0, Math.Min(size, Math.Min(particles.Length, mainModule.maxParticles)));

        public int particleCount
        {
            get
            {
                // A stopped system drops at once to setCount, whereas the engine's StopEmitting
                // lets live particles run out their lifetimes.
                if (!playing || !emission.enabled) return setCount;
                // The engine counts live particles; here emission is taken as steady: with
                // rateOverTime 10 and startLifetime 5, two seconds after Play gives setCount + 20,
                // and from five seconds on setCount + 50, capped by maxParticles.
                float alive = Mathf.Min(Time.time - playedAt, mainModule.startLifetime.constant);
                return Math.Min(mainModule.maxParticles, setCount + (int)(emission.rateOverTime.constant * alive));
            }
        }
    }
}
