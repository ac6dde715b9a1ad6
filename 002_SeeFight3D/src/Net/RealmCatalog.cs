using System;
using System.IO;
using UnityEngine;

namespace SeeFight3D.Net
{
    /// <summary>
    /// One <see cref="Realm"/>: a server address and a port offset that every
    /// sea of the realm shares.
    /// </summary>
    [Serializable]
    public sealed class Realm
    {
        public string id;
        public string name;
        public string region;
        public int portOffset;
        /// <summary>
        /// Loopback by default; Selected's --join-local match looks for this host with offset zero.
        /// </summary>
        public string host = "127.0.0.1";
        public string description;

        public int profileTlsPort;
        public string profileCertSha256;
        public string seaCertPem;
        public string seaCommonName;

        /// Loopback and smoke-test realms. Hidden unless dev realms are visible.
        public bool dev;
    }

    [Serializable]
    internal sealed class RealmList { public Realm[] realms; }

    /// <summary>
    /// Which realms exist and which one this process uses. Order of
    /// precedence for the selected realm:
    ///   --realm id            (command line)
    ///   --join-local          (the loopback realm)
    ///   SeeFight3D.Realm      (settings, last chosen)
    ///   first entry of the catalogue
    /// then the map still picks a port <em>within</em> a realm.
    /// </summary>
    public static class RealmCatalog
    {
        const string PrefKey = "SeeFight3D.Realm";

        static Realm[] _realms;

        /// Why the server last refused this client, shown on the sign-in panel.
        public static string LastRejection;

        /// <summary>
        /// The realms this client is allowed to choose at login. Dev realms are
        /// left out unless <see cref="DevRealmsVisible"/>.
        /// </summary>
        public static Realm[] All
        {
            // Computed once per process; later changes to flags or realms.json are not seen.
            get { return _realms ?? (_realms = Visible(Load())); }
        }

        /// Drops dev realms unless they are visible; a catalogue of dev realms
        /// only is kept whole.
        static Realm[] Visible(Realm[] all)
        {
            if (DevRealmsVisible) return all;
            var real = new System.Collections.Generic.List<Realm>();
            foreach (var r in all) if (!r.dev) real.Add(r);
            // Filtering to nothing would leave an empty picker, so a dev-only catalogue is
            // returned unfiltered.
            return real.Count > 0 ? real.ToArray() : all;
        }

        /// <summary>
        /// True when there is nothing to choose.
        /// </summary>
        public static bool SingleServer { get { return All.Length == 1; } }

        /// <summary>
        /// True when the player should be shown a server choice at all: never
        /// with <c>--player-view</c>, otherwise when dev realms are visible.
        /// </summary>
        public static bool ShowServerChoice
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                    if (args[i] == "--player-view") return false;
                return DevRealmsVisible;
            }
        }

        /// In the editor, in batch mode, with ephemeral settings, or when a dev
        /// flag is on the command line.
        public static bool DevRealmsVisible
        {
            get
            {
                if (Application.isEditor || Application.isBatchMode
                    || UI.Settings.SettingsStore.Ephemeral) return true;
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                    if (args[i] == "--dev-realms" || args[i] == "--join-local"
                        || args[i] == "--realm" || args[i] == "--guest"
                        || args[i] == "--map" || args[i] == "--profile"
                        || args[i] == "--skip-login")
                        return true;
                return false;
            }
        }

        /// The realm this client connects to.
        public static Realm Selected
        {
            get
            {
                var all = All;
                // --realm overrides the saved choice but is not saved itself.
                string explicitArg = Arg("--realm");
                string saved = !string.IsNullOrEmpty(explicitArg)
                    ? explicitArg
                    : UI.Settings.SettingsStore.GetString(PrefKey, "");
                // --join-local: spawn a client that dials loopback, not whatever
                // realm was last saved.
                if (string.IsNullOrEmpty(explicitArg) && Array.IndexOf(Environment.GetCommandLineArgs(), "--join-local") >= 0)
                {
                    foreach (var rr in all)
                        if (rr.host == "127.0.0.1" && rr.portOffset == 0) return rr;
                }
                // An id that matches nothing, including an empty saved id, falls to the first
                // realm.
                foreach (var r in all) if (r.id == saved) return r;
                // Loopback dev builds may still run with no json at all.
                if (all.Length == 0) return new Realm { id = "local", name = "Emerald Reach", region = "Local harbour" };
                return all[0];
            }
            set
            {
                // A null is ignored, leaving the saved choice unchanged.
                if (value == null) return;
                UI.Settings.SettingsStore.SetString(PrefKey, value.id);
                UI.Settings.SettingsStore.Save();
                Debug.Log($"[SeeFight3D] Realm selected: {value.name} ({value.host} +{value.portOffset})");
            }
        }

        /// Added to each map's port: --port-offset, else 0 on a headless
        /// server and the selected realm's offset on a client.
        public static int PortOffset
        {
            get
            {
                // An explicit offset applies in every mode, including a headless server.
                if (int.TryParse(Arg("--port-offset"), out int p)) return p;
                // A headless server defaults to zero, so it binds the map's bare port unless told
                // otherwise.
                return Application.isBatchMode ? 0 : Selected.portOffset;
            }
        }

        /// Connection-approval backstop: --max-players, default 64.
        public static int ServerCap
        {
            get
            {
                // Non-numeric or non-positive values fall back to 64.
                if (!int.TryParse(Arg("--max-players"), out int c) || c <= 0)
                    return 64;
                return c;
            }
        }

        /// What a headless server's socket binds to (--listen). This may
        /// differ from the advertised play host.
        public static string ListenAddress
        {
            // Null when --listen is absent; ApplyTransport then binds to the play address.
            get { return Arg("--listen"); }
        }

        static Realm[] Load()
        {
            string json = null;
            try
            {
                // An explicit --realms path wins over the defaults beside the build.
                string explicitPath = Arg("--realms");
                string[] paths = {
                    explicitPath,
                    Path.Combine(Application.dataPath, "..", "realms.json"),
                    Path.Combine(Application.dataPath, "..", "Server", "config", "realms.json")
                };
                // The first existing file wins; later paths are not read even if the first is
                // invalid JSON.
                foreach (var p in paths)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    if (File.Exists(p)) { json = File.ReadAllText(p); break; }
                }
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] realms.json: " + e.Message); }
            // A standalone client needs no server config file at all.
            if (json == null)
            {
                var asset = Resources.Load<TextAsset>("Net/realms");
                if (asset != null) json = asset.text;
            }
            // No data at all gives an empty catalogue, never null.
            if (string.IsNullOrEmpty(json)) return new Realm[0];
            var list = JsonUtility.FromJson<RealmList>(json);
            return list == null || list.realms == null ? new Realm[0] : list.realms;
        }

        static string Arg(string flag)
        {
            string[] a = Environment.GetCommandLineArgs();
            // Flag matching ignores case, and a flag given last with no value returns null.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }
    }
}
