// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock hold the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        /// Any name finds a shader: the stand-in has no shader files to miss.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Found)
            {
                // Unity's Shader.Find gives null for a name with no shader, but here any non-empty
                // name gets a new Shader named after it, which later calls with that name reuse.
                if (!s_Found.TryGetValue(name, out var s) || s == null) s_Found[name] = s = new Shader { name = name };
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (s_Ids) { if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1; return id; }
        }
        public static void SetGlobalFloat(string name, float value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals.Set(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.Set(nameID, values);
    }

    /// Property values by id, as a material or property block keeps them (a plain dictionary, so Instantiate copies it).
    internal static class PropertyStore
    {
        public static void Set(this Dictionary<int, object> d, int id, object value) { lock (d) d[id] = value; }
        public static bool Has(this Dictionary<int, object> d, int id) { lock (d) return d.ContainsKey(id); }
        public static T Get<T>(this Dictionary<int, object> d, int id, T fallback = default) { lock (d) return d.TryGetValue(id, out var v) && v is T t ? t : fallback; }
        public static void CopyFrom(this Dictionary<int, object> d, Dictionary<int, object> other) { lock (d) { d.Clear(); foreach (var kv in other) d[kv.Key] = kv.Value; } }
    }

    public class Material : Object
    {
        internal Dictionary<int, object> m_Props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            m_Props.CopyFrom(source.m_Props);
            foreach (var k in source._keywords) _keywords.Add(k);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true here only once a value has been set under the name on this material or
        /// copied from its source. Unity answers from the shader's declared properties, so a
        /// freshly made material already has them.
        /// </summary>
        public bool HasProperty(string name) => m_Props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Props.Has(nameID);

        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public float GetFloat(string name) => m_Props.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Props.Get<float>(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(string name) => m_Props.Get(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int nameID) => m_Props.Get(nameID, new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(string name) => m_Props.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public void SetTextureScale(string name, Vector2 value) => m_Props.Set(Shader.PropertyToID(name + "_ST.scale"), value);
        public Vector2 GetTextureScale(string name) => m_Props.Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => m_Props.Set(Shader.PropertyToID(name + "_ST.offset"), value);
        public Vector2 GetTextureOffset(string name) => m_Props.Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Props = new Dictionary<int, object>();
        public void Clear() { lock (m_Props) m_Props.Clear(); }
        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public float GetFloat(string name) => m_Props.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Props.Get<float>(nameID);
        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(string name) => m_Props.Get(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int nameID) => m_Props.Get(nameID, new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
    }
}
