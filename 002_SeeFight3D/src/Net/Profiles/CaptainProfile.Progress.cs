/*
 * Handles a captain's progress and economy on the server, such as guild donations and payouts,
 * sink, combat, event and map rewards, sail loss on sinking, and dev grants. Server methods change
 * the bound Captain's profile, usually write a ledger entry and a log line, and then call
 * ServerRefresh. ServerBind must run first, because most server methods return early while Captain
 * is null. On spawn, network variable changes are wired to local UI events, and Update drives the
 * server's periodic ticks. Owner requests arrive through ownership-checked RPCs that pass Guard
 * first; the dev RPCs also require the --dev-cheats argument.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>The owner's progress, on their own ship. Server dials it up; the owner watches.</summary>
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        /// <summary>
        /// Set only by ServerBind on the server, so it stays null on clients and every
        /// Captain-guarded method does nothing there.
        /// </summary>
        public Captain Captain { get; private set; }
        /// <summary>
        /// These read the networked variables, not the profile, so on a client they show the last
        /// values replicated from the server.
        /// </summary>
        public int Level => _level.Value;
        public int EliteLevel => _eliteLevel.Value;
        public long Xp => _xp.Value;
        public long ElitePoints => _elp.Value;
        public long Gold => _gold.Value;
        public long Pearls => _pearls.Value;
        public long Crystals => _crystals.Value;
        public long Mojo => _mojo.Value;

        [ServerRpc(RequireOwnership = true)]
        void GuildDonateServerRpc(long gold, long pearls)
        {
            // A false result from Guard drops the request silently, before any check or deduction.
            if (!Guard("GuildDonate", 1f, 3f)) return;
            ServerGuildDonate(gold, pearls);
        }

        /// <summary>
        /// Declared async void so the RPC returns at once while the treasury request is awaited.
        /// </summary>
        async void ServerGuildDonate(long gold, long pearls)
        {
            var lo = GetComponent<ShipLoadout>();
            if (Captain == null || string.IsNullOrEmpty(GuildId))
            {
                lo?.ServerNotice("Join a guild first.", false);
                return;
            }
            var p = Captain.Profile;
            // Each amount is clamped to between 0 and the smaller of the balance and int.MaxValue,
            // because it is cast to int for the request. For example, a balance of 500 and a
            // request of 800 gives 500, and a request of -5 gives 0.
            gold = System.Math.Clamp(gold, 0, System.Math.Min(p.gold, int.MaxValue));
            pearls = System.Math.Clamp(pearls, 0, System.Math.Min(p.pearls, int.MaxValue));
            if (gold == 0 && pearls == 0)
            {
                lo?.ServerNotice("Nothing to donate.", false);
                return;
            }
            // Deduct locally first, keep a refund note in case the authority says no.
            p.gold -= gold;
            p.pearls -= pearls;
            Captain.Ledger("guild_donate", $"gold:-{gold},pearls:-{pearls},guild:{GuildId}");
            ServerRefresh();
            // The gold amount travels in the port field and the pearls in hallPage. The int casts
            // cannot overflow because of the clamp above.
            var r = await ProfileClient.Send(new ProfileRequest
            {
                op = "guild_deposit",
                secret = ProfileArgs.ReadSecret(),
                server = World.Maps.MapSession.CurrentMapId,
                uid = Uid,
                port = (int)gold,
                hallPage = (int)pearls,
            }, 6000);
            if (this == null || Captain == null) return; // left the world while answering
            // A missing or refused reply gives back exactly the amounts deducted, with its own
            // ledger entry, so the balance ends where it started.
            if (r == null || !r.ok)
            {
                p.gold += gold;
                p.pearls += pearls;
                Captain.Ledger("guild_donate_refund", $"gold:+{gold},pearls:+{pearls}");
                ServerRefresh();
                lo?.ServerNotice("The guild treasury did not answer: nothing was donated.", false);
                return;
            }
            // The wording covers three cases: both currencies, gold only, or pearls only. Both
            // being zero cannot reach here because of the earlier return.
            ServerLog("guild", gold > 0 && pearls > 0 ? $"You paid {gold:N0} gold and {pearls:N0} pearls into the guild treasury."
                : gold > 0 ? $"You paid {gold:N0} gold into the guild treasury." : $"You paid {pearls:N0} pearls into the guild treasury.");
            lo?.ServerNotice(gold > 0 && pearls > 0 ? $"Donated {gold:N0} gold and {pearls:N0} pearls to the guild"
                : gold > 0 ? $"Donated {gold:N0} gold to the guild" : $"Donated {pearls:N0} pearls to the guild", true);
        }

        /// <summary>
        /// Non-positive amounts are ignored. The gold is credited directly, with no round trip to
        /// the profile service.
        /// </summary>
        public void ServerGuildPayout(long gold)
        {
            if (!IsServer || Captain == null || gold <= 0) return;
            Captain.Profile.gold += gold;
            Captain.Ledger("guild_payout", $"gold:+{gold}");
            ServerLog("guild", $"Your guild paid you {gold:N0} gold.");
            ServerRefresh();
            GetComponent<ShipLoadout>()?.ServerNotice($"Your guild paid you {gold:N0} gold", true);
        }

        public void ServerSetGuild(string id, string tag)
        {
            if (!IsServer) return;
            // Stored as "tag|id", or as an empty string when there is no id. For example, tag
            // "ABC" with id "42" gives "ABC|42".
            string v = string.IsNullOrEmpty(id) ? "" : tag + "|" + id;
            // The first call on this instance only records a baseline, so a captain who is already
            // in a guild gets no "joined" line on load.
            bool first = !_guildKnown;
            _guildKnown = true;
            if (_guild.Value.ToString() == v) return; // nothing changed: not a transition we report
            // Read before the overwrite so the "left" message can still name the old guild's tag.
            string from = GuildId, fromTag = GuildTag;
            _guild.Value = v;
            if (first) return; // the charter that bound us: no joined/left event, no change to report
            // Three transitions are logged: none to some is "joined", some to none is "left", and
            // a switch from "ABC|42" to "XYZ|7" is logged as joining [XYZ].
            if (string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(id)) ServerLog("guild", $"You joined the guild [{tag}].");
            else if (!string.IsNullOrEmpty(from) && string.IsNullOrEmpty(id)) ServerLog("guild", $"You left the guild [{fromTag}].");
            else if (from != id) ServerLog("guild", $"You joined the guild [{tag}].");
        }

        /// <summary>Local UI refreshes the cauldron result when one is brewed.</summary>
        public static event Action<List<SeeFight3D.Combat.CauldronCatalog.Line>, string> LocalCauldronResult;
        /// <summary>Local UI refreshes the quests panel when your quest set changes.</summary>
        public static event Action LocalQuestChanged;

        /// <summary>
        /// Every instance subscribes, but Changed only raises LocalChanged for the owner.
        /// GuildChanged fires on any instance, and only the server listens for sinkings.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsOwner) Local = this;
            _gold.OnValueChanged += (_, _) => Changed();
            _pearls.OnValueChanged += (_, _) => Changed();
            _mojo.OnValueChanged += (_, _) => Changed();
            _xp.OnValueChanged += (_, _) => Changed();
            _elp.OnValueChanged += (_, _) => Changed();
            _level.OnValueChanged += (_, _) => Changed();
            _eliteLevel.OnValueChanged += (_, _) => Changed();
            _design.OnValueChanged += (_, _) => Changed();
            _guild.OnValueChanged += (_, _) => GuildChanged?.Invoke(this);
            _quests.OnValueChanged += (_, _) => { if (IsOwner) LocalQuestChanged?.Invoke(); };
            if (IsServer) ShipHullHealth.ServerSunk += OnAnySunk;
        }

        /// <summary>
        /// Removes the sink handler added in OnNetworkSpawn, so a despawned ship no longer reacts
        /// to sinkings.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (Local == this) Local = null;
            if (IsServer) ShipHullHealth.ServerSunk -= OnAnySunk;
        }

        /// <summary>
        /// ServerSunk fires for every ship, so this handler acts only when the sunk hull is on this
        /// ship's own game object.
        /// </summary>
        void OnAnySunk(ShipHullHealth h)
        {
            if (h == null || h.gameObject != gameObject || Captain == null) return;
            var p = Captain.Profile;
            // With no sails list or no mounted sails there is nothing to tear.
            if (p.sails == null || EconomyCatalog.SailsMounted(p) == 0) return;
            var lo = GetComponent<ShipLoadout>();
            if (Crew.SailRepair) // The Sailmaker: nothing is torn.
            {
                lo?.ServerNotice("Your Sailmaker mended the sails", true);
                return;
            }
            int torn = 0;
            // Each entry loses its equipped count from owned. For example, owned 3 with equipped 2
            // becomes owned 1 with equipped 0, and adds 2 to torn.
            foreach (var s in p.sails) { torn += s.equipped; s.owned -= s.equipped; s.equipped = 0; }
            // Entries left with nothing owned are dropped from the list.
            p.sails.RemoveAll(x => x.owned <= 0);
            Captain.Ledger("sails_lost", $"sunk:-{torn}");
            ServerLog("received", $"Your ship sank: {torn} sails were torn away.");
            lo?.ServerNotice($"{torn} sails torn away: buy new ones in the Shop (a Sailmaker keeps them)", false);
            // Reapplies the rig so the sail speed bonus reflects the lost sails.
            ServerApplyShip();
            Captain.Dirty = true;
        }

        void Changed()
        {
            if (IsOwner) LocalChanged?.Invoke();
        }

        /// <summary>Server: wire the captain in and push the rig down to the cannons.</summary>
        public void ServerBind(Captain c)
        {
            // Captain is assigned first because ServerApplyShip and ServerRefresh return early
            // without it. The loadout is then loaded before the rig is pushed to the ship.
            if (!IsServer || c == null) return;
            Captain = c;
            c.Ship = this;
            _harbor.Value = HarborCentre; // stamp where THIS characters harbor is, before any captain_built
            var lo = GetComponent<ShipLoadout>();
            if (lo != null) lo.ServerLoadFrom(c.Profile);
            ServerApplyShip();
            ServerRefresh();
        }

        void Update()
        {
            // Runs only on a bound server instance. The leave and quest ticks run every frame,
            // while restock and crew expiry have their own countdowns.
            if (!IsServer || Captain == null) return;
            ServerLeaveTick();
            ServerQuestTick();
            _restockTick -= Time.deltaTime;
            // The quartermaster runs at most once every 5 seconds of frame time.
            if (_restockTick <= 0f) { _restockTick = 5f; ServerQuartermaster(); }
            _crewTick -= Time.deltaTime;
            // This return skips only crew expiry; the restock countdown above has already advanced
            // this frame.
            if (_crewTick > 0f) return;
            _crewTick = LogoutSeconds;
            ServerCrewExpiry();
        }

        /// <summary>Server: push the profile's rig onto the guns, sails, voodoo and hull.</summary>
        public void ServerApplyShip()
        {
            if (!IsServer || Captain == null) return;
            var p = Captain.Profile;
            // Crew effects are recomputed from the profile at the current time before anything
            // below reads Crew.
            Crew = CrewEffects.Compute(p, CrewEffects.NowUnix);
            var battery = GetComponent<ShipCannonBattery>();
            if (battery != null) battery.ServerApplyLoadout(p);
            GetComponent<ShipLoadout>()?.ServerSetSailBonus(EconomyCatalog.SailPoints(p) * EconomyCatalog.SailSpeedPerPoint);
            bool voodoo = Crew.VoodooPoints > 0 || Crew.VoodooRepair > 0;
            // With any voodoo points or repair, the strength is VoodooBase plus points times
            // VoodooScale, otherwise 0. The repair rate is VoodooRepair times 0.1 divided by 3, so
            // 3 repair gives 0.1.
            GetComponent<ShipHullHealth>()?.ServerSetVoodoo(voodoo ? EconomyCatalog.VoodooBase + Crew.VoodooPoints * EconomyCatalog.VoodooScale : 0f, Crew.VoodooRepair * 0.1f / 3f);
            // The designs decisive lines resize the hull of a ship that already exists.
            var hull = GetComponent<ShipHullHealth>();
            if (hull != null)
            {
                float hp = EconomyCatalog.MaxHp(p);
                // The hull is resized only when its maximum differs by more than 0.5 HP, so small
                // float drift does not rewrite it.
                if (Mathf.Abs(hull.MaxHp - hp) > 0.5f)
                {
                    // The health fraction is kept across the resize. For example, 800 of 1000
                    // (0.8) with a new maximum of 1200 becomes 960. A hull at 0.999 or more gets
                    // no explicit ServerSetHp call.
                    float fraction = hull.Normalized;
                    hull.ConfigureMaxHp(hp);
                    if (fraction < 0.999f) hull.ServerSetHp(hp * fraction);
                }
            }
        }

        /// <summary>Server: combat stats, ammunition used and the shot's XP and elite points.</summary>
        public void ServerCombatRewards(float dealt, float elp, float bestHit, int ammo, int fired, float shotXp = 0f)
        {
            if (!IsServer || Captain == null) return;
            var p = Captain.Profile;
            // Shot XP and elite points are rounded to the nearest whole number, while dealt damage
            // and best hit are truncated below.
            long sx = (long)Mathf.Round(shotXp), se = (long)Mathf.Round(elp);
            p.damageDealt += (long)dealt;
            Captain.Hall("damage", (long)dealt);
            if (bestHit > p.bestHit) p.bestHit = (long)bestHit;
            var lo = GetComponent<ShipLoadout>();
            // Ammunition is deducted only when shots were fired and the type is not unlimited. The
            // loadout's answer is used when there is one, otherwise the catalog entry's.
            if (fired > 0 && !(lo != null ? lo.IsUnlimited(ammo) : LoadoutCatalog.All[ammo].Unlimited))
                Captain.Count(LoadoutCatalog.All[ammo].Id, -fired);
            // Grants the shot's XP and elite points, with no gold and no label.
            Grant(sx, se, 0, null);
        }

        /// <summary>Server: a decoded map's payout, applied immediately. <paramref name="label"/> names it in logs
        /// and notices ("Treasure map", "X famous ship", …).</summary>
        public void ServerBonusPay(SeeFight3D.Combat.BonusMaps.Pay pay, string label)
        {
            if (!IsServer || Captain == null) return;
            // Pearls are added directly, while XP and gold go through Grant under the "bonus_map"
            // label.
            Captain.Profile.pearls += pay.Pearls;
            Grant(pay.Xp, 0, pay.Gold, "bonus_map");
            var lo = GetComponent<ShipLoadout>();
            var parts = new List<string> { $"{pay.Gold:N0} gold", $"{pay.Pearls:N0} pearls", $"{pay.Xp:N0} XP" };
            // Items go straight into the captains hold.
            if (pay.Items != null) foreach (var (itemId, qty) in pay.Items)
            {
                int idx = SeeFight3D.Combat.LoadoutCatalog.IndexOf(itemId);
                // Unknown item ids and non-positive quantities are skipped, and they do not appear
                // in the summary.
                if (idx < 0 || qty <= 0) continue;
                lo?.ServerAdd(idx, qty);
                Captain.Count(itemId, qty);
                parts.Add($"{qty:N0} x {SeeFight3D.Combat.LoadoutCatalog.All[idx].Name}");
            }
            // The ledger and the log share the same parts list, so both record gold, pearls, XP
            // and every granted item.
            Captain.Ledger("bonus_map", $"{label}:{string.Join(",", parts)}");
            ServerLog("bonus", $"{label}: {string.Join(", ", parts)}.");
            lo?.ServerNotice($"{label}: +{pay.Gold:N0} gold  +{pay.Pearls:N0} pearls"
                + (pay.Prize != null ? $"  ·  prize: {pay.Prize}" : ""), true);
            Captain.Dirty = true;
            ServerRefresh();
        }

        /// <summary>Dev cheat (ProfileArgs --dev-cheats only): add items to the captain directly.</summary>
        public void DevGiveItem(string id, int n)
        {
            // Only the owning client of a spawned object sends the request; the server repeats its
            // own checks.
            if (!IsSpawned || !IsOwner) return;
            DevGiveItemServerRpc(new FixedString64Bytes(id), n);
        }

        /// <summary>Flood the local player's war log with 1500 fake lines (dev only).</summary>
        public void DevFillLogbook()
        {
            if (!IsSpawned || !IsOwner) return;
            DevFillLogbookServerRpc();
        }

        [ServerRpc(RequireOwnership = true)]
        void DevFillLogbookServerRpc()
        {
            if (!Guard("DevFillLogbook", 1f, 2f)) return;
            if (!SeeFight3D.Net.Profiles.ProfileArgs.Has("--dev-cheats") || Captain == null) return;
            // Writes 1500 lines to the log in a single call.
            for (int i = 0; i < 1500; i++)
                Captain.Log("used", $"-1x Agwe's Armor Plates was removed. Reason: Used. (test line {i})");
        }

        /// <summary>Adds pieces for a map (combine if full); returns completed maps count. Dev cheat + any pickup path.</summary>
        int ServerGrantMapPieces(int mapItem, int n, out string progress)
        {
            // progress stays empty when the map item or the captain is unknown.
            progress = "";
            var def = SeeFight3D.Combat.BonusMaps.ByItem(mapItem);
            if (def == null || Captain == null) return 0;
            var p = Captain.Profile;
            // AddPieces returns how many full maps were completed, and the completed maps are
            // added to the hold as the map item.
            int done = SeeFight3D.Combat.BonusMaps.AddPieces(p, def, n);
            if (done > 0)
            {
                var loadout = GetComponent<ShipLoadout>();
                loadout?.ServerAdd(mapItem, done);
                Captain.Count(def.Id, done);
            }
            int held = SeeFight3D.Combat.BonusMaps.PiecesHeld(p, def);
            // For example, with a 5-piece map, one map completed and 2 pieces left, this gives "-
            // 5 pieces: full <name> map! (2/5 towards the next)". With no completion it gives just
            // "(2/5)".
            progress = done > 0
                ? $"- {def.Pieces} pieces: full {def.Name} map{(done > 1 ? $" x{done}" : "")}! ({held}/{def.Pieces} towards the next)"
                : $"({held}/{def.Pieces})";
            Captain.Dirty = true;
            return done;
        }

        /// <summary>Dev cheat: grant N pieces with the same combine rule real pickups use.</summary>
        public void DevGiveMapPieces(int mapItem, int n)
        {
            if (!IsSpawned || !IsOwner) return;
            DevGiveMapPiecesServerRpc(mapItem, n);
        }

        [ServerRpc(RequireOwnership = true)]
        void DevGiveMapPiecesServerRpc(int mapItem, int n)
        {
            if (!Guard("DevMapPieces", 1f, 5f)) return;
            // n must be between 1 and 100. A null Captain is handled inside ServerGrantMapPieces.
            if (!SeeFight3D.Net.Profiles.ProfileArgs.Has("--dev-cheats") || n <= 0 || n > 100) return;
            ServerGrantMapPieces(mapItem, n, out string progress);
            UnityEngine.Debug.Log($"[SeeFight3D] Dev map pieces for client {OwnerClientId}: item {mapItem} +{n} {progress}");
            ServerSendSnapshot();
        }

        [ServerRpc(RequireOwnership = true)]
        void DevGiveItemServerRpc(FixedString64Bytes id, int n)
        {
            if (!Guard("DevGiveItem", 2f, 5f)) return;
            if (!SeeFight3D.Net.Profiles.ProfileArgs.Has("--dev-cheats") || Captain == null) return;
            int idx = LoadoutCatalog.IndexOf(id.ToString());
            // An unknown id, or a count outside 1 to 10000, is ignored.
            if (idx < 0 || n <= 0 || n > 10000) return;
            GetComponent<ShipLoadout>()?.ServerAdd(idx, n);
            Captain.Count(id.ToString(), n);
        }

        /// <summary>Server: a bare sink pays the species XP and gold flat; boarding doubles it.</summary>
        public void ServerSinkReward(string npcName, bool boarded, bool full = true, float scale = 1f)
        {
            if (!IsServer || Captain == null) return;
            // Boarding doubles XP, gold, renown, pearls and crystals.
            int mult = boarded ? 2 : 1;
            // The global NPC multiplier is floored at 0.1 and then scaled. For example, SinkXp
            // 100, boarded, multiplier 1.5 and scale 1 gives 300 XP, while a multiplier of 0 still
            // gives 20.
            float boost = Mathf.Max(0.1f, Balance.GameBalanceManager.Settings.npcRewardMultiplier) * scale;
            long xp = (long)Mathf.Round(EconomyCatalog.SinkXp(npcName) * mult * boost);
            long gold = (long)Mathf.Round(EconomyCatalog.SinkGold(npcName) * mult * boost);
            Captain.Profile.sinksNpc++;
            ServerCountNpcSink(npcName, boarded);
            var nt = Npc.NpcCatalog.FromName(npcName);
            // The log category is "boarding" when boarded, "monsters" for a creature that is not a
            // wreck, and "npcs" otherwise.
            if (boarded) ServerLog("boarding", $"You boarded {(nt != null ? nt.name : npcName)}.");
            else if (nt != null && nt.creature && !nt.wreck) ServerLog("monsters", $"Monster killed: {nt.name}.");
            else ServerLog("npcs", $"You sank {(nt != null ? nt.name : npcName)}.");
            UnityEngine.Debug.Log($"[SeeFight3D] Sink reward {npcName} -> {Captain.Profile.uid}: +{xp} XP +{gold} gold ({(full ? "full" : "xp+gold only")}, hull scale {scale:0.00}{(boarded ? ", boarded" : "")})");
            if (!full)
            {
                // XP and gold only: no renown, pearls or crystals.
                Grant(xp, 0, gold, boarded ? "board" : "sink");
                var lo = GetComponent<ShipLoadout>();
                if (lo != null) lo.ServerNotice($"+{xp:N0} XP  +{gold:N0} gold", true);
                ServerQuestEvent("sink", Npc.NpcCatalog.FromName(npcName)?.id ?? "", 1);
                return;
            }
            // Pearls and crystals use only the boarding multiplier, not the NPC multiplier or
            // scale. Crystals are rolled from _lootRng.
            ServerGrantRenown(RankCatalog.SinkRenown(npcName) * mult);
            Grant(xp, 0, gold, boarded ? "board" : "sink");
            long pearls = (long)Mathf.Round(EconomyCatalog.SinkPearls(npcName) * mult);
            if (pearls > 0)
            {
                Captain.Profile.pearls += pearls;
                Captain.Ledger("sink", $"pearls:+{pearls}");
                ServerLog("received", $"You received {pearls:N0} x Pearls.");
                ServerRefresh();
            }
            long cry = EconomyCatalog.SinkCrystals(npcName, _lootRng) * mult;
            if (cry > 0)
            {
                Captain.Profile.crystals += cry;
                Captain.Ledger("sink", $"crystals:+{cry}");
                ServerLog("received", $"You received {cry:N0} x Crystals.");
                ServerRefresh();
            }
            var loadout = GetComponent<ShipLoadout>();
            if (loadout != null) loadout.ServerNotice($"+{xp} XP  +{gold:N0} gold" + (pearls > 0 ? $"  +{pearls} pearls" : "") + (cry > 0 ? $"  +{cry} crystals" : ""), true);
            ServerQuestEvent("sink", Npc.NpcCatalog.FromName(npcName)?.id ?? "", 1); // counting quest: sink N <species>
        }

        /// <summary>Server: an event victory's rewards.</summary>
        public void ServerGrantEventReward(string key, string eventName, long gold, long xp, long pearls)
        {
            if (!IsServer || Captain == null) return;
            // The pearl ledger entry is always written, even for zero, but the "received" log line
            // is only written for a positive amount.
            Captain.Profile.pearls += pearls;
            Captain.Ledger("event", $"{key},pearls:+{pearls}");
            ServerLog("events", $"Event won: {eventName}.");
            if (pearls > 0) ServerLog("received", $"You received {pearls:N0} x Pearls.");
            // Total wins and this week's wins for the Hall of Fame.
            Captain.Profile.eventsWon++;
            string wk = Net.Profiles.HallOfFame.WeekKey(System.DateTime.UtcNow);
            // A new week key resets the weekly counter before it is incremented, so the first win
            // of a week counts 1.
            if (Captain.Profile.eventsWeekKey != wk) { Captain.Profile.eventsWeekKey = wk; Captain.Profile.eventsWeek = 0; }
            Captain.Profile.eventsWeek++;
            Captain.Hall("events", 1);
            ServerGrantRenown(RankCatalog.Rules.eventReward);
            Grant(xp, 0, gold, "event");
            var lo = GetComponent<ShipLoadout>();
            if (lo != null) lo.ServerNotice($"{eventName}: +{xp:N0} XP  +{gold:N0} gold  +{pearls} pearls", true);
            if (UnityEngine.Random.value < 0.35f) ServerRewardCrew(CrewRewards.Common, 2, "event:" + key); // occasional hand, 2 days
        }

        /// <summary>Server: grant a random hand from the pool for the given days.</summary>
        public void ServerRewardCrew(string[] pool, int days, string source)
        {
            // A null or empty pool grants nothing. Random.Range with int arguments excludes the
            // upper bound, so each entry has an equal chance.
            if (!IsServer || Captain == null || pool == null || pool.Length == 0) return;
            ServerGrantCrew(pool[UnityEngine.Random.Range(0, pool.Length)], days, source);
        }
    }
}
