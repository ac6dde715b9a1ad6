/*
 * Shows a short-lived arc around the local ship on a screen-space canvas, turned toward the world
 * point a hit came from. Report passes each hit to TargetPlates, then, outside batch mode, builds
 * the one overlay canvas and this component on first use and hands the point to Add. Add picks an
 * arc to restart (a recent nearby one, then an expired one, else a new image), so the pool grows
 * only with arcs visible at the same time. LateUpdate ages every arc each frame, then places,
 * turns, fades and scales the visible ones from the hull centre's screen position.
 */
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>Red arc on the player's edge, pointing at whoever shot them (Warehouse hud3_hit_arc). Every report is also passed on to TargetPlates.</summary>
    public sealed class HitIndicator : MonoBehaviour
    {
        /// <summary>
        /// Set only by Report, which creates it on first use.
        /// </summary>
        static HitIndicator _inst;
        readonly System.Collections.Generic.List<Arc> _arcs = new System.Collections.Generic.List<Arc>();
        RectTransform _root;
        Sprite _sprite;

        /// <summary>
        /// Life is in seconds and Radius in reference canvas units from the hull centre; MaxAlpha
        /// caps opacity and also sets the green channel.
        /// </summary>
        const float Life = 1.2f, Radius = 150f, MaxAlpha = 0.55f;

        public static void Report(Vector3 fromWorld)
        {
            TargetPlates.ReportHit(fromWorld);
            if (Application.isBatchMode) return;
            if (_inst == null)
            {
                var go = new GameObject("HitIndicator", typeof(Canvas), typeof(CanvasScaler));
                var c = go.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 40;
                var s = go.GetComponent<CanvasScaler>(); s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1920, 1080); s.matchWidthOrHeight = .5f;
                _inst = go.AddComponent<HitIndicator>();
                _inst._root = (RectTransform)go.transform;
                _inst._sprite = HudArt.Get("hud3_hit_arc");
            }
            _inst.Add(fromWorld);
        }

        void Add(Vector3 from)
        {
            // Merge bursts from the same quarter into one arc.
            Arc a = null;
            // A hit within 0.3 s and 15 world units of a live arc (compared squared, 225) restarts
            // that arc instead of stacking a second one.
            foreach (var r in _arcs) if (r.Age < .3f && (r.From - from).sqrMagnitude < 15f * 15f) { a = r; break; }
            // An arc whose Age has reached Life is hidden, so its image can be reused.
            if (a == null) { foreach (var r in _arcs) if (r.Age >= Life) { a = r; break; } }
            if (a == null)
            {
                a = new Arc { Img = HudArt.Img(_root, "Arc", _sprite, Color.white, new Vector2(250, 120)) };
                a.Img.preserveAspect = false; a.Img.raycastTarget = false;
                _arcs.Add(a);
            }
            a.From = from; a.Age = 0;
        }

        /// <summary>
        /// Cache for HullCentre: the ship it was measured on, its centre in ship-local space, and
        /// the seconds left before it is measured again.
        /// </summary>
        GameObject _hullOf; Vector3 _hullLocal; float _hullT;

        // Hull centre in GAMEPLAY terms = where HitFx puts impacts (mid-hull). A
        // transform pivot sits under the keel and above the rail, which clipped the arc.
        Vector3 HullCentre(GameObject ship)
        {
            // Because of short-circuiting, the timer only counts down while the same ship is asked
            // for; a different ship or 2 s of unscaled time forces a new measurement.
            if (ship != _hullOf || (_hullT -= Time.unscaledDeltaTime) <= 0f)
            {
                _hullOf = ship; _hullT = 2f; _hullLocal = Vector3.zero;
                bool any = false; Bounds b = default;
                foreach (var r in ship.GetComponentsInChildren<MeshRenderer>())
                {
                    if (!r.enabled || r.bounds.size.sqrMagnitude < .01f) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // With no usable renderer the offset stays zero, which is the pivot; y is dropped
                // so the point sits at the pivot's local height.
                if (any) { _hullLocal = ship.transform.InverseTransformPoint(b.center); _hullLocal.y = 0; }
            }
            return ship.transform.TransformPoint(_hullLocal);
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            var ship = MapRuntime.LocalShip();
            float dt = Time.unscaledDeltaTime;
            // Turns screen pixels into canvas units; for example, a lossyScale of 0.5 gives 2, so
            // a pixel x of 100 becomes 200.
            float scl = _root.lossyScale.x > 0 ? 1f / _root.lossyScale.x : 1f;
            for (int k = 0; k < _arcs.Count; k++)
            {
                var a = _arcs[k]; a.Age += dt;
                bool show = a.Age < Life && cam != null && ship != null && Settings.GameSettings.ShowHitDirection;
                if (a.Img.enabled != show) a.Img.enabled = show;
                if (!show) continue;
                var h3 = HullCentre(ship);
                var e = cam.WorldToScreenPoint(h3);
                var t3 = cam.WorldToScreenPoint(a.From);
                var dir = new Vector2(t3.x - e.x, t3.y - e.y);
                // A point behind the camera projects mirrored, so the direction is flipped.
                if (t3.z < 0) dir = -dir;                                    // behind the camera
                // If the source is within 1 px of the hull centre, the arc defaults to pointing
                // up.
                if (dir.sqrMagnitude < 1f) dir = Vector2.up;
                dir.Normalize();

                var rt = a.Img.rectTransform;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.anchoredPosition = new Vector2(e.x, e.y) * scl + dir * Radius;
                // Subtracting 90 degrees lines the image's local up axis with dir.
                rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90);
                float u = a.Age / Life;
                // Alpha fades in over the first 8% of Life, holds, then eases out from 35% to
                // 100%; at u = 0.04 it is 0.5 × 0.55 = 0.275.
                float al = (u < .08f ? u / .08f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.35f, 1f, u))) * MaxAlpha;
                a.Img.color = new Color(1f, MaxAlpha, .45f, al);
                // Scale starts at 1.08 and settles to 1 at a quarter of Life (0.3 s).
                rt.localScale = Vector3.one * (1f + .08f * (1f - Mathf.Clamp01(u * 4f)));
            }
        }

        /// <summary>
        /// Age starts at 99, above Life, so an arc counts as expired until Add sets it to zero.
        /// </summary>
        sealed class Arc { public Image Img; public Vector3 From; public float Age = 99; }
    }
}
