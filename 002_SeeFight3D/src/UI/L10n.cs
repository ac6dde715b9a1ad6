using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.UI
{
    /// <summary>Player-language switch. English is the source of record: the shipped HUD is English
    /// code, so English is not a target language -- it is the identity. A target is a
    /// resource (Resources/L10n/&lt;code&gt;.json) holding the translated pairs.
    ///
    /// English means T() returns its input, and no file is read. A missing table entry falls back to
    /// that key, so a half-translated build shows English rather than a blank.</summary>
    public static class L10n
    {
        const string PrefKey = "sf3d_lang";

        // Native names: a picker has to let you find your own language from a locked HUD.
        public sealed class Lang
        {
            public string Code;
            public string Native;
            public string Flag;
            public Lang(string code, string native) { Code = code; Native = native; Flag = "flag_" + code; }
        }
        // Plain list, not an enum: the day another ships it is a line here plus a file under Resources/L10n.
        public static readonly Lang[] Languages =
        {
            new Lang("en", "English"),
            new Lang("pt", "Português"),
            new Lang("es", "Español"),
            new Lang("tr", "Türkçe"),
            new Lang("el", "Ελληνικά"),
        };

        public static event Action Changed;         // every live widget listens

        static string _code;
        static Dictionary<string, string> _table;   // null = not loaded yet

        public static string Code
        {
            get
            {
                if (_code == null)
                {
                    // The argument wins over the saved preference but is not written back, so the
                    // player's saved choice is kept.
                    var arg = Arg("--lang");        // proof modes pin a language without disturbing the player's own
                    _code = !string.IsNullOrEmpty(arg) ? arg : PlayerPrefs.GetString(PrefKey, "");
                    if (string.IsNullOrEmpty(_code)) _code = FromSystem(Application.systemLanguage);
                    // Unknown codes from any source, saved or passed as an argument, collapse to
                    // "en", so Code always names an entry in Languages.
                    if (Find(_code) == null) _code = "en";
                }
                return _code;
            }
        }

        /// <summary>
        /// Languages[0] must stay English, because it is the fallback when Find fails.
        /// </summary>
        public static Lang Current => Find(Code) ?? Languages[0];

        public static Lang Find(string code)
        {
            foreach (var l in Languages) if (l.Code == code) return l;
            return null;
        }

        /// <summary>Maps the system language to a shipped language; everything else is "en".</summary>
        public static string FromSystem(SystemLanguage s) => s switch
        {
            SystemLanguage.Portuguese => "pt",
            SystemLanguage.Spanish => "es",
            SystemLanguage.Turkish => "tr",
            SystemLanguage.Greek => "el",
            _ => "en",
        };

        public static void Set(string code)
        {
            // Unknown codes are ignored, and re-selecting the current language fires no Changed
            // event.
            if (Find(code) == null || code == Code) return;
            // The table is dropped so the next T() loads the new language's file.
            _code = code; _table = null;
            PlayerPrefs.SetString(PrefKey, code); PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>The one entry point the HUD calls. English in -> English out, with no table read at all.</summary>
        public static string T(string english)
        {
            // Null and empty strings pass through unchanged in every language.
            if (string.IsNullOrEmpty(english) || Code == "en") return english;
            EnsureTable();
            // An empty translated value counts as missing and shows the English key.
            return _table.TryGetValue(english, out var v) && !string.IsNullOrEmpty(v) ? v : english;
        }

        /// <summary>Format string args are a translation's classic landmine: the translated sentence may move the
        /// placeholder but never add or remove one. A bad file throws; the HUD's
        /// contract is that a label is never missing, so fall back to the English pattern instead.</summary>
        public static string F(string englishFormat, params object[] args)
        {
            var fmt = T(englishFormat);
            try { return string.Format(fmt, args); }
            catch (FormatException) { return string.Format(englishFormat, args); }
        }

        static void EnsureTable()
        {
            if (_table != null) return;
            // An empty table is stored before loading, so a missing or unreadable file is not
            // retried on every call; it just yields English.
            _table = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>("L10n/" + Code);
            if (asset == null) return;
            var t = JsonUtility.FromJson<Table>(asset.text);
            if (t?.entries == null) return;
            foreach (var e in t.entries) if (!string.IsNullOrEmpty(e.k)) _table[e.k] = e.v;   // never let one bad pair discard the rest
        }

        // Raw argv: like every other proof-mode flag this must never become a player-facing switch.
        static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag given last with no value reads as
            // absent.
            for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        // [Serializable] + public fields: JsonUtility can neither deserialize a Dictionary nor a top-level
        // array, so the file is one object wrapping an array of key/value pairs.
        [Serializable] sealed class Entry { public string k, v; }
        [Serializable] sealed class Table { public Entry[] entries; }
    }
}
