/*
 * Turns a sunk ship into a two-part wreck. The first frame the hull reports sunk, a coroutine
 * waits BreakDelay and hides the ship's renderers. It then rebuilds every visible mesh twice,
 * under a bow root and a stern root that share one pivot, each with its own wreck materials.
 * Finally it plays impact effects and hands both roots to a new WreckFounder. Until that handover,
 * the created roots, baked meshes and materials are listed in _roots and _owned, and Release
 * destroys them if the hull is refloated or this component is destroyed. Restore also re-enables
 * each renderer recorded as hidden.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    public sealed class ShipWreckBreakup : MonoBehaviour
    {
        // Pause between sinking and the wreck taking over, so the player
        // registers the hit before the masts vanish.
        const float BreakDelay = 0.4f;

        /// <summary>
        /// Only renderers that were enabled when hidden are recorded here, so Restore turns back on
        /// just those.
        /// </summary>
        readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Holds baked meshes and created materials. Shared meshes of plain MeshRenderers are never
        /// added, so they are never destroyed here.
        /// </summary>
        readonly List<Object> _owned = new List<Object>();
        readonly List<GameObject> _roots = new List<GameObject>();
        ShipHullHealth _hull;
        FxLibrary _lib;
        /// <summary>
        /// Set when a breakup starts. It keeps the coroutine to one start per sinking, and lets a
        /// refloat call Restore only after a breakup.
        /// </summary>
        bool _broken;
        Coroutine _routine;
        WreckFounder _founder;

        void Start()
        {
            _lib = FxLibrary.Load();
            if (Application.isBatchMode || _lib == null || _lib.shipWreck == null)
            {
                enabled = false;
                return;
            }
            _hull = GetComponent<ShipHullHealth>();
            if (_hull == null) enabled = false;
        }

        void Update()
        {
            if (_hull == null) return;
            if (_hull.IsSunk && !_broken)
            {
                _broken = true;
                _routine = StartCoroutine(BreakRoutine());
            }
            else if (!_hull.IsSunk && _broken)
            {
                Restore();
            }
        }

        void OnDestroy()
        {
            // Unlike Restore, this leaves the hidden renderers disabled.
            if (_routine != null) StopCoroutine(_routine);
            Release();
        }

        void Restore()
        {
            if (_routine != null) StopCoroutine(_routine);
            _routine = null;
            Release();
            foreach (var r in _hidden)
                if (r != null) r.enabled = true;
            _hidden.Clear();
            _broken = false;
        }

        void Release()
        {
            // The founder owns the pieces once built (it sinks them itself);
            // until then we own and destroy them.
            if (_founder != null)
            {
                _founder = null;
            }
            else
            {
                foreach (var go in _roots)
                    if (go != null) Destroy(go);
                foreach (var o in _owned)
                    if (o != null) Destroy(o);
            }
            // Both branches empty the lists, so a repeated Release destroys nothing.
            _roots.Clear();
            _owned.Clear();
        }

        IEnumerator BreakRoutine()
        {
            yield return new WaitForSeconds(BreakDelay);
            // If the hull was refloated or removed during the delay, nothing is hidden or built.
            if (_hull == null || !_hull.IsSunk) yield break;

            // 1) Collect the hull's visible renderers (LOD0 only; culled LODs are
            //    already disabled and must not be split into ghost pieces).
            var lodHidden = new HashSet<Renderer>();
            foreach (var lod in GetComponentsInChildren<LODGroup>(false))
            {
                var lods = lod.GetLODs();
                // LOD index 0 is skipped. Renderers at every coarser level, plus any whose names
                // contain _LOD1 to _LOD9, are disabled and kept out of the pieces.
                for (int i = 1; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null) lodHidden.Add(r);
            }
            foreach (var r in GetComponentsInChildren<Renderer>(false))
                if (Regex.IsMatch(r.name, "_LOD[1-9]")) lodHidden.Add(r);
            foreach (var r in lodHidden)
                if (r.enabled) { r.enabled = false; _hidden.Add(r); }

            var pieces = new List<Piece>();
            Bounds b = new Bounds(transform.position, Vector3.one);
            bool haveBounds = false;
            foreach (var r in GetComponentsInChildren<Renderer>(false))
            {
                if (lodHidden.Contains(r) || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r is SpriteRenderer) continue;
                if (r.GetComponentInParent<Canvas>() != null) continue;
                Mesh mesh = null;
                Vector3 scale = r.transform.lossyScale;
                if (r is SkinnedMeshRenderer smr)
                {
                    mesh = new Mesh();
                    // Bakes the current pose into a new owned mesh. Its size is then set by
                    // SkinnedBakeScale rather than lossyScale.
                    smr.BakeMesh(mesh, false);
                    mesh.RecalculateBounds();
                    _owned.Add(mesh);
                    scale = Vector3.one * SkinnedBakeScale(smr, mesh);
                }
                else if (r is MeshRenderer)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    mesh = mf != null ? mf.sharedMesh : null;
                }
                // A renderer without a mesh, such as a MeshRenderer with no MeshFilter, is left
                // visible and untouched.
                if (mesh == null) continue;
                pieces.Add(new Piece { R = r, Mesh = mesh, Scale = scale });
                // The first piece's bounds replace the placeholder, so the ship origin's unit box
                // never enters the combined bounds.
                if (!haveBounds) { b = r.bounds; haveBounds = true; }
                else b.Encapsulate(r.bounds);
            }
            // With no pieces, only the LOD renderers stay hidden; they are in _hidden for Restore.
            if (pieces.Count == 0) yield break;

            // 2) Pivot assembly around the hull footprint.
            var fwd = transform.forward; fwd.y = 0;
            // A forward pointing straight up or down has no horizontal part, so world forward is
            // used.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // Projects the bounds extents onto the horizontal forward direction. Facing along z
            // gives extents.z; at 45° it gives 0.707 × (x + z). The result is never below 2.
            float halfLen = Mathf.Max(2f, Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(fwd.x), 0, Mathf.Abs(fwd.z)))));
            var centre = b.center;
            // The split point moves randomly up to 12% of halfLen fore or aft, then sits 0.3 below
            // the sampled wave height.
            var pivot = new Vector3(centre.x, 0f, centre.z) + fwd * (Random.Range(-0.12f, 0.12f) * halfLen);
            pivot.y = SeeFight3D.World.OceanWaves.SampleHeight(pivot.x, pivot.z, Time.time) - 0.3f;
            var rot = Quaternion.LookRotation(fwd, Vector3.up);

            if (Debug.isDebugBuild)
                foreach (var p in pieces)
                    Debug.Log($"[SeeFight3D] Wreck piece {name}/{p.R.name} {p.R.GetType().Name} centre-off={p.R.bounds.center - pivot:F1} " +
                              $"size={p.R.bounds.size:F1} meshSize={p.Mesh.bounds.size:F1} scale={p.Scale:F3}");

            // 3) Bow and stern half around the shared pivot, each with its own materials.
            var bow = BuildHalf("Wreck_Bow", 1f, pivot, rot, pieces, out var bowMats);
            var stern = BuildHalf("Wreck_Stern", -1f, pivot, rot, pieces, out var sternMats);
            // Originals are hidden only after both halves exist, because BuildHalf reads their
            // transforms and materials.
            foreach (var p in pieces)
            {
                p.R.enabled = false;
                _hidden.Add(p.R);
            }

            // 4) Impact effects, then hand the halves over to the founder.
            if (NavalFx.Available)
            {
                var fx = NavalFx.Ensure();
                fx.HullImpact(pivot + Vector3.up * 1.5f, -fwd, 2.6f);
                fx.HullImpact(pivot + Vector3.up * 0.5f + transform.right * 1.5f, fwd, 1.8f);
                fx.Splash(pivot, 2.4f);
            }
            CameraShake.AddAt(pivot, 0.55f);
            CombatAudio.Ensure().PlayImpact(0.55f, 1f);

            var founder = new GameObject("Wreck_" + name.Replace("(Clone)", "").Trim()).AddComponent<WreckFounder>();
            _founder = founder;
            founder.Begin(_lib, bow, stern, bowMats, sternMats, pivot, rot, fwd, transform.right, halfLen, _roots, _owned);
            // Emptying the lists with _founder set means Release will neither destroy these
            // objects nor keep tracking them.
            _roots.Clear();
            _owned.Clear();
            _routine = null;
        }

        /// <summary>
        /// Creates a root at the pivot, then copies each piece under it at the original renderer's
        /// world position and rotation. Each source material is converted once per half through
        /// matMap, so renderers that share a material share one wreck copy. Null slots stay null,
        /// so every submesh keeps its own material index. Each created material receives this
        /// root's world-to-local matrix, captured now, before the founder moves anything.
        /// </summary>
        Transform BuildHalf(string name, float side, Vector3 pivot, Quaternion rot, List<Piece> pieces, out List<Material> mats)
        {
            var root = new GameObject(name).transform;
            root.SetPositionAndRotation(pivot, rot);
            _roots.Add(root.gameObject);
            var matMap = new Dictionary<Material, Material>();
            mats = new List<Material>();
            foreach (var p in pieces)
            {
                var go = new GameObject(p.R.name);
                go.transform.SetParent(root, false);
                go.transform.SetPositionAndRotation(p.R.transform.position, p.R.transform.rotation);
                go.transform.localScale = p.Scale;
                go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = p.R.shadowCastingMode;
                var src = p.R.sharedMaterials;
                var arr = new Material[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    var s = src[i];
                    if (s == null) { arr[i] = null; continue; }
                    if (!matMap.TryGetValue(s, out var m))
                    {
                        m = MakeWreckMaterial(s, side);
                        matMap[s] = m;
                        mats.Add(m);
                        _owned.Add(m);
                    }
                    arr[i] = m;
                }
                mr.sharedMaterials = arr;
            }
            foreach (var m in mats)
                m.SetMatrix("_WorldToHalf", root.worldToLocalMatrix);
            return root;
        }

        // Scale that maps the skinned bake onto the SkinnedMeshRenderer's own
        // bounds size. The magnitude of the bounds diagonal is invariant to the
        // source basis axis swap, so it measures uniform output scale directly.
        static float SkinnedBakeScale(SkinnedMeshRenderer smr, Mesh baked)
        {
            float target = smr.bounds.size.magnitude;
            float baked0 = baked.bounds.size.magnitude;
            if (target < 0.0001f || baked0 < 0.0001f) return 1f;
            var s = smr.transform.lossyScale;
            float avg = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
            // Tries three factors: 1, the average absolute lossyScale, and its inverse. It keeps
            // the one whose scaled baked diagonal is closest in log ratio to the target. Example:
            // target 10, baked 1000, scale 0.01. The errors are ln 100, 0 and ln 10000, so 0.01
            // wins.
            float best = 1f, bestErr = float.MaxValue;
            foreach (float f in new[] { 1f, avg, avg > 0.00001f ? 1f / avg : 1f })
            {
                float err = Mathf.Abs(Mathf.Log(baked0 * f / target));
                if (err < bestErr) { bestErr = err; best = f; }
            }
            return best;
        }

        Material MakeWreckMaterial(Material s, float side)
        {
            var m = new Material(_lib.shipWreck.shader);
            // Sails carry their cutout, holes and scorch over.
            Texture tex = s.HasProperty("_BaseMap") ? s.GetTexture("_BaseMap") : null;
            string prop = "_BaseMap";
            // The texture comes from _BaseMap, falling back to _MainTex. prop records which one,
            // so the matching tiling and offset are copied.
            if (tex == null && s.HasProperty("_MainTex")) { tex = s.GetTexture("_MainTex"); prop = "_MainTex"; }
            m.SetTexture("_BaseMap", tex);
            if (tex != null)
            {
                m.SetTextureScale("_BaseMap", s.GetTextureScale(prop));
                m.SetTextureOffset("_BaseMap", s.GetTextureOffset(prop));
            }
            Color basecol = s.HasProperty("_BaseColor") ? s.GetColor("_BaseColor") :
                            s.HasProperty("_Color") ? s.GetColor("_Color") : Color.white;
            // Wreck materials are always fully opaque in colour. Only the cutoff decides clipping.
            basecol.a = 1f;
            m.SetColor("_BaseColor", basecol);
            // Cutout is opt-in per surface: sails keep theirs when set, other
            // materials only when alpha clipping is on, so the shader's baked
            // cutoff (0.5) doesn't notch random hull panels.
            bool sail = s.shader != null && s.shader.name == "SeeFight3D/ShipSail";
            bool keepCutout = sail
                ? s.GetFloat("_Cutoff") > 0.001f
                : s.HasProperty("_AlphaClip") && s.GetFloat("_AlphaClip") > 0.5f;
            // A kept cutout uses the source _Cutoff if the material has one, else 0.5. Otherwise
            // the cutoff is 0.
            m.SetFloat("_Cutoff", keepCutout ? (s.HasProperty("_Cutoff") ? s.GetFloat("_Cutoff") : 0.5f) : 0f);
            // Sails keep their own hole texture, hole scale and damage. Other surfaces get the
            // template's hole texture at scale 2.5 with zero damage and less soot.
            m.SetTexture("_HoleTex", sail ? s.GetTexture("_HoleTex") : _lib.shipWreck.GetTexture("_HoleTex"));
            m.SetFloat("_HoleScale", sail ? s.GetFloat("_HoleScale") : 2.5f);
            m.SetFloat("_Damage", sail ? s.GetFloat("_Damage") : 0f);
            m.SetFloat("_Soot", sail ? 0.55f : 0.4f);
            m.SetFloat("_Side", side);
            m.SetFloat("_Jag", 0.9f);
            m.SetFloat("_Glow", 1f);
            return m;
        }

        /// <summary>
        /// Pairs one source renderer with the mesh to copy and the local scale each copy receives.
        /// </summary>
        struct Piece { public Renderer R; public Mesh Mesh; public Vector3 Scale; }
    }
}
