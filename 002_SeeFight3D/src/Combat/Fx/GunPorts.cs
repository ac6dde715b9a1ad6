using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Gun ports — where muzzle flashes and smoke are born. Fire points are a ship's
    /// <c>Shoot Point</c> children, taken in the ship's local space and split by the sign of x
    /// into port and starboard. Bow-chaser builds use their own cannon pieces instead, and a
    /// ship with neither gets banks of muzzles spread along its hull bounds from
    /// <see cref="ShipHitLocator"/>.
    /// </summary>
    public static class GunPorts
    {
        // Cached per ship, in the ship's local space.
        private static readonly Dictionary<Transform, (List<Vector3> port, List<Vector3> stbd)> Cache
            = new Dictionary<Transform, (List<Vector3>, List<Vector3>)>();
        // Ships whose muzzles come from BowMuzzles rather than a broadside.
        private static readonly HashSet<Transform> BowGun = new HashSet<Transform>();

        /// <summary>Forgets a ship's cached fire points, e.g. after its model was rebuilt.</summary>
        public static void Invalidate(Transform ship)
        {
            if (ship != null) { Cache.Remove(ship); BowGun.Remove(ship); }
        }

        /// <summary>True for a bow-chaser build, whose muzzles serve both sides alike.</summary>
        public static bool IsBowGun(Transform ship)
        {
            // Resolving with a point one unit to the right fills the cache and the bow-gun set as
            // a side effect; the side chosen does not matter here.
            if (ship != null && !Cache.ContainsKey(ship)) Resolve(ship, ship.position + ship.right, out _);
            return ship != null && BowGun.Contains(ship);
        }

        /// <summary>The fire points on the firing side of <paramref name="ship"/>, in its local
        /// space, foremost first. A bow-chaser build returns the same muzzles for either side.</summary>
        public static List<Vector3> Resolve(Transform ship, Vector3 targetPos, out bool starboard)
        {
            // A target dead abeam at zero dot product counts as starboard, so a point on the
            // centreline plane never gets an empty side choice.
            starboard = Vector3.Dot(targetPos - ship.position, ship.right) >= 0f;
            if (!Cache.TryGetValue(ship, out var sides))
            {
                // Unity's overloaded == treats a destroyed ship as null; drop those entries.
                if (Cache.Count > 256)
                {
                    // Keys are copied first because removing from a dictionary while enumerating
                    // it throws.
                    foreach (var key in new List<Transform>(Cache.Keys))
                        if (ReferenceEquals(key, null) || key == null) Cache.Remove(key);
                    foreach (var key in new List<Transform>(BowGun))
                        if (ReferenceEquals(key, null) || key == null) BowGun.Remove(key);
                }
                // Bow-chaser cannon pieces win over Shoot Point children; a ship that has both is
                // treated only as a bow-chaser.
                List<Vector3> bow = BowMuzzles(ship);
                if (bow != null)
                {
                    // Both sides share one list instance, so a caller that edits the returned list
                    // changes it for both sides.
                    sides = (bow, bow);
                    BowGun.Add(ship);
                }
                else sides = Find(ship);
                // Every ship is cached after its first call, including synthetic fallbacks, until
                // Invalidate is called.
                Cache[ship] = sides;
            }
            return starboard ? sides.stbd : sides.port;
        }

        private static (List<Vector3> port, List<Vector3> stbd) Find(Transform ship)
        {
            var portHull = new List<(string, Vector3)>();
            var stbdHull = new List<(string, Vector3)>();
            foreach (var hull in ship.GetComponentsInChildren<Transform>(false))
            {
                var name = hull.name;
                // Only active children count, because GetComponentsInChildren is called with
                // false; a port hidden at first lookup stays missing until Invalidate.
                if (!name.StartsWith("Shoot Point")) continue;
                Vector3 p = ship.InverseTransformPoint(hull.position);
                (p.x >= 0f ? stbdHull : portHull).Add((name, p));
            }

            // A ship with fire points on only one side gets them mirrored across her centreline.
            if (portHull.Count == 0 && stbdHull.Count > 0)
                foreach (var (name, p) in stbdHull) portHull.Add((name, new Vector3(-p.x, p.y, p.z)));
            // Because the port side was mirrored just above, this only runs when the port side
            // already had points of its own, so a ship gets mirrored at most once.
            if (stbdHull.Count == 0 && portHull.Count > 0)
                foreach (var (name, p) in portHull) stbdHull.Add((name, new Vector3(-p.x, p.y, p.z)));

            // Both sides are empty only when no Shoot Point was found at all.
            if (portHull.Count > 0 && stbdHull.Count > 0)
            {
                // Foremost fire points first.
                portHull.Sort((a, b) => b.Item2.z.CompareTo(a.Item2.z));
                stbdHull.Sort((a, b) => b.Item2.z.CompareTo(a.Item2.z));

                return (portHull.ConvertAll(x => x.Item2), stbdHull.ConvertAll(x => x.Item2));
            }
            // The synthetic fallback is not sorted here; Synthetic builds its lists foremost first
            // already.
            return Synthetic(ship);
        }

        /// <summary>Muzzles of builds that fire from their own cannon pieces: the
        /// <c>admin_galley2_Cannon</c> bow pieces, the <c>admin_galley</c> deck guns and
        /// <c>Big_cannon_body</c> barrels. Null when the ship has none of them.</summary>
        private static List<Vector3> BowMuzzles(Transform ship)
        {
            var ports = new List<Vector3>();
            foreach (var rend in ship.GetComponentsInChildren<Renderer>(false))
            {
                if (rend.name.StartsWith("admin_galley2_Cannon"))
                {
                    // Fit the piece's mesh box in ship space; its mouth is the forward end,
                    // 0.6 of the way up.
                    Bounds mesh = rend.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null
                        ? mf.sharedMesh.bounds
                        : new Bounds(Vector3.zero, Vector3.one);
                    // Start with an inverted box so the first corner sets both bounds.
                    Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                    // The eight corners come from the three low bits of i, one per axis, so the
                    // rotated box is fitted exactly in ship space.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = mesh.center + Vector3.Scale(mesh.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = ship.InverseTransformPoint(rend.transform.TransformPoint(corner));
                        lo = Vector3.Min(lo, p);
                        hi = Vector3.Max(hi, p);
                    }
                    // Taking hi.z as the mouth assumes the ship's forward is +z; a piece that
                    // points aft would still get its forward-most face.
                    ports.Add(new Vector3((lo.x + hi.x) * 0.5f, Mathf.Lerp(lo.y, hi.y, 0.6f), hi.z));
                }
                else if (rend.name.StartsWith("admin_galley2"))
                {
                    // This branch must stay after the Cannon test, since every Cannon name also
                    // starts with admin_galley2.
                    continue;   // the rest of that model does not fire
                }
                else if (rend.name.StartsWith("admin_galley") && !rend.name.Contains("Sails"))
                {
                    // Two fixed points in the frame of the model's top transform under the ship.
                    foreach (var local in new[] { new Vector3(-1f, 6.2f, 8.4f), new Vector3(1f, 5.6f, 10.6f) })
                    {
                        // The loop walks up to the child directly under the ship, so the fixed
                        // points follow that model's pose and scale.
                        var t = rend.transform;
                        while (t.parent != null && t.parent != ship) t = t.parent;
                        ports.Add(ship.InverseTransformPoint(t.TransformPoint(local)));
                    }
                    // Breaking here drops any cannon pieces already found and any later renderers.
                    break;   // these two are the only muzzles she has
                }
                else if (rend.name.StartsWith("Big_cannon_body"))
                {
                    // Near the top of the barrel, toward its forward end.
                    Bounds b = rend.bounds;
                    Vector3 c = ship.InverseTransformPoint(b.center), h = b.extents;
                    // The forward reach uses the larger of the z and x extents because world-space
                    // bounds swap axes when the ship turns; for extents of 1 and 3 the muzzle sits
                    // 2.52 ahead of the centre.
                    ports.Add(new Vector3(c.x, c.y + h.y * 0.72f, c.z + Mathf.Max(h.z, h.x) * 0.84f));
                }
            }
            // Null, not an empty list, tells Resolve to fall back to Find.
            if (ports.Count == 0) return null;
            // The list is doubled, so each muzzle appears twice and a volley that takes one point
            // per shot fires from each one twice.
            var all = new List<Vector3>(ports);
            all.AddRange(ports);
            return all;
        }

        /// <summary>Only when a ship has no fire points of its own: banks of muzzles at deck
        /// height along the measured hull box.</summary>
        private static (List<Vector3> port, List<Vector3> stbd) Synthetic(Transform ship)
        {
            Vector3 center = ship.position + Vector3.up * 3f;
            float halfLen = 8f, halfWid = 2.5f, deckY = 3f;
            if (ShipHitLocator.TryGetHullBounds(ship, out var b))
            {
                center = b.center;
                // The longer horizontal extent is taken as the length because world bounds do not
                // follow the hull's heading.
                halfLen = Mathf.Max(b.extents.x, b.extents.z);
                halfWid = Mathf.Min(b.extents.x, b.extents.z);
                deckY = Mathf.Lerp(b.min.y, b.max.y, 0.62f);
            }

            // Hull length picks the bank size: under 16 m gives 2 guns, under 24 m gives 3,
            // anything longer gives 4. A 20 m hull has 3.
            int n = halfLen * 2f < 16f ? 2 : halfLen * 2f < 24f ? 3 : 4;
            var port = new List<Vector3>();
            var stbd = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // Foremost first, then aft along the hull.
                float along = n == 1 ? 0f : Mathf.Lerp(0.45f, -0.45f, i / (float)(n - 1));
                Vector3 p = center + ship.forward * (halfLen * 2f * along);
                p.y = deckY;
                // At 0.95 of the half-width the muzzle sits just inside the hull side.
                stbd.Add(ship.InverseTransformPoint(p + ship.right * halfWid * 0.95f));
                port.Add(ship.InverseTransformPoint(p - ship.right * halfWid * 0.95f));
            }
            return (port, stbd);
        }
    }
}
