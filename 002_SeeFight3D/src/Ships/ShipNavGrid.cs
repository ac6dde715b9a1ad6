using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.World.Maps;
using Object = UnityEngine.Object;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// The water/land grid every ship steers by, shared by players and NPCs. Square cells cover
    /// the whole sea (<see cref="SeaWorld.Bounds"/>, or a square of the given half-size on a
    /// single map). A cell is land when an island collider lies within <see cref="Clearance"/>
    /// of its centre, or when no zone of the sea covers it, so no path leaves the sea or leads
    /// from the ocean into an arena. Built once by the first caller; an area whose land changes
    /// is stamped again with <see cref="Restamp"/>.
    ///
    /// Paths are A* over the cells, then pulled straight wherever the line between two points
    /// stays on water. Until the grid is built nothing is land.
    /// </summary>
    public static class ShipNavGrid
    {
        const float Cell = 5f;             // metres per cell side
        const float Clearance = 6f;        // land this close to a cell's centre makes the cell land
        const int SearchesPerFrame = 4;    // path searches TryPathBudget grants in one frame
        const int MaxExpand = 400000;      // cells one search may close before it gives up

        static bool[] _land;
        static int[] _body;                // body of water per cell, numbered from 1; 0 on land
        static int _w, _h;
        static float _x0, _z0;
        static bool _zoned;                // built over the sea world's zones, not a plain square
        static int _budgetFrame = -1, _budgetUsed;

        // A* scratch, allocated on the first search; a cell counts only when its stamp is this search's.
        static float[] _g;
        static int[] _from, _seen, _closed;
        static int _search;
        static readonly List<(float f, int cell)> _open = new List<(float, int)>();

        public static bool Built => _land != null;

        /// <summary>Builds the grid once; later calls return at once, whatever their size.</summary>
        public static void EnsureBuilt(float half)
        {
            if (Built) return;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            _zoned = SeaWorld.Active;
            Rect r = _zoned ? SeaWorld.Bounds : new Rect(-half, -half, half * 2f, half * 2f);
            _x0 = r.xMin;
            _z0 = r.yMin;
            _w = Mathf.Max(1, Mathf.CeilToInt(r.width / Cell));
            _h = Mathf.Max(1, Mathf.CeilToInt(r.height / Cell));
            _land = new bool[_w * _h];
            _body = new int[_w * _h];
            Stamp(0, 0, _w - 1, _h - 1);
            int bodies = Label();
            int land = 0;
            foreach (bool l in _land) if (l) land++;
            Debug.Log($"[SeeFight3D] Nav grid built: {_w}x{_h} cells of {Cell} m, {land} land, {bodies} bodies of water, {clock.ElapsedMilliseconds} ms");
        }

        /// <summary>Stamps an area (x and z in world metres) again from the colliders there now.</summary>
        public static void Restamp(Rect xz)
        {
            if (!Built) return;
            Stamp(Mathf.Max(0, Col(xz.xMin)), Mathf.Max(0, Row(xz.yMin)),
                  Mathf.Min(_w - 1, Col(xz.xMax)), Mathf.Min(_h - 1, Row(xz.yMax)));
            Label();
        }

        /// <summary>Land, or off the sea. Nothing is blocked before the grid is built.</summary>
        public static bool Blocked(Vector3 p)
        {
            if (!Built) return false;
            int i = IndexAt(p);
            return i < 0 || _land[i];
        }

        /// <summary>True when the straight line from a to b crosses no land cell.</summary>
        public static bool LineFree(Vector3 a, Vector3 b)
        {
            if (!Built) return true;
            a.y = b.y = 0f;
            // Half-cell steps, so the line cannot step over a cell.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / (Cell * 0.5f)));
            for (int i = 0; i <= n; i++)
                if (Blocked(Vector3.Lerp(a, b, i / (float)n))) return false;
            return true;
        }

        /// <summary>Land within <paramref name="metres"/> ahead of pos along fwd.</summary>
        public static bool LandAhead(Vector3 pos, Vector3 fwd, float metres)
        {
            if (!Built) return false;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) return false;
            fwd.Normalize();
            for (float d = Cell * 0.5f; d < metres; d += Cell * 0.5f)
                if (Blocked(pos + fwd * d)) return true;
            return Blocked(pos + fwd * metres);
        }

        /// <summary>Both points lie in the same body of water. A ship standing on a land cell
        /// counts from the nearest water cell.</summary>
        public static bool Reachable(Vector3 a, Vector3 b)
        {
            if (!Built) return true;
            int ia = NearestWater(a), ib = IndexAt(b);
            return ia >= 0 && ib >= 0 && !_land[ib] && _body[ia] == _body[ib];
        }

        /// <summary>Grants a few path searches per frame, so a fleet replanning at once spreads
        /// the work over frames.</summary>
        public static bool TryPathBudget()
        {
            if (Time.frameCount != _budgetFrame)
            {
                _budgetFrame = Time.frameCount;
                _budgetUsed = 0;
            }
            return _budgetUsed++ < SearchesPerFrame;
        }

        /// <summary>
        /// Waypoints from <paramref name="from"/> to <paramref name="to"/>, not counting from; the
        /// last point is exactly to. Just [to] when the straight line is free; empty when to is
        /// land or no water route leads there.
        /// </summary>
        public static List<Vector3> FindPath(Vector3 from, Vector3 to)
        {
            var path = new List<Vector3>();
            if (!Built || LineFree(from, to)) { path.Add(to); return path; }
            int goal = IndexAt(to);
            if (goal < 0 || _land[goal]) return path;
            int start = NearestWater(from);
            if (start < 0 || _body[start] != _body[goal] || !Search(start, goal)) return path;

            var cells = new List<int>();
            for (int i = goal; i != start; i = _from[i]) cells.Add(i);
            cells.Add(start);
            cells.Reverse();

            // The route's own cells between the two ends; a ship on land first heads for the
            // water cell it starts from.
            var pts = new List<Vector3>(cells.Count + 1) { from };
            if (Blocked(from)) pts.Add(Centre(start));
            for (int k = 1; k < cells.Count - 1; k++) pts.Add(Centre(cells[k]));
            pts.Add(to);

            // Pull the route straight: from each point go to the furthest one in clear line.
            for (int at = 0; at < pts.Count - 1;)
            {
                int next = at + 1;
                while (next + 1 < pts.Count && LineFree(pts[at], pts[next + 1])) next++;
                path.Add(pts[next]);
                at = next;
            }
            return path;
        }

        // ---------------------------------------------------------------- cells

        static int Col(float x) => Mathf.FloorToInt((x - _x0) / Cell);
        static int Row(float z) => Mathf.FloorToInt((z - _z0) / Cell);
        static Vector3 Centre(int i) => new Vector3(_x0 + (i % _w + 0.5f) * Cell, 0f, _z0 + (i / _w + 0.5f) * Cell);

        static int IndexAt(Vector3 p)
        {
            int c = Col(p.x), r = Row(p.z);
            return c < 0 || r < 0 || c >= _w || r >= _h ? -1 : r * _w + c;
        }

        /// <summary>The point's cell if it is water, else the nearest water cell within four rings; -1 if none.</summary>
        static int NearestWater(Vector3 p)
        {
            int c = Col(p.x), r = Row(p.z);
            for (int ring = 0; ring <= 4; ring++)
            {
                int best = -1;
                float bestD = float.MaxValue;
                for (int dr = -ring; dr <= ring; dr++)
                    for (int dc = -ring; dc <= ring; dc++)
                    {
                        if (Mathf.Max(Mathf.Abs(dc), Mathf.Abs(dr)) != ring) continue;
                        int nc = c + dc, nr = r + dr;
                        if (nc < 0 || nr < 0 || nc >= _w || nr >= _h || _land[nr * _w + nc]) continue;
                        float d = (Centre(nr * _w + nc) - new Vector3(p.x, 0f, p.z)).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = nr * _w + nc; }
                    }
                if (best >= 0) return best;
            }
            return -1;
        }

        /// <summary>Rasterises the cells c0..c1 x r0..r1: off the sea first, then island colliders.</summary>
        static void Stamp(int c0, int r0, int c1, int r1)
        {
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    _land[r * _w + c] = _zoned;
            if (_zoned)
            {
                foreach (var z in SeaWorld.Regions) Sea(z, c0, r0, c1, r1);
                foreach (var z in SeaWorld.Arenas) Sea(z, c0, r0, c1, r1);
            }

            var land = new HashSet<Collider>();
            foreach (var col in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (IsLand(col)) land.Add(col);
            foreach (var col in land)
            {
                Bounds b = col.bounds;
                int ca = Mathf.Max(c0, Col(b.min.x - Clearance)), cb = Mathf.Min(c1, Col(b.max.x + Clearance));
                int ra = Mathf.Max(r0, Row(b.min.z - Clearance)), rb = Mathf.Min(r1, Row(b.max.z + Clearance));
                for (int r = ra; r <= rb; r++)
                    for (int c = ca; c <= cb; c++)
                    {
                        int i = r * _w + c;
                        if (_land[i]) continue;
                        // The engine's own shape test, at sea level, settles cells the bounds only suggest.
                        foreach (var hit in Physics.OverlapSphere(Centre(i), Clearance, ~0, QueryTriggerInteraction.Ignore))
                            if (land.Contains(hit)) { _land[i] = true; break; }
                    }
            }
        }

        /// <summary>Opens a zone's square as water.</summary>
        static void Sea(SeaWorld.Region z, int c0, int r0, int c1, int r1)
        {
            int ca = Mathf.Max(c0, Col(z.offset.x - z.half)), cb = Mathf.Min(c1, Col(z.offset.x + z.half));
            int ra = Mathf.Max(r0, Row(z.offset.z - z.half)), rb = Mathf.Min(r1, Row(z.offset.z + z.half));
            for (int r = ra; r <= rb; r++)
                for (int c = ca; c <= cb; c++)
                {
                    Vector3 p = Centre(r * _w + c);
                    if (Mathf.Abs(p.x - z.offset.x) <= z.half && Mathf.Abs(p.z - z.offset.z) <= z.half)
                        _land[r * _w + c] = false;
                }
        }

        /// <summary>Island colliders: solid, fixed (not part of a networked ship or prop), and
        /// rising out of the sea, which leaves out the water surface, the sea floor and anything
        /// hanging overhead.</summary>
        static bool IsLand(Collider c)
        {
            if (c == null || !c.enabled || c.isTrigger) return false;
            if (c.GetComponentInParent<NetworkObject>() != null) return false;
            Bounds b = c.bounds;
            return b.max.y > 0.5f && b.min.y < 0.5f;
        }

        /// <summary>Numbers the bodies of water (4-connected, as the search moves); returns how many.</summary>
        static int Label()
        {
            Array.Clear(_body, 0, _body.Length);
            int bodies = 0;
            var stack = new Stack<int>();
            for (int s = 0; s < _land.Length; s++)
            {
                if (_land[s] || _body[s] != 0) continue;
                _body[s] = ++bodies;
                stack.Push(s);
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), c = i % _w, r = i / _w;
                    if (c > 0) Fill(i - 1, bodies, stack);
                    if (c < _w - 1) Fill(i + 1, bodies, stack);
                    if (r > 0) Fill(i - _w, bodies, stack);
                    if (r < _h - 1) Fill(i + _w, bodies, stack);
                }
            }
            return bodies;
        }

        static void Fill(int i, int body, Stack<int> stack)
        {
            if (_land[i] || _body[i] != 0) return;
            _body[i] = body;
            stack.Push(i);
        }

        // ---------------------------------------------------------------- A*

        static bool Search(int start, int goal)
        {
            if (_g == null || _g.Length != _land.Length)
            {
                _g = new float[_land.Length];
                _from = new int[_land.Length];
                _seen = new int[_land.Length];
                _closed = new int[_land.Length];
                _search = 0;
            }
            _search++;
            _open.Clear();
            _g[start] = 0f;
            _from[start] = start;
            _seen[start] = _search;
            Push(start, Heuristic(start, goal));
            int closed = 0;
            while (_open.Count > 0 && closed < MaxExpand)
            {
                int n = Pop();
                if (_closed[n] == _search) continue;
                _closed[n] = _search;
                if (n == goal) return true;
                closed++;
                int c = n % _w, r = n / _w;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dc == 0 && dr == 0) continue;
                        int nc = c + dc, nr = r + dr;
                        if (nc < 0 || nr < 0 || nc >= _w || nr >= _h) continue;
                        int ni = nr * _w + nc;
                        if (_land[ni] || _closed[ni] == _search) continue;
                        bool diagonal = dc != 0 && dr != 0;
                        // A diagonal step may not cut the corner of a land cell.
                        if (diagonal && (_land[r * _w + nc] || _land[nr * _w + c])) continue;
                        float g = _g[n] + (diagonal ? 1.41421f : 1f);
                        if (_seen[ni] == _search && g >= _g[ni]) continue;
                        _seen[ni] = _search;
                        _g[ni] = g;
                        _from[ni] = n;
                        Push(ni, g + Heuristic(ni, goal));
                    }
            }
            return false;
        }

        /// <summary>Octile distance in cells.</summary>
        static float Heuristic(int a, int b)
        {
            int dx = Mathf.Abs(a % _w - b % _w), dz = Mathf.Abs(a / _w - b / _w);
            return dx + dz - 0.58579f * Mathf.Min(dx, dz);
        }

        static void Push(int cell, float f)
        {
            _open.Add((f, cell));
            for (int i = _open.Count - 1; i > 0;)
            {
                int p = (i - 1) / 2;
                if (_open[p].f <= _open[i].f) break;
                (_open[p], _open[i]) = (_open[i], _open[p]);
                i = p;
            }
        }

        static int Pop()
        {
            int top = _open[0].cell, last = _open.Count - 1;
            _open[0] = _open[last];
            _open.RemoveAt(last);
            for (int i = 0; ;)
            {
                int l = i * 2 + 1, r = l + 1, m = i;
                if (l < _open.Count && _open[l].f < _open[m].f) m = l;
                if (r < _open.Count && _open[r].f < _open[m].f) m = r;
                if (m == i) break;
                (_open[m], _open[i]) = (_open[i], _open[m]);
                i = m;
            }
            return top;
        }
    }
}
