// Stand-in for the Unity engine: PlayerPrefs kept in a JSON file under Application.persistentDataPath (written by Save, each second from the loop, and at quit).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception { public PlayerPrefsException(string error) : base(error) { } }

    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, JToken> s_Values;
        static bool s_Dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JToken> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, JToken>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties()) s_Values[p.Name] = p.Value;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                return s_Values;
            }
        }
        /// <summary>
        /// Every read and write here goes through one lock and works from any thread, unlike Unity,
        /// whose PlayerPrefs calls throw when made off the main thread.
        /// </summary>
        static void Set(string key, JToken value) { lock (s_Lock) { Values[key] = value; s_Dirty = true; } }
        static JToken Get(string key) { lock (s_Lock) return Values.TryGetValue(key, out var v) ? v : null; }

        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetFloat(string key, float value) => Set(key, new JValue(value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));
        public static int GetInt(string key, int defaultValue) { var v = Get(key); return v != null && v.Type == JTokenType.Integer ? (int)v : defaultValue; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static float GetFloat(string key, float defaultValue) { var v = Get(key); return v != null && v.Type == JTokenType.Float ? (float)v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static string GetString(string key, string defaultValue) { var v = Get(key); return v != null && v.Type == JTokenType.String ? (string)v : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) { if (Values.Remove(key)) s_Dirty = true; } }
        static float s_LastFlush;
        /// <summary>The player loop writes changes out at most once a second (and at quit).</summary>
        internal static void FlushIfDue()
        {
            if (!s_Dirty || Time.realtimeSinceStartup - s_LastFlush < 1f) return;
            s_LastFlush = Time.realtimeSinceStartup;
            Save();
        }
        public static void Save()
        {
            lock (s_Lock)
            {
                if (!s_Dirty || s_Values == null) return;
                var o = new JObject();
                foreach (var kv in s_Values) o[kv.Key] = kv.Value;
                try
                {
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, o.ToString(Formatting.Indented));
                    File.Move(tmp, FilePath, true);
                    s_Dirty = false;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
            }
        }
    }
}
