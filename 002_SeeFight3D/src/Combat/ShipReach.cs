/*
 * Measures the horizontal gap between two ships' outlines rather than their pivots. Each transform
 * gets a cached rectangle in its own local XZ plane, built from enabled mesh renderers named with
 * "hull", else from enabled solid colliders, else collapsed to the pivot point. Gap alternates
 * closest-point projections between the two shapes.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeeFight3D.Combat
{
    public static class ShipReach
    {
        static readonly Dictionary<Transform, Hull> Cache = new();
        sealed class Hull
        {
            public Bounds Local;
            public bool Point;
            public int Renderers;
        }
        static Hull Of(Transform t)
        {
            int r = t.GetComponentsInChildren<Renderer>(false).Length;
            // The cache entry is reused only while the count of active renderers stays the same;
            // enabling or hiding a part rebuilds it.
            if (Cache.TryGetValue(t, out var c) && c.Renderers == r) return c;
            var h = new Hull { Renderers = r, Point = true };
            bool any = false; Bounds b = default;
            foreach (var mf in t.GetComponentsInChildren<Renderer>(false))
            {
                if (!(mf is MeshRenderer) && !(mf is SkinnedMeshRenderer)) continue;
                if (!mf.enabled || !mf.name.ToLowerInvariant().Contains("hull")) continue;
                AddLocal(t, mf.bounds, ref b, ref any);
            }
            if (!any)
            {
                foreach (var col in t.GetComponentsInChildren<Collider>(false))
                {
                    // Triggers are skipped except one named exactly Targetable Collider.
                    if (!col.enabled || (col.isTrigger && col.name != "Targetable Collider")) continue;
                    AddLocal(t, col.bounds, ref b, ref any);
                }
            }
            if (any) { h.Local = b; h.Point = false; }
            Cache[t] = h;
            return h;
        }
        /// <summary>
        /// Takes the four horizontal corners of a world bounding box at its centre height, maps
        /// them into t's space with y dropped, and grows b; the first corner starts b at zero size.
        /// </summary>
        static void AddLocal(Transform t, Bounds wb, ref Bounds b, ref bool any)
        {
            var e = wb.extents;
            for (int i = 0; i < 4; i++)
            {
                var off = new Vector3((i & 1) == 0 ? -e.x : e.x, 0f, (i & 2) == 0 ? -e.z : e.z);
                var l = t.InverseTransformPoint(wb.center + off); l.y = 0f;
                if (!any) { b = new Bounds(l, Vector3.zero); any = true; } else b.Encapsulate(l);
            }
        }
        static Vector3 Nearest(Transform t, Hull h, Vector3 p)
        {
            if (h.Point) { var d = t.position; d.y = 0f; return d; }
            // Clamping in local space gives the rectangle point closest to p, or p itself when p
            // lies inside.
            var q = t.InverseTransformPoint(p);
            q = new Vector3(Mathf.Clamp(q.x, h.Local.min.x, h.Local.max.x), 0f,
                            Mathf.Clamp(q.z, h.Local.min.z, h.Local.max.z));
            var world = t.TransformPoint(q); world.y = 0f;
            return world;
        }
        public static float Gap(Transform a, Transform b)
        {
            // Null gives float.MaxValue so range checks against it fail.
            if (a == null || b == null) return float.MaxValue;
            var ha = Of(a); var hb = Of(b);
            var wa = a.position; wa.y = 0f;
            var wb = Nearest(b, hb, wa);
            var wa2 = Nearest(a, ha, wb);
            // Two more rounds refine the first pair. Overlapping rectangles give 0, and two
            // pivot-only ships at (0,0,0) and (30,0,40) give 50.
            for (int i = 0; i < 2; i++) { wb = Nearest(b, hb, wa2); wa2 = Nearest(a, ha, wb); }
            return Vector3.Distance(wa2, wb);
        }
    }
}
