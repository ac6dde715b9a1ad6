// Stand-in for the Unity engine: ParticleSystem and its modules keep what is set; no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        bool _playing, _emitting;
        float _time;

        // Modules are classes kept per system (Unity's are structs over the system: the same for callers).
        MainModule _main; EmissionModule _emission; ShapeModule _shape; ColorOverLifetimeModule _col;
        SizeOverLifetimeModule _sol; VelocityOverLifetimeModule _vol; NoiseModule _noise; TextureSheetAnimationModule _tsa;
        RotationOverLifetimeModule _rol; LimitVelocityOverLifetimeModule _lvol; ForceOverLifetimeModule _fol;

        static T Own<T>(ref T m) where T : Module, new() => m ??= new T();
        public MainModule main => Own(ref _main);
        public EmissionModule emission => Own(ref _emission);
        public ShapeModule shape => Own(ref _shape);
        public ColorOverLifetimeModule colorOverLifetime => Own(ref _col);
        public SizeOverLifetimeModule sizeOverLifetime => Own(ref _sol);
        public VelocityOverLifetimeModule velocityOverLifetime => Own(ref _vol);
        public NoiseModule noise => Own(ref _noise);
        public TextureSheetAnimationModule textureSheetAnimation => Own(ref _tsa);
        public RotationOverLifetimeModule rotationOverLifetime => Own(ref _rol);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Own(ref _lvol);
        public ForceOverLifetimeModule forceOverLifetime => Own(ref _fol);

        public bool isPlaying => _playing;
        public bool isEmitting => _emitting;
        public float time { get => _time; set => _time = value; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = _emitting = true; ForChildren(withChildren, p => p.Play(false)); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { _playing = _emitting = false; ForChildren(withChildren, p => p.Stop(false, stopBehavior)); }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { _emitting = false; ForChildren(withChildren, p => p.Pause(false)); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { ForChildren(withChildren, p => p.Clear(false)); }
        /// <summary>
        /// This adds nothing here, while Unity emits count particles at once.
        /// </summary>
        public void Emit(int count) { }
        public new bool IsAlive() => IsAlive(true);
        /// <summary>
        /// This gives the playing flag here and ignores withChildren. Unity reports true while the
        /// system is still emitting or has live particles, and with withChildren true it also
        /// counts the children's particles.
        /// </summary>
        public new bool IsAlive(bool withChildren) => _playing;
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// Only time moves here, and withChildren and fixedTimeStep are ignored, while Unity also
        /// advances the particles and leaves the system paused. For example, Simulate(1) sets time
        /// to 1, and Simulate(0.5, true, false) then makes it 1.5, because restart false adds t
        /// instead of setting it.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { _time = restart ? t : _time + t; }

        void ForChildren(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren || transform == null) return;
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (!ReferenceEquals(p, this)) act(p);
        }

        public abstract class Module
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public sealed class MainModule : Module
        {
            public MainModule() { enabled = true; }
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSize { get; set; } = 1f;
            /// <summary>
            /// Here this value is kept apart from startSize. In Unity the multiplier is tied to
            /// startSize, and for a constant curve it is that constant.
            /// </summary>
            public float startSizeMultiplier { get; set; } = 1f;
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemStopAction stopAction { get; set; }
        }

        [Serializable]
        public sealed class EmissionModule : Module
        {
            Burst[] _bursts = new Burst[0];
            public EmissionModule() { enabled = true; }
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
            public void SetBursts(Burst[] bursts, int size) { _bursts = new Burst[size]; if (bursts != null) Array.Copy(bursts, _bursts, Math.Min(size, bursts.Length)); }
        }

        [Serializable]
        public sealed class ShapeModule : Module
        {
            public ShapeModule() { enabled = true; }
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public sealed class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public sealed class VelocityOverLifetimeModule : Module
        {
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
            public MinMaxCurve radial { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
        }

        [Serializable]
        public sealed class NoiseModule : Module
        {
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
        }

        [Serializable]
        public sealed class TextureSheetAnimationModule : Module
        {
            public ParticleSystemAnimationMode mode { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public float cycleCount { get; set; } = 1f;
        }

        [Serializable]
        public sealed class RotationOverLifetimeModule : Module
        {
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public float drag { get; set; }
        }

        [Serializable]
        public sealed class ForceOverLifetimeModule : Module
        {
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            /// A constant, two constants (min, max) or a curve scaled by a multiplier.
            float _min, _max, _multiplier;
            AnimationCurve _curve;
            public float constant { get => _max; set => _max = value; }
            public AnimationCurve curve { get => _curve; set => _curve = value; }
            public MinMaxCurve(float constant) : this() { _max = constant; }
            public MinMaxCurve(float min, float max) : this() { _min = min; _max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { _multiplier = multiplier; _curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Color _min;
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; _min = min; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }
    }
}
