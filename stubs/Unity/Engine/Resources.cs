// Stand-in for the Unity engine: Resources reads 002_SeeFight3D/Resources (TextAssets as files; ScriptableObjects and prefabs from JSON; no art).
// Prefab JSON: {"name", "active"?, "tag"?, "layer"?, "localPosition"?, "localEulerAngles"?, "localScale"?,
//               "components":[{"type":"Namespace.Type", "fields":{...}}], "children":[ ...same form... ]}.
// A field holding a UnityEngine.Object is a string: a path inside the prefab ("" = its root, "Child/Sub") or a Resources path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        static readonly string[] s_TextExtensions = { ".json", ".txt", ".xml", ".bytes", ".csv", ".html", ".htm", ".yaml", ".md" };
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly object s_Lock = new object();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            var type = systemTypeInstance ?? typeof(Object);
            path = path.Replace('\\', '/').Trim().Trim('/');
            if (path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && type.IsAssignableFrom(FontType ?? typeof(void))) return GetBuiltinResource(type, path);
            lock (s_Lock)
            {
                var file = FindFile(path);
                if (file == null) return null;
                return LoadFile(path, file, type);
            }
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var l = new List<T>();
            foreach (var o in LoadAll(path, typeof(T))) if (o is T t) l.Add(t);
            return l.ToArray();
        }
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var result = new List<Object>();
            path = (path ?? "").Replace('\\', '/').Trim().Trim('/');
            string dir = FindDirectory(path);
            if (dir == null)
            {
                var single = Load(path, systemTypeInstance);
                if (single != null) result.Add(single);
                return result.ToArray();
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
            {
                string rel = Path.GetRelativePath(Paths.ResourcesFolder, f).Replace('\\', '/');
                string assetPath = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                if (!seen.Add(assetPath)) continue;
                var o = Load(assetPath, systemTypeInstance);
                if (o != null) result.Add(o);
            }
            return result.ToArray();
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        /// <summary>
        /// Unity's request loads over later frames and reports isDone as false at first, but here
        /// the asset is loaded synchronously inside this call and the request is completed before
        /// it is returned.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { m_Asset = Load(path, type) };
            r.Complete();
            return r;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Lifecycle.FindAll<T>(true);
        public static Object[] FindObjectsOfTypeAll(Type type) => Lifecycle.FindAll(type, true).ToArray();

        static Type FontType => TypeFinder.Find("UnityEngine.Font");
        public static T GetBuiltinResource<T>(string path) where T : Object => GetBuiltinResource(typeof(T), path) as T;
        /// <summary>
        /// Unity hands back an asset it ships with the engine. This stub instead constructs a new,
        /// empty object of the requested type, named after the file, for any path. It caches that
        /// object per type and path, and gives null for components, GameObject and abstract types.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            lock (s_Lock)
            {
                string key = "builtin:" + type.FullName + ":" + path;
                if (s_Cache.TryGetValue(key, out var hit)) return hit;
                Type make = type;
                if (path != null && path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && FontType != null && type.IsAssignableFrom(FontType)) make = FontType;
                Object o = null;
                if (!make.IsAbstract && typeof(Object).IsAssignableFrom(make) && !typeof(Component).IsAssignableFrom(make) && make != typeof(GameObject))
                {
                    try { o = (Object)Activator.CreateInstance(make, true); o.name = Path.GetFileNameWithoutExtension(path ?? ""); }
                    catch (Exception) { o = null; }
                }
                return s_Cache[key] = o;
            }
        }

        // ---- files ----
        static string FindFile(string path)
        {
            foreach (var ext in s_TextExtensions)
            {
                var f = FindPath(path + ext, false);
                if (f != null) return f;
            }
            return null;
        }
        static string FindDirectory(string path) => path.Length == 0 ? (Directory.Exists(Paths.ResourcesFolder) ? Paths.ResourcesFolder : null) : FindPath(path, true);
        /// <summary>Exact path first, then a case-insensitive walk (Unity's Resources lookup ignores case).</summary>
        static string FindPath(string rel, bool directory)
        {
            string exact = Path.Combine(Paths.ResourcesFolder, rel);
            if (directory ? Directory.Exists(exact) : File.Exists(exact)) return exact;
            string cur = Paths.ResourcesFolder;
            if (!Directory.Exists(cur)) return null;
            var parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                string next = null;
                var entries = last && !directory ? Directory.GetFiles(cur) : Directory.GetDirectories(cur);
                foreach (var e in entries) if (string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase)) { next = e; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        static Object LoadFile(string path, string file, Type type)
        {
            bool json = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            bool wantsText = type == typeof(TextAsset);
            bool wantsPrefab = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || (type.IsInterface && !wantsText);
            bool wantsAsset = typeof(ScriptableObject).IsAssignableFrom(type);
            // Any other requested type, such as Texture2D or AudioClip, gives null here, where
            // Unity would load the matching imported asset.
            if (!wantsText && !wantsPrefab && !wantsAsset && type != typeof(Object)) return null;
            JObject root = null;
            if (json && !wantsText)
            {
                try { root = JToken.Parse(File.ReadAllText(file)) as JObject; }
                catch (Exception e) { if (wantsPrefab || wantsAsset) { Debug.LogError("Resources: bad JSON in " + file + ": " + e.Message); return null; } }
            }
            bool isPrefab = root != null && (root["components"] != null || root["children"] != null);
            if (wantsText || (type == typeof(Object) && !isPrefab && ScriptTypeOf(root, typeof(ScriptableObject)) == null))
                return Cached("text:" + path, () => new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file)));
            if (root == null) return null;
            if (isPrefab && (wantsPrefab || type == typeof(Object)))
            {
                var go = (GameObject)Cached("prefab:" + path, () =>
                {
                    var prefab = BuildPrefab(root, Path.GetFileNameWithoutExtension(file));
                    // Its network objects are named by this path, as Netcode's prefab hash names them between peers.
                    foreach (var no in prefab.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true)) no.PrefabPath = path;
                    return prefab;
                });
                if (go == null) return null;
                if (type == typeof(GameObject) || type == typeof(Object)) return go;
                return go.GetComponent(type);
            }
            if (isPrefab) return null;
            var soType = ScriptTypeOf(root, type) ?? type;
            if (!typeof(ScriptableObject).IsAssignableFrom(soType) || soType.IsAbstract) return null;
            string key = "asset:" + soType.FullName + ":" + path;
            if (s_Cache.TryGetValue(key, out var hit)) return hit;
            var so = ScriptableObject.Create(soType, false);
            so.name = Path.GetFileNameWithoutExtension(file);
            s_Cache[key] = so;
            try { JsonUtility.FromJsonOverwrite(root.ToString(), so); }
            catch (Exception e) { Debug.LogError("Resources: could not read " + file + " as " + soType.Name + ": " + e.Message); }
            so.Wake();
            return so;
        }
        static Type ScriptTypeOf(JObject root, Type want)
        {
            var name = (string)(root?["$type"] ?? root?["m_Script"]);
            if (string.IsNullOrEmpty(name)) return null;
            var t = TypeFinder.Find(name);
            return t != null && want.IsAssignableFrom(t) ? t : null;
        }
        static Object Cached(string key, Func<Object> make)
        {
            if (s_Cache.TryGetValue(key, out var hit) && hit != null && hit.IsAlive) return hit;
            var o = make();
            s_Cache[key] = o;
            return o;
        }

        // ---- prefabs ----
        static GameObject BuildPrefab(JObject root, string fallbackName)
        {
            var pending = new List<KeyValuePair<Component, JObject>>();
            var go = BuildNode(root, fallbackName, null, pending);
            var prev = UnityJson.s_Resolve;
            UnityJson.s_Resolve = (p, t) => ResolveInPrefab(go, p, t) ?? Load(p, t);
            try { foreach (var kv in pending) ApplyFields(kv.Key, kv.Value); }
            finally { UnityJson.s_Resolve = prev; }
            return go;
        }
        static GameObject BuildNode(JObject node, string fallbackName, Transform parent, List<KeyValuePair<Component, JObject>> pending)
        {
            var go = new GameObject((string)node["name"] ?? fallbackName, true);
            if (node["active"] != null) go.m_ActiveSelf = (bool)node["active"];
            if (node["tag"] != null) go.tag = (string)node["tag"];
            if (node["layer"] != null) go.layer = (int)node["layer"];
            if (parent != null) { go.m_Transform.m_Parent = parent; parent.m_Children.Add(go.m_Transform); }
            var tr = new JObject();
            foreach (var k in new[] { "localPosition", "localEulerAngles", "localRotation", "localScale" }) if (node[k] != null) tr[k] = node[k];
            if (tr.Count > 0) pending.Add(new KeyValuePair<Component, JObject>(go.m_Transform, tr));
            if (node["components"] is JArray comps)
                foreach (var c in comps)
                {
                    string typeName = (string)c["type"];
                    var t = TypeFinder.Find(typeName);
                    if (t == null || !typeof(Component).IsAssignableFrom(t)) { Debug.LogWarning("Resources: prefab " + go.name + ": unknown component type " + typeName); continue; }
                    Component comp = typeof(Transform).IsAssignableFrom(t) ? (t.IsInstanceOfType(go.m_Transform) ? go.m_Transform : Lifecycle.ReplaceTransform(go, t)) : go.GetComponent(t) != null && t.IsDefined(typeof(DisallowMultipleComponent), true) ? go.GetComponent(t) : Lifecycle.AddComponent(go, t);
                    if (comp == null) continue;
                    if (c["enabled"] != null && comp is Behaviour b) b.m_Enabled = (bool)c["enabled"];
                    if (c["fields"] is JObject f) pending.Add(new KeyValuePair<Component, JObject>(comp, f));
                }
            if (node["children"] is JArray kids)
                foreach (var k in kids) if (k is JObject ko) BuildNode(ko, "GameObject", go.m_Transform, pending);
            return go;
        }
        static Object ResolveInPrefab(GameObject root, string path, Type type)
        {
            Transform t = path == "" || path == "." ? root.m_Transform : root.m_Transform.Find(path);
            if (t == null) return null;
            if (type.IsAssignableFrom(typeof(GameObject))) return t.m_GameObject;
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface) return t.m_GameObject.GetComponent(type);
            return null;
        }
        static void ApplyFields(Component comp, JObject fields)
        {
            var type = comp.GetType();
            if (comp is Transform tr)
            {
                Vector3 V(JToken tok) => tok is JArray a ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : tok.ToObject<Vector3>(UnityJson.Serializer);
                if (fields["localPosition"] != null) tr.m_LocalPosition = V(fields["localPosition"]);
                if (fields["localEulerAngles"] != null) tr.m_LocalRotation = Quaternion.Euler(V(fields["localEulerAngles"]));
                if (fields["localRotation"] != null) tr.m_LocalRotation = fields["localRotation"].ToObject<Quaternion>(UnityJson.Serializer);
                if (fields["localScale"] != null) tr.m_LocalScale = V(fields["localScale"]);
            }
            foreach (var p in fields.Properties())
            {
                if (comp is Transform && (p.Name == "localPosition" || p.Name == "localEulerAngles" || p.Name == "localRotation" || p.Name == "localScale")) continue;
                try
                {
                    var f = FindField(type, p.Name);
                    if (f != null) { f.SetValue(comp, ReadValue(p.Value, f.FieldType)); continue; }
                    // Unity's serializer never calls property setters, but here a name that
                    // matches no field falls back to a public, writable, non-indexed property, so
                    // that property's setter runs during loading.
                    var prop = type.GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public);
                    if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0) { prop.SetValue(comp, ReadValue(p.Value, prop.PropertyType)); continue; }
                    Debug.LogWarning("Resources: " + type.Name + " has no field " + p.Name);
                }
                catch (Exception e) { Debug.LogWarning("Resources: " + type.Name + "." + p.Name + ": " + e.Message); }
            }
            if (!(comp is Transform)) UnityJson.FillNulls(comp, 0);
        }
        static FieldInfo FindField(Type type, string name)
        {
            foreach (var f in SerializationRules.SerializedFields(type)) if (f.Name == name) return f;
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t.Assembly != SerializationRules.EngineAssembly) continue;
                var f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? t.GetField("m_" + char.ToUpperInvariant(name[0]) + name.Substring(1), BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null && !f.IsStatic && !f.IsLiteral) return f;
            }
            return null;
        }
        static object ReadValue(JToken tok, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t))
                return tok.Type == JTokenType.String ? UnityJson.Resolve((string)tok, t) : null;
            Type et = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (et != null && typeof(Object).IsAssignableFrom(et) && tok is JArray arr)
            {
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var e in arr) list.Add(ReadValue(e, et));
                if (!t.IsArray) return list;
                var a = Array.CreateInstance(et, list.Count); list.CopyTo(a, 0); return a;
            }
            return tok.ToObject(t, UnityJson.Serializer);
        }
    }
}
