using System.Collections.Generic;
using SeeFight3D.Npc;
using SeeFight3D.UI.Settings;
using SeeFight3D.World;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Foam-sheet wake behind a ship: a V-wedge of sheets plus Kelvin arms, bent along the
    /// ship's own track and lit by ShipWakeFX.Intensity. The sheets are only built when the
    /// game is started with --wake-foam; otherwise the component just measures the hull.
    /// </summary>
    public sealed class ShipWakeMeshes : MonoBehaviour
    {
        const string PrefabPath = "Wake/ShipWakeSet";

        static bool? _foamSheets;
        bool _creature;
        public static bool FoamSheets =>
            _foamSheets ??= System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--wake-foam") >= 0;

        /// <summary>
        /// True once the hull has been measured; until then length and beam are the defaults.
        /// </summary>
        public bool Measured { get; private set; }
        public float SternZ => _centreZ - _length * 0.5f;
        public float HalfBeam => _halfBeam;
        public float Length => _length;

        /// <summary>
        /// Creatures get no bow sheet, no bow spray and no droplets, and their Kelvin arms narrow.
        /// </summary>
        public void SetCreature(bool on)
        {
            _creature = on;
            // A sheet's renderer is re-enabled each frame in LateUpdate, where the bow rule is
            // applied again.
            foreach (var sh in _sheets)
                if (sh.bow && sh.renderer != null)
                    sh.renderer.enabled = false;
            foreach (var p in _spray)
                if (p != null) p.gameObject.SetActive(!on);
            if (_mist != null) _mist.gameObject.SetActive(!on);
        }

        /// <summary>Test hooks: run the set-up and one frame's update by hand.</summary>
        public void InitForTest()
        {
            Start();
        }

        public void StepForTest()
        {
            LateUpdate();
        }

        Vector3[] _tp = new Vector3[64];
        float[] _td = new float[64];
        readonly List<Vector3> _track = new List<Vector3>();
        int _tn;
        const float TrackStep = 1.2f;

        sealed class Sheet { public MeshFilter filter; public Renderer renderer; public Mesh mesh; public Vector3[] src, dst; public bool kelvin, bow; }
        readonly List<Sheet> _sheets = new List<Sheet>();
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        float _length = 20f, _halfBeam = 3f;

        MaterialPropertyBlock _mpb;
        ShipWakeFX _fx;
        Transform _root;
        ParticleSystem[] _spray = new ParticleSystem[0];
        ParticleSystem _mist;
        float _centreZ;

        void Start()
        {
            // Disabling the component also stops LateUpdate, so nothing here runs headless.
            if (Application.isBatchMode) { enabled = false; return; }   // headless needs no trail
            _mpb = new MaterialPropertyBlock();
            _fx = GetComponent<ShipWakeFX>();
            if (!FoamSheets) { Refit(); return; }

            var prefab = Resources.Load<GameObject>(PrefabPath);
            if (prefab == null) { Debug.LogWarning("[SeeFight3D] ShipWakeMeshes: Resources/" + PrefabPath + " missing"); enabled = false; return; }

            var root = Object.Instantiate(prefab);
            root.name = name + "_WakeSheets";
            _root = root.transform;   // kept: the spray, the mist and the bow foam all ride it, and we don't re-find it

            // Load-time: one unshared mesh per sheet renderer. LateUpdate writes vertices directly.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Mesh.vertices can only be read from a readable mesh, so any other mesh is left
                // static and gets no sheet.
                if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var m = Object.Instantiate(mf.sharedMesh);
                m.MarkDynamic();
                mf.sharedMesh = m;
                mf.transform.localPosition = Vector3.zero;   // sheet rig is pre-baked in root space
                mf.transform.localRotation = Quaternion.identity;
                mf.transform.localScale = Vector3.one;
                _sheets.Add(new Sheet
                {
                    filter = mf, renderer = mf.GetComponent<Renderer>(), mesh = m,
                    src = m.vertices, dst = m.vertices,
                    kelvin = mf.name.Contains("Kelvin"),
                    bow = mf.name.Contains("Bow"),
                });
            }
            Refit();
            BuildSpray();
        }

        void BuildSpray()
        {
            var fx = SeeFight3D.Combat.Fx.FxLibrary.Load();
            if (fx == null || fx.spray == null) return;

            // One spray plume thrown off each side of the bow.
            _spray = new ParticleSystem[2];
            for (int side = 0; side < 2; side++)
            {
                var sp = SeeFight3D.Combat.Fx.FxBuilder.Looping(_root, side == 0 ? "BowSprayPort" : "BowSprayStarboard",
                    fx.spray, (0.5f, 0.9f), (3.5f, 7f), (0.9f, 2.2f), new Color(0.95f, 0.98f, 1f, 0.55f));
                SeeFight3D.Combat.Fx.FxBuilder.Shape(sp, UnityEngine.ParticleSystemShapeType.Cone, 18f, 0.6f);
                SeeFight3D.Combat.Fx.FxBuilder.Gravity(sp, 1.1f);
                SeeFight3D.Combat.Fx.FxBuilder.SizeOverLife(sp, 0.6f, 1.6f);
                SeeFight3D.Combat.Fx.FxBuilder.FadeOut(sp, new Color(1, 1, 1, 0.6f), new Color(0.9f, 0.95f, 1f, 0f), 0.10f);
                _spray[side] = sp;
            }

            // Droplets blown off the bow at speed.
            if (fx.droplets != null)
            {
                _mist = SeeFight3D.Combat.Fx.FxBuilder.Looping(_root, "BowDroplets", fx.droplets,
                    (0.4f, 0.8f), (4f, 9f), (0.12f, 0.3f), new Color(0.92f, 0.97f, 1f, 0.8f));
                SeeFight3D.Combat.Fx.FxBuilder.Shape(_mist, UnityEngine.ParticleSystemShapeType.Cone, 35f, 0.8f);
                SeeFight3D.Combat.Fx.FxBuilder.Gravity(_mist, 1.6f);
            }
        }

        void UpdateSpray(float k)
        {
            // Spray starts at 45% intensity and is at full strength by 100%, so slow sailing
            // throws none.
            float heat = Mathf.InverseLerp(0.45f, 1f, k);
            float half = _length * 0.5f;
            for (int i = 0; i < _spray.Length; i++)
            {
                var sp = _spray[i];
                if (sp == null) continue;
                float side = i == 0 ? -1f : 1f;
                sp.transform.localPosition = new Vector3(side * _halfBeam * 0.55f, 0.6f, half - _length * 0.08f);
                sp.transform.localRotation = Quaternion.LookRotation(new Vector3(side * 0.85f, 0.75f, 0.55f));
                var e = sp.emission;
                e.rateOverTime = heat * 34f;
                var main = sp.main;
                // The plume size follows the beam against a 3 m reference, clamped to between 0.6x
                // and 1.6x.
                main.startSizeMultiplier = Mathf.Lerp(0.7f, 1.4f, heat) * Mathf.Clamp(_halfBeam / 3f, 0.6f, 1.6f);
            }
            if (_mist != null)
            {
                _mist.transform.localPosition = new Vector3(0f, 0.8f, half - _length * 0.04f);
                _mist.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, 0.8f, 1f));
                var e = _mist.emission;
                e.rateOverTime = heat * 60f;
            }
        }

        void OnDestroy()
        {
            foreach (var sh in _sheets) if (sh.mesh != null) Destroy(sh.mesh);
            if (_root != null) Destroy(_root.gameObject);
        }

        /// <summary>
        /// Measures this ship's hull in her own local space from her mesh renderers, skipping
        /// rigging and effects, and sizes the wake from it. Re-run only when her visible
        /// children change, never per frame.
        /// </summary>
        void Refit()
        {
            // Every renderer counts except rigging and effects, which are matched by name.
            bool any = false; var b = default(Bounds);
            foreach (var mr in GetComponentsInChildren<MeshRenderer>())
            {
                string nm = mr.name.ToLowerInvariant();
                bool rig = nm.Contains("sail") || nm.Contains("mast") || nm.Contains("spar")
                    || nm.Contains("rig") || nm.Contains("pennant") || nm.Contains("flag")
                    || nm.Contains("wake") || nm.Contains("foam") || nm.Contains("fx")
                    || nm.Contains("bowsprit");
                if (rig) continue;
                var lb = mr.localBounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0 to 2 of i choose the sign on each axis, giving all 8 corners of the
                    // local box.
                    var c = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner is carried into the ship's own space, so child scales and
                    // rotations are counted.
                    var s = transform.InverseTransformPoint(mr.transform.TransformPoint(c));
                    if (!any) { b = new Bounds(s, Vector3.zero); any = true; } else b.Encapsulate(s);
                }
            }
            if (!any) return;   // ships without a mesh hull keep the defaults
            // The hull is measured slightly shorter and narrower than its bounds, then clamped. A
            // 50 m bounds length gives a 43 m wake length.
            _length = Mathf.Clamp(b.size.z * 0.86f, 6f, 80f);
            _halfBeam = Mathf.Clamp(b.extents.x * 0.92f, 1f, 12f);
            _centreZ = b.center.z;
            Measured = true;
        }

        /// <summary>
        /// The stern's track: a point is added each time she has moved a whole step, and the
        /// travelled distance is kept for every point back from the stern.
        /// </summary>
        void UpdateTrack(Vector3 stern)
        {
            stern.y = 0f;
            // Respawn / anchor teleport: a moved transform is not a wake behind it.
            if (_track.Count > 0 && (stern - _track[_track.Count - 1]).sqrMagnitude > 625f) _track.Clear();
            // Points closer than one step are dropped, so a ship that is stopped or drifting adds
            // nothing to her track; the first point is always taken.
            if (_track.Count == 0 || (stern - _track[_track.Count - 1]).sqrMagnitude >= TrackStep * TrackStep)
                _track.Add(stern);

            // The kept history covers 3.6 hull lengths plus 30 m; a 20 m hull keeps about 102 m of
            // track.
            float span = _length * 3.6f + 30f;
            int need = _track.Count + 1;
            // The arrays hold the live stern plus every track point. They grow to twice what is
            // needed so they are not reallocated each frame while the track lengthens.
            if (_tp.Length < need) { _tp = new Vector3[need * 2]; _td = new float[need * 2]; }
            _tp[0] = stern; _td[0] = 0f;
            int n = 1;
            for (int i = _track.Count - 1; i >= 0; i--, n++)
            {
                _tp[n] = _track[i];
                _td[n] = _td[n - 1] + Vector3.Distance(_tp[n], _tp[n - 1]);
                if (_td[n] > span)
                {
                    // Points older than the one that crossed the span are dropped, but that point
                    // stays so the track still reaches past the span on the next frame.
                    if (i > 0) _track.RemoveRange(0, i);   // old history is dead weight
                    // The point that crossed the span is kept in the count, so lookups at the far
                    // end still find a segment to lerp along.
                    n++; break;
                }
            }
            _tn = n;
        }

        /// <summary>
        /// Where the ship's track is d metres astern, and the travel direction there.
        /// </summary>
        void Track(float d, Vector3 heading, out Vector3 p, out Vector3 dir)
        {
            // With only the live stern known there is no path yet, so the wake runs straight back
            // along the current heading.
            if (_tn < 2) { p = _tp[0] - heading * d; dir = heading; return; }
            int i = 1;
            while (i < _tn - 1 && _td[i] < d) i++;
            Vector3 seg = (_tp[i - 1] - _tp[i]);
            dir = seg.sqrMagnitude > 1e-4f ? seg.normalized : heading;
            // Past the end of the recorded track the last segment's direction is carried on in a
            // straight line, so the far end of the wake never folds back.
            if (d > _td[_tn - 1]) { p = _tp[_tn - 1] - dir * (d - _td[_tn - 1]); return; }
            // Guards against a zero-length segment when two points sit on top of each other.
            float span = Mathf.Max(1e-4f, _td[i] - _td[i - 1]);
            float f = (d - _td[i - 1]) / span;
            p = Vector3.Lerp(_tp[i - 1], _tp[i], f);
            // Smooth the tangent across the joint between vertices so the frame never twists.
            if (i + 1 < _tn)
            {
                var inComing = _tp[i] - _tp[i + 1];
                if (inComing.sqrMagnitude > 1e-4f)
                    dir = Vector3.Slerp(dir, inComing.normalized, f * 0.5f).normalized;
            }
        }

        void LateUpdate()
        {
            if (_root == null)
            {
                // Without foam sheets only the hull measurement is kept up to date.
                if (!FoamSheets && Time.time >= _refit)
                {
                    _refit = Time.time + 1.5f;
                    int h = 0;
                    // The child hash changes when a visible child is renamed, added, or switched
                    // on or off. That triggers a re-measure at most once every 1.5 s.
                    foreach (Transform c in transform) if (c.gameObject.activeSelf) h = h * 31 + c.name.GetHashCode();
                    if (h != _visualHash) { _visualHash = h; Refit(); }
                }
                return;
            }
            // Minimal effects hides the whole sheet set.
            bool active = !GameSettings.MinimalEffects;
            // SetActive is called only on a change, because toggling every frame would restart the
            // spray systems.
            if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
            if (!active) return;
            if (Time.time >= _refit)
            {
                _refit = Time.time + 1.5f;
                int h = 0;
                foreach (Transform c in transform) if (c.gameObject.activeSelf) h = h * 31 + c.name.GetHashCode();
                if (h != _visualHash) { _visualHash = h; Refit(); }
            }

            float k = testIntensity >= 0 ? testIntensity : (_fx != null ? _fx.Intensity : 0f);
            bool show = k > 0.02f;

            // Flat-ride the keel (no roll/pitch tilt) and hug the water.
            var flatRot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // The root sits at the hull's measured centre rather than the transform's origin, so a
            // model with an off-centre pivot still gets a centred wake.
            var pos = transform.position + flatRot * new Vector3(0f, 0f, _centreZ);
            pos.y = 0f;
            _root.SetPositionAndRotation(pos, flatRot);
            float t = Time.time;

            _mpb.SetFloat(IntensityId, k);
            if (!_creature) UpdateSpray(k);
            Vector3 heading = flatRot * Vector3.forward;
            UpdateTrack(pos + heading * (SternZ - _centreZ));
            var invRot = Quaternion.Inverse(flatRot);
            float stern = -_length * 0.5f;
            foreach (var sh in _sheets)
            {
                if (sh.renderer == null) continue;
                sh.renderer.enabled = show && !(sh.bow && _creature);
                if (!show) continue;
                sh.renderer.SetPropertyBlock(_mpb);
                // The property block is set before this visibility check, so an off-screen sheet
                // still carries this frame's intensity. Only its vertex work is skipped.
                if (!sh.renderer.isVisible) continue;
                var src = sh.src; var dst = sh.dst;
                // Kelvin arms spread with the hull length and the other sheets with the beam.
                // Creatures narrow only the Kelvin arms, to 55%.
                float hb = (sh.kelvin ? _length : _halfBeam) * (_creature && sh.kelvin ? 0.55f : 1f);
                float lg = _length;
                for (int i = 0; i < src.Length; i++)
                {
                    Vector3 p = new Vector3(src[i].x * hb, 0f, src[i].z * lg);
                    // Aft of the stern the sheets ride her track, so a turn bends the wake
                    // behind her instead of swinging it round with the hull.
                    Vector3 w;
                    if (p.z < stern)
                    {
                        Track(stern - p.z, heading, out Vector3 tp, out Vector3 td);
                        // This is the track direction turned a quarter turn in the water plane, so
                        // the sheet's x offset is laid out sideways across the track.
                        w = tp + new Vector3(td.z, 0f, -td.x) * p.x;
                        // The world point is turned back into root space, because vertices are
                        // written in the root's local frame.
                        p = invRot * (w - pos);
                    }
                    else w = pos + flatRot * p;
                    // The baked vertex height is scaled from a quarter to its full height as
                    // intensity rises, and sits 0.12 m above the sampled wave.
                    p.y = SeeFight3D.World.OceanWaves.SampleHeight(w.x, w.z, t) + 0.12f + src[i].y * Mathf.Lerp(0.25f, 1f, k);
                    dst[i] = p;
                }
                sh.mesh.vertices = dst;
                sh.mesh.RecalculateNormals();
                sh.mesh.RecalculateBounds();
            }
        }

        [Tooltip("Editor checks / captures: >= 0 overrides the speed-driven intensity.")]
        public float testIntensity = -1f;

        int _visualHash;
        float _refit;
    }
}
