/*
 * Runs one camera-following ambient particle field per map, such as snow, rain, petals or embers.
 * SwitchTo is the entry point: it fades out the running field and picks a material from the map
 * catalog. Create then builds a new GameObject whose ParticleSystem modules are tuned per effect.
 * The static Current always points at the live emitter; a fading one is detached from it and
 * destroys itself later. Each frame LateUpdate re-centres the emitter ahead of the camera, while
 * world-space particles stay where they spawned.
 */
using SeeFight3D.Combat.Fx;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Map-level ambient particle field. A single large box emitter that
    /// keeps itself centred just ahead of the main camera each frame,
    /// spreading its field over the playable area around it.
    /// </summary>
    public sealed class MapAmbientFxEmitter : MonoBehaviour
    {
        /// <summary>
        /// The single live field, compared and replaced by SwitchTo; it is null when no field runs
        /// or after switching to None.
        /// </summary>
        public static MapAmbientFxEmitter Current { get; private set; }

        /// <summary>
        /// Camera transform, resolved on first use in LateUpdate and re-resolved after Unity
        /// reports the cached one as destroyed.
        /// </summary>
        private Transform _follow;
        /// <summary>
        /// The effect this instance was built for, so SwitchTo can skip rebuilding an identical
        /// field.
        /// </summary>
        private MapAmbientFx _fx;

        /// <summary>
        /// Swap the running field to a new map. No-op when already on the
        /// requested fx; fades the outgoing field out rather than snapping.
        /// </summary>
        public static void SwitchTo(MapAmbientFx fx)
        {
            if (Current != null && Current._fx == fx) return;
            // The old field is detached before Current is cleared, so it finishes its fade without
            // being referenced again.
            if (Current != null) Current.FadeOut();
            Current = null;
            if (fx == MapAmbientFx.None) return;

            var catalog = MapCatalog.Load();
            // Embers and LanternMotes use the catalog's ember material; every other effect starts
            // from the particle material. A missing catalog leaves mat null, and the renderer then
            // keeps its default material.
            Material mat = fx == MapAmbientFx.Embers || fx == MapAmbientFx.LanternMotes
                ? (catalog != null ? catalog.emberMaterial : null)
                : (catalog != null ? catalog.particleMaterial : null);
            Create(fx, mat);
        }

        private void FadeOut()
        {
            var ps = GetComponent<ParticleSystem>();
            // StopEmitting, unlike StopEmittingAndClear, lets particles already in flight finish
            // their lives. Passing true also stops child systems such as the rain splash.
            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            var lightning = GetComponent<StormLightning>();
            if (lightning != null) Destroy(lightning);
            // Particles keep simulating until the object is destroyed ten seconds later.
            Destroy(gameObject, 10f);
        }

        public static void Create(MapAmbientFx fx, Material mat)
        {
            var go = new GameObject("MapAmbientFx_" + fx);
            var emitter = go.AddComponent<MapAmbientFxEmitter>();
            emitter._fx = fx;
            Current = emitter;
            var ps = go.AddComponent<ParticleSystem>();
            // Adding a ParticleSystem can start it playing at once. It is stopped and cleared so
            // none of its default particles appear before the modules below are set; Play at the
            // end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The module properties return structs that write through to the system, so assigning
            // fields on these locals configures ps directly.
            var main = ps.main;
            main.loop = true;
            // World simulation space keeps spawned particles in place while LateUpdate moves the
            // emitter, so the field does not slide with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;

            var emission = ps.emission;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;

            var noise = ps.noise;
            noise.enabled = true;

            var col = ps.colorOverLifetime;
            col.enabled = true;

            // shape.position offsets the box from the emitter, which sits on the ground. The
            // emitter is never rotated, so these offsets run along the world axes. At steady state
            // roughly rate × lifetime particles are alive, for example 140 × 9 = 1260 snowflakes,
            // under the 1500 cap.
            if (fx == MapAmbientFx.Snow)
            {
                main.startLifetime = 9f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
                main.startColor = new Color(1f, 1f, 1f, 0.9f);
                emission.rateOverTime = 140f;
                shape.scale = new Vector3(160f, 1f, 160f);
                shape.position = new Vector3(0f, 40f, 30f);
                vel.x = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                // Before noise, a flake living 9 s falls 22.5–40.5 m from its 40 m spawn height.
                vel.y = new ParticleSystem.MinMaxCurve(-4.5f, -2.5f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                noise.strength = 0.6f;
                noise.frequency = 0.25f;
            }
            else if (fx == MapAmbientFx.LanternMotes)
            {
                main.startLifetime = 9f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.78f, 0.35f, 1f), new Color(1f, 0.92f, 0.6f, 1f));
                emission.rateOverTime = 26f;
                shape.scale = new Vector3(150f, 6f, 150f);
                shape.position = new Vector3(0f, 3f, 25f);
                vel.x = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                vel.y = new ParticleSystem.MinMaxCurve(0.25f, 0.8f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                noise.strength = 1.6f;
                noise.frequency = 0.18f;
            }
            else if (fx == MapAmbientFx.Petals)
            {
                main.startLifetime = 10f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
                // Start rotation is in radians, so each petal starts at any angle in a full turn.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.9f, 0.92f, 0.85f), new Color(1f, 1f, 0.96f, 0.85f));
                emission.rateOverTime = 14f;
                // A petal material from Resources overrides the catalog one only when it loads;
                // otherwise petals use the catalog particle material.
                var petal = Resources.Load<Material>("Ambient/M_Petal");
                if (petal != null) mat = petal;
                shape.scale = new Vector3(160f, 1f, 160f);
                shape.position = new Vector3(-20f, 28f, 30f);
                vel.x = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
                vel.y = new ParticleSystem.MinMaxCurve(-1.6f, -0.8f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
                noise.strength = 1.1f;
                noise.frequency = 0.3f;
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            }
            else if (fx == MapAmbientFx.ShoalSpray)
            {
                main.startLifetime = 3.5f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 1f, 1f, 0.75f), new Color(0.8f, 0.96f, 1f, 0.6f));
                emission.rateOverTime = 60f;
                shape.scale = new Vector3(160f, 1f, 160f);
                shape.position = new Vector3(0f, 1.2f, 30f);
                vel.x = new ParticleSystem.MinMaxCurve(5f, 9f);
                vel.y = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                vel.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
                noise.strength = 0.8f;
                noise.frequency = 0.6f;
            }
            else if (fx == MapAmbientFx.Storm)
            {
                main.startLifetime = 1.1f;
                main.startSpeed = 0f;
                // 3200 drops/s × 1.1 s keeps about 3520 alive, so the cap is raised above the
                // default 1500.
                main.maxParticles = 5000;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.78f, 0.84f, 0.92f, 0.38f), new Color(0.7f, 0.76f, 0.86f, 0.22f));
                emission.rateOverTime = 3200f;
                shape.scale = new Vector3(150f, 1f, 150f);
                shape.position = new Vector3(0f, 50f, 25f);
                vel.x = new ParticleSystem.MinMaxCurve(-9f, -6f);
                vel.y = new ParticleSystem.MinMaxCurve(-58f, -46f);
                vel.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
                noise.strength = 0.15f;
                noise.frequency = 0.4f;
                var r = go.GetComponent<ParticleSystemRenderer>();
                // Stretch mode draws each drop as a streak whose length grows with its speed.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.035f;
                r.lengthScale = 1f;
                var splash = new GameObject("RainSplash");
                // Passing false leaves the child at zero local offset, so the splash layer moves
                // with the emitter.
                splash.transform.SetParent(go.transform, false);
                var ps2 = splash.AddComponent<ParticleSystem>();
                ps2.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m2 = ps2.main;
                m2.loop = true;
                m2.simulationSpace = ParticleSystemSimulationSpace.World;
                m2.maxParticles = 1200;
                // The splash cap of 1200 is ample, since 900/s × at most 0.32 s is about 288
                // alive.
                m2.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
                m2.startSpeed = 0f;
                m2.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
                m2.startColor = new Color(0.85f, 0.9f, 0.96f, 0.45f);
                var e2 = ps2.emission;
                e2.rateOverTime = 900f;
                var s2 = ps2.shape;
                s2.shapeType = ParticleSystemShapeType.Box;
                s2.scale = new Vector3(110f, 0.1f, 110f);
                s2.position = new Vector3(0f, 0.25f, 20f);
                var so2 = ps2.sizeOverLifetime;
                so2.enabled = true;
                // Each splash grows from 0.3 to 1.2 times its start size while its alpha drops
                // from 0.9 to 0, so it reads as a spreading ring.
                so2.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.3f, 1f, 1.2f));
                var col2 = ps2.colorOverLifetime;
                col2.enabled = true;
                var grad2 = new Gradient();
                grad2.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                col2.color = grad2;
                var r2 = splash.GetComponent<ParticleSystemRenderer>();
                // mat here is still the catalog particle material, since Storm is not one of the
                // ember-material effects.
                r2.sharedMaterial = mat;
                // HorizontalBillboard lays the splashes flat on the ground instead of facing the
                // camera.
                r2.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                ps2.Play();
                // FadeOut removes this component at once when the field is switched away.
                go.AddComponent<StormLightning>();
            }
            else if (fx == MapAmbientFx.PowderHaze)
            {
                main.startLifetime = 16f;
                main.startSpeed = 0f;
                main.maxParticles = 220;
                main.startSize = new ParticleSystem.MinMaxCurve(22f, 36f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.76f, 0.74f, 0.71f, 0.14f), new Color(0.66f, 0.64f, 0.6f, 0.1f));
                emission.rateOverTime = 5f;
                shape.scale = new Vector3(170f, 2f, 170f);
                shape.position = new Vector3(0f, 4f, 35f);
                vel.x = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                vel.y = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                noise.strength = 0.5f;
                noise.frequency = 0.08f;
                var fxLib = FxLibrary.Load();
                // The smoke material and the FxBuilder.Sheet call are applied together, only when
                // the library and its smoke material exist; otherwise the haze keeps the catalog
                // particle material.
                if (fxLib != null && fxLib.smoke != null)
                {
                    mat = fxLib.smoke;
                    FxBuilder.Sheet(ps);
                }
            }
            else
            {
                // Embers
                main.startLifetime = 7f;
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.55f, 0.2f, 1f), new Color(1f, 0.82f, 0.35f, 1f));
                emission.rateOverTime = 70f;
                shape.scale = new Vector3(160f, 1f, 160f);
                shape.position = new Vector3(0f, 0f, 30f);
                vel.x = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                vel.y = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                noise.strength = 1.2f;
                noise.frequency = 0.4f;
            }

            // Translucent field: fade in over the first part of each
            // particle's life and fade out before dying, so respawns aren't
            // visible as pops.
            var grad = new Gradient();
            // Alpha rises from 0 to 1 over the first 15% of life and falls back to 0 over the last
            // 25%. For snow's 9 s that is a 1.35 s fade-in and a fade-out from 6.75 s.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (mat != null) renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Every field is set to Billboard first, so Storm has to set Stretch again or its rain
            // would render as plain billboards.
            if (fx == MapAmbientFx.Storm)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.035f;
                renderer.lengthScale = 1f;
            }

            ps.Play();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so a camera moved in Update is already in its new
        /// place here.
        /// </summary>
        private void LateUpdate()
        {
            if (_follow == null)
            {
                var cam = Camera.main;
                // With no main camera the emitter stays where it is and tries again next frame.
                if (cam == null) return;
                _follow = cam.transform;
            }

            // Keep the field centred on the ground plane 20m ahead of the
            // camera along its flattened heading.
            var p = _follow.position;
            var heading = _follow.forward;
            heading.y = 0f;
            // For example, a camera at (10, 15, 0) facing (0, -0.6, 0.8) flattens to heading (0,
            // 0, 1) and puts the emitter at (10, 0, 20). If the camera looks straight down, the
            // heading normalizes to zero and the field centres directly below it.
            transform.position = new Vector3(p.x, 0f, p.z) + heading.normalized * 20f;
        }
    }
}
