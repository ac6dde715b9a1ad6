using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>One authored effect of a crew member.</summary>
    [Serializable]
    public sealed class CrewEffect
    {
        public string stat;
        public float value;
        /// <summary>Authored false => described on the panel and inert everywhere.</summary>
        public bool supported;
    }

    [Serializable]
    public sealed class CrewDef
    {
        public string id, key, name, category, description, duration, exclusive, reference;
        public int level, daysPerUnit, maxStackDays;
        /// <summary>Seats this crew member occupies while serving.</summary>
        public int slotCost = 1;
        public long priceGold, pricePearls;
        public bool available;
        public CrewEffect[] effects;

        /// <summary>
        /// Only the exact string "timed" counts; any other value, including null, is not timed.
        /// </summary>
        public bool Timed { get { return duration == "timed"; } }
    }

    public static class CrewCatalog
    {
        [Serializable]
        private sealed class File_
        {
            public int version;
            public CrewDef[] crew;
            /// <summary>
            /// Used when the JSON omits baseCapacity; Load clamps whatever is read into 1..20.
            /// </summary>
            public int baseCapacity = 3;
        }

        private static Dictionary<string, CrewDef> _byId;
        private static List<CrewDef> _all;

        /// <summary>Crew seats before any capacity bonus.</summary>
        public static int BaseCapacity { get; private set; } = 3;

        private static Dictionary<string, int> _maxLevel;

        public static IReadOnlyList<CrewDef> All { get { Load(); return _all; } }

        /// <summary>The line's top authored level (0 when the line is unknown).</summary>
        public static int MaxLevel(string key)
        {
            Load();
            // A null key is looked up as the empty string, matching how Load stores defs with no
            // key.
            return _maxLevel.TryGetValue(key ?? "", out var v) ? v : 0;
        }

        /// <summary>A line reaching level 6 is brought aboard by hand; shorter lines serve
        /// as soon as hired.</summary>
        public static bool Movable(CrewDef d) { return d != null && MaxLevel(d.key) >= 6; }

        public static CrewDef Get(string id)
        {
            Load();
            return id != null && _byId.TryGetValue(id, out var d) ? d : null;
        }

        private static void Load()
        {
            // Loads once per process; later calls return the cached tables even if the file
            // changes on disk.
            if (_byId != null) return;
            // In batch mode (the server) a config file on disk beats the Resources copy,
            // which is only a fallback.
            string raw = null;
            try
            {
                string p = System.IO.Path.Combine(Application.dataPath, "..", "Server", "config", "crew_catalog.json");
                if (!System.IO.File.Exists(p))
                    p = System.IO.Path.Combine(Application.dataPath, "..", "..", "..", "config", "crew_catalog.json");
                // The on-disk override is only read in batch mode; clients always use the
                // Resources copy.
                if (Application.isBatchMode && System.IO.File.Exists(p))
                {
                    raw = System.IO.File.ReadAllText(p);
                    Debug.Log("[SeeFight3D] Crew catalogue override: " + p);
                }
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Crew override unreadable: " + e.Message); }
            if (raw == null)
            {
                var asset = Resources.Load<TextAsset>("Crew/crew_catalog");
                // A missing asset yields an empty crew list rather than a null catalogue.
                raw = asset != null ? asset.text : "{\"crew\":[]}";
            }
            // JsonUtility cannot parse a top-level JSON array into a List, so the file is a
            // wrapped object (File_.crew).
            var file = JsonUtility.FromJson<File_>(raw) ?? new File_();
            // Clamped so a malformed file cannot give zero or runaway seats.
            BaseCapacity = Mathf.Clamp(file.baseCapacity, 1, 20);
            _all = new List<CrewDef>(file.crew ?? new CrewDef[0]);
            _byId = new Dictionary<string, CrewDef>();
            _maxLevel = new Dictionary<string, int>();
            foreach (var d in _all)
                if (d != null && !string.IsNullOrEmpty(d.id))
                {
                    // Duplicate ids are not rejected: the later entry silently replaces the
                    // earlier one in lookups, though both stay in All.
                    _byId[d.id] = d;
                    // Keeps the highest level seen per key, so entry order in the file does not
                    // matter.
                    _maxLevel[d.key ?? ""] = Mathf.Max(d.level, _maxLevel.TryGetValue(d.key ?? "", out var m) ? m : 0);
                }
        }
    }
}
