// Stand-in for Unity's Netcode package: NetworkManager and its config, spawn manager, named messages and time, all within one process.
using System;
using System.Collections.Generic;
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
        public int ClientConnectionBufferTimeout = 10;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool EnableTimeResync;
        public int TimeResyncInterval = 30;
        public bool EnsureNetworkVariableLengthSafety;
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public bool RecycleNetworkIds = true;
        public float NetworkIdRecycleDelay = 120f;
        public HashSize RpcHashSize = HashSize.VarIntFourBytes;
        public int LoadSceneTimeOut = 120;
        public float SpawnTimeout = 10f;
        public bool EnableNetworkLogs = true;

        // A hash of the fields that must match between peers (FNV-1a over them).
        public ulong GetConfig(bool cache = true)
        {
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
        public List<NetworkObject> OwnedObjects => m_Owned;
        internal readonly List<NetworkObject> m_Owned = new List<NetworkObject>();
    }

    public struct NetworkTime
    {
        readonly uint m_TickRate;
        readonly double m_Time;
        public NetworkTime(uint tickRate, double timeSec = 0) { m_TickRate = tickRate == 0 ? 30u : tickRate; m_Time = timeSec; }
        public double Time => m_Time;
        public float TimeAsFloat => (float)m_Time;
        public uint TickRate => m_TickRate;
        public int Tick => (int)(m_Time * TickRate);
        public double FixedTime => (double)Tick / TickRate;
        public float FixedDeltaTime => 1f / TickRate;
        public double TickOffset => m_Time - FixedTime;
    }

    public class NetworkSpawnManager
    {
        readonly NetworkManager m_Manager;
        ulong m_NextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager) => m_Manager = manager;

        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            m_Manager.ConnectedClients.TryGetValue(clientId, out var c) ? c.PlayerObject : null;
        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(m_Manager.LocalClientId);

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
            foreach (var b in behaviours)
            {
                if (b.gameObject.activeInHierarchy) b.InternalOnNetworkSpawn();
                else Debug.LogWarning($"{b.gameObject.name} is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The {b.GetType().Name} component was skipped during spawn!");
            }
            foreach (var b in behaviours) if (b.IsSpawned) b.InternalOnNetworkPostSpawn();
        }

        internal static void Observe(NetworkObject o, ulong clientId)
        {
            if (o.CheckObjectVisibility == null || o.CheckObjectVisibility(clientId)) o.Observers.Add(clientId);
        }

        internal void Despawn(NetworkObject o, bool destroy)
        {
            if (!o.IsSpawned) return;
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

        // In one process only the host's own client can be reached: a message to it (or to the server,
        // from it) is handed to the handler at once, through bytes as on the wire.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsHost || clientId != m_Manager.LocalClientId) return;
            if (!m_Handlers.TryGetValue(messageName, out var handler) || handler == null) return;
            using var reader = new FastBufferReader(messageStream, Unity.Collections.Allocator.Temp);
            handler(m_Manager.LocalClientId, reader);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsServer) throw new NotServerException("Only server can send to multiple clients");
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            foreach (var id in clientIds)
                if (id == m_Manager.LocalClientId) SendNamedMessage(messageName, id, messageStream, networkDelivery);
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
        public bool RunInBackground = true;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public uint? PlayerPrefabHash;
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
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => m_ClientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_ClientIds;
        public NetworkClient LocalClient => m_Clients.TryGetValue(LocalClientId, out var c) ? c : m_LocalClient;
        [NonSerialized] NetworkClient m_LocalClient = new NetworkClient();

        [NonSerialized] NetworkSpawnManager m_SpawnManager;
        public NetworkSpawnManager SpawnManager => m_SpawnManager ??= new NetworkSpawnManager(this);
        [field: NonSerialized] public CustomMessagingManager CustomMessagingManager { get; private set; }

        // Network time counts from the start of the session on the frame clock, as Netcode's time system advances each frame.
        [NonSerialized] double m_StartedAt;
        double Elapsed => IsListening ? Time.unscaledTimeAsDouble - m_StartedAt : 0;
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig.TickRate, Elapsed);
        public NetworkTime LocalTime => new NetworkTime(NetworkConfig.TickRate, Elapsed);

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
            CustomMessagingManager = new CustomMessagingManager(this);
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
            if (response.Pending) m_Pending.Add((clientId, response));
            else HandleApproval(clientId, response);
        }

        void HandleApproval(ulong clientId, ConnectionApprovalResponse response)
        {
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
            if (IsServer || IsClient) ShutdownInProgress = true;
        }

        void Update()
        {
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
                Raise(OnClientDisconnectCallback, LocalClientId);
                ShutdownInternal();
            }
        }

        void LateUpdate() { if (ShutdownInProgress) ShutdownInternal(); }

        void ShutdownInternal()
        {
            bool wasServer = IsServer, wasClient = IsClient, wasHost = IsHost;
            if (wasServer)
                foreach (var c in new List<NetworkClient>(m_ClientList))
                    if (c.ClientId != ServerClientId) { RemoveClient(c); Raise(OnClientDisconnectCallback, c.ClientId); }
            SpawnManager.DespawnAll();
            m_Clients.Clear(); m_ClientList.Clear(); m_ClientIds.Clear(); m_Pending.Clear();
            NetworkConfig.NetworkTransport?.Shutdown();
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
