/*
 * Builds and tunes Unity particle systems and point lights in code so that all effects share one
 * set of defaults. Make creates a stopped, non-looping child system that has no continuous
 * emission, no emitter shape and only sets up a billboard renderer. The other helpers each switch
 * on or overwrite one module of a system from Make, so calls can be chained in any order before
 * playback. Looping wraps Make for world-space, continuously running systems, and FlashLight
 * returns a light that stays dark until the caller turns it on.
 */
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Small helpers that create and configure particle systems and flash lights from code,
    /// so every effect is built from the same settings.
    /// </summary>
    public static class FxBuilder
    {
        /// <summary>
        /// Creates a GameObject named name under parent, keeping its local pose, and returns a
        /// system that emits nothing until Burst or an emission rate is set.
        /// </summary>
        public static ParticleSystem Make(Transform parent, string name, Material mat, bool simulateInWorldSpace = false,
                                          Quaternion? localRot = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (localRot.HasValue) go.transform.localRotation = localRot.Value;
            var ps = go.AddComponent<ParticleSystem>();
            // Unity rejects duration changes while a system is playing, so the system is stopped
            // and cleared before the main module is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake     = false;
            main.loop            = false;
            main.duration        = 1f;
            main.simulationSpace = simulateInWorldSpace ? ParticleSystemSimulationSpace.World
                                            : ParticleSystemSimulationSpace.Local;
            main.scalingMode     = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles    = 200;
            var em = ps.emission;
            // A zero rate leaves bursts as the only source of particles, and turning the shape off
            // makes every particle start at the object's origin.
            em.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial        = mat;
            r.renderMode            = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows        = false;
            r.sortMode              = ParticleSystemSortMode.Distance;
            r.minParticleSize       = 0f;
            // Clamps the on-screen size to at most three times the viewport, so close-up particles
            // cannot flood the screen.
            r.maxParticleSize       = 3f;
            return ps;
        }

        /// <summary>
        /// Each tuple is a (min, max) range that Unity samples per particle; start rotation is
        /// random over a full turn in radians. The system must be stopped, because the duration is
        /// changed here.
        /// </summary>
        public static void Burst(ParticleSystem ps, int count, (float, float) life,
                                 (float, float) speed, (float, float) size, Color color)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.Item1, life.Item2);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(speed.Item1, speed.Item2);
            main.startSize     = new ParticleSystem.MinMaxCurve(size.Item1, size.Item2);
            main.startColor    = color;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // The duration follows the longest lifetime but never drops below 0.1 s, so life
            // (0.05, 0.08) gives 0.1 and life (0.5, 1.2) gives 1.2.
            main.duration      = Mathf.Max(0.1f, life.Item2);
            var em = ps.emission;
            // A single burst fires at time zero; count is cast to short and so must stay within
            // its range.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
        }

        public static void Shape(ParticleSystem ps, ParticleSystemShapeType type,
                                 float angle = 25f, float radius = 0.5f)
        {
            var shape = ps.shape;
            shape.enabled     = true;
            shape.shapeType   = type;
            shape.angle       = angle;
            shape.radius      = radius;
            shape.radiusThickness = 1f;
        }

        public static void SizeOverLife(ParticleSystem ps, float from, float to)
        {
            var m = ps.sizeOverLifetime;
            m.enabled = true;
            // The curve multiplies start size; with from 0.5 and to 2 the middle key at 35% of
            // life is 0.5 + 0.6 × 1.5 = 1.4, so growth is fast early and slower later.
            m.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, from),
                                    new Keyframe(0.35f, Mathf.Lerp(from, to, 0.6f)),
                                    new Keyframe(1f, to)));
        }

        public static void FadeOut(ParticleSystem ps, Color start, Color end, float peak = 0.02f)
        {
            var m = ps.colorOverLifetime;
            m.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to full by peak (2% of life by default), eases to 0.7 at 55% and
            // reaches 0 at death, while the colour blends from start to end.
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, peak),
                        new GradientAlphaKey(0.7f, 0.55f),
                        new GradientAlphaKey(0f, 1f) });
            m.color = g;
        }

        public static void Gravity(ParticleSystem ps, float g)
        {
            var main = ps.main;
            main.gravityModifier = g;
        }

        public static void Drag(ParticleSystem ps, float dampen)
        {
            var m = ps.limitVelocityOverLifetime;
            m.enabled = true;
            // Speed above 0.5 is reduced each frame by the dampen fraction, which acts as drag.
            m.limit = 0.5f;
            m.dampen = dampen;
        }

        public static void Wind(ParticleSystem ps, Vector3 force)
        {
            var f = ps.forceOverLifetime;
            f.enabled = true;
            // The force is a constant applied in world axes, so it pushes the same way however the
            // emitter is turned.
            f.space = ParticleSystemSimulationSpace.World;
            f.x = force.x;
            f.y = force.y;
            f.z = force.z;
        }

        public static void Noise(ParticleSystem ps, float strength, float frequency)
        {
            var n = ps.noise;
            n.enabled    = true;
            n.strength   = strength;
            n.frequency  = frequency;
        }

        public static void Spin(ParticleSystem ps, float degreesPerSecond)
        {
            var r = ps.rotationOverLifetime;
            r.enabled = true;
            // Degrees are converted to the radians the module expects, and each particle draws a
            // rate between −d and +d; 90 gives ±1.571 rad/s in either direction.
            r.z = new ParticleSystem.MinMaxCurve(
                -degreesPerSecond * Mathf.Deg2Rad,
                 degreesPerSecond * Mathf.Deg2Rad);
        }

        public static void Sheet(ParticleSystem ps)
        {
            var tsa = ps.textureSheetAnimation;
            tsa.enabled   = true;
            tsa.mode      = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = 2;
            tsa.numTilesY = 2;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // Plays the four tiles of a 2×2 sheet once over each lifetime; the curve ends at 0.999
            // so the last value stays on the final tile.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.999f));
            tsa.cycleCount = 1;
        }

        public static void Stretch(ParticleSystem ps, float velocityScale, float lengthScale)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = velocityScale;
            r.lengthScale = lengthScale;
        }

        public static void Horizontal(ParticleSystem ps)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            // HorizontalBillboard lays particles flat on the XZ plane, and a positive sortingFudge
            // biases them to draw behind other transparent objects.
            r.sortingFudge = 10f;
        }

        public static Light FlashLight(Transform parent, Color c, float range)
        {
            var go = new GameObject("FlashLight", typeof(Light));
            go.transform.SetParent(parent, false);
            var l = go.GetComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range;
            // The light is created dark and disabled, so the caller must enable it and raise
            // intensity to flash.
            l.intensity = 0f; l.shadows = LightShadows.None; l.enabled = false;
            return l;
        }

        public static ParticleSystem Looping(Transform parent, string name, Material mat,
                                             (float, float) life, (float, float) speed,
                                             (float, float) size, Color color)
        {
            // Passing true for world space lets emitted particles stay behind when the parent
            // moves.
            var ps = Make(parent, name, mat, true);
            var main = ps.main;
            main.loop          = true;
            main.duration      = 2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.Item1, life.Item2);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(speed.Item1, speed.Item2);
            main.startSize     = new ParticleSystem.MinMaxCurve(size.Item1, size.Item2);
            main.startColor    = color;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles  = 400;
            var em = ps.emission;
            // With the rate at zero the playing system emits nothing until the caller raises
            // emission.
            em.rateOverTime = 0f;
            ps.Play();
            return ps;
        }
    }
}
