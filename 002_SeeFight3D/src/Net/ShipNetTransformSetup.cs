using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Configures the NetworkTransform baked into the ship prefab when the ship spawns; one is never added at runtime.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed class ShipNetTransformSetup : NetworkBehaviour
    {
        [SerializeField] private bool ownerAuthority;

        public override void OnNetworkSpawn()
        {
            // The component must already be on the prefab; adding one at spawn would shift
            // NetworkBehaviour ids between server and clients.
            var nt = GetComponent<NetworkTransform>();
            if (nt == null)
            {
                Debug.LogError($"[SeeFight3D] {name} missing NetworkTransform on prefab — bake with SeeFight3D/Net/Bake Ship NetworkTransforms. Not adding at runtime (NetworkBehaviourId safety).");
                return;
            }
            // ships are server authoritative
            nt.AuthorityMode = NetworkTransform.AuthorityModes.Server;
            nt.Interpolate = true;
        }

        public void ConfigureAsNpc() => ownerAuthority = false;
        public void ConfigureAsPlayer() => ownerAuthority = true;
    }
}
