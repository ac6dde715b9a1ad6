using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Net.Security;
using SeeFight3D.World.Maps;
using System;
using System.Collections;
using System.IO;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Starts the game as a dedicated server, a host, or a client.
    /// </summary>
    public sealed class NetworkGameManager : MonoBehaviour
    {
        public const string DefaultAddress = "127.0.0.1";
        public const ushort DefaultPort = 7777;

        public static NetworkGameManager Instance { get; private set; }

        /// <summary>
        /// Ensure the NetworkGame singleton exists even when the scene does not
        /// author one. The host must own the same UnityTransport asset the client
        /// uses or bind/connect will target different defaults.
        /// </summary>
        public static NetworkGameManager EnsureExists()
        {
            // The cached Instance is checked first so a scene object is only searched for when
            // none is registered.
            if (Instance != null) return Instance;
            var existing = FindAnyObjectByType<NetworkGameManager>();
            if (existing != null) { Instance = existing; return existing; }
            var go = new GameObject("NetworkGame");
            var mgr = go.AddComponent<NetworkGameManager>();
            // The fresh object has no NetworkManager, so these add one and a transport on the same
            // object; Awake has already run on AddComponent.
            if (go.GetComponent<NetworkManager>() == null) go.AddComponent<NetworkManager>();
            if (go.GetComponent<UnityTransport>() == null) go.AddComponent<UnityTransport>();
            return mgr;
        }

        [SerializeField] private string listenAddress = DefaultAddress;
        [SerializeField] private ushort port = DefaultPort;
        [SerializeField] private bool autoStartInBatchMode = true;

        private void Awake()
        {
            // Each scene may author a NetworkGame with DontDestroyOnLoad. The old
            // instance goes when it has no authority to lose; otherwise this one
            // goes.
            if (Instance != null && Instance != this)
            {
                // Refusing takeover destroys this object, so the running instance and its
                // connection stay untouched.
                if (!TryTakeOverFrom(Instance)) { Destroy(gameObject); return; }
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            TryLoadLocalConfig();
            // Port is derived from the current map before components are ensured so a later start
            // sees the map port.
            ApplyMapPort();
            EnsureNetcodeComponents();
        }

        /// A fresh NetworkGame may take authority over an idle one only when the
        /// idle one has never touched the network. Any transport state belongs to
        /// somebody, and whoever had it first keeps it.
        bool TryTakeOverFrom(NetworkGameManager previous)
        {
            var nm = GetComponent<NetworkManager>();
            if (nm == null || previous == null) return false;
            var old = previous.GetComponent<NetworkManager>();
            // A listening or shutting-down manager counts as in use; replacing it would drop a
            // live session.
            if (old != null && (old.IsListening || old.ShutdownInProgress)) return false;

            Debug.Log($"[SeeFight3D] NetworkGame in '{gameObject.scene.name}' replaces idle '{previous.gameObject.scene.name}' instance.");
            Destroy(previous.gameObject);
            Instance = this;
            // The new manager must become NetworkManager.Singleton, since every start path reads
            // the singleton rather than this component.
            nm.SetSingleton();
            return true;
        }

        /// A scene with no NetworkManager gets none when you add NetworkGame by
        /// hand.
        private void EnsureNetcodeComponents()
        {
            if (GetComponent<NetworkManager>() == null)
                gameObject.AddComponent<NetworkManager>();
            if (GetComponent<UnityTransport>() == null)
                gameObject.AddComponent<UnityTransport>();
        }

        private void Start()
        {
            if (autoStartInBatchMode && Application.isBatchMode)
                StartDedicatedServer();
        }

        private void TryLoadLocalConfig()
        {
            try
            {
                // The file sits beside the build's data folder; a missing file leaves the
                // Inspector values as they are.
                string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Server", "config", "local.json"));
                if (!File.Exists(path)) return;
                var cfg = JsonUtility.FromJson<LocalServerConfig>(File.ReadAllText(path));
                if (cfg == null) return;
                if (!string.IsNullOrEmpty(cfg.listenAddress)) listenAddress = cfg.listenAddress;
                // A port of zero or less is ignored; a value above 65535 wraps when cast to
                // ushort.
                if (cfg.port > 0) port = (ushort)cfg.port;
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Could not read local.json: " + e.Message); }
        }

        private static int ServerFps()
        {
            // Frame cap for a dedicated server: --server-fps n (at least 10), else 60.
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end because the value is the following argument; a flag with
            // no value is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--server-fps" && int.TryParse(args[i + 1], out int v) && v >= 10) return v;
            return 60;
        }

        private IEnumerator ServerPulse(NetworkManager nm)
        {
            // Ends once the server stops, so the pulse never outlives the session.
            while (nm != null && nm.IsServer)
            {
                int f0 = Time.frameCount; float t0 = Time.realtimeSinceStartup;
                yield return new WaitForSecondsRealtime(60f);
                // With 3600 frames in 60 real seconds this logs fps=60; the floor on the divisor
                // guards against a zero interval.
                float fps = (Time.frameCount - f0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0);
                Debug.Log($"[SeeFight3D] Server pulse: clients={nm.ConnectedClientsIds.Count} fps={fps:0} objects={nm.SpawnManager.SpawnedObjectsList.Count} up={Time.realtimeSinceStartup/60f:0} min dtls={(NetSecurity.Encrypted?"on":"off")} dropped={PacketGuard.Dropped} cut={TransportWatchdog.Cut}");
            }
        }

        public void StartDedicatedServer()
        {
            ApplyMapPort();
            // The transport must carry this process's address and port before security settings
            // and StartServer read it.
            ApplyTransport();
            var nm = NetworkManager.Singleton;
            if (nm == null) { Debug.LogError("[SeeFight3D] NetworkManager missing."); return; }

            // vSync off so targetFrameRate alone caps a headless server's loop.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = ServerFps();

            // Security is applied to the transport before StartServer; a failure ends the process
            // with exit code 3.
            if (!NetSecurity.ApplyServer(nm.NetworkConfig.NetworkTransport as UnityTransport))
            {
                // No security setup is not a fallback: the process exits.
                Application.Quit(3);
                return;
            }
            // Must be bound before StartServer.
            CaptainRegistry.Install(nm);
            nm.OnClientConnectedCallback += id => Debug.Log($"[SeeFight3D] Server: client {id} connected");
            // Disconnects clear the client's packet-guard state so a reused id starts fresh.
            nm.OnClientDisconnectCallback += id => { Debug.Log($"[SeeFight3D] Server: client {id} disconnected"); PacketGuard.Forget(id); };
            // Installed before StartServer, like the captain registry, so the first connection
            // already goes through it.
            ShipInterestManager.Install(nm);
            if (nm.StartServer())
            {
                Debug.Log($"[SeeFight3D] Dedicated server map={MapSession.CurrentMapId} ready on {(nm.NetworkConfig.NetworkTransport as UnityTransport)?.ConnectionData.ServerListenAddress ?? listenAddress}:{port} configHash={nm.NetworkConfig.GetConfig(false):X16} fps cap {Application.targetFrameRate}");
                // The watchdog and pulse only start after a successful StartServer.
                TransportWatchdog.Install(nm);
                StartCoroutine(ServerPulse(nm));
            }
            else Debug.LogError("[SeeFight3D] StartServer failed.");
        }

        public void StartHost()
        {
            ApplyMapPort();
            EnsureNetcodeComponents();
            ApplyTransport();
            var nm = NetworkManager.Singleton;
            if (nm == null) { Debug.LogError("[SeeFight3D] NetworkManager missing."); return; }
            CaptainRegistry.Install(nm);
            // A second StartHost on a running session returns silently; the captain registry is
            // still installed.
            if (nm.IsListening) return;
            NetSecurity.ApplyHost(nm.NetworkConfig.NetworkTransport as UnityTransport);
            if (nm.StartHost())
            {
                Debug.Log($"[SeeFight3D] Host ready on {listenAddress}:{port}");
            }
            else
            {
                Debug.LogWarning($"[SeeFight3D] StartHost failed on {listenAddress}:{port} — likely dedicated server already bound. Use Join Local / StartClient.");
            }
        }

        public void StartClient(string address = null, ushort? clientPort = null)
        {
            // An explicit address wins, then the selected realm's host, else the previous
            // listenAddress stays.
            if (!string.IsNullOrEmpty(address)) listenAddress = address;
            else if (!string.IsNullOrEmpty(RealmCatalog.Selected.host)) listenAddress = RealmCatalog.Selected.host;
            if (clientPort.HasValue) port = clientPort.Value;
            // An explicit port skips the map port so a caller's choice is not overwritten.
            if (!clientPort.HasValue) ApplyMapPort();
            EnsureNetcodeComponents();
            ApplyTransport();
            var nm = NetworkManager.Singleton;
            if (nm == null) { Debug.LogError("[SeeFight3D] NetworkManager missing."); return; }
            if (nm.IsListening)
            {
                Debug.LogWarning($"[SeeFight3D] StartClient skipped — already listening (client={nm.IsClient} server={nm.IsServer})");
                return;
            }
            // Removing before adding keeps one handler each, however often StartClient runs.
            nm.OnClientDisconnectCallback -= OnClientDisconnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            nm.OnClientConnectedCallback -= OnLocalConnected;
            nm.OnClientConnectedCallback += OnLocalConnected;
            // The quit flag is hooked once per process so reconnect is not attempted while the
            // application closes.
            if (!s_QuitHooked)
            {
                s_QuitHooked = true;
                Application.quitting += () => s_Quitting = true;
            }

            ClientSession.EnsureGuest();

            // Harbour start: any of the capture flags asks the server to spawn
            // the captain in the harbour instead of the normal login spawn. The
            // flag must be explicitly present on the command line.
            var args = System.Environment.GetCommandLineArgs();
            bool harbour = System.Array.IndexOf(args, "--start-harbour") >= 0
                        || System.Array.IndexOf(args, "--hud-capture") >= 0
                        || System.Array.IndexOf(args, "--map-capture") >= 0
                        || System.Array.IndexOf(args, "--fx-capture") >= 0;
            // The connection payload is the session token, with "|harbour" appended only for a
            // harbour start.
            nm.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(ClientSession.Token + (harbour ? "|harbour" : ""));
            NetSecurity.ApplyClient(nm.NetworkConfig.NetworkTransport as UnityTransport, listenAddress);
            if (nm.StartClient())
                Debug.Log($"[SeeFight3D] Client connecting to {listenAddress}:{port} nm='{nm.gameObject.scene.name}/{nm.name}' configHash={nm.NetworkConfig.GetConfig(false):X16}");
            else Debug.LogError("[SeeFight3D] StartClient failed.");
        }

        static bool s_Joined, s_Quitting, s_QuitHooked;

        static void OnLocalConnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Only the local client's own connect marks a join; a host or server never sets it.
            if (nm != null && !nm.IsServer && clientId == nm.LocalClientId) s_Joined = true;
        }

        private void OnClientDisconnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            string why = nm != null ? nm.DisconnectReason : "";
            Debug.LogWarning($"[SeeFight3D] Client disconnected id={clientId} reason='{why}' local={nm != null && nm.LocalClientId == clientId}");
            // Each branch requires a client-only process; a server losing a client never returns
            // to login or reconnects.
            if (nm != null && !nm.IsServer && why == "logout")
            {
                // Back to the title — the sea goes on without you.
                LoginReturn.Begin();
            }
            else if (nm != null && !nm.IsServer && !string.IsNullOrEmpty(why)
                     && (why.StartsWith("This sea is full") || why.StartsWith("Signed in elsewhere") || why.StartsWith("Sign in first")))
            {
                // Refused at the door: go back to the login screen with the
                // reason shown.
                RealmCatalog.LastRejection = why;
                // The rejection text is stored before leaving so the sign-in panel can show it.
                LoginReturn.Begin();
            }
            else if (nm != null && !nm.IsServer && (s_Joined || why == "The sea server is restarting."))
            {
                if (!s_Quitting) SeaReconnect.Begin(EventHud.RestartAnnounced);
            }
            // Reset after every client disconnect so the next attempt must join again before
            // reconnect applies.
            if (nm == null || !nm.IsServer) s_Joined = false;
        }

        private void ApplyTransport()
        {
            EnsureNetcodeComponents();
            // Falls back to this object's manager when the singleton is not set yet.
            var nm = NetworkManager.Singleton ?? GetComponent<NetworkManager>();
            if (nm == null) return;
            var transport = nm.GetComponent<UnityTransport>();
            if (transport == null) transport = GetComponent<UnityTransport>();
            if (transport == null) transport = gameObject.AddComponent<UnityTransport>();
            nm.NetworkConfig.NetworkTransport = transport;
            // The canonical config is applied on every start so host, server and client compute
            // the same config hash.
            NetworkTransportBootstrap.ApplyCanonicalConfig(nm);
            transport.ConnectionData.Address = listenAddress;
            transport.ConnectionData.Port = port;
            // A headless process binds to --listen when given; the address
            // clients dial may differ from the one the server binds.
            string bind = Application.isBatchMode && !string.IsNullOrEmpty(RealmCatalog.ListenAddress)
                ? RealmCatalog.ListenAddress : listenAddress;
            transport.ConnectionData.ServerListenAddress = bind;
            // SetConnectionData is called last with the same values so the bind address is not
            // left at its default.
            transport.SetConnectionData(listenAddress, port, bind);
        }

        private void ApplyMapPort()
        {
            // Each map is its own NetworkGame now. Always match the live map's port;
            // never reuse 7777 just because Inspector still remembers an older field.
            var map = MapSession.Current;
            // A map port of zero or less keeps the current port.
            if (map != null && map.port > 0)
                port = (ushort)(map.port + RealmCatalog.PortOffset);
        }

        [Serializable]
        private class LocalServerConfig
        {
            public string listenAddress;
            public int port;
            public int maxPlayers;
            public string mapScene;
            public string realmName;
        }

        /// Back to the login screen.
        sealed class LoginReturn : MonoBehaviour
        {
            /// <summary>
            /// The helper object survives the scene change, so it is not lost when FrontEnd loads.
            /// </summary>
            public static void Begin()
            {
                var go = new GameObject("ReturnToLogin");
                DontDestroyOnLoad(go);
                go.AddComponent<LoginReturn>();
            }

            IEnumerator Start()
            {
                // Shut down a frame later, not inside the disconnect callback.
                yield return null;
                var nm = NetworkManager.Singleton;
                // Shutdown(false) leaves pending messages unsent; skipped when already stopped.
                if (nm != null && nm.IsListening) nm.Shutdown(false);
                yield return null; // let the transport finish before the scene closes
                SceneManager.LoadScene("FrontEnd");
                // Destroyed with a delay after the scene load is requested.
                Destroy(gameObject, 1f);
            }
        }
    }
}
