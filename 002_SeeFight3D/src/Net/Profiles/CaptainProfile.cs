/*
 * Runs a captain's quests, map gates, boarding rewards and logbook on the server, with owner-side
 * methods that only forward requests as server RPCs. Each handler or event first checks that it
 * runs on the server and that Captain exists, then changes Captain.Profile, sets Captain.Dirty and
 * calls ServerRefresh to push the result out. Quest progress comes from events (sinking, boarding,
 * damage) and from a half-second tick that also keeps ships out of seas above their level; every
 * path ends in ServerQuestCheckDone, which pays out and may raise the level. Clients read quest
 * state from the synced JSON string, decoded lazily by QuestStateNow.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Combat;
using SeeFight3D.Events;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// A captain's profile, the server's copy of it. It lives on the captain's own
    /// ship's player object: only the owner may send updates, and everyone else
    /// receives a copy they cannot change.
    ///
    /// Quest state travels as JSON text inside a fixed string.
    /// </summary>
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        /// <summary>
        /// Cache for QuestStateNow: the last synced JSON text and what it decoded to, so the text
        /// is only parsed again when it changes.
        /// </summary>
        string _questJson;
        QuestState _questState;

        bool _guildKnown;
        float _crewTick;
        public const int MaxPresets = 6;
        public const int MaxAmmoOrder = 1_000_000;
        public const float HarborRadius = 170f;
        public const float LogoutSeconds = 30f;
        float _leaveStartedAt;
        float _shopWindow;
        int _shopOps;
        public const int RestockBelow = 100;
        public const int RestockTo = 500;
        const int SnapshotChunk = 32000;
        int _snapSeq;
        int _rxGot;
        byte[][] _rx;

        /// <summary>Accept, abandon, or complete a quest (the last with --dev-cheats only).</summary>
        public void Quest(QuestOp op, string questId)
        {
            // Only the spawned owner sends; a null id goes as an empty string, which
            // QuestCatalog.Get must then reject on the server.
            if (IsSpawned && IsOwner) QuestServerRpc((byte)op, questId ?? "");
        }

        public QuestState QuestStateNow
        {
            get
            {
                // The first read always decodes, because _questJson starts null and the synced
                // text never is.
                string j = _quests.Value.ToString();
                if (j != _questJson)
                {
                    _questJson = j;
                    // An empty string, or JSON that decodes to null, gives a default state instead
                    // of null.
                    _questState = string.IsNullOrEmpty(j) ? new QuestState() : (JsonUtility.FromJson<QuestState>(j) ?? new QuestState());
                }
                // Callers never get null back.
                return _questState ?? (_questState = new QuestState());
            }
        }

        [ServerRpc]
        void QuestServerRpc(byte op, FixedString64Bytes questId)
        {
            // Per-client rate limit under the key "Quest": about four a second, bursts of eight.
            if (!Guard("Quest", 4f, 8f)) return;
            if (Captain == null) return;
            var profile = Captain.Profile;
            var loadout = GetComponent<ShipLoadout>();
            QuestDef q = QuestCatalog.Get(questId.ToString());
            if (q == null) return;
            // Created on demand so that Add and RemoveAll below work for profiles that have never
            // held a quest.
            if (profile.quests == null) profile.quests = new System.Collections.Generic.List<QuestActive>();

            switch ((QuestOp)op)
            {
                case QuestOp.Accept:
                {
                    // CannotTake returns null when the quest may be taken; otherwise the reason is
                    // shown to the player.
                    string why = QuestCatalog.CannotTake(profile, q);
                    if (why != null) { loadout?.ServerNotice(why, false); return; }
                    // One counter per objective, all starting at zero.
                    profile.quests.Add(new QuestActive { id = q.id, progress = new int[q.objectives.Length],
                        accepted = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                    Captain.Ledger("quest", q.id + ":accept");
                    ServerLog("quests", "Quest accepted: " + q.title + ".");
                    loadout?.ServerNotice("Quest accepted: " + q.title, true);
                    // Checks equip and reach objectives at once, so a quest whose equipment goal
                    // is already met counts it straight away.
                    ServerQuestStateChecks(true);
                    break;
                }
                case QuestOp.Abandon:
                    // Removing nothing means the quest was not active: return before anything is
                    // logged or saved.
                    if (profile.quests.RemoveAll(a => a.id == q.id) == 0) return;
                    Captain.Ledger("quest", q.id + ":abandon");
                    ServerLog("quests", "Quest abandoned: " + q.title + ".");
                    loadout?.ServerNotice("Quest abandoned: " + q.title, false);
                    break;
                case QuestOp.DevComplete:
                {
                    // Only when the server runs with the --dev-cheats flag.
                    if (!ProfileArgs.Has("--dev-cheats")) return;
                    var a = QuestCatalog.Active(profile, q.id);
                    if (a == null) return;
                    // Bounded by both lengths in case the saved progress array is shorter than the
                    // objective list.
                    for (int i = 0; i < q.objectives.Length && i < a.progress.Length; i++)
                        a.progress[i] = q.objectives[i].count;
                    ServerQuestCheckDone(q, a);
                    break;
                }
            }
            // Reached only by cases that did not return early.
            Captain.Dirty = true;
            ServerRefresh();
        }

        /// <summary>An event happened on the server: sink, board, damage. Count it toward
        /// every active quest that cares, in the right place.</summary>
        void ServerQuestEvent(string kind, string target, long amount)
        {
            // Zero or negative amounts never count.
            if (!IsServer || Captain == null || amount <= 0) return;
            var profile = Captain.Profile;
            if (profile.quests == null || profile.quests.Count == 0) return;
            string here = ZoneCode();
            bool any = false;
            // Iterates a copy because ServerQuestCheckDone removes finished quests from this list.
            foreach (var a in profile.quests.ToArray())
            {
                QuestDef q = QuestCatalog.Get(a.id);
                if (q == null) continue;
                // Keeps existing counts and pads with zeros, or cuts off, when the catalogue's
                // objective count no longer matches.
                if (a.progress.Length != q.objectives.Length) System.Array.Resize(ref a.progress, q.objectives.Length);
                for (int i = 0; i < q.objectives.Length; i++)
                {
                    var o = q.objectives[i];
                    if (a.progress[i] >= o.count) continue;
                    // A sink event also advances loot objectives.
                    bool matches = o.kind == kind || (o.kind == "loot" && kind == "sink");
                    if (!matches) continue;
                    // Glitter objectives ignore the target; an empty target or "any" accepts every
                    // target.
                    if (o.kind != "glitter" && !string.IsNullOrEmpty(o.target) && o.target != "any" && o.target != target) continue;
                    // Objectives tied to a map count only while ZoneCode returns that map's code.
                    if (!string.IsNullOrEmpty(o.map) && o.map != here) continue;
                    int was = a.progress[i];
                    // Clamped to the goal: count 5, progress 3, amount 10 gives 5.
                    a.progress[i] = (int)Math.Min(o.count, a.progress[i] + amount);
                    if (a.progress[i] != was) any = true;
                    // A loot notice goes out only when the counter actually rose.
                    if (o.kind == "loot" && a.progress[i] > was)
                        GetComponent<ShipLoadout>()?.ServerNotice($"{q.title}: recovered {o.item} ({a.progress[i]}/{o.count})", true);
                }
                // any is not reset between quests, so once one quest changes every later quest is
                // checked too; ServerQuestCheckDone returns early unless the quest is complete.
                if (any) ServerQuestCheckDone(q, a);
            }
            // One save and one refresh for the whole event, however many quests moved.
            if (any) { Captain.Dirty = true; ServerRefresh(); }
        }

        /// <summary>Jolly Roger Day's standing jobs: when one is done, a Lion Key and pearls
        /// drop and it opens again in four hours.</summary>
        public void ServerQuestEvent(string kind, long amount)
        {
            // Counts only while Jolly Roger Day is active.
            if (!IsServer || Captain == null || amount <= 0 || !JollyRogerDay.Active) return;
            var profile = Captain.Profile;
            // Arrays are recreated at catalogue length when missing or too short, which resets all
            // their counts.
            if (profile.jrProgress == null || profile.jrProgress.Length < JollyQuests.All.Length) profile.jrProgress = new int[JollyQuests.All.Length];
            if (profile.jrDoneAt == null || profile.jrDoneAt.Length < JollyQuests.All.Length) profile.jrDoneAt = new long[JollyQuests.All.Length];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool any = false;
            for (int i = 0; i < JollyQuests.All.Length; i++)
            {
                // de is the name used in ledger lines and notices.
                var (k, de, id, count) = JollyQuests.All[i];
                if (k != kind) continue;
                // A done time of zero means never finished; otherwise the job stays closed until
                // done time plus RepeatSeconds.
                if (profile.jrDoneAt[i] > 0 && now < profile.jrDoneAt[i] + JollyQuests.RepeatSeconds) continue; // on cooldown
                profile.jrProgress[i] = (int)Math.Min(count, profile.jrProgress[i] + amount);
                // Marked changed even when the count was already at its cap.
                any = true;
                if (profile.jrProgress[i] >= count)
                {
                    // The counter restarts at zero and the done time starts the cooldown.
                    profile.jrProgress[i] = 0;
                    profile.jrDoneAt[i] = now;
                    var loadout = GetComponent<ShipLoadout>();
                    int key = LoadoutCatalog.IndexOf("lion_key");
                    // Keys are given only when a loadout and a "lion_key" item exist; pearls are
                    // added regardless.
                    if (loadout != null && key >= 0) loadout.ServerAdd(key, JollyQuests.RewardKeys);
                    profile.pearls += JollyQuests.RewardPearls;
                    Captain.Ledger("jolly_roger_quest", $"{de}:lion_key+{JollyQuests.RewardKeys},pearls+{JollyQuests.RewardPearls}");
                    ServerLog("quests", "Jolly Roger Day quest done: " + de + ".");
                    loadout?.ServerNotice($"{de} done: +{JollyQuests.RewardKeys} Lion Key, +{JollyQuests.RewardPearls} pearls. Again in 4 h.", true);
                }
            }
            if (any) { Captain.Dirty = true; ServerRefresh(); }
        }

        /// <summary>Damage dealt, counted toward quests: fractions carry over, and each
        /// whole point counts as one.</summary>
        public void ServerQuestDamage(string typeId, float dealt)
        {
            if (!IsServer || Captain == null || dealt <= 0f) return;
            // With no active quests, damage is dropped rather than carried over.
            if ((Captain.Profile.quests?.Count ?? 0) == 0) return;
            // Carry is kept per type id, with null stored as ""; a missing entry reads as zero.
            _damageCarry.TryGetValue(typeId ?? "", out float acc);
            acc += dealt;
            // Carry 0.4 plus 2.7 dealt is 3.1: three points go to quests and 0.1 stays.
            long whole = (long)acc;
            _damageCarry[typeId ?? ""] = acc - whole;
            if (whole > 0) ServerQuestEvent("damage", typeId, whole);
        }

        /// <summary>Checks that are not events: equipping, and standing somewhere.</summary>
        void ServerQuestStateChecks(bool force = false)
        {
            var profile = Captain.Profile;
            if (profile.quests == null || profile.quests.Count == 0) return;
            bool any = false;
            // Equipped count is taken once and compared against every equip objective.
            int equipped = EconomyCatalog.Equipped(profile);
            Vector3 here = transform.position;
            foreach (var a in profile.quests.ToArray())
            {
                QuestDef q = QuestCatalog.Get(a.id);
                if (q == null) continue;
                if (a.progress.Length != q.objectives.Length) System.Array.Resize(ref a.progress, q.objectives.Length);
                for (int i = 0; i < q.objectives.Length; i++)
                {
                    var o = q.objectives[i];
                    if (a.progress[i] >= o.count) continue;
                    if (o.kind == "equip")
                    {
                        // Progress follows the current equipped count, so it can also fall: goal
                        // 3, progress 2, now 1 equipped gives 1.
                        int now = Mathf.Min(o.count, equipped);
                        if (now != a.progress[i]) { a.progress[i] = now; any = true; }
                    }
                    else if (o.kind == "reach" && QuestCatalog.WorldPos(o.map, o.x, o.z, out Vector3 at))
                    {
                        // Horizontal distance only; with r = 20 the ship counts as there when the
                        // squared distance is at most 400.
                        Vector3 d = here - at; d.y = 0;
                        if (d.sqrMagnitude <= o.r * o.r)
                        {
                            // Reaching the spot sets the counter to one.
                            a.progress[i] = 1; any = true;
                            GetComponent<ShipLoadout>()?.ServerNotice(q.title + ": " + o.label + " ✓", true);
                        }
                    }
                }
                if (any) ServerQuestCheckDone(q, a);
            }
            // force makes the refresh go out even when nothing changed.
            if (any || force) { Captain.Dirty = true; ServerRefresh(); }
        }

        /// <summary>
        /// Pays out a quest once QuestCatalog.Complete says its objectives are met: removes it from
        /// the active list, records it, grants renown, pearls, XP and gold, and for a passed test
        /// raises the level. Callers refresh the client afterwards.
        /// </summary>
        void ServerQuestCheckDone(QuestDef q, QuestActive a)
        {
            if (!QuestCatalog.Complete(q, a)) return;
            var profile = Captain.Profile;
            profile.quests.Remove(a);
            // Completion outlives the quest entry, and the completed count is what the Hall tallies.
            if (!QuestCatalog.IsDone(profile, q.id))
                profile.questsDone = string.IsNullOrEmpty(profile.questsDone) ? q.id : profile.questsDone + "," + q.id;
            profile.questsCompleted += 1;
            Captain.Hall("quests", 1);
            ServerGrantRenown(RankCatalog.Rules.quest * (q.test ? 3 : 1)); // a passed test is worth three
            if (q.pearls > 0)
            {
                profile.pearls += q.pearls;
                ServerLog("received", $"You received {q.pearls:N0} x Pearls.");
            }
            Captain.Ledger("quest", q.id + ":done,pearls:+" + q.pearls);
            ServerLog("quests", (q.test ? "Passed — " : "Quest complete: ") + q.title + ".");
            Grant(q.xp, 0, q.gold, "quest");
            var loadout = GetComponent<ShipLoadout>();
            loadout?.ServerNotice($"{(q.test ? "Passed — " : "Quest complete: ")}{q.title}  +{q.xp:N0} XP  +{q.gold:N0} gold  +{q.pearls} pearls", true);

            // Quest level 2 with the captain at 2 raises her to 3, capped at MaxLevel; a captain
            // already above the quest's level stays where she is.
            if (q.test && profile.level <= q.level) // passing a captain's test raises level
            {
                profile.level = Mathf.Min(QuestCatalog.MaxLevel, q.level + 1);
                Captain.Ledger("level", "level:" + profile.level + ",test:" + q.id);
                // The open map number quoted never goes above 5.
                ServerLog("rank", "Level up! You are level " + profile.level + ": maps up to " + Mathf.Min(profile.level, 5) + " are open.");
                loadout?.ServerNotice("Level up! Level " + profile.level + ": the way into map " + Mathf.Min(profile.level, 5) + " is open", true);
                LevelUpClientRpc(false, profile.level);
            }
            Captain.Dirty = true;
        }

        /// <summary>Where this captain is, as a map code: the sea world's zone, else the
        /// current map session's, else nothing.</summary>
        string ZoneCode()
        {
            // Returns "" rather than null, so comparing it with an objective's map works.
            if (SeaWorld.Active) return SeaWorld.ZoneAt(transform.position)?.code ?? "";
            return MapSession.Current != null ? MapSession.Current.code : "";
        }

        string ServerQuestJson(ProfileData p)
        {
            var done = new System.Collections.Generic.List<string>();
            foreach (var q in QuestCatalog.All)
                if (q.level >= p.level - 1 && QuestCatalog.IsDone(p, q.id)) done.Add(q.id);
            var state = new QuestState
            {
                level = p.level,
                active = (p.quests ?? new System.Collections.Generic.List<QuestActive>()).ToArray(),
                done = done.ToArray(),
            };
            if (JollyRogerDay.Active)
            {
                state.jrOn = true;
                // A two-slot zero array stands in when the profile has no progress yet.
                state.jrProgress = (int[])(p.jrProgress ?? new int[2]).Clone();
                state.jrOpenAt = new long[JollyQuests.All.Length];
                for (int i = 0; i < state.jrOpenAt.Length; i++)
                    state.jrOpenAt[i] = p.jrDoneAt != null && i < p.jrDoneAt.Length && p.jrDoneAt[i] > 0 ? p.jrDoneAt[i] + JollyQuests.RepeatSeconds : 0;
            }
            string json = JsonUtility.ToJson(state);
            // Too long for the synced string: keep the level and the active quests, drop the done ones.
            if (json.Length >= 4000)
                return JsonUtility.ToJson(new QuestState { level = p.level, active = state.active });
            return json;
        }

        /// <summary>May this captain's ship go through this gate?</summary>
        public bool MayEnter(string code)
        {
            // With no captain loaded nothing is blocked, and admins pass every gate.
            if (Captain == null) return true;
            if (AdminCatalog.ServerIsAdmin(Captain.Profile)) return true;
            return QuestCatalog.MapLevel(code) <= Captain.Profile.level;
        }

        float _gateNoticeAt;
        Vector3 _lastAllowedPos;
        bool _hasAllowedPos;

        /// <summary>If the sea the ship is sitting in is not open to her, put her back where
        /// she last was allowed (or in the start harbour) and say why. Runs twice a second
        /// on the server.</summary>
        void ServerGateTick()
        {
            if (!SeaWorld.Active) return;
            var z = SeaWorld.ZoneAt(transform.position);
            // Outside every zone there is nothing to check.
            if (z == null) return;
            // Each allowed tick records where the ship is, to be used when she crosses into a
            // closed sea.
            if (MayEnter(z.code)) { _lastAllowedPos = transform.position; _hasAllowedPos = true; return; }
            // A ship that has never been in an open sea goes to the start harbour.
            Vector3 dest = _hasAllowedPos ? _lastAllowedPos : StartHarbour();
            var motor = GetComponent<ShipMotor>();
            // Stopped first, then moved back with her heading unchanged.
            if (motor != null) { motor.ServerStop(); motor.ServerTeleport(dest, transform.rotation); }
            // The notice is sent at most once every four seconds, a limit shared with
            // ServerGateNotice through _gateNoticeAt.
            if (Time.time >= _gateNoticeAt)
            {
                _gateNoticeAt = Time.time + 4f;
                GetComponent<ShipLoadout>()?.ServerNotice(
                    $"Reach level {QuestCatalog.MapLevel(z.code)} to sail into {z.Label}: finish your Pirate Test", false);
            }
        }

        /// <summary>
        /// Sends the same refusal without moving the ship, under the same four-second limit; a null
        /// zone sends nothing.
        /// </summary>
        public void ServerGateNotice(SeaWorld.Region zone)
        {
            if (zone == null || Time.time < _gateNoticeAt) return;
            _gateNoticeAt = Time.time + 4f;
            GetComponent<ShipLoadout>()?.ServerNotice(
                $"Reach level {QuestCatalog.MapLevel(zone.code)} to sail into {zone.Label}: finish your Pirate Test", false);
        }

        static Vector3 StartHarbour()
        {
            // The "emerald" zone's player spawn, shifted by the zone's offset; without that zone,
            // a fixed point.
            var z = SeaWorld.Get("emerald");
            Vector3 p = z != null ? z.def.playerSpawn : new Vector3(0, 0.3f, -300);
            return (z != null ? z.offset : Vector3.zero) + p;
        }

        float _questTick;

        void ServerQuestTick()
        {
            // A countdown: _questTick starts at zero, so the first call runs at once, then every
            // half second.
            if ((_questTick -= Time.deltaTime) > 0f) return;
            _questTick = 0.5f;
            ServerGateTick();
            ServerQuestStateChecks(); // standing where you are going: on the water
        }

        public static CaptainProfile Local { get; private set; }

        /// <summary>The last full profile this client was told about.</summary>
        public static event Action<ProfileData> SnapshotReceived;
        public static ProfileData LastSnapshot { get; private set; }

        /// <summary>Fired when the local captain's own profile changes.</summary>
        public static event Action LocalChanged;

        public string Uid => _uid.Value.ToString();
        public string CaptainName => _name.Value.ToString();
        public string Design => _design.Value.ToString();
        public string GuildTag
        {
            get
            {
                // Guild id too, separated because two guilds can share a tag, the id cannot.
                string g = _guild.Value.ToString();
                int i = g.IndexOf('|');
                // _guild holds "tag|id": "XY|7" gives tag "XY". No separator, or one in front,
                // gives an empty tag.
                return i <= 0 ? "" : g.Substring(0, i);
            }
        }
        public string GuildId
        {
            get
            {
                string g = _guild.Value.ToString();
                int i = g.IndexOf('|');
                // The id is everything after the first separator; with none it is empty.
                return i < 0 ? "" : g.Substring(i + 1);
            }
        }

        public static event Action<CaptainProfile> GuildChanged; // a captain's guild arrived

        bool Guard(string key, float perSecond = 1f, float burst = 3f)
            => Net.Security.PacketGuard.Allow(OwnerClientId, key, perSecond, burst);

        public CrewStats CrewStatsNow => Crew;

        /// <summary>Server: this captain boarded an NPC ship. She gets gold, sometimes pearls,
        /// sometimes ammunition, and what the boarding loot table rolls.</summary>
        public string ServerBoardNpc(string npcName, float maxHp)
        {
            if (!IsServer || Captain == null) return "";
            var p = Captain.Profile;
            var kind = NpcCatalog.FromName(npcName);
            string niceName = kind != null ? kind.name : npcName;
            // A share of the catalogue's sink gold between 0.5 and 1.5, tripled one time in ten.
            float share = (float)(0.5 + _boardRng.NextDouble());
            if (_boardRng.NextDouble() < 0.10) share *= 3f;
            // Sink gold 200 with share 1.2 gives 240; the result is never below 50.
            long gold = System.Math.Max(50, (long)System.Math.Round(EconomyCatalog.SinkGold(npcName) * share));
            // One chance in four of pearls: with a sink value of 2, Next(5) gives 0 to 4, so 1 to
            // 5 pearls.
            long pearls = _boardRng.NextDouble() < 0.25 ? 1 + _boardRng.Next(System.Math.Max(1, (int)EconomyCatalog.SinkPearls(npcName) + 3)) : 0;
            p.gold += gold;
            p.pearls += pearls;
            p.boardings++;
            Captain.Hall("boardings", 1);
            Captain.Ledger("board", "npc:" + npcName + ",gold:+" + gold + ",pearls:+" + pearls);

            var loadout = GetComponent<ShipLoadout>();
            string loot = "";
            // Three chances in ten of one to three basic materials, on top of the loot table
            // below.
            if (loadout != null && _boardRng.NextDouble() < 0.3)
            {
                int[] pool = { LoadoutCatalog.IronFittings, LoadoutCatalog.Gunpowder, LoadoutCatalog.HempRope };
                int slot = pool[_boardRng.Next(pool.Length)];
                int qty = 1 + _boardRng.Next(3);
                loadout.ServerAdd(slot, qty);
                loot = $"{qty} x {LoadoutCatalog.All[slot].Name}";
            }
            if (loadout != null)
            {
                // Every roll from the boarding table is added and logged separately.
                foreach (var (slot, qty) in LootTables.Boarding(_boardRng))
                {
                    loadout.ServerAdd(slot, qty);
                    loot += (loot != "" ? ", " : "") + $"{qty} x {LoadoutCatalog.All[slot].Name}";
                    ServerLog("received", $"You received {qty:N0} x {LoadoutCatalog.All[slot].Name}.");
                }
            }
            ServerLog("boarding", $"You boarded {niceName}: {gold:N0} gold"
                + (pearls > 0 ? $", {pearls} pearls" : "") + (loot != "" ? ", " + loot : "") + ".");
            ServerLog("received", $"You received {gold:N0} x Gold.");
            if (pearls > 0) ServerLog("received", $"You received {pearls:N0} x Pearls.");
            loadout?.ServerNotice($"Boarded {niceName}: +{gold:N0} gold"
                + (pearls > 0 ? $"  +{pearls} pearls" : "") + (loot != "" ? "  +" + loot : ""), true);
            // Counts as a board event toward quests, targeted at the NPC's catalogue id.
            ServerQuestBoard(npcName);
            Captain.Dirty = true;
            ServerRefresh();
            return $"+{gold:N0} gold";
        }

        /// <summary>Server: she boarded another captain. Two per cent of what he carried
        /// comes with her (50,000 at most), and both of them are told.</summary>
        public string ServerBoardCaptain(CaptainProfile victim)
        {
            if (!IsServer || Captain == null || victim == null || victim.Captain == null) return "";
            var v = victim.Captain.Profile;
            // 2% of what the victim holds, rounded down and capped: 1,000,000 gives 20,000, and
            // 5,000,000 is held to 50,000.
            long gold = System.Math.Min(50000, (long)System.Math.Floor(v.gold * 0.02f));
            // A victim with negative gold loses nothing.
            if (gold < 0) gold = 0;
            v.gold -= gold;
            Captain.Profile.gold += gold;
            Captain.Profile.boardings++;
            Captain.Hall("boardings", 1);
            Captain.Ledger("board", "captain:" + v.uid + ",gold:+" + gold);
            victim.Captain.Ledger("boarded", "by:" + Captain.Profile.uid + ",gold:-" + gold);

            ServerLog("boarding", $"You boarded {v.name}'s ship: {gold:N0} gold carried off.");
            victim.ServerLog("boarding", $"{this.Captain.Profile.name} boarded your ship and carried off {gold:N0} gold.");
            GetComponent<ShipLoadout>()?.ServerNotice($"Boarded {v.name}: +{gold:N0} gold", true);
            victim.GetComponent<ShipLoadout>()?.ServerNotice($"{this.Captain.Profile.name} boarded you: -{gold:N0} gold", false);
            this.Captain.Dirty = true;
            victim.Captain.Dirty = true;
            // Both captains changed, so both are saved and refreshed.
            ServerRefresh(); victim.ServerRefresh();
            return $"+{gold:N0} gold";
        }

        /// <summary>Server: her boarders were driven back. She is told by whom, and a
        /// captain who drove them off is told too.</summary>
        public void ServerBoardFailed(string targetName, CaptainProfile victim)
        {
            if (!IsServer || Captain == null) return;
            var kind = NpcCatalog.FromName(targetName);
            // With no victim captain, the NPC's catalogue name is used, else the raw target name.
            string them = victim != null ? victim.Captain?.Profile.name + "'s ship"
                : (kind != null ? kind.name : targetName);
            ServerLog("boarding", "Your boarders were driven back from " + them + ".");
            if (victim != null)
                victim.ServerLog("boarding", "Your crew drove off " + this.Captain.Profile.name + "'s boarders.");
            GetComponent<ShipLoadout>()?.ServerNotice("Boarders repelled by " + them, false);
        }

        void ServerQuestBoard(string npcName)
            => ServerQuestEvent("board", NpcCatalog.FromName(npcName)?.id ?? "", 1);

        /// <summary>Write one line to the caller's log. Called from the game's
        /// shared code on the server; a no-op anywhere else.</summary>
        public void ServerLog(string cat, string text)
        {
            // Does nothing on clients or before the captain is loaded.
            if (!IsServer || Captain == null) return;
            Captain.Log(cat, text);
        }

        // —— the Ship's Log, where the server holds what the client does not ——

        /// <summary>The owner asks for one page of one category of her logbook
        /// (every category when none is given).</summary>
        public void RequestLogbook(string cat, int page)
        {
            // A null category goes as "", which the server reads as every category.
            if (IsSpawned && IsOwner) LogbookServerRpc(cat ?? "", page);
        }

        public static event Action<LogbookPage> LogbookArrived;

        [ServerRpc]
        void LogbookServerRpc(string cat, int page)
        {
            if (!Guard("Logbook", 4f, 8f)) return;
            // Over-long categories are refused and recorded as a strike against the client.
            if (cat != null && cat.Length > 24)
            {
                Net.Security.PacketGuard.Strike(OwnerClientId, "logbook category too long");
                return;
            }
            if (Captain == null) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Old entries are pruned before paging, so totals and page counts leave them out.
            Net.Profiles.Captain.Prune(Captain.Profile, now);
            var all = Captain.Profile.logbook ?? new List<LogbookEntry>();
            var view = string.IsNullOrEmpty(cat) ? all : all.FindAll(e => e.c == cat);
            const int per = 16;
            // Sixteen rows a page: 33 entries give 3 pages, and none still gives 1.
            int pages = Math.Max(1, (view.Count + per - 1) / per);
            // Out-of-range page numbers are clamped rather than refused.
            page = Mathf.Clamp(page, 1, pages);
            var p = new LogbookPage
            {
                cat = cat, page = page, pages = pages, total = view.Count,
                rows = view.GetRange((page - 1) * per, Math.Min(per, view.Count - (page - 1) * per)).ToArray(),
            };
            // Sent only to the owning client.
            LogbookClientRpc(JsonUtility.ToJson(p), OwnerOnly());
        }

        [ClientRpc]
        void LogbookClientRpc(string json, ClientRpcParams rpcParams = default)
        {
            LogbookPage p = null;
            // Text that fails to parse is ignored, and no event fires.
            try { p = JsonUtility.FromJson<LogbookPage>(json); } catch { }
            if (p != null) LogbookArrived?.Invoke(p);
        }

        /// <summary>Put gold and/or pearls into the guild bank.</summary>
        public void GuildDonate(long gold, long pearls)
        {
            // Only the spawned owner sends; the amounts go to the server unchanged.
            if (IsSpawned && IsOwner) GuildDonateServerRpc(gold, pearls);
        }
    }
}
