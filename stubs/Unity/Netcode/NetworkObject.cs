// Stand-in for Unity's Netcode package: NetworkObject, NetworkBehaviour (with the RPC routing its generated code does),
// NetworkObjectReference and the RPC attributes and params.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Stands in for Unity Netcode's network objects and behaviours, and also does the RPC routing
    /// that Unity's generated code does. NetworkObject checks that it runs on the server and then
    /// hands spawn, despawn, ownership and visibility to the NetworkManager's SpawnManager. Each
    /// woven RPC method first calls __RpcIntercept, which either lets the body run here or sends
    /// the call as a message. On the other side, ReceiveRpc reads the arguments and invokes the
    /// method with s_Received set, so that its prologue lets the body run.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        public bool SpawnWithObservers = true;
        public bool DontDestroyWithOwner;

        public delegate bool VisibilityDelegate(ulong clientId);
        public VisibilityDelegate CheckObjectVisibility;

        // The network prefab this object was made from (its Resources path), as Netcode's GlobalObjectIdHash names it.
        [SerializeField] internal string PrefabPath;

        // Runtime state, not copied by Instantiate.
        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        [field: NonSerialized] public bool? IsSceneObject { get; internal set; }
        [field: NonSerialized] public bool DestroyWithScene { get; set; }
        [NonSerialized] internal readonly HashSet<ulong> Observers = new HashSet<ulong>();
        [NonSerialized] internal NetworkManager m_NetworkManager;
        // The behaviours by their NetworkBehaviourId, as the server numbered them.
        [NonSerialized] internal List<NetworkBehaviour> m_Behaviours = new List<NetworkBehaviour>();

        public NetworkManager NetworkManager => m_NetworkManager != null ? m_NetworkManager : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;

        NetworkManager ServerManager()
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException($"{nameof(NetworkManager)} is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException($"Only server can spawn {nameof(NetworkObject)}s");
            return nm;
        }

        public void Spawn(bool destroyWithScene = false) => ServerManager().SpawnManager.Spawn(this, NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => ServerManager().SpawnManager.Spawn(this, clientId, true, destroyWithScene);

        public void Despawn(bool destroy = true)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only server can despawn objects");
            if (!IsSpawned) { Debug.LogError("[Netcode] Object is not spawned!"); return; }
            nm.SpawnManager.Despawn(this, destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can change ownership");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            nm.SpawnManager.ChangeOwnership(this, newOwnerClientId);
        }

        public bool IsNetworkVisibleTo(ulong clientId) => Observers.Contains(clientId);

        void CheckVisibilityChange()
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            if (NetworkManager == null || !NetworkManager.IsServer) throw new NotServerException("Only server can change visibility");
        }

        public void NetworkShow(ulong clientId)
        {
            CheckVisibilityChange();
            if (Observers.Contains(clientId)) throw new VisibilityChangeException("The object is already visible");
            if (CheckObjectVisibility != null && !CheckObjectVisibility(clientId))
            {
                Debug.LogWarning($"[Netcode] [NetworkShow] Trying to make {name} visible to client {clientId} but CheckObjectVisibility returned false!");
                return;
            }
            Observers.Add(clientId);
            NetworkManager.SpawnManager.SendSpawn(this, clientId);
        }

        public void NetworkHide(ulong clientId)
        {
            CheckVisibilityChange();
            if (clientId == NetworkManager.ServerClientId) throw new VisibilityChangeException("Cannot hide an object from the server");
            if (!Observers.Contains(clientId)) throw new VisibilityChangeException("The object is already hidden");
            Observers.Remove(clientId);
            NetworkManager.Send(clientId, Wire.Message(Msg.Despawn, w => w.Write(NetworkObjectId)));
        }

        // The behaviours that belong to this object (those whose nearest NetworkObject is this one).
        internal List<NetworkBehaviour> ChildNetworkBehaviours
        {
            get
            {
                var list = new List<NetworkBehaviour>();
                foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (b.NetworkObject == this) list.Add(b);
                return list;
            }
        }

        // A spawned object destroyed on the server is despawned, as Netcode does.
        void OnDestroy()
        {
            var nm = m_NetworkManager;
            if (IsSpawned && nm != null && nm.SpawnManager != null) nm.SpawnManager.Despawn(this, false);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject m_NetworkObject;
        [NonSerialized] internal bool m_Spawned;

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject == null) m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                return m_NetworkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsSpawned => m_Spawned;
        bool Running => IsSpawned && NetworkManager != null && NetworkManager.IsListening;
        public bool IsServer => Running && NetworkManager.IsServer;
        public bool IsClient => Running && NetworkManager.IsClient;
        public bool IsHost => Running && NetworkManager.IsHost;
        public bool IsOwner => IsSpawned && NetworkObject.IsOwner;
        public bool IsLocalPlayer => IsSpawned && NetworkObject.IsLocalPlayer;
        public bool IsOwnedByServer => IsSpawned && NetworkObject.IsOwnedByServer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnNetworkPostSpawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        protected virtual void OnOwnershipChanged(ulong previous, ulong current) { }
        public virtual void OnDestroy() { }

        [NonSerialized] internal ushort m_BehaviourId;

        // Hands every NetworkVariable/NetworkList field its behaviour and number, as Netcode's generated code does at spawn.
        internal List<NetworkVariableBase> Variables()
        {
            var list = new List<NetworkVariableBase>();
            for (var t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType) && f.GetValue(this) is NetworkVariableBase v)
                    {
                        v.Name = f.Name;
                        v.Index = list.Count;
                        v.Initialize(this);
                        list.Add(v);
                    }
            return list;
        }

        // The RPC a received call is running, so its prologue lets the body run.
        [ThreadStatic] static string s_Received;
        static readonly Dictionary<(Type, string), MethodInfo> s_Rpcs = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Rpc(Type type, string method)
        {
            if (s_Rpcs.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == method && c.IsDefined(typeof(RpcAttribute), true)) { m = c; break; }
            return s_Rpcs[(type, method)] = m;
        }

        // Called first thing by every [ServerRpc]/[ClientRpc] method, a prologue the post-compile step
        // (stubs/Unity/Weaver) gives them as Unity's code generation does: true means the call was sent
        // to the other side (or dropped) and the body must not run here. A ServerRpc runs on the server
        // (a host's own call at once); a ClientRpc runs on the clients that see the object, or its targets.
        public bool __RpcIntercept(string method, object[] args)
        {
            if (s_Received == method) { s_Received = null; return false; }
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) return true;
            var m = Rpc(GetType(), method);
            if (m.IsDefined(typeof(ServerRpcAttribute), true))
            {
                // When the host calls a ServerRpc itself, the body runs here without checking
                // RequireOwnership. Ownership is checked only in ReceiveRpc, after a remote call
                // has arrived. Unity's generated code checks ownership on the caller before
                // sending, host included, and logs an error without running the body.
                if (nm.IsServer) return false;
                nm.Send(NetworkManager.ServerClientId, RpcMessage(m, args));
                return true;
            }
            if (!nm.IsServer) return true;
            IEnumerable<ulong> targets = NetworkObject.Observers;
            foreach (var a in args) if (a is ClientRpcParams p && p.Send.TargetClientIds != null) targets = p.Send.TargetClientIds;
            bool here = false;
            byte[] message = null;
            foreach (var id in new List<ulong>(targets))
            {
                if (id == nm.LocalClientId) { here = nm.IsClient; continue; }
                if (NetworkObject.Observers.Contains(id)) nm.Send(id, message ??= RpcMessage(m, args));
            }
            return !here;
        }

        byte[] RpcMessage(MethodInfo m, object[] args) => Wire.Message(Msg.Rpc, w =>
        {
            w.Write(NetworkObjectId); w.Write(m_BehaviourId); w.Write(m.Name);
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++) Wire.Write(w, ps[i].ParameterType, args[i]);
        });

        // A call from the other side: the server checks a ServerRpc's ownership as Netcode does and tells it the sender.
        internal void ReceiveRpc(ulong sender, BinaryReader r)
        {
            var m = Rpc(GetType(), r.ReadString());
            if (m == null) return;
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = Wire.Read(r, ps[i].ParameterType);
                if (args[i] is ServerRpcParams p) { p.Receive.SenderClientId = sender; args[i] = p; }
            }
            var server = m.GetCustomAttribute<ServerRpcAttribute>(true);
            // The owner check runs on the server when the call arrives, so a client that is not
            // the owner still sends the message. In Unity, that client would refuse the call
            // before sending it.
            if (server != null && server.RequireOwnership && sender != OwnerClientId)
            {
                Debug.LogError("[Netcode] Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }
            s_Received = m.Name;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { s_Received = null; }
        }

        internal void InternalOnNetworkSpawn()
        {
            m_Spawned = true;
            Variables();
            try { OnNetworkSpawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal void InternalOnNetworkPostSpawn()
        {
            try { OnNetworkPostSpawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal void InternalOnNetworkDespawn()
        {
            try { OnNetworkDespawn(); } catch (Exception e) { Debug.LogException(e); }
            m_Spawned = false;
        }

        internal void InternalOwnershipChanged(ulong previous, ulong current, ulong local)
        {
            if (previous == local) OnLostOwnership();
            if (current == local) OnGainedOwnership();
            OnOwnershipChanged(previous, current);
        }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        ulong m_NetworkObjectId;
        public ulong NetworkObjectId { get => m_NetworkObjectId; internal set => m_NetworkObjectId = value; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            m_NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject == null ? throw new ArgumentNullException(nameof(gameObject))
                : gameObject.GetComponent<NetworkObject>() ?? throw new ArgumentException($"Cannot create {nameof(NetworkObjectReference)} from {nameof(GameObject)} without a {nameof(NetworkObject)} component.")) { }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = Resolve(this, networkManager);
            return networkObject != null;
        }

        static NetworkObject Resolve(NetworkObjectReference r, NetworkManager nm = null)
        {
            nm = nm != null ? nm : NetworkManager.Singleton;
            if (nm == null) return null;
            return nm.SpawnManager.SpawnedObjects.TryGetValue(r.m_NetworkObjectId, out var o) && o != null ? o : null;
        }

        public bool Equals(NetworkObjectReference other) => m_NetworkObjectId == other.m_NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => m_NetworkObjectId.GetHashCode();

        public static implicit operator NetworkObject(NetworkObjectReference r) => Resolve(r);
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator GameObject(NetworkObjectReference r) => Resolve(r)?.gameObject;
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
    }

    // The attributes mark the game's RPC methods; the weaver's prologue hands each call to NetworkBehaviour.__RpcIntercept,
    // which runs a ServerRpc's body on the server and a ClientRpc's on the clients that see the object (or its targets).
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public bool RequireOwnership;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public new bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute { }

    public struct ServerRpcSendParams { }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcSendParams Send; public ServerRpcReceiveParams Receive; }

    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcReceiveParams { }
    public struct ClientRpcParams { public ClientRpcSendParams Send; public ClientRpcReceiveParams Receive; }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }
    public class VisibilityChangeException : Exception { public VisibilityChangeException(string message) : base(message) { } }

    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    // Loaded by Resources from JSON: {"List":[{"Prefab":"<Resources path>"}]}.
    public class NetworkPrefabsList : ScriptableObject
    {
        [SerializeField] internal bool IsDefault;
        [SerializeField] internal List<NetworkPrefab> List = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> PrefabList => List;
        public void Add(NetworkPrefab prefab) => List.Add(prefab);
        public void Remove(NetworkPrefab prefab) => List.Remove(prefab);
        public bool Contains(GameObject prefab) => List.Exists(p => p.Prefab == prefab);
    }

    [Serializable]
    public class NetworkPrefabs
    {
        public List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();
        readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs
        {
            get
            {
                var all = new List<NetworkPrefab>(m_Prefabs);
                foreach (var l in NetworkPrefabsLists) if (l != null) all.AddRange(l.PrefabList);
                return all;
            }
        }

        public void Add(NetworkPrefab prefab) => m_Prefabs.Add(prefab);
        public void Remove(NetworkPrefab prefab) => m_Prefabs.Remove(prefab);
        public void Remove(GameObject prefab) => m_Prefabs.RemoveAll(p => p.Prefab == prefab);
        public bool Contains(GameObject prefab)
        {
            foreach (var p in Prefabs) if (p.Prefab == prefab) return true;
            return false;
        }
    }
}
