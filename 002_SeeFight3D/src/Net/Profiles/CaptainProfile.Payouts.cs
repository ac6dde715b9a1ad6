/*
 * Pays out a captain's rewards on the server and keeps the matching profile counters, ledger lines
 * and logs in step: admiral sinkings, plain NPC sink counts, player sinkings with repeat-kill
 * decay, operator renown adjustments, treasure pickups, and Mojo Flask rolls at the Cauldron of
 * Aruba. Client-facing wrappers only forward to a ServerRpc when the object is spawned and owned
 * locally. Each RPC body first passes Guard, and the dev cheats also need the `--dev-cheats`
 * argument. Server methods change `Captain.Profile` directly and usually finish with
 * ServerRefresh, plus ServerSendSnapshot where the client must see new inventory. Cauldron results
 * go back only to the owning client through CauldronClientRpc, which raises LocalCauldronResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SeeFight3D.Combat;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>Server authority for one captain: profile + experience.</summary>
    public sealed partial class CaptainProfile
    {
        /// <summary>Admiral rewards, NPC sink, pearls and tools: profile payouts and persistence.</summary>
        public void ServerGrantAdmiralReward(string admiralName, long gold, long xp, long pearls, float share,
            int captains, bool admiralLoot = true)
        {
            // On a client, or with no captain attached, nothing is counted or paid.
            if (!IsServer || Captain == null) return;
            // Both the NPC and boss sink fields are raised here without any catalog check, unlike
            // ServerCountNpcSink.
            Captain.Profile.sinksNpc++;
            Captain.Profile.bossSinks++;
            Captain.Hall("npc_sinks");
            Captain.Hall("boss_sinks");
            Captain.Hall("sinkings");
            // Renown is the boss rate times the clamped share, doubled when more than one captain
            // took part, rounded and never below 1. For example, a rate of 100 with share 0.3 and
            // 3 captains gives 100 × 0.3 × 2 = 60, and share 0 still gives 1.
            ServerGrantRenown(Math.Max(1, (long)Math.Round(RankCatalog.Rules.boss * Mathf.Clamp01(share) *
                (captains > 1 ? 2f : 1f))));
            ServerLog("npcs", captains > 1
                ? $"You sank {admiralName} (your share {share:P0})."
                : $"You sank {admiralName}.");
            // Pearls are added, ledgered and logged only when positive.
            if (pearls > 0)
            {
                Captain.Profile.pearls += pearls;
                Captain.Ledger("admiral", $"{admiralName},share:{share:0.000},pearls:+{pearls}");
                ServerLog("received", $"You received {pearls:N0} x Pearls.");
            }
            Grant(xp, 0, gold, "admiral");
            Debug.Log($"[SeeFight3D] Admiral reward {admiralName} -> {Captain.Profile.uid}: " +
                      $"share {share:P1} of {captains}: +{xp} XP +{gold} gold +{pearls} pearls");
            // Without a ShipLoadout the notices and the item loot below are skipped, but profile
            // rewards still apply.
            var loadout = GetComponent<ShipLoadout>();
            // XP always appears in the notice, while gold and pearls are left out when zero.
            string msg = $"+{xp:N0} XP" + (gold > 0 ? $"  +{gold:N0} gold" : "")
                                        + (pearls > 0 ? $"  +{pearls:N0} pearls" : "");
            if (loadout != null)
                loadout.ServerNotice(captains > 1
                    ? $"{admiralName} sunk! Your share ({share:P0}): {msg}"
                    : $"{admiralName} sunk! {msg}", true);
            // Admiral's own loot, scaled by share.
            if (loadout != null && admiralLoot)
                foreach (var (index, amount) in LootTables.Admiral(new System.Random(Environment.TickCount
                             ^ (int)OwnerClientId), share))
                {
                    // LootTables.Admiral is seeded with the tick count XOR the owner id, so
                    // captains paid in the same tick roll differently. Each pair it yields is an
                    // index into LoadoutCatalog.All and an amount, and each pair is added,
                    // ledgered, logged and announced.
                    loadout.ServerAdd(index, amount);
                    Captain.Ledger("admiral_item", $"{LoadoutCatalog.All[index].Id}:+{amount},from:{admiralName}");
                    ServerLog("received", $"You received {amount:N0} x {LoadoutCatalog.All[index].Name} from {admiralName}.");
                    loadout.ServerNotice($"Found aboard {admiralName}: {amount:N0} x "
                        + LoadoutCatalog.All[index].Name, true);
                }
            // Rare drop: an Admiral Cannon, 20% chance for a share of a quarter or more.
            if (admiralLoot && share >= 0.25f && UnityEngine.Random.value < 0.20f)
            {
                // The Admiral Cannon is kept as a level-0 "admiral" CannonStack: an existing stack
                // gains one owned, otherwise a new stack is appended first.
                var prof = Captain.Profile;
                var need = prof.Cannon("admiral", 0);
                if (need == null) { need = new CannonStack { type = "admiral", level = 0 }; prof.cannons.Add(need); }
                need.owned++;
                Captain.Ledger("admiral_cannon", "admiral:+1,from:" + admiralName);
                ServerLog("received", "You received 1 x Admiral Cannon from " + admiralName + ".");
                if (loadout != null)
                    loadout.ServerNotice($"You found an Admiral Cannon aboard {admiralName}! "
                        + "Mount it in Ship Equipment (E).", true);
                // Sent at once so the owning client sees the new cannon in its equipment.
                ServerSendSnapshot();
            }
            // Crew finding: only for those who worked it - 10% share or more.
            if (share >= 0.10f)
                ServerRewardCrew(CrewRewards.Veteran, share >= 0.25f ? 7 : 3, "admiral:" + admiralName);
            // The crew finding above gives 7 for a share of 25% or more and 3 for 10% up to 25%.
            // The refresh runs once here, whichever branches fired.
            ServerRefresh();
        }

        /// <summary>An NPC was sunk: sinking counters.</summary>
        private void ServerCountNpcSink(string npcName, bool boarded)
        {
            // FromName maps the ship's name to a catalog entry. When it returns null, only the
            // generic npc_sinks and sinkings hall counters move.
            var type = SeeFight3D.Npc.NpcCatalog.FromName(npcName);
            // These two are hall counters only; this method leaves the profile's sinksNpc field
            // unchanged.
            Captain.Hall("npc_sinks");
            Captain.Hall("sinkings");
            // A creature that is also marked as a wreck does not count as a monster sink.
            if (type != null && type.creature && !type.wreck)
            {
                Captain.Profile.monsterSinks++;
                Captain.Hall("monster_sinks");
            }
            // Bosses and admirals both feed the boss counters.
            if (type != null && (type.boss || type.admiral))
            {
                Captain.Profile.bossSinks++;
                Captain.Hall("boss_sinks");
            }
            if (boarded)
            {
                Captain.Profile.boardings++;
                Captain.Hall("boardings");
            }
        }

        /// <summary>Sinking another player's ship: PvP renown with the short anti-farming line. Authoritative.</summary>
        public void ServerPvpSink(CaptainProfile victim)
        {
            // Sinking yourself, or a victim without a captain, is ignored entirely, so not even
            // the PvP counters move.
            if (!IsServer || Captain == null || victim == null || victim == this || victim.Captain == null) return;
            var prof = Captain.Profile;
            prof.sinksPvp++;
            Captain.Hall("player_sinks");
            Captain.Hall("sinkings");
            string victimUid = victim.Captain.Profile.uid;
            // Kill times come from realtimeSinceStartup and live in this killer's `_pvpKills`,
            // keyed by the victim's uid.
            float now = Time.realtimeSinceStartup;
            float window = RankCatalog.Rules.pvpRepeatWindowMinutes * 60f;
            if (!_pvpKills.TryGetValue(victimUid, out var kills)) _pvpKills[victimUid] = kills = new List<float>();
            // Kills older than the repeat window are dropped first, so only recent kills of this
            // same victim count.
            kills.RemoveAll(t => now - t > window);
            // Repeats are counted before the current kill is added, so the first kill in a window
            // has 0 repeats.
            int repeats = kills.Count;
            kills.Add(now);
            // Renown decays geometrically and stops at pvpRepeatMax. With a rate of 50, factor 0.5
            // and max 3, repeats 0, 1, 2 and 3 give 50, 25, 12 and 0. The 12 comes from
            // Math.Round's default rounding of 12.5 to the even 12.
            long award = repeats >= RankCatalog.Rules.pvpRepeatMax ? 0
                : (long)Math.Round(RankCatalog.Rules.pvp * Math.Pow(RankCatalog.Rules.pvpRepeatFactor, repeats));
            Captain.Ledger("pvp_sink",
                $"victim:{victimUid},repeat:{repeats},renown:+{award}");
            ServerLog("battles", "You sank " + victim.Captain.Profile.name + "'s ship.");
            // Both sides get a battle log line, even when no renown is paid.
            victim.ServerLog("battles", prof.name + " sank your ship.");
            if (award > 0) ServerGrantRenown(award);
            var loadout = GetComponent<ShipLoadout>();
            // The notice's highlight flag follows whether renown was paid.
            if (loadout != null)
                loadout.ServerNotice(award > 0
                    ? $"Sank {victim.Captain.Profile.name}: +{award} renown"
                    : $"Sank {victim.Captain.Profile.name} again: no renown this soon", award > 0);
            ServerRefresh();
        }

        /// <summary>Server-side renown adjustment for operations: the pirate rank follows the daily ranking.</summary>
        public string ServerAdjustRenown(long delta, string reason, string by)
        {
            // Returns a status text for the operator instead of throwing.
            if (!IsServer || Captain == null) return "no captain";
            var prof = Captain.Profile;
            long before = prof.renown;
            // Gains go through ServerGrantRenown, while losses are applied directly and floored at
            // zero. For example, renown 30 with delta -50 becomes 0, and the ledger records the
            // requested -50.
            if (delta > 0) ServerGrantRenown(delta);
            else prof.renown = Math.Max(0L, prof.renown + delta);
            // Commas in the reason become semicolons because the ledger line is a comma-separated
            // list of key:value fields.
            Captain.Ledger("rank_adjust",
                $"renown:{(delta >= 0 ? "+" : "")}{delta},before:{before},after:{prof.renown},by:{by}," +
                $"reason:{(reason ?? "").Replace(',', ';')}");
            Captain.Dirty = true;
            ServerRefresh();
            ServerSendSnapshot();
            // Only renown changes here; the reply tells the operator that the pirate rank waits
            // for the daily ranking.
            return $"{prof.name}: renown {before:N0} -> {prof.renown:N0} " +
                   $"(renown grade {RankCatalog.RenownGrade(prof.renown)}; " +
                   $"the pirate rank follows at the next daily ranking)";
        }

        /// <summary>Glitter pickup: pearls, renown, xp and gold.</summary>
        public void ServerGrantPickup(string notice, long xp, long gold, long pearls)
        {
            if (!IsServer || Captain == null) return;
            // Every pickup logs a treasure, bumps the treasure counters and grants the flat
            // treasure renown, whatever the amounts.
            ServerLog("treasures", "You found a sea treasure.");
            if (pearls > 0)
            {
                Captain.Profile.pearls += pearls;
                Captain.Ledger("glitter", $"pearls:+{pearls}");
                ServerLog("received", $"You received {pearls:N0} x Pearls.");
            }
            Captain.Profile.treasures++; Captain.Hall("treasures");
            ServerGrantRenown(RankCatalog.Rules.treasure);
            Grant(xp, 0, gold, "glitter");
            // Counts one glitter pickup toward quest progress.
            ServerQuestEvent("glitter", "", 1);
            var loadout = GetComponent<ShipLoadout>();
            // The notice text comes from the caller unchanged.
            if (loadout != null) loadout.ServerNotice(notice, true);
        }

        // Dev: sink the nearest live NPC of the given catalog id within 900 units.
        public void DevSinkNearest(string npcType)
        {
            if (IsSpawned && IsOwner) DevSinkNearestServerRpc(new FixedString32Bytes(npcType));
        }

        /// <summary>Dev cheat: the client sends the NPC catalog id; the server finds the nearest live one.</summary>
        [ServerRpc]
        private void DevSinkNearestServerRpc(FixedString32Bytes npcType)
        {
            // Returns early when Guard refuses this call for this captain.
            if (!Guard(nameof(DevSinkNearest), 2f, 5)) return;
            // The cheat is active only when the server process was started with `--dev-cheats`.
            if (!ProfileArgs.Has("--dev-cheats")) return;
            string wanted = npcType.ToString();
            ShipHullHealth best = null;
            // Squared distances are compared, so the 900-unit radius becomes 810,000 and no square
            // root is needed.
            float bestD = 900f * 900f;
            foreach (var any in FindObjectsByType<ShipHullHealth>())
            {
                if (any.IsSunk) continue;
                // Ships are matched by resolving their GameObject name through the NPC catalog and
                // comparing the catalog id.
                var type = SeeFight3D.Npc.NpcCatalog.FromName(any.name);
                if (type == null || type.id != wanted) continue;
                float d = (any.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = any; }
            }
            // Ten times max HP is dealt, credited to the calling client.
            if (best != null) best.ApplyDamage(best.MaxHp * 10f, OwnerClientId);
        }

        // Dev: respawn a ship 60 units ahead of the calling player.
        public void DevRespawnNear(ulong netId)
        {
            if (IsSpawned && IsOwner) DevRespawnNearServerRpc(netId);
        }

        [ServerRpc]
        private void DevRespawnNearServerRpc(ulong netId)
        {
            if (!Guard(nameof(DevRespawnNear), 2f, 5)) return;
            if (!ProfileArgs.Has("--dev-cheats")) return;
            // Ids that are not currently spawned, or whose object is gone, are ignored.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(netId, out var no) || no == null) return;
            var hull = no.GetComponent<ShipHullHealth>();
            // The target reappears 60 units along this captain's forward direction.
            if (hull != null) hull.ServerDevRespawnAt(transform.position + transform.forward * 60f);
        }

        // Dev cheats (behind the dev-cheats opt-in): deal `amount` damage to the nearest NPC of
        // the catalog id within 900 units; anonymous damage carries no attacker (ulong.MaxValue).
        public void DevHitNearest(string npcType, float amount)
        {
            // The hit is credited to the caller.
            if (IsSpawned && IsOwner) DevHitNearestServerRpc(new FixedString32Bytes(npcType), amount, false);
        }

        public void DevHurtNearestAnonymous(string npcType, float amount)
        {
            // Same search, but the damage carries no attacker.
            if (IsSpawned && IsOwner) DevHitNearestServerRpc(new FixedString32Bytes(npcType), amount, true);
        }

        [ServerRpc]
        private void DevHitNearestServerRpc(FixedString32Bytes npcType, float amount, bool anonymous)
        {
            // This search matches DevSinkNearestServerRpc; only the damage step differs.
            if (!Guard(nameof(DevHitNearest), 2f, 5)) return;
            if (!ProfileArgs.Has("--dev-cheats")) return;
            string wanted = npcType.ToString();
            ShipHullHealth best = null;
            float bestD = 900f * 900f;
            foreach (var any in FindObjectsByType<ShipHullHealth>())
            {
                if (any.IsSunk) continue;
                var type = SeeFight3D.Npc.NpcCatalog.FromName(any.name);
                if (type == null || type.id != wanted) continue;
                float d = (any.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = any; }
            }
            if (best != null)
                best.ApplyDamage(Mathf.Clamp(amount, 1f, 100000f), anonymous ? ulong.MaxValue : OwnerClientId);
        }

        // Cauldron of Aruba: offer Mojo Flasks in the Safe Haven for a roll of rewards.
        public void Cauldron(int flasks)
        {
            if (IsSpawned && IsOwner) CauldronServerRpc(flasks);
        }

        [ServerRpc]
        private void CauldronServerRpc(int flasks)
        {
            // Guard is called with a different last argument here than in the dev RPCs.
            if (!Guard(nameof(Cauldron), 2f, 4)) return;
            if (Captain == null) return;
            var prof = Captain.Profile;
            string refusal = null;
            // With no active SeaWorld the zone is null, and InHaven receives a null zone code.
            var zone = SeaWorld.Active ? SeaWorld.ZoneAt(transform.position) : null;
            // Checks run in order (allowed amount, location, balance) and only the first failing
            // check's refusal is used.
            if (System.Array.IndexOf(CauldronCatalog.Amounts, flasks) < 0 || flasks > RestockTo)
                refusal = "Choose 1, 10, 50, 100 or 500 flasks.";
            else if (!CauldronCatalog.InHaven(transform.position, zone != null ? zone.code : null))
                refusal = "The Cauldron of Aruba is in the Safe Haven: sail to the main pier of 1-1.";
            else if (prof.mojoFlasks < flasks)
                refusal = $"Not enough Mojo Flasks ({prof.mojoFlasks:N0}): pick up glitters at sea.";
            // A refusal goes only to the owner, with empty JSON, and nothing is spent.
            if (refusal != null) { CauldronClientRpc("", refusal, OwnerOnly()); return; }
            // The seed mixes tick count, owner id and lifetime flasks thrown, so back-to-back
            // rolls by one captain differ. Integer overflow simply wraps.
            var rng = new System.Random(Environment.TickCount * 31 + (int)OwnerClientId * 7919
                                        + (int)prof.cauldronFlasks);
            var lines = CauldronCatalog.Roll(flasks, rng);
            // Flasks are deducted only after validation, and the lifetime total grows by the same
            // amount.
            prof.mojoFlasks -= flasks;
            prof.cauldronFlasks += flasks;
            var loadout = GetComponent<ShipLoadout>();
            bool changedCrew = false;
            var ledger = new System.Text.StringBuilder($"flasks:-{flasks}");
            foreach (var l in lines)
            {
                var kind = CauldronCatalog.KindOf(l.id);
                switch (kind)
                {
                    case CauldronCatalog.Kind.Mojo:
                        // A Mojo line hands flasks straight back into the balance.
                        prof.mojoFlasks += l.amount;
                        break;
                    case CauldronCatalog.Kind.Crew:
                        // Unknown crew ids are skipped here but still written to the ledger below.
                        var crewDef = CrewCatalog.Get(l.target);
                        if (crewDef != null)
                        {
                            prof.crew ??= new List<CrewOwned>();
                            var owned = prof.crew.Find(x => x.id == l.target);
                            long now = CrewEffects.NowUnix;
                            if (owned == null) { owned = new CrewOwned { id = l.target, acquiredUnix = now }; prof.crew.Add(owned); }
                            // Timed crew extend from the later of the current expiry or now, by
                            // amount days with a minimum of 1. For example, an expiry 2 days ahead
                            // plus amount 3 ends 5 days ahead. Untimed crew store 0.
                            owned.expiresUnix = crewDef.Timed
                                ? Math.Max(owned.expiresUnix, now) + Math.Max(1, l.amount) * 86400L
                                : 0;
                            // Crew that cannot be moved are equipped at once.
                            if (!CrewCatalog.Movable(crewDef)) owned.equipped = true;
                            changedCrew = true;
                        }
                        break;
                    case CauldronCatalog.Kind.BonusMap:
                        // The target is a zone id. ServerGrantMapPieces reports an overflow count
                        // and a refund text, and that text is appended to the label shown to the
                        // player.
                        if (int.TryParse(l.target, out int zoneId))
                        {
                            int overflow = ServerGrantMapPieces(zoneId, l.amount, out string refund);
                            l.label += " " + refund;
                            if (overflow > 0) ledger.Append($",bonus_map_full:{zoneId}:+{overflow}");
                        }
                        break;
                    default:
                        // Any other kind treats the target as a loadout index, and it is skipped
                        // when there is no loadout or the target does not parse.
                        if (loadout != null && int.TryParse(l.target, out int idx))
                            loadout.ServerAdd(idx, l.amount);
                        break;
                }
                // Every rolled line is ledgered and logged, including ones skipped above.
                ledger.Append($",{l.id}:{l.target}:+{l.amount}");
                ServerLog("cauldron", $"You received {l.amount:N0} x {l.label}.");
            }
            Captain.Ledger("cauldron", ledger.ToString());
            ServerLog("paid", $"{flasks:N0} x Mojo Flask were thrown into the Cauldron of Aruba.");
            Captain.Dirty = true;
            // Ship stats are reapplied only when crew changed.
            if (changedCrew) ServerApplyShip();
            ServerRefresh();
            ServerSendSnapshot();
            if (loadout != null)
                loadout.ServerNotice($"The Cauldron of Aruba answers: {flasks} flask{(flasks > 1 ? "s" : "")}," +
                                     $" {lines.Count} kind{(lines.Count > 1 ? "s" : "")} of reward", true);
            // The rolled lines, including any edited labels, are serialized with JsonUtility for
            // the owner.
            CauldronClientRpc(JsonUtility.ToJson(new CauldronReply { lines = lines }), "", OwnerOnly());
        }

        /// <summary>
        /// Builds send parameters that target only this object's owner client.
        /// </summary>
        private ClientRpcParams OwnerOnly() =>
            new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } } };

        [ClientRpc]
        private void CauldronClientRpc(string json, string error, ClientRpcParams _ = default)
        {
            if (!IsOwner) return;
            // Empty JSON yields null lines, and an empty error is passed on as null, so listeners
            // test for null.
            List<CauldronCatalog.Line> lines = string.IsNullOrEmpty(json) ? null
                : JsonUtility.FromJson<CauldronReply>(json)?.lines;
            LocalCauldronResult?.Invoke(lines, string.IsNullOrEmpty(error) ? null : error);
        }

        /// <summary>Adds Mojo Flasks to the captain's profile and records the source.</summary>
        public void ServerGrantMojo(int n, string source)
        {
            // Zero or negative amounts are ignored.
            if (!IsServer || Captain == null || n <= 0) return;
            Captain.Profile.mojoFlasks += n;
            Captain.Ledger("mojo", $"+{n},source:{source}");
            Captain.Dirty = true;
            ServerRefresh();
        }

        // Dev: a test admiral reward plus a common crew reward.
        public void DevCrewRewards()
        {
            if (IsSpawned && IsOwner) DevCrewRewardsServerRpc();
        }

        [ServerRpc]
        private void DevCrewRewardsServerRpc()
        {
            if (!Guard(nameof(DevCrewRewards), 2f, 5)) return;
            if (!ProfileArgs.Has("--dev-cheats") || Captain == null) return;
            // Uses zero gold, XP and pearls, share 0.5 and 2 captains. Renown therefore equals the
            // boss rate, admiral loot and the 20% cannon chance still apply, and the crew finding
            // gives 7.
            ServerGrantAdmiralReward("Test Admiral", 0, 0, 0, 0.5f, 2, true);
            ServerRewardCrew(CrewRewards.Common, 2, "event:dev");
        }

        // Dev: grant Mojo Flasks to test the Cauldron of Aruba.
        public void DevGrantMojo(int n)
        {
            if (IsSpawned && IsOwner) DevGrantMojoServerRpc(n);
        }

        [ServerRpc]
        private void DevGrantMojoServerRpc(int n)
        {
            if (!Guard(nameof(DevGrantMojo), 2f, 5)) return;
            if (!ProfileArgs.Has("--dev-cheats")) return;
            // The requested amount is clamped to between 1 and 100,000 before granting.
            ServerGrantMojo(Mathf.Clamp(n, 1, 100000), "dev");
        }

        /// <summary>
        /// Forwards to TavernServerRpc only when spawned and owned locally.
        /// </summary>
        public void TavernGrog() { if (IsSpawned && IsOwner) TavernServerRpc(); }
    }
}
