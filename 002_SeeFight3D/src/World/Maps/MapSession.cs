using System;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// The map this client or server belongs to. One map per process: the single-map handoff
    /// (owner 2026-11-24) has the client disconnect, load the target map's scene, then connect,
    /// so the answer changes between sessions and never within one.
    ///
    /// Lookup order: an explicit TravelTo target, then --map on the command line (servers and
    /// the map ladder), then the catalog's starting map (the launcher's default).
    /// </summary>
    public static class MapSession
    {
        static string _mapId;
        static bool _parsedArgs;

        /// <summary>The gate in the target map to appear at.</summary>
        public static string ArrivalGateId { get; private set; }

        public static string CurrentMapId
        {
            get
            {
                // Arguments are read once; a later --map value wins over an earlier one.
                if (!_parsedArgs)
                {
                    _parsedArgs = true;
                    string[] args = Environment.GetCommandLineArgs();
                    for (int i = 0; i < args.Length - 1; i++)
                        if (string.Equals(args[i], "--map", StringComparison.OrdinalIgnoreCase))
                            _mapId = args[i + 1];
                }
                // Falls back to the catalog start map, or "emerald" without a catalog, and the
                // fallback is then kept.
                if (string.IsNullOrEmpty(_mapId))
                    _mapId = MapCatalog.Load()?.startMapId ?? "emerald";
                return _mapId;
            }
        }

        /// <summary>
        /// Null when the catalog is missing or has no map with this id.
        /// </summary>
        public static MapDefinition Current => MapCatalog.Load()?.Get(CurrentMapId);

        /// <summary>Each map of the sea has its own port (owner 2026-11-24); 7777 when the
        /// current map is unknown.</summary>
        public static ushort Port => Current ? Current.port : (ushort)7777;

        public static void TravelTo(string mapId, string arrivalGateId)
        {
            // Marks arguments as read so a --map flag can no longer replace the travel target.
            _parsedArgs = true;
            _mapId = mapId;
            ArrivalGateId = arrivalGateId;
        }

        public static void ClearArrival() => ArrivalGateId = null;

        /// <summary>Back to the start map (the server restarts the client on respawn).</summary>
        public static void ResetToStart()
        {
            _parsedArgs = true;
            // Same fallback as CurrentMapId, applied at once so the command-line map is not read
            // back.
            _mapId = MapCatalog.Load()?.startMapId ?? "emerald";
            ArrivalGateId = null;
        }
    }
}
