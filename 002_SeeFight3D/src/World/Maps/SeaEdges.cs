using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// The sea borders (297.md, 303.md).
    ///
    /// There is no barrier, only buoys. Open edges of the sea get a close row
    /// of stone buoys with brass reflectors (every 70 m); an edge shared with
    /// another sea gets a sparser row (every 180 m) and a sign naming the sea
    /// beyond it, shown only while the player is in the sea on that side.
    ///
    /// The sign sits on the nearest point of the border, faces the camera,
    /// and fades in between ~260 m and ~120 m.
    /// </summary>
    public sealed class SeaEdges : MonoBehaviour
    {
        public static SeaEdges Create()
        {
            var go = new GameObject("SeaEdges");
            var inst = go.AddComponent<SeaEdges>();
            // In batch mode the component exists but builds nothing, so the border list stays
            // empty and LateUpdate does nothing.
            if (!Application.isBatchMode) inst.Build();
            return inst;
        }

        private readonly List<(SeaWorld.Region from, EdgeDir dir, SeaWorld.Region to, Transform label)> _borders
            = new();

        private void Build()
        {
            var font = World.Maps.ZoneBanner.HeadingFont();
            // Open edges get the red-stone set; shared borders use the teal set below so the two
            // kinds can be told apart.
            var stone = MapEdges.MakeMat(new Color(0.75f, 0.2f, 0.14f), 0.35f);
            var brass = MapEdges.MakeMat(new Color(0.95f, 0.88f, 0.62f), 0.5f, new Color(1f, 0.7f, 0.3f) * 1.6f);
            var stoneN = MapEdges.MakeMat(new Color(0.12f, 0.45f, 0.5f), 0.4f);
            var brassN = MapEdges.MakeMat(new Color(0.95f, 0.8f, 0.4f), 0.6f, new Color(1f, 0.8f, 0.35f) * 1.2f);

            // Distance from a tile's centre to its border line.
            const float half = 600f;
            foreach (var r in SeaWorld.Regions)
            {
                for (int d = 0; d < 4; d++)
                {
                    var dir = (EdgeDir)d;
                    var neighbour = SeaWorld.Neighbour(r, dir);
                    var outward = MapGrid.Outward(dir);
                    var along = Vector3.Cross(Vector3.up, outward);
                    var edge = new GameObject(neighbour == null
                        ? $"Boundary_{r.code}_{dir}" : $"Border_{r.code}_{dir}_{neighbour.code}").transform;
                    edge.SetParent(transform, false);
                    if (neighbour == null)
                        for (float p = -half + 40f; p <= half - 40f; p += 70f)
                            MapEdges.Buoy(edge, r.offset + outward * half + along * p, stone, brass);
                    else if (dir == EdgeDir.West || dir == EdgeDir.South)
                        Object.Destroy(edge.gameObject); // the shared line is built once, from the neighbour's side
                    else
                    {
                        // With a 180 m step, buoys stand at -540, -360, … up to 540 m, 7 in all.
                        for (float p = -half + 60f; p <= half - 60f; p += 180f)
                            MapEdges.Buoy(edge, r.offset + outward * half + along * p, stoneN, brassN);

                        // One border holds two labels, one for each side; only the label of the
                        // sea the player is in shows.
                        _borders.Add((r, dir, neighbour, Label(edge, font)));
                        // and the reverse direction from the neighbour's side
                        _borders.Add((neighbour, MapGrid.Opposite(dir), r, Label(edge, font)));
                    }
                }
            }
        }

        private static Transform Label(Transform parent, Font font)
        {
            var t = new GameObject("BorderLabel").transform;
            t.SetParent(parent, false);
            var tm = t.gameObject.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = 0.42f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // Starts fully transparent so nothing shows until LateUpdate first runs.
            tm.color = new Color(1f, 0.88f, 0.55f, 0f);
            var mr = t.GetComponent<MeshRenderer>();
            if (font != null) mr.sharedMaterial = font.material;
            return t;
        }

        private void LateUpdate()
        {
            if (Application.isBatchMode || _borders.Count == 0) return;
            var cam = Camera.main;
            var ship = MapRuntime.LocalShip();
            // Without a ship the camera's position is used, and the world origin if there is
            // neither.
            var pos = ship != null ? ship.transform.position : (cam != null ? cam.transform.position : Vector3.zero);
            var here = SeaWorld.ZoneAt(pos);

            foreach (var (from, dir, to, label) in _borders)
            {
                if (label == null) continue;
                var tm = label.GetComponent<TextMesh>();
                bool show = from == here;
                var c = tm.color;
                // Labels for other seas are hidden but still exist, so they can show again without
                // rebuilding.
                if (!show) { c.a = 0f; tm.color = c; continue; }

                // On the border point nearest the player, pulled 70 m toward
                // the middle of the edge and 14 m inside the tile.
                var edgeP = MapGrid.EdgePoint(dir, pos - from.offset);
                var outward = MapGrid.Outward(dir);
                var along = Vector3.Cross(Vector3.up, outward);
                float side = Vector3.Dot(edgeP, along);
                // Shifted 70 m toward the middle of the edge so the sign does not sit on a corner
                // where two borders meet.
                edgeP += along * (side > 0f ? -70f : 70f);
                var sign = from.offset + edgeP - outward * 14f + Vector3.up * 9f;
                label.position = sign;
                tm.text = dir == EdgeDir.West ? $"←  {to.Label}"
                        : dir == EdgeDir.East ? $"{to.Label}  →" : to.Label;
                if (cam != null)
                    label.rotation = Quaternion.LookRotation(label.position - cam.transform.position);

                float dist = Vector3.Distance(new Vector3(pos.x, 0, pos.z), new Vector3(sign.x, 0, sign.z));
                // Alpha is 0 beyond 260 m, 0.95 at 120 m or closer, and linear between; at 190 m
                // it is 0.475.
                c.a = Mathf.Clamp01(Mathf.InverseLerp(260f, 120f, dist)) * 0.95f;
                tm.color = c;
            }
        }
    }
}
