/*
 * Sets a ship's sails on fire for as long as the hull is afloat. Attach adds the component or
 * reuses the one already there, then calls Build with the ship's visual root. Build removes any
 * emitters and light from an earlier build. It then picks out the sail renderers under that root,
 * gives each one a flame emitter and an ember emitter, and adds one point light over all the sails
 * together. Update reads the hull's sunk state every frame, stops or restarts those emitters to
 * match it, and makes the light flicker. Build fills `_systems`, `_light` and `_hull`, and Update
 * reads them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // A ship's sails burn while she is afloat: flames along the sailcloth, embers rising,
    // a flickering orange glow.
    // Anything with a sail-like renderer qualifies, so third-party hulls too.
    public sealed class BurningSails : MonoBehaviour
    {
        /// <summary>
        /// Holds every flame and ember emitter this component has built. Update walks this list
        /// each frame, and the next Build destroys these emitters and clears the list.
        /// </summary>
        private readonly List<ParticleSystem> _systems = new List<ParticleSystem>();
        private Light _light;
        private ShipHullHealth _hull;
        /// <summary>
        /// A phase offset in [0, 10) added to Time.time, so two burning ships do not flicker in
        /// step.
        /// </summary>
        private float _seed;

        public static void Attach(GameObject ship, Transform visual)
        {
            if (Application.isBatchMode || ship == null || visual == null) return;
            // Reusing the component means a second Attach rebuilds the fire instead of adding a
            // second copy of it.
            var burn = ship.GetComponent<BurningSails>();
            if (burn == null) burn = ship.AddComponent<BurningSails>();
            burn.Build(visual);
        }

        private void Build(Transform visual)
        {
            // Old emitters and the old light are removed before anything new is built, so repeated
            // calls to Build never stack effects.
            foreach (var old in _systems)
                if (old != null) Destroy(old.gameObject);
            _systems.Clear();
            if (_light != null) Destroy(_light.gameObject);
            // Can be null. Update then treats the ship as never sunk, so the fire keeps burning.
            _hull = GetComponent<ShipHullHealth>();
            _seed = Random.value * 10f;

            var lib = FxLibrary.Load();
            // When the library or its fire material is missing, nothing is built. `_systems` stays
            // empty and any old light was already destroyed, so Update has nothing to act on.
            if (lib == null || lib.fire == null) return;

            // The box starts with zero size at the visual root's pivot, so that point always stays
            // inside the box as sail bounds are added.
            var bounds = new Bounds(visual.position, Vector3.zero);
            bool any = false;
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!IsSail(r)) continue;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // A renderer named like "sail_rope" passes IsSail but is dropped here.
                if (r.name.ToLowerInvariant().Contains("rope")) continue;
                any = true;
                bounds.Encapsulate(r.bounds);
                AddFlames(r, lib);
            }
            // When no renderer qualifies, no light is made.
            if (!any) return;

            var lightGo = new GameObject("SailFireLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.position = bounds.center + Vector3.up * 2f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.55f, 0.2f);
            // The range follows the diagonal of the combined sail box and is clamped. A diagonal
            // of 30 gives 30, 10 gives 20, and 60 gives 45.
            _light.range = Mathf.Clamp(bounds.size.magnitude, 20f, 45f);
            _light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Matching ignores case. The renderer's own name is checked first, then each shared
        /// material's name, and empty material slots are skipped.
        /// </summary>
        private static bool IsSail(Renderer r)
        {
            var name = r.name.ToLowerInvariant();
            if (name.Contains("sail") || name.Contains("vela")) return true;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                if (m.name.ToLowerInvariant().Contains("sail") || m.name.ToLowerInvariant().Contains("vela"))
                    return true;
            }
            return false;
        }

        // Fire and embers, shaped to the sailcloth and scaled with its size.
        private void AddFlames(Renderer r, FxLibrary lib)
        {
            // The diagonal of the sail's world-space box. It sets both emission rates below.
            float size = r.bounds.size.magnitude;

            var fire = FxBuilder.Make(r.transform, "SailFire", lib.fire, true);
            var fmain = fire.main;
            fmain.scalingMode = ParticleSystemScalingMode.Shape;
            fmain.loop = true;
            fmain.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            fmain.startSize = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
            fmain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            fmain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            fmain.maxParticles = 600;
            fmain.gravityModifier = -0.35f;
            fmain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.75f, 0.3f, 1f), new Color(1f, 0.4f, 0.12f, 1f));

            var emission = fire.emission;
            // Worked values: a size of 10 gives 90 particles per second, 3 gives 27 which is
            // raised to 40, and 30 gives 270 which is capped at 200.
            emission.rateOverTime = Mathf.Clamp(size * 9f, 40f, 200f);

            var sailMesh = r.GetComponent<MeshFilter>();
            // The mesh's bounds are in local space. With Shape scaling, the emission box follows
            // the sail transform's scale. A renderer with no MeshFilter or no mesh gets a 0.1-unit
            // box at its origin instead.
            Bounds b = sailMesh != null && sailMesh.sharedMesh != null
                ? sailMesh.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
            var shape = fire.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.BoxEdge;
            shape.position = b.center;
            shape.scale = b.size;

            // Flames shrink and fade as they rise.
            FxBuilder.SizeOverLife(fire, 1f, 0.3f);
            FxBuilder.FadeOut(fire, new Color(1f, 0.8f, 0.35f, 1f), new Color(0.6f, 0.12f, 0.05f, 0f), 0.08f);
            FxBuilder.Sheet(fire);

            var fireRenderer = fire.GetComponent<ParticleSystemRenderer>();
            // Caps each flame at 12% of the viewport, so flames near the camera stay small on
            // screen.
            fireRenderer.maxParticleSize = 0.12f;

            fire.Play();
            _systems.Add(fire);

            // Embers rise from the same cloth.
            var embers = FxBuilder.Make(r.transform, "SailEmbers", lib.sparks, true);
            var emain = embers.main;
            emain.scalingMode = ParticleSystemScalingMode.Shape;
            emain.loop = true;
            emain.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            emain.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            emain.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.8f);
            emain.maxParticles = 200;
            emain.gravityModifier = -0.25f;
            emain.startColor = new Color(1f, 0.5f, 0.12f, 1f);

            var embed = embers.emission;
            // Embers use a gentler rate. A size of 10 gives 15 per second, and the rate is clamped
            // to between 6 and 40.
            embed.rateOverTime = Mathf.Clamp(size * 1.5f, 6f, 40f);
            var embS = embers.shape;
            embS.enabled = true;
            embS.shapeType = ParticleSystemShapeType.BoxEdge;
            embS.position = b.center;
            embS.scale = b.size;

            // Noise makes the embers drift instead of rising in straight lines.
            var emNoise = embers.noise;
            emNoise.enabled = true;
            emNoise.strength = 0.35f;
            emNoise.frequency = 0.7f;

            FxBuilder.FadeOut(embers, new Color(1f, 0.7f, 0.25f, 1f), new Color(1f, 0.3f, 0.1f, 0f), 0.1f);
            embers.Play();
            _systems.Add(embers);
        }

        // Fire dies with the ship.
        private void Update()
        {
            // A sinking ship stops emitting but lets live particles finish. If IsSunk turns false
            // again, Play restarts the emitters.
            bool sunk = _hull != null && _hull.IsSunk;
            foreach (var ps in _systems)
            {
                if (ps == null) continue;
                if (sunk && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                else if (!sunk && !ps.isEmitting) ps.Play();
            }
            if (_light != null)
            {
                // Adding the sines and the Perlin term puts the intensity at roughly 0.45 to 2.15.
                float t = Time.time + _seed;
                // The light is switched off while sunk, but its intensity keeps being updated, so
                // it resumes flickering at once.
                _light.enabled = !sunk;
                _light.intensity = 1.2f
                    + 0.45f * Mathf.Sin(t * 9.3f)
                    + 0.30f * Mathf.Sin(t * 23.1f)
                    + 0.20f * Mathf.PerlinNoise(t * 4f, 0f);
            }
        }
    }
}
