/*
 * Gives every sea map reachable from the catalog's start map an integer grid cell, then answers
 * spatial questions in a map's local frame, where edges lie at ±Half. Build runs lazily on the
 * first TryCoord and walks breadth-first over gates whose ids parse as compass directions. Each
 * map gets the cell one Step away from the map that reached it first. Neighbour, used by MapEdges
 * and ClampSail, looks up the adjacent cell, while Crossed, ArrivalPoint, EdgePoint and Outward
 * work from positions alone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Lays the catalog's sea maps out on a grid. It starts from the start map and
    /// follows each gate named after a compass direction. North is +Z.
    /// </summary>
    public static class MapGrid
    {
        /// <summary>
        /// Half-width of a map: its edges are at ±600 on x and z.
        /// </summary>
        public const float Half = 600f;
        /// <summary>
        /// The seam triggers 6 units past the edge.
        /// </summary>
        public const float CrossAt = 606f;
        public const float ArriveInset = 55f;

        /// <summary>
        /// Map id to cell, and cell to map; both stay null until Build runs and are always filled
        /// together.
        /// </summary>
        static Dictionary<string, Vector2Int> _coords;
        static Dictionary<Vector2Int, MapDefinition> _byCoord;

        /// <summary>
        /// Unit grid offset per direction; any value other than North, East or South is treated as
        /// West.
        /// </summary>
        public static Vector2Int Step(EdgeDir d)
        {
            switch (d)
            {
                case EdgeDir.North: return new Vector2Int(0, 1);
                case EdgeDir.East:  return new Vector2Int(1, 0);
                case EdgeDir.South: return new Vector2Int(0, -1);
                default:            return new Vector2Int(-1, 0);
            }
        }

        public static EdgeDir Opposite(EdgeDir d)
        {
            // Adds two modulo four, so opposite directions must be two apart in the enum's
            // numbering.
            return (EdgeDir)(((int)d + 2) % 4);
        }

        public static bool TryParse(string s, out EdgeDir d)
        {
            // Matching ignores case and accepts full names or initials; null is treated as empty
            // and fails. d is North whenever false is returned.
            d = EdgeDir.North;
            switch ((s ?? "").ToLowerInvariant())
            {
                case "north": case "n": d = EdgeDir.North; return true;
                case "east":  case "e": d = EdgeDir.East;  return true;
                case "south": case "s": d = EdgeDir.South; return true;
                case "west":  case "w": d = EdgeDir.West;  return true;
                default: return false;
            }
        }

        static void Build()
        {
            // Runs once. After the first call the dictionaries exist, so a missing catalog or
            // start map leaves an empty grid that later calls do not rebuild.
            if (_coords != null) return;
            _coords = new Dictionary<string, Vector2Int>();
            _byCoord = new Dictionary<Vector2Int, MapDefinition>();

            var catalog = MapCatalog.Load();
            if (catalog == null || catalog.maps == null) return;
            var start = catalog.Start;
            if (start == null) return;

            var queue = new Queue<MapDefinition>();
            // The start map anchors cell (0, 0). A gate "east" to map B places B at (1, 0), and a
            // gate "n" from B places its target at (1, 1).
            _coords[start.id] = Vector2Int.zero;
            _byCoord[Vector2Int.zero] = start;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var map = queue.Dequeue();
                var at = _coords[map.id];
                if (map.gates == null) continue;
                foreach (var gate in map.gates)
                {
                    EdgeDir dir;
                    if (gate == null || !TryParse(gate.id, out dir)) continue;
                    var to = catalog.Get(gate.targetMap);
                    // A map already placed keeps its first cell, so it is enqueued only once and
                    // the walk ends.
                    if (to == null || _coords.ContainsKey(to.id)) continue;
                    // In a seamless catalog only the listed sea maps join the grid.
                    if (catalog.seamless && catalog.seaMaps != null && catalog.seaMaps.Length > 0
                        && System.Array.IndexOf(catalog.seaMaps, to.id) < 0) continue;

                    var cell = at + Step(dir);
                    // Two maps cannot share a cell; the later one is logged and left off the grid,
                    // along with any map reachable only through it.
                    if (_byCoord.ContainsKey(cell))
                    {
                        Debug.LogWarning(string.Format("[SeeFight3D] Map grid clash at {0}: {1} vs {2}", cell, to.id, _byCoord[cell].id));
                        continue;
                    }
                    _coords[to.id] = cell;
                    _byCoord[cell] = to;
                    queue.Enqueue(to);
                }
            }
        }

        public static bool TryCoord(string mapId, out Vector2Int c)
        {
            Build();
            c = default(Vector2Int);
            // A null id or a map off the grid returns false, with c left at (0, 0).
            return mapId != null && _coords.TryGetValue(mapId, out c);
        }

        public static MapDefinition Neighbour(string mapId, EdgeDir d)
        {
            Vector2Int at;
            if (!TryCoord(mapId, out at)) return null;
            MapDefinition n;
            // Neighbours come from cell adjacency, not from a gate between the two maps.
            return _byCoord.TryGetValue(at + Step(d), out n) ? n : null;
        }

        /// <summary>Open edges let a ship sail on past the seam; closed ones stop it short.</summary>
        public static Vector3 ClampSail(string mapId, Vector3 p)
        {
            // Open sides allow 710 and closed sides 575. Because 575 is short of CrossAt, a
            // clamped position can reach the seam only toward a neighbour.
            float east  = Neighbour(mapId, EdgeDir.East)  != null ? 710f : 575f;
            float west  = Neighbour(mapId, EdgeDir.West)  != null ? 710f : 575f;
            float north = Neighbour(mapId, EdgeDir.North) != null ? 710f : 575f;
            float south = Neighbour(mapId, EdgeDir.South) != null ? 710f : 575f;
            p.x = Mathf.Clamp(p.x, -west, east);
            p.z = Mathf.Clamp(p.z, -south, north);
            return p;
        }

        public static bool Crossed(Vector3 p, out EdgeDir d)
        {
            d = EdgeDir.North;
            float ax = Mathf.Abs(p.x);
            float az = Mathf.Abs(p.z);
            // A position inside ±606 on both axes has not crossed.
            if (ax < CrossAt && az < CrossAt) return false;
            // Ties go to East or West, so (-700, 0, 700) counts as West.
            if (ax >= az) d = p.x > 0f ? EdgeDir.East : EdgeDir.West;
            else d = p.z > 0f ? EdgeDir.North : EdgeDir.South;
            return true;
        }

        public static Vector3 ArrivalPoint(EdgeDir leaving, Vector3 exit)
        {
            // The ship lands 545 in from the centre on the opposite side, which is 55 inside the
            // 600 line. It keeps its along-edge coordinate clamped to ±560, at a height of 0.3.
            const float along = 560f;
            const float inset = 545f;
            switch (leaving)
            {
                case EdgeDir.East:  return new Vector3(-inset, 0.3f, Mathf.Clamp(exit.z, -along, along));
                case EdgeDir.West:  return new Vector3(inset, 0.3f, Mathf.Clamp(exit.z, -along, along));
                case EdgeDir.North: return new Vector3(Mathf.Clamp(exit.x, -along, along), 0.3f, -inset);
                default:            return new Vector3(Mathf.Clamp(exit.x, -along, along), 0.3f, inset);
            }
        }

        public static Vector3 EdgePoint(EdgeDir d, Vector3 p)
        {
            // Gives the point on edge d nearest p, clamped to ±570 so it stays short of the
            // corners.
            const float along = 570f;
            switch (d)
            {
                case EdgeDir.East:  return new Vector3(Half, 0f, Mathf.Clamp(p.z, -along, along));
                case EdgeDir.West:  return new Vector3(-Half, 0f, Mathf.Clamp(p.z, -along, along));
                case EdgeDir.North: return new Vector3(Mathf.Clamp(p.x, -along, along), 0f, Half);
                default:            return new Vector3(Mathf.Clamp(p.x, -along, along), 0f, -Half);
            }
        }

        /// <summary>
        /// World direction pointing out of the map across edge d, with North as +Z.
        /// </summary>
        public static Vector3 Outward(EdgeDir d)
        {
            switch (d)
            {
                case EdgeDir.North: return Vector3.forward;
                case EdgeDir.East:  return Vector3.right;
                case EdgeDir.South: return Vector3.back;
                default:            return Vector3.left;
            }
        }
    }
}
