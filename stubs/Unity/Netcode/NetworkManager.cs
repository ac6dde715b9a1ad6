// Stand-in for Unity's Netcode package: NetworkManager and its config, spawn manager, named messages and time. A host or
// server runs its clients' connections through the transport; what a client sees is made from the same network prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel { Developer, Normal, Error, Nothing }
    public enum HashSize : byte { VarIntFourBytes, VarIntEightBytes }

    [Serializable]
    public class NetworkConfig
    {
        public ushort ProtocolVersion;
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = 30;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool EnsureNetworkVariableLengthSafety;
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public HashSize RpcHashSize = HashSize.VarIntFourBytes;

        // A hash of the fields that must match between peers (FNV-1a over them).
        public ulong GetConfig(bool cache = true)
        {
            // The cache argument is ignored and the hash is worked out again on each call. Netcode
            // keeps the hash from the first call made with cache true and returns that kept hash
            // afterwards.
            ulong h = 14695981039346656037UL;
            void Mix(ulong v) { for (int i = 0; i < 8; i++) { h ^= (v >> (8 * i)) & 0xff; h *= 1099511628211UL; } }
            Mix(ProtocolVersion); Mix(TickRate); Mix(ConnectionApproval ? 1UL : 0UL); Mix(ForceSamePrefabs ? 1UL : 0UL);
            Mix(EnableSceneManagement ? 1UL : 0UL); Mix(EnsureNetworkVariableLengthSafety ? 1UL : 0UL); Mix((ulong)RpcHashSize);
            return h;
        }
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
        internal readonly List<NetworkObject> m_Owned = new List<NetworkObject>();
    }

    public struct NetworkTime
    {
        readonly double m_Time;
        public NetworkTime(double timeSec) { m_Time = timeSec; }
        public double Time => m_Time;
    }

    public class NetworkSpawnManager
    {
        readonly NetworkManager m_Manager;
        ulong m_NextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager) => m_Manager = manager;

        internal void Spawn(NetworkObject o, ulong owner, bool playerObject, bool destroyWithScene)
        {
            if (o.IsSpawned) throw new SpawnStateException("Object is already spawned");
            o.m_NetworkManager = m_Manager;
            o.NetworkObjectId = m_NextId++;
            o.OwnerClientId = owner;
            o.IsPlayerObject = playerObject;
            o.IsSceneObject ??= false;
            o.DestroyWithScene = destroyWithScene;
            o.IsSpawned = true;
            SpawnedObjects[o.NetworkObjectId] = o;
            SpawnedObjectsList.Add(o);
            if (m_Manager.m_Clients.TryGetValue(owner, out var client))
            {
                client.m_Owned.Add(o);
                if (playerObject) client.PlayerObject = o;
            }
            o.Observers.Clear();
            if (o.SpawnWithObservers)
                foreach (var id in m_Manager.ConnectedClientsIds) Observe(o, id);
            var behaviours = o.ChildNetworkBehaviours;
            o.m_Behaviours = behaviours;
            for (int i = 0; i < behaviours.Count; i++) behaviours[i].m_BehaviourId = (ushort)i;
            foreach (var b in behaviours)
            {
                if (b.gameObject.activeInHierarchy) b.InternalOnNetworkSpawn();
                else Debug.LogWarning($"{b.gameObject.name} is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The {b.GetType().Name} component was skipped during spawn!");
            }
            foreach (var b in behaviours) if (b.IsSpawned) b.InternalOnNetworkPostSpawn();
            foreach (var id in new List<ulong>(o.Observers)) SendSpawn(o, id);
        }

        // What a client needs to make the object: its prefab, owner, pose and each behaviour's variables it may read.
        internal void SendSpawn(NetworkObject o, ulong clientId)
        {
            if (clientId == m_Manager.LocalClientId || !o.IsSpawned) return;
            m_Manager.Send(clientId, Wire.Message(Msg.Spawn, w => WriteObject(w, o, clientId)));
        }

        internal void WriteObject(BinaryWriter w, NetworkObject o, ulong clientId)
        {
            w.Write(o.NetworkObjectId); w.Write(o.PrefabPath ?? ""); w.Write(o.OwnerClientId); w.Write(o.IsPlayerObject);
            Wire.Write(w, typeof(Vector3), o.transform.position);
            Wire.Write(w, typeof(Quaternion), o.transform.rotation);
            w.Write(o.m_Behaviours.Count);
            foreach (var b in o.m_Behaviours)
            {
                w.Write(b.GetType().FullName);
                var state = Wire.Bytes(bw =>
                {
                    foreach (var v in b.Variables()) { bool read = v.CanClientRead(clientId); bw.Write(read); if (read) v.WriteFull(bw); }
                });
                w.Write(state.Length); w.Write(state);
            }
        }

        // A client makes the server's object from the same prefab and takes its state before its behaviours spawn.
        internal void ReadObject(BinaryReader r)
        {
            ulong id = r.ReadUInt64(); string path = r.ReadString(); ulong owner = r.ReadUInt64(); bool player = r.ReadBoolean();
            var pos = (Vector3)Wire.Read(r, typeof(Vector3));
            var rot = (Quaternion)Wire.Read(r, typeof(Quaternion));
            var states = new List<(string type, byte[] state)>();
            for (int n = r.ReadInt32(); n > 0; n--) states.Add((r.ReadString(), r.ReadBytes(r.ReadInt32())));
            if (SpawnedObjects.ContainsKey(id)) return;
            var prefab = Resources.Load<GameObject>(path);
            var o = prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, rot).GetComponent<NetworkObject>() : null;
            if (o == null) { Debug.LogError($"[Netcode] No network prefab '{path}' for object {id}"); return; }
            o.m_NetworkManager = m_Manager;
            o.NetworkObjectId = id; o.OwnerClientId = owner; o.IsPlayerObject = player;
            o.IsSceneObject = false; o.IsSpawned = true;
            SpawnedObjects[id] = o;
            SpawnedObjectsList.Add(o);
            if (owner == m_Manager.LocalClientId)
            {
                m_Manager.LocalClient.m_Owned.Add(o);
                if (player) m_Manager.LocalClient.PlayerObject = o;
            }
            var mine = o.ChildNetworkBehaviours;
            foreach (var b in mine) b.m_BehaviourId = ushort.MaxValue;
            o.m_Behaviours = new List<NetworkBehaviour>();
            foreach (var (type, state) in states)
            {
                var b = mine.Find(x => x.GetType().FullName == type && x.m_BehaviourId == ushort.MaxValue);
                o.m_Behaviours.Add(b);
                if (b == null) continue;
                b.m_BehaviourId = (ushort)(o.m_Behaviours.Count - 1);
                var sr = new BinaryReader(new MemoryStream(state));
                foreach (var v in b.Variables()) if (sr.ReadBoolean()) v.ReadFull(sr);
            }
            foreach (var b in mine) if (b.gameObject.activeInHierarchy) b.InternalOnNetworkSpawn();
            foreach (var b in mine) if (b.IsSpawned) b.InternalOnNetworkPostSpawn();
        }

        internal static void Observe(NetworkObject o, ulong clientId)
        {
            if (o.CheckObjectVisibility == null || o.CheckObjectVisibility(clientId)) o.Observers.Add(clientId);
        }

        internal void Despawn(NetworkObject o, bool destroy)
        {
            if (!o.IsSpawned) return;
            if (m_Manager.IsServer)
                foreach (var id in o.Observers) m_Manager.Send(id, Wire.Message(Msg.Despawn, w => w.Write(o.NetworkObjectId)));
            SpawnedObjects.Remove(o.NetworkObjectId);
            SpawnedObjectsList.Remove(o);
            if (m_Manager.m_Clients.TryGetValue(o.OwnerClientId, out var client))
            {
                client.m_Owned.Remove(o);
                if (client.PlayerObject == o) client.PlayerObject = null;
            }
            foreach (var b in o.ChildNetworkBehaviours) if (b.IsSpawned) b.InternalOnNetworkDespawn();
            o.IsSpawned = false;
            o.IsPlayerObject = false;
            o.Observers.Clear();
            if (destroy && o != null) UnityEngine.Object.Destroy(o.gameObject);
        }

        internal void ChangeOwnership(NetworkObject o, ulong newOwner)
        {
            ulong previous = o.OwnerClientId;
            if (previous == newOwner) return;
            if (m_Manager.m_Clients.TryGetValue(previous, out var old)) old.m_Owned.Remove(o);
            if (m_Manager.m_Clients.TryGetValue(newOwner, out var now)) now.m_Owned.Add(o);
            o.OwnerClientId = newOwner;
            if (m_Manager.IsServer)
                foreach (var id in o.Observers) m_Manager.Send(id, Wire.Message(Msg.Owner, w => { w.Write(o.NetworkObjectId); w.Write(newOwner); }));
            foreach (var b in o.ChildNetworkBehaviours)
                if (b.IsSpawned) b.InternalOwnershipChanged(previous, newOwner, m_Manager.LocalClientId);
        }

        internal void DespawnAll()
        {
            foreach (var o in new List<NetworkObject>(SpawnedObjectsList))
                if (o != null) Despawn(o, o.IsSceneObject != true);
            SpawnedObjects.Clear();
            SpawnedObjectsList.Clear();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager m_Manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => m_Manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        // A host's message to its own client (or from it to the server) is handed to the handler at once; the
        // others go through the transport.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // networkDelivery is ignored, and the message travels reliable and in order whatever
            // is passed. Netcode sends it with the delivery it is given.
            if (clientId != m_Manager.LocalClientId)
            {
                if (m_Manager.IsServer || clientId == NetworkManager.ServerClientId)
                    m_Manager.Send(clientId, Wire.Message(Msg.Named, w => { w.Write(messageName); var b = messageStream.ToArray(); w.Write(b.Length); w.Write(b); }));
                return;
            }
            if (m_Manager.IsHost) Receive(messageName, m_Manager.LocalClientId, messageStream.ToArray());
        }

        internal void Receive(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!m_Handlers.TryGetValue(messageName, out var handler) || handler == null) return;
            using var reader = new FastBufferReader(payload, Unity.Collections.Allocator.Temp);
            handler(senderClientId, reader);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsServer) throw new NotServerException("Only server can send to multiple clients");
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            foreach (var id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new List<ulong>(m_Manager.ConnectedClientsIds), messageStream, networkDelivery);
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public LogLevel LogLevel = LogLevel.Normal;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        [field: NonSerialized] public bool IsConnectedClient { get; private set; }
        [field: NonSerialized] public bool IsApproved { get; private set; }
        [field: NonSerialized] public bool ShutdownInProgress { get; private set; }
        [field: NonSerialized] public ulong LocalClientId { get; private set; }
        [field: NonSerialized] public string DisconnectReason { get; private set; } = "";

        [NonSerialized] internal readonly Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] readonly List<NetworkClient> m_ClientList = new List<NetworkClient>();
        [NonSerialized] readonly List<ulong> m_ClientIds = new List<ulong>();
        /// <summary>
        /// Netcode throws NotServerException when ConnectedClients or ConnectedClientsList is read
        /// on a peer that is not the server. Here both can be read on a client, and after approval
        /// they hold only that client's own entry.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => m_ClientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_ClientIds;
        public NetworkClient LocalClient => m_Clients.TryGetValue(LocalClientId, out var c) ? c : m_LocalClient;
        [NonSerialized] NetworkClient m_LocalClient = new NetworkClient();

        [NonSerialized] NetworkSpawnManager m_SpawnManager;
        public NetworkSpawnManager SpawnManager => m_SpawnManager ??= new NetworkSpawnManager(this);
        [field: NonSerialized] public CustomMessagingManager CustomMessagingManager { get; private set; }

        // Network time counts from the start of the server's session on the frame clock, as Netcode's time system
        // advances each frame; a client follows the server's clock by the offset its pings measure.
        [NonSerialized] double m_StartedAt, m_ServerOffset;
        double Elapsed => IsListening ? Time.unscaledTimeAsDouble - m_StartedAt + m_ServerOffset : 0;
        public NetworkTime ServerTime => new NetworkTime(Elapsed);

        // The transport that carries this session's remote peers.
        [NonSerialized] Transports.UTP.UnityTransport m_Wire;
        [NonSerialized] float m_NextPing, m_NextTick;

        // Approvals whose response is still Pending, polled each frame.
        [NonSerialized] readonly List<(ulong id, ConnectionApprovalResponse response)> m_Pending = new List<(ulong, ConnectionApprovalResponse)>();
        [NonSerialized] float m_ConnectGiveUpAt = -1f;

        public void SetSingleton() => Singleton = this;

        // Connect and disconnect handlers are invoked as Netcode does: an exception is logged, not thrown.
        static void Raise(Action<ulong> callback, ulong clientId)
        {
            try { callback?.Invoke(clientId); } catch (Exception e) { Debug.LogException(e); }
        }

        void OnEnable() { if (Singleton == null) SetSingleton(); }

        void OnDestroy()
        {
            if (IsListening) ShutdownInternal();
            if (Singleton == this) Singleton = null;
        }

        bool CanStart(string what)
        {
            if (IsListening) { Debug.LogError($"[Netcode] Cannot start {what} while an instance is already running"); return false; }
            if (NetworkConfig.NetworkTransport == null) { Debug.LogError("[Netcode] No transport has been selected!"); return false; }
            return true;
        }

        void Begin(bool server, bool client)
        {
            DisconnectReason = "";
            IsServer = server; IsClient = client; IsListening = true;
            IsConnectedClient = false; IsApproved = false; ShutdownInProgress = false;
            LocalClientId = ServerClientId;
            m_LocalClient = new NetworkClient { ClientId = ServerClientId };
            m_StartedAt = Time.unscaledTimeAsDouble;
            m_ServerOffset = 0;
            CustomMessagingManager = new CustomMessagingManager(this);
            m_Wire = NetworkConfig.NetworkTransport as Transports.UTP.UnityTransport;
            NetworkConfig.NetworkTransport.OnTransportEvent += OnTransportEvent;
        }

        internal void Send(ulong clientId, byte[] message)
        {
            if (m_Wire != null && (IsServer ? clientId != LocalClientId : clientId == ServerClientId)) m_Wire.Send(clientId, new ArraySegment<byte>(message), NetworkDelivery.ReliableSequenced);
        }

        void OnTransportEvent(NetworkEvent type, ulong clientId, ArraySegment<byte> payload, float receiveTime)
        {
            if (!IsListening) return;
            if (type == NetworkEvent.Connect && !IsServer)
                Send(ServerClientId, Wire.Message(Msg.Request, w => { w.Write(NetworkConfig.ConnectionData.Length); w.Write(NetworkConfig.ConnectionData); }));
            else if (type == NetworkEvent.Disconnect && IsServer)
            {
                m_Pending.RemoveAll(p => p.id == clientId);
                if (m_Clients.TryGetValue(clientId, out var client)) { RemoveClient(client); Raise(OnClientDisconnectCallback, clientId); }
            }
            else if (type == NetworkEvent.Disconnect)
            {
                Raise(OnClientDisconnectCallback, LocalClientId);
                ShutdownInternal();
            }
            else if (type == NetworkEvent.Data)
            {
                try { Receive(clientId, new BinaryReader(new MemoryStream(payload.Array, payload.Offset, payload.Count))); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // One message from a peer: a server takes only a connection request from a client it has not approved.
        void Receive(ulong sender, BinaryReader r)
        {
            var type = (Msg)r.ReadByte();
            if (IsServer && !m_Clients.ContainsKey(sender))
            {
                if (type == Msg.Request && !m_Pending.Exists(p => p.id == sender)) RequestApproval(sender, r.ReadBytes(r.ReadInt32()));
                return;
            }
            NetworkObject o;
            switch (type)
            {
                case Msg.Approved:
                    LocalClientId = r.ReadUInt64();
                    m_ServerOffset = r.ReadDouble() - Elapsed;
                    m_LocalClient = new NetworkClient { ClientId = LocalClientId };
                    m_Clients[LocalClientId] = m_LocalClient; m_ClientList.Add(m_LocalClient); m_ClientIds.Add(LocalClientId);
                    IsApproved = true; IsConnectedClient = true;
                    for (int n = r.ReadInt32(); n > 0; n--) SpawnManager.ReadObject(r);
                    Raise(OnClientConnectedCallback, LocalClientId);
                    break;
                case Msg.Disconnect: DisconnectReason = r.ReadString(); break;
                case Msg.Spawn: SpawnManager.ReadObject(r); break;
                case Msg.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out o)) SpawnManager.Despawn(o, true);
                    break;
                case Msg.Owner:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out o)) SpawnManager.ChangeOwnership(o, r.ReadUInt64());
                    break;
                case Msg.Variable:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out o) && Behaviour(o, r.ReadUInt16()) is NetworkBehaviour b)
                    {
                        int index = r.ReadInt32();
                        var vars = b.Variables();
                        if (index < vars.Count) vars[index].ReadDelta(r);
                    }
                    break;
                case Msg.Transform:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out o) && o.TryGetComponent(out Components.NetworkTransform nt))
                        nt.Apply((Vector3)Wire.Read(r, typeof(Vector3)), (Quaternion)Wire.Read(r, typeof(Quaternion)));
                    break;
                case Msg.Named:
                    CustomMessagingManager.Receive(r.ReadString(), IsServer ? sender : ServerClientId, r.ReadBytes(r.ReadInt32()));
                    break;
                case Msg.Rpc:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out o) && Behaviour(o, r.ReadUInt16()) is NetworkBehaviour rb)
                        rb.ReceiveRpc(IsServer ? sender : ServerClientId, r);
                    break;
                case Msg.Ping:
                    m_Wire.Rtt[sender] = r.ReadUInt64();
                    double sent = r.ReadDouble();
                    Send(sender, Wire.Message(Msg.Pong, w => { w.Write(sent); w.Write(Elapsed); }));
                    break;
                case Msg.Pong:
                    double rtt = Time.unscaledTimeAsDouble - r.ReadDouble();
                    m_Wire.Rtt[ServerClientId] = (ulong)(rtt * 1000);
                    m_ServerOffset += r.ReadDouble() + rtt / 2 - Elapsed;
                    break;
            }
        }

        static NetworkBehaviour Behaviour(NetworkObject o, ushort id) => id < o.m_Behaviours.Count ? o.m_Behaviours[id] : null;

        // A write to a spawned object's variable goes to each client that sees the object and may read it.
        internal void SendVariable(NetworkBehaviour b, NetworkVariableBase v, Action<BinaryWriter> delta)
        {
            // This sends the delta on each write. Netcode instead marks the variable dirty and
            // sends its delta later in a batch, not from the write itself.
            var o = b.NetworkObject;
            byte[] message = null;
            foreach (var id in o.Observers)
                if (id != LocalClientId && v.CanClientRead(id))
                    Send(id, message ??= Wire.Message(Msg.Variable, w => { w.Write(o.NetworkObjectId); w.Write(b.m_BehaviourId); w.Write(v.Index); delta(w); }));
        }

        public bool StartServer()
        {
            if (!CanStart("Server")) return false;
            if (!NetworkConfig.NetworkTransport.StartServer()) { Debug.LogError("[Netcode] Server is shutting down due to network transport start failure!"); OnTransportFailure?.Invoke(); return false; }
            Begin(true, false);
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartHost()
        {
            if (!CanStart("Host")) return false;
            if (!NetworkConfig.NetworkTransport.StartServer()) { Debug.LogError("[Netcode] Host is shutting down due to network transport start failure!"); OnTransportFailure?.Invoke(); return false; }
            Begin(true, true);
            RequestApproval(ServerClientId, NetworkConfig.ConnectionData);
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            return true;
        }

        // No server runs in another process that this one could reach: the client keeps trying and,
        // like the transport, gives up after its connect attempts.
        public bool StartClient()
        {
            if (!CanStart("Client")) return false;
            if (!NetworkConfig.NetworkTransport.StartClient()) { Debug.LogError("[Netcode] Client is shutting down due to network transport start failure!"); OnTransportFailure?.Invoke(); return false; }
            Begin(false, true);
            var utp = NetworkConfig.NetworkTransport as Transports.UTP.UnityTransport;
            m_ConnectGiveUpAt = utp != null ? Time.unscaledTime + utp.ConnectTimeoutMS * utp.MaxConnectAttempts / 1000f : -1f;
            OnClientStarted?.Invoke();
            return true;
        }

        void RequestApproval(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
            else { response.Approved = true; response.CreatePlayerObject = NetworkConfig.PlayerPrefab != null; }
            // Here a response left Pending can wait for ever. Netcode disconnects a client whose
            // approval has not finished within NetworkConfig.ClientConnectionBufferTimeout.
            if (response.Pending) m_Pending.Add((clientId, response));
            else HandleApproval(clientId, response);
        }

        void HandleApproval(ulong clientId, ConnectionApprovalResponse response)
        {
            if (!response.Approved && clientId != LocalClientId)
            {
                // A remote client is told why and let go.
                Send(clientId, Wire.Message(Msg.Disconnect, w => w.Write(response.Reason ?? "")));
                m_Wire?.DisconnectRemoteClient(clientId);
                return;
            }
            if (!response.Approved)
            {
                // The host's own client is refused: it is told why and the session ends.
                DisconnectReason = response.Reason ?? "";
                Raise(OnClientDisconnectCallback, clientId);
                Shutdown();
                return;
            }
            var client = new NetworkClient { ClientId = clientId };
            m_Clients[clientId] = client; m_ClientList.Add(client); m_ClientIds.Add(clientId);
            foreach (var o in SpawnManager.SpawnedObjectsList)
            {
                NetworkSpawnManager.Observe(o, clientId);
                if (o.OwnerClientId != clientId) continue;
                client.m_Owned.Add(o);
                if (o.IsPlayerObject) client.PlayerObject = o;
            }
            if (clientId == LocalClientId) { IsApproved = true; IsConnectedClient = true; m_LocalClient = client; }
            else
                Send(clientId, Wire.Message(Msg.Approved, w =>
                {
                    w.Write(clientId); w.Write(Elapsed);
                    var seen = SpawnManager.SpawnedObjectsList; var visible = new List<NetworkObject>();
                    foreach (var o in seen) if (o.Observers.Contains(clientId)) visible.Add(o);
                    w.Write(visible.Count);
                    foreach (var o in visible) SpawnManager.WriteObject(w, o, clientId);
                }));
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                var go = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                var no = go.GetComponent<NetworkObject>();
                if (no != null) SpawnManager.Spawn(no, clientId, true, false);
            }
            Raise(OnClientConnectedCallback, clientId);
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (clientId == ServerClientId) { Debug.LogWarning("[Netcode] Disconnecting the local server-host client is not allowed. Use NetworkManager.Shutdown instead."); return; }
            m_Pending.RemoveAll(p => p.id == clientId);
            if (!m_Clients.TryGetValue(clientId, out var client)) return;
            Send(clientId, Wire.Message(Msg.Disconnect, w => w.Write(reason ?? "")));
            NetworkConfig.NetworkTransport?.DisconnectRemoteClient(clientId);
            RemoveClient(client);
            Raise(OnClientDisconnectCallback, clientId);
        }

        void RemoveClient(NetworkClient client)
        {
            foreach (var o in new List<NetworkObject>(client.m_Owned))
            {
                if (o == null || !o.IsSpawned) continue;
                if (o.DontDestroyWithOwner && !o.IsPlayerObject) SpawnManager.ChangeOwnership(o, ServerClientId);
                else SpawnManager.Despawn(o, true);
            }
            m_Clients.Remove(client.ClientId); m_ClientList.Remove(client); m_ClientIds.Remove(client.ClientId);
            foreach (var o in SpawnManager.SpawnedObjectsList) o.Observers.Remove(client.ClientId);
        }

        // The shutdown completes at the end of the frame, as Netcode's does.
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored, so messages arriving before the shutdown completes
            // are still handled. In Netcode, true stops message processing at once.
            if (IsServer || IsClient) ShutdownInProgress = true;
        }

        void Update()
        {
            if (IsListening) m_Wire?.Pump();
            if (IsListening && !IsServer && IsConnectedClient && Time.unscaledTime >= m_NextPing)
            {
                m_NextPing = Time.unscaledTime + 1f;
                Send(ServerClientId, Wire.Message(Msg.Ping, w => { w.Write(m_Wire.GetCurrentRtt(ServerClientId)); w.Write(Time.unscaledTimeAsDouble); }));
            }
            for (int i = 0; i < m_Pending.Count && IsListening; i++)
            {
                var (id, response) = m_Pending[i];
                if (response.Pending) continue;
                m_Pending.RemoveAt(i--);
                HandleApproval(id, response);
            }
            if (IsListening && !IsServer && !IsConnectedClient && m_ConnectGiveUpAt >= 0 && Time.unscaledTime >= m_ConnectGiveUpAt)
            {
                m_ConnectGiveUpAt = -1f;
                NetworkConfig.NetworkTransport?.RaiseTransportEvent(NetworkEvent.Disconnect, ServerClientId, Time.realtimeSinceStartup);
            }
        }

        // Each tick a server sends the poses its NetworkTransforms have changed to the clients that see them.
        void LateUpdate()
        {
            if (IsServer && m_Wire != null && Time.unscaledTime >= m_NextTick)
            {
                m_NextTick = Time.unscaledTime + 1f / Mathf.Max(1, NetworkConfig.TickRate);
                foreach (var o in SpawnManager.SpawnedObjectsList)
                    if (o != null && o.Observers.Count > (IsHost ? 1 : 0) && o.TryGetComponent(out Components.NetworkTransform nt) && nt.Moved())
                    {
                        var message = Wire.Message(Msg.Transform, w =>
                        {
                            w.Write(o.NetworkObjectId);
                            Wire.Write(w, typeof(Vector3), o.transform.position);
                            Wire.Write(w, typeof(Quaternion), o.transform.rotation);
                        });
                        foreach (var id in o.Observers) Send(id, message);
                    }
            }
            if (ShutdownInProgress) ShutdownInternal();
        }

        void ShutdownInternal()
        {
            bool wasServer = IsServer, wasClient = IsClient, wasHost = IsHost;
            if (wasServer)
                foreach (var c in new List<NetworkClient>(m_ClientList))
                    if (c.ClientId != ServerClientId) { RemoveClient(c); Raise(OnClientDisconnectCallback, c.ClientId); }
            SpawnManager.DespawnAll();
            m_Clients.Clear(); m_ClientList.Clear(); m_ClientIds.Clear(); m_Pending.Clear();
            NetworkConfig.NetworkTransport?.Shutdown();
            if (NetworkConfig.NetworkTransport != null) NetworkConfig.NetworkTransport.OnTransportEvent -= OnTransportEvent;
            m_Wire = null;
            IsServer = IsClient = IsListening = IsConnectedClient = IsApproved = ShutdownInProgress = false;
            LocalClientId = ServerClientId;
            m_LocalClient = new NetworkClient();
            m_ConnectGiveUpAt = -1f;
            CustomMessagingManager = null;
            if (wasServer) OnServerStopped?.Invoke(wasHost);
            if (wasClient) OnClientStopped?.Invoke(wasHost);
        }
    }
}
