/*
 * Keeps only the current region's content active and outlines that region with a gold line on the
 * water. Init subscribes OnZone to SeaZoneTracker.Changed after scene load, except on headless
 * runs. Each zone change runs ApplyContent, which toggles the children of every region's
 * MapContent_ object, and then DrawBounds. ShowOnly and Restore call ApplyContent directly, with
 * _noFloor carried through static state for that one call only. InCurrentMap tests a point against
 * the current zone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Only the current map's content stays visible: the other maps' content turns off,
    /// except their Shallows parent, whose Seafloor stays on. The current region's
    /// bounds are drawn as a line on the water.
    /// </summary>
    public static class MapIsolation
    {
        /// <summary>
        /// The single shared boundary renderer, created by the first DrawBounds and kept across
        /// scene loads.
        /// </summary>
        static LineRenderer _lines;
        static Material _lineMat;
        /// <summary>
        /// Set only for the span of one ShowOnly call; ApplyContent reads it to decide whether the
        /// Seafloor is shown.
        /// </summary>
        static bool _noFloor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            // Idempotent registration: domain reload may leave a stale Changed delegate
            // on the tracker from a previous play session, so release it first.
            SeaZoneTracker.Changed -= OnZone;
            SeaZoneTracker.Changed += OnZone;
        }

        public static bool InCurrentMap(Vector3 p)
        {
            // Before SeaWorld is wired everything counts.
            var z = SeaZoneTracker.Current;
            // Before a zone or SeaWorld exists, every point counts as current.
            if (z == null || !SeaWorld.Active) return true;
            return SeaWorld.ZoneAt(p) == z;
        }

        /// <summary>Show only the given region's content, optionally hiding the seafloor too.</summary>
        public static void ShowOnly(SeaWorld.Region region, bool hideSeafloor = false)
        {
            _noFloor = hideSeafloor;
            ApplyContent(region);
            // Reset so that later zone changes show the seafloor again.
            _noFloor = false;
        }

        /// <summary>Back to normal per-map content visibility.</summary>
        public static void Restore()
        {
            // With no current zone, nothing changes.
            if (SeaZoneTracker.Current != null) ApplyContent(SeaZoneTracker.Current);
        }

        static void OnZone(SeaWorld.Region region)
        {
            if (region == null || !SeaWorld.Active) return;
            ApplyContent(region);
            DrawBounds(region);
        }

        static void ApplyContent(SeaWorld.Region region)
        {
            if (region == null || !SeaWorld.Active) return;
            foreach (var r in SeaWorld.Regions)
            {
                // Content is found by name, so a region without a MapContent_<id> object is
                // skipped.
                var content = GameObject.Find("MapContent_" + r.def.id);
                if (content == null) continue;
                bool current = r == region;
                foreach (Transform child in content.transform)
                {
                    // Shallows stays on for every region: its Seafloor child follows _noFloor, and
                    // its other children show only in the current region.
                    if (child.name == "Shallows")
                    {
                        foreach (Transform s in child)
                            s.gameObject.SetActive(s.name == "Seafloor" ? !_noFloor : current);
                        child.gameObject.SetActive(true);
                    }
                    else
                    {
                        child.gameObject.SetActive(current);
                    }
                }
            }
        }

        static void DrawBounds(SeaWorld.Region region)
        {
            if (_lines == null)
            {
                var go = new GameObject("MapBoundaryLines");
                Object.DontDestroyOnLoad(go);
                _lines = go.AddComponent<LineRenderer>();
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                // The material is made once and reused on later calls.
                if (ReferenceEquals(_lineMat, null)) _lineMat = new Material(shader);
                // On a shader without _BaseColor the colour is skipped, and the gradient below
                // still tints the line.
                if (_lineMat.HasProperty("_BaseColor"))
                    _lineMat.SetColor("_BaseColor", new Color(0.86f, 0.62f, 0.24f));
                _lines.sharedMaterial = _lineMat;
                _lines.loop = true;
                _lines.useWorldSpace = true;
                _lines.widthMultiplier = 1.4f;
                _lines.numCornerVertices = 2;
                _lines.shadowCastingMode = ShadowCastingMode.Off;
                _lines.receiveShadows = false;
                // Lie flat on the water.
                _lines.alignment = LineAlignment.TransformZ;
                // With TransformZ alignment the ribbon faces along the object's Z axis, which this
                // 90-degree X rotation points straight down.
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                var gold = new Color(1f, 0.76f, 0.2f);
                var g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(gold, 0f), new GradientColorKey(gold, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                _lines.colorGradient = g;
            }

            // Outlines a square of side 2 × half around the region offset, 0.7 above the water:
            // half 600 at offset (1200, 0, 0) spans x from 600 to 1800.
            float h = region.half;
            var o = region.offset;
            var pts = new List<Vector3>();
            void Edge(Vector3 from, Vector3 to)
            {
                // Takes 24 samples per side, leaving out the end point where the next side starts;
                // loop closes the last side, giving 96 points.
                for (int i = 0; i < 24; i++) pts.Add(Vector3.Lerp(from, to, i / 24f));
            }
            Edge(new Vector3(o.x - h, 0.7f, o.z - h), new Vector3(o.x + h, 0.7f, o.z - h));
            Edge(new Vector3(o.x + h, 0.7f, o.z - h), new Vector3(o.x + h, 0.7f, o.z + h));
            Edge(new Vector3(o.x + h, 0.7f, o.z + h), new Vector3(o.x - h, 0.7f, o.z + h));
            Edge(new Vector3(o.x - h, 0.7f, o.z + h), new Vector3(o.x - h, 0.7f, o.z - h));
            _lines.positionCount = pts.Count;
            _lines.SetPositions(pts.ToArray());
            _lines.enabled = true;
        }
    }
}
