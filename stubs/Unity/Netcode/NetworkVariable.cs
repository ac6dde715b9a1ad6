// Stand-in for Unity's Netcode package: NetworkVariable and NetworkList; writes raise their change events at once and, on a
// server, go to the clients that see the object, where they raise them again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>
    /// Unlike Netcode's base class, this one has no SetDirty or IsDirty, so a change reaches
    /// clients only through the Value setter or a list method.
    /// </summary>
    public abstract class NetworkVariableBase : IDisposable
    {
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        [field: NonSerialized] public string Name { get; internal set; }
        [NonSerialized] protected NetworkBehaviour m_NetworkBehaviour;
        [NonSerialized] internal int Index;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        { ReadPerm = readPerm; WritePerm = writePerm; }

        public void Initialize(NetworkBehaviour networkBehaviour) => m_NetworkBehaviour = networkBehaviour;

        public bool CanClientRead(ulong clientId) =>
            ReadPerm == NetworkVariableReadPermission.Everyone || m_NetworkBehaviour == null
            || clientId == NetworkManager.ServerClientId || clientId == m_NetworkBehaviour.OwnerClientId;

        public bool CanClientWrite(ulong clientId) => WritePerm == NetworkVariableWritePermission.Server
            ? clientId == NetworkManager.ServerClientId
            : m_NetworkBehaviour == null || clientId == m_NetworkBehaviour.OwnerClientId;

        // Once spawned, a write by a client without permission is refused with an error, as Netcode does.
        protected bool MayWrite()
        {
            if (m_NetworkBehaviour == null || !m_NetworkBehaviour.IsSpawned) return true;
            var nm = m_NetworkBehaviour.NetworkManager;
            if (nm == null || !nm.IsListening || CanClientWrite(nm.LocalClientId)) return true;
            Debug.LogError($"[Netcode] Client {nm.LocalClientId} is not allowed to write to {GetType().Name} {Name} on {m_NetworkBehaviour.GetType().Name}");
            return false;
        }

        // A write on a spawned object's server goes to the clients that may read it.
        protected void Replicate(Action<BinaryWriter> delta)
        {
            var nm = m_NetworkBehaviour != null && m_NetworkBehaviour.IsSpawned ? m_NetworkBehaviour.NetworkManager : null;
            if (nm != null && nm.IsServer) nm.SendVariable(m_NetworkBehaviour, this, delta);
        }

        internal abstract void WriteFull(BinaryWriter w);
        internal abstract void ReadFull(BinaryReader r);
        internal abstract void ReadDelta(BinaryReader r);

        public virtual void Dispose() { }
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T m_InternalValue;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm) { m_InternalValue = value; }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value) || !MayWrite()) return;
                var previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
                Replicate(w => Wire.Write(w, typeof(T), value));
            }
        }

        internal override void WriteFull(BinaryWriter w) => Wire.Write(w, typeof(T), m_InternalValue);
        internal override void ReadFull(BinaryReader r) => m_InternalValue = (T)Wire.Read(r, typeof(T));
        internal override void ReadDelta(BinaryReader r)
        {
            var previous = m_InternalValue;
            ReadFull(r);
            OnValueChanged?.Invoke(previous, m_InternalValue);
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        readonly List<T> m_List = new List<T>();

        public NetworkList() : this(null) { }

        public NetworkList(IEnumerable<T> values = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm) { if (values != null) m_List.AddRange(values); }

        void Raise(NetworkListEvent<T>.EventType type, int index, T value, T previous = default)
        {
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Index = index, Value = value, PreviousValue = previous });
            Replicate(w => { w.Write((byte)type); w.Write(index); Wire.Write(w, typeof(T), value); });
        }

        internal override void WriteFull(BinaryWriter w)
        {
            w.Write(m_List.Count);
            foreach (var v in m_List) Wire.Write(w, typeof(T), v);
        }

        internal override void ReadFull(BinaryReader r)
        {
            m_List.Clear();
            for (int n = r.ReadInt32(); n > 0; n--) m_List.Add((T)Wire.Read(r, typeof(T)));
        }

        // The server's change, applied here and raised as it was raised there.
        internal override void ReadDelta(BinaryReader r)
        {
            var type = (NetworkListEvent<T>.EventType)r.ReadByte();
            int index = r.ReadInt32();
            var value = (T)Wire.Read(r, typeof(T));
            T previous = default;
            switch (type)
            {
                case NetworkListEvent<T>.EventType.Add: m_List.Add(value); break;
                case NetworkListEvent<T>.EventType.Insert: m_List.Insert(index, value); break;
                case NetworkListEvent<T>.EventType.Remove:
                case NetworkListEvent<T>.EventType.RemoveAt: m_List.RemoveAt(index); break;
                case NetworkListEvent<T>.EventType.Value: previous = m_List[index]; m_List[index] = value; break;
                case NetworkListEvent<T>.EventType.Clear: m_List.Clear(); break;
            }
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Index = index, Value = value, PreviousValue = previous });
        }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                var previous = m_List[index];
                if (previous.Equals(value) || !MayWrite()) return;
                m_List[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, index, value, previous);
            }
        }

        public void Add(T item)
        {
            if (!MayWrite()) return;
            m_List.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, m_List.Count - 1, item);
        }

        public void Insert(int index, T item)
        {
            if (!MayWrite()) return;
            m_List.Insert(index, item);
            Raise(NetworkListEvent<T>.EventType.Insert, index, item);
        }

        public bool Remove(T item)
        {
            if (!MayWrite()) return false;
            int index = m_List.IndexOf(item);
            if (index < 0) return false;
            m_List.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.Remove, index, item);
            return true;
        }

        public void RemoveAt(int index)
        {
            if (!MayWrite()) return;
            var value = m_List[index];
            m_List.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, index, value);
        }

        public void Clear()
        {
            if (!MayWrite()) return;
            m_List.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, 0, default);
        }

        public bool Contains(T item) => m_List.Contains(item);
        public int IndexOf(T item) => m_List.IndexOf(item);
        public List<T>.Enumerator GetEnumerator() => m_List.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => m_List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_List.GetEnumerator();
    }
}
