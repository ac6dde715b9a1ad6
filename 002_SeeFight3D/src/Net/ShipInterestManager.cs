using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Spatial interest management: each client is sent only the ships near it.
    ///
    /// On the server, every Interval seconds each remote client is shown ships that come within ShowRange and
    /// hidden ships beyond HideRange or in another sea zone. Its own ship is never hidden.
    /// </summary>
    public sealed class ShipInterestManager : MonoBehaviour
    {
        public static ShipInterestManager Instance { get; private set; }
        /// <summary>Show a ship that comes this close</summary>
        public static float ShowRange => GameBalanceManager.Settings.fogVisibleRange + 20f;
        /// <summary>Hide a ship that reaches this far</summary>
        public static float HideRange => GameBalanceManager.Settings.fogVisibleRange + 50f;

        public static void Install(NetworkManager nm)
        {
            if (Instance != null || nm == null) return;
            Instance = nm.gameObject.AddComponent<ShipInterestManager>();
            Debug.Log($"[SeeFight3D] Ship interest management on: show < {ShowRange:F0} m, hide > {HideRange:F0} m");
        }

        private const float ShowExtra = 20f, HideExtra = 50f;
        private const float Interval = 0.4f;
        private float _t;
        private int _shown, _hidden;
        public (int shown, int hidden) Stats => (_shown, _hidden);

        /// <summary>Should this client see this ship? A client without a ship yet (joining) is taken to be at the spawn point.</summary>
        public static bool ShouldSee(ulong clientId, NetworkObject ship)
        {
            if (Instance == null || ship == null) return true;
            var nm = NetworkManager.Singleton;
            // Host and the client's own ship are always visible, matching Update which never masks
            // them.
            if (nm == null || clientId == 0 || ship.OwnerClientId == clientId) return true;

            Vector3 me;
            // Until the player object exists, distance is measured from the map spawn so the
            // joining client gets ships near where it will appear.
            if (nm.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null)
                me = client.PlayerObject.transform.position;
            else
            {
                var map = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
                me = MapRuntime.SpawnPosition(map != null ? map.playerSpawn : Vector3.zero);
            }
            return SameMap(ship.transform.position, me) && Flat(ship.transform.position, me) < ShowRange;
        }

        /// <summary>
        /// Height is ignored so only horizontal distance on the sea counts.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        private static bool SameMap(Vector3 a, Vector3 b)
            => !SeaWorld.Active || SeaWorld.ZoneAt(a) == SeaWorld.ZoneAt(b);

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            _t -= Time.unscaledDeltaTime;
            // Unscaled time so visibility keeps updating while the game is paused or slowed.
            if (_t > 0) return;
            _t = Interval;

            // Finds every hull each pass; cost grows with clients times ships.
            var ships = Object.FindObjectsByType<ShipHullHealth>();
            float show = ShowRange, hide = HideRange;

            foreach (var client in nm.ConnectedClientsList)
            {
                ulong id = client.ClientId;
                if (id == 0) continue; // host: never masked
                var mine = client.PlayerObject;
                // Clients still joining are skipped here; ShouldSee decides their initial view.
                if (mine == null) continue;
                var here = mine.transform.position;

                foreach (var ship in ships)
                {
                    if (ship == null) continue;
                    var no = ship.NetworkObject;
                    if (no == null || !no.IsSpawned || no == mine || no.OwnerClientId == id) continue;

                    float d = Flat(no.transform.position, here);
                    bool sameMap = SameMap(no.transform.position, here);
                    bool visible = no.IsNetworkVisibleTo(id);

                    if (visible)
                    {
                        // Between ShowRange and HideRange the current state is kept.
                        if (d > hide || !sameMap) { no.NetworkHide(id); _hidden++; }
                    }
                    else if (d < show && sameMap)
                    {
                        no.NetworkShow(id);
                        _shown++;
                    }
                }
            }
        }
    }
}
