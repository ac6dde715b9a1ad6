/*
 * Runs three class abilities per ship over the network, and feeds a HUD their names, costs and
 * cooldown progress. GetAbility is a static table keyed by ship class and slot, and every name,
 * cost and cooldown accessor reads from it. Bind runs on network spawn and on Start; it resolves
 * the class, configures the resource component and caches the ability names. Update counts down
 * the per-slot cooldown timers. The fx methods play effects locally, or through client RPCs when
 * networked, and pick a volley style from the ability label.
 */
using SeeFight3D.Combat.Fx;
using SeeFight3D.Ships;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Networked class abilities: three per ship.
    ///
    /// OFF BY DEFAULT (Enabled = false): casting does nothing, while names,
    /// costs and cooldowns stay readable for the HUD.
    /// </summary>
    [RequireComponent(typeof(ShipResource))]
    [RequireComponent(typeof(ShipHullHealth))]
    public sealed class ShipAbilityController : NetworkBehaviour
    {
        /// <summary>False: the three ability actions do nothing.</summary>
        public const bool Enabled = false;
        /// <summary>
        /// Only a starting value: Bind replaces it on the local player's own ship or off the
        /// network. Brigantine has no case of its own in GetAbility, so it gets the default pair,
        /// Broadside Volley and Chain Shot.
        /// </summary>
        [SerializeField] private ShipClassId classId = ShipClassId.Brigantine;
        public string Ability1Name { get; private set; } = "Ability 1";
        public string Ability2Name { get; private set; } = "Ability 2";
        public string Ability3Name { get; private set; } = "Ability 3";

        public const int Slots = 3;

        private ShipResource _resource;
        private ShipTargeting _targeting;
        private ShipHullHealth _hull;
        /// <summary>
        /// Seconds of cooldown left for each slot. Update lowers these every frame, so they can dip
        /// slightly below zero; RemainingOf and the ready properties clamp that away.
        /// </summary>
        private readonly float[] _cd = new float[Slots];
        /// <summary>
        /// Named views onto slots 0 and 1 of _cd, used by the two ready-fraction properties.
        /// </summary>
        private float _cd1 { get => _cd[0]; set => _cd[0] = value; }
        private float _cd2 { get => _cd[1]; set => _cd[1] = value; }

        public string NameOf(int slot)
        {
            // Any slot other than 0 or 1, including negative or out-of-range values, returns the
            // third name.
            switch (slot) { case 0: return Ability1Name; case 1: return Ability2Name; default: return Ability3Name; }
        }

        public float Ability1ReadyNormalized
        {
            get
            {
                // For example, Broadside Volley has a 6 s cooldown; with _cd1 = 1.5 the result is
                // 1 - 0.25 = 0.75. A cooldown at or below 0.01 s counts as always ready, which
                // avoids dividing by almost zero.
                float total = GetAbility(classId, 0).Cooldown;
                if (total <= 0.01f) return 1f;
                return 1f - Mathf.Clamp01(_cd1 / total);
            }
        }

        public float Ability2ReadyNormalized
        {
            get
            {
                float total = GetAbility(classId, 1).Cooldown;
                if (total <= 0.01f) return 1f;
                return 1f - Mathf.Clamp01(_cd2 / total);
            }
        }

        // HUD cooldown pies drain against these (seconds, and what's left)
        public float CooldownOf(int slot) => GetAbility(classId, slot).Cooldown;
        /// <summary>
        /// The index is clamped to 0..2, so an out-of-range slot reads a real timer instead of
        /// throwing.
        /// </summary>
        public float RemainingOf(int slot) => Mathf.Max(0f, _cd[Mathf.Clamp(slot, 0, Slots - 1)]);
        public float CostOf(int slot) => GetAbility(classId, slot).Cost;

        /// <summary>
        /// Bind can run from both entry points. Each run fetches the components again and applies
        /// the class again.
        /// </summary>
        public override void OnNetworkSpawn() => Bind();
        private void Start() => Bind();

        private void Bind()
        {
            _resource = GetComponent<ShipResource>();
            _targeting = GetComponent<ShipTargeting>();
            _hull = GetComponent<ShipHullHealth>();

            // On the local player's own ship (or off the network) the class comes from the local
            // player's choice and overrides the serialized field, so it must be set before names
            // and resource are configured from it; other players' ships keep their own class.
            if (!IsSpawned || IsOwner) classId = PlayerShipChoice.SelectedClass;
            // The resource is configured from the class that was just resolved, so it matches the
            // names set below.
            _resource?.ConfigureForClass(classId);
            var a1 = GetAbility(classId, 0);
            var a2 = GetAbility(classId, 1);
            Ability1Name = a1.Name; Ability2Name = a2.Name;
            Ability3Name = GetAbility(classId, 2).Name;
        }

        private void Update()
        {
            // Cooldowns tick on every instance, owners and remote copies alike, using scaled frame
            // time.
            for (int s = 0; s < Slots; s++)
                if (_cd[s] > 0f) _cd[s] -= Time.deltaTime;

            if (IsSpawned && !IsOwner) return;
        }

        public void Cast(int slot)
        {
            // Only the owner, or any ship when not networked, may cast, and a sunk hull blocks
            // casting.
            if (IsSpawned && !IsOwner) return;
            if (_hull != null && _hull.IsSunk) return;
            TryCast(slot);
        }

        private void TryCast(int slot)
        {
        }

        [ServerRpc]
        private void CastServerRpc(int slot, ulong targetNetworkId, ServerRpcParams rpcParams = default)
        {
            // A rate check keyed by the owning client and a "cast" tag; a rejected call returns
            // before any side effect.
            if (!Net.Security.PacketGuard.Allow(OwnerClientId, "cast", 10f, 20f)) return;

            // The cancel happens before the cast resolves, so using an ability still cancels a
            // pending leave even if resolution does nothing.
            GetComponent<Net.Profiles.CaptainProfile>()?.ServerActionCancelsLeave("used an ability");
            ResolveCast(slot, OwnerClientId, targetNetworkId);
        }

        private void ResolveCast(int slot, ulong attackerId, ulong targetNetworkId)
        {
            bool net = IsSpawned;
            // Resolution goes ahead only on the server, or when not networked.
            if (net && !IsServer) return;
        }

        /// <summary>Plays the fx on every client, or locally when not networked.</summary>
        void NotifyFx(UnityEngine.Vector3 pos, string label)
        {
            // Networked, the ClientRpc makes each client run SpawnLocalFx; offline, it runs
            // directly here.
            if (IsSpawned) FxClientRpc(pos, label);
            else SpawnLocalFx(pos, label);
        }

        [ClientRpc] private void VolleyClientRpc(NetworkObjectReference targetRef, string label, float dealt)
        {
            // Falls back to generic fx 4 units above this ship when naval fx are unavailable or
            // the target reference does not resolve on this client.
            if (!NavalFx.Available || !targetRef.TryGet(out var target))
            {
                SpawnLocalFx(transform.position + Vector3.up * 4f, label);
                return;
            }
            var t = target.transform;
            // A gold label 6 units above the target, then the staged volleys.
            CombatFxPool.Ensure().SpawnLabel(t.position + Vector3.up * 6f, label, new Color(1f, 0.85f, 0.35f), 1.1f);
            StartCoroutine(PlayVolley(t, label, dealt));
        }

        System.Collections.IEnumerator PlayVolley(Transform target, string label, float dealt)
        {
            var naval = NavalFx.Ensure();
            // The base projectile speed comes from the balance settings, and each style below
            // scales it.
            float speed = Balance.GameBalanceManager.Settings.playerProjectileSpeed;
            // Label checks run in order and the first match wins. "Fire Barrage" matches "Barrage"
            // before anything else. "Firebolt Mortar" reaches the mortar branch and, because it
            // contains "Fire", uses heated ammo.
            if (label.Contains("Royal"))
            { // two gold volleys
                // Damage is split into two halves of dealt, and only the first volley is marked as
                // a crit.
                naval.FireBroadside(transform, target, dealt * 0.5f, true, speed,
                    new VolleyStyle { Cannon = "gold", HitFraction = 0.85f, Crit = true });
                yield return new WaitForSeconds(0.55f);
                // During the wait the ship or the target may be destroyed; Unity's overloaded null
                // check catches both and ends the coroutine.
                if (this == null || target == null) yield break;
                naval.FireBroadside(transform, target, dealt * 0.5f, true, speed,
                    new VolleyStyle { Cannon = "gold", HitFraction = 0.85f });
            }
            else if (label.Contains("Barrage"))
            { // two fast heated volleys
                naval.FireBroadside(transform, target, dealt * 0.5f, true, speed * 0.9f,
                    new VolleyStyle { Ammo = "heated", HitFraction = 0.85f, Crit = true });
                yield return new WaitForSeconds(0.35f);
                if (this == null || target == null) yield break;
                naval.FireBroadside(transform, target, dealt * 0.5f, true, speed * 0.9f,
                    new VolleyStyle { Ammo = "heated", HitFraction = 0.85f });
            }
            else if (label.Contains("Chain"))
            { // slow chain shot
                naval.FireBroadside(transform, target, dealt, true, speed * 0.85f,
                    new VolleyStyle { Ammo = "chain", HitFraction = 0.75f });
            }
            else if (label.Contains("Mortar") || label.Contains("Firebolt"))
            { // slow mortar shot
                naval.FireBroadside(transform, target, dealt, true, speed * 0.6f,
                    new VolleyStyle { Ammo = label.Contains("Fire") ? "heated" : "explosive", HitFraction = 0.7f });
            }
            else
            {
                naval.FireBroadside(transform, target, dealt, true, speed, new VolleyStyle { HitFraction = 0.7f });
            }
        }

        [ClientRpc] private void FxClientRpc(UnityEngine.Vector3 pos, string label)
        {
            SpawnLocalFx(pos, label);
        }

        /// Hull impact and label at pos; a spark when the naval fx are not available.
        private static void SpawnLocalFx(UnityEngine.Vector3 pos, string label)
        {
            var fx = CombatFxPool.Ensure();
            // Without naval fx, a spark stands in for the hull impact; the cyan label appears
            // either way.
            if (NavalFx.Available) NavalFx.Ensure().HullImpact(pos, Vector3.up, 1.35f);
            else fx.SpawnSpark(pos, 3.2f, 0.45f);
            fx.SpawnLabel(pos, label, Color.cyan);
        }

        /// <summary>
        /// A plain value struct built fresh on every lookup, so callers never share or change table
        /// data.
        /// </summary>
        private struct AbilityDef { public string Name; public float Cost; public float Cooldown; public float Damage; public float Range; public bool Burns; }

        /// <summary>
        /// Any slot of 2 or above gives Fire Barrage for every class. Slot 0 gives the class's
        /// first special, and any other slot, such as 1 or a negative one, gives the second.
        /// Classes with no case of their own use the default pair.
        /// </summary>
        private static AbilityDef GetAbility(ShipClassId id, int slot)
        {
            // The third slot is the shared Fire Barrage on every class.
            if (slot >= 2) return new AbilityDef { Name = "Fire Barrage", Cost = 30f, Cooldown = 12f, Damage = 38f, Range = 80f, Burns = true };
            
            // Per-class specials.
            switch (id)
            {
                case ShipClassId.Sloop: return slot == 0 ? new AbilityDef { Name = "Grapeshot", Cost = 18f, Cooldown = 5f, Damage = 28f, Range = 55f } : new AbilityDef { Name = "Smoke Screen", Cost = 22f, Cooldown = 8f, Damage = 0f, Range = 0f };
                case ShipClassId.Cutter: return slot == 0 ? new AbilityDef { Name = "Rapid Fire", Cost = 16f, Cooldown = 4f, Damage = 22f, Range = 50f } : new AbilityDef { Name = "Evasive Zigzag", Cost = 20f, Cooldown = 7f, Damage = 0f, Range = 0f };
                case ShipClassId.Frigate: return slot == 0 ? new AbilityDef { Name = "Heavy Salvo", Cost = 28f, Cooldown = 7f, Damage = 45f, Range = 80f } : new AbilityDef { Name = "Ramming Speed", Cost = 30f, Cooldown = 10f, Damage = 35f, Range = 25f };
                case ShipClassId.Galleon: return slot == 0 ? new AbilityDef { Name = "Mortar Lob", Cost = 32f, Cooldown = 8f, Damage = 50f, Range = 95f } : new AbilityDef { Name = "Iron Hull", Cost = 25f, Cooldown = 12f, Damage = 0f, Range = 0f };
                case ShipClassId.Elite: return slot == 0 ? new AbilityDef { Name = "Royal Broadside", Cost = 24f, Cooldown = 6f, Damage = 48f, Range = 90f } : new AbilityDef { Name = "Chain Shot", Cost = 20f, Cooldown = 7f, Damage = 30f, Range = 75f };
                case ShipClassId.Stormcaller: return slot == 0 ? new AbilityDef { Name = "Firebolt Mortar", Cost = 24f, Cooldown = 6f, Damage = 40f, Range = 85f } : new AbilityDef { Name = "Frost Wake", Cost = 26f, Cooldown = 9f, Damage = 20f, Range = 40f };
                default: return slot == 0 ? new AbilityDef { Name = "Broadside Volley", Cost = 22f, Cooldown = 6f, Damage = 36f, Range = 70f } : new AbilityDef { Name = "Chain Shot", Cost = 20f, Cooldown = 7f, Damage = 24f, Range = 65f };
            }
        }
    }
}
