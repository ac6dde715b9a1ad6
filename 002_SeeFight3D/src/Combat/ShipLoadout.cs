/*
 * Keeps each ship's item stock, cooldowns, timed buffs, loaded ammunition, boarding and bonus-map
 * runs in network lists and variables that only the server writes and every client reads. Client
 * entry points such as Use, SelectAmmo, Board, Repair and LeaveBonus become rate-limited server
 * RPCs that reach the Server* methods; when the object is not spawned they call those methods
 * directly. Combat code reads stat multipliers built from the active entries of _buffEnd, and
 * FireAmmo, SpendToggles and ServerConsume spend stock as shots and hits happen. A bonus run goes
 * from a 15-second enter countdown to claiming a slot in the static ArenaOwner table, then the
 * sail-in, waves driven from Update, and ServerBonusStop. Players hear about results through
 * notice RPCs aimed at the owner and through broadcast effect RPCs that do nothing in batch mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SeeFight3D.Balance;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Net.Security;
using SeeFight3D.World.Maps;
using UnityEngine;
using Unity.Netcode;

namespace SeeFight3D.Combat
{
    // A ship's inventory and consumables, with the server holding it all so
    // nobody can fake a stock. The player picks an ammunition; his shots
    // spend it, and when it runs out he drops to whatever he has.
    // Consumables are spent on their own button, on a cooldown.
    [RequireComponent(typeof(NetworkObject))]
    public sealed class ShipLoadout : NetworkBehaviour
    {
        /// <summary>
        /// Cached in Awake; most server paths return at once when it is null or the hull is sunk.
        /// </summary>
        ShipHullHealth _hull;
        /// <summary>
        /// Read by the spirit tonic branch of ServerUse, which refuses when it is missing.
        /// </summary>
        ShipResource _resource;
        /// <summary>
        /// Stays true while ServerTeleportTo waits out its delay, so a second compass use is
        /// refused instead of starting another teleport.
        /// </summary>
        bool _teleporting;
        /// <summary>
        /// Time.time at which an R repair began; Update ends the repair as soon as the hull's last
        /// attack or hit time is later than this.
        /// </summary>
        float _repairStartedAt;
        /// <summary>
        /// Seconds without being attacked or hit that ServerRepair needs before it starts. For
        /// example, a hit 1.2 s ago leaves 1.8 s, shown as "can start in 2 s".
        /// </summary>
        const float RepairUnderFireLock = 3f;
        /// <summary>
        /// Time.time before which ServerFallbackAmmo keeps quiet about having no ammunition; each
        /// notice pushes it 6 s ahead.
        /// </summary>
        float _noAmmoNoticeAt;
        /// <summary>
        /// The run's definition on the server; null outside a run, and the tick and wave spawner do
        /// nothing while it is null.
        /// </summary>
        BonusMaps.Def _bonusDef;
        /// <summary>
        /// The claimed slot's region offset; the sail-in point and every wave spawn are placed
        /// relative to it.
        /// </summary>
        Vector3 _bonusCentre;
        /// <summary>
        /// Zero means no pause between waves is pending; otherwise the server time at which
        /// ServerBonusTick spawns the next wave.
        /// </summary>
        double _bonusNextWaveAt;
        /// <summary>
        /// True while a BonusCountdown coroutine runs; it blocks a second enter or leave and pauses
        /// ServerBonusTick.
        /// </summary>
        bool _bonusCounting;

        /// <summary>
        /// Set in OnNetworkSpawn on the owning instance, and cleared on despawn only if it still
        /// points here.
        /// </summary>
        public static ShipLoadout Local { get; private set; }

        // Raised when something went wrong or turned out, so the player knows why
        // nothing happened instead of guessing (bool = good news).
        public static event Action<string, bool> LocalNotice;

        // The bonus run as every client sees it
        public int BonusSlot          => _bonusSlot.Value;
        public int BonusMapItem       => _bonusMap.Value;
        public int BonusWave          => _bonusWave.Value;
        public int BonusLeft          => _bonusLeft.Value;
        public int BonusCountdownKind => _bonusCountKind.Value;
        /// <summary>
        /// Kind 1 is an enter countdown, 2 a leave countdown, 0 none. The time left is clamped at
        /// zero, so with the end at 120.0 and Now at 112.5 this gives 7.5, and once past the end it
        /// gives 0.
        /// </summary>
        public float BonusCountdownLeft => _bonusCountKind.Value != 0
            ? Mathf.Max(0f, (float)(_bonusCountEnd.Value - Now)) : 0f;

        /// <summary>
        /// Nothing is sent while the object is not spawned, so leaving has no offline path.
        /// </summary>
        public void LeaveBonus()
        {
            if (IsSpawned) LeaveBonusServerRpc();
        }

        [ServerRpc]
        void LeaveBonusServerRpc()
        {
            // Index 0 only passes the range check; the rate is 2 per second with a burst of 4.
            // ServerBonusLeave itself ignores the call when no run is active or a countdown is
            // already running.
            if (Ok("bonusleave", 2f, 4f, 0)) ServerBonusLeave();
        }

        // Developer tools, only on a server started with --dev-cheats
        public void DevBonusClearWave()
        {
            if (IsSpawned) DevBonusClearWaveServerRpc();
        }

        [ServerRpc]
        void DevBonusClearWaveServerRpc()
        {
            // Needs both the rate limit and a server process started with the --dev-cheats
            // argument.
            if (!Ok("devbonus", 2f, 4f, 0) || !ProfileArgs.Has("--dev-cheats")) return;
            // Loops over a copy of _bonusNpcs and asks each living hull for one more than its
            // remaining Hp, credited to this owner, so the wave counts as cleared by the next
            // ServerBonusTick.
            foreach (var n in new List<ShipHullHealth>(_bonusNpcs))
                if (n != null && !n.IsSunk) n.ApplyDamage(n.Hp + 1f, OwnerClientId);
        }

        public void DevCombatAudit()
        {
            // Only the owning client may ask, and only while spawned.
            if (IsSpawned && IsOwner) DevCombatAuditServerRpc();
        }

        /// <summary>
        /// Written on the owner client by AuditClientRpc, which all three audits share;
        /// DebugClearAuditReport resets it to null.
        /// </summary>
        public string DebugAuditReport { get; private set; }

        // Switches every self item on in turn and checks that each stat moves by
        // exactly what the catalogue says, then puts everything back.
        [ServerRpc]
        void DevCombatAuditServerRpc()
        {
            // Rate 5 per second, burst 2; the self audit also needs its own hull because it probes
            // it with real hits.
            if (!Ok("devaudit", 5f, 2f, 0) || !ProfileArgs.Has("--dev-cheats") || _hull == null) return;
            // Saves every buff end and every count, then clears all buffs, so each item is
            // measured alone against a baseline with nothing running.
            var savedBuffs = new List<double>();
            for (int k = 0; k < _buffEnd.Count; k++) savedBuffs.Add(_buffEnd[k]);
            var savedCounts = new List<int>();
            for (int k = 0; k < _counts.Count; k++) savedCounts.Add(_counts[k]);
            for (int k = 0; k < _buffEnd.Count; k++) _buffEnd[k] = 0;

            // Baselines read with no buff active; each check below compares the stat with one item
            // on against these values.
            float dmg = DamageMultiplier, taken = IncomingDamageMultiplier, range = RangeMultiplier;
            float hit = HitBonus, crit = CritChanceBonus, critDmg = CritDamageBonus;
            float speed = SpeedMultiplier, xp = XpMultiplier, elp = ElpMultiplier;
            float repair = RepairMultiplier, voodoo = VoodooMultiplier;
            int items = 0, hits = 0;
            var bad = new StringBuilder();
            // Tolerance 0.001; a mismatch is appended with the item name, the stat, what was
            // measured and what the catalogue gives.
            void Check(LoadoutEntry e, string stat, float got, float want)
            {
                if (Mathf.Abs(got - want) > 0.001f)
                    bad.Append($"{e.Name}: {stat} {got:0.###} want {want:0.###}; ");
            }
            // Starts at index 30, where ServerUse begins handing items to ServerUseAction, and is
            // bounded by both the catalogue and the synced list.
            for (int i = 30; i < LoadoutCatalog.All.Length && i < _buffEnd.Count; i++)
            {
                var e = LoadoutCatalog.All[i];
                // Only self-targeted items that are toggles or have a duration; retired, locked
                // and stealth items are skipped.
                if (e.Target != ActionTarget.Self || !(e.Toggle || e.Duration > 0f)) continue;
                if (e.Retired || e.Locked || e.Stealth) continue;
                // An end 10,000,000 s ahead makes the buff active for the checks, the same
                // far-future value that switched-on toggles use.
                _buffEnd[i] = Now + 10000000;
                items++;
                // Multiplicative stats are compared as a ratio to the baseline, additive ones as a
                // difference. With a baseline damage of 1.0 and an item DamageMul of 1.2, 1.2 /
                // 1.0 gives 1.2 and passes.
                Check(e, "damage x", DamageMultiplier / dmg, e.DamageMul);
                Check(e, "taken x", IncomingDamageMultiplier / taken, e.TakenMul);
                Check(e, "range x", RangeMultiplier / range, e.RangeMul);
                Check(e, "hit +", HitBonus - hit, e.HitBonus);
                Check(e, "crit +", CritChanceBonus - crit, e.CritChance);
                Check(e, "crit dmg +", CritDamageBonus - critDmg, e.CritDamage);
                Check(e, "speed x", SpeedMultiplier / speed, e.SpeedMul);
                Check(e, "xp x", XpMultiplier / xp, e.XpMul);
                Check(e, "elite x", ElpMultiplier / elp, e.ElpMul);
                Check(e, "repair x", RepairMultiplier / repair, e.RepairMul);
                Check(e, "voodoo x", VoodooMultiplier / voodoo, e.VpMul);
                // An item that changes damage taken also gets a real 1,000 hit on its own hull.
                // With TakenMul 0.8 and a baseline of 1.0 it expects 800; the Heal then gives back
                // exactly the Hp lost.
                if (e.TakenMul != 1f && !_hull.IsSunk)
                {
                    float hp = _hull.Hp;
                    // The attacker id ulong.MaxValue is not the owner's client id.
                    float got = _hull.ApplyDamage(1000f, ulong.MaxValue);
                    hits++;
                    Check(e, "test hit", got, 1000f * e.TakenMul * taken);
                    _hull.Heal(Mathf.Max(0f, hp - _hull.Hp));
                }
                // The item is switched off again before the next one so the items never combine.
                _buffEnd[i] = 0;
            }
            // Restores the saved buff ends and counts, bounded by both lists' lengths.
            for (int k = 0; k < _buffEnd.Count && k < savedBuffs.Count; k++) _buffEnd[k] = savedBuffs[k];
            for (int k = 0; k < _counts.Count && k < savedCounts.Count; k++) _counts[k] = savedCounts[k];

            // Reads as, for example, "12 items, 3 test hits, all match", or lists each mismatch
            // after "MISMATCH".
            string report = $"{items} items, {hits} test hits, {(bad.Length == 0 ? "all match" : "MISMATCH " + bad)}";
            Debug.Log("[SeeFight3D] Combat audit: " + report);
            // Sent to the owning client alone through TargetClientIds.
            AuditClientRpc(report, new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            });
        }

        [ClientRpc]
        void AuditClientRpc(string report, ClientRpcParams rpcParams = default)
        {
            DebugAuditReport = report;
        }

        public void DevVoodooDoomCheck()
        {
            if (IsSpawned && IsOwner) DevVoodooDoomCheckServerRpc();
        }

        // A 1,000 hit with 40% piercing must split 600 shield / 400 hull; a plain
        // one must land on the shield alone.
        [ServerRpc]
        void DevVoodooDoomCheckServerRpc()
        {
            if (!Ok("devdoom", 2f, 2f, 0) || !ProfileArgs.Has("--dev-cheats") ||
                _hull == null || _hull.VpMax < 2000f) return;
            // Needs a shield max of at least 2,000 so both 1,000 hits land inside a full shield.
            float hp0 = _hull.Hp;
            // Adds a whole VpMax worth of shield before each hit, and vp0 is read after the
            // top-up, so the difference measures only the hit.
            _hull.ServerAddVoodoo(_hull.VpMax);
            float vp0 = _hull.Vp;
            // The third argument is the piercing share: with 0.4 the expected split is 600 on the
            // shield and 400 on the hull.
            _hull.ApplyDamage(1000f, ulong.MaxValue, 0.4f);
            float doomShield = vp0 - _hull.Vp;
            float doomHull = hp0 - _hull.Hp;
            // Heals back what the hull lost so the plain hit starts from the same hull.
            _hull.Heal(doomHull);
            _hull.ServerAddVoodoo(_hull.VpMax);
            float vp1 = _hull.Vp;
            float hp1 = _hull.Hp;
            _hull.ApplyDamage(1000f, ulong.MaxValue);
            float plainShield = vp1 - _hull.Vp;
            float plainHull = hp1 - _hull.Hp;
            _hull.Heal(plainHull);
            _hull.ServerAddVoodoo(_hull.VpMax);
            // Each figure must be within 1 point: 600/400 for the piercing hit, and 1,000 on the
            // shield with under 1 on the hull for the plain one.
            bool match = Mathf.Abs(doomShield - 600f) < 1f && Mathf.Abs(doomHull - 400f) < 1f &&
                         Mathf.Abs(plainShield - 1000f) < 1f && plainHull < 1f;
            AuditClientRpc($"doom: shield -{doomShield:0} hull -{doomHull:0}; plain: shield -{plainShield:0} hull -{plainHull:0} -> {(match ? "all match" : "MISMATCH")}",
                new ClientRpcParams
                {
                    Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
                });
        }

        public void DebugClearAuditReport() => DebugAuditReport = null;

        public void DevTargetAudit(ulong targetId)
        {
            if (IsSpawned && IsOwner) DevTargetAuditServerRpc(targetId);
        }

        [ServerRpc]
        void DevTargetAuditServerRpc(ulong targetId)
        {
            if (!Ok("devaudit2", 5f, 2f, 0) || !ProfileArgs.Has("--dev-cheats")) return;
            // The target is looked up by network id on the server; a missing entry ends the
            // request quietly.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out var obj) || obj == null) return;
            var h = obj.GetComponent<ShipHullHealth>();
            // Refuses sunk and player ships; the audit runs as a coroutine because the ammunition
            // part has to wait out damage ticks.
            if (h == null || h.IsSunk || h.IsPlayerShip) return;
            Debug.Log("[SeeFight3D] Target audit started on " + h.name);
            StartCoroutine(TargetAudit(h, targetId));
        }

        // Fires every enemy item and every after-hit ammunition at one NPC and
        // compares what it took with the catalogue.
        System.Collections.IEnumerator TargetAudit(ShipHullHealth t, ulong targetId)
        {
            NpcShipCombat npc = null;
            // Hull and shield counted as one number, so damage landing on either shows up as a
            // drop.
            float Pool() => t.Hp + t.Vp;
            // Puts the target back to a known state before each item: vulnerability and hex
            // cleared, shield topped up, hull healed to full.
            void Restore()
            {
                t.DevClearVulnerability();
                if (npc != null) npc.DevClearHex();
                t.ServerAddVoodoo(1e6f);
                t.Heal(t.MaxHp);
            }

            var bad = new StringBuilder();
            var ok = new StringBuilder();
            int checkedCount = 0;
            // Saves and clears this ship's own buffs, so DamageMultiplier is 1 and rocket damage
            // can be compared with the catalogue directly.
            var savedBuffs = new List<double>();
            for (int k = 0; k < _buffEnd.Count; k++)
            {
                savedBuffs.Add(_buffEnd[k]);
                _buffEnd[k] = 0;
            }
            // The target's shield max and current value are kept so they can be put back when the
            // audit ends.
            float vpMax = t.VpMax;
            float vp = t.Vp;
            // Raises the shield max to 1e6 and fills it, so the audit's hits are absorbed and the
            // target stays afloat through every item.
            t.ServerSetVoodoo(1e6f, 0f);
            t.ServerAddVoodoo(1e6f);
            npc = t.GetComponent<NpcShipCombat>();

            // First pass: enemy roster items from index 30, skipping retired, locked and
            // admin-only ones, and stopping once the target is gone or sunk.
            for (int i = 30; i < LoadoutCatalog.All.Length; i++)
            {
                var e = LoadoutCatalog.All[i];
                if (e.Target != ActionTarget.Enemy || e.Retired || e.Locked || e.AdminOnly) continue;
                if (t == null || t.IsSunk) break;
                Restore();
                checkedCount++;
                float before = Pool();
                // Goes through the same ServerUseAction as real use, so range and target rules
                // apply. That method never touches stock, so the audit spends nothing; a refusal
                // is recorded with the distance.
                if (!ServerUseAction(i, e, targetId))
                {
                    bad.Append($"{e.Name}: refused (range {e.Range:0} m, at {Vector3.Distance(transform.position, t.transform.position):0} m); ");
                    continue;
                }
                float dealt = before - Pool();
                // Damage items must take within 1 point of RocketDamage, and items without damage
                // must take less than 0.5.
                if (e.RocketDamage > 0f && Mathf.Abs(dealt - e.RocketDamage) > 1f)
                    bad.Append($"{e.Name}: hit {dealt:0.#} want {e.RocketDamage:0}; ");
                if (e.RocketDamage <= 0f && dealt > 0.5f)
                    bad.Append($"{e.Name}: dealt {dealt:0.#}, should deal none; ");
                // A timed vulnerability is probed with a 1,000 hit: TargetTakenMul 1.25 expects
                // 1,250 taken.
                if (e.Duration > 0f && e.TargetTakenMul != 1f)
                {
                    float p = Pool();
                    t.ApplyDamage(1000f, OwnerClientId);
                    float took = p - Pool();
                    if (Mathf.Abs(took - 1000f * e.TargetTakenMul) > 1f)
                        bad.Append($"{e.Name}: 1,000 hit took {took:0.#} want {1000f * e.TargetTakenMul:0.#}; ");
                }
                // The NPC's hex must match the catalogue: slow clamped to 0..1, reload multiplier
                // raised to at least 1, stun exactly equal.
                if (npc != null && e.Duration > 0f &&
                    (e.TargetSlow < 1f || e.TargetReloadMul != 1f || e.TargetStun))
                {
                    var hex = npc.DebugHex;
                    if (Mathf.Abs(hex.Item1 - Mathf.Clamp01(e.TargetSlow)) > 0.001f ||
                        Mathf.Abs(hex.Item2 - Mathf.Max(1f, e.TargetReloadMul)) > 0.001f ||
                        hex.Item3 != e.TargetStun)
                        bad.Append($"{e.Name}: hex slow {hex.Item1:0.##} reload {hex.Item2:0.##} stun {hex.Item3}, want {e.TargetSlow:0.##} / {e.TargetReloadMul:0.##} / {e.TargetStun}; ");
                }
                ok.Append(e.Name + " ok; ");
                // One item per frame, so the effect RPCs and the log do not all land in a single
                // frame.
                yield return null;
            }

            // Second pass: ammunition that burns or has damage-over-time ticks.
            for (int i = 0; i < LoadoutCatalog.All.Length; i++)
            {
                var e = LoadoutCatalog.All[i];
                if (e.Category != LoadoutCategory.Ammunition || e.Retired || e.Locked) continue;
                if (!e.Burns && (e.DotTicks <= 0 || !(e.DotDamage > 0f))) continue;
                if (t == null || t.IsSunk) break;
                Restore();
                // Removing the burn record makes StartBurn begin a fresh coroutine. The 1.2 s wait
                // lets an older burn's last pending tick land before the measurement starts.
                _burning.Remove(t);
                yield return new WaitForSeconds(1.2f);
                checkedCount++;
                float before = Pool();
                // Two hits, so each DoT tick is doubled, matching the expected figure below.
                ServerApplyAmmoEffects(t, i, 2);
                // The window is ticks × interval plus 0.4 s, or 3.3 s for a burn alone. For
                // example, 4 ticks at 0.5 s wait 2.4 s.
                float wait = e.DotTicks > 0 ? e.DotTicks * e.DotInterval + 0.4f : 3.3f;
                Debug.Log($"[SeeFight3D] Target audit: {e.Name} effects, {wait:0.#} s");
                yield return new WaitForSeconds(wait);
                if (t == null) break;
                float got = before - Pool();
                // The expected figure is DotDamage × 2 hits × ticks, plus 45 for a burn (15 per 1
                // s tick, three ticks inside 3.3 s). For example, 10 per tick over 4 ticks gives
                // 80.
                float want = (e.DotTicks > 0 ? e.DotDamage * 2f * e.DotTicks : 0f) + (e.Burns ? 45f : 0f);
                // Anything from 0.66 to 1.67 of the expected figure passes, which absorbs frame
                // timing at the window's edges.
                if (got < want * 0.66f || got > want * 1.67f)
                    bad.Append($"{e.Name}: after-hit damage {got:0} in {wait:0.#} s, about {want:0} expected; ");
                else
                    ok.Append($"{e.Name} {got:0} ok; ");
                _burning.Remove(t);
            }

            // Skipped if the target was destroyed during the waits.
            if (t != null)
            {
                Restore();
                // Puts the shield max back, then adds the difference needed to return to the saved
                // shield value.
                t.ServerSetVoodoo(vpMax, 0f);
                t.ServerAddVoodoo(vp - t.Vp);
            }
            // Only buffs are restored here, since this audit spends no stock.
            for (int k = 0; k < _buffEnd.Count && k < savedBuffs.Count; k++) _buffEnd[k] = savedBuffs[k];
            string report = $"targets: {checkedCount} checked, {(bad.Length == 0 ? "all match" : "MISMATCH " + bad)}";
            Debug.Log("[SeeFight3D] Target audit: " + report + " | " + ok);
            AuditClientRpc(report, new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            });
        }

        /// <summary>
        /// A fraction added into SpeedMultiplier as (1 + bonus).
        /// </summary>
        public float SailBonus => _sailBonus.Value;

        public void ServerSetSailBonus(float v)
        {
            // Ignored on clients; negative values are stored as 0.
            if (IsServer) _sailBonus.Value = Mathf.Max(0f, v);
        }

        /// <summary>
        /// Repairing and PassiveRepairing both read the same mending flag.
        /// </summary>
        public bool Repairing         => _mending.Value;
        public bool RepairWhileMoving => CrewS.RepairWhileMoving;
        public bool PassiveRepairing  => _mending.Value;

        /// <summary>
        /// Server time while spawned, local time otherwise. Every cooldown and buff end in this
        /// class is stored in this clock and compared against it.
        /// </summary>
        public double Now => IsSpawned && NetworkManager != null
            ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

        // What's loaded for a volley, chosen by the player and shown when firing.
        public int SelectedAmmo       => _ammo.Value;
        public int SelectedRepairAmmo => _repairAmmo.Value;
        public int SelectedHarpoon    => _harpoon.Value;

        // The harpoon to throw at a sea monster. Prefers the loaded one; otherwise
        // takes one from the hold, gold-priced before the rest and the weakest
        // first; returns its index, or -1.
        public int ServerHarpoonToThrow()
        {
            // The loaded harpoon wins whenever it is still in stock.
            if (Has(_harpoon.Value) && LoadoutCatalog.IsHarpoon(_harpoon.Value))
                return _harpoon.Value;
            // best stays -1 until the first harpoon in stock is found, which then becomes the one
            // to beat.
            int best = -1;
            for (int i = 0; i < LoadoutCatalog.All.Length; i++)
            {
                if (!LoadoutCatalog.IsHarpoon(i) || !Has(i)) continue;
                var e = LoadoutCatalog.All[i];
                if (best < 0) { best = i; continue; }
                var cur = LoadoutCatalog.All[best];
                // A gold-priced harpoon beats one that is not; between two of the same kind the
                // lower HarpoonDamage wins, and a tie keeps the earlier index. Gold 40 beats pearl
                // 20; gold 30 beats gold 40.
                bool better = (e.PriceCurrency == Currency.Gold) != (cur.PriceCurrency == Currency.Gold)
                    ? e.PriceCurrency == Currency.Gold            // gold before pearls
                    : e.HarpoonDamage < cur.HarpoonDamage;        // then the weaker one
                if (better) best = i;
            }
            // The pick is loaded into _harpoon, so the next throw prefers it without searching
            // again.
            if (best >= 0) { _harpoon.Value = (byte)best; Notice(LoadoutCatalog.All[best].Name + " loaded", false); }
            return best;
        }

        /// <summary>
        /// An out-of-range index reads as 0 rather than throwing.
        /// </summary>
        public int Count(int i)    => i >= 0 && i < _counts.Count ? _counts[i] : 0;
        public bool Has(int i)     => IsUnlimited(i) || Count(i) > 0;
        /// <summary>
        /// Unlimited comes either from the catalogue flag or from admin stock; admin stock does not
        /// cover locked or retired items.
        /// </summary>
        public bool IsUnlimited(int i) => i >= 0 && i < LoadoutCatalog.All.Length &&
                                          (LoadoutCatalog.All[i].Unlimited ||
                                           (_adminStock.Value && !LoadoutCatalog.All[i].Locked &&
                                            !LoadoutCatalog.All[i].Retired));
        public bool AdminStock => _adminStock.Value;         // the Captain's Log can say why

        /// <summary>
        /// Seconds left, floored at 0; an index outside the list reads as 0 as well.
        /// </summary>
        public float CooldownLeft(int i) => i >= 0 && i < _cooldownEnd.Count
            ? Mathf.Max(0f, (float)(_cooldownEnd[i] - Now)) : 0f;
        public float BuffLeft(int i) => i >= 0 && i < _buffEnd.Count
            ? Mathf.Max(0f, (float)(_buffEnd[i] - Now)) : 0f;
        public bool BuffActive(int i) => BuffLeft(i) > 0f;

        // Invisible to detection while either stealth item runs. A ghost shows
        // no hull pips and is in no red arcs.
        public bool Stealthed => BuffActive(LoadoutCatalog.TortugaLight) || BuffActive(LoadoutCatalog.AdminTortugaLight);

        // True while the given hull is a ghost to its hunters.
        public static bool IsStealthed(ShipHullHealth h)
        {
            // Null hulls and hulls without a loadout count as visible.
            if (h == null) return false;
            var l = h.GetComponent<ShipLoadout>();
            return l != null && l.Stealthed;
        }
        /// <summary>
        /// Seconds left against Now, floored at 0.
        /// </summary>
        public float RepairLeft        => Mathf.Max(0f, (float)(_repairEnd.Value - Now));
        public float RepairCooldownLeft => Mathf.Max(0f, (float)(_repairCooldownEnd.Value - Now));
        public float BoardCooldownLeft => Mathf.Max(0f, (float)(_boardCooldownEnd.Value - Now));

        // How many stacks of this item are running (a second copy of Rum raises
        // Damage further), 1 for an item that never stacks
        int Stacks(int i) => _stacks.TryGetValue(i, out int n) ? Mathf.Max(1, n) : 1;

        /// <summary>
        /// The product of each active buff's factor raised to its stack count; factors equal to 1
        /// are skipped. An item at 1.1 with 2 stacks and another at 1.2 give 1.1² × 1.2 = 1.452.
        /// </summary>
        float Mul(Func<LoadoutEntry, float> f)
        {
            float m = 1f;
            for (int i = 0; i < _buffEnd.Count && i < LoadoutCatalog.All.Length; i++)
                if (BuffActive(i)) { float x = f(LoadoutCatalog.All[i]); if (x != 1f) m *= Mathf.Pow(x, Stacks(i)); }
            return m;
        }
        /// <summary>
        /// The sum of each active buff's value times its stacks: 0.05 at 3 stacks adds 0.15.
        /// </summary>
        float Sum(Func<LoadoutEntry, float> f)
        {
            float s = 0f;
            for (int i = 0; i < _buffEnd.Count && i < LoadoutCatalog.All.Length; i++)
                if (BuffActive(i)) s += f(LoadoutCatalog.All[i]) * Stacks(i);
            return s;
        }
        /// <summary>
        /// These read _buffEnd through BuffActive, so they work on clients too, with the times
        /// synced from the server.
        /// </summary>
        public float DamageMultiplier        => Mul(e => e.DamageMul);
        public float IncomingDamageMultiplier => Mul(e => e.TakenMul);

        // The captain's training (captain stats).
        CrewStats CrewS
        {
            // Without a CaptainProfile the crew counts as CrewStats.None.
            get { var p = GetComponent<CaptainProfile>(); return p != null ? p.Crew : CrewStats.None; }
        }

        /// <summary>
        /// Buffs, crew percent and sail bonus multiply together: buffs 1.1, crew 10 % and sail 0.05
        /// give 1.1 × 1.1 × 1.05 = 1.2705.
        /// </summary>
        public float SpeedMultiplier         => Mul(e => e.SpeedMul)
                                              * (1f + CrewS.SpeedPct / 100f) * (1f + _sailBonus.Value);
        /// <summary>
        /// Crew XP percent multiplies onto the buff product the same way.
        /// </summary>
        public float XpMultiplier            => Mul(e => e.XpMul) * (1f + CrewS.XpPct / 100f);
        public float ElpMultiplier           => Mul(e => e.ElpMul);
        public float VoodooMultiplier        => Mul(e => e.VpMul);
        public float RepairMultiplier        => Mul(e => e.RepairMul);
        public float RangeMultiplier         => Mul(e => e.RangeMul);
        /// <summary>
        /// Additive: buff sum plus crew percent / 100, so 0.05 from buffs and 5 % crew give 0.10.
        /// </summary>
        public float HitBonus                => Sum(e => e.HitBonus) + CrewS.HitPct / 100f;
        public float CritChanceBonus         => Sum(e => e.CritChance);
        public float CritDamageBonus         => Sum(e => e.CritDamage) + CrewS.CritDamagePct / 100f;
        /// <summary>
        /// True only for toggle items that are currently switched on.
        /// </summary>
        public bool ToggleOn(int i)          => i >= 0 && i < LoadoutCatalog.All.Length
                                                && LoadoutCatalog.All[i].Toggle && BuffActive(i);

        // The switched-on item to spend at this moment, else a running damage
        // buff for a volley. Returns -1 when there is nothing to spend.
        public int ActiveCombatItem(bool attack)
        {
            // Holds the first damage buff seen while no toggle has matched yet.
            int damage = -1;
            for (int i = 0; i < _buffEnd.Count && i < LoadoutCatalog.All.Length; i++)
            {
                if (!BuffActive(i)) continue;
                var e = LoadoutCatalog.All[i];
                // The first active toggle matching the situation (OnVolley when attacking, OnHit
                // otherwise), in index order, returns at once. When not attacking, timed buffs are
                // ignored.
                if (e.Toggle)
                {
                    if (attack ? e.OnVolley : e.OnHit) return i;
                }
                else if (attack && damage < 0 && e.DamageMul > 1f)
                    damage = i;
            }
            // -1 when neither a matching toggle nor a running damage-raising buff exists.
            return damage;
        }

        void Awake()
        {
            // Both components are looked up once; later code checks them for null rather than
            // looking them up again.
            _hull = GetComponent<ShipHullHealth>();
            _resource = GetComponent<ShipResource>();
        }

        public override void OnNetworkSpawn()
        {
            // Effects need graphics, so a batch-mode process skips them.
            if (!Application.isBatchMode)
            {
                // Plays the repair effect each time mending turns on; the next line covers a
                // repair already running when this copy spawns.
                _mending.OnValueChanged += (_, now) => { if (now && ItemFx.Available) ItemFx.Ensure().Repair(transform, this); };
                if (_mending.Value && ItemFx.Available) ItemFx.Ensure().Repair(transform, this);
            }
            // Clients open and close the bonus terrain from the replicated slot and map; the
            // server does this itself in ServerBonusBegin and ServerBonusStop.
            if (!IsServer)
            {
                // A client opens the instance its ship is told of, as the server does, and closes
                // it when the slot goes back to -1.
                _bonusMap.OnValueChanged += (_, __) => ClientBonusOpen();
                // When the slot falls back below 0, the previous slot number is the one to close.
                _bonusSlot.OnValueChanged += (was, now) => { if (now < 0) BonusInstances.Close(was); else ClientBonusOpen(); };
            }
            if (IsServer)
            {
                // One entry per catalogue item at its StartCount, so every list index matches
                // LoadoutCatalog.All; ServerLoadFrom later overwrites the counts from the profile.
                _counts.Clear(); _cooldownEnd.Clear(); _buffEnd.Clear();
                foreach (var e in LoadoutCatalog.All)
                {
                    _counts.Add(e.StartCount);
                    _cooldownEnd.Add(0);
                    _buffEnd.Add(0);
                }
                _ammo.Value = 0;
            }
            // Hooks the server-wide damage event so this captain's attacks on other hulls can end
            // his stealth.
            if (IsServer) ShipHullHealth.ServerDamaged += OnAnyDamage;
            if (IsOwner) Local = this;
            // ItemAuras is added once, on processes that have graphics.
            if (!Application.isBatchMode && GetComponent<ItemAuras>() == null)
                gameObject.AddComponent<ItemAuras>();
        }

        void ClientBonusOpen()
        {
            // Opens only when both slot and map are set, so whichever of the two values arrives
            // second does the opening.
            if (_bonusSlot.Value >= 0 && _bonusMap.Value != 0)
                BonusInstances.Open(_bonusSlot.Value, BonusMaps.MapOf(BonusMaps.ByItem(_bonusMap.Value)));
        }

        public override void OnNetworkDespawn()
        {
            // The damage hook is removed first so a despawned loadout no longer reacts.
            if (IsServer) ShipHullHealth.ServerDamaged -= OnAnyDamage;
            // A running or counting-down run is stopped without a message, which despawns its NPCs
            // and frees its slot.
            if (IsServer && (_bonusMap.Value != 0 || _bonusArena >= 0))
                ServerBonusStop(null, false);               // released with the ship
            // Forced release frees a slot held while sailing out, even inside the arena.
            if (IsServer) ServerReleaseHeldSlot(true);      // a slot never lingers past the ship
            if (Local == this) Local = null;
        }

        public void SelectAmmo(int i)
        {
            // A non-ammunition index is dropped on the client before any RPC; the server checks
            // again.
            if (!LoadoutCatalog.IsAmmo(i)) return;
            if (IsSpawned) SelectAmmoServerRpc(i);
            else           ServerSelectAmmo(i);
        }

        public void Use(int i)
        {
            // Indexes outside the catalogue are ignored before any lookup.
            if (i < 0 || i >= LoadoutCatalog.All.Length) return;
            // A Teleport Compass takes a destination: pick a map on the sea chart
            if (LoadoutCatalog.All[i].TeleportDelay > 0f && !Application.isBatchMode && SeaWorld.Active)
            {
                // Cooldown and stock are checked locally for the compass so the player is told at
                // once instead of picking a map for nothing; the server checks both again.
                if (CooldownLeft(i) > 0f)
                { LocalNotice?.Invoke($"{LoadoutCatalog.All[i].Name}: ready in {Mathf.CeilToInt(CooldownLeft(i))} s", false); return; }
                if (!Has(i))
                { LocalNotice?.Invoke($"No {LoadoutCatalog.All[i].Name} left", false); return; }
                // The chart callback sends the chosen region; a negative result means nothing was
                // picked.
                UI.SeaChart.PickDestination(r =>
                {
                    if (r >= 0) UseTeleport(r);
                });
                return;
            }
            // An ally item (Heal Shot, Rations, Grog) heals/boosts another captain.
            ulong target = LoadoutCatalog.All[i].Target == ActionTarget.Ally ? FriendId() : TargetId();
            // Ally items send the selected friend's id, all others the current target's;
            // ulong.MaxValue stands for no selection.
            if (IsSpawned) UseServerRpc(i, target);
            else           ServerUse(i, target);
        }

        // The Teleport Compass with a chosen destination (sea chart click)
        public void UseTeleport(int region)
        {
            // The region index travels in the target-id argument; negative values become region 0.
            int item = LoadoutCatalog.TeleportCompass;
            if (IsSpawned) UseServerRpc(item, (ulong)Mathf.Max(0, region));
            else ServerUse(item, (ulong)Mathf.Max(0, region));
        }

        // Throw your ship at the selected enemy and take it for your captain.
        public void Board()
        {
            // Boarding uses the current target; the server decides reach, cost and outcome.
            ulong target = TargetId();
            if (IsSpawned) BoardServerRpc(target);
            else           ServerBoard(target);
        }

        public void Repair()
        {
            if (IsSpawned) RepairServerRpc();
            else           ServerRepair();
        }

        // The friendly ship this captain has selected, as a network id the server
        // can find; the server checks it may be helped (ResolveAlly).
        ulong FriendId()
        {
            // ulong.MaxValue when there is no targeting component, no friend, or no network
            // object.
            var f = GetComponent<ShipTargeting>()?.Friend;
            return f != null && f.NetworkObject != null ? f.NetworkObject.NetworkObjectId : ulong.MaxValue;
        }

        ulong TargetId()
        {
            // Refresh comes before Current so a mark clicked this frame is the one sent.
            var t = GetComponent<ShipTargeting>();
            // make sure a just-clicked mark resolves before we read it
            t?.Refresh();
            var cur = t != null ? t.Current : null;
            return cur != null && cur.NetworkObject != null
                ? cur.NetworkObject.NetworkObjectId : ulong.MaxValue;
        }

        /// <summary>
        /// Per client and per key rate limit with a burst allowance. An index outside the catalogue
        /// is refused and also counted as a strike.
        /// </summary>
        bool Ok(string key, float rate, float burst, int index = 0)
        {
            if (!PacketGuard.Allow(OwnerClientId, key, rate, burst)) return false;
            if (index < 0 || index >= LoadoutCatalog.All.Length)
            { PacketGuard.Strike(OwnerClientId, $"{key} index out of range"); return false; }
            return true;
        }

        [ServerRpc]
        void SelectAmmoServerRpc(int i)
        {
            // Up to 10 selections per second, burst 20; the selected index is range-checked too.
            if (!Ok("ammo", 10f, 20f, i)) return;
            ServerSelectAmmo(i);
        }

        [ServerRpc]
        void UseServerRpc(int i, ulong target)
        {
            // Up to 12 uses per second, burst 24; the index is range-checked before ServerUse
            // reads the catalogue.
            if (!Ok("use", 12f, 24f, i)) return;
            // Heavy actions cancel a voluntary leave
            GetComponent<CaptainProfile>()?.ServerActionCancelsLeave("used an item");
            ServerUse(i, target);
        }

        [ServerRpc]
        void BoardServerRpc(ulong target)
        {
            // Boarding is limited to 4 per second, burst 8, and also cancels a voluntary leave.
            if (!Ok("board", 4f, 8f, 0)) return;
            GetComponent<CaptainProfile>()?.ServerActionCancelsLeave("went to board");
            ServerBoard(target);
        }

        [ServerRpc]
        void RepairServerRpc()
        {
            // Same limit as boarding; any R press cancels a voluntary leave, even one that
            // switches the repair off.
            if (!Ok("repair", 4f, 8f, 0)) return;
            GetComponent<CaptainProfile>()?.ServerActionCancelsLeave("started a repair");
            ServerRepair();
        }

        void ServerSelectAmmo(int i)
        {
            // Guards the direct offline call as well as the RPC.
            if (!LoadoutCatalog.IsAmmo(i)) return;
            var e = LoadoutCatalog.All[i];
            // Ammunition is spent, so only what is actually in the hold can be
            // loaded; cycling onto nothing would strand you on a dry volley.
            if (!Has(i)) { Notice($"No {e.Name} in the hold", false); return; }
            // Rounds with a RepairAmmo value go to the repair cannons and leave the volley
            // ammunition as it was.
            if (e.RepairAmmo > 0f)
            {
                // Repair rounds go to the repair cannons instead
                _repairAmmo.Value = (byte)i;
                Notice($"{e.Name} loaded in the repair cannons", true);
                return;
            }
            // Stored as a byte, so catalogue indexes must stay below 256.
            _ammo.Value = (byte)i;
            Notice($"{e.Name} loaded", true);
        }

        /// <summary>
        /// Order matters: locked items are refused first, then the kinds that are not spent on use
        /// here (ammunition, bonus maps, harpoons, materials, Lion Chests) are routed away, and
        /// only then must the hull be afloat.
        /// </summary>
        void ServerUse(int i, ulong targetId)
        {
            var e = LoadoutCatalog.All[i];
            if (e.Locked) { Notice($"{e.Name}: coming soon", false); return; }
            // Choosing ammunition from the item bar simply loads it.
            if (e.Category == LoadoutCategory.Ammunition) { ServerSelectAmmo(i); return; }
            if (e.Category == LoadoutCategory.BonusMap)   { ServerBonusEnter(i); return; }
            if (e.Category == LoadoutCategory.Harpoon)
            { // pick a harpoon: it rolls at the next sea monster you strike
                if (!LoadoutCatalog.IsHarpoon(i)) return;
                if (!Has(i)) { Notice($"No {e.Name} in the hold", false); return; }
                _harpoon.Value = (byte)i;
                Notice($"{e.Name} loaded: attack a sea monster to throw it", true);
                return;
            }
            if (e.Category == LoadoutCategory.Material)
            {
                // Materials are crafting stock: say so instead of vanishing silently.
                Notice($"{e.Name}: {Count(i)} in the hold", true);
                return;
            }
            // Lion Chests have their own path, which spends a key alongside the chest.
            if (e.LionChest) { ServerOpenLionChest(i); return; }
            // Nothing below this point works on a missing or sunk hull.
            if (_hull == null || _hull.IsSunk) return;

            // A toggle costs nothing and starts no cooldown when switched; SpendToggles takes one
            // per matching volley or hit.
            if (e.Toggle)
            {
                // A switched-on item stays on until switched off or its stock runs out.
                if (ToggleOn(i)) { _buffEnd[i] = 0; Notice($"{e.Name} off", true); return; }
                // A toggle can be switched off with no stock left, but switching on needs stock.
                if (!Has(i)) { Notice($"No {e.Name} left", false); return; }
                // An end 10,000,000 s ahead keeps the toggle active until it is switched off or
                // its stock runs out.
                _buffEnd[i] = Now + 10000000;
                FxClientRpc(NetworkObjectId, 2, $"{e.Name} on");
                return;
            }

            // Stock is checked before the cooldown, so an empty item reports the shortage.
            if (!Has(i)) { Notice($"No {e.Name} left", false); return; }
            // Less than 0.05 s of cooldown left counts as ready.
            if (CooldownLeft(i) > 0.05f) { Notice($"{e.Name} ready in {CooldownLeft(i):0}s", false); return; }

            // The roster items act through ServerUseAction; the older consumables
            // are handled below.
            if (i >= 30)
            {
                // A refusal returns before anything is spent, so the item stays in the hold and no
                // cooldown starts.
                if (!ServerUseAction(i, e, targetId)) return;   // refused: keep the item
                ItemCastClientRpc(i, targetId);                 // everyone plays its effect
                // Never below 0; unlimited items keep their count.
                if (!IsUnlimited(i)) _counts[i] = Mathf.Max(0, _counts[i] - 1);
                LogUsed(e);
                // Also holds back the rest of the item's group.
                StartCooldown(i, e);
                return;
            }

            // Set by each branch that actually acted; the shared spend-and-cooldown tail runs only
            // when it is true.
            bool used = false;
            switch (i)
            {
                // Retired kits and a hull already within 0.5 of full are refused without spending.
                case LoadoutCatalog.RepairKit:                        // repair kit
                    if (e.Retired) { Notice("Repair kits are no longer used", false); return; }
                    if (_hull.Hp >= _hull.MaxHp - 0.5f) { Notice("The hull is already sound", false); return; }
                    {
                        // Heals MaxHp × RepairKitFraction; the label shows the requested amount.
                        float fix = _hull.MaxHp * LoadoutCatalog.RepairKitFraction;
                        _hull.Heal(fix);
                        FxClientRpc(NetworkObjectId, 0, $"+{fix:N0} Hull");
                        used = true;
                    }
                    break;

                case LoadoutCatalog.SpiritTonic:                      // ship's spirit
                    if (e.Retired) { Notice("Spirit is no longer used", false); return; }
                    // A missing spirit resource or one at 99.9 % or more refuses the tonic.
                    if (_resource == null || _resource.Normalized >= 0.999f) { Notice("Spirit is already full", false); return; }
                    // A flat 60 regardless of the resource's size.
                    _resource.Restore(60f);
                    FxClientRpc(NetworkObjectId, 1, "+60 Spirit");
                    used = true;
                    break;

                case LoadoutCatalog.PowderRocket:
                case LoadoutCatalog.FireRocket:                       // 10 sets the target on fire
                {
                    // Both older rockets share RocketRange; the reason text from ResolveTarget
                    // reaches the player unchanged.
                    var hit = ResolveTarget(targetId, LoadoutCatalog.RocketRange, out string why);
                    if (hit == null) { Notice(why, false); return; }
                    bool fire = i == LoadoutCatalog.FireRocket;
                    // Fire rockets hit for 12 × 5 = 60 and powder rockets for 24 × 5 = 120, scaled
                    // by DamageMultiplier: at 1.5 that is 90 or 180 requested.
                    float dmg = hit.ApplyDamage((fire ? 12f : 24f) * 5f * DamageMultiplier, OwnerClientId);
                    // Only the fire rocket starts a burn.
                    if (fire) StartBurn(hit);
                    RocketClientRpc(hit.NetworkObjectId, dmg, i);
                    used = true;
                    break;
                }

                // Any other index below 30 acts only if it is a Buff-category item; otherwise used
                // stays false and nothing is spent.
                default:
                    if (e.Category == LoadoutCategory.Buff)
                    {
                        // A plain timed buff, without the stacking that roster items get in
                        // ServerUseAction.
                        _buffEnd[i] = Now + e.Duration;
                        FxClientRpc(NetworkObjectId, 2, e.Name);
                        used = true;
                    }
                    break;
            }
            // Shared tail for the older items: broadcast the cast, spend one, write the diary
            // line, start the cooldown.
            if (!used) return;
            ItemCastClientRpc(i, targetId);                 // everyone sees it (ItemFx)
            if (!IsUnlimited(i)) _counts[i] = Mathf.Max(0, _counts[i] - 1);
            LogUsed(e);
            StartCooldown(i, e);
        }

        // Open a Lion Chest on the spot: it needs a Lion Key aboard and both are used
        void ServerOpenLionChest(int chest)
        {
            // The key is found by catalogue id; -1 means it is not in the catalogue, and the chest
            // is refused.
            int key = LoadoutCatalog.IndexOf("lion_key");
            if (!Has(chest)) { Notice("No Lion Chest in the hold", false); return; }
            // Admin stock counts the key as held even at a count of 0.
            if (key < 0 || (!IsUnlimited(key) && Count(key) < 1))
            { Notice("A Lion Chest needs a Lion Key (Black Market on Jolly Roger Day, event quests)", false); return; }
            // A chest still cooling down is refused without any notice.
            if (CooldownLeft(chest) > 0.05f) return;
            // Chest and key are both spent, and the cooldown starts, before the reward is rolled.
            if (!IsUnlimited(chest)) _counts[chest] = Mathf.Max(0, _counts[chest] - 1);
            if (!IsUnlimited(key)) _counts[key] = Mathf.Max(0, _counts[key] - 1);
            StartCooldown(chest, LoadoutCatalog.All[chest]);
            var p = GetComponent<CaptainProfile>();
            // The event code picks the reward and returns its text for the notice.
            string won = Events.JollyRogerDay.OpenLionChest(p);
            p?.ServerLog("used", "-1x Lion Chest, -1x Lion Key were removed. Reason: Used.");
            FxClientRpc(NetworkObjectId, 2, "Lion Chest");
            Notice("Lion Chest: " + won, true);
        }

        // Everything the server removes from the profile leaves a trace in the diary.
        void LogUsed(LoadoutEntry e) =>
            GetComponent<CaptainProfile>()?.ServerLog("used", $"-1x {e.Name} was removed. Reason: Used.");

        // The timer starts now; any other item in the same group is held back to at least its
        // own length, so one item puts its whole group on ice together.
        void StartCooldown(int i, LoadoutEntry e)
        {
            // The item's own end is set first; items without a group stop here.
            _cooldownEnd[i] = Now + e.Cooldown;
            if (string.IsNullOrEmpty(e.Group)) return;
            // Every other item in the group is set to Now plus the longer of the two cooldowns,
            // replacing its current end. A 10 s item with a 20 s partner puts the partner at Now +
            // 20; with a 5 s partner, at Now + 10.
            for (int j = 0; j < LoadoutCatalog.All.Length && j < _cooldownEnd.Count; j++)
                if (j != i && LoadoutCatalog.All[j].Group == e.Group)
                    _cooldownEnd[j] = Now + Mathf.Max(e.Cooldown, LoadoutCatalog.All[j].Cooldown);
        }

        // Server side of the roster items. False = refused, so the item stays (out of range,
        // a full shield, in combat...).
        bool ServerUseAction(int i, LoadoutEntry e, ulong targetId)
        {
            // Admin items: a non-admin can never run one
            if (e.AdminOnly)
            {
                // Admin items need a profile, a captain and an admin check on that profile.
                var adm = GetComponent<CaptainProfile>();
                if (adm == null || adm.Captain == null || !AdminCatalog.ServerIsAdmin(adm.Captain.Profile))
                { Notice("Admins only", false); return false; }
                // Using a running admin stealth item switches it off and returns false, so the off
                // switch costs no stock and starts no cooldown.
                if (e.Stealth && BuffActive(i))
                { _buffEnd[i] = 0; Notice($"{e.Name} out: you are visible again", true); return false; }
            }
            // The catalogue target decides the branch: enemy, ally, or the default self branch.
            switch (e.Target)
            {
                case ActionTarget.Enemy:
                {
                    // Refusal reasons from ResolveTarget (no target, PvE waters, stealth, out of
                    // range) are passed on to the player.
                    if (ResolveTarget(targetId, e.Range, out string why) is not { } victim)
                    { Notice(why, false); return false; }
                    // Enemy roster items work only on ships that are not player ships.
                    if (victim.IsPlayerShip) { Notice("Only enemy ships", false); return false; }
                    // hunters_mark is refused on admirals, going by the NPC type looked up from
                    // the hull's name.
                    if (e.Id == "hunters_mark" &&
                        NpcCatalog.FromName(victim.name) is NpcType t && t.admiral)
                    { Notice($"Admirals shrug off {e.Name}", false); return false; }
                    if (e.RocketDamage > 0f)
                    {
                        // Rocket damage is scaled by this ship's buffs and credited to its owner.
                        float dmg = victim.ApplyDamage(e.RocketDamage * DamageMultiplier, OwnerClientId);
                        RocketClientRpc(victim.NetworkObjectId, dmg, i);
                    }
                    // Timed effects are applied one by one: vulnerability on the hull, the hex on
                    // NPC combat, and the slow on the patrol movement.
                    if (e.Duration > 0f)
                    {
                        if (e.TargetTakenMul != 1f) victim.ServerAddVulnerability(e.TargetTakenMul, e.Duration);
                        var ns = victim.GetComponent<NpcShipCombat>();
                        if (ns != null && (e.TargetSlow < 1f || e.TargetReloadMul != 1f || e.TargetStun))
                            ns.ServerHex(e.TargetSlow, e.TargetReloadMul, e.TargetStun, e.Duration);
                        var pat = victim.GetComponent<NpcShipPatrol>();
                        if (pat != null && e.TargetSlow < 1f) pat.Slow(e.TargetSlow, e.Duration);
                        // Kind 20 gives stun items the frost colour in FxClientRpc; the rest use
                        // the buff colour.
                        FxClientRpc(victim.NetworkObjectId, e.TargetStun ? 20 : 2, e.Name);
                        // A slow with no damage and no stun sends a zero-damage rocket so the slow
                        // still has something to show.
                        if (e.RocketDamage <= 0f && e.TargetSlow < 1f && !e.TargetStun)
                            RocketClientRpc(victim.NetworkObjectId, 0f, i);    // a lone slow: show it
                    }
                    // Both ships are marked as in combat, which blocks out-of-combat items such as
                    // full repairs.
                    victim.MarkCombat(); _hull.MarkCombat();
                    return true;
                }

                case ActionTarget.Ally:
                {
                    // ResolveAlly sets a specific reason for each refusal it can explain.
                    if (ResolveAlly(targetId, e.Range, out string why) is not { } mate)
                    { Notice(why, false); return false; }
                    if (e.HealFraction > 0f || e.HealFlat > 0f)
                    {
                        // The hull check comes before healing; the heal is MaxHp × HealFraction +
                        // HealFlat, and the label shows what Heal returns.
                        if (mate.Hp >= mate.MaxHp - 0.5f) { Notice("That ship's hull is already sound", false); return false; }
                        float fix = mate.Heal(mate.MaxHp * e.HealFraction + e.HealFlat);
                        FxClientRpc(mate.NetworkObjectId, 0, $"+{fix:N0} Hull");
                    }
                    if (e.VpHeal > 0f)
                    {
                        // A ship without a voodoo shield, or with one within 0.5 of full, refuses
                        // a shield heal.
                        if (mate.VpMax <= 0f) { Notice("That captain has no voodoo shield", false); return false; }
                        if (mate.Vp >= mate.VpMax - 0.5f) { Notice("That captain's shield is already full", false); return false; }
                        float v = mate.ServerAddVoodoo(e.VpHeal);
                        FxClientRpc(mate.NetworkObjectId, 0, $"+{v:N0} Voodoo");
                    }
                    // A timed ally buff is written straight into the mate's _buffEnd using the
                    // mate's clock, so it counts among his multipliers.
                    var mateLoadout = mate.GetComponent<ShipLoadout>();             // a timed ally buff
                    if (e.Duration > 0f && mateLoadout != null)
                    {
                        mateLoadout._buffEnd[i] = mateLoadout.Now + e.Duration;
                        mateLoadout.Notice($"{e.Name} from a fellow captain", true);
                        FxClientRpc(mate.NetworkObjectId, 2, e.Name);
                    }
                    Notice($"{e.Name} given", true);
                    return true;
                }

                default:                                                // Self
                {
                    // Every shield-related self item needs a voodoo shield aboard before it can do
                    // anything.
                    if (e.VpHeal > 0f || e.VpFull || e.PactVpToHp > 0f || e.PactHpToVp > 0f)
                    {
                        // the Hexwright's line: instant wards and the ship pacts
                        if (_hull.VpMax <= 0f)
                        { Notice("No voodoo shield: a Hexwright must serve aboard", false); return false; }
                        if (e.VpFull)
                        {
                            // VpFull works only out of combat, sets its buff timer, refreshes the
                            // shield and then adds 1e9 to fill it.
                            if (_hull.InCombat) { Notice("Not in combat: break off for a few seconds", false); return false; }
                            _buffEnd[i] = Now + e.Duration;
                            _hull.ServerRefreshVoodoo();
                            _hull.ServerAddVoodoo(1e9f);
                            FxClientRpc(NetworkObjectId, 2, e.Name);
                            return true;
                        }
                        if (e.VpHeal > 0f)
                        {
                            // A shield within 0.5 of full refuses the item; the label shows what
                            // was actually added.
                            if (_hull.Vp >= _hull.VpMax - 0.5f) { Notice("Your voodoo shield is already full", false); return false; }
                            float got = _hull.ServerAddVoodoo(e.VpHeal);
                            FxClientRpc(NetworkObjectId, 0, $"+{got:N0} Voodoo");
                            return true;
                        }
                        if (e.PactVpToHp > 0f)
                        {
                            // Each shield point turns into 1.25 hull. The amount spent is capped
                            // by the item, the shield held and what the missing hull needs: item
                            // 400, shield 300 and 250 hull missing give min(400, 300, 200) = 200
                            // shield for 250 hull.
                            float vp = Mathf.Min(e.PactVpToHp, Mathf.Min(_hull.Vp, (_hull.MaxHp - _hull.Hp) / 1.25f));
                            if (vp < 1f || _hull.Hp >= _hull.MaxHp - 0.5f)
                            { Notice(vp < 1f ? "Your voodoo shield is empty" : "The hull is already sound", false); return false; }
                            // The shield is taken first, then the hull is healed by 1.25 times
                            // that amount.
                            _hull.ServerAddVoodoo(-vp);
                            float got = _hull.Heal(vp * 1.25f);
                            FxClientRpc(NetworkObjectId, 0, $"+{got:N0} Hull");
                            return true;
                        }
                        // Hull turns into shield at 1.25 per point, always leaving at least 1 Hp.
                        // The hull falls by what the shield actually accepted divided by 1.25:
                        // item 200 with room for only 100 shield asks for 250, gets 100, and the
                        // hull drops 80.
                        float hp = Mathf.Min(e.PactHpToVp, _hull.Hp - 1f);
                        if (hp < 1f || _hull.Vp >= _hull.VpMax - 0.5f)
                        { Notice(hp < 1f ? "Not enough hull left" : "Your voodoo shield is already full", false); return false; }
                        float gotV = _hull.ServerAddVoodoo(hp * 1.25f);
                        _hull.ServerSetHp(_hull.Hp - gotV / 1.25f);
                        FxClientRpc(NetworkObjectId, 0, $"+{gotV:N0} Voodoo");
                        return true;
                    }
                    // Refused in combat or on a hull within 0.5 of full; Heal(MaxHp) fills the
                    // hull.
                    if (e.FullRepair)
                    {
                        if (_hull.InCombat) { Notice("Not in combat: break off for a few seconds", false); return false; }
                        if (_hull.Hp >= _hull.MaxHp - 0.5f) { Notice("The hull is already sound", false); return false; }
                        float fix = _hull.Heal(_hull.MaxHp);
                        FxClientRpc(NetworkObjectId, 0, $"+{fix:N0} Hull");
                        return true;
                    }
                    // The percentage and flat parts add together: 0.1 of a 5,000 hull plus 200
                    // asks for 700.
                    if (e.HealFraction > 0f || e.HealFlat > 0f)
                    {
                        if (_hull.Hp >= _hull.MaxHp - 0.5f) { Notice("The hull is already sound", false); return false; }
                        float fix = _hull.Heal(_hull.MaxHp * e.HealFraction + e.HealFlat);
                        FxClientRpc(NetworkObjectId, 0, $"+{fix:N0} Hull");
                        return true;
                    }
                    if (e.MineDamage > 0f)
                    {
                        // Every sunk-free, non-player hull within MineRadius of this ship,
                        // measured in 3D, counts, except its own.
                        var ships = new List<ShipHullHealth>();
                        foreach (var h in UnityEngine.Object.FindObjectsByType<ShipHullHealth>())
                            if (h != _hull && !h.IsSunk && !h.IsPlayerShip &&
                                (h.transform.position - transform.position).sqrMagnitude <= e.MineRadius * e.MineRadius)
                                ships.Add(h);
                        // No ship in reach refuses the mine, so it stays in the hold.
                        if (ships.Count == 0) { Notice($"No enemy ship within {e.MineRadius:0} m", false); return false; }
                        // The scaled damage is shared equally: 600 among 3 ships is 200 each.
                        float each = e.MineDamage * DamageMultiplier / ships.Count;  // shared among the ships hit
                        foreach (var h in ships)
                        {
                            float dmg = h.ApplyDamage(each, OwnerClientId);
                            RocketClientRpc(h.NetworkObjectId, dmg, i);
                        }
                        Notice($"{e.Name}: {ships.Count} ship{(ships.Count > 1 ? "s" : "")} hit", true);
                        return true;
                    }
                    if (e.TeleportDelay > 0f)
                    {
                        // Only one teleport at a time per ship.
                        if (_teleporting) { Notice("The compass is already turning", false); return false; }
                        var map = SeaWorld.Regions;
                        // The target id holds the region index; an index past the region list or a
                        // null region asks the player to choose on the chart.
                        var dest = targetId < (ulong)map.Count ? map[(int)targetId] : null;
                        if (dest == null) { Notice("Choose a map on the sea chart", false); return false; }
                        StartCoroutine(ServerTeleportTo(dest, e.TeleportDelay));
                        Notice($"Teleport to {dest.Label} in {e.TeleportDelay:0} s", true);
                        return true;
                    }
                    // Clears every other item's cooldown except the rocket group and the two older
                    // rockets, then carries on to the timed-buff step below.
                    if (e.ResetCooldowns)
                        for (int j = 0; j < LoadoutCatalog.All.Length && j < _cooldownEnd.Count; j++)
                            if (j != i && LoadoutCatalog.All[j].Group != "rocket" && j != LoadoutCatalog.PowderRocket && j != LoadoutCatalog.FireRocket)  // 9/10: the older rockets
                                _cooldownEnd[j] = 0;
                    // Timed self buffs. With MaxStack 3, the first use gives 1 stack, uses while
                    // it runs give 2 and then 3, and it stays at 3; use after expiry starts again
                    // at 1.
                    if (e.Duration > 0f)
                    {
                        bool running = BuffActive(i);
                        // Stack counts only grow while the buff is running; items with MaxStack 1
                        // or less always store 1.
                        int next = e.MaxStack > 1 ? Mathf.Min(e.MaxStack, (running ? Stacks(i) : 0) + 1) : 1;
                        _stacks[i] = next;
                        // Every use restarts the timer at the full duration, whatever the stack
                        // count.
                        _buffEnd[i] = Now + e.Duration;     // the timer restarts
                        FxClientRpc(NetworkObjectId, 2, e.MaxStack > 1 ? $"{e.Name} x{next}" : e.Name);
                        return true;
                    }
                    // Self items with none of the effects above are refused and kept.
                    return false;
                }
            }
        }

        // The Teleport Compass: after its delay the vessel is set down in the chosen
        // region, on open water.
        System.Collections.IEnumerator ServerTeleportTo(SeaWorld.Region dest, float delay)
        {
            // The flag is cleared on every exit, including a sink during the wait.
            _teleporting = true;
            // The delay is measured in Time.time, so it follows game time rather than server
            // network time.
            float end = Time.time + delay;
            while (Time.time < end)           // sink and it breaks
            {
                if (_hull == null || _hull.IsSunk) { _teleporting = false; yield break; }
                yield return null;
            }
            _teleporting = false;
            // The starting point is kept for the departure burst.
            Vector3 from = transform.position;
            // the grey box knows its home pose; elsewhere near the region's spawn point
            Vector3 to;
            // Region "1-1" uses the grey-box spawner's home pose when a spawner exists.
            Quaternion rot;
            var spawner = UnityEngine.Object.FindAnyObjectByType<GreyboxShipSpawner>();
            if (dest.code == "1-1" && spawner != null)
                spawner.HomePose(out to, out rot);
            else
            {
                // Otherwise the region's player spawn is used, or (0, 0, -300) when it is missing
                // or within 1 m of the origin, relative to the region offset.
                Vector3 point = dest.def != null && dest.def.playerSpawn.sqrMagnitude > 1f
                    ? dest.def.playerSpawn : new Vector3(0f, 0f, -300f);
                to = dest.offset + new Vector3(point.x, 0.3f, point.z);
                // The nav grid is built before probing so Blocked has data.
                ShipNavGrid.EnsureBuilt(720f);                   // a point on open water, never inside an island
                // Up to 12 retries on a widening ring: turn k × 30° and distance 200 + 10k m, so k
                // = 3 tries 90° at 230 m. If every try is blocked, the last point tried is used.
                for (int k = 0; k < 12 && ShipNavGrid.Blocked(to); k++)
                    to = dest.offset + Quaternion.Euler(0f, k * 30f, 0f) * new Vector3(0f, 0.3f, -200f - k * 10f);
                rot = Quaternion.Euler(0f, dest.def != null ? dest.def.playerSpawnYaw : 0f, 0f);
            }
            // The motor's teleport is preferred; a bare transform move is the fallback when there
            // is none.
            var motor = GetComponent<ShipMotor>();
            if (motor != null) motor.ServerTeleport(to, rot);
            else transform.SetPositionAndRotation(to, rot);
            // Both the departure and arrival points are sent, so every client bursts at each.
            TeleportArriveClientRpc(from, to);              // departure and arrival both burst
            Notice("The compass brought you to " + dest.Label, true);
            Debug.Log($"[SeeFight3D] Teleport Compass: {name} {from:F0} -> {to:F0}");
        }

        [ClientRpc]
        void TeleportArriveClientRpc(Vector3 from, Vector3 to)
        {
            if (Application.isBatchMode || !ItemFx.Available) return;
            var fx = ItemFx.Ensure();
            fx.TeleportBurst(from);
            fx.TeleportBurst(to);
            if (IsOwner && SeeFight3D.CameraFx.ShipCameraFollow.Instance != null)
                SeeFight3D.CameraFx.ShipCameraFollow.Instance.SnapToShip();
        }

        // Resolve a friendly target for an ally item: it must be another captain's ship
        // (never your own), within the item's range, and one that may be helped by us.
        ShipHullHealth ResolveAlly(ulong id, float range, out string why)
        {
            // The default reason covers every early failure that has no more specific message.
            why = "Select another captain's ship first";
            if (id == ulong.MaxValue || NetworkManager == null) return null;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null) return null;
            var ally = obj.GetComponent<ShipHullHealth>();
            // Refused for the captain's own hull, sunk hulls and ships that are not player ships.
            if (ally == null || ally.IsSunk || ally == _hull || !ally.IsPlayerShip) return null;
            float dist = Vector3.Distance(transform.position, ally.transform.position);
            if (dist > range) { why = $"Out of range ({dist:0} m, max {range:0} m)"; return null; }
            // The help rule belongs to the hull; the message names guilds in PvP waters.
            if (!ally.MayBeHelpedBy(_hull)) { why = "In PvP waters you can only help captains of your guild"; return null; }
            return ally;
        }

        // A fresh volley or hit spends one of each matching switched-on item.
        public void ServerOnVolley() => SpendToggles(volley: true);
        /// <summary>
        /// A volley spends OnVolley toggles and a hit spends OnHit toggles.
        /// </summary>
        public void ServerOnHit()    => SpendToggles(volley: false);

        void SpendToggles(bool volley)
        {
            // Clients never spend stock.
            if (!IsServer) return;
            for (int i = 30; i < LoadoutCatalog.All.Length && i < _counts.Count; i++)
            {
                var e = LoadoutCatalog.All[i];
                // Only roster items from index 30 that are switched-on, matching toggles with
                // limited stock.
                if (!e.Toggle || (volley ? !e.OnVolley : !e.OnHit) || !BuffActive(i) || IsUnlimited(i)) continue;
                _counts[i] = Mathf.Max(0, _counts[i] - 1);
                // Reaching 0 switches the toggle off and tells the captain.
                if (_counts[i] == 0) { _buffEnd[i] = 0; Notice($"Out of {e.Name}", false); }
            }
        }

        void ServerRepair()   // R toggles the repair; it costs nothing
        {
            // A missing or sunk hull ignores R.
            if (_hull == null || _hull.IsSunk) return;
            // Pressing R while mending cancels, with good-news styling.
            if (_mending.Value) { ServerStopRepair("Repair cancelled", true); return; }
            // A hull within 0.5 of full is considered sound.
            if (_hull.Hp >= _hull.MaxHp - 0.5f) { Notice("The hull is already sound", false); return; }
            // the carpenters won't start till you're clear of fire
            float quiet = Time.time - Mathf.Max(_hull.LastAttackedTime, _hull.LastHitTime);
            // Quiet time runs from the later of the last attack and the last hit.
            if (quiet < RepairUnderFireLock) { Notice($"Under attack: the carpenters can start in {Mathf.Ceil(RepairUnderFireLock - quiet):0} s", false); return; }
            var motor = GetComponent<ShipMotor>();
            // The ship is halted unless the crew allows repairs underway.
            if (motor != null && !CrewS.RepairWhileMoving) motor.ServerHalt();   // unless a Carpenter crew works underway
            // The start time lets Update stop the repair on any later attack.
            _repairStartedAt = Time.time;
            _mending.Value = true;
            FxClientRpc(NetworkObjectId, 3, "Repairing");
        }

        // Ends a running repair and says why.
        void ServerStopRepair(string why, bool good)
        {
            // Does nothing when no repair is running, so callers need not check first.
            if (!_mending.Value) return;
            _mending.Value = false;
            if (!string.IsNullOrEmpty(why)) Notice(why, good);
        }

        void ServerBoard(ulong targetId)
        {
            if (_hull == null || _hull.IsSunk) return;
            // Less than 0.05 s of cooldown left counts as ready.
            if (BoardCooldownLeft > 0.05f)
            { Notice($"Crew regrouping: {BoardCooldownLeft:0}s", false); return; }
            // Reach is a fixed 28.6 m; an out-of-range reason is reworded with BoardRange.
            var t = ResolveTarget(targetId, 28.6f, out string why);
            if (t == null)
            { Notice(why.StartsWith("Out of range")
                ? $"Too far to board: close within {LoadoutCatalog.BoardRange:0} m" : why, false); return; }

            // The raider's edge is the captain's boarding skill; the quarry's is
            // their protection skill, or their type's
            var p = GetComponent<CaptainProfile>();
            // A CaptainProfile marks a player quarry; an NpcShipPatrol marks an NPC, whose type is
            // found by name.
            var quarry = t.GetComponent<CaptainProfile>();
            var type = t.GetComponent<NpcShipPatrol>() != null ? NpcCatalog.FromName(t.name) : null;
            // Hulls with neither a profile nor a patrol cannot be boarded.
            if (quarry == null && t.GetComponent<NpcShipPatrol>() == null)
            { Notice("That ship cannot be boarded", false); return; }
            if (type != null && type.structure)
            { Notice("A tower cannot be boarded: bring it down with cannon fire", false); return; }
            if (type != null && type.creature)            // a monster has no prize crew to take
            { Notice(type.wreck ? "A wreck has no crew to board: harpoon it" : "Sea creatures cannot be boarded", false); return; }
            if (type != null && type.id == "jr_freedom")
            { Notice("Freedom cannot be boarded: Freedom II can", false); return; }
            // A hull can be boarded once, whether the attempt won or failed.
            if (t.WasBoarded)                                   // once per hull
            { Notice("Her crew has already been boarded", false); return; }
            // The larger of the catalogue limit and the crew threshold: with a limit of 0.3 and a
            // crew value of 40, the hull must be at 40 % or below.
            float ready = Mathf.Max(LoadoutCatalog.BoardMaxHull, CrewS.BoardingThresholdPct / 100f);
            // Normalized is compared as a 0..1 fraction of max hull.
            if (t.Normalized > ready)
            { Notice($"Break her hull below {ready * 100f:0}% before boarding", false); return; }
            // every boarding attempt costs one Hemp Rope
            if (Count(LoadoutCatalog.HempRope) < LoadoutCatalog.BoardRope)
            { Notice("Boarding needs Hemp Rope", false); return; }
            // Rope is spent, the cooldown set and the hull marked before the roll, so a failed
            // attempt costs the same.
            _counts[LoadoutCatalog.HempRope] -= LoadoutCatalog.BoardRope;
            // 15 s between crews, 60 s after taking a captain (anti-spam)
            _boardCooldownEnd.Value = Now + (quarry != null ? LoadoutCatalog.BoardCooldownPlayer : LoadoutCatalog.BoardCooldown);
            // Marking the hull before the roll keeps a second attempt from retrying a lost one.
            t.MarkBoarded();

            // The attacker's edge is the catalogue base plus the crew's boarding bonus.
            float pAttack = LoadoutCatalog.BoardBaseBonus + CrewS.BoardingBonus;
            // A player quarry defends with 10 plus his crew's protection; an NPC uses
            // NpcProtection by type.
            float pDefend = quarry != null ? 10f + quarry.Crew.BoardingProtection : NpcProtection(type);
            // chance = attack / (attack + defend), with the divisor at least 1, then clamped to
            // the catalogue's min and max: 30 against 20 gives 0.6 before clamping.
            float chance = Mathf.Clamp(pAttack / Mathf.Max(1f, pAttack + pDefend), LoadoutCatalog.BoardMinChance, LoadoutCatalog.BoardMaxChance);
            // One Random.value roll decides the boarding.
            bool won = UnityEngine.Random.value < chance;
            string reward = "";
            // Rewards need the attacker's profile: a player quarry, the Freedom II event ship, or
            // an ordinary NPC each use their own profile call.
            if (won && p != null)
            {
                if (quarry != null) reward = p.ServerBoardCaptain(quarry);
                else if (type != null && type.id == "jr_freedom2")      // the event win
                    reward = Events.JollyRogerDay.ServerBoardFreedom2(p);
                else reward = p.ServerBoardNpc(t.name, t.MaxHp);
            }
            else if (!won && p != null) p.ServerBoardFailed(t.name, quarry);
            BoardClientRpc(t.NetworkObjectId, won, reward);
            Debug.Log($"[SeeFight3D] Boarding {t.name} by client {OwnerClientId}: " +
                      $"{(won ? "won" : "repelled")} (bonus {pAttack:0} vs protection {pDefend:0}, chance {chance:P0}) {reward}");
        }

        // An NPC crew's protection, by its ship type.
        static float NpcProtection(NpcType t)
        {
            // An unknown type defends with 10; bosses and admirals with 45; heavy hulls 20,
            // merchants 4, everything else 8.
            if (t == null) return 10f;
            if (t.boss || t.admiral) return 45f;
            return t.hull == NpcHull.Heavy ? 20f : (t.hull == NpcHull.Merchant ? 4f : 8f);
        }

        ShipHullHealth ResolveTarget(ulong id, float range, out string why)
        {
            why = "No target";
            // ulong.MaxValue is the no-selection marker sent by TargetId.
            if (id == ulong.MaxValue || NetworkManager == null) return null;
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null) return null;
            var h = obj.GetComponent<ShipHullHealth>();
            // Refuses missing, sunk and own hulls, all with the "No target" reason.
            if (h == null || h.IsSunk || h == _hull) return null;
            // The PvE rule is checked before stealth and range.
            if (h.PvpBlockedFrom(_hull))
            { why = "PvE waters: captains cannot fight each other here"; return null; }
            // A stealthed ship gives the same reason as no target at all.
            if (IsStealthed(h)) { why = "No target"; return null; }     // a ghost is not a target
            float dist = Vector3.Distance(transform.position, h.transform.position);
            // Distance is measured in 3D between the two transforms.
            if (dist > range) { why = $"Out of range ({dist:0} m, max {range:0} m)"; return null; }
            return h;
        }

        /// <summary>
        /// The damage event is server-wide, so every loadout hears every hit.
        /// </summary>
        void OnAnyDamage(ShipHullHealth hit, ulong attacker, float dealt)
        {
            // Reacts only to damage dealt by this owner to another hull.
            if (attacker != OwnerClientId || hit == _hull) return;
            if (Stealthed) BreakStealth("you attacked");
        }

        // Attacking or firing breaks the invisibility
        void BreakStealth(string why)
        {
            // Both stealth items are checked; only ones still running are put out, each with its
            // own notice.
            foreach (int i in new[] { LoadoutCatalog.TortugaLight, LoadoutCatalog.AdminTortugaLight })
            {
                if (i < _buffEnd.Count && _buffEnd[i] > Now)
                { _buffEnd[i] = 0; Notice($"{LoadoutCatalog.All[i].Name} went out: {why}", false); }
            }
        }

        // Spends ammo on the player's own shot. Returns the damage it did.
        public float FireAmmo(ShipHullHealth target, float baseDamage, float distance)
        {
            // Firing always puts out the shooter's own stealth first.
            if (Stealthed) BreakStealth("you fired");
            // A stealthed target takes nothing and no ammunition is spent.
            if (IsStealthed(target)) return 0f;                 // fired at nothing: no ammo spent
            int i = _ammo.Value;
            // When the loaded type is gone, the fallback picks a new load; if none is found the
            // volley is dry and returns 0.
            if (!Has(i))                                        // ran dry mid-battle: drop down the ladder
            {
                ServerFallbackAmmo();
                i = _ammo.Value;
                if (!Has(i)) return 0f;                         // nothing left at all: a dry volley
            }
            // One round per call, unless unlimited.
            if (!IsUnlimited(i)) _counts[i] = Mathf.Max(0, _counts[i] - 1);
            // The base damage is scaled by the shooter's buffs and credited to the owner.
            float dealt = target.ApplyDamage(baseDamage * DamageMultiplier, OwnerClientId);
            // the after-hit effect for the shot that landed
            if (dealt > 0f && !target.IsSunk) ServerApplyAmmoEffects(target, i, 1);
            // Returns what ApplyDamage reported, and the after-hit effect runs only for a shot
            // that dealt damage and left the target afloat.
            return dealt;
        }

        // When no ammo of the loaded type is left the captain falls down the
        // ladder to the first kind he still holds, and says so.
        // True when a load was found.
        public bool ServerFallbackAmmo()
        {
            // Clients never change the load.
            if (!IsServer) return false;
            int current = _ammo.Value;
            // Walks GoldAmmo in its own order and loads the first entry with a stored count above
            // 0.
            foreach (int best in LoadoutCatalog.GoldAmmo)
            {
                if (Count(best) <= 0) continue;
                _ammo.Value = (byte)best;
                // A notice is given only when the load actually changes.
                if (best != current)
                    Notice($"Out of {LoadoutCatalog.All[current].Name}: {LoadoutCatalog.All[best].Name} loaded", false);
                return true;
            }
            // no ammo at all: say so at most every 6 s
            if (Time.time > _noAmmoNoticeAt)
            { _noAmmoNoticeAt = Time.time + 6f; Notice("Out of ammunition: buy more at the Chandlery", false); }
            // No stored ammunition at all; the notice is limited to once every 6 s.
            return false;
        }

        // Adds stock to an item (never to an unlimited one)
        public void ServerAdd(int i, int n)
        {
            // Clients, out-of-range indexes and catalogue-unlimited items are ignored.
            if (!IsServer || i < 0 || i >= _counts.Count || LoadoutCatalog.All[i].Unlimited) return;
            // The sum is done in long and capped at int.MaxValue so large grants cannot wrap
            // around.
            _counts[i] = (int)Math.Min(int.MaxValue, (long)_counts[i] + n);
        }

        // Takes stock from an item; when the loaded ammunition or repair round
        // runs out, the next one is loaded.
        public void ServerConsume(int i, int n)
        {
            // Unlimited items, including those under admin stock, are never reduced.
            if (!IsServer || i < 0 || i >= _counts.Count || IsUnlimited(i)) return;
            // Floored at 0 when more is taken than held.
            _counts[i] = Mathf.Max(0, _counts[i] - n);
            // Running out of the loaded volley ammunition falls back to the next load.
            if (_counts[i] == 0 && _ammo.Value == i) ServerFallbackAmmo();
            // a repair kind spent switches the repair cannons to the other kind
            if (_counts[i] == 0 && _repairAmmo.Value == i)
            {
                // The repair cannons switch between their two kinds, and only if the other kind is
                // in stock.
                int back = i == LoadoutCatalog.RepairAmmo1 ? LoadoutCatalog.RepairAmmo2 : LoadoutCatalog.RepairAmmo1;
                if (Has(back)) { _repairAmmo.Value = (byte)back; Notice($"Out of {LoadoutCatalog.All[i].Name}: {LoadoutCatalog.All[back].Name} loaded", false); }
            }
        }

        /// <summary>
        /// hits multiplies the DoT per tick and raises the freeze chance.
        /// </summary>
        public void ServerApplyAmmoEffects(ShipHullHealth target, int ammo, int hits)
        {
            // Clients, missing or sunk targets and a zero hit count do nothing.
            if (!IsServer || target == null || target.IsSunk || hits <= 0) return;
            var pat = target.GetComponent<NpcShipPatrol>();
            if (ammo < 0 || ammo >= LoadoutCatalog.All.Length) return;
            var e = LoadoutCatalog.All[ammo];
            // A burning round starts or extends the target's burn.
            if (e.Burns) StartBurn(target);
            // damage over a few seconds
            if (e.DotTicks > 0 && e.DotDamage > 0f)
                StartCoroutine(IceDot(target, e.DotDamage * hits, e.DotTicks, e.DotInterval));
            // a chance the freeze then slows the target
            if (e.FreezeChance > 0f && UnityEngine.Random.value < 1f - Mathf.Pow(1f - e.FreezeChance, hits))
            {
                // A freeze slows a patrolling NPC to 0.2 for 2 s. The freeze chance is 1 − (1 −
                // p)^hits: p 0.1 over 2 hits gives 0.19.
                if (pat != null) pat.Slow(0.2f, 2f);
                FxClientRpc(target.NetworkObjectId, 20, "Frozen!");
            }
        }

        // A few damage-over-time ticks
        System.Collections.IEnumerator IceDot(ShipHullHealth target, float perTick, int ticks, float interval)
        {
            // Each tick waits its interval first, so the first damage lands one interval after the
            // hit.
            for (int k = 0; k < ticks; k++)
            {
                // The coroutine runs on this loadout, so it stops if this object is destroyed.
                yield return new WaitForSeconds(interval);
                if (target == null || target.IsSunk) yield break;
                float d = target.ApplyDamage(perTick, OwnerClientId);
                if (d > 0f) DotClientRpc(target.NetworkObjectId, d);
            }
        }

        // Server-only: sets a target on fire
        public void ServerStartBurn(ShipHullHealth target)
        { if (IsServer && target != null) StartBurn(target); }

        // Every Burn keeps its OWN tick coroutine; a second torch only extends the end time.
        void StartBurn(ShipHullHealth target)
        {
            // Every burn extends the end to Now + 5 s; only the first burn on a target starts a
            // tick coroutine.
            bool already = _burning.ContainsKey(target);
            _burning[target] = Now + 5.0;
            if (!already) StartCoroutine(Burn(target));
        }

        /// <summary>
        /// Ticks once a second for 15 while the end time lies ahead: a single burn ticks at 1, 2,
        /// 3, 4 and 5 s for 75 in all.
        /// </summary>
        System.Collections.IEnumerator Burn(ShipHullHealth target)
        {
            while (target != null && !target.IsSunk
                   && _burning.TryGetValue(target, out double endAt) && Now < endAt)
            {
                // The wait comes before the damage, so the first tick lands one second after the
                // burn starts.
                yield return new WaitForSeconds(1f);
                if (target == null || target.IsSunk) break;
                float d = target.ApplyDamage(15f, OwnerClientId);
                if (d > 0f) DotClientRpc(target.NetworkObjectId, d);
            }
            // Removing the entry lets a later burn start a fresh coroutine.
            if (target != null) _burning.Remove(target);        // the last tick removes it
        }

        /// <summary>
        /// All work is server-side; clients only read the synced state.
        /// </summary>
        void Update()
        {
            // The bonus tick and the held-slot release run every frame on the server.
            if (IsServer) { ServerBonusTick(); ServerReleaseHeldSlot(false); }
            // A sunk ship stops mending, so the repair effect ends on clients.
            if (IsServer && _hull != null && _hull.IsSunk && _mending.Value) _mending.Value = false;
            if (!IsServer || _hull == null || _hull.IsSunk) return;

            float heal = 0f;
            // Shipwright's Blessing heals MaxHp × its fraction per second while it runs.
            if (BuffActive(LoadoutCatalog.ShipwrightsBlessing)) heal += _hull.MaxHp * LoadoutCatalog.BlessingFractionPerSecond;
            // The R repair ends on any attack after it began or once the hull is within 0.5 of
            // full; otherwise it adds MaxHp × PassiveRepairFraction plus a third of the crew's
            // repair value per second.
            if (_mending.Value)
            {
                // (R) repairs end the instant the ship comes under attack
                if (_hull.LastAttackedTime > _repairStartedAt || _hull.LastHitTime > _repairStartedAt)
                    ServerStopRepair("Repair stopped: you are under attack", false);
                else if (_hull.Hp >= _hull.MaxHp - 0.5f) ServerStopRepair("The hull is sound again", true);
                else heal += _hull.MaxHp * LoadoutCatalog.PassiveRepairFraction + CrewS.RepairValue / 3f;   // + the Carpenter's own skill
            }
            // Both sources are scaled by RepairMultiplier before being turned into this frame's
            // share with deltaTime.
            heal *= RepairMultiplier;
            // stack counts only matter while the buff is alive: drop finished ones
            // every 30 frames so a long session never hoards dead entries
            if (_stacks.Count > 0 && Time.frameCount % 30 == 0)
                foreach (int k in new List<int>(_stacks.Keys))
                    if (!BuffActive(k)) _stacks.Remove(k);
            // A 10,000 hull at 0.01 per second and multiplier 1 heals about 100 per second, spread
            // across frames.
            if (heal > 0f && _hull.Normalized < 1f) _hull.Heal(heal * Time.deltaTime);
        }

        /// <summary>
        /// A static hook: rewards go to the attacker's loadout and profile, found through the
        /// connected-client table.
        /// </summary>
        public static void GrantSinkLoot(ShipHullHealth sunk, ulong attackerClientId, bool boarded)
        {
            // Works only on the server and for a real sunk hull.
            var srv = NetworkManager.Singleton;
            if (srv == null || !srv.IsServer || sunk == null) return;
            // Bonus, guild-island and event NPCs are paid by their own systems and are skipped
            // here.
            if (BonusMaps.IsBonusNpc(sunk)) return;                     // bonus maps pay wave by wave
            if (Events.GuildIslands.Handles(sunk)) return;              // island towers pay their bosses
            if (Events.JollyRogerDay.Handles(sunk)) return;             // event NPCs pay event quests, no sink loot
            // For a player ship, the victim's own diary records the sink when no connected player
            // sank it or the player sank himself.
            if (sunk.IsPlayerShip)
            {
                // Recorded here when no other captain did it; a PvP sink is
                // recorded by the winner's profile
                if (!srv.ConnectedClients.TryGetValue(attackerClientId, out var attacker) ||
                    attacker.PlayerObject == null ||
                    attacker.PlayerObject.GetComponent<ShipHullHealth>() == sunk)
                    sunk.GetComponent<CaptainProfile>()?.ServerLog("battles",
                        string.IsNullOrEmpty(sunk.LastHitByName)
                            ? "Your ship was sunk."
                            : $"{sunk.LastHitByName} sank your ship.");
                // A PvP sink is credited to the killing captain's profile when he is still
                // connected.
                if (!srv.ConnectedClients.TryGetValue(attackerClientId, out var pvpAttacker) ||
                    pvpAttacker.PlayerObject == null) return;
                var killer = pvpAttacker.PlayerObject.GetComponent<CaptainProfile>();
                if (killer == null) return;
                killer.ServerPvpSink(sunk.GetComponent<CaptainProfile>());
                return;
            }

            // Anything without a patrol, such as a structure, pays no sink loot.
            if (sunk.GetComponent<NpcShipPatrol>() == null) return;

            // The type is looked up by the hull's name for admiral and fixed-reward checks.
            var npcType = NpcCatalog.FromName(sunk.name);
            // Admirals are paid by the spawner's admiral reward.
            if (npcType != null && npcType.admiral)
            { NpcShipSpawner.AdmiralReward(sunk, attackerClientId); return; }
            // A fixed-reward type pays its catalogue gold, XP and pearls once to the attacker.
            if (npcType != null && npcType.fixedReward)                 // one fixed payment
            {
                if (srv.ConnectedClients.TryGetValue(attackerClientId, out var fc) &&
                    fc.PlayerObject != null)
                    fc.PlayerObject.GetComponent<CaptainProfile>()?
                      .ServerGrantAdmiralReward(npcType.name, npcType.gold,
                          npcType.xp, npcType.pearls, 1f, 1, false);
                return;
            }
            // The remaining rewards need a connected attacker with a ship that has a loadout.
            if (!srv.ConnectedClients.TryGetValue(attackerClientId, out var client) ||
                client.PlayerObject == null) return;
            var loadout = client.PlayerObject.GetComponent<ShipLoadout>();
            if (loadout == null) return;

            npcType = NpcCatalog.FromName(sunk.name);
            // Event and special NPCs count as dangerous: they drop loot and keep a difficulty of
            // 1.
            bool inDanger = Events.EventManager.IsEventNpc(sunk) || NpcCatalog.IsSpecial(npcType);
            // Otherwise difficulty = MaxHp / (catalogue hp × npcHpMultiplier), clamped to 0.1..50:
            // MaxHp 6,000 against hp 2,000 at 1.5 gives 2.
            float dif = 1f;                                              // from max hp
            if (!inDanger && npcType != null && npcType.hp > 0f)
                dif = Mathf.Clamp(sunk.MaxHp / (npcType.hp * Mathf.Max(0.1f, GameBalanceManager.Settings.npcHpMultiplier)), 0.1f, 50f);

            // The loot goes into the attacker's stock, doubled when boarded.
            if (inDanger) loadout.ServerGrantLoot(sunk.name, boarded);

            var profile = client.PlayerObject.GetComponent<CaptainProfile>();
            // The profile gets the sink reward with the danger flag and the difficulty factor.
            profile?.ServerSinkReward(sunk.name, boarded, inDanger, dif);
        }

        // Releases a bonus slot kept after the run once the ship is out of the arena
        // (or at once when forced)
        void ServerReleaseHeldSlot(bool force)
        {
            // -1 means nothing is held.
            if (_slotHeld < 0) return;
            // Without force the slot stays held while the ship is still in any arena.
            if (!force && SeaWorld.InArena(transform.position)) return;
            // Frees the slot only if this captain still owns it in the shared table.
            if (_slotHeld < ArenaOwner.Length && ArenaOwner[_slotHeld] == OwnerClientId)
                ArenaOwner[_slotHeld] = ulong.MaxValue;
            _slotHeld = -1;
        }

        /// <summary>
        /// Sixteen slots, all free; ulong.MaxValue marks a free slot throughout this class.
        /// </summary>
        static ulong[] NewArenaOwners()
        {   // nothing is held at a fresh server start
            var owners = new ulong[16];
            for (int i = 0; i < owners.Length; i++) owners[i] = ulong.MaxValue;
            return owners;
        }

        // The bonus slot's server identity (-1 outside)
        int _bonusArena = -1;        // which bonus slot this ship holds
        /// <summary>
        /// The zone code the run started from; wave hull strength is looked up by it.
        /// </summary>
        string _bonusFromCode = "1-1";
        /// <summary>
        /// Static, so one table is shared by every loadout on the server: the index is the slot,
        /// the value the owning client id.
        /// </summary>
        static readonly ulong[] ArenaOwner = NewArenaOwners();
        /// <summary>
        /// Set by ServerBonusStop when the run ends while the ship is still inside the arena.
        /// </summary>
        int _slotHeld = -1;         // a slot still kept while the ship sails out of it

        // Where this ship belongs when no bonus run is in the way: the spot it
        // entered the bonus map from, or the pending trip home; otherwise where
        // it is now, if that is outside the arenas.
        public bool ServerSeaSpot(out Vector3 pos, out float yaw)
        {
            // Starts from the current pose; a saved entry spot wins first, then a pending trip
            // home.
            pos = transform.position; yaw = transform.eulerAngles.y;
            if (_bonusHasReturn) { pos = _bonusReturn; yaw = _bonusReturnYaw; return true; }
            if (_pendingHome) { pos = _pendingHomePos; yaw = _pendingHomeYaw; return true; }
            // Without either, the current spot counts only when it lies outside the arenas.
            return !SeaWorld.InArena(pos);
        }

        // A captain who sank mid-run respawns by the spot he entered the bonus map from.
        public Vector3? ServerTakeRespawnNear()
        {
            // One-shot: the stored spot is read and cleared together.
            var n = _respawnNear; _respawnNear = null; return n;
        }

        // ---- Bonus maps ---------------------------------

        Vector3 _bonusReturn;
        /// <summary>
        /// Yaw at entry, restored with the position on the way home.
        /// </summary>
        float _bonusReturnYaw;
        bool _bonusHasReturn;
        /// <summary>
        /// Set by ServerBonusStop when the ship sank during the run.
        /// </summary>
        Vector3? _respawnNear;           // where a captain who sank mid-run respawns
        /// <summary>
        /// ServerBonusTick does nothing while this is true, so an empty slot is not read as a
        /// cleared wave.
        /// </summary>
        bool _bonusArriving;             // pauses the tick during the sail-in
        /// <summary>
        /// BonusSailHome teleports only while this is still set.
        /// </summary>
        bool _pendingHome;               // a trip back to the entry spot is due
        Vector3 _pendingHomePos;
        float _pendingHomeYaw;

        /// <summary>
        /// Null when the profile, the captain or the profile data is missing.
        /// </summary>
        ProfileData BonusProfile => GetComponent<CaptainProfile>()?.Captain?.Profile;

        // The saved wave of a bonus map in this captain's progress, or -1 (none).
        int SavedWave(BonusMaps.Def d)
        {
            // Without profile data every map reads as never visited.
            var p = BonusProfile;
            if (p?.bonus == null) return -1;
            // The first entry with this map's id decides.
            foreach (var b in p.bonus)
                if (b.id == d.Id) return b.wave;
            return -1;
        }

        void SaveWave(BonusMaps.Def d, int wave)
        {
            var p = BonusProfile;
            if (p == null) return;
            // Removes any old entry for the map before adding one, so each map has at most one; -1
            // removes it.
            p.bonus ??= new List<BonusProgress>();
            p.bonus.RemoveAll(b => b.id == d.Id);
            if (wave >= 0) p.bonus.Add(new BonusProgress { id = d.Id, wave = wave });
            var cp = GetComponent<CaptainProfile>();
            // Flags the captain's data for saving.
            if (cp?.Captain != null) cp.Captain.Dirty = true;
        }

        // First use consumes the map and starts wave 0; any next use resumes.
        void ServerBonusEnter(int item)
        {
            // Unknown map items, a missing hull or a sunk hull are ignored.
            var d = BonusMaps.ByItem(item);
            if (d == null || _hull == null || _hull.IsSunk) return;
            // Refused during a run or a countdown; an enter countdown clears _bonusMap, so the
            // counting flag covers that stretch.
            if (_bonusMap.Value != 0 || _bonusCounting)
            { Notice("You are already in a bonus map", false); return; }
            // A saved wave means a resume, which needs no map in the hold.
            bool resume = SavedWave(d) >= 0;
            if (!resume && !Has(item)) { Notice($"No {d.Name} map in the hold", false); return; }
            // Runs start only from PvE waters and out of combat.
            if (!SeaWorld.IsPve(transform.position))
            { Notice("Bonus maps open in PvE waters only", false); return; }
            if (_hull.InCombat)
            { Notice("Not in combat: break off for a few seconds", false); return; }
            // Nothing is spent yet; the map is taken in ServerBonusBegin after the countdown
            // succeeds.
            StartCoroutine(BonusCountdown(d, enter: true));
        }

        // Leaving keeps the saved wave.
        void ServerBonusLeave()
        {
            // Leaving needs a running run and no countdown already under way.
            if (_bonusMap.Value == 0 || _bonusCounting) return;
            StartCoroutine(BonusCountdown(_bonusDef, enter: false));
        }

        // 15 s of holding still: either preparing the run or leaving.
        System.Collections.IEnumerator BonusCountdown(BonusMaps.Def d, bool enter)
        {
            // The counting flag blocks a second countdown and pauses the tick until this ends.
            _bonusCounting = true;
            // Kind 1 is enter and 2 is leave; clients show the countdown from these synced values.
            _bonusCountKind.Value = (byte)(enter ? 1 : 2);
            // The countdown uses server time, which is what clients compare against.
            _bonusCountEnd.Value = Now + 15f;
            // Entering clears the map value so the client's bonus display and the tick stay idle
            // until the run begins.
            if (enter) _bonusMap.Value = 0;
            Notice(enter ? $"{d.Name}: hold still for {15f:0} s"
                         : $"Leaving {d.Name} in {15f:0} s: hold still", true);
            // The start position and start time are what the cancel checks compare with.
            Vector3 start = transform.position; float t0 = Time.time;
            string why = null;
            // Checked every frame until the end time.
            while (Now < _bonusCountEnd.Value)
            {
                if (_hull == null || _hull.IsSunk) { why = "sunk"; break; }
                // Moving more than 3 m from the start cancels it.
                if ((transform.position - start).sqrMagnitude > 3f * 3f) { why = "the ship moved"; break; }
                // Any attack or hit after the start cancels it.
                if (_hull.LastAttackedTime > t0 || _hull.LastHitTime > t0) { why = "you were attacked"; break; }
                yield return null;
            }
            // The countdown is cleared on both success and cancel.
            _bonusCountKind.Value = 0;
            _bonusCounting = false;
            // A cancel spends nothing and changes no saved wave.
            if (why != null)
            {   // no consequence: no map spent, no wave lost
                Notice((enter ? "Bonus map" : "Leaving") + " cancelled: " + why, false);
                yield break;
            }
            // Success either begins the run or stops it with the wave saved.
            if (enter) ServerBonusBegin(d);
            else ServerBonusStop($"You left {d.Name}: the next visit starts at wave {_bonusWave.Value + 1}",
                                 good: true);
        }

        void ServerBonusBegin(BonusMaps.Def d)
        {
            // A free slot, checked at entry
            int slot = -1;
            // Searches only as many slots as both the owner table and the arena list hold; the
            // first free one wins.
            var regs = SeaWorld.Arenas;
            for (int i = 0; i < ArenaOwner.Length && i < regs.Count; i++)
                if (ArenaOwner[i] == ulong.MaxValue) { slot = i; break; }
            // No free slot refuses entry without spending the map.
            if (slot < 0)
            { Notice("Too many captains in bonus maps right now: try again in a few minutes", false); return; }
            int resumed = SavedWave(d);
            // First visit: the map is spent from stock and from the profile count, and wave 0 is
            // saved, so leaving early can still resume.
            if (resumed < 0)
            {   // first visit: the map leaves the stock and the profile at once
                if (!Has(d.Item)) { Notice($"No {d.Name} map in the hold", false); return; }
                if (!IsUnlimited(d.Item)) _counts[d.Item] = Mathf.Max(0, _counts[d.Item] - 1);
                // The profile count is lowered separately from the synced list.
                GetComponent<CaptainProfile>()?.Captain?.Count(LoadoutCatalog.All[d.Item].Id, -1);
                resumed = 0;
                SaveWave(d, 0);
            }
            // The run's definition is set before the slot is claimed and the sail-in starts.
            _bonusDef = d;
            // the restore point is where he stands now
            ArenaOwner[slot] = OwnerClientId;
            // The claim goes into the shared table, then the entry pose is kept for the return.
            _bonusArena = slot;
            _bonusReturn = transform.position;
            _bonusReturnYaw = transform.eulerAngles.y;
            _bonusHasReturn = true;
            // Without a zone here the code falls back to "1-1".
            _bonusFromCode = SeaWorld.ZoneAt(transform.position)?.code ?? "1-1";
            _bonusCentre = regs[slot].offset;
            // The server opens the slot's terrain itself; clients do the same when the slot and
            // map values arrive.
            BonusInstances.Open(slot, BonusMaps.MapOf(d));       // his own terrain in the slot
            // Slot before map; clients open once both are set.
            _bonusSlot.Value = (sbyte)slot;
            _bonusMap.Value = (byte)d.Item;
            // The wave is stored as a byte, clamped to 0..255.
            _bonusWave.Value = (byte)Mathf.Clamp(resumed, 0, 255);
            GetComponent<CaptainProfile>()?.ServerLog("bonus", $"{d.Name}: wave {resumed + 1} of {d.Waves}.");
            // The arrival and the first wave wait for the sail-in transition.
            StartCoroutine(BonusSailIn());
        }

        // Back to the spot the run started from, unless the ship has already
        // left the arena or sunk meanwhile.
        System.Collections.IEnumerator BonusSailHome()
        {
            // Realtime wait, so the 0.9 s transition is not stretched by the time scale.
            yield return new WaitForSecondsRealtime(0.9f);   // let the transition play first
            // Still pending, spawned, afloat and inside an arena: otherwise the ship stays where
            // it is.
            if (_pendingHome && IsSpawned && (_hull == null || !_hull.IsSunk)
                && SeaWorld.InArena(transform.position))
            {
                var motorH = GetComponent<ShipMotor>();
                var rotH = Quaternion.Euler(0f, _pendingHomeYaw, 0f);
                if (motorH != null) motorH.ServerTeleport(_pendingHomePos, rotH);
                else transform.SetPositionAndRotation(_pendingHomePos, rotH);
            }
            // The pending flag clears whether or not the teleport happened.
            _pendingHome = false;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // Into the bonus slot after a short transition, then the first wave spawns.
        System.Collections.IEnumerator BonusSailIn()
        {
            // Pauses ServerBonusTick so the empty slot is not read as a cleared wave.
            _bonusArriving = true;
            yield return new WaitForSecondsRealtime(0.9f);   // the transition plays
            _bonusArriving = false;
            // A run stopped during the transition does not place the ship or spawn.
            if (_bonusMap.Value == 0 || _bonusDef == null) yield break;
            var motor = GetComponent<ShipMotor>();
            // Sixty metres south of the slot centre, facing the identity rotation.
            Vector3 at = _bonusCentre + new Vector3(0f, 0.3f, -60f);   // 60 m south of the slot's centre
            if (motor != null) motor.ServerTeleport(at, Quaternion.identity);
            else transform.SetPositionAndRotation(at, Quaternion.identity);
            Debug.Log($"[SeeFight3D] Bonus {_bonusDef.Id}: client {OwnerClientId} teleported into arena B-{_bonusArena + 1}, back to {_bonusReturn} ({_bonusFromCode}) afterwards");
            ServerBonusSpawnWave();
        }

        // Spawn the current wave's hulls in the slot.
        void ServerBonusSpawnWave()
        {
            // Needs both the run definition and a spawner.
            var d = _bonusDef; var spawner = NpcShipSpawner.Instance;
            if (d == null || spawner == null) return;
            var zone = SeaWorld.ZoneAt(_bonusCentre);
            string code = zone != null ? zone.code : "1-1";
            // Hull strength follows the zone the run started from; 2,000 when that code has no
            // entry.
            float hpBar = NpcCatalog.MapHp.TryGetValue(_bonusFromCode, out float rh) ? rh : 2000f;
            // the server picks each wave
            var rng = new System.Random(Environment.TickCount ^ (int)OwnerClientId);
            // Zero-based wave index; shown to the player as wave + 1.
            int wave = _bonusWave.Value;
            // The multiplier is floored at 0.1 so the division below never blows up.
            float npcHpMul = Mathf.Max(0.1f, GameBalanceManager.Settings.npcHpMultiplier);
            // The nav grid is built before any spawn point is probed.
            ShipNavGrid.EnsureBuilt(720f);      // nothing spawns inside an island
            int count = 0;
            // The ship list for this wave comes from the map definition and this wave's random
            // generator.
            foreach (string id in BonusMaps.WaveShips(d, wave, rng))
            {
                var type = NpcCatalog.Get(id);
                if (type == null) continue;
                // Spread across the slot, away from the captain himself.
                Vector3 pos = _bonusCentre;
                // Up to 40 random points in a ±250 m square round the centre.
                for (int tries = 0; tries < 40; tries++)
                {
                    // Each axis draws uniformly in −250..250.
                    var c = _bonusCentre + new Vector3(((float)rng.NextDouble() * 2f - 1f) * 250f, 0f,
                                                       ((float)rng.NextDouble() * 2f - 1f) * 250f);
                    // Points within 150 m of the captain, measured flat, are skipped.
                    if (Flat(c - transform.position).sqrMagnitude < 150f * 150f) continue;
                    // A point counts as clear when it and four probes 30 m away at 90° steps are
                    // not blocked.
                    bool clear = !ShipNavGrid.Blocked(c);
                    for (int k = 0; k < 4 && clear; k++)
                        clear = !ShipNavGrid.Blocked(c + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * 30f);
                    // The last far-enough point is kept even if blocked; if none was far enough,
                    // the centre is used.
                    pos = c;                    // the last far-enough point if none is clear
                    if (clear) break;
                }
                // The wave's target hull, multiplied by BossMul for the map's boss.
                float hp = BonusMaps.HullFor(hpBar, wave)
                           * (id == d.Boss ? d.BossMul : 1f);
                // The hull factor is target / (catalogue hp × multiplier), with a divisor of at
                // least 1; the last argument grows by 0.03 per wave, 1.15 at wave 5.
                var h = spawner.SpawnEventNpc(type, pos, code, _bonusCentre, 250f,
                                              hp / Mathf.Max(1f, type.hp * npcHpMul),
                                              1f + 0.03f * wave);
                if (h == null) continue;
                // Each hull is tagged with its owner and tracked both in the global list and in
                // this run's list.
                h.BonusOwner = OwnerClientId;
                BonusMaps.Npcs.Add(h);
                _bonusNpcs.Add(h);
                count++;
            }
            // The counter is stored as a byte, clamped to 0..255.
            _bonusLeft.Value = (byte)Mathf.Clamp(count, 0, 255);
            Notice($"{d.Name}: wave {wave + 1} of {d.Waves} - {count} ships", true);
            Debug.Log($"[SeeFight3D] Bonus {d.Id} for client {OwnerClientId}: wave {wave + 1}/{d.Waves}, {count} ships in {code}");
        }

        /// <summary>
        /// Runs every server frame from Update.
        /// </summary>
        void ServerBonusTick()
        {
            // Outside a run there is nothing to tick.
            if (_bonusMap.Value == 0 || _bonusDef == null) return;
            // Paused during a countdown or the sail-in.
            if (_bonusCounting || _bonusArriving) return;
            var d = _bonusDef;

            // End conditions: sunk, or sailed out of the slot; the saved wave stays.
            if (_hull == null || _hull.IsSunk)
            { ServerBonusStop($"Sunk in {d.Name}: the next visit starts at wave {_bonusWave.Value + 1}", good: false); return; }
            // Leaving the slot's zone ends the run without the trip home.
            var here = SeaWorld.ZoneAt(transform.position);
            // The ship must be in a bonus zone whose arena number is the claimed slot.
            if (here == null || !here.bonus || here.arena != _bonusArena)
            { ServerBonusStop($"You left {d.Name}: the next visit starts at wave {_bonusWave.Value + 1}", good: false, goHome: false); return; }

            // Living hulls are counted, and the synced counter is updated only when it changes.
            int left = 0;
            foreach (var n in _bonusNpcs) if (n != null && !n.IsSunk) left++;
            // Clamped to a byte like the spawn count.
            if (left != _bonusLeft.Value) _bonusLeft.Value = (byte)Mathf.Clamp(left, 0, 255);
            // While any hull lives, a pending wave pause is cancelled.
            if (left > 0) { _bonusNextWaveAt = 0; return; }

            // Wave clear: a short pause, then the next.
            if (_bonusNextWaveAt == 0)
            {
                // drop the dead hulls and pay the captain his wave
                foreach (var n in _bonusNpcs) if (n != null) BonusMaps.Npcs.Remove(n);
                // The dead hulls are dropped from the global list and this run's list before
                // payment.
                _bonusNpcs.Clear();
                // The wave just cleared, paid as its own reward.
                int cleared = _bonusWave.Value;
                var pay = GetComponent<CaptainProfile>();
                // Each cleared wave is paid before the completion check.
                pay?.ServerBonusPay(BonusMaps.WavePay(d, cleared), $"{d.Name} wave {cleared + 1}");
                // The last wave pays the completion reward, clears the saved progress and stops
                // the run.
                if (cleared + 1 >= d.Waves)
                {
                    // The completion reward is rolled with its own random generator.
                    pay?.ServerBonusPay(BonusMaps.CompletionPay(d, new System.Random(Environment.TickCount)), $"{d.Name} completed");
                    // -1 clears the saved wave, so the next use needs a new map.
                    SaveWave(d, -1);                 // completed
                    ServerBonusStop($"{d.Name} completed!", good: true);
                }
                else
                {
                    // The next wave is saved before it spawns, so a leave or sink resumes there.
                    SaveWave(d, cleared + 1);
                    _bonusWave.Value = (byte)(cleared + 1);
                    // A 4 s pause before the next wave.
                    _bonusNextWaveAt = Now + 4;
                }
                return;
            }
            // Spawns once the pause has passed and resets the marker.
            if (Now >= _bonusNextWaveAt)
            { _bonusNextWaveAt = 0; ServerBonusSpawnWave(); }
        }

        void ServerBonusStop(string why, bool good, bool goHome = true)
        {
            // Every tracked hull leaves the global list; only living, spawned ones are despawned.
            foreach (var n in _bonusNpcs)
                if (n != null)
                {
                    // Removed from the global list before the despawn.
                    BonusMaps.Npcs.Remove(n);
                    // A sunk ship is already despawned by its own logic; only the living go.
                    if (!n.IsSunk && n.NetworkObject != null && n.NetworkObject.IsSpawned)
                        n.NetworkObject.Despawn(true);
                }
            // The run state is reset before the return and the slot are handled.
            _bonusNpcs.Clear();
            _bonusDef = null;
            _bonusMap.Value = 0;
            _bonusLeft.Value = 0;
            _bonusNextWaveAt = 0;
            // The slot number is kept before being cleared so it can be closed below.
            int slot = _bonusArena;
            _bonusArena = -1;
            _bonusSlot.Value = -1;
            // The return is decided once; the flag is cleared straight away.
            if (_bonusHasReturn)
            {
                // Sunk ships store a respawn spot; afloat ships inside an arena get a trip home if
                // goHome allows it.
                _bonusHasReturn = false;
                // Sunk mid-run: the respawn belongs by the entry spot
                if (_hull != null && _hull.IsSunk) _respawnNear = _bonusReturn;
                else if (goHome && IsSpawned && SeaWorld.InArena(transform.position))
                {   // back to the spot where he entered the map
                    // The trip home waits for the transition in BonusSailHome.
                    _pendingHome = true;
                    // The height is set to 0.3, the same water height used elsewhere for placing
                    // ships.
                    _pendingHomePos = _bonusReturn + Vector3.zero; _pendingHomePos.y = 0.3f;
                    _pendingHomeYaw = _bonusReturnYaw;
                    StartCoroutine(BonusSailHome());
                }
                // else: already back in safe water; he stays where he stands
            }
            // the slot's terrain closes; a ship still inside keeps the slot until
            // it has sailed out (ServerReleaseHeldSlot)
            if (slot >= 0 && slot < ArenaOwner.Length && ArenaOwner[slot] == OwnerClientId)
            {
                // The terrain closes only if this captain still owns the slot.
                BonusInstances.Close(slot);
                // A ship still in the arena keeps the slot until it sails out; otherwise it is
                // freed at once.
                if (IsSpawned && SeaWorld.InArena(transform.position)) _slotHeld = slot;
                else ArenaOwner[slot] = ulong.MaxValue;
            }
            // An empty reason (as on despawn) gives no notice.
            if (!string.IsNullOrEmpty(why)) Notice(why, good);
        }

        // Called by CaptainProfile when this ship's data comes off the disk.
        public void ServerLoadFrom(ProfileData p)
        {
            // Clients and null profiles are ignored.
            if (!IsServer || p == null) return;
            // Admins get every item and ammunition unlimited
            _adminStock.Value = AdminCatalog.ServerIsAdmin(p);
            // Admin stock makes every unlocked, non-retired item unlimited through IsUnlimited.
            if (_adminStock.Value) Debug.Log("[SeeFight3D] " + p.name +
                ": admin stock (every item and ammunition unlimited)");
            // Counts come from the profile, capped at int.MaxValue; unlimited and locked items
            // keep their StartCount.
            for (int i = 0; i < LoadoutCatalog.All.Length && i < _counts.Count; i++)
            {
                // Loaded selections come back only if the item is still in stock.
                var e = LoadoutCatalog.All[i];
                // unlimited and locked items keep no saved count
                if (!e.Unlimited && !e.Locked) _counts[i] = (int)Math.Min(int.MaxValue, p.Count(e.Id));
            }
            // restore timed items with what they had left; one that ended while we
            // were away stays gone (unix seconds on both sides)
            long unixNow = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A saved end 90 s ahead of now in Unix seconds becomes Now + 90 on this server's
            // clock.
            for (int i = 0; i < LoadoutCatalog.All.Length && i < _buffEnd.Count; i++)
            {
                var e = LoadoutCatalog.All[i];
                // IsShot marks volley ammunition.
                if (LoadoutCatalog.IsShot(i) && e.Id == p.loadedAmmo && Has(i))
                    _ammo.Value = (byte)i;
                // Repair rounds are matched by their own saved id.
                if (e.RepairAmmo > 0f && e.Id == p.loadedRepairAmmo && Has(i))
                    _repairAmmo.Value = (byte)i;
                // The loaded harpoon is matched the same way.
                if (LoadoutCatalog.IsHarpoon(i) && e.Id == p.loadedHarpoon && Has(i))
                    _harpoon.Value = (byte)i;
                // Stealth is never restored.
                if (e.Stealth) continue;                // transient: stealth is never saved
                // A saved toggle is switched back on only when stock remains.
                if (e.Toggle)
                {   // switch it back on, spent from its stock as the moment comes
                    // The far-future end matches how ServerUse switches a toggle on.
                    if (p.switchedOn != null && p.switchedOn.Contains(e.Id) && Has(i))
                        _buffEnd[i] = Now + 10000000;
                }
                else if (p.buffs != null)
                    foreach (var b in p.buffs)
                        if (b.id == e.Id && b.endUnix > unixNow) _buffEnd[i] = Now + (b.endUnix - unixNow);
            }
            // Counts active buffs for the log line.
            int active = 0;
            for (int i = 0; i < _buffEnd.Count; i++) if (BuffActive(i)) active++;
            Debug.Log($"[SeeFight3D] Loadout restored for {p.uid}: ammo {LoadoutCatalog.All[_ammo.Value].Id} (saved '{p.loadedAmmo}'), {active} buff(s) / item(s) on");
        }

        // Called by CaptainProfile before it saves.
        public void ServerSaveInto(ProfileData p)
        {
            // Clients and null profiles are ignored.
            if (!IsServer || p == null) return;
            // Only counts that are not unlimited or locked are saved, matching ServerLoadFrom.
            for (int i = 0; i < LoadoutCatalog.All.Length && i < _counts.Count; i++)
            {
                var e = LoadoutCatalog.All[i];
                // Loaded items past the catalogue end are saved as an empty id.
                if (!e.Unlimited && !e.Locked) p.SetCount(e.Id, _counts[i]);
            }
            // Indexes outside the catalogue are saved as an empty string.
            p.loadedAmmo = _ammo.Value < LoadoutCatalog.All.Length ? LoadoutCatalog.All[_ammo.Value].Id : "";
            p.loadedRepairAmmo = _repairAmmo.Value < LoadoutCatalog.All.Length ? LoadoutCatalog.All[_repairAmmo.Value].Id : "";
            p.loadedHarpoon = _harpoon.Value < LoadoutCatalog.All.Length ? LoadoutCatalog.All[_harpoon.Value].Id : "";
            // Both lists are created if missing and cleared before refilling.
            p.switchedOn ??= new List<string>();
            p.buffs ??= new List<BuffTimer>();
            // The old entries are dropped so expired buffs do not linger.
            p.switchedOn.Clear(); p.buffs.Clear();
            // Unix seconds for what outlives the process
            long unixNow = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Running toggles are saved by id; timed buffs as a Unix end time.
            for (int i = 0; i < LoadoutCatalog.All.Length && i < _buffEnd.Count; i++)
            {
                var e = LoadoutCatalog.All[i];
                // Inactive and stealth items are left out.
                if (!BuffActive(i) || e.Stealth) continue;
                // 12.3 s left is saved as now + 13, rounded up.
                if (e.Toggle) p.switchedOn.Add(e.Id);
                else p.buffs.Add(new BuffTimer { id = e.Id, endUnix = unixNow + (long)System.Math.Ceiling(BuffLeft(i)) });
            }
        }

        // What a sunk or captured special ship carried: materials and the odd
        // piece of gear, doubled when boarded.
        void ServerGrantLoot(string npcName, bool boarded)
        {
            // s is 2 when boarded, doubling the base amounts and the drop chances.
            int s = boarded ? 2 : 1;
            // The hull class is read from the NPC's name.
            bool heavy = npcName.Contains("Heavy"), merch = npcName.Contains("Merchant");
            // The base grants are fixed catalogue indexes with amounts scaled by s.
            var grants = new List<(int item, int amount)>
            {
                (21, (heavy ? 6 : 3) * s),
                (22, s),
                (0,  (heavy ? 60 : 30) * s),
                (1,  12 * s)
            };
            // Merchants add one more grant.
            if (merch) grants.Add((20, 2 * s));
            // One generator, seeded by tick count, serves every roll below.
            var rng = new System.Random(Environment.TickCount);
            // Each chance is multiplied by s.
            if (rng.NextDouble() < 0.2 * s) grants.Add((3, 15));
            if (rng.NextDouble() < 0.02 * s) grants.Add((27, 25));
            // Picks one of the four indexes from 14 to 17.
            if (rng.NextDouble() < 0.12 * s) grants.Add((14 + rng.Next(0, 4), 1));
            // Event drops are appended by the loot table.
            grants.AddRange(LootTables.EventSink(rng, boarded, System.DateTime.UtcNow));        // event material drops

            // The reward multiplier is floored at 0.1.
            float mul = Mathf.Max(0.1f, GameBalanceManager.Settings.npcRewardMultiplier);
            var won = new List<string>();
            foreach (var (item, n0) in grants)
            {
                // Each amount is scaled and rounded up: 3 at 1.5 gives 5.
                int n = Mathf.CeilToInt(n0 * mul);
                if (n <= 0) continue;
                // Added in long and capped at int.MaxValue.
                _counts[item] = (int)Math.Min(int.MaxValue, (long)_counts[item] + n);
                won.Add($"+{n} {LoadoutCatalog.All[item].Name}");
            }
            // Six grants show the first four, then "+2 more".
            string summary = won.Count > 4 ? string.Join(", ", won.GetRange(0, 4)) + $"  +{won.Count - 4} more" : string.Join(", ", won);
            Notice((boarded ? "Prize taken! " : "Salvage: ") + summary, true);
            // The registry records the full list.
            CaptainRegistry.Record(OwnerClientId, boarded ? "board_loot" : "sink_loot",
                string.Join(",", won));
            Debug.Log($"[SeeFight3D] Loot to client {OwnerClientId}: {string.Join(", ", won)}");
        }

        // A server-side message to this ship's captain.
        public void ServerNotice(string msg, bool good = false) => Notice(msg, good);

        // Local entry point for things this client owns outright. Same banner as
        // every server notice.
        public static void Toast(string msg, bool good) => LocalNotice?.Invoke(msg, good);

        /// <summary>
        /// Not spawned raises the event locally; otherwise the message goes to the owner.
        /// </summary>
        void Notice(string msg, bool good)
        {
            // Not spawned (offline): raise it locally; otherwise only the owner hears it.
            if (!IsSpawned) { LocalNotice?.Invoke(msg, good); return; }
            // A targeted RPC reaches only the owning client.
            NoticeClientRpc(msg, good, new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            });
        }

        /// <summary>
        /// The owner check guards against the event firing on the wrong client.
        /// </summary>
        [ClientRpc] void NoticeClientRpc(string msg, bool good, ClientRpcParams _ = default)
        { if (IsOwner) LocalNotice?.Invoke(msg, good); }

        // What everyone in game sees when an item is used, by whom, to whom (ItemFx).
        static Transform Find(ulong id)
        {
            // Looks up a spawned object by its network id; null when it is not found.
            var srv = NetworkManager.Singleton;
            // Returns the object's transform or null.
            if (srv != null && srv.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o != null)
                return o.transform;
            return null;
        }

        // kind: 0 heal, 1 spirit, 2 buff / toggle, 3 repair, 20 stun / frost
        [ClientRpc]
        void FxClientRpc(ulong shipId, int kind, string label)
        {
            // Batch-mode processes draw nothing.
            if (Application.isBatchMode) return;
            var who = Find(shipId);
            if (who == null) return;
            Color c;
            // Kinds 0, 1, 2 and 20 have set colours; 3 and any other value use the default green.
            switch (kind)
            {
                case 0:  c = new Color(0.55f, 1f, 0.55f); break;
                case 1:  c = new Color(0.5f, 0.85f, 1f); break;
                case 2:  c = new Color(1f, 0.85f, 0.45f); break;
                case 20: c = new Color(0.6f, 0.92f, 1f); break;
                default: c = new Color(0.75f, 1f, 0.7f); break;
            }
            // The label floats 9 units above the ship and is passed the ship's transform.
            CombatFxPool.Ensure().SpawnLabel(who.position + Vector3.up * 9f, label, c, 1.2f, who);
        }

        [ClientRpc]
        void RocketClientRpc(ulong targetId, float dealt, int item)
        {
            // Batch-mode processes draw nothing.
            if (Application.isBatchMode) return;
            var t = Find(targetId);
            if (t == null) return;
            // Without ItemFx, only damage above 0.5 shows as text.
            if (!ItemFx.Available)     // fail safe: just the damage text
            {
                // The text appears 4 units above the target.
                if (dealt > 0.5f) CombatFxPool.Ensure().SpawnDamageText(t.position + Vector3.up * 4f, dealt, 0.95f, t);
                return;
            }
            // the ship's cannons sound for every rocket but item 48
            if (item != 48)
                CombatAudio.Ensure().PlayShot(1.35f, 0.8f);
            // The rocket effect flies from this ship to the target and calls back at impact.
            ItemFx.Ensure().Rocket(transform, t, item,
                at =>
                {   // burst at the impact, frost for item 46
                    // Items 45 and 48 play a louder impact.
                    CombatAudio.Ensure().PlayImpact(item == 45 || item == 48 ? 1.1f : 0.8f, 1f);
                    // Item 46 adds the frozen visual.
                    if (item == 46 && t != null) AmmoFx.Ensure().Frozen(t);
                    if (dealt > 0.5f && t != null) CombatFxPool.Ensure().SpawnDamageText(at, dealt, 0.95f, t);
                });
        }

        // One cast visual for everyone, its shape chosen by what the item does (ItemFx).
        [ClientRpc]
        void ItemCastClientRpc(int item, ulong targetId)
        {
            // Out-of-range items and missing effects skip the cast.
            if (Application.isBatchMode || !ItemFx.Available || item < 0 || item >= LoadoutCatalog.All.Length) return;
            var e = LoadoutCatalog.All[item];
            var fx = ItemFx.Ensure();
            // ulong.MaxValue means no target.
            Transform target = targetId != ulong.MaxValue ? Find(targetId) : null;
            // The visual depends on the catalogue target.
            switch (e.Target)
            {
                case ActionTarget.Enemy:
                    if (target == null) break;
                    // A stun shows fog for its duration.
                    if (e.TargetStun) { fx.Fog(target, e.Duration); break; }
                    // A vulnerability with no slow and no damage marks the ship.
                    if (e.TargetTakenMul > 1f && e.TargetSlow >= 1f && e.RocketDamage <= 0f)
                        fx.Mark(target, e.Duration);              // a pure vulnerability marks the ship
                    break;
                case ActionTarget.Ally:
                    // Ally items draw a thread from this ship to the ally.
                    if (target != null) fx.Thread(transform, target, item);
                    break;
                default:
                    // Self items: mines pulse, the compass shows its aura and the chosen region,
                    // stealth plays its light, and items outside the Buff category get a generic
                    // cast.
                    if (e.MineDamage > 0f) fx.MinePulse(transform, e.MineRadius);
                    else if (e.TeleportDelay > 0f)
                    {
                        // The target id holds the region index here as well.
                        var regs = SeaWorld.Regions;
                        fx.SetTeleportCaption(targetId < (ulong)regs.Count
                            ? "To " + regs[(int)targetId].Label : "Teleport");
                        // The aura lasts the teleport delay.
                        fx.TeleportAura(transform, e.TeleportDelay, GetComponent<ShipHullHealth>());
                    }
                    else if (e.Stealth) fx.TortugaLight(transform, e.Duration, IsOwner);  // the spell burst at the hull
                    else if (e.Category != LoadoutCategory.Buff) fx.Cast(transform, item);    // (buffs draw the rune layers)
                    break;
            }
        }

        [ClientRpc]
        void DotClientRpc(ulong targetId, float dealt)
        {
            // Batch-mode processes draw nothing.
            if (Application.isBatchMode) return;
            var t = Find(targetId);
            if (t != null) CombatFxPool.Ensure().SpawnDamageText(t.position + Vector3.up * 4f, dealt, 0.8f, t);
        }

        [ClientRpc]
        void BoardClientRpc(ulong targetId, bool won, string reward)
        {
            if (Application.isBatchMode) return;
            var t = Find(targetId);
            if (t == null) return;
            // A win plays a louder impact than a failed attempt.
            CombatAudio.Ensure().PlayImpact(won ? 1.3f : 0.9f, 0.6f);
            CombatFxPool.Ensure().SpawnLabel(t.position + Vector3.up * 10f,
                won ? (string.IsNullOrEmpty(reward) ? "Boarded!" : "Boarded!  " + reward) : "Boarders repelled",
                won ? new Color(1f, 0.85f, 0.4f) : new Color(1f, 0.55f, 0.45f), 1.6f, t);
        }

        /// <summary>
        /// One count per catalogue index, filled in OnNetworkSpawn and written only by the server.
        /// </summary>
        readonly NetworkList<int> _counts = new NetworkList<int>();
        /// <summary>
        /// End times in Now's clock; 0 means ready.
        /// </summary>
        readonly NetworkList<double> _cooldownEnd = new NetworkList<double>();
        /// <summary>
        /// End times in Now's clock; 0 means off, and switched-on toggles sit 10,000,000 s ahead.
        /// </summary>
        readonly NetworkList<double> _buffEnd = new NetworkList<double>();
        /// <summary>
        /// The loaded volley ammunition as a catalogue index.
        /// </summary>
        readonly NetworkVariable<byte> _ammo = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // the repair cannons' load
        readonly NetworkVariable<byte> _repairAmmo = new NetworkVariable<byte>(
            LoadoutCatalog.RepairAmmo1,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // the harpoon picked for the next sea monster
        readonly NetworkVariable<byte> _harpoon = new NetworkVariable<byte>(
            LoadoutCatalog.CopperHarpoon,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // the bonus map this captain is running (0 otherwise)
        readonly NetworkVariable<byte> _bonusMap = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Zero-based index of the wave in play.
        /// </summary>
        readonly NetworkVariable<byte> _bonusWave = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Living hulls in the current wave.
        /// </summary>
        readonly NetworkVariable<byte> _bonusLeft = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// 0 none, 1 entering, 2 leaving.
        /// </summary>
        readonly NetworkVariable<byte> _bonusCountKind = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server time at which the countdown ends.
        /// </summary>
        readonly NetworkVariable<double> _bonusCountEnd = new NetworkVariable<double>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // the bonus slot this captain holds, -1 outside
        readonly NetworkVariable<sbyte> _bonusSlot = new NetworkVariable<sbyte>(-1,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Read by RepairLeft as seconds remaining against Now.
        /// </summary>
        readonly NetworkVariable<double> _repairEnd = new NetworkVariable<double>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<bool>   _mending   = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // admin stock: every item and ammunition unlimited
        readonly NetworkVariable<bool>   _adminStock = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // a speed bonus from the sails (fraction, never negative)
        readonly NetworkVariable<float> _sailBonus = new NetworkVariable<float>(0f,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Read by RepairCooldownLeft as seconds remaining against Now.
        /// </summary>
        readonly NetworkVariable<double> _repairCooldownEnd = new NetworkVariable<double>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Set by ServerBoard and read by BoardCooldownLeft.
        /// </summary>
        readonly NetworkVariable<double> _boardCooldownEnd = new NetworkVariable<double>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // Burn runs per target on its own coroutine
        readonly Dictionary<ShipHullHealth, double> _burning = new Dictionary<ShipHullHealth, double>();
        // how many stacks of an item are running
        readonly Dictionary<int, int> _stacks = new Dictionary<int, int>();
        // the hulls this run put into the slot, so leaving or logging out
        // removes them
        readonly List<ShipHullHealth> _bonusNpcs = new List<ShipHullHealth>();
    }
}
