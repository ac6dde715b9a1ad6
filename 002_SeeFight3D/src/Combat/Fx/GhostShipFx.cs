/*
 * Gives a ship a ghostly look: a mist, rising wisps, a stern wake, three flickering point lights
 * and a pulsing emission glow on the ship's visual model. Start builds everything once, sized from
 * the hull's measured length, and records what it created in _owned and which material slots can
 * glow in _glowSlots. Update reads these lists each frame to flicker the lights and pulse the
 * glow, and switches both off while the hull reports it is sunk. OnDestroy uses the same lists to
 * destroy the created objects and clear the glow overrides.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Spirit-ship aura: a drifting ectoplasm mist that follows its length, cold cyan soul
    /// wisps rising off the deck, a faint ghostly wake, and pulsing soul-lantern lights
    /// hanging in the rigging.
    /// </summary>
    public sealed class GhostShipFx : MonoBehaviour
    {
        /// <summary>
        /// The three lanterns in creation order; the index also seeds each lantern's Perlin row in
        /// Update.
        /// </summary>
        private readonly List<Light> _lanterns = new List<Light>();
        /// <summary>
        /// Each entry pairs a renderer with a material index whose shader has _EmissionColor, so
        /// the glow is set per slot through a property block.
        /// </summary>
        private readonly List<(Renderer render, int slot)> _glowSlots = new List<(Renderer, int)>();
        /// <summary>
        /// Every GameObject created in Start, destroyed together in OnDestroy.
        /// </summary>
        private readonly List<GameObject> _owned = new List<GameObject>();
        private MaterialPropertyBlock _mpb;
        private ShipHullHealth _hull;
        /// <summary>
        /// Half the hull length along z; Start overwrites this default with the measured value,
        /// never below 8.
        /// </summary>
        private float _halfLen = 14f;

        private void Start()
        {
            // Disabling here also stops Update; OnDestroy still runs, but it finds empty lists and
            // a null _mpb.
            if (Application.isBatchMode || !ItemFx.Available) { enabled = false; return; }
            _hull = GetComponent<ShipHullHealth>();
            _mpb = new MaterialPropertyBlock();
            ItemFx item = ItemFx.Ensure();

            // Visual-only model child carries the hull fit; bounds span the renderers so the
            // particle emitters can match the real hull length.
            Transform visual = transform.Find("Visual_Design_admin_wraith");
            // Falls back to this object's own renderers when the model child is absent.
            Bounds b = Bounds(visual != null ? visual : transform);
            // Example: extents.z 20 gives 20, so the mist box is 18 x 0.5 x 40; extents.z 5 is
            // raised to 8.
            _halfLen = Mathf.Max(8f, b.extents.z);

            // Trailing ectoplasm mist – slow lazy curls lingering behind the keel.
            ParticleSystem mist = FxBuilder.Make(transform, "WraithMist", item.Mat("fx_fog", false), simulateInWorldSpace: true);
            mist.transform.localPosition = Vector3.up * 0.6f;
            var mMain = mist.main;
            mMain.loop = true;
            mMain.duration = 2f;
            mMain.maxParticles = 90;
            mMain.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            mMain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            mMain.startSize = new ParticleSystem.MinMaxCurve(5f, 9f);
            mMain.startColor = new Color(0.82f, 0.9f, 1f, 0.14f);
            mMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var mEmission = mist.emission;
            mEmission.rateOverTime = 7f;
            var mShape = mist.shape;
            mShape.enabled = true;
            mShape.shapeType = ParticleSystemShapeType.Box;
            // The box spans twice _halfLen on z, so mist covers the whole length of the measured
            // hull.
            mShape.scale = new Vector3(_halfLen * 0.9f, 0.5f, _halfLen * 2f);
            FxBuilder.FadeOut(mist, new Color(0.82f, 0.9f, 1f, 0.14f), new Color(0.82f, 0.9f, 1f, 0f), 0.3f);
            FxBuilder.SizeOverLife(mist, 0.8f, 1.4f);
            FxBuilder.Spin(mist, 10f);
            mist.Play();
            _owned.Add(mist.gameObject);

            // Rising soul wisps off the deck – cold cyan sparks drifting up and out.
            ParticleSystem wisps = FxBuilder.Make(transform, "WraithWisps", item.Mat("fx_star", true), simulateInWorldSpace: true);
            wisps.transform.localPosition = Vector3.up * 4f;
            var wMain = wisps.main;
            wMain.loop = true;
            wMain.duration = 2f;
            wMain.maxParticles = 60;
            wMain.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            wMain.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            wMain.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            wMain.startColor = Cyan;
            var wEmission = wisps.emission;
            wEmission.rateOverTime = 10f;
            var wShape = wisps.shape;
            wShape.enabled = true;
            wShape.shapeType = ParticleSystemShapeType.Box;
            wShape.scale = new Vector3(_halfLen * 0.6f, 4f, _halfLen * 1.6f);
            FxBuilder.Gravity(wisps, -0.25f);
            FxBuilder.Noise(wisps, 0.6f, 0.4f);
            FxBuilder.FadeOut(wisps, Cyan, new Color(Cyan.r, Cyan.g, Cyan.b, 0f), 0.25f);
            wisps.Play();
            _owned.Add(wisps.gameObject);

            // Ghostly wake – pale cyan sparks trailing where the hull has passed.
            ParticleSystem wake = FxBuilder.Make(transform, "WraithWake", FxLibrary.Load().sparks, simulateInWorldSpace: true);
            // Placed at 95% of the half length toward -z, which is the stern end.
            wake.transform.localPosition = new Vector3(0f, 0.5f, -_halfLen * 0.95f);
            var kMain = wake.main;
            kMain.loop = true;
            kMain.duration = 1f;
            kMain.maxParticles = 120;
            kMain.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            // With zero speed in world space, wake particles stay where they spawned, so they
            // trace the path the ship has travelled.
            kMain.startSpeed = 0f;
            kMain.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            kMain.startColor = new Color(0.5f, 0.9f, 1f, 0.7f);
            var kEmission = wake.emission;
            // Most of the wake comes from distance travelled, at 2.5 particles per unit; the 3 per
            // second keeps a thin trail while the ship is still.
            kEmission.rateOverDistance = 2.5f;
            kEmission.rateOverTime = 3f;
            var kShape = wake.shape;
            kShape.enabled = true;
            kShape.shapeType = ParticleSystemShapeType.Box;
            kShape.scale = new Vector3(5f, 0.2f, 1f);
            FxBuilder.FadeOut(wake, new Color(0.5f, 0.9f, 1f, 0.7f), new Color(0.6f, 0.75f, 1f, 0f), 0.1f);
            FxBuilder.SizeOverLife(wake, 1f, 2.4f);
            wake.Play();
            _owned.Add(wake.gameObject);

            // Soul lanterns – cold cyan point lights hung in the rigging.
            float[] lanternFrac = { 0.75f, 0f, -0.7f };
            for (int i = 0; i < lanternFrac.Length; i++)
            {
                var go = new GameObject("SoulLantern");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 6f, _halfLen * lanternFrac[i]);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.45f, 0.85f, 1f);
                light.range = 22f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;
                _lanterns.Add(light);
                _owned.Add(go);
            }

            // Enable emission on the spirit mesh's materials so Update can pulse a cyan glow
            // on every material slot that supports it.
            if (visual != null)
            {
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Effect renderers are skipped so only mesh materials get the glow.
                    if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    Material[] mats = r.sharedMaterials;
                    for (int s = 0; s < mats.Length; s++)
                    {
                        if (mats[s] == null || !mats[s].HasProperty(EmissionId)) continue;
                        // The keyword is set on the shared material, so every renderer using that
                        // material gets it; only the colour is kept per renderer, through property
                        // blocks.
                        mats[s].EnableKeyword("_EMISSION");
                        _glowSlots.Add((r, s));
                    }
                }
            }
        }

        /// <summary>
        /// Merges the renderer bounds under t, skipping particle, line and trail renderers. The
        /// result keeps world-space extents, with only its center moved into t's local space. With
        /// no matching renderers it stays a zero-size box, so Start falls back to the minimum half
        /// length of 8.
        /// </summary>
        private static Bounds Bounds(Transform t)
        {
            bool init = false;
            Bounds b = new Bounds(t.position, Vector3.zero);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                // The first renderer replaces the placeholder box, so the starting position at t
                // is not folded into the result.
                if (!init) { b = r.bounds; init = true; }
                else b.Encapsulate(r.bounds);
            }
            b.center = t.InverseTransformPoint(b.center);
            return b;
        }

        private static readonly Color Cyan = new Color(0.55f, 0.95f, 1f);
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private void Update()
        {
            bool sunk = _hull != null && _hull.IsSunk;
            float t = Time.time;
            for (int i = 0; i < _lanterns.Count; i++)
            {
                if (_lanterns[i] == null) continue;
                // PerlinNoise returns roughly 0 to 1, giving intensities of about 1.6 to 2.5; the
                // i * 3.1 offset gives each lantern its own flicker.
                _lanterns[i].intensity = sunk ? 0f : 1.6f + 0.9f * Mathf.PerlinNoise(t * 1.7f, i * 3.1f);
            }
            // The glow is refreshed only on even frames, which halves the property block work.
            if (_glowSlots.Count > 0 && Time.frameCount % 2 == 0)
            {
                // A sine period of about 4.8 s (2π / 1.3) moves glow between 0.18 and 0.32, and 0
                // while sunk.
                float glow = sunk ? 0f : 0.18f + 0.14f * (0.5f + 0.5f * Mathf.Sin(t * 1.3f));
                Color emission = new Color(0.35f, 0.85f, 1f) * glow;
                foreach (var (render, slot) in _glowSlots)
                {
                    if (render == null) continue;
                    // Reading the existing block first keeps any other per-renderer properties
                    // that are already set.
                    render.GetPropertyBlock(_mpb, slot);
                    _mpb.SetColor(EmissionId, emission);
                    render.SetPropertyBlock(_mpb, slot);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var go in _owned) if (go != null) Destroy(go);
            // A null _mpb means Start returned early, so no glow slot was ever set.
            if (_mpb == null) return;
            foreach (var (render, slot) in _glowSlots)
            {
                if (render == null) continue;
                // Writing an empty block removes this component's emission override from the slot.
                _mpb.Clear();
                render.SetPropertyBlock(_mpb, slot);
            }
        }
    }
}
