// Stand-in for the Unity engine: the object registry and the script lifecycle (Awake, OnEnable, Start, Update, OnDisable, OnDestroy).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class LifecycleMessages
    {
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy,
            OnApplicationQuit, OnApplicationFocus, OnApplicationPause, OnTransformParentChanged, OnTransformChildrenChanged;
        public int Order;
        static readonly ConcurrentDictionary<Type, LifecycleMessages> s_Cache = new ConcurrentDictionary<Type, LifecycleMessages>();

        public static LifecycleMessages For(Type t) => s_Cache.GetOrAdd(t, type => new LifecycleMessages
        {
            Awake = Lifecycle.FindMethod(type, "Awake", 0),
            OnEnable = Lifecycle.FindMethod(type, "OnEnable", 0),
            Start = Lifecycle.FindMethod(type, "Start", 0),
            Update = Lifecycle.FindMethod(type, "Update", 0),
            LateUpdate = Lifecycle.FindMethod(type, "LateUpdate", 0),
            FixedUpdate = Lifecycle.FindMethod(type, "FixedUpdate", 0),
            OnDisable = Lifecycle.FindMethod(type, "OnDisable", 0),
            OnDestroy = Lifecycle.FindMethod(type, "OnDestroy", 0),
            OnApplicationQuit = Lifecycle.FindMethod(type, "OnApplicationQuit", 0),
            OnApplicationFocus = Lifecycle.FindMethod(type, "OnApplicationFocus", 1),
            OnApplicationPause = Lifecycle.FindMethod(type, "OnApplicationPause", 1),
            OnTransformParentChanged = Lifecycle.FindMethod(type, "OnTransformParentChanged", 0),
            OnTransformChildrenChanged = Lifecycle.FindMethod(type, "OnTransformChildrenChanged", 0),
            Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
        });
    }

    internal static class Lifecycle
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<WeakReference<ScriptableObject>> s_Scriptables = new List<WeakReference<ScriptableObject>>();
        static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        static bool s_GameObjectsDirty, s_BehavioursDirty;

        // ---- reflection helpers ----
        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == name && !m.IsGenericMethodDefinition && (paramCount < 0 || m.GetParameters().Length == paramCount)) return m;
            return null;
        }
        internal static object Call(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args == null || args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
            return null;
        }
        internal static bool SendMessage(GameObject go, string methodName, object value)
        {
            bool any = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.m_Destroyed) continue;
                var m = FindMethod(c.GetType(), methodName, 1) ?? FindMethod(c.GetType(), methodName, 0);
                if (m == null) continue;
                any = true;
                Call(c, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            return any;
        }

        // ---- registry ----
        internal static void Register(GameObject go)
        {
            go.m_SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            s_GameObjects.Add(go);
        }
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < s_GameObjects.Count; i++) { var go = s_GameObjects[i]; if (!go.m_Destroyed) yield return go; }
        }
        internal static List<GameObject> Roots(int sceneHandle)
        {
            var l = new List<GameObject>();
            foreach (var go in AllGameObjects()) if (go.m_Transform.m_Parent == null && (sceneHandle == 0 || go.m_SceneHandle == sceneHandle)) l.Add(go);
            return l;
        }
        internal static int RootIndex(Transform t) => Roots(t.m_GameObject.m_SceneHandle).IndexOf(t.m_GameObject);
        internal static void RegisterScriptable(ScriptableObject so) { lock (s_Scriptables) s_Scriptables.Add(new WeakReference<ScriptableObject>(so)); }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            if (mb.m_Registered) return;
            mb.m_Registered = true;
            mb.m_Messages = LifecycleMessages.For(mb.GetType());
            int order = mb.m_Messages.Order, lo = 0, hi = s_Behaviours.Count;
            if (hi > 0 && s_Behaviours[hi - 1].m_Messages.Order <= order) { s_Behaviours.Add(mb); return; }
            while (lo < hi) { int mid = (lo + hi) / 2; if (s_Behaviours[mid].m_Messages.Order <= order) lo = mid + 1; else hi = mid; }
            s_Behaviours.Insert(lo, mb);
        }

        // ---- components ----
        internal static Component AddComponent(GameObject go, Type type)
        {
            if ((object)go == null || go.m_Destroyed) return null;
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
                return type.IsInstanceOfType(go.m_Transform) ? go.m_Transform : ReplaceTransform(go, type);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("The component " + type.Name + " can't be added because " + go.name + " already contains the same component.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && !rt.IsAbstract && go.GetComponent(rt) == null) AddComponent(go, rt);
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb && !go.m_IsAsset)
            {
                RegisterBehaviour(mb);
                if (go.activeInHierarchy) Activate(mb);
            }
            return c;
        }
        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = t; }
            foreach (var c in old.m_Children) { c.m_Parent = t; t.m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            int idx = go.m_Components.IndexOf(old);
            go.m_Components[idx] = t;
            go.m_Transform = t;
            return t;
        }

        // ---- activation ----
        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Registered || mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, mb.m_Messages.Awake);
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, mb.m_Messages.OnEnable);
                if (!mb.m_Started && !mb.m_StartQueued) { mb.m_StartQueued = true; s_StartQueue.Add(mb); }
            }
        }
        internal static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, mb.m_Messages.OnDisable);
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.m_Registered || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled) Activate(mb); else Deactivate(mb);
        }
        static void CollectActiveSubtree(Transform t, List<GameObject> into, bool root)
        {
            if (!root && !t.m_GameObject.m_ActiveSelf) return;
            into.Add(t.m_GameObject);
            foreach (var c in t.m_Children) CollectActiveSubtree(c, into, false);
        }
        internal static void HierarchyActivityChanged(GameObject go, bool nowActive)
        {
            var list = new List<GameObject>();
            CollectActiveSubtree(go.m_Transform, list, true);
            foreach (var g in list)
                foreach (var c in g.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || !mb.m_Registered || mb.m_Destroyed) continue;
                    if (nowActive) { if (g.activeInHierarchy) Activate(mb); }
                    else { Deactivate(mb); Coroutines.StopAll(mb); }
                }
        }
        internal static void ParentChanged(Transform t, Transform oldParent, bool wasActive)
        {
            var go = t.m_GameObject;
            if (go.m_IsAsset) return;
            bool nowActive = go.activeInHierarchy;
            if (wasActive != nowActive) HierarchyActivityChanged(go, nowActive);
            var list = new List<GameObject>();
            CollectActiveSubtree(t, list, true);
            foreach (var g in list)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Registered && mb.m_OnEnableCalled && mb.m_Messages.OnTransformParentChanged != null) Call(mb, mb.m_Messages.OnTransformParentChanged);
            foreach (var p in new[] { oldParent, t.m_Parent })
                if (p != null && !p.m_Destroyed)
                    foreach (var c in p.m_GameObject.m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_Registered && mb.m_OnEnableCalled && mb.m_Messages.OnTransformChildrenChanged != null) Call(mb, mb.m_Messages.OnTransformChildrenChanged);
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            obj.m_DestroyPending = true;
            s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, t <= 0f ? float.NegativeInfinity : Time.time + t));
        }
        internal static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = 0; i < s_DestroyQueue.Count; i++)
                if (s_DestroyQueue[i].Value <= now) { due.Add(s_DestroyQueue[i].Key); s_DestroyQueue.RemoveAt(i); i--; }
            foreach (var o in due) DestroyNow(o);
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    if (!t.m_GameObject.m_Destroyed) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                // A component is removed here without checking whether another component on the
                // same object needs it through RequireComponent; Unity refuses to destroy a
                // component that another one requires and logs an error instead.
                case Component c:
                    if (c is MonoBehaviour mb) { Deactivate(mb); Coroutines.StopAll(mb); Invoker.Cancel(mb, null); if (mb.m_Awoken) Call(mb, mb.m_Messages.OnDestroy); mb.m_DestroyCts?.Cancel(); }
                    if ((object)c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
                    c.m_Destroyed = true;
                    s_BehavioursDirty = true;
                    break;
                case ScriptableObject so:
                    var msgs = so.m_Messages ?? LifecycleMessages.For(so.GetType());
                    Call(so, msgs.OnDisable);
                    Call(so, msgs.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default: obj.m_Destroyed = true; break;
            }
        }
        static void CollectAll(Transform t, List<GameObject> into) { into.Add(t.m_GameObject); foreach (var c in t.m_Children) CollectAll(c, into); }
        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            CollectAll(go.m_Transform, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Registered) { Deactivate(mb); Coroutines.StopAll(mb); Invoker.Cancel(mb, null); }
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Call(mb, mb.m_Messages.OnDestroy);
            var parent = go.m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(go.m_Transform);
            go.m_Transform.m_Parent = null;
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                foreach (var c in g.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour mb) mb.m_DestroyCts?.Cancel(); }
            }
            s_GameObjectsDirty = s_BehavioursDirty = true;
            if (parent != null && !parent.m_Destroyed)
                foreach (var c in parent.m_GameObject.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Registered && mb.m_OnEnableCalled && mb.m_Messages.OnTransformChildrenChanged != null) Call(mb, mb.m_Messages.OnTransformChildrenChanged);
        }
        internal static void DontDestroyOnLoad(Object target)
        {
            // For a target that is not a root, this stub moves the whole root hierarchy to the
            // don't-destroy scene without a word; Unity warns that DontDestroyOnLoad only works on
            // root objects or components on root objects.
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if ((object)go == null || go.m_IsAsset) return;
            go.m_Transform.root.m_GameObject.m_SceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }
        /// <summary>Destroys every root of the given scenes at once (scene unload).</summary>
        internal static void DestroyScene(Predicate<int> sceneHandle)
        {
            foreach (var go in Roots(0)) if (sceneHandle(go.m_SceneHandle)) DestroyNow(go);
            Compact();
        }

        internal static void Compact()
        {
            if (s_GameObjectsDirty) { s_GameObjects.RemoveAll(g => g.m_Destroyed); s_GameObjectsDirty = false; }
            if (s_BehavioursDirty) { s_Behaviours.RemoveAll(b => b.m_Destroyed); s_BehavioursDirty = false; }
        }

        // ---- finding ----
        static IEnumerable<Object> Candidates(Type type, bool includeInactive)
        {
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComp = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type.IsAssignableFrom(typeof(Component));
            if (wantGo || wantComp)
                for (int i = 0; i < s_GameObjects.Count; i++)
                {
                    var go = s_GameObjects[i];
                    if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (wantGo && type.IsInstanceOfType(go)) yield return go;
                    if (wantComp)
                        for (int j = 0; j < go.m_Components.Count; j++)
                        {
                            var c = go.m_Components[j];
                            if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                        }
                }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)) || type.IsInterface)
            {
                ScriptableObject[] live;
                lock (s_Scriptables)
                {
                    s_Scriptables.RemoveAll(w => !w.TryGetTarget(out var so) || so.m_Destroyed);
                    live = new ScriptableObject[s_Scriptables.Count];
                    for (int i = 0; i < live.Length; i++) s_Scriptables[i].TryGetTarget(out live[i]);
                }
                foreach (var so in live) if (so != null && type.IsInstanceOfType(so)) yield return so;
            }
        }
        internal static Object FindFirst(Type type, bool includeInactive)
        {
            foreach (var o in Candidates(type, includeInactive)) return o;
            return null;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive) => new List<Object>(Candidates(type, includeInactive));
        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var l = new List<T>();
            foreach (var o in Candidates(typeof(T), includeInactive)) l.Add((T)o);
            return l.ToArray();
        }

        // ---- frame passes ----
        internal static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_OnEnableCalled) continue;
                    mb.m_Started = true;
                    var start = mb.m_Messages.Start;
                    if (start == null) continue;
                    var r = Call(mb, start);
                    if (r is IEnumerator e && !mb.m_Destroyed) Coroutines.Start(mb, e, null);
                }
            }
        }
        static MonoBehaviour[] s_Buffer = new MonoBehaviour[256];
        static int Snapshot()
        {
            int n = s_Behaviours.Count;
            if (s_Buffer.Length < n) s_Buffer = new MonoBehaviour[n * 2];
            s_Behaviours.CopyTo(s_Buffer);
            return n;
        }
        internal static void RunPass(int which)
        {
            int n = Snapshot();
            var buf = s_Buffer;
            for (int i = 0; i < n; i++)
            {
                var mb = buf[i];
                buf[i] = null;
                if (!mb.m_OnEnableCalled || !mb.m_Started || mb.m_Destroyed) continue;
                var m = which == 0 ? mb.m_Messages.FixedUpdate : which == 1 ? mb.m_Messages.Update : mb.m_Messages.LateUpdate;
                if (m != null) Call(mb, m);
            }
        }
        internal static void Broadcast(Func<LifecycleMessages, MethodInfo> pick, params object[] args)
        {
            int n = Snapshot();
            var buf = (MonoBehaviour[])s_Buffer.Clone();
            for (int i = 0; i < n; i++)
            {
                var mb = buf[i];
                if (mb.m_Destroyed || !mb.m_Awoken) continue;
                var m = pick(mb.m_Messages);
                if (m != null) Call(mb, m, args);
            }
        }
        /// <summary>Quit: every object of every scene is destroyed (OnDisable, OnDestroy).</summary>
        internal static void DestroyEverything()
        {
            foreach (var go in Roots(0)) DestroyNow(go);
            Compact();
        }
    }

    internal static class TypeFinder
    {
        static readonly ConcurrentDictionary<string, Type> s_Cache = new ConcurrentDictionary<string, Type>();
        internal static Type Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Cache.TryGetValue(name, out var hit)) return hit;
            Type found = Type.GetType(name, false);
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            if (found == null) foreach (var a in asms) { found = a.GetType(name, false); if (found != null) break; }
            if (found == null)
            {
                string shortName = name.Contains(",") ? name.Substring(0, name.IndexOf(',')).Trim() : name;
                foreach (var a in asms)
                {
                    Type[] types;
                    try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                    foreach (var t in types)
                        if (t.FullName == shortName || t.Name == shortName || (t.FullName != null && t.FullName.EndsWith("." + shortName, StringComparison.Ordinal))) { found = t; break; }
                    if (found != null) break;
                }
            }
            if (found != null) s_Cache[name] = found;
            return found;
        }
    }
}
