/*
 * Runs on the server to move ships between neighbouring sea maps, and on clients it draws the buoy
 * rows and neighbour labels that mark those seams. Create asks MapGrid for the map's neighbours
 * and stores one link per neighbour that exists; outside batch mode it also builds buoys and a
 * label for each link, filling the label slot it left null. Update polls each ship in
 * CaptainRegistry.All at most five times a second and hands any ship past the seam to
 * ServerTravelEdge with an arrival point and its yaw. LateUpdate keeps each label near the local
 * ship and fades it by distance, while BuoyBob floats each buoy on the ocean surface.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// The 600->606 seam logic. For every connected ship: once it is past 606 on its
    /// dominant axis, travel it to the neighbouring map, keeping its heading.
    /// </summary>
    public sealed class MapEdges : MonoBehaviour
    {
        /// <summary>
        /// Map this component serves; it is set only by Create, and while it is null Update does
        /// nothing.
        /// </summary>
        MapDefinition _def;
        /// <summary>
        /// Time.time before which Update skips its next seam check.
        /// </summary>
        float _next;

        /// <summary>
        /// Builds the seam object for one map. Directions are cast from 0 to 3, so each EdgeDir is
        /// asked once; a direction with no grid neighbour gets no link, and a lone map ends with an
        /// empty list.
        /// </summary>
        public static MapEdges Create(MapDefinition def)
        {
            var go = new GameObject("MapEdges");
            var e = go.AddComponent<MapEdges>();
            e._def = def;
            for (int i = 0; i < 4; i++)
            {
                var n = MapGrid.Neighbour(def.id, (EdgeDir)i);
                // The label starts null and is filled in by BuildMarkers; on headless runs it
                // stays null, and LateUpdate skips such entries.
                if (n != null) e._links.Add(((EdgeDir)i, n, null));
            }
            // Batch mode is a headless process, so no buoys, labels or materials are made there.
            if (!Application.isBatchMode) e.BuildMarkers();
            return e;
        }

        /// <summary>
        /// Read-only view of the links in ascending EdgeDir order, with each label null until
        /// built.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<(EdgeDir dir, MapDefinition map, Transform label)> Links
        { get { return _links; } }

        void Update()
        {
            if (_def == null) return;
            var nm = NetworkManager.Singleton;
            // Only a listening server moves ships; clients and stopped sessions return here, so
            // travel is decided in one place.
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            // Five map checks a second is plenty.
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;

            // Do not read a player's position while their scene is still loading.
            if (MapRuntime.Current == null || Time.time - MapRuntime.Current.LoadedAt < 3f) return;

            // Ships that are missing or already travelling are skipped, so one crossing cannot
            // start a second trip while the first is pending.
            foreach (var c in CaptainRegistry.All)
            {
                var ship = c.Ship;
                if (ship == null || ship.TravelPending) continue;
                var p = ship.transform.position;
                EdgeDir d;
                // Crossed picks the dominant axis: a ship at (610, 0, -300) has |x| = 610, which
                // is at least 606 and at least |z|, so it leaves East.
                if (!MapGrid.Crossed(p, out d)) continue;
                var to = MapGrid.Neighbour(_def.id, d);
                // With no neighbour on that side there is no travel, and the ship is checked again
                // on the next tick.
                if (to == null) continue;
                // ArrivalPoint mirrors the ship to the far side of the next map: leaving East at z
                // = -300 arrives at (-545, 0.3, -300).
                var arrive = MapGrid.ArrivalPoint(d, p);
                // The current yaw is passed along so the ship keeps its heading after the move.
                ship.ServerTravelEdge(to, d, arrive, ship.transform.eulerAngles.y);
            }
        }

        /// <summary>
        /// Client-only. Builds one buoy row and one label per link, then writes the label back into
        /// _links in place of the null placeholder.
        /// </summary>
        void BuildMarkers()
        {
            _font = ZoneBanner.HeadingFont();
            // Two materials are shared by every buoy: a red body, and a cream cap whose orange
            // emission is scaled by 1.6 so it glows.
            var post = MakeMat(new Color(0.75f, 0.2f, 0.14f), 0.35f);
            var cap  = MakeMat(new Color(0.95f, 0.88f, 0.62f), 0.5f, new Color(1f, 0.7f, 0.3f) * 1.6f);
            for (int i = 0; i < _links.Count; i++)
            {
                var l = _links[i];
                var root = new GameObject("Edge_" + l.dir + "_to_" + l.map.id).transform;
                root.SetParent(transform, false);
                // A line of buoys along the boundary, plus a label naming the neighbour.
                var outward = MapGrid.Outward(l.dir);
                var side = Vector3.Cross(Vector3.up, outward);
                // s runs from -560 to 560 in steps of 70, giving 17 buoys centred on the edge.
                // side is the horizontal direction along the edge, and outward * Half puts each
                // buoy on the 600 line.
                for (float s = -560f; s <= 560f; s += 70f)
                {
                    var pos = outward * (MapGrid.Half) + side * s;
                    Buoy(root, pos, post, cap);
                }
                var label = new GameObject("NeighbourLabel").transform;
                label.SetParent(root, false);
                var tm = label.gameObject.AddComponent<TextMesh>();
                // The text is the neighbour's display name followed by an arrow.
                tm.text = l.map.displayName + "  \u2192";
                tm.font = _font;
                tm.fontSize = 64; tm.characterSize = 0.42f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = new Color(1f, 0.88f, 0.55f, 0.95f);
                var mr = label.GetComponent<MeshRenderer>();
                // TextMesh draws through its font's material; with no font the renderer keeps its
                // default material.
                if (_font != null) mr.sharedMaterial = _font.material;
                // Tuples are values, so the list entry has to be rewritten to store the label.
                _links[i] = (l.dir, l.map, label);
            }
        }

        // One channel marker: a body buoy on a riser with a gold cap, bobbing on the
        // swell.
        internal static void Buoy(Transform parent, Vector3 pos, Material body, Material cap)
        {
            var root = new GameObject("Buoy").transform;
            root.SetParent(parent, false);
            root.position = pos;
            // BuoyBob caches its resting position in Start, so the root must already be placed, as
            // it is just above.
            var bob = root.gameObject.AddComponent<BuoyBob>();

            var hull = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Each primitive's collider is destroyed so the marker has no physics presence;
            // Destroy takes effect at the end of the frame.
            Object.Destroy(hull.GetComponent<Collider>());
            hull.transform.SetParent(root, false);
            hull.transform.localScale = new Vector3(1.4f, 0.9f, 1.4f);
            hull.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            hull.GetComponent<MeshRenderer>().sharedMaterial = body;

            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(pole.GetComponent<Collider>());
            pole.transform.SetParent(root, false);
            pole.transform.localScale = new Vector3(0.18f, 1.4f, 0.18f);
            pole.transform.localPosition = new Vector3(0f, 2.4f, 0f);
            pole.GetComponent<MeshRenderer>().sharedMaterial = body;

            var lamp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(lamp.GetComponent<Collider>());
            lamp.transform.SetParent(root, false);
            lamp.transform.localScale = Vector3.one * 0.55f;
            lamp.transform.localPosition = new Vector3(0f, 3.9f, 0f);
            lamp.GetComponent<MeshRenderer>().sharedMaterial = cap;

            // Phase comes from position so neighbouring buoys move out of step: a buoy at (600, 0,
            // -560) gets 222 - 117.6 = 104.4.
            bob.Phase = pos.x * 0.37f + pos.z * 0.21f;
        }

        /// <summary>
        /// Makes a new URP Lit material on every call. smooth sets smoothness and metallic is
        /// always 0. Emission is switched on only when a colour is given, because _EmissionColor
        /// shows only with the _EMISSION keyword enabled.
        /// </summary>
        internal static Material MakeMat(Color c, float smooth, System.Nullable<Color> emission = null)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", 0f);
            if (emission.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission.Value);
            }
            return m;
        }

        // Billboard each label toward the camera and fade it with how close the player
        // is to that edge.
        void LateUpdate()
        {
            // Labels are never built in batch mode, so there is nothing to update.
            if (Application.isBatchMode) return;
            var cam = Camera.main;
            var ship = MapRuntime.LocalShip();
            // The reference point is the local ship, or else the main camera, or else the origin.
            var p = ship != null ? ship.transform.position : cam != null ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < _links.Count; i++)
            {
                var l = _links[i];
                if (l.label == null) continue;
                // Just inside the edge, raised above the water.
                var at = MapGrid.EdgePoint(l.dir, p) - MapGrid.Outward(l.dir) * 14f + Vector3.up * 9f;
                l.label.position = at;
                // Facing from the camera through the label turns the text's readable side toward
                // the viewer.
                if (cam != null) l.label.rotation = Quaternion.LookRotation(l.label.position - cam.transform.position);
                var d = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(at.x, 0f, at.z));
                var tm = l.label.GetComponent<TextMesh>();
                var c = tm.color;
                // Alpha is full within 120 units of the label point and zero beyond 260: at 190
                // units InverseLerp gives 0.5, so alpha is 0.475.
                c.a = Mathf.Clamp01(Mathf.InverseLerp(260f, 120f, d)) * 0.95f;
                tm.color = c;
            }
        }

        Font _font;
        /// <summary>
        /// One entry per existing neighbour: the edge direction, the neighbour map, and its label.
        /// </summary>
        readonly List<(EdgeDir dir, MapDefinition map, Transform label)> _links =
            new List<(EdgeDir, MapDefinition, Transform)>();
    }

    /// <summary>A channel buoy rising on the swell.</summary>
    public sealed class BuoyBob : MonoBehaviour
    {
        /// <summary>
        /// Offsets the yaw (Phase * 40 degrees) and the sway timing so buoys do not move in unison.
        /// </summary>
        public float Phase;
        Vector3 _base;
        /// <summary>
        /// Caches the spawn point, so the waves are always sampled at this fixed x/z.
        /// </summary>
        void Start() { _base = transform.position; }
        void Update()
        {
            var swell = OceanWaves.SampleHeight(_base.x, _base.z, Time.time);
            var tilt = OceanWaves.SampleNormal(_base.x, _base.z, Time.time, 0.35f);
            // The buoy sits 0.2 below the sampled surface height.
            transform.position = new Vector3(_base.x, swell - 0.2f, _base.z);
            // Tilts 80% of the way toward the wave normal, then adds the fixed yaw and a roll of
            // ±4 degrees at 1.3 rad/s.
            transform.rotation = Quaternion.FromToRotation(Vector3.up, Vector3.Lerp(Vector3.up, tilt, 0.8f))
                               * Quaternion.Euler(0f, Phase * 40f, Mathf.Sin(Time.time * 1.3f + Phase) * 4f);
        }
    }
}
