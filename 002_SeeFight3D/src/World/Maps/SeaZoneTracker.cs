using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using SeeFight3D.UI.Settings;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Watches the local ship and, when it crosses into a different sea
    /// zone, blends the water colours and lighting to the new zone's look
    /// over a few seconds and raises the named banner. Fires on every
    /// client: it only reads the local ship and writes client-side render
    /// state, no network.
    /// </summary>
    public sealed class SeaZoneTracker : MonoBehaviour
    {
        /// <summary>
        /// Set the moment the tracker adopts a new zone and cleared on destroy only if it still
        /// holds this tracker's zone, so other listeners read the last zone shown, not the raw zone
        /// under the ship.
        /// </summary>
        public static SeaWorld.Region Current { get; private set; }
        public static event System.Action<SeaWorld.Region> Changed;

        // The opening map's look, captured once from the scene Ocean was
        // authored with, so a zone that overrides only some things blends
        // from where the sea actually started rather than from black.
        private static Lighting? _baseline;

        /// <summary>
        /// Null until the first zone is seen; that null is what marks the opening zone, which
        /// applies at once instead of blending.
        /// </summary>
        private SeaWorld.Region _shown;
        private MapDefinition _from, _to;
        /// <summary>
        /// Blend progress from 0 to 1; at 1 nothing is blended, so a new tracker starts idle.
        /// </summary>
        private float _blend = 1f;
        private OceanWaterSetup _water;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Whether the zone just left was the bonus room, needed because the snap rule looks at
        /// both ends of a crossing.
        /// </summary>
        private bool _prevBonus;

        /// <summary>Everything <see cref="BlendSun"/> moves, for one end of
        /// a blend.</summary>
        private struct Lighting
        {
            public Color sun, sky, equator, ground;
            public float intensity;
            public Quaternion rot;
            public Material skybox;
            public AmbientMode mode;
        }

        /// <summary>
        /// Reads the scene's current render settings. Without a sun the sun fields stay at their
        /// defaults (black, zero, zero rotation), so those are what a blend starts from.
        /// </summary>
        private static Lighting CaptureScene()
        {
            var l = new Lighting
            {
                sky = RenderSettings.ambientSkyColor,
                equator = RenderSettings.ambientEquatorColor,
                ground = RenderSettings.ambientGroundColor,
                skybox = RenderSettings.skybox,
                mode = RenderSettings.ambientMode
            };
            var s = RenderSettings.sun;
            if (s != null)
            {
                l.sun = s.color;
                l.intensity = s.intensity;
                l.rot = s.transform.rotation;
            }
            return l;
        }

        /// <summary>A destination's lighting, falling back to the scene's
        /// own where its zone does not override it.</summary>
        private static Lighting Of(MapDefinition d)
        {
            // Falls back to a fresh capture only before Awake has stored the baseline; after that
            // every zone without its own lighting blends against the same opening look.
            var original = _baseline.HasValue ? _baseline.Value : CaptureScene();
            if (d == null || !d.overrideLighting)
            {
                // A zone may swap only the skybox while keeping the baseline sun and ambient.
                if (d != null && d.skybox != null) original.skybox = d.skybox;
                return original;
            }
            return new Lighting
            {
                sun = d.sunColor,
                intensity = d.sunIntensity,
                rot = Quaternion.Euler(d.sunAngles.x, d.sunAngles.y, 0f),
                sky = d.ambientSky,
                equator = d.ambientEquator,
                ground = d.ambientGround,
                skybox = d.skybox != null ? d.skybox : original.skybox,
                mode = AmbientMode.Trilight
            };
        }

        /// <summary>
        /// Captures only once per session because the field is static: a reloaded scene keeps the
        /// first scene's look as its baseline.
        /// </summary>
        private void Awake()
        {
            // Must run before any zone look lands, which it does: this is
            // an Update on the scene's own object, scene load ran Awake
            // first.
            if (!_baseline.HasValue) _baseline = CaptureScene();
        }

        private void Update()
        {
            var local = MapRuntime.LocalShip();
            // No local ship yet, such as mid-load or before spawn: keep whatever is shown.
            if (local == null) return;
            var region = SeaWorld.ZoneAt(local.transform.position);
            if (region == null) return;

            // Hysteresis at an edge: a ship sitting on the line would
            // otherwise flip the zone, and the banner, every frame. Keep
            // the zone shown while the ship is still within a few units
            // of its edge.
            if (region != _shown && _shown != null)
            {
                // Distance of the ship past the shown zone's square edge, taking 600 as the zone's
                // half-width. At 610 units from the centre the zone stays; from 612 on the new
                // zone takes over.
                var p = local.transform.position - _shown.offset;
                if (Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) - MapGrid.Half < 12f)
                    region = _shown;
            }

            if (region != _shown)
            {
                bool first = _shown == null;
                // On the first zone both ends are the same definition, so any blend would be a
                // no-op.
                _from = _shown != null ? _shown.def : region.def;
                _to = region.def;
                _shown = region;
                Current = region;
                // The opening zone starts fully applied and a crossing starts at 0. Only crossings
                // animate the banner.
                _blend = first ? 1f : 0f;
                ZoneBanner.Show(region.Label,
                    region.pve && !region.bonus ? region.def.subtitle + "  ·  PvE waters" : region.def.subtitle, !first);
                MapAmbientFxEmitter.SwitchTo(region.def.ambientFx);
                Changed?.Invoke(region);
                Debug.Log($"[SeeFight3D] Entered {region.Label} (seamless){(region.pve ? " PvE" : "")}");
                if (first)
                {
                    // The opening zone applies through the proven one-shot
                    // path rather than the blend.
                    if (_to.overrideWater) MapRuntime.ApplyWater(_to);
                    // Lighting is pushed only when the zone overrides it; otherwise the scene's
                    // own lighting stands, which is also the baseline.
                    if (_to.overrideLighting) MapRuntime.ApplyLighting(_to);
                }
                else if (region.bonus || (_from != null && _prevBonus))
                {
                    // Into or out of the bonus room the look snaps rather
                    // than blends.
                    _blend = 1f;
                    // Both ends are drawn at 1, the destination's full look, in the same frame as
                    // the crossing.
                    BlendWater(1f);
                    BlendSun(1f);
                }
                _prevBonus = region.bonus;
            }
            if (_blend < 1f && _from != null && _to != null)
            {
                // A quarter of a unit per second, so a full blend takes 4 seconds of scaled time
                // and pauses while time is paused.
                _blend = Mathf.MoveTowards(_blend, 1f, Time.deltaTime / 4f);
                BlendWater(_blend);
                BlendSun(_blend);
            }
        }

        private void BlendWater(float t)
        {
            // The water is looked up lazily and cached, and the lookup is retried each call while
            // none exists.
            if (_water == null) _water = FindAnyObjectByType<OceanWaterSetup>();
            if (_water == null) return;
            var mr = _water.GetComponent<MeshRenderer>();
            if (mr == null) return;
            _mpb ??= new MaterialPropertyBlock();
            // Existing block values are read first so that other properties set on the same
            // renderer are kept.
            mr.GetPropertyBlock(_mpb);
            // A zone that does not override water blends to or from the material's own colours.
            var mat = mr.sharedMaterial;
            bool fw = _from.overrideWater || mat == null, tw = _to.overrideWater || mat == null;
            _mpb.SetColor("_DeepColor", Color.Lerp(fw ? _from.deepColor : mat.GetColor("_DeepColor"), tw ? _to.deepColor : mat.GetColor("_DeepColor"), t));
            _mpb.SetColor("_ShallowColor", Color.Lerp(fw ? _from.shallowColor : mat.GetColor("_ShallowColor"), tw ? _to.shallowColor : mat.GetColor("_ShallowColor"), t));
            _mpb.SetColor("_HorizonColor", Color.Lerp(fw ? _from.horizonColor : mat.GetColor("_HorizonColor"), tw ? _to.horizonColor : mat.GetColor("_HorizonColor"), t));
            mr.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Both ends are rebuilt on every call, so the baseline is reread each frame of the blend.
        /// </summary>
        private void BlendSun(float t)
        {
            // Both ends are what their zones declare, falling back to the
            // scene's original look where a zone leaves lighting alone.
            var from = Of(_from);
            var to = Of(_to);
            var l = RenderSettings.sun;
            if (l != null)
            {
                l.color = Color.Lerp(from.sun, to.sun, t);
                l.intensity = Mathf.Lerp(from.intensity, to.intensity, t);
                l.transform.rotation = Quaternion.Slerp(from.rot, to.rot, t);
            }
            // Held at Trilight while the blend runs, because the three ambient colours only show
            // in that mode. The destination's own mode is restored only at t = 1.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Color.Lerp(from.sky, to.sky, t);
            RenderSettings.ambientEquatorColor = Color.Lerp(from.equator, to.equator, t);
            RenderSettings.ambientGroundColor = Color.Lerp(from.ground, to.ground, t);
            // The skybox swaps once, at the midpoint, since it cannot be lerped; the environment
            // lighting is refreshed only when it actually changes.
            if (t >= 0.5f && to.skybox != null && RenderSettings.skybox != to.skybox)
            {
                RenderSettings.skybox = to.skybox;
                DynamicGI.UpdateEnvironment();
            }
            if (t >= 1f) RenderSettings.ambientMode = to.mode;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Current, _shown)) Current = null;
        }
    }
}
