/*
 * Decides which captains may wipe rankings by checking a trimmed, lowercased name list read from
 * an admins.local.json file found in one of several folders relative to the game's data path. The
 * list is loaded lazily on first use and then kept for the rest of the process. ServerIsAdmin
 * checks registered, non-guest names against that list. IsAdmin uses the same check when this
 * process is offline, not yet listening, or the server, and otherwise returns the profile's
 * isAdmin flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// Captains allowed to wipe rankings (/reset).
    /// </summary>
    public static class AdminCatalog
    {
        [Serializable] private sealed class Config { public string[] names; }

        private static HashSet<string> _names;

        private static HashSet<string> Names
        {
            get
            {
                // Once built, the set is reused even if it stayed empty or loading failed part
                // way, so a file added or edited later is not seen until restart.
                if (_names != null) return _names;
                _names = new HashSet<string>();
                try
                {
                    string[] dirs =
                    {
                        Path.Combine(Application.dataPath, "..", "Server", "config"),
                        Path.Combine(Application.dataPath, "..", "..", "..", "config"),
                        Path.Combine(Application.dataPath, "..", "..", "Server", "config"),
                        Path.Combine(Application.dataPath, ".."),
                    };
                    // Directories are tried in order and only the first one holding the file is
                    // read; a file whose names array is missing also ends the search, leaving no
                    // admins.
                    foreach (string dir in dirs)
                    {
                        string path = Path.Combine(dir, "admins.local.json");
                        if (!File.Exists(path)) continue;
                        Config cfg = JsonUtility.FromJson<Config>(File.ReadAllText(path));
                        if (cfg?.names == null) break;
                        foreach (string n in cfg.names)
                            if (!string.IsNullOrWhiteSpace(n)) _names.Add(n.Trim().ToLowerInvariant());
                        break;
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[SeeFight3D] admins.local.json: " + ex.Message); }
                return _names;
            }
        }

        /// <summary>On the server: does this registered captain carry authority? Known by name only.</summary>
        public static bool ServerIsAdmin(ProfileData p)
            => p != null && !string.IsNullOrEmpty(p.name) && !p.name.StartsWith("Guest-") &&
               Names.Contains(p.name.Trim().ToLowerInvariant());

        /// <summary>For the interface: the local verdict unless connected as a pure client, then the echoed flag.</summary>
        public static bool IsAdmin(ProfileData p)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // A pure client cannot read the server's list, so only then does it rely on the flag
            // carried in the profile.
            if (nm == null || !nm.IsListening || nm.IsServer) return ServerIsAdmin(p);
            return p != null && p.isAdmin;
        }
    }
}
