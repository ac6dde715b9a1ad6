using System;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Every map on the server, assigned in the Inspector (loaded from Resources/Maps/MapCatalog).
    /// </summary>
    public sealed class MapCatalog : ScriptableObject
    {
        /// <summary>This catalog's map with the given id (case-insensitive), or null.</summary>
        public MapDefinition Get(string id)
        {
            if (maps == null) return null;
            foreach (MapDefinition m in maps)
                if (m != null && string.Equals(m.id, id, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        /// <summary>Where charters start and respawn (owner: Emerald Reach is the base map).</summary>
        public MapDefinition Start => Get(startMapId) ?? (maps != null && maps.Length > 0 ? maps[0] : null);

        public string startMapId = "emerald";

        [Header("Seamless sea (one server hosts every map of the sea, see SeaWorld)")]
        public bool seamless = true;
        /// <summary>Maps of the sea in order (1-1, 1-2, …); laid out on the map grid from their edge links.</summary>
        [Tooltip("Maps of the sea in order (1-1, 1-2, …); laid out on the map grid from their edge links.")]
        public string[] seaMaps = { "emerald", "palmshade", "lantern", "corsair" };
        public int seaNumber = 1;
        [Tooltip("Sea 1 is PvE: no player-vs-player combat.")]
        public bool seaPve = true;
        public GameObject gatePrefab;
        [Tooltip("Snow")] public Material particleMaterial;
        public Material emberMaterial;

        public MapDefinition[] maps = Array.Empty<MapDefinition>();

        static MapCatalog _cached;

        public static MapCatalog Load()
        {
            // Cached after the first successful load; a failed load stays null and is retried on
            // the next call.
            if (_cached) return _cached;
            return _cached = Resources.Load<MapCatalog>("Maps/MapCatalog");
        }
    }
}
