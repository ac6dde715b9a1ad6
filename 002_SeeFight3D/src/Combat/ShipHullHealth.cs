using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Authoritative hull HP. And at zero it sinks for everyone — ships
    /// listing on their side, sliding under, then despawning or respawning
    /// (server-owned).
    /// </summary>
    [RequireComponent(typeof(NetworkObject))]
    public sealed class ShipHullHealth : NetworkBehaviour
    {
        [SerializeField] private float maxHp = 100f;
        [SerializeField] private float sinkSinkSeconds = 4f;

        private readonly NetworkVariable<float> _hp = new NetworkVariable<float>(
            100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Server-set max (see <see cref="ConfigureMaxHp"/>). Everyone
        /// reads it so the HP bars match the real pool.</summary>
        private readonly NetworkVariable<float> _maxNet = new NetworkVariable<float>(
            100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _sunk = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Bumps on every (re)spawn of this hull, NPC respawns included.
        /// <c>_nextLife</c> skips 0 when it wraps.</summary>
        public uint LifeId => _life.Value;
        private readonly NetworkVariable<uint> _life = new NetworkVariable<uint>(
            0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private static uint _nextLife;
        /// <summary>
        /// Pre-increments a static counter shared by every hull, so each life gets a fresh id
        /// across ships. On wrap the first ++ yields 0 and a second ++ makes it 1, so 0 stays
        /// reserved for the never-spawned default.
        /// </summary>
        private void ServerNewLife() => _life.Value = ++_nextLife == 0 ? ++_nextLife : _nextLife;

        // Voodoo points — a second buffer that takes damage BEFORE hull HP.
        public const float VpStillSeconds = 8f;
        private float _vpBase, _vpRegen, _vpTick;
        private readonly NetworkVariable<float> _vp = new NetworkVariable<float>(
            0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _vpMax = new NetworkVariable<float>(
            0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public float Vp => _vp.Value;
        public float VpMax => _vpMax.Value;

        /// VP only comes back while the ship holds still and nothing is hitting it.
        private Vector3 _vpStillAt;
        private float _vpStillSince;

        [System.NonSerialized] public string LastHitByName;

        /// <summary>Server voodoo setup. Max tracks the loadout Vitality
        /// multiplier; the pool fills up on the first setup.</summary>
        public void ServerSetVoodoo(float baseMax, float regenPerSecond)
        {
            if (!IsServer) return;
            // The pool is filled only on the transition from no base to a positive base. Later
            // calls re-cap the pool but never refill it.
            bool first = _vpBase <= 0f && baseMax > 0f;
            _vpBase = Mathf.Max(0f, baseMax);
            _vpRegen = Mathf.Max(0f, regenPerSecond);
            ServerVoodooMax();
            if (first) _vp.Value = _vpMax.Value;
        }

        /// <summary>Re-reads the loadout Vitality multiplier right now
        /// (called when an upgrade or flag lands), instead of waiting up to a
        /// second for the regen tick.</summary>
        public void ServerRefreshVoodoo()
        {
            if (IsServer) ServerVoodooMax();
        }

        private void ServerVoodooMax()
        {
            // VP scales with Vitality (the loadout Vitality multiplier).
            var gear = GetComponent<ShipLoadout>();
            float v = _vpBase * (gear != null ? gear.VoodooMultiplier : 1f);
            // The 0.5 dead-band skips tiny multiplier drift, so the replicated value is not
            // rewritten every tick. Current VP is still clamped to the new max below.
            if (Mathf.Abs(_vpMax.Value - v) > 0.5f) _vpMax.Value = v;
            if (_vp.Value > v) _vp.Value = v;
        }

        /// <summary>Shaman weave / surge. Negative removes (mob spell); returns
        /// what actually landed.</summary>
        public float ServerAddVoodoo(float amount)
        {
            if (!IsServer || _sunk.Value) return 0f;
            float before = _vp.Value;
            // Clamped to 0..max, so the return value can be smaller than amount, or 0 when the
            // pool is already full or empty.
            _vp.Value = Mathf.Clamp(before + amount, 0f, _vpMax.Value);
            return _vp.Value - before;
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned || _sunk.Value || _vpBase <= 0f) return;
            // Runs once per second. The regen amount is therefore per tick, and _vpRegen is added
            // whole with no deltaTime scaling.
            if ((_vpTick -= Time.deltaTime) > 0f) return;
            _vpTick = 1f;
            ServerVoodooMax();
            var p = new Vector3(transform.position.x, 0f, transform.position.z);
            // Squared distance over 1 means a move of more than 1m on the water plane (y is zeroed
            // first). The 1.05s window is slightly longer than the 1s tick, so a hit since the
            // last tick always restarts the still clock.
            if ((p - _vpStillAt).sqrMagnitude > 1f || Time.time - LastHitTime < 1.05f)
            { _vpStillAt = p; _vpStillSince = Time.time; }     // moved or got hit: restart the still clock
            if (_vpRegen > 0f && Time.time - _vpStillSince >= VpStillSeconds && _vp.Value < _vpMax.Value)
                _vp.Value = Mathf.Min(_vpMax.Value, _vp.Value + _vpRegen);
        }

        /// <summary>Current pool cap (replicated).</summary>
        public float MaxHp
        {
            // Before spawn the replicated max is not set yet, so the serialized field is used
            // instead.
            get => IsSpawned ? _maxNet.Value : maxHp;
        }

        public float Hp => _hp.Value;
        public bool IsSunk => _sunk.Value;
        /// <summary>
        /// A cap at or below 0.01 returns 0, which avoids dividing by zero.
        /// </summary>
        public float Normalized => MaxHp > 0.01f ? Mathf.Clamp01(_hp.Value / MaxHp) : 0f;

        public event System.Action<float, float> HpChanged;

        /// <summary>Marks this ship as boarded (noted on the sink log, cleared
        /// on respawn).</summary>
        public void MarkBoarded()
        {
            _boarded = true;
        }

        public bool WasBoarded => _boarded;

        /// <summary>Fires on every client (including host/single-player) when the ship
        /// sinks.</summary>
        public event System.Action Sunk;

        private bool _boarded;

        private void Start()
        {
            if (!Application.isBatchMode && GetComponent<Fx.ShipSeaFx>() == null)
                gameObject.AddComponent<Fx.ShipSeaFx>();
            // Hull damage visuals
            if (!Application.isBatchMode && GetComponent<Fx.ShipDamageVisuals>() == null)
                gameObject.AddComponent<Fx.ShipDamageVisuals>();
            // Ships break into wreck chunks when they sink
            if (!Application.isBatchMode && GetComponent<Fx.ShipWreckBreakup>() == null)
                gameObject.AddComponent<Fx.ShipWreckBreakup>();
            // A captain's own ship gets its hull dressed in the chosen fleet parts.
            if (!Application.isBatchMode && GetComponent<Net.Profiles.CaptainProfile>() != null
                && GetComponent<Ships.ShipDesignVisual>() == null)
                gameObject.AddComponent<Ships.ShipDesignVisual>();
        }

        private void Awake()
        {
            // Server culling: ships a client shouldn't see stay out of its
            // spawned set entirely. Client untouched; no manager == everything
            // visible.
            var nm = NetworkManager.Singleton;
            // Awake can run before OnNetworkSpawn, so the visibility hook is set here for the
            // initial spawn check. OnNetworkSpawn sets it again once NetworkObject is bound.
            if (nm != null && nm.IsServer && Net.ShipInterestManager.Instance != null
                && TryGetComponent(out NetworkObject no))
                no.CheckObjectVisibility = cid => Net.ShipInterestManager.ShouldSee(cid, no);
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer && Net.ShipInterestManager.Instance != null)
                NetworkObject.CheckObjectVisibility =
                    cid => Net.ShipInterestManager.ShouldSee(cid, NetworkObject);
            if (IsServer)
            {
                // The max is written before the HP so clients never see an HP value above a stale
                // max.
                _maxNet.Value = maxHp;
                _hp.Value = maxHp;
                _sunk.Value = false;
                ServerNewLife();
            }
            _hp.OnValueChanged += OnHpChanged;
            _sunk.OnValueChanged += OnSunkChanged;
            // Raised locally once at spawn so listeners attached earlier show the current bar
            // without waiting for a change.
            HpChanged?.Invoke(_hp.Value, MaxHp);
        }

        public override void OnNetworkDespawn()
        {
            _hp.OnValueChanged -= OnHpChanged;
            _sunk.OnValueChanged -= OnSunkChanged;
        }

        private void OnHpChanged(float prev, float next) => HpChanged?.Invoke(next, MaxHp);

        private void OnSunkChanged(bool prev, bool next)
        {
            // Clients learn of the sink through the NetworkVariable (clients
            // never run ApplyDamage).
            if (next && !prev)
                Sunk?.Invoke();
        }

        /// <summary>Server: stamps the attack time; with an attacker id it also
        /// remembers who hit us and when.</summary>
        public void ServerMarkAttacked() => LastAttackedTime = Time.time;

        public void ServerMarkAttacked(ulong attacker)
        {
            LastAttackedTime = Time.time;
            // ulong.MaxValue and 0 both mean "no client attacker" here, so they only stamp the
            // time.
            if (attacker != ulong.MaxValue && attacker != 0)
                _attackers[attacker] = Time.time;
        }

        public bool AttackedBy(ulong client, float seconds)
            => _attackers.TryGetValue(client, out float t) && Time.time - t <= seconds;

        public bool AnyAttackerWithin(float seconds)
        {
            foreach (var kv in _attackers)
                if (Time.time - kv.Value <= seconds) return true;
            return false;
        }

        /// <summary>Stamps the combat time; <see cref="InCombat"/> reads it
        /// against the balance combat lock.</summary>
        public void MarkCombat() => LastCombatTime = Time.time;
        public float LastCombatTime { get; private set; } = -999f;
        public float LastHitTime { get; private set; } = -999f;
        public bool InCombat => Time.time - LastCombatTime < Balance.GameBalanceManager.Settings.combatLockSeconds;

        /// <summary>When something last attacked us (server-side).</summary>
        public float LastAttackedTime { get; private set; } = -999f;

        /// <summary>Who hit us, and when.</summary>
        private readonly System.Collections.Generic.Dictionary<ulong, float> _attackers
            = new System.Collections.Generic.Dictionary<ulong, float>();

        public bool IsPlayerShip => GetComponent<Net.Profiles.CaptainProfile>() != null;

        /// <summary>Help-eligible: both are captains' ships, and either PvP is
        /// blocked between them or their captains share a guild.</summary>
        public bool MayBeHelpedBy(ShipHullHealth helper)
        {
            if (helper == null || !IsPlayerShip || !helper.IsPlayerShip) return false;
            // PvP being blocked between the two is enough for help, whatever the guilds.
            if (PvpBlockedFrom(helper)) return true;
            var mine = GetComponent<Net.Profiles.CaptainProfile>()?.GuildId ?? "";
            var his = helper.GetComponent<Net.Profiles.CaptainProfile>()?.GuildId ?? "";
            // Two empty guild ids never count as the same guild.
            return mine.Length > 0 && mine == his;
        }

        /// <summary>
        /// Player-vs-player damage is refused while either of the two ships
        /// sits in a PvE zone.
        /// </summary>
        public bool PvpBlockedFrom(ShipHullHealth attacker)
        {
            if (attacker == null || attacker == this) return false;
            if (!IsPlayerShip || !attacker.IsPlayerShip) return false;
            return World.Maps.SeaWorld.IsPve(transform.position)
                || World.Maps.SeaWorld.IsPve(attacker.transform.position);
        }

        /// <summary>
        /// The captain holding the PvE claim on this ship, or ulong.MaxValue.
        /// </summary>
        public ulong ClaimedBy => ClaimActive(out var o) ? o : ulong.MaxValue;

        private ulong _claimBy = ulong.MaxValue;
        private float _claimHitAt = -999f;

        private bool ClaimActive(out ulong owner)
        {
            owner = _claimBy;
            // The claim expires ClaimSeconds after the owner's last landed hit. _claimHitAt is
            // refreshed each time ClaimRefuses lets the owner through.
            if (_claimBy == ulong.MaxValue || Time.time - _claimHitAt > ClaimSeconds) return false;
            var nm = NetworkManager.Singleton;
            // A disconnected owner, or one without a player object, drops the claim at once.
            if (nm == null || !nm.ConnectedClients.TryGetValue(_claimBy, out var c)
                || c.PlayerObject == null) return false;
            var ownerHull = c.PlayerObject.GetComponent<ShipHullHealth>();
            // A sunk owner releases the claim.
            if (ownerHull == null || ownerHull.IsSunk) return false;
            // The claim lapses once the owner is out of range.
            if ((ownerHull.transform.position - transform.position).sqrMagnitude > ClaimRange * ClaimRange)
                return false;
            return true;
        }

        public const float ClaimSeconds = 20f;
        public const float ClaimRange = 400f;

        /// <summary>Last client that hit us; the sink loot goes to it.</summary>
        private ulong _lastAttacker = ulong.MaxValue;

        private bool Claimable()
        {
            if (IsPlayerShip) return false;
            if (GetComponent<Npc.NpcShipPatrol>() == null) return false;
            if (!World.Maps.SeaWorld.IsPve(transform.position)) return false;
            if (Events.EventManager.IsEventNpc(this)) return false;   // ships of the sea events fight for everyone
            var type = Npc.NpcCatalog.FromName(gameObject.name);
            // Ships unknown to the catalog are claimable. Only bosses and admirals are exempt.
            return type == null || (!type.boss && !type.admiral);     // bosses / admirals own their fights
        }

        /// <summary>Throttles the claim notices.</summary>
        private float _claimNoticeAt = -999f;

        /// <summary>Bonus encounter ships belong to their owner only (not claim).</summary>
        public ulong BonusOwner = ulong.MaxValue;

        private bool ClaimRefuses(ulong attacker)
        {
            // Bonus ownership is checked before claims and refuses every other client. Hits with
            // no attacker id still land.
            if (BonusOwner != ulong.MaxValue && attacker != ulong.MaxValue && attacker != 0 && attacker != BonusOwner)
            {
                var bnm = NetworkManager.Singleton;
                if (bnm != null && bnm.ConnectedClients.TryGetValue(attacker, out var bc) && bc.PlayerObject != null
                    && Time.time - _claimNoticeAt > 2f)
                {
                    _claimNoticeAt = Time.time;
                    bc.PlayerObject.GetComponent<ShipLoadout>()?.ServerNotice(
                        "That ship belongs to another captain's bonus map", false);
                }
                return true;
            }
            if (attacker == ulong.MaxValue || attacker == 0 || !Claimable()) return false;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.ConnectedClients.TryGetValue(attacker, out var client)
                || client.PlayerObject == null) return false;
            if (ClaimActive(out var owner) && owner != attacker)
            {
                var gear = client.PlayerObject.GetComponent<ShipLoadout>();
                if (gear != null && Time.time - _claimNoticeAt > 2f)
                {
                    _claimNoticeAt = Time.time;
                    gear.ServerNotice("Another captain is fighting this ship (PvE)", false);
                }
                return true;
            }
            // Each accepted hit from the owner, or from a new claimer once the old claim has
            // lapsed, takes or refreshes the claim.
            _claimBy = attacker;
            _claimHitAt = Time.time;
            return false;
        }

        /// <summary>Quest "crack" window: this hull takes more damage until it expires.</summary>
        private float _vulnMul = 1f;
        private float _vulnUntil;
        public void ServerAddVulnerability(float mult, float seconds)
        {
            // Overlapping quests stack to the strongest + latest expiry.
            if (Time.time >= _vulnUntil || mult < 1f) _vulnMul = mult;
            else _vulnMul = Mathf.Max(_vulnMul, mult);
            // The expiry only ever extends.
            _vulnUntil = Mathf.Max(_vulnUntil, Time.time + seconds);
        }

        /// <summary>Dev/HUD: drop the test crack so bare damage shows as-is.</summary>
        public void DevClearVulnerability()
        {
            _vulnMul = 1f;
            _vulnUntil = 0f;
        }

        /// Returns the damage that actually LANDED (hull plus VP), 0 when
        /// nothing went through.
        public float ApplyDamage(float amount, ulong attackerClientId)
            => ApplyDamage(amount, attackerClientId, 0f);

        /// <summary>
        /// <paramref name="hullShare"/> (0..1): what fraction of the shot can
        /// REACH the hull — the heavy (Unique) shell. The rest is the light
        /// round, which on a VP'd ship strikes the pool instead, and can't
        /// bypass it. 0 = the old single-pool rule (no VP on the target, or a
        /// caller that doesn't care).
        /// </summary>
        public float ApplyDamage(float amount, ulong attackerClientId, float hullShare)
        {
            if (amount <= 0f || _sunk.Value) return 0f;
            // Offline hulls (not spawned) are damaged locally. Spawned clients never change HP.
            if (IsSpawned && !IsServer) return 0f;
            var nm = NetworkManager.Singleton;
            // A captain's attack on another captain is dropped while PvP is
            // blocked between the two ships.
            if (nm != null && attackerClientId != ulong.MaxValue && attackerClientId != 0 && nm.ConnectedClients.TryGetValue(attackerClientId, out var atkClient)
                && atkClient.PlayerObject != null && PvpBlockedFrom(atkClient.PlayerObject.GetComponent<ShipHullHealth>()))
                return 0f;
            // Optional server-wide gate, then the PvE claim.
            if (IsServer && ServerRefuseDamage != null && ServerRefuseDamage.Invoke(this, attackerClientId)) return 0f;
            // The claim check runs after the PvP and server-wide gates, so a refused hit never
            // takes or refreshes a claim.
            if (IsServer && ClaimRefuses(attackerClientId)) return 0f;
            // The attack is marked before the multipliers, so even a hit scaled down to zero still
            // records the attacker.
            if (attackerClientId != ulong.MaxValue) ServerMarkAttacked(attackerClientId);
            var loadout = GetComponent<ShipLoadout>();
            // Loadout and vulnerability multipliers apply before the VP split, so both pools feel
            // them.
            if (loadout != null) { amount *= loadout.IncomingDamageMultiplier; loadout.ServerOnHit(); }
            if (Time.time < _vulnUntil) amount *= _vulnMul;
            // A hit with no client attacker also overwrites this, so an environmental finishing
            // hit leaves the sink loot with no recipient.
            _lastAttacker = attackerClientId;
            // Any damage is combat, inbound OR outbound (the victim's
            // lock has to arrive without him firing back).
            MarkCombat();
            if (nm != null && nm.IsServer && nm.ConnectedClients.TryGetValue(attackerClientId, out var attackerClient)
                && attackerClient.PlayerObject != null)
            {
                var attackerHull = attackerClient.PlayerObject.GetComponent<ShipHullHealth>();
                if (attackerHull != null) attackerHull.MarkCombat();
            }
            float vpTaken = 0f;
            if (_vp.Value > 0f)
            {
                // hullShare is clamped to 0..1 and only the remaining fraction is offered to the
                // pool. Example: amount 50, hullShare 0.4, VP 10 gives heavy 20, vpTaken = min(10,
                // 30) = 10, and 40 goes on to the hull.
                float heavy = amount * Mathf.Clamp01(hullShare);
                // The pool soaks at most what it holds. Any excess of the pool-bound part falls
                // through to the hull together with the hull share.
                vpTaken = Mathf.Min(_vp.Value, amount - heavy);
                _vp.Value -= vpTaken;
                amount -= vpTaken;
            }
            // The hull takes the remainder; the applied total counts the
            // VP-soaked damage too.
            float before = _hp.Value;
            float after = Mathf.Max(0f, before - amount);
            _hp.Value = after;
            // The return value counts hull loss plus VP soak. Example: hull 5, remaining 40,
            // vpTaken 10 gives 5 + 10 = 15, not the raw 50.
            float applied = (before - after) + vpTaken;
            if (applied > 0f) LastHitTime = Time.time;
            if (applied > 0f && IsServer) ServerDamaged?.Invoke(this, attackerClientId, applied);
            // Side-quest damage on this NPC type, credited to the shooter's profile.
            if (applied > 0f && IsServer && !IsPlayerShip
                && nm != null && nm.ConnectedClients.TryGetValue(attackerClientId, out var shooter)
                && shooter.PlayerObject != null)
                shooter.PlayerObject.GetComponent<Net.Profiles.CaptainProfile>()?.ServerQuestDamage(
                    Npc.NpcCatalog.FromName(name)?.id ?? "", applied);

            // Anything at or below 0.01 counts as sunk, so float residue can't leave a ship afloat
            // at near-zero HP.
            if (after <= 0.01f) BeginSink();
            return applied;
        }

        /// <summary>Server-wide: fires only on the authority that owns the hull.</summary>
        public static event System.Action<ShipHullHealth, ulong, float> ServerDamaged;
        /// <summary>Server-wide: fires when a hull sinks on the server (or offline).</summary>
        public static event System.Action<ShipHullHealth> ServerSunk;
        /// <summary>Server-wide: optional gate (return true = hit does not land).</summary>
        public static System.Func<ShipHullHealth, ulong, bool> ServerRefuseDamage;

        private void BeginSink()
        {
            // Guards against a second sink from further hits arriving in the same frame.
            if (_sunk.Value) return;
            _sunk.Value = true;

            // Offline (unspawned) hulls raise it too.
            if (IsServer || !IsSpawned) ServerSunk?.Invoke(this);

            Debug.Log($"[SeeFight3D] Ship sunk: {name}{(_boarded ? " (boarded)" : "")}");
            if (IsServer) ShipLoadout.GrantSinkLoot(this, _lastAttacker, false);

            // A spawned hull plays the sound on every client through the RPC; offline it plays
            // locally.
            if (IsSpawned) SinkAudioClientRpc();
            else CombatAudio.Ensure().PlaySink();

            var patrol = GetComponent<Npc.NpcShipPatrol>();
            if (patrol != null) patrol.enabled = false;

            var combat = GetComponent<Npc.NpcShipCombat>();
            if (combat != null) combat.enabled = false;

            var motor = GetComponent<Ships.ShipMotor>();
            if (motor != null) motor.enabled = false;

            StartCoroutine(SinkVisualThenResolve());
        }

        /// <summary>Sink groan for every client.</summary>
        [Unity.Netcode.ClientRpc]
        private void SinkAudioClientRpc()
            => CombatAudio.Ensure().PlaySink();

        /// <summary>
        /// The hull sinks 8m and rolls to 35° pitch and 18° roll over sinkSinkSeconds. Yaw is kept
        /// from the start.
        /// </summary>
        private IEnumerator SinkVisualThenResolve()
        {
            float t = 0f;
            Vector3 start = transform.position;
            Quaternion startRot = transform.rotation;

            while (t < sinkSinkSeconds)
            {
                t += Time.deltaTime;
                float k = t / sinkSinkSeconds;
                transform.position = start + Vector3.down * (8f * k);
                transform.rotation = Quaternion.Euler(Mathf.Lerp(0f, 35f, k), startRot.eulerAngles.y, Mathf.Lerp(0f, 18f, k));
                yield return null;
            }

            var patrol = GetComponent<Npc.NpcShipPatrol>();
            if (IsServer && patrol != null && patrol.RespawnOnSink)
            {
                // Waits at least 5s, even if the patrol asks for a shorter delay.
                float wait = Mathf.Max(5f, patrol.RespawnDelay);
                yield return new WaitForSeconds(wait);
                RespawnNpc(patrol);
                yield break;
            }

            // Player ships are not despawned: they stay sunk until their
            // captain respawns them.
            if (IsServer && GetComponent<Net.Profiles.CaptainProfile>() != null) yield break;

            // Server-spawned NPCs that don't respawn are despawned and destroyed. Offline hulls
            // are destroyed directly.
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
                NetworkObject.Despawn(destroy: true);
            else if (!IsSpawned)
                Destroy(gameObject);
        }

        /// <summary>Dev: respawn a sunk NPC ship at the given point right away.</summary>
        public bool ServerDevRespawnAt(Vector3 at)
        {
            var patrol = GetComponent<Npc.NpcShipPatrol>();
            if (!IsServer || !_sunk.Value || patrol == null || !patrol.RespawnOnSink) return false;
            // Stops the pending sink coroutine, so its delayed respawn can't run a second time.
            StopAllCoroutines();
            RespawnNpc(patrol, at);
            return true;
        }

        private void RespawnNpc(Npc.NpcShipPatrol patrol, Vector3? where = null)
        {
            Vector3 at = where ?? patrol.PickRoamPoint();
            // The height is snapped to the wave surface at the current time, so the ship appears
            // on the water.
            at.y = World.OceanWaves.SampleHeight(at.x, at.z, Time.time);

            ServerRelocate(at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            // VP is not refilled here, unlike the player respawn path.
            _hp.Value = maxHp;
            _sunk.Value = false;
            ServerNewLife();
            _boarded = false;
            _lastAttacker = ulong.MaxValue;
            _attackers.Clear();
            // The claim is cleared so the first captain to hit the respawned ship takes it fresh.
            _claimBy = ulong.MaxValue;

            patrol.ResetRoam();
            patrol.enabled = true;

            var combat = GetComponent<Npc.NpcShipCombat>();
            if (combat != null) combat.enabled = true;

            var motor = GetComponent<Ships.ShipMotor>();
            if (motor != null) motor.enabled = true;

            Debug.Log($"[SeeFight3D] NPC respawned {name} at {at}");
        }

        private void ServerRelocate(Vector3 pos, Quaternion rot)
        {
            var motor = GetComponent<Ships.ShipMotor>();
            // The motor teleport takes precedence. Otherwise a NetworkTransform teleport is used
            // when this side may commit, so the move is not interpolated. Failing both, the
            // transform is set directly.
            if (motor != null)
            {
                motor.ServerTeleport(pos, rot);
                return;
            }

            var netTransform = GetComponent<NetworkTransform>();
            if (netTransform != null && netTransform.IsSpawned && netTransform.CanCommitToTransform)
            {
                netTransform.Teleport(pos, rot, transform.localScale);
                return;
            }

            transform.SetPositionAndRotation(pos, rot);
        }

        /// <summary>Client: test suicide — server applies ApplyDamage on ourself.</summary>
        [ServerRpc(RequireOwnership = true)]
        public void DevSinkSelfServerRpc()
        {
            if (!Net.Profiles.ProfileArgs.Has("--dev-cheats"))
            {
                Debug.LogWarning($"[SeeFight3D] Refused dev sink from client {OwnerClientId}");
                return;
            }
            // Hitting for HP + 1 guarantees the sink. ulong.MaxValue means no attacker, so no
            // claim is taken and no client gets the loot.
            ApplyDamage(_hp.Value + 1f, ulong.MaxValue);
        }

        /// <summary>Client: mark this (owned) hull as attacked right now for
        /// testing — stamps the attack time without dealing damage.
        /// Server-side, cheat-gated like the rest of the dev surface.</summary>
        [ServerRpc(RequireOwnership = true)]
        public void DevAttackedServerRpc()
        {
            if (!Net.Profiles.ProfileArgs.Has("--dev-cheats")) return;
            ServerMarkAttacked();
        }

        /// <summary>Client slider: set this (owned) hull's HP to a fraction of
        /// max — cheat-gated like the rest of the dev surface. Server-side so
        /// every client sees the same bar. PARKED just above 0, never sunk:
        /// this is a test scalpel, not the sink button.</summary>
        [ServerRpc(RequireOwnership = true)]
        public void DevSetHullServerRpc(float fraction)
        {
            if (!Net.Profiles.ProfileArgs.Has("--dev-cheats"))
            {
                Debug.LogWarning($"[SeeFight3D] Refused dev hull from client {OwnerClientId}");
                return;
            }
            if (IsSunk) return;
            // The lower clamp of 0.01 × max keeps the hull above the 0.01 sink threshold as long
            // as max is at least 1.
            _hp.Value = Mathf.Clamp(fraction, 0.01f, 1f) * MaxHp;
        }

        /// <summary>Client: ask the server to put this sunk player ship back in the
        /// water with some HP, so NPCs can chase them again. Server handles physics.</summary>
        [ServerRpc(RequireOwnership = true)]
        public void RespawnAtSeaServerRpc()
        {
            // Rate-limited per client before anything else is checked.
            if (!Net.Security.PacketGuard.Allow(OwnerClientId, "respawn", 1f, 3f)) return;
            if (!_sunk.Value || GetComponent<Net.Profiles.CaptainProfile>() == null) return;

            // Cancels the sink coroutine, which would otherwise keep moving the hull after the
            // relocate.
            StopAllCoroutines();

            // The loadout may name a respawn point (null = the ship's own place).
            var at = GetComponent<ShipLoadout>()?.ServerTakeRespawnNear();
            Vector3 origin = at ?? transform.position;
            // Never inside the PvP arena: fall back to the first region.
            if (World.Maps.SeaWorld.InArena(origin))
                origin = World.Maps.SeaWorld.Regions.Count > 0 ? World.Maps.SeaWorld.Regions[0].offset : Vector3.zero;
            Vector3 spot = RandomSeaPoint(origin);
            spot.y = World.OceanWaves.SampleHeight(spot.x, spot.z, Time.time);

            var motor = GetComponent<Ships.ShipMotor>();
            // The motor is re-enabled before the relocate, so ServerRelocate takes the motor
            // teleport path.
            if (motor != null) motor.enabled = true;

            ServerRelocate(spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            // Respawn HP is at least 1 and at most max. The VP pool is refilled in full.
            _hp.Value = Mathf.Min(maxHp, Mathf.Max(1f,
                Balance.GameBalanceManager.Settings.respawnHp));
            _vp.Value = _vpMax.Value;
            _sunk.Value = false;
            ServerNewLife();
            _boarded = false;
            _lastAttacker = ulong.MaxValue;
            _attackers.Clear();
            // Clearing the combat stamp lets the fresh ship leave the combat lock at once.
            LastCombatTime = -999f;

            Net.Profiles.CaptainRegistry.Record(OwnerClientId, "respawn_at_sea",
                $"x:{spot.x:F0},z:{spot.z:F0},hp:{_hp.Value:F0}");
            Debug.Log($"[SeeFight3D] Captain {OwnerClientId} respawned at sea {spot} with {_hp.Value:F0} HP");
        }

        /// <summary>Open water in the region around <paramref name="near"/>: no
        /// land within a 35m ring and no live NPC warship within 150m. Falls
        /// back to the map's player spawn.</summary>
        private static Vector3 RandomSeaPoint(Vector3 near)
        {
            // Samples a 1080m square around the zone centre, up to 300 tries. A candidate is
            // rejected if any of 8 points on a 35m ring, or the point itself, is blocked, or if a
            // live NPC combat ship is within 150m.
            Ships.ShipNavGrid.EnsureBuilt(720f);   // one-time, lazy
            // Hulls are gathered once per call. Ships destroyed meanwhile are skipped by the null
            // check.
            var hulls = FindObjectsByType<ShipHullHealth>(FindObjectsSortMode.None);
            var zone = World.Maps.SeaWorld.Active ? World.Maps.SeaWorld.ZoneAt(near) : null;
            Vector3 center = zone != null ? zone.offset : Vector3.zero;
            for (int t = 0; t < 300; t++)
            {
                Vector3 cand = center + new Vector3(Random.Range(-540f, 540f), 0f, Random.Range(-540f, 540f));
                bool open = true;
                for (int i = 0; i < 8 && open; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    if (Ships.ShipNavGrid.Blocked(cand + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 35f))
                        open = false;
                }
                if (!open || Ships.ShipNavGrid.Blocked(cand)) continue;
                foreach (var h in hulls)
                {
                    if (h != null && !h.IsSunk && h.GetComponent<Npc.NpcShipCombat>() != null
                        && (h.transform.position - cand).sqrMagnitude < 150f * 150f)
                    {
                        open = false;
                        break;
                    }
                }
                if (open) return cand;
            }
            var mapDef = World.Maps.MapRuntime.Current != null ? World.Maps.MapRuntime.Current.Definition : null;
            // Used when all 300 tries fail. The fixed point applies only when no map definition is
            // loaded.
            return mapDef != null ? mapDef.playerSpawn : new Vector3(0f, 0f, -300f);
        }

        /// <summary>Restores hull up to max; returns what was restored.</summary>
        public float Heal(float amount)
        {
            if (amount <= 0f || _sunk.Value) return 0f;
            if (IsSpawned && !IsServer) return 0f;
            float before = _hp.Value;
            // Caps at the local maxHp field, not the replicated MaxHp.
            float after = Mathf.Min(maxHp, before + amount);
            _hp.Value = after;
            return after - before;
        }

        public void ServerSetHp(float value)
        {
            if (IsSpawned && !IsServer) return;
            _hp.Value = Mathf.Clamp(value, 0f, maxHp);
        }

        /// <summary>Sets the pool cap and refills the hull (server or offline).</summary>
        public void ConfigureMaxHp(float value)
        {
            maxHp = Mathf.Max(1f, value);
            // On a spawned client only the local field changes, and the replicated values are left
            // alone.
            if (!IsServer && IsSpawned) return;
            if (IsSpawned) _maxNet.Value = maxHp;
            _hp.Value = maxHp;
        }
    }
}
