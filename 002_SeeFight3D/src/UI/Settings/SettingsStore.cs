/*
 * Wraps PlayerPrefs with a memory-only mode that is chosen once from the command line. Reads and
 * writes go either to Mem or to PlayerPrefs. Real writes record the key's type in a sync index and
 * mark the key dirty in CloudSettings, while memory-only writes do neither. The type index is
 * built lazily from a saved string plus keys declared by GameSettings, the KeyBindings defaults
 * and two fixed names. KnownKeys and TypedValue read through that index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SeeFight3D.UI.Settings
{
    // PlayerPrefs behind a switch: automated runs (tests, captures, probes) use memory only,
    // so reproducing a bug or honking the sound can never overwrite the player's real master volume or key map.
    public static class SettingsStore
    {
        /// <summary>
        /// The value stays null until first read and is then cached for the rest of the process.
        /// </summary>
        static bool? _ephemeral;
        public static bool Ephemeral
        {
            get
            {
                if (_ephemeral != null) return _ephemeral.Value;
                bool e = false;
                // Only arguments that begin with "--" count, for example "--settings-test" or
                // "--x-capture", so a value such as a directory path never turns the mode on.
                foreach (var a in Environment.GetCommandLineArgs())
                    if (a.StartsWith("--") && (a.EndsWith("-test") || a.EndsWith("-capture") || a.EndsWith("-probe")
                        || a == "--gold-path" || a == "--sea-cross" || a == "--projectile-showcase"
                        || a == "--ephemeral-settings" || a == "--join-local")) { e = true; break; }
                _ephemeral = e;
                if (e) Debug.Log("[SeeFight3D] Settings: in memory for this run (automated probe); the player's saved settings are not read or written");
                return e;
            }
        }

        /// <summary>
        /// Values are stored boxed under the setter's type, so a getter of a different type returns
        /// its default; for example, SetInt followed by GetFloat on the same key returns d.
        /// </summary>
        static readonly Dictionary<string, object> Mem = new Dictionary<string, object>();
        public static int GetInt(string k, int d) => Ephemeral ? (Mem.TryGetValue(k, out var v) && v is int i ? i : d) : PlayerPrefs.GetInt(k, d);
        public static float GetFloat(string k, float d) => Ephemeral ? (Mem.TryGetValue(k, out var v) && v is float f ? f : d) : PlayerPrefs.GetFloat(k, d);
        public static string GetString(string k, string d) => Ephemeral ? (Mem.TryGetValue(k, out var v) && v is string s ? s : d) : PlayerPrefs.GetString(k, d);
        public static void SetInt(string k, int v) { if (Ephemeral) { Mem[k] = v; return; } PlayerPrefs.SetInt(k, v); Track(k, 'i'); }
        public static void SetFloat(string k, float v) { if (Ephemeral) { Mem[k] = v; return; } PlayerPrefs.SetFloat(k, v); Track(k, 'f'); }
        public static void SetString(string k, string v) { if (Ephemeral) { Mem[k] = v; return; } PlayerPrefs.SetString(k, v); Track(k, 's'); }
        public static bool HasKey(string k) => Ephemeral ? Mem.ContainsKey(k) : PlayerPrefs.HasKey(k);
        /// <summary>
        /// Deleting a key marks it dirty but leaves its entry in the type index.
        /// </summary>
        public static void DeleteKey(string k) { if (Ephemeral) Mem.Remove(k); else { PlayerPrefs.DeleteKey(k); CloudSettings.MarkDirty(k); } }
        public static void Save() { if (!Ephemeral) PlayerPrefs.Save(); }

        // ---- cloud sync index (plain PlayerPrefs) — the account uploads exactly these keys ----
        const string IndexKey = "SeeFight3D.SettingsIndex";
        static Dictionary<string, char> _types;

        static Dictionary<string, char> Types()
        {
            if (_types != null) return _types;
            _types = new Dictionary<string, char>();
            // Each entry has the form "key|t", for example "SeeFight3D.Muted|i" gives key
            // SeeFight3D.Muted with type 'i'. The empty piece after the last ';' is skipped by the
            // length test.
            foreach (var e in PlayerPrefs.GetString(IndexKey, "").Split(';'))
                if (e.Length > 2 && e[e.Length - 2] == '|') _types[e.Substring(0, e.Length - 2)] = e[e.Length - 1];
            // Also everything declared: a device that never wrote a key can still receive it on sign-in.
            foreach (var (key, type) in GameSettings.DeclaredKeys()) if (!_types.ContainsKey(key)) _types[key] = type;
            // Types read from the saved index win over declared ones, because the declared types
            // are added only for keys not already present.
            foreach (var (act, _, _) in KeyBindings.Defaults) { string k = "SeeFight3D.Key." + act; if (!_types.ContainsKey(k)) _types[k] = 's'; }
            if (!_types.ContainsKey("SeeFight3D.ShipName")) _types["SeeFight3D.ShipName"] = 's';
            if (!_types.ContainsKey("SeeFight3D.Muted")) _types["SeeFight3D.Muted"] = 'i';
            return _types;
        }
        // Remember a key's type; the saved index keeps only the keys that sync.
        static void Track(string k, char t)
        {
            var i = Types();
            // The saved index is rewritten only when a key is new or its type has changed. Even
            // then, only keys that CloudSettings.Synced accepts are written, while _types keeps
            // every key.
            if (!i.TryGetValue(k, out var old) || old != t)
            {
                i[k] = t;
                var sb = new StringBuilder();
                foreach (var kv in i) if (CloudSettings.Synced(kv.Key)) sb.Append(kv.Key).Append('|').Append(kv.Value).Append(';');
                PlayerPrefs.SetString(IndexKey, sb.ToString());
            }
            // Every real write marks the key dirty, even when its type is already known.
            CloudSettings.MarkDirty(k);
        }
        /// <summary>
        /// A new list is returned, so callers cannot change the index through it.
        /// </summary>
        public static IEnumerable<string> KnownKeys() => new List<string>(Types().Keys);
        public static (string Type, int I, float F, string S) TypedValue(string k)
        {
            // An unknown key leaves t as '\0', so it falls through to the string branch. These
            // reads go straight to PlayerPrefs whatever Ephemeral is set to.
            Types().TryGetValue(k, out var t);
            return t == 'i' ? ("i", PlayerPrefs.GetInt(k, 0), 0f, null)
                : t == 'f' ? ("f", 0, PlayerPrefs.GetFloat(k, 0), null)
                : ("s", 0, 0f, PlayerPrefs.GetString(k, ""));
        }
    }
}
