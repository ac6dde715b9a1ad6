/*
 * Runs a ship's cannons over the network: offensive volleys at the selected ship, harpoons at sea
 * monsters and repair volleys at a friendly player ship. The server writes range, reload, gun
 * count and cannon fx into network variables in ServerApplyLoadout, and every client reads them
 * through the properties. On the owning client, Update counts down the local reloads and drives
 * auto-repair, auto-attack with chasing, and the fire key. Each shot goes to a server Resolve
 * method, directly on the host or through a ServerRpc, which re-checks timing, target life, reach,
 * ammo and PvP rules before it applies damage or healing, pays rewards and sends a ClientRpc. That
 * ClientRpc plays the effects and lifts the owner's local cooldown to match the server.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Balance;
using SeeFight3D.UI.Settings;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Net.Security;
using SeeFight3D.Ships;

namespace SeeFight3D.Combat
{
    /// <summary>Ship cannons: volleys at the selected target, harpoons at sea monsters, repair volleys at friendly ships; the server resolves every shot.</summary>
    [RequireComponent(typeof(Unity.Netcode.NetworkObject))]
    public sealed class ShipCannonBattery : NetworkBehaviour
    {
        /// <summary>
        /// Cannon range in meters. It stays 55 until ServerApplyLoadout writes the largest equipped
        /// cannon range plus the crew bonus, and it is written only on the server.
        /// </summary>
        readonly NetworkVariable<float> _range = new NetworkVariable<float>(55f);
        /// <summary>
        /// Base volley reload in seconds. AmmoReload scales it per ammo type, and
        /// ServerApplyLoadout has already applied the crew reload percentage to it.
        /// </summary>
        readonly NetworkVariable<float> _reload = new NetworkVariable<float>(6f);
        /// <summary>
        /// Count of equipped non-repair guns. It is published for display only; the volley itself
        /// loops over the profile's cannon stacks.
        /// </summary>
        readonly NetworkVariable<int> _guns = new NetworkVariable<int>(20);
        /// <summary>
        /// Cannon fx name from the equipped stack with the most guns. It is passed as a string to
        /// VolleyClientRpc for the broadside style.
        /// </summary>
        readonly NetworkVariable<FixedString32Bytes> _fx = new NetworkVariable<FixedString32Bytes>();
        // ------- Repair cannons: mend the hulls of friendly ships. -------
        readonly NetworkVariable<float> _repRange = new NetworkVariable<float>(0f);
        /// <summary>
        /// Stays 10 s whenever no repair guns are equipped, so the cooldown display never divides
        /// toward zero.
        /// </summary>
        readonly NetworkVariable<float> _repReload = new NetworkVariable<float>(10f);
        /// <summary>
        /// Zero repair guns makes RepairTarget null, which switches off every repair path.
        /// </summary>
        readonly NetworkVariable<int> _repGuns = new NetworkVariable<int>(0);
        public int RepairGuns => _repGuns.Value;
        public float RepairRange => _repRange.Value;
        public float RepairCooldownSeconds => _repReload.Value;
        /// <summary>
        /// Clamped because Update can count the raw timer slightly below zero.
        /// </summary>
        public float RepairCooldownRemaining => Mathf.Max(0f, _repCooldownLeft);
        /// <summary>
        /// Set from outside. Update clears it when the ally is gone, sunk or fully healed, or when
        /// this ship is sunk or not owned.
        /// </summary>
        public bool AutoRepair { get; set; }
        ShipTargeting _targeting;
        /// <summary>
        /// Local, client-side volley countdown. TryFire sets it, Update ticks it down, and
        /// VolleyClientRpc may raise it to the reload of the ammo the server spent.
        /// </summary>
        float _cooldownLeft;
        /// <summary>-100 so a fresh spawn does not count as having just fired.</summary>
        public float LastFiredAt { get; private set; } = -100f;
        /// <summary>
        /// Server time before which ResolveVolley rejects volleys. It is set to now plus 90% of the
        /// ammo reload, so a client whose timer runs slightly fast is not refused.
        /// </summary>
        double _serverReady;
        // ------- Auto-repair of friendly ships -------
        float _repCooldownLeft;
        /// <summary>
        /// Server gate for ResolveRepair, set to now plus 90% of the repair reload.
        /// </summary>
        double _serverRepairReady;
        /// <summary>
        /// Local harpoon countdown plus its server-side gate, which ResolveHarpoon checks.
        /// </summary>
        float _harpoonCooldownLeft; double _serverHarpoonReady;
        /// <summary>
        /// Server time before which the cannonballs-bounce notice is not repeated.
        /// </summary>
        double _monsterHintAt;
        /// <summary>
        /// Seconds until KeepInRange checks the distance again.
        /// </summary>
        float _chaseT;
        /// <summary>
        /// Target that auto-attack locked onto, and whether KeepInRange has set the motor following
        /// it. Both are cleared together.
        /// </summary>
        ShipHullHealth _attackOn; bool _chasing;
        /// <summary>
        /// Throttles the event-ship gold-shot notice to once per 20 s.
        /// </summary>
        double _eventHintAt;
        /// <summary>The friendly ship being kept healed right now; never your own hull.</summary>
        public ShipHullHealth RepairTarget
        {
            get
            {
                // Looked up lazily because the UI may read this before OnNetworkSpawn has run.
                if (_targeting == null) _targeting = GetComponent<ShipTargeting>();
                var h = _targeting != null ? _targeting.Friend : null;
                // Yields null for a sunk ally, for this ship itself, or when no repair guns are
                // equipped.
                return h != null && !h.IsSunk && !(h.gameObject == gameObject) && _repGuns.Value > 0 ? h : null;
            }
        }
        /// <summary>
        /// Uses ShipReach.Gap rather than the center distance, the same measure the server uses.
        /// </summary>
        public bool RepairInReach { get { var h = RepairTarget; return h != null && ShipReach.Gap(transform, h.transform) <= _repRange.Value; } }

        /// <summary>
        /// Read from the balance settings on every access, so changes there apply at once.
        /// </summary>
        float MuzzleHeight => GameBalanceManager.Settings.playerMuzzleHeight;
        float ShotSpeed => GameBalanceManager.Settings.playerProjectileSpeed;

        /// <summary>Keep firing at the selected target whenever the reload allows.</summary>
        public bool AutoAttack { get; set; }

        /// <summary>Is this hull a sea monster (an NPC whose type is a creature)?</summary>
        public static bool IsMonster(ShipHullHealth h)
            => h != null && !h.IsPlayerShip && h.GetComponent<SeeFight3D.Npc.NpcIdentity>()?.Type?.creature == true;
        /// <summary>Cannon reach for ships; monsters only within a harpoon's throw.</summary>
        public float ReachFor(ShipHullHealth t) => IsMonster(t) ? LoadoutCatalog.HarpoonRange : EffectiveRange;
        /// <summary>
        /// Harpoon reload left for the UI, clamped at zero like the other cooldowns.
        /// </summary>
        public float HarpoonCooldownRemaining => Mathf.Max(0f, _harpoonCooldownLeft);
        /// <summary>Fires at the current target, same as the fire key.</summary>
        public void Fire() { TryFire(); }
        /// <summary>
        /// True while auto-attack is on or for 8 s after any shot. The -100 initial LastFiredAt
        /// keeps a fresh spawn false.
        /// </summary>
        public bool Attacking => AutoAttack || Time.time - LastFiredAt < 8f;
        public float CooldownRemaining => Mathf.Max(0f, _cooldownLeft);
        public float CooldownSeconds => _reload.Value;
        public float RangeMeters => _range.Value;
        /// <summary>Range the weapon UI shows — cannon range × the loadout's range multiplier.</summary>
        public float EffectiveRange => _range.Value * (GetComponent<ShipLoadout>() is var ld && ld != null ? ld.RangeMultiplier : 1f);
        public bool TargetInReach
        {
            get
            {
                if (_targeting == null) _targeting = GetComponent<ShipTargeting>();
                // Prefers the player's explicit selection and falls back to the current
                // auto-target.
                var t = _targeting != null ? (_targeting.Selected ?? _targeting.Current) : null;
                // Monsters are measured against harpoon range and ships against cannon range times
                // the loadout multiplier.
                return t != null && !t.IsSunk && ShipReach.Gap(transform, t.transform) <= ReachFor(t);
            }
        }
        public int Guns => _guns.Value;

        /// <summary>0=reloading, 1=ready.</summary>
        public float CooldownNormalized
        {
            get
            {
                // Near-zero reload means always ready, which avoids dividing by zero.
                if (_reload.Value <= 0.01f) return 1f;
                // Example: reload 6 s with 1.5 s left gives 1 - 0.25 = 0.75.
                return 1f - Mathf.Clamp01(_cooldownLeft / _reload.Value);
            }
        }

        /// <summary>
        /// Ensures the ship has targeting. Only the owner adds the component when it is missing,
        /// because only the owner aims.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _targeting = GetComponent<ShipTargeting>();
            if (_targeting == null && IsOwner)
                _targeting = gameObject.AddComponent<ShipTargeting>();
        }

        /// <summary>
        /// Cooldowns tick on every instance. Only the owner, or an unspawned offline ship, goes on
        /// to aim and fire.
        /// </summary>
        void Update()
        {
            if (_cooldownLeft > 0f) _cooldownLeft -= Time.deltaTime;
            if (_repCooldownLeft > 0f) _repCooldownLeft -= Time.deltaTime;
            if (_harpoonCooldownLeft > 0f) _harpoonCooldownLeft -= Time.deltaTime;
            // A non-owner copy, or a sunk ship, drops both auto modes every frame, so they never
            // resume by themselves.
            if ((IsSpawned && !IsOwner) || IsSunkLocal()) { AutoAttack = false; AutoRepair = false; return; }
            // Auto-repair works whether or not the weapon target is set; stops if the ally vanished, sank or is whole.
            if (AutoRepair)
            {
                var mend = RepairTarget;
                // The 0.5 slack stops auto-repair once the hull is within half a point of full,
                // matching the server's own "nothing to mend" check.
                if (mend == null) AutoRepair = false;
                else if (mend.Hp >= mend.MaxHp - 0.5f) { AutoRepair = false; ShipLoadout.Toast($"{mend.name.Replace("PlayerShip_", "")}: the hull is sound", true); }
                else if (_repCooldownLeft <= 0f && RepairInReach) FireRepair();
            }
            // Auto-attack needs a selected target; losing the selection ends it.
            if (AutoAttack && (_targeting == null || _targeting.Selected == null))
                AutoAttack = false;
            var sel = _targeting != null ? _targeting.Selected : null;
            // Auto-attack is bound to the selected target: switching targets ends it.
            if (!AutoAttack) { _attackOn = null; _chasing = false; }
            else if (_attackOn == null) _attackOn = sel;
            else if (sel != _attackOn)
            {
                // A new selection ends auto-attack instead of moving it over, and any chase under
                // way is halted.
                AutoAttack = false;
                if (_chasing) GetComponent<ShipMotor>()?.Stop();
                _attackOn = null; _chasing = false;
            }
            // Calls TryFire when the cannon reload is done, or when a monster is selected and the
            // harpoon is ready; TryFire makes the final cooldown and reach checks.
            if (AutoAttack && (_cooldownLeft <= 0f || (_targeting != null && IsMonster(_targeting.Selected)
                && _harpoonCooldownLeft <= 0f)))
                TryFire();
            if (AutoAttack) KeepInRange();
            // The fire key works with or without auto-attack and goes through the same checks.
            if (KeyBindings.Pressed(Bind.Fire))
                TryFire();
        }

        /// <summary>Auto-attack keeps the target within reach: once a second, if it is out of reach,
        /// follow it to just inside reach.</summary>
        void KeepInRange()
        {
            // Runs at most once per second so the motor is not re-ordered every frame.
            if ((_chaseT -= Time.deltaTime) > 0f) return;
            _chaseT = 1f;
            var sel = _targeting != null ? _targeting.Selected : null;
            var motor = GetComponent<ShipMotor>();
            if (sel == null || motor == null) return;
            float gap = ShipReach.Gap(transform, sel.transform);
            float throwR = ReachFor(sel);
            // The part of the center distance that Gap leaves out, so the follow distance aims for
            // a gap of about 85% of reach. Example: reach 50, gap 60, center distance 80 gives
            // travel 20 and a follow distance of 42.5 + 20 = 62.5.
            float travel = Mathf.Max(0f, Vector3.Distance(transform.position, sel.transform.position) - gap);
            // A chase starts only beyond 95% of reach, which leaves a margin below the 85% the
            // chase aims for and avoids constant re-following at the edge.
            if (gap > throwR * 0.95f && sel.NetworkObject != null)
            {
                motor.Follow(sel.NetworkObject, throwR * 0.85f + travel);
                // Marks the chase so that a target switch in Update stops the motor.
                _chasing = true;
            }
        }

        bool IsSunkLocal()
        {
            var h = GetComponent<ShipHullHealth>();
            // A ship without a hull component counts as afloat.
            return h != null && h.IsSunk;
        }

        void TryFire()
        {
            if (_targeting == null)
                _targeting = GetComponent<ShipTargeting>();
            // Refresh runs first so that Current reflects the latest selection or auto-target.
            _targeting?.Refresh();

            // Fires at Current, not Selected, so a manual shot can hit the auto-target.
            var target = _targeting != null ? _targeting.Current : null;
            if (target == null) return;
            if (IsMonster(target))
            {
                // Cannonballs bounce off sea monsters: they take harpoons.
                if (_harpoonCooldownLeft > 0f || !IsSpawned || target.NetworkObject == null) return;
                // The monster must be within harpoon range by Gap. A cannon volley never reaches
                // the server for a monster, because the harpoon branch always returns first.
                if (ShipReach.Gap(transform, target.transform) > LoadoutCatalog.HarpoonRange) return;
                // The local cooldown is spent before the server answers. If the server rejects the
                // throw, no ClientRpc comes and the cooldown simply runs out.
                _harpoonCooldownLeft = LoadoutCatalog.HarpoonReload;
                LastFiredAt = Time.time;
                // The host resolves directly. A client sends the network id plus LifeId so the
                // server can refuse a target that died and respawned under the same object.
                if (IsServer) ResolveHarpoon(target.NetworkObject.NetworkObjectId, target.LifeId);
                else HarpoonServerRpc(target.NetworkObject.NetworkObjectId, target.LifeId);
                return;
            }
            if (_cooldownLeft > 0f) return;
            // The client-side reach check uses EffectiveRange. The server re-checks with 5% slack.
            if (ShipReach.Gap(transform, target.transform) > EffectiveRange) return;

            // Starts from the base reload; VolleyClientRpc later lifts it to the reload of the
            // ammo actually spent.
            _cooldownLeft = CooldownSeconds;
            LastFiredAt = Time.time;
            if (!IsSpawned)
            {
                // Offline or unspawned play skips the server: a flat 77 damage with shooter id 0,
                // and the effect is sized by the damage that landed.
                float solo = target.ApplyDamage(77f, 0);
                if (NavalFx.Available) NavalFx.Ensure().FireBroadside(transform, target.transform, solo);
                return;
            }
            var netTarget = target.NetworkObject;
            // A spawned shooter cannot target a hull that has no NetworkObject, since the server
            // looks targets up by network id.
            if (netTarget == null) return;
            if (IsServer)
                ResolveVolley(netTarget.NetworkObjectId, target.LifeId);
            else
                FireServerRpc(netTarget.NetworkObjectId, target.LifeId);
        }

        /// <summary>
        /// Only the owning client may call this.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        void FireServerRpc(ulong targetNetworkId, uint targetLife)
        {
            // A per-client, per-action rate limit under the key "fire". Calls over the limit are
            // dropped before any work is done.
            if (!PacketGuard.Allow(OwnerClientId, "fire", 10f, 20f)) return;
            // Opening fire counts as a combat action that cancels the captain's pending leave,
            // before the volley is resolved.
            GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.ServerActionCancelsLeave("opened fire");
            ResolveVolley(targetNetworkId, targetLife);
        }

        /// <summary>
        /// Public so UI can trigger a single repair volley. Update's auto-repair uses the same path
        /// and the same checks.
        /// </summary>
        public void FireRepair()
        {
            if (_repCooldownLeft > 0f) return;
            var t = RepairTarget;
            if (t == null || !RepairInReach || !IsSpawned || t.NetworkObject == null) return;
            // The local cooldown is spent up front. RepairVolleyClientRpc only ever lengthens it.
            _repCooldownLeft = RepairCooldownSeconds;
            LastFiredAt = Time.time;
            if (IsServer) ResolveRepair(t.NetworkObject.NetworkObjectId, t.LifeId);
            else RepairServerRpc(t.NetworkObject.NetworkObjectId, t.LifeId);
        }

        [ServerRpc(RequireOwnership = true)]
        void RepairServerRpc(ulong targetNetworkId, uint targetLife)
        {
            // Repairs have their own rate-limit key, separate from fire and harpoon.
            if (!PacketGuard.Allow(OwnerClientId, "repairfire", 6f, 12f)) return;
            GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.ServerActionCancelsLeave("fired the repair cannons");
            ResolveRepair(targetNetworkId, targetLife);
        }

        /// <summary>Throw a harpoon at the targeted sea monster (6 s cooldown).</summary>
        [ServerRpc(RequireOwnership = true)]
        void HarpoonServerRpc(ulong targetNetworkId, uint targetLife)
        {
            // Rate-limited under its own key, then the throw cancels a pending leave like the
            // other actions.
            if (!PacketGuard.Allow(OwnerClientId, "harpoon", 6f, 12f)) return;
            GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.ServerActionCancelsLeave("threw a harpoon");
            ResolveHarpoon(targetNetworkId, targetLife);
        }

        /// <summary>
        /// Server-only check and apply for one harpoon: timing, target identity, monster type,
        /// reach and stock, then damage, rewards and the effect RPC.
        /// </summary>
        void ResolveHarpoon(ulong targetNetworkId, uint targetLife)
        {
            if (!IsServer) return;
            double now = NetworkManager.ServerTime.Time;
            // A hard-coded 5.4 s server gap that does not depend on LoadoutCatalog.HarpoonReload.
            if (now < _serverHarpoonReady) return;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var tn) || tn == null) return;
            var target = tn.GetComponent<ShipHullHealth>();
            var shooter = GetComponent<ShipHullHealth>();
            // LifeId must match and the target must still be a monster, so a harpoon never damages
            // a ship.
            if (target == null || target.IsSunk || target.LifeId != targetLife || !IsMonster(target)) return;
            if (shooter != null && shooter.IsSunk) return;
            // 5% reach tolerance over HarpoonRange absorbs movement between the client's check and
            // the server's.
            if (ShipReach.Gap(transform, target.transform) > LoadoutCatalog.HarpoonRange * 1.05f) return; // range is judged server-side
            var loadout = GetComponent<ShipLoadout>();
            if (loadout == null) return;
            // A negative index means no harpoon is in stock. Otherwise it indexes
            // LoadoutCatalog.All.
            int pick = loadout.ServerHarpoonToThrow();
            if (pick < 0) { loadout.ServerNotice("No harpoons: buy them in the Shop (Harpoons)"); return; }
            // Set only after stock is confirmed, so an empty attempt does not block the next one.
            _serverHarpoonReady = now + 5.4;
            var ammo = LoadoutCatalog.All[pick];
            // Exactly one harpoon is spent per throw unless that type is unlimited.
            if (!loadout.IsUnlimited(pick)) loadout.ServerConsume(pick, 1);
            target.ServerMarkAttacked(OwnerClientId);
            // The ammo entry's HarpoonDamage, scaled by the loadout multiplier. No hit roll or
            // crit applies here.
            float dealt = target.ApplyDamage(ammo.HarpoonDamage * loadout.DamageMultiplier, OwnerClientId);
            // Passes dealt as both damage and peak hit, with zero ELP, one item used and zero XP.
            GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.ServerCombatRewards(dealt, 0f,
                dealt, pick, 1, 0f);
            HarpoonClientRpc(targetNetworkId, dealt, pick);
        }

        [ClientRpc]
        void HarpoonClientRpc(ulong targetNetworkId, float dealt, int harpoon)
        {
            // Every client resolves the target locally and skips the effect if it has already
            // despawned there.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var tn) || tn == null) return;
            // Max only lengthens the owner's cooldown and never shortens one already set.
            if (IsOwner) _harpoonCooldownLeft = Mathf.Max(_harpoonCooldownLeft, LoadoutCatalog.HarpoonReload * 0.98f);
            if (!NavalFx.Available) return;
            ItemFx.Ensure().Thread(transform, tn.transform, harpoon);
            // A damage number is shown only when real damage landed.
            if (dealt > 0.01f) CombatFxPool.Ensure().SpawnDamageText(tn.transform.position + Vector3.up * 4f, dealt, 0.95f, tn.transform, transform.position);
        }

        /// <summary>
        /// Server-only repair volley: it validates the ally and reach, rolls each repair gun, heals
        /// the hull and rewards only the ELP that was actually earned.
        /// </summary>
        void ResolveRepair(ulong targetNetworkId, uint targetLife)
        {
            if (!IsServer) return;
            double now = NetworkManager.ServerTime.Time;
            if (now < _serverRepairReady) return;
            // Rejects the shooter's own object, so a ship never heals itself.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var tn) || tn == null || tn == NetworkObject) return;
            var target = tn.GetComponent<ShipHullHealth>();
            var shooter = GetComponent<ShipHullHealth>();
            // Only player ships can be mended, and a stale LifeId is refused.
            if (target == null || target.IsSunk || !target.IsPlayerShip || target.LifeId != targetLife) return;
            if (shooter != null && shooter.IsSunk) return;
            if (target.Hp >= target.MaxHp - 0.5f) return;                    // nothing to mend — keep the ammo
            // The rule lives in MayBeHelpedBy. When it refuses, the captain gets a notice and no
            // ammo is spent.
            if (!target.MayBeHelpedBy(shooter)) { GetComponent<ShipLoadout>()?.ServerNotice("In PvP waters the repair cannons only mend captains of your guild"); return; }
            float gap = ShipReach.Gap(transform, target.transform);
            // The same 5% reach slack as combat volleys, against the repair range, which already
            // includes the crew bonus.
            if (gap > _repRange.Value * 1.05f) return;                       // server judges reach, tolerance like combat volleys

            var stats = GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.Crew ?? CrewStats.None;
            var captain = SeeFight3D.Net.Profiles.CaptainRegistry.Get(OwnerClientId);
            var ld = GetComponent<ShipLoadout>();
            // Needs both a registered captain profile, whose cannons are rolled, and a loadout,
            // for ammo.
            if (captain == null || ld == null) return;
            var profile = captain.Profile;
            int ammoType = ld.SelectedRepairAmmo;
            // When the selected repair ammo is out, it tries the other repair type before giving
            // up with a notice.
            if (!ld.Has(ammoType)) { int alt = ammoType == LoadoutCatalog.RepairAmmo1 ? LoadoutCatalog.RepairAmmo2 : LoadoutCatalog.RepairAmmo1; if (ld.Has(alt)) ammoType = alt; else { ld.ServerNotice("No Repair Ammunition: buy it at the Chandlery"); return; } }
            var ammo = LoadoutCatalog.All[ammoType];
            // Unlimited ammo uses long.MaxValue, so the per-gun loop is bounded only by the
            // equipped guns.
            long have = ld.IsUnlimited(ammoType) ? long.MaxValue : ld.Count(ammoType);

            // Seeded from server time and shooter id. The extra constant XOR keeps it from
            // matching the volley seed at the same instant.
            int seed = (int)(now * 1000d) ^ (int)NetworkObjectId ^ 24301;
            var rng = new System.Random(seed);
            int fired = 0, hits = 0;
            float healed = 0f, elp = 0f;
            foreach (var stack in profile.cannons)
            {
                if (stack.equipped <= 0) continue;
                CannonDef def = EconomyCatalog.Cannon(stack.type);
                // Each repair stack fires only if the gap is within its own range plus crew range,
                // with 5% slack. Out-of-range stacks neither fire nor spend ammo.
                if (def == null || !def.Repair || gap > (def.Range(stack.level) + stats.CannonRange) * 1.05f) continue;
                for (int g = 0; g < stack.equipped && fired < have; g++)
                {
                    fired++;
                    // Hit chance is the cannon's Hit value, capped at 98%.
                    if (rng.NextDouble() > Mathf.Min(0.98f, def.Hit)) continue;
                    hits++;
                    // Example: Heal 5 at this level and RepairAmmo 2 give 5 × 10 × 2 = 100 hull,
                    // then the roll scales it to 90–110.
                    healed += def.Heal(stack.level) * 10f * ammo.RepairAmmo * (0.9f + 0.2f * (float)rng.NextDouble());
                    // Elite repair ammo also earns ELP per hit.
                    if (ammo.Elite) elp += def.Elp(stack.level) * (1f + ammo.ElpBonus);
                }
            }
            // When no gun could fire, no cooldown is set and no ammo is spent.
            if (fired == 0) return;
            _serverRepairReady = now + _repReload.Value * 0.9;
            // Every fired ball is consumed, misses included.
            if (!ld.IsUnlimited(ammoType)) ld.ServerConsume(ammoType, fired);
            float dealt = healed > 0f ? target.Heal(healed) : 0f;
            // Example: 200 rolled heal with only 50 hull restored scales ELP by 0.25.
            if (healed > 0f) elp *= Mathf.Clamp01(dealt / healed);                          // ELP only for the hull actually restored
            var prof = GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>();
            // No damage, peak or XP is given for a repair. Only ELP and the ammo usage are
            // reported.
            if (prof != null) prof.ServerCombatRewards(0f, elp, 0f, ammoType, fired, 0f);
            Debug.Log($"[SeeFight3D] Repair volley {name} -> {target.name}: {fired} fired, {hits} landed, +{dealt:0} hull ({ammo.Id})");
            // All clients get the result for effects, and the owner re-syncs its repair cooldown
            // from it.
            RepairVolleyClientRpc(targetNetworkId, dealt, fired, hits, ammoType);
        }

        /// <summary>Server: derive range, reload, gun count and fx from the equipped cannons (largest range and reload win).</summary>
        public void ServerApplyLoadout(SeeFight3D.Net.Profiles.ProfileData p)
        {
            if (!IsServer || p == null) return;
            float range = 0f, reload = 0f;
            // bestEquipped tracks the stack whose fx is used. It starts at -1 so any stack with at
            // least one gun and a non-empty fx can claim it.
            int guns = 0; string fx = ""; int bestEquipped = -1;
            float rrange = 0f, rreload = 0f; int rguns = 0;
            foreach (var stack in p.cannons)
            {
                if (stack.equipped <= 0) continue;
                CannonDef def = EconomyCatalog.Cannon(stack.type);
                if (def == null) continue;
                // Repair stacks add only to the repair totals and never to the combat gun count or
                // fx.
                if (def.Repair)
                {
                    rguns += stack.equipped;
                    rrange = Mathf.Max(rrange, def.Range(stack.level));
                    rreload = Mathf.Max(rreload, def.Reload(stack.level));
                    continue;
                }
                guns += stack.equipped;
                range = Mathf.Max(range, def.Range(stack.level));
                reload = Mathf.Max(reload, def.Reload(stack.level));
                // Strictly greater, so on a tie the first stack in profile order keeps the fx.
                if (stack.equipped > bestEquipped && !string.IsNullOrEmpty(def.Fx)) { bestEquipped = stack.equipped; fx = def.Fx; }
            }
            // Zero combat guns falls back to 40 m and 6 s. ResolveVolley still fires nothing,
            // because no stack qualifies.
            if (guns == 0) { range = 40f; reload = 6f; } // fallback so a captain without cannons can still fire
            var stats = GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.Crew ?? CrewStats.None;
            range += stats.CannonRange;
            // Crew reload percent scales reload, floored at half. Example: -20 gives 0.8×, and -70
            // would give 0.3 but is held at 0.5.
            reload *= Mathf.Max(0.5f, 1f + stats.ReloadPct / 100f);
            _range.Value = range;
            _reload.Value = reload;
            _guns.Value = guns;
            _fx.Value = fx;
            _repGuns.Value = rguns;
            // Crew range and reload apply to repair only when repair guns exist; otherwise range 0
            // and reload 10.
            _repRange.Value = rguns > 0 ? rrange + stats.CannonRange : 0f;
            _repReload.Value = rguns > 0 ? rreload * Mathf.Max(0.5f, 1f + stats.ReloadPct / 100f) : 10f;
        }

        /// <summary>
        /// Server-only volley: it validates target and reach, picks ammo, rolls every in-range gun,
        /// applies event and ammo modifiers, consumes ammo, deals damage, pays rewards and
        /// broadcasts the effect.
        /// </summary>
        void ResolveVolley(ulong targetNetworkId, uint targetLife)
        {
            if (!IsServer) return;
            double now = NetworkManager.ServerTime.Time;
            // Early volleys are silently dropped and get no ClientRpc, so the client's own
            // cooldown just runs out.
            if (now < _serverReady) return;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var targetNetObj) || targetNetObj == null) return;
            var target = targetNetObj.GetComponent<ShipHullHealth>();
            if (target == null || target.IsSunk) return;
            // A ship cannot fire on itself.
            if (targetNetObj == NetworkObject) return;
            if (target.LifeId != targetLife) return;
            var mine = GetComponent<ShipHullHealth>();
            if (mine != null && mine.IsSunk) return;
            // Checked before the monster branch, so a volley that PvP rules forbid gets no notice.
            if (target.PvpBlockedFrom(mine)) return;      // PvP rules forbid this attack
            if (IsMonster(target))
            {
                // Cannonballs do nothing to sea monsters: tell the captain, at most every 15 s.
                if (now >= _monsterHintAt)
                {
                    // The hint is repeated at most every 15 s while the captain keeps firing.
                    _monsterHintAt = now + 15f;
                    GetComponent<ShipLoadout>()?.ServerNotice("Cannonballs bounce off sea monsters: throw harpoons (menu 5)");
                }
                // Returns before setting _serverReady or spending ammo, so a bounced volley costs
                // nothing on the server.
                return;
            }

            float gap = ShipReach.Gap(transform, target.transform);
            var loadout = GetComponent<ShipLoadout>();
            float rangeMul = loadout != null ? loadout.RangeMultiplier : 1f;
            // Reach is judged with 5% slack and the loadout range multiplier. Example: range 55
            // and multiplier 1.2 allow a gap up to 69.3.
            if (gap > _range.Value * 1.05f * rangeMul) return; // server judges reach (range multiplier extends it)

            var captain = SeeFight3D.Net.Profiles.CaptainRegistry.Get(OwnerClientId);
            // The profile supplies the cannon stacks and the loadout supplies the ammo; without
            // both, nothing is fired.
            if (captain == null || loadout == null) return;
            var profile = captain.Profile;
            int ammoType = loadout.SelectedAmmo;
            if (!loadout.Has(ammoType))
            {
                // Selected ammo is out: the server picks its own fallback.
                if (!loadout.ServerFallbackAmmo()) return;
                ammoType = loadout.SelectedAmmo;
            }
            var ammo = LoadoutCatalog.All[ammoType];
            // Unlimited ammo uses long.MaxValue, so only the equipped gun count bounds the loop.
            long have = loadout.IsUnlimited(ammoType) ? long.MaxValue : loadout.Count(ammoType);

            // Deterministic-enough server roll seed: volley time + shooter id (no UnityEngine.Random).
            int seed = (int)(now * 1000d) ^ (int)NetworkObjectId;
            var rng = new System.Random(seed);
            var stats = GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>()?.Crew ?? CrewStats.None;
            float desPct = DesignCatalog.DamageBonus(profile, ammo.Id);
            float dmgMul = loadout.DamageMultiplier;
            float hitBonus = loadout.HitBonus;
            float critBonus = loadout.CritChanceBonus + ammo.CritBonus;
            float critDmg = loadout.CritDamageBonus;
            float crewRange = stats.CannonRange;
            // The crew's NPC hit percent is turned into a fraction and added to the hit bonus only
            // against non-player ships.
            if (!target.IsPlayerShip) hitBonus += stats.NpcHitPct / 100f;  // crew bonus to hit NPC ships

            int fired = 0, hits = 0, hitCrits = 0, eliteHits = 0;
            float damage = 0f, elp = 0f, peakHit = 0f, xpOut = 0f;
            foreach (var stack in profile.cannons)
            {
                if (stack.equipped <= 0) continue;
                CannonDef def = EconomyCatalog.Cannon(stack.type);
                // Repair cannons are skipped. Each stack needs the gap within its own level range
                // plus crew range, with the 5% slack and the range multiplier.
                if (def == null || def.Repair || gap > (def.Range(stack.level) + crewRange) * 1.05f * rangeMul) continue;
                // One ball per gun, as long as the ammo stock lasts.
                for (int g = 0; g < stack.equipped && fired < have; g++)
                {
                    fired++;
                    // XP and base ELP are earned per shot fired, misses included.
                    xpOut += def.XpPerShot;
                    elp += def.ElpPerShot;
                    // Hit chance is the cannon's Hit plus the bonuses, capped at 98%.
                    if (rng.NextDouble() > Mathf.Min(0.98f, def.Hit + hitBonus)) continue; // shot went wide
                    hits++;
                    // Flat sum: cannon base, ammo damage, the elite or gold bonus depending on
                    // ammo type, and the any-ammo bonus.
                    float dmg = def.BaseDamage + ammo.Damage + (ammo.Elite ? def.EliteBonus(stack.level) : def.GoldBonus) + def.AnyBonus(stack.level);
                    if (ammo.Elite) dmg *= 1f + def.EliteAmmoPct(stack.level);
                    // The versus-player or versus-NPC percent is chosen by the target type.
                    dmg *= 1f + (target.IsPlayerShip ? def.VsPlayerPct(stack.level) : def.VsNpcPct(stack.level));
                    // Example: 100 damage with a 10% design bonus and multiplier 1 gives 110, then
                    // the roll makes it 99–121.
                    dmg *= (1f + desPct) * dmgMul * (0.9f + 0.2f * (float)rng.NextDouble());  // design % * loadout multiplier * +-10% roll
                    // Crit chance is the cannon's value plus loadout and ammo bonuses; a crit
                    // multiplies by one plus both crit damage terms.
                    if (rng.NextDouble() < def.Crit(stack.level) + critBonus) { dmg *= 1f + def.CritDamage(stack.level) + critDmg; hitCrits++; }
                    damage += dmg;
                    peakHit = Mathf.Max(peakHit, dmg);
                    // Elite ammo also earns ELP per hit.
                    if (ammo.Elite) { elp += def.Elp(stack.level) * (1f + ammo.ElpBonus); eliteHits++; }
                }
            }
            // A volley that fired nothing sets no cooldown and spends no ammo.
            if (fired == 0) return;

            if (damage > 0f && SeeFight3D.Events.EventManager.IsEventNpc(target))
            {
                // Event ships take only 35% from non-elite ammo.
                if (!ammo.Elite)
                {
                    // Example: 400 rolled damage from non-elite ammo drops to 140 against an event
                    // ship.
                    damage *= 0.35f;
                    if (now >= _eventHintAt)
                    {
                        _eventHintAt = now + 20f;
                        loadout.ServerNotice("Event ships shrug off gold shot: load pearl ammunition", false);
                        Debug.Log($"[SeeFight3D] Event ship {target.name} hit with gold shot ({ammo.Name}): x0.35 -> {damage:0}");
                    }
                }
                var design = DesignCatalog.Get(profile.activeDesign);
                // The active design's event bonus applies whatever the ammo.
                if (design != null && design.VsEvent > 0f) damage *= 1f + design.VsEvent;
                // This ammo id takes a further 1.5× against event ships only.
                if (ammo.Id == "flare") damage *= 1.5f;                                      // bonus vs event ships
            }
            // 90% of this ammo's reload gives the client some timing slack.
            _serverReady = now + AmmoReload(ammo) * 0.9; // server-side re-check slack

            // Spends one ball per gun fired, misses included.
            if (!loadout.IsUnlimited(ammoType)) loadout.ServerConsume(ammoType, fired);
            loadout.ServerOnVolley();
            target.ServerMarkAttacked(OwnerClientId);
            // This ammo id passes 0.4 as the third ApplyDamage argument; every other ammo passes
            // 0.
            float hullShare = ammo.Id == "voodoo_doom" ? 0.4f : 0f;
            float dealt = damage > 0f ? target.ApplyDamage(damage, OwnerClientId, hullShare) : 0f;
            // Ammo side effects apply only when damage actually landed, and they get the hit
            // count.
            if (dealt > 0f) loadout.ServerApplyAmmoEffects(target, ammoType, hits);
            // Rewards are tallied server-side.
            var rewards = GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>();
            // Rewards use the damage actually dealt, the peak single hit and the shot-based XP and
            // ELP.
            if (rewards != null) rewards.ServerCombatRewards(dealt, elp, peakHit, ammoType, fired, xpOut);

            // The fx string is sent with the RPC so every client styles the broadside the same
            // way.
            VolleyClientRpc(targetNetworkId, dealt, fired, hits, hitCrits, ammoType, _fx.Value.ToString());
        }

        /// <summary>Seconds between volleys with this ammo: base reload scaled by its reload %, plus its flat add.</summary>
        float AmmoReload(LoadoutEntry ae) => ae != null ? _reload.Value * (1f + ae.ReloadPct) + ae.ReloadAdd : _reload.Value;

        /// <summary>
        /// Plays the green repair broadside on all clients and shows the hull gain on the target.
        /// </summary>
        [ClientRpc]
        void RepairVolleyClientRpc(ulong targetNetworkId, float healed, int fired, int hits, int ammo)
        {
            Transform victim = null;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var tn) && tn != null)
                victim = tn.transform;
            if (victim == null) return;
            // The owner's repair cooldown is lifted to at least 98% of the repair reload and never
            // shortened.
            if (IsOwner) _repCooldownLeft = Mathf.Max(_repCooldownLeft, RepairCooldownSeconds * 0.98f);
            if (!NavalFx.Available) return;
            // HitFraction is hits over fired, and 0 when nothing fired, so there is no division by
            // zero.
            var style = new VolleyStyle { Ammo = "repair", Cannon = "repair", HitFraction = fired > 0 ? hits / (float)fired : 0f, Crit = false };
            NavalFx.Ensure().FireBroadside(transform, victim, 0f, true, ShotSpeed, style);   // green repair balls
            // Heals of half a point or less show no label.
            if (healed > 0.5f)
                CombatFxPool.Ensure().SpawnLabel(victim.position + Vector3.up * (MuzzleHeight + 6f), $"+{healed:N0} hull", new Color(0.5f, 1f, 0.55f), 1.4f, victim);
        }

        /// <summary>
        /// Plays the volley on all clients. The owner also re-syncs its reload to the ammo the
        /// server actually used.
        /// </summary>
        [ClientRpc]
        void VolleyClientRpc(ulong targetNetworkId, float dealt, int fired, int hits, int crits, int ammo, string cannonFx)
        {
            Transform victim = null;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetNetworkId, out var tn) && tn != null)
                victim = tn.transform;
            if (victim == null) return;
            // Sync the local cooldown to the reload of the ammo the server spent.
            if (IsOwner) _cooldownLeft = Mathf.Max(_cooldownLeft, AmmoReload(ammo >= 0 && ammo < LoadoutCatalog.All.Length ? LoadoutCatalog.All[ammo] : null) * 0.98f);
            if (NavalFx.Available)
            {
                var style = new VolleyStyle
                {
                    Ammo = ammo >= 0 && ammo < LoadoutCatalog.All.Length ? LoadoutCatalog.All[ammo].Fx : "round",
                    Cannon = cannonFx,
                    HitFraction = fired > 0 ? hits / (float)fired : 0f,
                    Crit = crits > 0,
                };
                // The broadside is sized by the damage dealt and styled by the ammo fx, cannon fx,
                // hit fraction and crit flag.
                NavalFx.Ensure().FireBroadside(transform, victim, dealt, true, ShotSpeed, style);
                return;
            }
            // Without naval effects, only a floating damage number is shown above the target.
            CombatFxPool.Ensure().SpawnDamageText(victim.position + Vector3.up * MuzzleHeight, dealt, 0.95f, victim);
        }
    }
}
