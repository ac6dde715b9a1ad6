using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// The whole ocean as ONE seamless grid. Each zone's geometry keeps its
    /// authored coordinates; placing/bounding zone i at its grid offset tiles
    /// every zone flush against its neighbours, so ships glide across the seam
    /// without a scene reload. Private bonus arenas sit in rows of their own.
    /// Inactive when the catalog supplies no sea row.
    /// </summary>
    public static class SeaWorld
    {
        /// <summary>
        /// One grid cell of the ocean or one bonus arena. The offset is derived from coord, so the
        /// two must stay consistent; half is the cell's own half-extent, which for arenas is
        /// smaller than the grid step.
        /// </summary>
        public sealed class Region
        {
            public MapDefinition def;
            public Vector2Int coord;   // grid cell, x=zone col, y=zone row
            public Vector3 offset;     // world offset of the zone's centre
            public string code;        // "2-4" region designation
            public string Label => code + "  " + def.displayName;
            public bool pve;           // contested sea: open-world PvE here
            public bool bonus;         // private arena (loot clones)
            public int arena = -1;     // slot for arena rooms
            public float half = SeaWorld.Half;
            public MapDefinition idleDef; // bonus arenas relax to this when vacant
        }

        /// <summary>
        /// Null until the first Build and again after Reset; every public accessor calls Build
        /// first, so the lists are filled lazily.
        /// </summary>
        static List<Region> _regions;
        public static bool Active
        {
            get
            {
                var c = MapCatalog.Load();
                return c != null && c.seamless && c.seaMaps != null
                    && c.seaMaps.Length > 0 && Regions.Count > 0;
            }
        }
        /// <summary>
        /// Touching this builds the grid, so Active stays false when the catalog yields no
        /// placeable sea zone.
        /// </summary>
        public static IReadOnlyList<Region> Regions { get { Build(); return _regions; } }

        static void Build()
        {
            // Build runs once per Reset; later calls reuse the cached lists and coordinate map.
            if (_regions != null) return;
            _regions = new List<Region>();
            _arenas = new List<Region>();
            _byCoord = new Dictionary<Vector2Int, Region>();
            var cat = MapCatalog.Load();
            if (cat == null || cat.seaMaps == null) return;
            for (int z = 0; z < cat.seaMaps.Length; z++)
            {
                var def = cat.Get(cat.seaMaps[z]);
                // Zones without a definition or without a grid coordinate are skipped, so the sea
                // row can hold fewer regions than the catalog lists.
                if (def == null || !MapGrid.TryCoord(def.id, out var gc)) continue;
                var reg = new Region
                {
                    def = def, coord = gc,
                    offset = new Vector3(gc.x * Half * 2f, 0f, gc.y * Half * 2f),
                    code = !string.IsNullOrEmpty(def.code) ? def.code : $"{cat.seaNumber}-{z + 1}",
                    pve = cat.seaPve && !def.pvp
                };
                _regions.Add(reg);
                // A later zone with the same coordinate replaces the earlier one in the lookup but
                // both stay in _regions.
                _byCoord[gc] = reg;
            }
            // No ocean means no arenas either, so arenas never exist alone.
            if (_regions.Count == 0) return;
            // ARENAS — 16 private bonus chambers (x in 0..3, y in -2..-5); a
            // cell already taken by the ocean is skipped.
            for (int i = 0; i < ArenaCount; i++)
            {
                // Slot 5 maps to column 1, row -3; slots fill four per row going south from row
                // -2.
                var gc = new Vector2Int(i % ArenaPerRow, ArenaRow - i / ArenaPerRow);
                if (_byCoord.ContainsKey(gc)) continue;
                var def = ScriptableObject.CreateInstance<MapDefinition>();
                // The definitions are runtime-only and hidden from the scene and from saving.
                def.hideFlags = HideFlags.HideAndDontSave;
                def.id = $"bonus_{i + 1}"; def.name = def.id;
                def.displayName = "Bonus waters";
                def.subtitle = "Private waters: sink every wave";
                def.code = $"B-{i + 1}"; def.pvp = false; def.overrideLighting = false;
                // Arenas keep the default sea lighting (no override).
                var reg = new Region
                {
                    def = def, coord = gc,
                    offset = new Vector3(gc.x * Half * 2f, 0f, gc.y * Half * 2f),
                    code = def.code, pve = true, bonus = true, arena = i, idleDef = def, half = BonusHalf
                };
                _arenas.Add(reg);
                _byCoord[gc] = reg;
            }
        }

        public const int ArenaCount = 16;
        public const int ArenaPerRow = 4;
        public const int ArenaRow = -2;
        public const float BonusHalf = 300f;
        static List<Region> _arenas;
        public static IReadOnlyList<Region> Arenas { get { Build(); return _arenas; } }
        /// <summary>
        /// Bonus arenas count only while the ocean is active.
        /// </summary>
        public static bool InArena(Vector3 p) { return Active && ZoneAt(p) is { bonus: true }; }

        /// <summary>Half-extent of the zone containing the point.</summary>
        public static float HalfAt(Vector3 p) { return ZoneAt(p)?.half ?? Half; }

        /// <summary>True when the point lies south of the ocean, in the arena rows.</summary>
        public static bool InArenaRows(Vector3 p) { return p.z < -1800f; }

        /// <summary>Re-point an arena room at another map (or the idle room
        /// when <paramref name="map"/> is null). Called by the authority.</summary>
        public static void SetArenaMap(int slot, MapDefinition map)
        {
            Build();
            // The slot indexes the arenas actually created, so an arena skipped for an occupied
            // cell shifts later slots down.
            if (slot < 0 || slot >= _arenas.Count) return;
            var r = _arenas[slot];
            // Only the definition changes; the cell, offset, code and flags stay, so the arena
            // keeps its place in the grid.
            r.def = map != null ? map : r.idleDef;
        }

        const float Half = 600f;
        const float EdgeMargin = 25f;
        static Dictionary<Vector2Int, Region> _byCoord;

        static Vector2Int CoordAt(Vector3 p)
        {
            // Rounding makes each cell span from its centre minus 600 to plus 600; x = 599 gives
            // column 0 and x = 601 gives column 1.
            return new Vector2Int(Mathf.RoundToInt(p.x / (Half * 2f)), Mathf.RoundToInt(p.z / (Half * 2f)));
        }

        /// <summary>Region whose cell contains the point (nearest origin if
        /// the point strays outside every cell).</summary>
        public static Region ZoneAt(Vector3 p)
        {
            Build();
            var c = CoordAt(p);
            // An exact cell hit wins; otherwise the nearest centre on the ground plane is chosen
            // from the ocean and the arenas together.
            if (_byCoord.TryGetValue(c, out var r)) return r;
            Region best = null; float bd = float.MaxValue;
            foreach (var reg in _regions)
            {
                float d = (reg.offset - new Vector3(p.x, 0f, p.z)).sqrMagnitude;
                if (d < bd) { bd = d; best = reg; }
            }
            foreach (var reg in _arenas)
            {
                float d = (reg.offset - new Vector3(p.x, 0f, p.z)).sqrMagnitude;
                if (d < bd) { bd = d; best = reg; }
            }
            return best;
        }
        public static Region Get(string mapId)
        {
            Build();
            // Only ocean zones are searched; arenas are not found by map id.
            foreach (var r in _regions) if (r.def.id == mapId) return r;
            return null;
        }

        /// <summary>The region owning the +1/-1 cell along that edge, if any.</summary>
        public static Region Neighbour(Region r, EdgeDir d)
        {
            Build();
            // Arenas and ocean are kept apart in both directions, so a ship cannot cross from one
            // into the other.
            if (r == null || r.bonus) return null;    // arenas never stitch to ocean
            if (!_byCoord.TryGetValue(r.coord + MapGrid.Step(d), out var n)
                || n.bonus) return null;               // …and the ocean never to them
            return n;
        }

        /// <summary>Clamp a world point into its zone's square. A side with a
        /// neighbour lets the point pass one metre beyond the edge; an
        /// unlinked side keeps a margin from the edge.</summary>
        public static Vector3 Clamp(Vector3 p)
        {
            var r = ZoneAt(p);
            if (r == null) return p;
            Vector3 dp = p - r.offset;
            float half = r.half;
            // A linked side allows 1 m past the edge, so rounding in CoordAt hands the point to
            // the neighbour cell on the next query; an unlinked side stops 25 m inside.
            float e  = Neighbour(r, EdgeDir.East)  != null ? half + 1f : half - EdgeMargin;
            float w  = Neighbour(r, EdgeDir.West)  != null ? half + 1f : half - EdgeMargin;
            float n_ = Neighbour(r, EdgeDir.North) != null ? half + 1f : half - EdgeMargin;
            float s  = Neighbour(r, EdgeDir.South) != null ? half + 1f : half - EdgeMargin;
            dp.x = Mathf.Clamp(dp.x, -w, e);
            dp.z = Mathf.Clamp(dp.z, -s, n_);
            return r.offset + dp;
        }

        /// <summary>Total ocean bounds spanned by all placed zones.</summary>
        public static Rect Bounds
        {
            get
            {
                Build();
                // Empty grid falls back to a single cell centred on the origin.
                if (_regions.Count == 0) return new Rect(-Half, -Half, Half * 2f, Half * 2f);
                float x0 = float.MaxValue, z0 = float.MaxValue;
                float x1 = float.MinValue, z1 = float.MinValue;
                foreach (var r in _regions)
                {
                    x0 = Mathf.Min(x0, r.offset.x - Half); x1 = Mathf.Max(x1, r.offset.x + Half);
                    z0 = Mathf.Min(z0, r.offset.z - Half); z1 = Mathf.Max(z1, r.offset.z + Half);
                }
                foreach (var r in _arenas)
                {
                    x0 = Mathf.Min(x0, r.offset.x - Half); x1 = Mathf.Max(x1, r.offset.x + Half);
                    z0 = Mathf.Min(z0, r.offset.z - Half); z1 = Mathf.Max(z1, r.offset.z + Half);
                }
                return Rect.MinMaxRect(x0, z0, x1, z1);
            }
        }

        public static bool IsPve(Vector3 p) { return Active && ZoneAt(p) is { pve: true }; }
        /// <summary>
        /// Drops every cache so the next access rebuilds from the catalog, for example after it
        /// changes.
        /// </summary>
        public static void Reset() { _regions = null; _arenas = null; _byCoord = null; }
    }
}
