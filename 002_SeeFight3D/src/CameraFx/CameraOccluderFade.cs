using System.Collections.Generic;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.CameraFx
{
    /// <summary>
    /// Hides map geometry that stands between the chase camera and the player's
    /// ship. Does nothing while there is no local ship, and restores everything
    /// it hid when the ship is gone or the component is disabled.
    ///
    /// Visibility is forced by toggling Renderer.forceRenderingOff rather than
    /// SetActive: it only changes what is drawn, leaving colliders, raycasts
    /// and collision with the ship untouched. At a fixed interval, rays run
    /// from the camera to four points on the ship; the candidate renderers are
    /// rescanned from the active map content every couple of seconds.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CameraOccluderFade : MonoBehaviour
    {
        private const float Interval = 0.1f;
        /// <summary>
        /// A renderer stays hidden 0.5 s after the last time it blocked, so a flicker in the rays
        /// does not make it blink.
        /// </summary>
        private const float Hold = 0.5f;
        // Renderers wider than this are tested through their collider and
        // also hide the shallows that sit over them.
        private const float BigExtent = 30f;
        private const float RescanEvery = 2f;

        private readonly List<Renderer> _candidates = new List<Renderer>();
        private readonly List<Renderer> _shallows = new List<Renderer>();
        private sealed class Hidden { public float Until; }
        private readonly Dictionary<Renderer, Hidden> _hidden =
            new Dictionary<Renderer, Hidden>();
        private readonly HashSet<Collider> _hitColliders = new HashSet<Collider>();
        private readonly List<Renderer> _restore = new List<Renderer>();
        private readonly RaycastHit[] _hits = new RaycastHit[32];
        private float _next;
        private float _nextScan;
        private Camera _cam;

        private void Awake()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            _cam = GetComponent<Camera>();
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the checks running while the game is paused or slowed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;

            var ship = MapRuntime.LocalShip();
            // With no camera or ship, everything hidden is shown again.
            if (_cam == null || ship == null) { RestoreAll(); return; }

            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + RescanEvery;
                Rescan();
            }

            Vector3 c = _cam.transform.position;
            var shipT = ship.transform;
            var fwd = shipT.forward;
            fwd.y = 0f;
            // A ship pointing straight up or down has no usable flat heading, so world forward is
            // used.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 p = shipT.position;

            // Four targets on the ship: deck, masts, and 14 m fore and aft.
            RayTargets(out var deck, out var masts, out var bow, out var stern, p, fwd);

            // Every collider the four rays hit is collected once. Large
            // renderers block when their own collider was hit; smaller ones
            // are tested with their bounds against each ray.
            _hitColliders.Clear();
            foreach (var t in new[] { deck, masts, bow, stern })
            {
                CollectHits(c, t);
            }
            float now = Time.unscaledTime;
            for (int i = 0; i < _candidates.Count; i++)
            {
                var r = _candidates[i];
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                // Judged on horizontal extent only; a tall, narrow renderer still counts as small.
                bool small = Mathf.Max(b.extents.x, b.extents.z) <= BigExtent;
                bool blocks;
                if (!small)
                {
                    var col = r.GetComponent<Collider>();
                    // A large renderer with no collider of its own never counts as blocking.
                    blocks = col != null && _hitColliders.Contains(col);
                }
                else
                {
                    blocks = Blocks(b, c, deck) || Blocks(b, c, masts) || Blocks(b, c, bow) || Blocks(b, c, stern);
                }
                if (!blocks) continue;
                Hide(r, now);
                // A landmass hides whatever sits over it, even shallow water.
                // Shallows are excluded from the candidates, so this never
                // recurses.
                if (Mathf.Max(b.extents.x, b.extents.z) > BigExtent)
                {
                    // Grows the landmass bounds by 50 m each side in x and z; the large y growth
                    // makes only the horizontal test matter, since the shallow centre is tested at
                    // the landmass height.
                    var xz = b; xz.Expand(new Vector3(50f, 400f, 50f));
                    foreach (var s in _shallows)
                    {
                        if (s == null || !s.gameObject.activeInHierarchy) continue;
                        if (xz.Contains(new Vector3(s.bounds.center.x, b.center.y, s.bounds.center.z)))
                            Hide(s, now);
                    }
                }
            }

            _restore.Clear();
            foreach (var kv in _hidden)
            {
                // Destroyed renderers are collected too, so they leave the dictionary.
                if (kv.Key == null || now > kv.Value.Until) _restore.Add(kv.Key);
            }
            // Restoring goes through a separate list because the dictionary cannot change while it
            // is being enumerated.
            foreach (var r in _restore) Restore(r);
        }

        private void Hide(Renderer r, float now)
        {
            if (!_hidden.TryGetValue(r, out var h))
            {
                h = new Hidden();
                _hidden[r] = h;
                // Rendering is turned off only on the first hide; later hides only extend the
                // hold.
                r.forceRenderingOff = true;
            }
            h.Until = now + Hold;
        }

        // Ray targets: over the deck, at mast height, and 14 m fore and aft.
        private static void RayTargets(out Vector3 deck, out Vector3 masts, out Vector3 bow, out Vector3 stern,
                                  Vector3 p, Vector3 fwd)
        {
            deck = p + Vector3.up * 3f;
            masts = p + Vector3.up * 14f;
            bow = p + Vector3.up * 3f + fwd * 14f;
            stern = p + Vector3.up * 3f - fwd * 14f;
        }

        // Records every non-trigger collider between the camera and the
        // target, stopping 2 m short of the target.
        private void CollectHits(Vector3 from, Vector3 to)
        {
            var d = to - from;
            float len = d.magnitude;
            if (len < 1f) return;
            // Stopping 2 m short keeps the ship's own colliders near the target from counting.
            // Targets under 1 m away are skipped, since 1 m minus 2 m would give a negative
            // distance.
            int n = Physics.RaycastNonAlloc(from, d / len, _hits, len - 2f,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) _hitColliders.Add(_hits[i].collider);
        }

        // True when the ray to the target enters the bounds well before the
        // target, and the target itself is not inside the bounds.
        private static bool Blocks(Bounds b, Vector3 from, Vector3 to)
        {
            var d = to - from;
            float len = d.magnitude;
            if (len < 1f) return false;
            if (!b.IntersectRay(new Ray(from, d / len), out float dist)) return false;
            // Entry must come more than 6 m before the target, so bounds that only reach the ship
            // do not hide.
            return dist < len - 6f && !b.Contains(to);
        }

        private void Rescan()
        {
            _candidates.Clear();
            _shallows.Clear();
            foreach (var map in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!map.name.StartsWith("MapContent_") || !map.activeInHierarchy) continue;
                foreach (Transform child in map.transform)
                {
                    if (!child.gameObject.activeInHierarchy) continue;
                    if (child.name == "Shallows")
                    {
                        // Shallow pieces; seafloor slates and huge pieces are skipped.
                        foreach (var r in child.GetComponentsInChildren<Renderer>(false))
                        {
                            if (r.name.StartsWith("Seafloor")) continue;
                            var b = r.bounds;
                            // Pieces 300 m or more across are never hidden with a landmass.
                            if (Mathf.Max(b.extents.x, b.extents.z) >= 300f) continue;
                            _shallows.Add(r);
                        }
                    }
                    else
                    {
                        // Candidates are renderers whose bounds reach above
                        // 3 m; particles, lines and trails are left alone.
                        foreach (var r in child.GetComponentsInChildren<Renderer>(false))
                        {
                            if (r is ParticleSystemRenderer or LineRenderer or TrailRenderer) continue;
                            // Anything that stays under 3 m cannot block rays aimed at 3 m and
                            // above.
                            if (r.bounds.max.y < 3f) continue;
                            _candidates.Add(r);
                        }
                    }
                }
            }
        }

        private void Restore(Renderer r)
        {
            // The map check keeps this component from un-hiding a renderer it never hid.
            if (r != null && _hidden.ContainsKey(r)) r.forceRenderingOff = false;
            _hidden.Remove(r);
        }

        private void RestoreAll()
        {
            if (_hidden.Count == 0) return;
            _restore.Clear();
            _restore.AddRange(_hidden.Keys);
            foreach (var r in _restore) Restore(r);
        }

        private void OnDisable()
        {
            RestoreAll();
        }
    }
}
