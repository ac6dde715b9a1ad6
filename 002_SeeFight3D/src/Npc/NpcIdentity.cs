using Unity.Collections;
using Unity.Netcode;
using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;

namespace SeeFight3D.Npc
{
    /// What this NetworkObject is: a kind of NPC and its visual. Server-stamped and replicated,
    /// so every client draws the same ship. Non-NPC ships: `Type` is null and nothing else changes.
    public sealed class NpcIdentity : NetworkBehaviour
    {
        /// <summary>
        /// Only the server writes the name; clients derive Type from it, because Type itself is not
        /// replicated.
        /// </summary>
        private readonly NetworkVariable<FixedString64Bytes> _serverName =
            new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private string _applied;

        public NpcType Type { get; private set; }

        public void ServerSetup(NpcType t, string objectName)
        {
            Type = t;
            gameObject.name = objectName;
            // On the server the name is recorded before Apply runs, so the matching check in Apply
            // does not skip it.
            _serverName.Value = objectName;     // replicated; clients apply it on spawn or on change
        }

        public override void OnNetworkSpawn()
        {
            // Subscribing before the first Apply keeps a change arriving after spawn from being
            // missed.
            _serverName.OnValueChanged += (_, v) => Apply(v.ToString());
            Apply(_serverName.Value.ToString());
        }

        private void Apply(string objectName)
        {
            // Empty names and repeats of the applied name return early, so the visual is
            // instantiated at most once per distinct name.
            if (string.IsNullOrEmpty(objectName) || objectName == _applied) return;
            _applied = objectName;
            gameObject.name = objectName;
            Type = NpcCatalog.FromName(objectName);
            // Type is still resolved in batch mode and for NPCs without a visual; only the visual
            // work is skipped.
            if (Application.isBatchMode || Type == null || string.IsNullOrEmpty(Type.visual)) return;

            if (Type.structure)
            {
                // structures: no wake, no damage visuals, no buoyancy, no particles
                foreach (MonoBehaviour m in new MonoBehaviour[] { GetComponent<ShipWakeMeshes>(), GetComponent<ShipDamageVisuals>(), GetComponent<ShipBuoyancy>() })
                    if (m != null) m.enabled = false;
                // Inactive particle systems are included so ones enabled later also stay off.
                foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) s.gameObject.SetActive(false);
            }
            if (Type.wreck)
            {
                // wrecks: no wake, no damage visuals, no particles
                foreach (MonoBehaviour m in new MonoBehaviour[] { GetComponent<ShipWakeMeshes>(), GetComponent<ShipDamageVisuals>() })
                    if (m != null) m.enabled = false;
                foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) s.gameObject.SetActive(false);
            }
            // Buoyancy on child objects is disabled too, in addition to the root component above.
            if (Type.structure)
                foreach (var b in GetComponentsInChildren<ShipBuoyancy>(true)) b.enabled = false;

            var prefab = Resources.Load<GameObject>("Npc/Visual_" + Type.visual);
            // Without a prefab the default visuals stay visible, though structure and wreck
            // changes have already been applied.
            if (prefab == null) return;
            // hide the default visuals
            foreach (Transform child in transform)
                if (child.name.StartsWith("Visual")) child.gameObject.SetActive(false);
            GameObject visual = Object.Instantiate(prefab, transform, false);
            visual.name = "Visual_Npc_" + Type.visual;
            if (Type.burningSails) BurningSails.Attach(gameObject, visual.transform);
            // Must follow instantiation so gun ports are looked up again on the new visual.
            GunPorts.Invalidate(transform);     // gun ports are cached per ship; drop them for the new visual

            // damage visuals: rebind to this visual
            var damage = GetComponent<ShipDamageVisuals>();
            if (damage != null)
            {
                // Wrecked creatures are excluded here and rebind like ships; structures always
                // skip hull damage.
                if ((Type.creature && !Type.wreck) || Type.structure)   // creatures and structures: no hull damage, no sail particles
                {
                    var wakes = GetComponent<ShipWakeMeshes>();
                    if (wakes != null) wakes.SetCreature(true);
                    damage.enabled = false;
                    foreach (var s in GetComponentsInChildren<ParticleSystem>(true))
                        if (s.name.StartsWith("Sail") || s.name.Contains("Shred")) s.gameObject.SetActive(false);
                }
                else damage.Rebind();
            }
        }
    }
}
