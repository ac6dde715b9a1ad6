using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Author NetworkManager.NetworkConfig when the scene YAML omits it —
    /// otherwise StartHost / IsListening / PlayerPrefab all NRE on NetworkConfig.
    /// </summary>
    /// Shared by the boot-scene path here and the runtime path in
    /// `NetworkGameManager.ApplyTransport`, which builds its own NetworkManager
    /// and would otherwise arrive with none of this — nothing starts until
    /// prefabs are in place.
    [DefaultExecutionOrder(-1_000)]
    public sealed class NetworkTransportBootstrap : MonoBehaviour
    {
        [SerializeField] private GameObject playerShipPrefab;
        [SerializeField] private GameObject[] classShipPrefabs;
        [SerializeField] private NetworkPrefabsList defaultPrefabs;

        private void Awake()
        {
            // Only runs on an object carrying both components; otherwise the runtime path in
            // ApplyTransport configures it.
            var nm = GetComponent<NetworkManager>();
            var transport = GetComponent<UnityTransport>();
            if (nm == null || transport == null) return;

            if (nm.NetworkConfig == null)
            {
                Debug.LogError("[SeeFight3D] NetworkConfig still null in Awake.");
                return;
            }

            nm.NetworkConfig.NetworkTransport = transport;
            // Boot defaults only; NetworkGameManager.ApplyTransport replaces address and port
            // before any start.
            transport.SetConnectionData(NetworkGameManager.DefaultAddress, NetworkGameManager.DefaultPort, NetworkGameManager.DefaultAddress);

            ApplyCanonicalConfig(nm, defaultPrefabs);

            int prefabLists = nm.NetworkConfig.Prefabs?.NetworkPrefabsLists.Count ?? 0;
            Debug.Log($"[SeeFight3D] NetworkTransportBootstrap ready transport={nm.NetworkConfig.NetworkTransport != null} prefabLists={prefabLists}");
        }

        /// One NetworkConfig for every process. The config hash crosses the
        /// wire, so these fields must match everywhere or a client is rejected
        /// at the door.
        public static void ApplyCanonicalConfig(NetworkManager nm, NetworkPrefabsList prefabs = null)
        {
            if (nm == null || nm.NetworkConfig == null) return;
            // Every field below feeds the config hash, so changing one value needs every build
            // changed together.
            nm.NetworkConfig.ForceSamePrefabs = false;
            // Approval is on, so connections are held until the approval handler accepts them.
            nm.NetworkConfig.ConnectionApproval = true;
            // Scene changes on the server move every client with it.
            nm.NetworkConfig.EnableSceneManagement = true;
            nm.NetworkConfig.TickRate = 30;
            nm.NetworkConfig.ProtocolVersion = 0;
            nm.NetworkConfig.EnsureNetworkVariableLengthSafety = false;
            nm.NetworkConfig.RpcHashSize = HashSize.VarIntFourBytes;

            // Lowers only a noisier level down to Normal; a quieter level is left as is.
            if (nm.LogLevel > LogLevel.Normal) nm.LogLevel = LogLevel.Normal;
            EnsurePrefabList(nm, prefabs);
        }

        public static void EnsurePrefabList(NetworkManager nm, NetworkPrefabsList defaultPrefabs = null)
        {
            // No prefabs container means nothing to add to; the call returns without logging.
            if (nm.NetworkConfig?.Prefabs == null) return;
            if (defaultPrefabs == null)
                defaultPrefabs = Resources.Load<NetworkPrefabsList>("DefaultNetworkPrefabs");
            if (defaultPrefabs == null)
            {
                Debug.LogError("[SeeFight3D] DefaultNetworkPrefabs missing — ships/NPCs will not spawn on clients.");
                return;
            }
            var lists = nm.NetworkConfig.Prefabs.NetworkPrefabsLists;
            for (int i = 0; i < lists.Count; i++)
            {
                // Checked by reference so the list is added once however often the config is
                // reapplied.
                if (lists[i] == defaultPrefabs) return;
            }
            lists.Add(defaultPrefabs);
        }
    }
}
