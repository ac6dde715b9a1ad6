// Stand-in for the Unity engine: GameObject, its components, activity and lookup.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_IsAsset;
        [NonSerialized] internal int m_SceneHandle;
        [NonSerialized] string m_Name;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            m_Name = name ?? "";
            m_IsAsset = asset;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (!asset) Lifecycle.Register(this);
        }

        internal override string GetNameInternal() => m_Name;
        internal override void SetNameInternal(string value) { m_Name = value ?? ""; }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any non-empty string is accepted here, and null or empty becomes Untagged. Unity throws
        /// for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false. Unity also
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }
        public bool active { get => activeInHierarchy; set => SetActive(value); }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.HierarchyActivityChanged(this, after);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Lifecycle.AddComponent(this, componentType);
        public Component AddComponent(string className) { var t = TypeFinder.Find(className); return t == null ? null : AddComponent(t); }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (c.GetType().Name == type || c.GetType().FullName == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (var c in m_Components) if (type.IsInstanceOfType(c)) l.Add(c); return l.ToArray(); }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); foreach (var c in m_Components) if (type.IsInstanceOfType(c)) results.Add(c); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)FindInChildren(m_Transform, typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => FindInChildren(m_Transform, type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => FindInChildren(m_Transform, type, includeInactive);
        static Component FindInChildren(Transform t, Type type, bool includeInactive)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return null;
            foreach (var c in go.m_Components) if (type.IsInstanceOfType(c)) return c;
            foreach (var child in t.m_Children)
            {
                var r = FindInChildren(child, type, includeInactive);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectChildren(m_Transform, includeInactive, results); }
        static void CollectChildren<T>(Transform t, bool includeInactive, List<T> results)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T x) results.Add(x);
            foreach (var child in t.m_Children.ToArray()) CollectChildren(child, includeInactive, results);
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); CollectChildren(m_Transform, includeInactive, l);
            return l.FindAll(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.m_Components) if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.m_Components) if (c is T x) results.Add(x);
            }
        }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var l = new List<Component>(); GetComponentsInParent(includeInactive, l);
            return l.FindAll(type.IsInstanceOfType).ToArray();
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Lifecycle.SendMessage(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            for (var t = m_Transform; t != null; t = t.m_Parent) any |= Lifecycle.SendMessage(t.m_GameObject, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool any = false;
            void Walk(Transform t) { if (!t.m_GameObject.activeInHierarchy) return; any |= Lifecycle.SendMessage(t.m_GameObject, methodName, parameter); foreach (var c in t.m_Children.ToArray()) Walk(c); }
            Walk(m_Transform);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        // ---- lookup ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var go in Lifecycle.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (slash < 0) { if (go.m_Name == name) return go; continue; }
                if (go.m_Transform.m_Parent != null && name.StartsWith("/")) continue;
                if (go.m_Name != first) continue;
                var t = go.m_Transform.Find(path.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        /// <summary>
        /// This code gives the mesh only a name and no geometry, and the renderer no material. Any
        /// component type that TypeFinder cannot find is skipped, and a failure while setting the
        /// mesh is swallowed. Unity's primitives always carry the built-in mesh for the shape, a
        /// default material and the matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = TypeFinder.Find("UnityEngine.MeshFilter");
            if (filter != null)
            {
                var f = go.AddComponent(filter);
                var meshType = TypeFinder.Find("UnityEngine.Mesh");
                if (meshType != null)
                {
                    try
                    {
                        var mesh = Activator.CreateInstance(meshType, true) as Object;
                        if (mesh != null) mesh.name = type.ToString();
                        var prop = filter.GetProperty("sharedMesh") ?? filter.GetProperty("mesh");
                        if (prop != null && prop.CanWrite) prop.SetValue(f, mesh);
                    }
                    catch (Exception) { }
                }
            }
            var renderer = TypeFinder.Find("UnityEngine.MeshRenderer");
            if (renderer != null) go.AddComponent(renderer);
            string collider = type switch
            {
                PrimitiveType.Sphere => "UnityEngine.SphereCollider",
                PrimitiveType.Capsule => "UnityEngine.CapsuleCollider",
                PrimitiveType.Cylinder => "UnityEngine.CapsuleCollider",
                PrimitiveType.Cube => "UnityEngine.BoxCollider",
                _ => "UnityEngine.MeshCollider",
            };
            var ct = TypeFinder.Find(collider);
            if (ct != null) go.AddComponent(ct);
            return go;
        }
    }
}
