// Stand-in for the Unity engine: colliders and physics queries; queries test only the colliders the code made, by their shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        // Every collider made, so queries need not walk the whole scene.
        internal static readonly List<Collider> s_All = new List<Collider>();
        protected Collider() { s_All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// The world box around the shape.
        public Bounds bounds => Bounds3.ToWorld(LocalBox(), transform.localToWorldMatrix);
        internal abstract Bounds LocalBox();
        /// The nearest point of the shape (the point itself when inside).
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            var m = transform.localToWorldMatrix;
            var b = LocalBox();
            var p = m.inverse.MultiplyPoint3x4(position);
            return m.MultiplyPoint3x4(Vector3.Max(b.min, Vector3.Min(b.max, p)));
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center);
            var d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// 0, 1, 2: the local x, y or z axis.
        public int direction { get; set; } = 1;
        Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f + Axis * Mathf.Max(0f, height - radius * 2f));
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var half = Axis * Mathf.Max(0f, height * 0.5f - radius);
            Vector3 a = transform.TransformPoint(center - half), b = transform.TransformPoint(center + half);
            var ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            var c = a + ab * t;
            var d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    /// Tested as the box around its mesh.
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // The live colliders and their world boxes, taken once a frame (or when colliders are
        // added), as Unity's queries see the transforms of the last physics sync.
        static int s_Frame = -1, s_Count = -1;
        static readonly List<(Collider c, Bounds b)> s_Live = new List<(Collider, Bounds)>();

        static List<(Collider c, Bounds b)> Live(int layerMask, QueryTriggerInteraction q)
        {
            if (s_Frame != Time.frameCount || s_Count != Collider.s_All.Count)
            {
                Collider.s_All.RemoveAll(c => c == null);
                s_Live.Clear();
                foreach (var c in Collider.s_All)
                    if (!c.gameObject.m_IsAsset && c.gameObject.activeInHierarchy) s_Live.Add((c, c.bounds));
                s_Frame = Time.frameCount; s_Count = Collider.s_All.Count;
            }
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var l = new List<(Collider c, Bounds b)>();
            foreach (var e in s_Live)
                if (e.c != null && e.c.enabled && (triggers || !e.c.isTrigger) && (layerMask & (1 << e.c.gameObject.layer)) != 0) l.Add(e);
            return l;
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var l = new List<Collider>();
            foreach (var (c, b) in Live(layerMask, queryTriggerInteraction))
                if (b.SqrDistance(position) <= radius * radius && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        // ---- casts: a sphere traced along the ray against each shape's distance ----
        static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Unlike Unity, an infinite maxDistance reaches only 100000 units, and a shape that
            // the march doesn't close in on within 256 steps gives no hit.
            float t = 0f, limit = float.IsInfinity(maxDistance) ? 100000f : maxDistance;
            if ((c.ClosestPoint(origin) - origin).magnitude <= radius) return false; // starts inside: not hit, as in Unity
            for (int i = 0; i < 256 && t <= limit; i++)
            {
                var p = origin + dir * t;
                var cp = c.ClosestPoint(p);
                float d = (p - cp).magnitude - radius;
                if (d < 1e-3f)
                {
                    var n = (p - cp).sqrMagnitude > 1e-12f ? (p - cp).normalized : -dir;
                    hit = new RaycastHit { point = cp, normal = n, distance = t, collider = c };
                    return true;
                }
                t += d;
            }
            return false;
        }
        static List<RaycastHit> CastAll(Vector3 origin, Vector3 dir, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return l;
            dir = dir.normalized;
            foreach (var (c, b) in Live(layerMask, q))
            {
                var box = b; box.Expand(radius * 2f);
                if (box.IntersectRay(new Ray(origin, dir), out float near) && near <= maxDistance && Cast(c, origin, dir, radius, maxDistance, out var h)) l.Add(h);
            }
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var l = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }

        /// <summary>
        /// Results come nearest first here, because CastAll sorts them, whereas Unity leaves their
        /// order undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var l = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }
    }
}
