/*
 * Picks one ship prefab when the scene starts, then runs a coroutine that tries, in turn, a
 * one-shot join to a local server, a plain client connection, hosting, and last an offline preview
 * ship. Once a NetworkManager is listening, it subscribes to client connections, and the server
 * builds each client's ship through SpawnForClient. SpawnForClient places the ship at the map's
 * spawn point, an arrival gate or edge point, or the profile's last open-water spot, then spawns
 * it as that client's player object. Every wait polls HasLocalPlayerShip so the coroutine stops
 * once an owned ship exists here, and OnDestroy removes the subscription.
 */
using System.Collections;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Net;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Spawns the player's ship at the harbour mouth.
    /// Server/host spawns PlayerShip_{class}_{captain} per client.
    /// </summary>
    public sealed class GreyboxShipSpawner : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the integer value of ShipClassId and consulted only when PlayerShipConfig
        /// supplies no prefab; a null or out-of-range slot falls through to Resources.
        /// </summary>
        [SerializeField]
        private GameObject[] classPrefabs = new GameObject[7];

        /// <summary>
        /// Resolved in Start; SpawnForClient and SpawnLocalPreview both return early while it is
        /// null.
        /// </summary>
        [SerializeField]
        private GameObject shipPrefab;

        // Inspector fallback; real position = MapRuntime.SpawnPosition(active map).
        [SerializeField]
        private Vector3 spawnPosition = new Vector3(300f, 0.3f, 295f);

        /// <summary>
        /// When nothing is listening after the client path, this allows a client attempt against a
        /// local server and then StartHost; batch mode ignores it.
        /// </summary>
        [SerializeField]
        private bool autoHostIfOffline = true;

        /// <summary>
        /// Seconds of unscaled time, reused separately for the client ship wait, the handshake
        /// wait, the ship-arrival wait and the host listen wait.
        /// </summary>
        [SerializeField]
        private float listenTimeout = 8f;

        /// <summary>Where a ship returns to after returnHome (inside the harbour mouth).</summary>
        public void HomePose(out Vector3 pos, out Quaternion rot)
        {
            // The inspector value is only the fallback argument; this is the same default pose
            // SpawnForClient and SpawnLocalPreview start from.
            pos = MapRuntime.SpawnPosition(spawnPosition);
            rot = MapRuntime.SpawnRotation(Quaternion.Euler(0, 200f, 0));
        }

        /// <summary>
        /// The join wait runs for Mathf.Max(joinTimeout, 75), so the default 30 still gives 75 s
        /// and only values above 75 change it.
        /// </summary>
        [SerializeField]
        private float joinTimeout = 30f;

        /// <summary>
        /// Keeps SpawnLocalPreview to at most one offline ship per spawner.
        /// </summary>
        private bool _spawnedLocal;

        private void Start()
        {
            // The prefab must be set before the coroutine, because the host branch can call
            // SpawnForClient as soon as the manager listens.
            ResolveShipPrefab();
            StartCoroutine(BootAndSpawn());
        }

        private void ResolveShipPrefab()
        {
            // SelectedClass always returns Elite, so idx is Elite's enum value.
            ShipClassId cls = PlayerShipChoice.SelectedClass;
            int idx = (int)cls;

            // Config wins: one ship for every captain.
            PlayerShipConfig cfg = PlayerShipConfig.Load();
            // Precedence: config prefab, then the classPrefabs slot, then Resources
            // "Ship_{class}", then Resources "Ship_Brigantine".
            if (cfg != null && cfg.shipPrefab != null)
            {
                shipPrefab = cfg.shipPrefab;
                Debug.Log($"[SeeFight3D] Player ship = {cfg.displayName} ({shipPrefab.name}) for every captain");
                return;
            }
            if (classPrefabs != null && idx >= 0 && idx < classPrefabs.Length && classPrefabs[idx] != null)
            {
                shipPrefab = classPrefabs[idx];
            }
            else
            {
                // For Elite this loads "Ship_Elite".
                GameObject loaded = Resources.Load<GameObject>(PlayerShipChoice.ResourcesPrefabName(cls));
                if (loaded != null)
                {
                    shipPrefab = loaded;
                }

                if (shipPrefab == null && shipPrefab == null)
                {
                    // If this load fails too, shipPrefab stays null and every later spawn is
                    // skipped with a warning.
                    shipPrefab = Resources.Load<GameObject>("Ship_Brigantine");
                }
            }

            Debug.Log($"[SeeFight3D] Player ship class={cls} prefab={(shipPrefab != null ? shipPrefab.name : "null")}");
        }

        private IEnumerator BootAndSpawn()
        {
            // May be null here; every later use checks for null and re-reads the singleton after
            // each yield.
            NetworkManager nm = NetworkManager.Singleton;

            // One-shot request to join a local server instead of hosting.
            bool joinLocal = !Application.isBatchMode && SettingsStore.GetInt("SeeFight3D.JoinLocal", 0) == 1;
            // The flag is cleared and saved before connecting, so the join request is consumed
            // even if the connection then fails.
            if (joinLocal)
            {
                SettingsStore.SetInt("SeeFight3D.JoinLocal", 0);
                SettingsStore.Save();
                // Looks for a NetworkGameManager on this object, then anywhere in the scene, and
                // otherwise lets EnsureExists provide one.
                NetworkGameManager joiner = GetComponent<NetworkGameManager>();
                if (joiner == null) joiner = FindAnyObjectByType<NetworkGameManager>();
                if (joiner == null)
                {
                    joiner = NetworkGameManager.EnsureExists();
                }

                if (nm == null || !nm.IsListening)
                {
                    joiner.StartClient(null, null);

                    float connectWait = 0f;
                    // Ends on connection, or when the manager is gone or stops listening, which is
                    // how a failed connect shows up.
                    while (connectWait < Mathf.Max(joinTimeout, 75f))
                    {
                        yield return null;
                        connectWait += Time.unscaledDeltaTime;
                        nm = NetworkManager.Singleton;
                        if (nm == null || nm.IsConnectedClient || !nm.IsListening) { break; }
                    }

                    Debug.Log($"[SeeFight3D] Join wait {connectWait:F1}s connected={nm != null && nm.IsConnectedClient}");
                }
            }

            // A join-local request takes this path even when the connection failed, so its ship
            // wait runs in every case.
            bool clientOnly = nm != null && nm.IsClient && !nm.IsServer;
            bool connectedClient = nm != null && nm.IsConnectedClient && !nm.IsServer;
            if (clientOnly || connectedClient || joinLocal)
            {
                float clientWait = 0f;
                // Gives the server listenTimeout seconds to deliver the player ship; a join-local
                // attempt gives up early once the manager stops listening.
                while (clientWait < listenTimeout)
                {
                    yield return null;
                    clientWait += Time.unscaledDeltaTime;
                    nm = NetworkManager.Singleton;
                    if (HasLocalPlayerShip()) { yield break; }
                    if (joinLocal && (nm == null || !nm.IsListening)) { break; }
                }

                if (HasLocalPlayerShip()) { yield break; }
                Debug.LogWarning($"[SeeFight3D] Client path: no player ship. isClient={nm != null && nm.IsClient} connected={nm != null && nm.IsConnectedClient}");
                // A connected client without a ship ends here and never falls back to hosting or a
                // preview.
                if (nm != null && nm.IsConnectedClient) { yield break; }
                // A client that is listening but neither connected nor a server is shut down so
                // the steps below can start fresh.
                if (nm != null && nm.IsListening && !nm.IsServer)
                {
                    nm.Shutdown(discardMessageQueue: false);
                    yield return null;
                    nm = NetworkManager.Singleton;
                }
            }

            // Port refused / dead server: never local preview.
            if (!string.IsNullOrEmpty(RealmCatalog.LastRejection)) { yield break; }

            // With nothing running, a client connection is tried first, so an existing local
            // server is joined before this process tries to host.
            if (nm == null || !nm.IsListening)
            {
                if (autoHostIfOffline && !Application.isBatchMode)
                {
                    NetworkGameManager ngm = NetworkGameManager.EnsureExists();
                    ngm.StartClient(null, null);

                    float waited = 0f;
                    // Client handshake can take a few seconds after StartClient.
                    while (waited < listenTimeout)
                    {
                        yield return null;
                        waited += Time.unscaledDeltaTime;
                        nm = NetworkManager.Singleton;
                        if (nm != null && nm.IsConnectedClient) { break; }
                        if (HasLocalPlayerShip()) { yield break; }
                    }

                    if (nm != null && nm.IsConnectedClient)
                    {
                        // Once connected, the coroutine ends after this wait whether or not a ship
                        // arrives, so a connected client never hosts.
                        for (float shipWait = 0f; shipWait < listenTimeout; shipWait += Time.unscaledDeltaTime)
                        {
                            if (HasLocalPlayerShip()) { yield break; }
                            yield return null;
                        }

                        if (HasLocalPlayerShip()) { yield break; }
                        Debug.LogWarning("[SeeFight3D] Connected to local server but no player ship arrived.");
                        yield break;
                    }

                    // The failed client is shut down, and a frame passes before StartHost is
                    // called on the same manager.
                    if (nm != null && nm.IsListening)
                    {
                        nm.Shutdown(discardMessageQueue: false);
                    }

                    yield return null;
                    ngm.StartHost();
                    yield return null;

                    nm = NetworkManager.Singleton;
                    // One frame after StartHost, a manager that is still not listening means the
                    // bind failed.
                    if (nm == null || !nm.IsListening)
                    {
                        // Port busy: fall back to the offline preview.
                        Debug.LogWarning("[SeeFight3D] Host bind failed (port busy?). Spawning offline preview.");
                        SpawnLocalPreview();
                        yield break;
                    }
                }
            }

            // Also reached with autoHostIfOffline off or in batch mode, where something else has
            // to start the manager within listenTimeout.
            float waitedHost = 0f;
            while ((nm == null || !nm.IsListening) && waitedHost < listenTimeout)
            {
                yield return null;
                waitedHost += Time.unscaledDeltaTime;
                nm = NetworkManager.Singleton;
            }

            // Batch mode gets no preview ship; the coroutine just ends.
            if (nm == null || !nm.IsListening)
            {
                if (!Application.isBatchMode)
                {
                    SpawnLocalPreview();
                }

                yield break;
            }

            // Subscribed only after listening starts; clients that connect later get their ship
            // from this callback.
            nm.OnClientConnectedCallback += OnClientConnected;

            // Only a host has a local client of its own, so its ship is spawned directly; a
            // dedicated server waits for callbacks.
            if (nm.IsServer && nm.IsClient)
            {
                SpawnForClient(nm.LocalClientId);
            }
        }

        private static bool HasLocalPlayerShip()
        {
            // Inactive objects are skipped; any spawned object that passes one of the three
            // ownership tests counts.
            foreach (NetworkObject net in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude))
            {
                if (!net.IsSpawned) { continue; }
                // Real spawned ship: an owned player object, an owned ship, or an owned PlayerShip_*.
                if (net.IsPlayerObject && (net.IsOwner || net.IsLocalPlayer)) { return true; }
                if (net.IsOwner && net.GetComponent<ShipMotor>() != null) { return true; }
                if (net.name.StartsWith("PlayerShip") && (net.IsOwner || net.IsLocalPlayer)) { return true; }
            }

            // Offline case: the preview is named PlayerShip_Local and SpawnLocalPreview makes sure
            // it has a ShipCannonBattery.
            return UnityEngine.Object.FindAnyObjectByType<ShipCannonBattery>() != null && GameObject.Find("PlayerShip_Local") != null;
        }

        private void OnDestroy()
        {
            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            }
        }

        private void OnClientConnected(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Only the server spawns ships, so calls on clients are ignored.
            if (nm == null || !nm.IsServer) { return; }

            SpawnForClient(clientId);
        }

        private void SpawnForClient(ulong clientId)
        {
            if (shipPrefab == null)
            {
                Debug.LogWarning("[SeeFight3D] Player ship prefab missing.");
                return;
            }

            NetworkManager nm = NetworkManager.Singleton;
            // A player object the NetworkManager has already assigned is kept, so one client never
            // gets two ships.
            if (nm != null && nm.ConnectedClients.TryGetValue(clientId, out NetworkClient client) &&
                client.PlayerObject != null)
            {
                return; // NetworkManager already assigned the player prefab
            }

            SeeFight3D.Net.Profiles.Captain cap = SeeFight3D.Net.Profiles.CaptainRegistry.Get(clientId);
            if (cap == null)
            {
                Debug.LogWarning($"[SeeFight3D] No captain profile for client {clientId}; not spawning a ship.");
                return;
            }

            Vector3 at = MapRuntime.SpawnPosition(spawnPosition);
            Quaternion rot = MapRuntime.SpawnRotation(Quaternion.Euler(0, 200f, 0));
            // HarborCentre is set from the default spawn point on every spawn, before any arrival
            // or sea pose replaces the ship's own position.
            CaptainProfile.HarborCentre = MapRuntime.HarbourCentre(at);

            // Arriving from another map: spawn at that map's gate (or the edge point), not the mouth.
            ProfileData pd = cap.Profile;
            // Arrival applies only when the recorded map is the current one; "edge" uses the
            // stored X/Z at height 0.3 with the stored yaw, any other name is looked up as a gate,
            // and an unknown gate leaves the default pose.
            if (!string.IsNullOrEmpty(pd.arrivalMap) && pd.arrivalMap == MapSession.CurrentMapId)
            {
                if (pd.arrivalGate == "edge")
                {
                    at = new Vector3(pd.arrivalX, 0.3f, pd.arrivalZ);
                    rot = Quaternion.Euler(0, pd.arrivalYaw, 0);
                    Debug.Log($"[SeeFight3D] {pd.name} sails in from the neighbouring map at {at}");
                }
                else
                {
                    MapDefinition arriving = MapSession.Current;
                    SeaGateDef gate = arriving != null ? arriving.FindGate(pd.arrivalGate) : null;
                    if (gate != null)
                    {
                        MapRuntime.ArrivalPose(gate, out at, out rot);
                    }
                }
            }
            else if (SeaWorld.Active && pd.seaAt == MapSession.CurrentMapId)
            {
                // The ship was last in open water on this map. If its square is not sailable any more, it falls back to the harbour.
                Vector3 p = SeaWorld.Clamp(new Vector3(pd.seaX, 0f, pd.seaZ));
                // The nav grid is built before Blocked is queried.
                ShipNavGrid.EnsureBuilt(720f);
                // The stored point is first clamped into sea bounds; a blocked square or one
                // inside the arena keeps the harbour pose.
                if (!ShipNavGrid.Blocked(p) && !SeaWorld.InArena(p))
                {
                    at = new Vector3(p.x, 0.3f, p.z);
                    rot = Quaternion.Euler(0, pd.seaYaw, 0);
                    Debug.Log($"[SeeFight3D] {pd.name} resumes at sea in {SeaWorld.ZoneAt(at)?.Label} at {at}");
                }
            }

            // Gates are one-shot: clear the arrival so a later spawn does not reuse it.
            pd.arrivalMap = pd.arrivalGate = null;

            GameObject spawned = Instantiate(shipPrefab, at, rot);
            // For example "PlayerShip_Elite_" followed by the captain's profile name;
            // HasLocalPlayerShip matches the "PlayerShip" prefix.
            spawned.name = $"PlayerShip_{PlayerShipChoice.SelectedClass}_{cap.Profile.name}";

            NetworkObject netObj = spawned.GetComponent<NetworkObject>();
            if (netObj != null)
            {
                // The CaptainProfile is bound only after the object is spawned for that client.
                netObj.SpawnAsPlayerObject(clientId, destroyWithScene: true);

                SeeFight3D.Net.Profiles.CaptainProfile prof = spawned.GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>();
                if (prof != null)
                {
                    prof.ServerBind(cap);
                }
                else
                {
                    Debug.LogWarning("[SeeFight3D] Ship prefab has no CaptainProfile (run build_elite).");
                }

                Debug.Log($"[SeeFight3D] Spawned {spawned.name} for client {clientId}");
            }
            else
            {
                Debug.LogWarning("[SeeFight3D] Spawned ship without NetworkObject — local only.");
            }
        }

        private void SpawnLocalPreview()
        {
            if (_spawnedLocal || shipPrefab == null) { return; }

            _spawnedLocal = true;
            GameObject local = Instantiate(
                shipPrefab,
                MapRuntime.SpawnPosition(spawnPosition),
                MapRuntime.SpawnRotation(Quaternion.Euler(0, 200f, 0)));
            local.name = "PlayerShip_Local";
            // The preview gets the motor, targeting and battery components it lacks, so the
            // offline ship can sail and fire without a network.
            if (local.GetComponent<ShipMotor>() == null)
            {
                local.AddComponent<ShipMotor>();
            }

            if (local.GetComponent<ShipTargeting>() == null)
            {
                local.AddComponent<ShipTargeting>();
            }

            if (local.GetComponent<ShipCannonBattery>() == null)
            {
                local.AddComponent<ShipCannonBattery>();
            }

            Debug.Log("[SeeFight3D] Spawned offline PlayerShip_Local (Space/F/LMB to fire).");
        }
    }
}
