// Stand-in for the Unity engine: UnityEngine.Object with fake null, Destroy, Instantiate and the Find family.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class MissingReferenceException : Exception { public MissingReferenceException() { } public MissingReferenceException(string message) : base(message) { } public MissingReferenceException(string message, Exception inner) : base(message, inner) { } }
    public class UnassignedReferenceException : Exception { public UnassignedReferenceException() { } public UnassignedReferenceException(string message) : base(message) { } public UnassignedReferenceException(string message, Exception inner) : base(message, inner) { } }
    public class MissingComponentException : Exception { public MissingComponentException() { } public MissingComponentException(string message) : base(message) { } public MissingComponentException(string message, Exception inner) : base(message, inner) { } }

    public class Object
    {
        static int s_NextId;
        [NonSerialized] internal int m_InstanceID = Interlocked.Decrement(ref s_NextId);
        internal void NewIdentity() { m_InstanceID = Interlocked.Decrement(ref s_NextId); m_Destroyed = false; m_DestroyPending = false; }
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;
        [NonSerialized] string m_Name = "";

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) { m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        internal virtual bool IsAlive => !m_Destroyed;

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            Object otherAsObject = other as Object;
            if (otherAsObject == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, otherAsObject);
        }
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);
        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null, rhsNull = (object)rhs == null;
            if (rhsNull && lhsNull) return true;
            if (rhsNull) return !lhs.IsAlive;
            if (lhsNull) return !rhs.IsAlive;
            return ReferenceEquals(lhs, rhs);
        }
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public override string ToString() => IsAlive ? name + " (" + GetType().FullName + ")" : "null";

        internal Object MemberwiseCopy() => (Object)MemberwiseClone();

        // ---- destruction ----
        public static void Destroy(Object obj, float t) { if ((object)obj == null || obj.m_Destroyed) return; Lifecycle.ScheduleDestroy(obj, t); }
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, and any live object goes straight to
        /// Lifecycle.DestroyNow. Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if ((object)obj == null || obj.m_Destroyed) return; Lifecycle.DestroyNow(obj); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyObject(Object obj, float t) => Destroy(obj, t);
        public static void DestroyObject(Object obj) => Destroy(obj, 0f);
        public static void DontDestroyOnLoad(Object target) => Lifecycle.DontDestroyOnLoad(target);

        // ---- instantiation ----
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        // ---- finding ----
        public static T FindObjectOfType<T>() where T : Object => (T)Lifecycle.FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Lifecycle.FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => Lifecycle.FindFirst(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Lifecycle.FindFirst(type, includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => Lifecycle.FindAll<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Lifecycle.FindAll<T>(includeInactive);
        public static Object[] FindObjectsOfType(Type type) => Lifecycle.FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Lifecycle.FindAll(type, includeInactive).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => (T)Lifecycle.FindFirst(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Lifecycle.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => Lifecycle.FindFirst(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => Lifecycle.FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => (T)Lifecycle.FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Lifecycle.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => Lifecycle.FindFirst(type, false);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => Lifecycle.FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>() where T : Object => Lifecycle.FindAll<T>(false);
        /// <summary>
        /// The sort mode is ignored here and in the overloads below, so results come in whatever
        /// order Lifecycle.FindAll gives. Unity sorts the results by instance ID when
        /// FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Lifecycle.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Lifecycle.FindAll(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => Lifecycle.FindAll(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }
}
