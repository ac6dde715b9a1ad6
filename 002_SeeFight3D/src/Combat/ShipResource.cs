/*
 * Holds a networked spendable pool that everyone reads and only the server writes, or that the
 * local instance writes before it spawns. It starts full, refills each frame up to the maximum,
 * and spending succeeds only when enough is left.
 */
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Ships;
namespace SeeFight3D.Combat
{
    public sealed class ShipResource : NetworkBehaviour
    {
        [SerializeField] private float maxResource = 100f;
        [SerializeField] private float regenPerSecond = 6f;
        private readonly NetworkVariable<float> _value = new NetworkVariable<float>(100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public float Max => maxResource;
        public float Value => _value.Value;
        public float Normalized => maxResource > 0.01f ? Mathf.Clamp01(_value.Value / maxResource) : 0f;
        public override void OnNetworkSpawn()
        {
            if (IsServer) _value.Value = maxResource;
        }
        private void Update()
        {
            // Spawned clients skip regeneration and wait for the server's value.
            if (!IsServer && IsSpawned) return;
            if (_value.Value >= maxResource) return;
            // With 50 held, 6 per second and a 0.5 s frame, next is 53, and it never goes above
            // the maximum.
            float next = Mathf.Min(maxResource, _value.Value + regenPerSecond * Time.deltaTime);
            if (IsSpawned) { _value.Value = next; return; }
            _value.Value = next;
        }
        public void Restore(float amount)
        {
            if (IsSpawned && !IsServer) return;
            // Negative amounts count as zero.
            _value.Value = Mathf.Min(maxResource, _value.Value + Mathf.Max(0, amount));
        }
        public bool TrySpend(float cost)
        {
            if (IsSpawned && !IsServer) return false;
            // A cost equal to the value succeeds and leaves zero.
            if (_value.Value < cost) return false;
            _value.Value -= cost;
            return true;
        }
        public void ConfigureForClass(ShipClassId id)
        {
            // Sloop and Cutter share one profile, and unlisted classes fall back to 100 and 6; the
            // pool is refilled only where it may be written.
            switch (id)
            {
                case ShipClassId.Sloop:
                case ShipClassId.Cutter:
                    maxResource = 80f; regenPerSecond = 8f; break;
                case ShipClassId.Elite:
                    maxResource = 130f; regenPerSecond = 7f; break;
                case ShipClassId.Stormcaller:
                    maxResource = 120f; regenPerSecond = 5f; break;
                default:
                    maxResource = 100f; regenPerSecond = 6f; break;
            }
            if (IsServer || !IsSpawned) _value.Value = maxResource;
        }
    }
}
