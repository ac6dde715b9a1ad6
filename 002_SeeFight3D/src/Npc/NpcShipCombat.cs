using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Ships;
using SeeFight3D.World;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// Scripted NPC ship AI: patrols until provoked, then closes on its target
    /// and fires until the target sinks or escapes the leash. Server-side.
    /// </summary>
    [RequireComponent(typeof(ShipHullHealth))]
    public sealed class NpcShipCombat : NetworkBehaviour
    {
        /// <summary>Server callback (source, candidate) returning whether this NPC
        /// may target the candidate: the sea-monster faction rule — monsters leave
        /// ships of their owner's monster crew alone, which lets two crews' monsters
        /// fight. Null = faction peace, no filter.</summary>
        public static Func<ShipHullHealth, ShipHullHealth, bool> TargetFilter;
        ShipHullHealth _hull;
        NpcShipPatrol _patrol;
        Transform _target;
        Vector3 _home;
        float _cd;
        bool _aggro;

        // NpcCatalog lookup by the object's name.
        NpcType _type;
        // Hex state: a time-limited effect the server owns.
        float _hexUntil;
        float _hexSlow = 1f;
        float _hexReload = 1f;
        bool _stunned;

        // Chase path around land, replanned at most every 1.5 s.
        readonly List<Vector3> _chasePath = new List<Vector3>();
        int _chaseIdx;
        float _chasePlanAt;

        // Seconds an attacker's hit keeps counting as a grudge.
        const float GrudgeSeconds = 45f;

        float AggroRange => GameBalanceManager.Settings.npcAggroRange;
        float LeashRange => GameBalanceManager.Settings.npcLeashRange;
        float FireRange => GameBalanceManager.Settings.npcFireRange;

        // Multiplies outgoing NPC damage (1.0 by default), so waves get harder
        // without retuning every NpcType.damage value: final = DamageMultiplier ×
        // npcDamageMultiplier × the per-type damage below.
        public float DamageMultiplier { get; set; } = 1f;
        NpcType Type => _type ?? (_type = NpcCatalog.FromName(name));
        float Damage =>
            DamageMultiplier
            * GameBalanceManager.Settings.npcDamage
            * Mathf.Max(0.1f, GameBalanceManager.Settings.npcDamageMultiplier)
            * (Type != null ? Type.damage : name.Contains("Heavy") ? 1.8f
               : name.Contains("Merchant") ? 0.5f : 1f);
        float FireCooldown => GameBalanceManager.Settings.npcFireCooldown;
        float ChaseSpeed => GameBalanceManager.Settings.npcChaseSpeed;
        float TurnSpeed => GameBalanceManager.Settings.npcTurnSpeed;
        float ShotSpeed => GameBalanceManager.Settings.npcProjectileSpeed;

        public override void OnNetworkSpawn()
        {
            _hull = GetComponent<ShipHullHealth>();
            _patrol = GetComponent<NpcShipPatrol>();
            _home = transform.position;
            _cd = UnityEngine.Random.Range(0f, FireCooldown * 0.5f);
            ResetCombatState();
        }

        void OnEnable()
        {
            // A re-enabled ship starts clean at its current position.
            ResetCombatState();
        }

        /// <summary>Clear temporary aggro/targeting while keeping the clone tethered
        /// to its current positions for the next round.</summary>
        public void ResetCombatState()
        {
            _aggro = false;
            _target = null;
            _cd = UnityEngine.Random.Range(0f, FireCooldown * 0.35f);
            _home = transform.position;
        }

        void Start()
        {
            // OnNetworkSpawn may not have run yet, so recache the components here.
            if (_hull == null) _hull = GetComponent<ShipHullHealth>();
            if (_patrol == null) _patrol = GetComponent<NpcShipPatrol>();
            _home = transform.position;
        }

        /// <summary>Server side of a hex: slow the NPC down,
        /// slow its reload, stun it — for the given seconds.</summary>
        public void ServerHex(float speedFactor, float reloadMul, bool stun,
                              float seconds)
        {
            _hexUntil = Time.time + seconds;
            _hexSlow = Mathf.Clamp(speedFactor, 0f, 1f);
            _hexReload = Mathf.Max(1f, reloadMul);
            _stunned = stun;
        }

        bool Hexed => Time.time < _hexUntil;

        /// <summary>Debug HUD: the current hex effect on this clone.</summary>
        public (float slow, float reload, bool stunned) DebugHex
            => Hexed ? (_hexSlow, _hexReload, _stunned) : (1f, 1f, false);

        /// <summary>Dev panel: clear the NPC's hex.</summary>
        public void DevClearHex() => _hexUntil = 0f;

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        void Update()
        {
            if (IsSpawned && !IsServer) return; // targets are picked on the server only
            if (_hull != null && _hull.IsSunk) return;
            if (Hexed && _stunned) return; // stunned by a hex
            // Sea creatures don't run the ship combat loop: they only patrol
            // while not under attack.
            if (Type != null && Type.creature)
            {
                _aggro = false;
                _target = null;
                if (_patrol != null) _patrol.enabled = !UnderAttack;
                return;
            }
            // The cooldown ticks more slowly while hexed. With a reload multiplier of 2, a 3 s
            // cooldown takes 6 s. ServerHex keeps the multiplier at 1 or above, so the division
            // never speeds up the reload.
            if (_cd > 0f) _cd -= Time.deltaTime / (Hexed ? _hexReload : 1f);

            if (!_aggro)
            {
                // Aggro triggers: (1) an attacker inside the grudge window,
                // (2) a captain within aggro range for on-sight types, or
                // (3) a bonus on this hull.
                bool aggroTrigger = _hull != null && _hull.AnyAttackerWithin(GrudgeSeconds);
                if (!aggroTrigger && OnSight && NearestCaptainWithin(AggroRange) != null) aggroTrigger = true;
                if (!aggroTrigger && BonusHunter) aggroTrigger = true;
                if (aggroTrigger)
                {
                    _aggro = true;
                    if (_patrol != null) _patrol.enabled = false;
                    Acquire();
                }
                // The aggro frame only acquires a target; movement and firing start on the next
                // frame. So even a target inside fire range is not shot on the frame aggro turns
                // on.
                return;
            }

            // Admirals lock onto a random attacker for 2-4 shots before
            // re-picking; other hunters use the plain nearest-ship rule.
            if (Type != null && Type.admiral) AdmiralAcquire();
            else Acquire();
            // Losing the target drops aggro. Patrol resumes only once the hull has gone 15 s
            // without a hit or attack mark, so a ship still being shot at stays put.
            if (_target == null) { _aggro = false; if (_patrol != null) _patrol.enabled = !UnderAttack; return; }
            float dist = Vector3.Distance(transform.position, _target.position);
            // Beyond the leash the NPC gives up; structures don't resume patrolling.
            if (dist > LeashRange && !BonusHunter)
            {
                _target = null;
                _aggro = false;
                if (_patrol != null) _patrol.enabled = !(Type != null && Type.structure);
                return;
            }

            bool anchored = Type != null && Type.anchored;
            // Anchored structures hold still; other anchored NPCs orbit in
            // place; the rest chase until within fire range.
            if (!anchored || !Type.structure)
            {
                if (anchored)
                {
                    // Turn side-on to the target while keeping the post.
                    Vector3 face = _target.position - transform.position; face.y = 0f;
                    if (face.sqrMagnitude > 1f)
                    {
                        var orbit = UnityEngine.Quaternion.LookRotation(
                            Vector3.Cross(Vector3.up, face.normalized) * _orbitSign, Vector3.up);
                        transform.rotation = UnityEngine.Quaternion.RotateTowards(
                            transform.rotation, orbit, TurnSpeed * 0.5f * Time.deltaTime);
                    }
                }
                else
                {
                // Closing stops at 90% of fire range. The target can drift a little before it
                // leaves the full FireRange check used for firing.
                bool inRange = dist <= FireRange * 0.9f;
                // An NPC under attack holds its ground unless it carries a bonus.
                bool mayClose = BonusHunter || !UnderAttack;
                if (!inRange && mayClose)
                {
                    // Close only when the straight line is clear; otherwise
                    // aim at the next A* waypoint, bypassing land.
                    Vector3 goal = _target.position;
                    if (!ShipNavGrid.LineFree(transform.position, goal))
                    {
                        // Replan when the path is empty or 1.5 s have passed, but only when the
                        // shared nav grid grants a path budget. Without a budget the old path
                        // keeps being followed, even if it is stale.
                        if ((_chasePath.Count == 0 || Time.time >= _chasePlanAt)
                            && ShipNavGrid.TryPathBudget())
                        {
                            _chasePlanAt = Time.time + 1.5f;
                            _chasePath.Clear();
                            _chasePath.AddRange(ShipNavGrid.FindPath(transform.position, goal));
                            _chaseIdx = 0;
                        }
                        // The index stops at the last waypoint rather than running past it, so the
                        // final point stays the goal until the line to the target clears. 144 is
                        // 12 squared, a comparison that avoids a square root.
                        while (_chaseIdx < _chasePath.Count - 1
                               && Flat(_chasePath[_chaseIdx] - transform.position).sqrMagnitude < 144f)
                            _chaseIdx++; // waypoints within 12m get consumed
                        if (_chaseIdx < _chasePath.Count) goal = _chasePath[_chaseIdx];
                    }
                    else _chasePath.Clear();
                    Vector3 to = goal - transform.position;
                    to.y = 0;
                    // Within 1 m of the goal the heading is left alone; LookRotation of a
                    // near-zero vector would give a jittery or undefined facing.
                    if (to.sqrMagnitude > 1f)
                    {
                        // Turn toward the waypoint (or target).
                        transform.rotation = Quaternion.RotateTowards(
                            transform.rotation,
                            Quaternion.LookRotation(to.normalized, Vector3.up),
                            TurnSpeed * Time.deltaTime);
                        Vector3 bow = transform.forward; bow.y = 0f;
                        // Movement is along the current bow, not straight at the goal, so the ship
                        // turns and advances at the same time. It holds still if land lies within
                        // 10 m ahead. An exception: if it already sits in a blocked cell, it keeps
                        // moving so it can sail out.
                        if (ShipNavGrid.Blocked(transform.position)
                            || !ShipNavGrid.LandAhead(transform.position, bow, 10f))
                            transform.position += bow.normalized
                                * (ChaseSpeed
                                   * (Hexed ? _hexSlow : 1f) // hexed NPCs sail slower
                                   * Time.deltaTime);
                    }
                }
                else _chasePath.Clear();
                }
            }

            // Fire when the target is in range (server-side).
            if (dist <= FireRange && _cd <= 0f)
            {
                var targetHull = _target.GetComponent<ShipHullHealth>();
                if (targetHull != null && !targetHull.IsSunk)
                {
                    bool bossShot = Type != null && Type.admiral;
                    // Damage precedence: admirals roll a fixed 600–800, then a per-type
                    // damageMin–damageMax roll, then the scaled Damage formula. DamageMultiplier
                    // applies to the range roll only for structures; admirals never get it.
                    float dmg = bossShot ? (float)Math.Round(UnityEngine.Random.Range(600f, 800f))
                        : Type != null && Type.damageMax > 0f
                            ? (float)Math.Round(UnityEngine.Random.Range(Type.damageMin, Type.damageMax)
                                                * (Type.structure ? DamageMultiplier : 1f))
                            : Damage;
                    // The attack mark is set before the dodge roll, so a dodged shot still counts
                    // as an attack on the target.
                    targetHull.ServerMarkAttacked();
                    // The target's crew may dodge the shot entirely.
                    var tgtLoadout = targetHull.GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>();
                    // NpcDodgePct is a percentage. At 25, a roll of Random.value × 100 below 25
                    // dodges, which is a 1-in-4 chance. A dodged shot still consumes the cooldown
                    // and still plays its effect, with 0 damage.
                    if (tgtLoadout != null && UnityEngine.Random.value * 100f < tgtLoadout.Crew.NpcDodgePct) dmg = 0f;
                    if (dmg > 0f) {
                        targetHull.LastHitByName = name; // "Sunk by <name>"
                        // ApplyDamage's return value replaces dmg, so the effects and the log show
                        // the amount the hull actually took rather than the rolled amount.
                        dmg = targetHull.ApplyDamage(dmg, ulong.MaxValue);
                    }
                    _cd = bossShot ? AdmiralInterval : FireCooldown;
                    // The admiral's shot counter falls by one per fired shot. AdmiralAcquire
                    // re-picks a target once it reaches 0.
                    if (bossShot) _admShotsLeft--;
                    // Shot FX are client-side, so relay them to connected players via RPC.
                    var npcTargNet = _target.GetComponent<NetworkObject>();
                    // 0 is sent when the target has no spawned network object. Clients then fire
                    // straight ahead of the bow instead of at a target.
                    ulong npcTargetId = (ulong)(npcTargNet != null && npcTargNet.IsSpawned ? npcTargNet.NetworkObjectId : 0);
                    // Outside a network session, for example in offline play, the effect spawns
                    // locally instead of through the RPC.
                    if (IsSpawned) FireFxClientRpc(npcTargetId, dmg);
                    else SpawnShotFx(_target, dmg);
                    Debug.Log($"[SeeFight3D] NPC {name} hit {_target.name} for {dmg:0.#}");
                }
            }
        }

        Transform NearestCaptainWithin(float range)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return null;
            // The search radius starts at range squared, so only captains strictly inside range
            // can win. Distances are compared squared throughout.
            Transform best = null; float bestD = range * range;
            foreach (NetworkClient c in nm.ConnectedClientsList)
            {
                NetworkObject po = c.PlayerObject;
                if (po == null) continue;
                ShipHullHealth h = po.GetComponent<ShipHullHealth>();
                if (h == null || h.IsSunk || ShipLoadout.IsStealthed(h)) continue; // stealthed ships are ignored
                if (!HuntsCaptain(c.ClientId)) continue;
                float d = (po.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = po.transform; }
            }
            return best;
        }

        [ClientRpc]
        void FireFxClientRpc(ulong targetNetworkId, float dealt)
        {
            Transform tg = null;
            // A zero id or a target already despawned on this client leaves tg null, and the shot
            // still plays toward the bow.
            if (targetNetworkId != 0 && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects
                      .TryGetValue(targetNetworkId, out var no) && no != null)
                tg = no.transform;
            SpawnShotFx(tg, dealt);
        }

        void SpawnShotFx(Transform targetXf, float dealt)
        {
            // Sea creatures lunge instead of firing; the hit payoff follows.
            if (Type != null && Type.creature)
            {
                CreatureMotion.Attack(transform);
                if (targetXf != null) StartCoroutine(CreatureHit(targetXf, dealt));
                return;
            }
            var evDrv = GetComponentInChildren<EventShipMotion>();
            evDrv?.Fire();
            // Fire from the flank facing the target (starboard without one).
            float side = Vector3.Dot(targetXf != null ? targetXf.position - transform.position : transform.right, transform.right) >= 0 ? 2.2f : -2.2f;
            Vector3 muzzle = transform.position + Vector3.up * 3.2f + transform.right * side;
            if (targetXf != null)
                ProjectilePool.Ensure().FireAt(muzzle, targetXf, 3.2f, ShotSpeed, true, dealt, transform);
            else
                ProjectilePool.Ensure().Fire(muzzle, muzzle + transform.forward * 20f, ShotSpeed, true, transform);
        }

        /// <summary>Sea-creature hit payoff: a surge wake toward the target
        /// and a splash when effects are available, then the damage number
        /// and the impact sound.</summary>
        IEnumerator CreatureHit(Transform target, float dealt)
        {
            yield return new WaitForSeconds(0.3f); // the creature's travel time to the target
            // The target may have been destroyed during the 0.3 s delay. A destroyed Unity object
            // compares equal to null.
            if (target == null) yield break;
            Vector3 pt = ShipHitLocator.GetHitPoint(target, transform.position + Vector3.up * 3f);
            bool fx = NavalFx.Available;
            if (fx)
            {
                ParticleSystem surge = Surge();
                if (surge != null)
                {
                    Vector3 from = transform.position;
                    var em = surge.emission;
                    surge.transform.position = new Vector3(from.x, 0.2f, from.z);
                    surge.Clear();
                    surge.Play();
                    em.enabled = true;
                    // The surge runs for 0.28 s of real frame time. The emitter emits by distance,
                    // so particles only appear while it moves across the water.
                    for (float t = 0f; t < 0.28f; t += Time.deltaTime)
                    {
                        if (target == null) break;
                        Vector3 p = Vector3.Lerp(from, target.position, Mathf.SmoothStep(0f, 1f, t / 0.28f));
                        p.y = OceanWaves.SampleHeight(p.x, p.z, Time.time) + 0.2f;
                        surge.transform.position = p;
                        surge.transform.rotation = Quaternion.LookRotation(
                            Vector3.ProjectOnPlane(target.position - from, Vector3.up).normalized
                            + Vector3.up * 0.001f);
                        yield return null;
                    }
                    em.enabled = false;
                }
                if (target == null) yield break;
                // The hit point is sampled again because the target has moved during the lunge.
                pt = ShipHitLocator.GetHitPoint(target, transform.position + Vector3.up * 3f);
            }
            if (fx)
            {
                var n = NavalFx.Ensure();
                n.Splash(pt, 2f);
                if (dealt > 0.01f) n.HullImpact(pt, transform.position - pt, 1.2f);
            }
            if (dealt > 0.01f)
                CombatFxPool.Ensure().SpawnDamageText(pt, dealt, 0.95f, target, transform.position);
            CombatAudio.Ensure().PlayImpact(UnityEngine.Random.Range(0.7f, 0.85f), 0.9f);
        }

        ParticleSystem _surge; // created on first hit, destroyed with the ship

        /// <summary>The creature's surge trail: a looping spray emitter tinted
        /// per creature type, emitting by distance while the lunge travels.</summary>
        ParticleSystem Surge()
        {
            // The emitter is built once and reused on every later lunge. It is destroyed in
            // OnDestroy.
            if (_surge != null) return _surge;
            var lib = FxLibrary.Load();
            if (lib == null || lib.spray == null) return null;
            string cid = Type != null ? Type.id : "";
            Color flesh = cid == "reefcoil" ? new Color(0.62f, 1f, 0.88f, 0.95f)
                : cid == "duskwing" ? new Color(0.45f, 1f, 1f, 0.9f)
                : new Color(1f, 0.86f, 0.68f, 0.95f);
            var s = FxBuilder.Looping(null, "CreatureSurge", lib.spray, (0.55f, 0.9f), (3.5f, 7f), (1.6f, 3.2f), flesh);
            // The emitter is unparented so that rotating the creature does not drag the spray with
            // it. The cost is that it has to be destroyed by hand.
            s.transform.SetParent(null, true);
            var main = s.main;
            main.gravityModifier = 1.4f;
            main.maxParticles = 300;
            var em = s.emission;
            em.rateOverTime = 0f;
            em.rateOverDistance = 9f;
            em.enabled = false;
            var shape = s.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 38f;
            shape.radius = 1.2f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            FxBuilder.SizeOverLife(s, 0.6f, 1.5f);
            FxBuilder.FadeOut(s, flesh, new Color(1f, 1f, 1f, 0f));
            _surge = s;
            return s;
        }

        // The surge emitter is unparented, so destroy it along with the ship.
        public override void OnDestroy()
        {
            if (_surge != null) UnityEngine.Object.Destroy(_surge.gameObject);
            base.OnDestroy();
        }

        // --------------------------------------------------------------------
        // Admiral / boss behaviour: lock onto one attacker within the leash
        // range for 2-4 shots at 1 s intervals. No attackers in range → plain
        // nearest hunt.

        const float AdmiralInterval = 1f;
        float _orbitSign = 1f;
        readonly List<ShipHullHealth> _admPool = new List<ShipHullHealth>();
        int _admShotsLeft;

        void AdmiralAcquire()
        {
            _admPool.Clear();
            float r2 = LeashRange * LeashRange;
            foreach (var h in NpcShipSpawner.AdmiralAttackers(_hull))
                if ((h.transform.position - transform.position).sqrMagnitude < r2) _admPool.Add(h);
            // When no attacker is inside the leash, the admiral falls back to the normal
            // nearest-ship rule.
            if (_admPool.Count == 0) { Acquire(); return; }
            var lockedH = _target != null ? _target.GetComponent<ShipHullHealth>() : null;
            if (_admPool.Count == 1)
            {
                // With a single attacker, the lock holds no matter how many shots remain. The
                // counter is reset only when the sole attacker changes.
                if (lockedH != _admPool[0]) _admShotsLeft = 0; // lock moves to the new sole attacker
                _target = _admPool[0].transform;
                return;
            }
            if (lockedH != null && _admPool.Contains(lockedH) && _admShotsLeft > 0)
                return; // still locked, shots remain
            // With two or more attackers, the outgoing target is removed from the pool, so a
            // re-pick always switches ships.
            if (lockedH != null) _admPool.Remove(lockedH); // never the previous target again
            _target = _admPool[UnityEngine.Random.Range(0, _admPool.Count)].transform;
            // Random.Range with int bounds excludes the upper bound, so this gives 2, 3 or 4
            // shots.
            _admShotsLeft = UnityEngine.Random.Range(2, 5); // 2-4 inclusive, set on each lock
            Debug.Log($"[SeeFight3D] {name} turns on {_target.name} for {_admShotsLeft} shots");
        }

        bool UnderAttack => _hull != null &&
            Time.time - Mathf.Max(_hull.LastHitTime, _hull.LastAttackedTime) < 15f;

        /// <summary>
        /// ulong.MaxValue marks "no bonus owner". Any other value is the owning client's id.
        /// </summary>
        bool BonusHunter => _hull != null && _hull.BonusOwner != ulong.MaxValue;

        /// <summary>With a bonus owner set, the NPC only hunts that owner's
        /// ships; otherwise it hunts every captain.</summary>
        bool HuntsCaptain(ulong clientId)
        {
            var hull = GetComponent<ShipHullHealth>();
            return hull == null || hull.BonusOwner == ulong.MaxValue || hull.BonusOwner == clientId;
        }

        /// <summary>A passive NPC ignores captains until one of them attacks it;
        /// that attacker stays a valid target for the grudge window.</summary>
        bool Passive => Type != null && !OnSight && !Type.admiral && !BonusHunter;

        bool OnSight => Type != null && Type.aggressive && Type.structure;

        /// <summary>The sea-monster faction rule, target-side: a monster may
        /// pick this ship only when the server's TargetFilter allows the pair
        /// (the owner's own monster crew is spared). No filter = faction peace.</summary>
        bool MayTarget(ShipHullHealth h)
        {
            // The faction filter is checked first and applies to every NPC type. Passive types
            // additionally need a player attacker that is still within the grudge window.
            if (TargetFilter != null && _hull != null && !TargetFilter(_hull, h)) return false;
            if (!Passive) return true;
            var net = h.NetworkObject;
            return net != null && net.IsPlayerObject && _hull != null
                && _hull.AttackedBy(net.OwnerClientId, GrudgeSeconds);
        }

        void Acquire()
        {
            // Keep the locked target while it is still valid.
            if (_target != null)
            {
                var lockedHull = _target.GetComponent<ShipHullHealth>();
                // A locked target is dropped once it sinks, turns stealthed or fails the filter.
                // The nearest-ship search then runs again in the same call.
                if (lockedHull == null || lockedHull.IsSunk
                    || ShipLoadout.IsStealthed(lockedHull)
                    || !MayTarget(lockedHull)) _target = null;
                else return;
            }
            // The nearest armed ship wins: within AggroRange, or at any range
            // while this NPC carries a bonus.
            float range = BonusHunter ? float.MaxValue : AggroRange;
            ShipHullHealth best = null;
            // This scans every hull in the scene each time it is called. Ships without a cannon
            // battery are never chosen.
            foreach (var h in UnityEngine.Object.FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.gameObject == gameObject || h.IsSunk) continue;
                if (ShipLoadout.IsStealthed(h)) continue; // stealthed ships are ignored
                if (h.GetComponent<ShipCannonBattery>() == null) continue;
                if (h.NetworkObject != null && !HuntsCaptain(h.NetworkObject.OwnerClientId)) continue;
                if (!MayTarget(h)) continue;
                float d = Vector3.Distance(transform.position, h.transform.position);
                // The range shrinks to each closer hit, so the loop keeps the nearest valid ship
                // that is strictly inside the starting range.
                if (d < range) { range = d; best = h; }
            }
            _target = best != null ? best.transform : null;
        }
    }
}
