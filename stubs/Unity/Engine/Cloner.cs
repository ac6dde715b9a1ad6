// Stand-in for the Unity engine: Instantiate (clones a GameObject tree with its serialized fields) and Unity's field serialization rules.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Which fields Unity serializes: public or [SerializeField], not static/readonly/[NonSerialized], of a serializable type.</summary>
    internal static class SerializationRules
    {
        internal static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !f.IsDefined(typeof(SerializeReference), false)) return false;
            if (f.Name.Contains("<")) return f.IsDefined(typeof(SerializeField), false) && IsSerializableType(f.FieldType);
            return f.IsDefined(typeof(SerializeReference), false) || IsSerializableType(f.FieldType);
        }
        internal static bool IsSerializableType(Type t) => IsSerializableType(t, true);
        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
        /// <summary>Serialized fields of a game type (base classes first); stand-in types declare theirs by the same rule.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var hit)) return hit;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (IsSerializedField(f)) list.Add(f);
                return s_Fields[type] = list.ToArray();
            }
        }
        internal static object NewInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }
    }

    internal static class Cloner
    {
        static readonly HashSet<Type> s_Bookkeeping = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject), typeof(ScriptableObject) };

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if ((object)original == null || !original.IsAlive) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go: return CloneGameObject(go, parent, worldSpace, pos, rot, out _);
                case Component c:
                    CloneGameObject(c.m_GameObject, parent, worldSpace, pos, rot, out var map);
                    return (Object)map[c];
                case ScriptableObject so:
                {
                    var copy = ScriptableObject.Create(so.GetType(), false);
                    CopyFields(so, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                    copy.name = so.name + "(Clone)";
                    copy.Wake();
                    return copy;
                }
                default:
                {
                    var copy = original.MemberwiseCopy();
                    copy.NewIdentity();
                    for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            f.SetValue(copy, CopyCollection(f.GetValue(copy)));
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }
        static object CopyCollection(object v)
        {
            if (v is Array a) return a.Clone();
            if (v == null || v is string || !(v is IEnumerable) || !v.GetType().IsGenericType) return v;
            var t = v.GetType();
            try { return Activator.CreateInstance(t, v); } catch (Exception) { return v; }
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneTree(src.m_Transform, map, pairs);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            clone.name = src.name + "(Clone)";

            var t = clone.m_Transform;
            if (pos.HasValue)
            {
                t.m_LocalPosition = pos.Value; t.m_LocalRotation = rot ?? Quaternion.identity;
                if (parent != null) t.SetParent(parent, true);
            }
            else if (parent != null)
            {
                if (worldSpace) { t.m_LocalPosition = src.m_Transform.position; t.m_LocalRotation = src.m_Transform.rotation; t.m_LocalScale = src.m_Transform.lossyScale; }
                t.SetParent(parent, worldSpace);
            }
            else if (src.m_Transform.m_Parent != null)
            {
                t.m_LocalPosition = src.m_Transform.position; t.m_LocalRotation = src.m_Transform.rotation; t.m_LocalScale = src.m_Transform.lossyScale;
            }

            var all = new List<GameObject>();
            void Collect(Transform x) { all.Add(x.m_GameObject); foreach (var c in x.m_Children) Collect(c); }
            Collect(t);
            int scene = parent != null ? parent.root.m_GameObject.m_SceneHandle : SceneManagement.SceneManager.ActiveHandle;
            foreach (var g in all)
            {
                g.m_IsAsset = false;
                Lifecycle.Register(g);
                g.m_SceneHandle = scene;
                foreach (var c in g.m_Components) if (c is MonoBehaviour mb) Lifecycle.RegisterBehaviour(mb);
            }
            if (clone.activeInHierarchy) Lifecycle.HierarchyActivityChanged(clone, true);
            return clone;
        }

        static GameObject CloneTree(Transform srcT, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var sgo = srcT.m_GameObject;
            var dgo = new GameObject(sgo.name, true) { layer = sgo.layer, tag = sgo.tag, isStatic = sgo.isStatic };
            dgo.m_ActiveSelf = sgo.m_ActiveSelf;
            dgo.hideFlags = sgo.hideFlags;
            if (srcT.GetType() != typeof(Transform)) Lifecycle.ReplaceTransform(dgo, srcT.GetType());
            var dt = dgo.m_Transform;
            dt.m_LocalPosition = srcT.m_LocalPosition; dt.m_LocalRotation = srcT.m_LocalRotation; dt.m_LocalScale = srcT.m_LocalScale;
            map[sgo] = dgo; map[srcT] = dt;
            pairs.Add(new KeyValuePair<Component, Component>(srcT, dt));
            foreach (var comp in sgo.m_Components)
            {
                if (comp is Transform || comp.m_Destroyed) continue;
                Component dc;
                try { dc = (Component)Activator.CreateInstance(comp.GetType(), true); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); continue; }
                dc.m_GameObject = dgo;
                dgo.m_Components.Add(dc);
                if (comp is Behaviour b) ((Behaviour)dc).m_Enabled = b.m_Enabled;
                map[comp] = dc;
                pairs.Add(new KeyValuePair<Component, Component>(comp, dc));
            }
            foreach (var child in srcT.m_Children)
            {
                var dchild = CloneTree(child, map, pairs);
                dchild.m_Transform.m_Parent = dt;
                dt.m_Children.Add(dchild.m_Transform);
            }
            return dgo;
        }

        /// <summary>Copies src's fields into dst: game types by Unity's rule, stand-in types field by field; object references into the cloned tree are remapped.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (s_Bookkeeping.Contains(t)) continue;
                bool engine = t.Assembly == SerializationRules.EngineAssembly;
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    if (engine ? (f.Attributes & FieldAttributes.NotSerialized) != 0 : !SerializationRules.IsSerializedField(f)) continue;
                    if (engine && IsDelegateLike(f.FieldType)) continue;
                    if (f.IsInitOnly && !engine) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), f.FieldType, map, engine, depth));
                }
            }
        }
        static bool IsDelegateLike(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t)) return true;
            if (t.IsArray) return typeof(Delegate).IsAssignableFrom(t.GetElementType());
            if (t.IsGenericType) foreach (var a in t.GetGenericArguments()) if (typeof(Delegate).IsAssignableFrom(a)) return true;
            return false;
        }
        static object CloneValue(object v, Type declared, Dictionary<object, object> map, bool engine, int depth)
        {
            if (v == null)
            {
                if (engine || depth > 7) return null;
                if (declared == typeof(string)) return "";
                if (declared.IsArray) return Array.CreateInstance(declared.GetElementType(), 0);
                if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(declared);
                if (!typeof(Object).IsAssignableFrom(declared) && declared.IsClass && SerializationRules.IsSerializableType(declared) && !declared.IsDefined(typeof(SerializeReference), false))
                {
                    var fresh = SerializationRules.NewInstance(declared);
                    CopyFields(fresh, fresh, map, depth + 1);
                    return fresh;
                }
                return null;
            }
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 10) return engine ? v : null;
            if (v is Array a)
            {
                var et = t.GetElementType();
                var r = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CloneValue(a.GetValue(i), et, map, engine, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) r.Add(CloneValue(e, et, map, engine, depth + 1));
                return r;
            }
            if (t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)))
                return engine ? CopyCollection(v) : v;
            if (t.IsDefined(typeof(SerializableAttribute), false) || t.IsValueType)
            {
                if (t.IsValueType && t.Assembly == SerializationRules.EngineAssembly) return v;
                var copy = t.IsValueType ? v : SerializationRules.NewInstance(t);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return v;
        }
    }
}
