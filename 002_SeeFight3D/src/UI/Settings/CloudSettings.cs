using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SeeFight3D.Net.Profiles;
using UnityEngine;

namespace SeeFight3D.UI.Settings
{
    /// <summary>
    /// Keeps the signed-in account's settings on the profile service. On sign-in the account's
    /// copy replaces this device's (an account without one takes this device's); after that, a
    /// change to any synced key uploads the whole set two seconds later. Ops: "settings_load"
    /// (token → state) and "settings_save" (token, state). Automated runs (ephemeral settings)
    /// neither read nor write the account's copy.
    /// </summary>
    public static class CloudSettings
    {
        [Serializable] sealed class Entry { public string k; public string t; public int i; public float f; public string s; }
        [Serializable] sealed class Doc { public List<Entry> entries = new List<Entry>(); }

        static string _token;
        static bool _loaded, _applying;
        /// <summary>Bumped by each sign-in, so answers and uploads of an earlier account are dropped.</summary>
        static int _generation, _queued = -1;

        /// <summary>Player preferences travel with the account; this device's plumbing does not.</summary>
        public static bool Synced(string key) =>
            key != null && key.StartsWith("SeeFight3D.") && key != "SeeFight3D.SettingsIndex"
            && key != "SeeFight3D.JoinLocal" && key != "SeeFight3D.Realm";

        public static void MarkDirty(string key)
        {
            if (_applying || !_loaded || !Synced(key) || _queued == _generation) return;
            _queued = _generation;
            Upload(_generation);
        }

        public static async void OnSignedIn(string token)
        {
            if (SettingsStore.Ephemeral || string.IsNullOrEmpty(token)) return;
            _token = token;
            _loaded = false;
            int gen = ++_generation;
            var r = await ProfileClient.Send(new ProfileRequest { op = "settings_load", token = token });
            if (gen != _generation || r == null || !r.ok) return;
            _loaded = true;
            if (string.IsNullOrEmpty(r.state))
            {
                // Nothing on the account yet: this device's settings become the account's.
                _queued = gen;
                Upload(gen);
                return;
            }
            Doc doc = null;
            try { doc = JsonUtility.FromJson<Doc>(r.state); }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Cloud settings unreadable: " + e.Message); }
            if (doc?.entries != null) Apply(doc);
        }

        static void Apply(Doc doc)
        {
            _applying = true;
            try
            {
                var seen = new HashSet<string>();
                foreach (var e in doc.entries)
                {
                    if (!Synced(e.k)) continue;
                    seen.Add(e.k);
                    if (e.t == "i") SettingsStore.SetInt(e.k, e.i);
                    else if (e.t == "f") SettingsStore.SetFloat(e.k, e.f);
                    else SettingsStore.SetString(e.k, e.s ?? "");
                }
                // A key the account does not hold is at its default there.
                foreach (var k in SettingsStore.KnownKeys())
                    if (Synced(k) && !seen.Contains(k) && PlayerPrefs.HasKey(k)) SettingsStore.DeleteKey(k);
                SettingsStore.Save();
            }
            finally { _applying = false; }
            KeyBindings.ReloadFromStore();
            GameSettings.ReloadFromStore();
            HudLayout.ReloadFromStore();
        }

        static async void Upload(int gen)
        {
            // A burst of changes (a slider, a reset) goes up as one upload.
            await Task.Delay(2000);
            if (gen != _generation) return;
            _queued = -1;
            var doc = new Doc();
            foreach (var k in SettingsStore.KnownKeys())
            {
                if (!Synced(k) || !PlayerPrefs.HasKey(k)) continue;
                var v = SettingsStore.TypedValue(k);
                doc.entries.Add(new Entry { k = k, t = v.Type, i = v.I, f = v.F, s = v.S });
            }
            var r = await ProfileClient.Send(new ProfileRequest { op = "settings_save", token = _token, state = JsonUtility.ToJson(doc) });
            if (r == null || !r.ok) Debug.LogWarning("[SeeFight3D] Cloud settings not saved: " + r?.error);
        }
    }
}
