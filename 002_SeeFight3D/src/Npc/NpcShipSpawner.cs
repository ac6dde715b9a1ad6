/*
 * Populates the world with server-owned NPC ships and runs the encounters that follow from sinking
 * them. Start waits for the netcode server. SpawnAll then takes one of three paths: sea-region
 * rosters from NpcCatalog, the active map's NPC groups, or a fixed default layout. An editor with
 * no listening server gets an unnetworked preview instead. In sea mode, sink events feed the Reef
 * Raider and Admiral tallies, which are saved to a realm file so they survive restarts, while
 * Update drives the timed boss and beast spawns and the Clawmaw HP-threshold calls. Typed spawns
 * all pass through SpawnOneTyped, and Admiral damage is tallied per attacker in a static table
 * that AdmiralReward later splits into shares.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using SeeFight3D.Combat;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using BalanceManager = SeeFight3D.Balance.GameBalanceManager;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// Server-side free-roaming world population. Sea-1 regions are seeded from NpcCatalog;
    /// other maps keep their legacy NpcGroup lists.
    /// The Reef Raider encounter (every 10 Reef Raiders sunk spawns the Raider Commodore), the
    /// Admiral encounters and the periodic Drowned Commodore boss are all enabled. Relies on the
    /// scene NavGrid for land-avoidance (see NpcShipPatrol / ShipNavGrid).
    /// </summary>
    public sealed class NpcShipSpawner : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Start, so it refers to the most recently started spawner.
        /// </summary>
        public static NpcShipSpawner Instance { get; private set; }

        /// <summary>
        /// Hull prefabs chosen by PrefabFor; a null prefab makes the typed spawn path return null
        /// without instantiating.
        /// </summary>
        [SerializeField] private GameObject lightPiratePrefab;
        [SerializeField] private GameObject heavyPiratePrefab;
        [SerializeField] private GameObject merchantPrefab;
        /// <summary>
        /// Base ship counts for the default layout, before the balance count multiplier is applied.
        /// </summary>
        [SerializeField] private int lightCount = 3;
        [SerializeField] private int heavyCount = 2;

        // --- sea-1 content ------------------------------------

        private bool _seaRules;
        /// <summary>
        /// Reef Raider sinks since the last Commodore summon; saved on each change and clamped to
        /// 0..9 when restored.
        /// </summary>
        private int _raidersSunk;
        /// <summary>
        /// Passed to NpcCatalog.ObjectName and incremented on every typed spawn.
        /// </summary>
        private int _serial;
        /// <summary>
        /// Time.time at which Update next tries to spawn the Drowned Commodore; the first delay can
        /// be overridden by --boss-in.
        /// </summary>
        private float _bossAt;
        /// <summary>
        /// Time.time at which UpdateBeast next tries to spawn the Duskwing; the first delay can be
        /// overridden by --beast-in.
        /// </summary>
        private float _beastAt;
        /// <summary>
        /// Current one-off ships; while one is non-null and not sunk, its spawn path will not
        /// create another.
        /// </summary>
        private ShipHullHealth _commodore;
        private ShipHullHealth _boss;
        private ShipHullHealth _beast;
        /// <summary>
        /// Maps each Clawmaw to how many Clawling calls it has made, which is also the index of its
        /// next threshold in NpcCatalog.ClawlingAt.
        /// </summary>
        private readonly Dictionary<ShipHullHealth, int> _clawmaws = new Dictionary<ShipHullHealth, int>();

        // --- Admiral encounters ---------------------------
        // trigger-kill tallies per Admiral; resets when that Admiral is sunk
        private readonly Dictionary<string, int> _admiralCount = new Dictionary<string, int>();
        /// <summary>
        /// Admiral id to its spawned ship; consulted so at most one ship per Admiral id is afloat.
        /// </summary>
        private readonly Dictionary<string, ShipHullHealth> _admiralAfloat = new Dictionary<string, ShipHullHealth>();
        // per-Admiral total damage dealt by each player (session-only)
        private static readonly Dictionary<ShipHullHealth, Dictionary<ulong, float>> AdmiralDamage =
            new Dictionary<ShipHullHealth, Dictionary<ulong, float>>();

        // --dev-cheats --admiral-count N overrides the trigger count (smoke/demo only; real
        // gameplay always uses the catalog count). No cheat, no override.
        private static int CountFor(NpcCatalog.AdmiralRule r)
        {
            // The override is read only when --dev-cheats is present.
            if (ProfileArgs.Has("--dev-cheats"))
            {
                // Reads the raw process arguments so the value that follows the flag can be
                // parsed.
                string[] a = System.Environment.GetCommandLineArgs();
                // Stops one short of the end so a[i + 1] exists. The first positive integer after
                // the flag wins, e.g. "--admiral-count 3" returns 3, while "0" or a non-number is
                // skipped.
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "--admiral-count" && int.TryParse(a[i + 1], out int n) && n > 0) return n;
            }
            // Without a valid override, the catalog rule's count applies.
            return r.count;
        }

        /// <summary>
        /// SpawnAll calls this after LoadProgress, so _admiralCount already holds any restored
        /// tallies when they are checked here.
        /// </summary>
        private void AdmiralsInit()
        {
            // Static event subscription; OnDestroy removes it through AdmiralsShutdown when sea
            // rules were enabled.
            ShipHullHealth.ServerDamaged += OnAdmiralDamaged;
            // Restored tallies may already meet the trigger count (the count is saved on
            // every sink, so the Admiral may not have spawned before a restart). Respawn
            // that Admiral once at startup.
            foreach (NpcCatalog.AdmiralRule r in NpcCatalog.Admirals)
                if (_admiralCount.TryGetValue(r.trigger, out int restored) && restored >= CountFor(r))
                    StartCoroutine(RespawnAfterRestart(r));
        }

        /// <summary>
        /// Removes the handler added in AdmiralsInit.
        /// </summary>
        private void AdmiralsShutdown() => ShipHullHealth.ServerDamaged -= OnAdmiralDamaged;

        /// <summary>
        /// Delayed respawn of an Admiral whose restored tally already met its count; it places the
        /// Admiral 150 m from the centre of the first catalog region whose roster contains the
        /// trigger type.
        /// </summary>
        private System.Collections.IEnumerator RespawnAfterRestart(NpcCatalog.AdmiralRule r)
        {
            // Ten seconds after startup, the respawn proceeds.
            yield return new WaitForSeconds(10f);
            // put the Admiral back out near the zone its trigger pirates patrol
            string zone = null;
            // Takes the first Sea1 zone, in dictionary enumeration order, that lists the trigger
            // type.
            foreach (var kv in NpcCatalog.Sea1)
                foreach (NpcSpawn s in kv.Value)
                    if (s.type == r.trigger && zone == null) zone = kv.Key;
            // Looks the zone code up among SeaWorld.Regions.
            SeaWorld.Region rg = zone != null ? Region(zone) : null;
            // With no matching zone or region, nothing spawns and the tally stays where it is.
            if (rg == null) yield break;
            // A random heading times 150 m gives a point on a circle around the region offset.
            Vector3 local = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 150f;
            // SpawnAdmiral still refuses if that Admiral is already afloat.
            SpawnAdmiral(r, rg, rg.offset + local, true);
        }

        // records damage per attacker on a tracked Admiral; ulong.MaxValue and 0 are not
        // player attackers
        private static void OnAdmiralDamaged(ShipHullHealth h, ulong attacker, float dealt)
        {
            // Ignores null hulls, non-positive damage and the two non-player attacker ids.
            if (h == null || dealt <= 0f || attacker == ulong.MaxValue || attacker == 0u) return;
            // Only hulls registered by SpawnAdmiral have a table, so damage to any other ship is
            // dropped here.
            if (!AdmiralDamage.TryGetValue(h, out Dictionary<ulong, float> d)) return;
            // A missing attacker leaves prev at 0. For example, hits of 120 then 80 from one
            // client accumulate to 200.
            d.TryGetValue(attacker, out float prev);
            d[attacker] = prev + dealt;
        }

        /// <summary>
        /// Called from OnSunk for each non-event sink. Every Admiral rule is checked, so one sink
        /// can end one Admiral and count toward others.
        /// </summary>
        private void AdmiralSink(ShipHullHealth h, NpcType t)
        {
            // Ships whose names don't resolve to a catalog type are not counted.
            if (t == null) return;
            // an Admiral's sinking resets its trigger count; sinking a trigger ship counts
            // toward the next Admiral
            foreach (NpcCatalog.AdmiralRule r in NpcCatalog.Admirals)
            {
                if (t.id == r.admiral)
                {
                    // Clearing the afloat entry lets the next tally completion spawn a fresh
                    // Admiral.
                    _admiralAfloat.Remove(r.admiral);
                    // The reset is saved at once, so a restart won't respawn a sunk Admiral.
                    _admiralCount[r.trigger] = 0;
                    SaveProgress();
                    Debug.Log($"[SeeFight3D] {t.name} sunk; {r.trigger} count back to 0");
                    // A sunk Admiral is not also evaluated as a trigger for the same rule.
                    continue;
                }
                if (t.id != r.trigger) continue;
                // Trigger sinks made while this Admiral is afloat are not counted.
                if (_admiralAfloat.TryGetValue(r.admiral, out ShipHullHealth a) && a != null && !a.IsSunk)
                    continue; // one Admiral at a time
                // A missing tally starts at 0. For example, a stored 4 becomes 5 here, and with a
                // count of 5 the branch below spawns.
                _admiralCount.TryGetValue(r.trigger, out int n);
                n++;
                _admiralCount[r.trigger] = n;
                SaveProgress();
                Debug.Log($"[SeeFight3D] Admiral count {r.trigger}: {n}/{CountFor(r)}");
                // The tally is only reset when the Admiral sinks. If the spawn below fails, the
                // tally stays at or above the count, and the next counted trigger sink tries
                // again.
                if (n >= CountFor(r))
                {
                    // The zone comes from where the trigger ship sank; a null zone makes
                    // SpawnAdmiral return without spawning.
                    SeaWorld.Region z = SeaWorld.ZoneAt(h.transform.position);
                    // The point lies 150 m from the wreck on a random heading, clamped by
                    // SeaWorld.Clamp before use.
                    Vector3 local = h.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) *
                                    Vector3.forward * 150f;
                    SpawnAdmiral(r, z, SeaWorld.Clamp(local), false);
                }
            }
        }

        /// <summary>
        /// Shared by the live trigger path and the restart path; `restored` only changes the log
        /// text.
        /// </summary>
        private void SpawnAdmiral(NpcCatalog.AdmiralRule r, SeaWorld.Region zone, Vector3 pos, bool restored)
        {
            // A missing catalog type or zone aborts the spawn silently.
            NpcType t = NpcCatalog.Get(r.admiral);
            if (t == null || zone == null) return;
            // Keeps one live ship per Admiral id.
            if (_admiralAfloat.TryGetValue(r.admiral, out ShipHullHealth stale) && stale != null && !stale.IsSunk) return;
            // Searches rings around the zone offset, up to 400 m wide, for water.
            pos = WaterNear(pos, zone.offset, 400f);
            // Spawns as a one-off, so the patrol never respawns it, roaming 380 m around the zone
            // offset.
            ShipHullHealth a = SpawnOneTyped(t, pos, zone.code, zone.offset, 380f, true, 1f);
            if (a == null) return;
            // rolled within the rule's HP range, rounded to the nearest 1,000
            float hp = Mathf.Round(Random.Range(r.hpMin, r.hpMax) / 1000f) * 1000f;
            // Overrides whatever HP SpawnOneTyped set: a roll within hpMin..hpMax is rounded to
            // the nearest 1,000, so 42,600 becomes 43,000.
            a.ConfigureMaxHp(hp);
            // Registering a fresh damage table here is what lets OnAdmiralDamaged start tallying
            // hits on this hull.
            _admiralAfloat[r.admiral] = a;
            AdmiralDamage[a] = new Dictionary<ulong, float>();
            Debug.Log($"[SeeFight3D] {t.name} sails out in {zone.code} with {a.MaxHp:N0} hull{(restored ? " (after a restart)" : "")}");
            // The announcement is delivered via EventManager.AnnounceNear, using the zone code.
            EventManager.AnnounceNear(zone.code, t.name,
                $"{t.name} has taken command in {zone.Label}! Captains, to arms.");
        }

        /// <summary>Connected player captains who damaged this Admiral and are afloat and not stealthed.</summary>
        public static List<ShipHullHealth> AdmiralAttackers(ShipHullHealth admiral)
        {
            // Returns an empty list for a null Admiral, no NetworkManager, or an Admiral without a
            // damage table.
            var list = new List<ShipHullHealth>();
            NetworkManager nm = NetworkManager.Singleton;
            if (admiral == null || nm == null || !AdmiralDamage.TryGetValue(admiral,
                    out Dictionary<ulong, float> d)) return list;
            foreach (ulong id in d.Keys)
            {
                // Damage dealers who disconnected, or who have no player object, are skipped.
                if (!nm.ConnectedClients.TryGetValue(id, out NetworkClient nc) || nc.PlayerObject == null)
                    continue;
                ShipHullHealth p = nc.PlayerObject.GetComponent<ShipHullHealth>();
                // Excludes captains without a ShipHullHealth, sunk captains and stealthed
                // captains.
                if (p != null && !p.IsSunk && !ShipLoadout.IsStealthed(p)) list.Add(p);
            }
            return list;
        }

        // total damage each captain dealt -> fraction (sums to 1 over damage dealers)
        public static Dictionary<ulong, float> Shares(Dictionary<ulong, float> damage)
        {
            // Non-positive entries are left out of both the total and the result.
            var share = new Dictionary<ulong, float>();
            float total = 0f;
            foreach (float v in damage.Values) if (v > 0f) total += v;
            // If nobody dealt positive damage, the result is empty.
            if (total <= 0f) return share;
            // For example, {A: 300, B: 100} gives a total of 400, so A gets 0.75 and B gets 0.25.
            foreach (var kv in damage) if (kv.Value > 0f) share[kv.Key] = kv.Value / total;
            return share;
        }

        // damage-share reward for an Admiral sink; the connected captain with the largest
        // share also receives the Admiral's crew
        public static void AdmiralReward(ShipHullHealth sunk, ulong lastAttacker)
        {
            // Resolves the Admiral rule from the sunk ship's name; without a rule or a
            // NetworkManager it returns before any reward or cleanup.
            NetworkManager nm = NetworkManager.Singleton;
            NpcType t = NpcCatalog.FromName(sunk.name);
            NpcCatalog.AdmiralRule rule = t != null ? NpcCatalog.AdmiralFor(t.id) : null;
            if (nm == null || rule == null) return;
            // With no recorded damage, the last attacker receives the whole share, 1.0. If that id
            // is not a connected client, nobody is paid.
            if (!AdmiralDamage.TryGetValue(sunk, out Dictionary<ulong, float> damage) || damage.Count == 0)
                damage = new Dictionary<ulong, float> { { lastAttacker, 1f } };
            // Dropping the table stops this hull's tally from being reused.
            AdmiralDamage.Remove(sunk);
            Dictionary<ulong, float> share = Shares(damage);
            int paid = 0;
            // ulong.MaxValue marks "no recipient yet". A strict > keeps the first captain met on a
            // tie.
            ulong crewRecipient = ulong.MaxValue;
            float crewShare = -1f;
            foreach (var kv in share)
                if (kv.Value > crewShare && nm.ConnectedClients.ContainsKey(kv.Key))
                {
                    crewShare = kv.Value;
                    crewRecipient = kv.Key;
                }
            // Shares of disconnected captains are not paid or redistributed. With 0.6 and 0.4
            // shares and the 0.6 holder gone, the other captain still receives only 0.4 of each
            // reward.
            foreach (var kv in share)
            {
                // Captains without a player object or a CaptainProfile are skipped and not counted
                // as paid.
                if (!nm.ConnectedClients.TryGetValue(kv.Key, out NetworkClient nc) || nc.PlayerObject == null)
                    continue;
                CaptainProfile prof = nc.PlayerObject.GetComponent<CaptainProfile>();
                if (prof == null) continue;
                // Each reward scales by the captain's share and is rounded, e.g. 5,000 gold × 0.75
                // = 3,750.
                long gold = (long)System.Math.Round(rule.gold * kv.Value);
                long xp = (long)System.Math.Round(rule.xp * kv.Value);
                long pearls = (long)System.Math.Round(rule.pearls * kv.Value);
                // Passes the share and how many captains held a share, alongside the scaled
                // amounts.
                prof.ServerGrantAdmiralReward(t.name, gold, xp, pearls, kv.Value, share.Count, true);
                // Only the largest connected share receives the crew, and only when the rule names
                // one.
                if (kv.Key == crewRecipient && !string.IsNullOrEmpty(rule.crew))
                    prof.ServerGrantCrew(rule.crew, rule.crewDays, "admiral:" + t.name);
                paid++;
            }
            // The announcement is skipped when the wreck lies outside every region.
            SeaWorld.Region z = SeaWorld.ZoneAt(sunk.transform.position);
            Debug.Log($"[SeeFight3D] {t.name} reward: {share.Count} captain(s) fought, {paid} paid");
            if (z != null)
                EventManager.AnnounceNear(z.code, t.name, share.Count > 1
                    ? $"{t.name} has been sunk in {z.code} by {share.Count} captains!"
                    : $"{t.name} has been sunk in {z.code}!");
        }

        private void Start()
        {
            // Sets the static accessor before spawning is attempted.
            Instance = this;
            StartCoroutine(SpawnWhenReady());
        }

        /// <summary>
        /// Polls once per frame for up to 10 s of unscaled time, so a paused timescale cannot stall
        /// the wait.
        /// </summary>
        private IEnumerator SpawnWhenReady()
        {
            // Wait (bounded) for the netcode server to come up, then spawn once.
            for (float t = 0f; t < 10f; t += Time.unscaledDeltaTime)
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Spawns once as soon as the server is listening.
                if (nm != null && nm.IsListening && nm.IsServer) { SpawnAll(); yield break; }
                yield return null;
            }
            // Fallbacks: server already up, or editor with no server.
            NetworkManager nmfinal = NetworkManager.Singleton;
            if (nmfinal != null && nmfinal.IsServer) SpawnAll();
            else if (Application.isEditor && (nmfinal == null || !nmfinal.IsListening)) SpawnLocalPreview();
        }

        private void SpawnAll()
        {
            // Sea mode replaces both the map groups and the default layout.
            if (SeaWorld.Active)
            {
                // Sea-1: each region is seeded from its NpcCatalog roster.
                foreach (SeaWorld.Region rg in SeaWorld.Regions)
                    if (NpcCatalog.Sea1.TryGetValue(rg.code, out NpcSpawn[] slots))
                        foreach (NpcSpawn s in slots)
                            SpawnTyped(NpcCatalog.Get(s.type), s.count, rg.offset + s.center, s.radius, rg.code, s.exact);
                // Enables Update's boss, beast and Clawmaw logic and the unsubscription in
                // OnDestroy.
                _seaRules = true;
                // Only the first delay can come from the command line; Update and UpdateBeast use
                // the catalog intervals afterwards.
                _bossAt = Time.time + FirstDelay("--boss-in", NpcCatalog.BossInterval);
                _beastAt = Time.time + FirstDelay("--beast-in", NpcCatalog.BeastInterval);
                // Subscribed before LoadProgress and AdmiralsInit, so sinks are counted from this
                // point on.
                ShipHullHealth.ServerSunk += OnSunk;
                // Must run before AdmiralsInit, which checks the restored Admiral tallies.
                LoadProgress();
                AdmiralsInit();
                StartCoroutine(ZoneCensus());
                WorldInspector.LogValidation();
                // The self-test needs both flags together.
                if (ProfileArgs.Has("--npc-selftest") && ProfileArgs.Has("--dev-cheats"))
                    StartCoroutine(SelfTest());
                return;
            }
            // Map groups apply only when the map definition exists, doesn't use scene content and
            // lists at least one group.
            MapDefinition active = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            if (active != null && !active.useSceneContent && active.npcGroups != null && active.npcGroups.Length > 0)
            {
                int i = 0;
                foreach (NpcGroupDef g in active.npcGroups)
                {
                    // Any kind other than HeavyPirate or Merchant uses the light pirate prefab.
                    GameObject prefab = g.kind == NpcKind.HeavyPirate ? heavyPiratePrefab :
                                        g.kind == NpcKind.Merchant ? merchantPrefab : lightPiratePrefab;
                    // The running index keeps labels distinct between groups of the same kind.
                    SpawnGroup(prefab, g.count, g.center, g.radius, $"Npc_{g.kind}_{i++}", true, g.cruise);
                }
                return;
            }
            // Fallback layout at fixed world positions; the merchant is a single ship, placed only
            // if its prefab is assigned.
            SpawnGroup(lightPiratePrefab, lightCount, new Vector3(220f, 0f, 240f), 120f, "Npc_PirateLight", true, 7f);
            SpawnGroup(heavyPiratePrefab, heavyCount, new Vector3(-100f, 0f, -60f), 160f, "Npc_PirateHeavy", true, 5.5f);
            if (merchantPrefab != null)
                SpawnOne(merchantPrefab, new Vector3(-310f, 0f, -270f), "Npc_Merchant", true, new Vector3(-280f, 0f, -240f), 140f, 4.5f);
        }

        /// <summary>
        /// Any hull other than Heavy or Merchant uses the light prefab.
        /// </summary>
        private GameObject PrefabFor(NpcHull h)
        {
            return h == NpcHull.Heavy ? heavyPiratePrefab : h == NpcHull.Merchant ? merchantPrefab : lightPiratePrefab;
        }

        private void SpawnTyped(NpcType t, int count, Vector3 center, float radius, string zone, bool exact = false)
        {
            // A null type or a non-positive count spawns nothing.
            if (t == null || count <= 0) return;
            // balance multiplier is a density dial for the pirate roster; creatures and
            // exact captains keep their authored counts regardless
            if (!t.creature && !exact)
                count = Mathf.CeilToInt(count * Mathf.Max(0.1f, BalanceManager.Settings.npcCountMultiplier));
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced angles, each nudged by up to one radian at random.
                float a = i * Mathf.PI * 2f / count + Random.value;
                // Even indices sit at 35% of the radius and odd ones at 70%, giving two staggered
                // rings.
                Vector3 local = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * (i % 2 == 0 ? 0.35f : 0.7f));
                // Uses the group centre and radius as the search area for water.
                local = WaterNear(local, center, radius); // move the spawn to open water where possible
                ShipHullHealth h = SpawnOneTyped(t, local, zone, center, radius);
                // Clawmaws are registered with zero calls so UpdateClawmaws can track their HP
                // thresholds.
                if (h != null && t.id == "clawmaw") _clawmaws[h] = 0;
            }
        }

        /// <summary>
        /// Spawns one event-owned, one-off NPC ship with HP and damage multipliers, leashed to
        /// its roam area. Used by EventManager.
        /// </summary>
        public ShipHullHealth SpawnEventNpc(NpcType t, Vector3 pos, string zone, Vector3 roamCenter,
            float roamRadius, float hpMul, float dmgMul)
        {
            // Spawns as a one-off, so it never respawns; hpMul only applies when the type has no
            // HP range.
            ShipHullHealth h = SpawnOneTyped(t, pos, zone, roamCenter, roamRadius, true, hpMul);
            if (h == null) return null;
            NpcShipCombat combat = h.GetComponent<NpcShipCombat>();
            // The damage multiplier is applied only if the hull has an NpcShipCombat.
            if (combat != null) combat.DamageMultiplier = dmgMul;
            NpcShipPatrol patrol = h.GetComponent<NpcShipPatrol>();
            // Always leashed, whatever the type's own leash setting.
            if (patrol != null) patrol.SetLeashed(true);
            return h;
        }

        /// <summary>
        /// Common spawn path for every catalog NPC. It returns the hull component, or null when the
        /// hull has no prefab.
        /// </summary>
        private ShipHullHealth SpawnOneTyped(NpcType t, Vector3 pos, string zone, Vector3 roamCenter, float roamRadius,
                                      bool oneOff = false, float hpMul = 1f)
        {
            GameObject prefab = PrefabFor(t.hull);
            if (prefab == null) return null;
            // Each ship gets a random yaw.
            GameObject go = Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            NpcIdentity id = go.GetComponent<NpcIdentity>();
            // The serial is consumed even when the name is applied directly rather than through
            // NpcIdentity.
            string objName = NpcCatalog.ObjectName(t, zone, _serial++);
            if (id != null) id.ServerSetup(t, objName);
            else go.name = objName;
            NpcShipPatrol patrol = go.GetComponent<NpcShipPatrol>();
            if (patrol != null)
            {
                // The roam area is the spawn group's centre and radius, not the spawn point.
                patrol.ConfigureRoam(roamCenter, roamRadius, t.cruise);
                // One-offs have respawn disabled; other ships override the respawn delay only when
                // the type sets a positive one.
                if (oneOff) patrol.SetRespawn(false); // bosses, raider Admirals, event ships
                else if (t.respawnSeconds > 0f) patrol.SetRespawnDelay(t.respawnSeconds);
                if (t.leashed) patrol.SetLeashed(true); // harbour-bound wardens
            }
            ShipHullHealth hp = go.GetComponent<ShipHullHealth>();
            if (hp != null)
            {
                // HP priority: first the type's own range, rounded to 1,000; then the zone
                // midpoint for ordinary roster ships, e.g. 10,000 gives 8,000 to 12,000; last, the
                // base HP times hpMul (floored at 0.05) times the balance multiplier (floored at
                // 0.1).
                if (t.hpMax > 0f) hp.ConfigureMaxHp(Mathf.Round(Random.Range(t.hpMin, t.hpMax) / 1000f) * 1000f);
                else if (!oneOff && !NpcCatalog.IsSpecial(t) && zone != null &&
                    NpcCatalog.MapHp.TryGetValue(zone, out float hpMid))
                    // per-region HP: zone midpoint ±20%, rounded to whole HP
                    hp.ConfigureMaxHp(Mathf.Round(hpMid * Random.Range(0.8f, 1.2f)));
                else hp.ConfigureMaxHp(t.hp * Mathf.Max(0.05f, hpMul) * Mathf.Max(0.1f, BalanceManager.Settings.npcHpMultiplier));
            }
            NetworkObject no = go.GetComponent<NetworkObject>();
            // Network spawn with destroyWithScene set; an object that is already spawned is left
            // as is.
            if (no != null && !no.IsSpawned) no.Spawn(true);
            Debug.Log($"[SeeFight3D] Spawned NPC {t.name} ({objName}) at {pos}");
            // Returns null if the prefab lacks a ShipHullHealth, even though the object was
            // spawned.
            return hp;
        }

        private void OnSunk(ShipHullHealth h)
        {
            // Null hulls are ignored.
            if (h == null) return;
            // event-owned ships are one-off spawns despite sharing the roster prefabs;
            // keep them out of the raider and Admiral counting
            if (EventManager.IsEventNpc(h)) return;
            NpcType t = NpcCatalog.FromName(h.name);
            // Runs for every resolved or unresolved type before the Reef Raider check; AdmiralSink
            // ignores null types.
            AdmiralSink(h, t);
            if (t == null || t.id != "reef_raider") return;
            // The tally is saved straight away, so a crash keeps the partial count.
            _raidersSunk++;
            Debug.Log($"[SeeFight3D] Reef Raiders sunk: {_raidersSunk}/{NpcCatalog.RaidersForCommodore}");
            SaveProgress();
            // The summon waits while a Commodore is afloat; meanwhile the tally keeps climbing,
            // and the next Raider sink after the Commodore goes down summons again.
            if (_raidersSunk < NpcCatalog.RaidersForCommodore || (_commodore != null && !_commodore.IsSunk)) return;
            // Reset before spawning, and saved so a restart doesn't summon twice.
            _raidersSunk = 0;
            SaveProgress();
            SeaWorld.Region z = SeaWorld.ZoneAt(h.transform.position);
            Vector3 local = h.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 180f;
            // The point lies 180 m from the wreck, clamped into the world. Outside every region,
            // the spawn falls back to zone code "2-1" and roams around the spawn point itself.
            local = SeaWorld.Clamp(local);
            // ten Reef Raiders sunk summon the one-off Raider Commodore nearby
            _commodore = SpawnOneTyped(NpcCatalog.Get("raider_commodore"), local,
                                z != null ? z.code : "2-1", z != null ? z.offset : local, 300f, true);
            Debug.Log($"[SeeFight3D] The Raider Commodore sails out in {z?.Label}");
        }

        private IEnumerator SelfTest()
        {
            // Fifteen seconds of startup settle before the self-test acts.
            yield return new WaitForSeconds(15f);
            // sink up to ten Reef Raiders outright (smoke run)
            int sunk = 0; int tries = 0;
            // At most 60 attempts, stopping once enough Raiders to summon the Commodore have been
            // sunk.
            while (tries < 60 && sunk < NpcCatalog.RaidersForCommodore)
            {
                ShipHullHealth live = null;
                foreach (ShipHullHealth h in Object.FindObjectsByType<ShipHullHealth>())
                {
                    if (h.IsSunk) continue;
                    NpcType t = NpcCatalog.FromName(h.name);
                    if (t != null && t.id == "reef_raider") { live = h; break; }
                }
                // Damage of MaxHp + 1 sinks the ship in one hit. The attacker is ulong.MaxValue,
                // so no player damage tally is touched.
                if (live != null) { live.ApplyDamage(live.MaxHp + 1f, ulong.MaxValue); sunk++; }
                // Waits longer when no live Raider was found.
                yield return new WaitForSeconds(live != null ? 1.5f : 5f);
                tries++;
            }
            // drive a Clawmaw through the 70/45/20 calls (force the HP band downward)
            int clawlings0 = CountType("clawling");
            ShipHullHealth cm = null;
            foreach (var kv in _clawmaws)
                if (kv.Key != null && !kv.Key.IsSunk) { cm = kv.Key; break; }
            if (cm != null)
            {
                // Each step damages the Clawmaw down to the given fraction, floored at 1% of
                // MaxHp. Starting from full, the first hit is 0.30 × MaxHp.
                float[] norms = { 0.70f, 0.45f, 0.20f };
                foreach (float nrm in norms)
                {
                    float target = Mathf.Max(0.01f, cm.Normalized - nrm) * cm.MaxHp;
                    cm.ApplyDamage(target, ulong.MaxValue);
                    // The pause lets Update run UpdateClawmaws between steps.
                    yield return new WaitForSeconds(1f);
                }
            }
            // The number of Clawlings spawned is the count difference.
            int spawned = CountType("clawling") - clawlings0;
            Debug.Log($"[SeeFight3D] NPC selftest: Clawmaw {(cm != null ? cm.name : "none")} at {(cm != null ? cm.Normalized : 0f):P0} called {spawned} Clawlings (expect {NpcCatalog.ClawlingAt.Length * NpcCatalog.ClawlingsPerCall})");
            yield return new WaitForSeconds(1f);
            // Reports whether the Commodore, the boss and the Duskwing are afloat.
            bool commodoreAfloat = _commodore != null && !_commodore.IsSunk;
            Debug.Log($"[SeeFight3D] NPC selftest: sank {sunk} Reef Raiders, Raider Commodore afloat={commodoreAfloat}" +
                      $"{(commodoreAfloat ? $" as {_commodore.name} hp={_commodore.MaxHp:0} in {SeaWorld.ZoneAt(_commodore.transform.position)?.code}" : "")}, boss afloat={_boss != null && !_boss.IsSunk}, Duskwing afloat={_beast != null && !_beast.IsSunk}");
        }

        // Every minute, logs NPC counts per zone, ships outside their home zone, ships on
        // land, and ships that moved less than 5 m since the previous sample. Logged only.
        private IEnumerator ZoneCensus()
        {
            // Persists across samples so movement can be compared minute to minute.
            Dictionary<NpcIdentity, Vector3> last = new Dictionary<NpcIdentity, Vector3>();
            while (true)
            {
                yield return new WaitForSeconds(60f);
                // Sorted dictionaries keep the zone codes in a stable order in the log.
                SortedDictionary<string, int> still = new SortedDictionary<string, int>();
                List<string> stillSample = new List<string>();
                SortedDictionary<string, int> census = new SortedDictionary<string, int>();
                int outside = 0;
                int landed = 0;
                List<string> landedSample = new List<string>();
                foreach (NpcIdentity id in Object.FindObjectsByType<NpcIdentity>())
                {
                    ShipHullHealth hp = id.GetComponent<ShipHullHealth>();
                    // Sunk ships are excluded; ships without a hull component are still counted.
                    if (hp != null && hp.IsSunk) continue;
                    // Counts ships whose position the nav grid reports as blocked; the log keeps
                    // up to three examples.
                    if (ShipNavGrid.Blocked(id.transform.position))
                    {
                        landed++;
                        if (landedSample.Count < 3)
                            landedSample.Add($"{id.name}@{id.transform.position.x:0},{id.transform.position.z:0}");
                    }
                    SeaWorld.Region z = SeaWorld.ZoneAt(id.transform.position);
                    // Ships outside every region are counted under "?".
                    string code = z != null ? z.code : "?";
                    // Adds one to the zone's total, starting at 1 for a new zone.
                    census[code] = census.TryGetValue(code, out int c) ? c + 1 : 1;
                    // A squared distance under 25 means less than 5 m moved. A ship's first sample
                    // has no previous position, so it can't count as still.
                    if (last.TryGetValue(id, out Vector3 before) && (id.transform.position - before).sqrMagnitude < 25f)
                    {
                        still[code] = still.TryGetValue(code, out int s) ? s + 1 : 1;
                        if (stillSample.Count < 4)
                            stillSample.Add($"{id.name}@{id.transform.position.x:0},{id.transform.position.z:0}");
                    }
                    last[id] = id.transform.position;
                    // A ship counts as outside when its object name doesn't contain the current
                    // zone code wrapped in underscores.
                    if (!id.name.Contains("_" + code + "_")) outside++;
                }
                List<string> xs = new List<string>();
                foreach (var kv in census) xs.Add($"{kv.Key}={kv.Value}");
                // The landed examples are appended only when there are any.
                Debug.Log($"[SeeFight3D] NPC census: {string.Join(" ", xs)} outside home map={outside} on land={landed}{(landedSample.Count > 0 ? " (" + string.Join(", ", landedSample) + ")" : "")}");
                List<string> st = new List<string>();
                foreach (var kv in still) st.Add($"{kv.Key}={kv.Value}");
                // Prints "none" when no ship stood still.
                Debug.Log($"[SeeFight3D] NPC census still (<5 m in 60 s): {(st.Count > 0 ? string.Join(" ", st) : "none")}{(stillSample.Count > 0 ? " e.g. " + string.Join(", ", stillSample) : "")}");
            }
        }

        /// <summary>
        /// Scans every ShipHullHealth in the scene and counts non-sunk ones whose name resolves to
        /// the given type id.
        /// </summary>
        private static int CountType(string id)
        {
            int n = 0;
            foreach (ShipHullHealth h in Object.FindObjectsByType<ShipHullHealth>())
            {
                if (h.IsSunk) continue;
                NpcType t = NpcCatalog.FromName(h.name);
                if (t != null && t.id == id) n++;
            }
            return n;
        }

        /// <summary>
        /// The first parsable value after the flag wins, parsed with the invariant culture, e.g.
        /// "--boss-in 30" gives 30 s; otherwise the fallback applies.
        /// </summary>
        private static float FirstDelay(string flag, float fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == flag && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v)) return v;
            return fallback;
        }

        /// <summary>
        /// Linear search by code; returns null when no region matches.
        /// </summary>
        private static SeaWorld.Region Region(string code)
        {
            foreach (SeaWorld.Region z in SeaWorld.Regions)
                if (z.code == code) return z;
            return null;
        }

        /// <summary>
        /// Serialized with JsonUtility, which doesn't handle dictionaries, so the Admiral tallies
        /// are stored as two parallel arrays; utc is written but not read back.
        /// </summary>
        [System.Serializable]
        private sealed class Progress
        {
            public int raidersSunk;
            public string utc;
            public string[] admiralTriggers;
            public int[] admiralCounts;
        }

        private void LoadProgress()
        {
            // A missing realm path or a missing file leaves every count at its current value.
            string path = EventManager.RealmFile("npc_progress");
            if (path == null || !System.IO.File.Exists(path)) return;
            try
            {
                Progress p = JsonUtility.FromJson<Progress>(System.IO.File.ReadAllText(path));
                // 10 would already trigger a summon, so at most 9 is restored.
                _raidersSunk = Mathf.Clamp(p.raidersSunk, 0, 9); // 10 already summons; never restore a pending set
                // Pairs the arrays up to the shorter length and clamps negative counts to 0.
                if (p.admiralTriggers != null && p.admiralCounts != null)
                    for (int i = 0; i < p.admiralTriggers.Length && i < p.admiralCounts.Length; i++)
                        _admiralCount[p.admiralTriggers[i]] = Mathf.Max(0, p.admiralCounts[i]);
                Debug.Log($"[SeeFight3D] Reef Raiders sunk (restored): {_raidersSunk}/{NpcCatalog.RaidersForCommodore}");
                foreach (var kv in _admiralCount)
                    Debug.Log($"[SeeFight3D] Admiral count (restored) {kv.Key}: {kv.Value}");
            }
            catch (System.Exception e) { Debug.LogWarning($"[SeeFight3D] NPC progress unreadable, starting at 0: {e.Message}"); }
        }

        private void SaveProgress()
        {
            string path = EventManager.RealmFile("npc_progress");
            if (path == null) return;
            try
            {
                // Writes a temporary file first, so a failed write leaves the previous progress
                // file in place.
                string tmp = path + ".tmp";
                // Both arrays are built from one key list, so their indexes stay aligned.
                var keys = new List<string>(_admiralCount.Keys);
                var counts = keys.ConvertAll(k => _admiralCount[k]);
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(new Progress
                {
                    raidersSunk = _raidersSunk,
                    utc = System.DateTime.UtcNow.ToString("o"),
                    admiralTriggers = keys.ToArray(),
                    admiralCounts = counts.ToArray()
                }));
                // File.Move throws if the destination exists, so the old file is deleted first.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
            }
            catch (System.Exception e) { Debug.LogWarning($"[SeeFight3D] NPC progress not saved: {e.Message}"); }
        }

        // spawn points can land on islands; search rings around the center until the nav
        // grid reports water. The grid is built on demand if needed.
        private static Vector3 WaterNear(Vector3 pos, Vector3 center, float radius)
        {
            // Builds the nav grid if it hasn't been built yet.
            ShipNavGrid.EnsureBuilt(720f);
            // A point that is already water is returned unchanged.
            if (!ShipNavGrid.Blocked(pos)) return pos;
            // Eight rings around the centre, not around pos, at 25% steps of the radius. With a
            // radius of 400, that is 100 m out to 800 m.
            for (int ring = 1; ring <= 8; ring++)
            {
                float d = radius * ring * 0.25f;
                float phase = Random.value * Mathf.PI * 2f;
                // Twelve points per ring, 30° apart, starting from a random phase; the first water
                // point is returned.
                for (int i = 0; i < 12; i++)
                {
                    float a = phase + i * Mathf.PI / 6f;
                    Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                    if (!ShipNavGrid.Blocked(p)) return p;
                }
            }
            // With no water found, the original point is used.
            Debug.LogWarning($"[SeeFight3D] No open water near {center} (radius {radius:0}); spawning at {pos}");
            return pos;
        }

        /// <summary>
        /// Up to 20 random retries in a ±jitter square around the zone offset. If all 20 are
        /// blocked, the last point is returned anyway.
        /// </summary>
        private static Vector3 OpenWater(SeaWorld.Region zone, Vector3 local, float jitter)
        {
            ShipNavGrid.EnsureBuilt(720f);
            Vector3 pos = zone.offset + local;
            for (int i = 0; i < 20 && ShipNavGrid.Blocked(pos); i++)
                pos = zone.offset + new Vector3(Random.Range(-jitter, jitter), 0f, Random.Range(-jitter, jitter));
            return pos;
        }

        private void Update()
        {
            // Does nothing until SpawnAll has enabled sea rules.
            if (!_seaRules) return;
            NetworkManager nm = NetworkManager.Singleton;
            // Runs only on the server.
            if (nm == null || !nm.IsServer) return;
            // Clawmaw and beast checks run every frame, ahead of the boss timer.
            UpdateClawmaws();
            UpdateBeast();
            if (Time.time < _bossAt) return;
            // The timer advances even while a boss is afloat, so the next attempt comes one full
            // interval later.
            _bossAt = Time.time + NpcCatalog.BossInterval;
            if (_boss != null && !_boss.IsSunk) return;
            // The boss zone is picked at random from NpcCatalog.BossZones.
            string zone = NpcCatalog.BossZones[Random.Range(0, NpcCatalog.BossZones.Length)];
            SeaWorld.Region z = null;
            foreach (SeaWorld.Region r in SeaWorld.Regions) if (r.code == zone) z = r;
            // An unknown zone code skips this boss attempt.
            if (z == null) return;
            // First try: ±300 m across and 150–350 m along z from the zone offset.
            Vector3 local = z.offset + new Vector3(Random.Range(-300f, 300f), 0f, Random.Range(150f, 350f));
            ShipNavGrid.EnsureBuilt(720f);
            // Up to 20 retries anywhere within ±400 m while the point is on land.
            for (int i = 0; i < 20 && ShipNavGrid.Blocked(local); i++)
                local = z.offset + new Vector3(Random.Range(-400f, 400f), 0f, Random.Range(-400f, 400f));
            // Spawned as a one-off, roaming 420 m around the zone offset.
            _boss = SpawnOneTyped(NpcCatalog.Get("drowned_commodore"), local, z.code, z.offset, 420f, true);
            Debug.Log($"[SeeFight3D] Boss: The Drowned Commodore rises in {z.Label}");
        }

        private void UpdateBeast()
        {
            // Same timing pattern as the boss: the interval restarts on each check, even when the
            // beast is afloat.
            if (Time.time < _beastAt) return;
            _beastAt = Time.time + NpcCatalog.BeastInterval;
            if (_beast != null && !_beast.IsSunk) return;
            // The beast only appears in region "1-1", and nothing spawns if that region is absent.
            SeaWorld.Region z = Region("1-1");
            if (z == null) return;
            // The starting point is moved to open water with a ±420 m jitter if it is blocked.
            Vector3 local = OpenWater(z, new Vector3(Random.Range(-250f, 250f), 0f, Random.Range(-100f, 300f)), 420f);
            _beast = SpawnOneTyped(NpcCatalog.Get("duskwing"), local, z.code, z.offset, 380f, true);
            Debug.Log($"[SeeFight3D] Beast: the Duskwing Ray surfaces in {z.Label}");
        }

        private void UpdateClawmaws()
        {
            // Returns at once when no Clawmaw is tracked.
            if (_clawmaws.Count == 0) return;
            // Iterates over a copy of the keys because the loop removes and updates entries.
            foreach (ShipHullHealth m in new List<ShipHullHealth>(_clawmaws.Keys))
            {
                // Destroyed Clawmaws compare equal to null in Unity and are dropped.
                if (m == null) { _clawmaws.Remove(m); continue; }
                int calls = _clawmaws[m];
                float f = m.Normalized;
                // Sunk Clawmaws are skipped but stay tracked.
                if (m.IsSunk) continue;
                // Healing above 95% resets the calls, so the thresholds can fire again.
                if (f > 0.95f)
                {
                    // fully healed - re-arm the three calls
                    if (calls != 0) _clawmaws[m] = 0;
                    continue;
                }
                // At most one call per frame. A single hit from full to 10% fires the remaining
                // calls on successive frames, one each.
                if (calls >= NpcCatalog.ClawlingAt.Length) continue;
                // Nothing happens while HP is still above the next threshold.
                if (f > NpcCatalog.ClawlingAt[calls]) continue;
                _clawmaws[m] = calls + 1;
                SeaWorld.Region z = SeaWorld.ZoneAt(m.transform.position);
                NpcType t = NpcCatalog.Get("clawling");
                // NpcCatalog.ClawlingsPerCall one-off Clawlings spawn per call.
                for (int i = 0; i < NpcCatalog.ClawlingsPerCall; i++) // two Clawlings schooling in
                {
                    // Each Clawling appears 24 m from the Clawmaw on a random heading, clamped
                    // into the world.
                    Vector3 local = SeaWorld.Clamp(m.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) *
                                    Vector3.forward * 24f);
                    // Clawlings roam 90 m around the Clawmaw's position at the time of the call.
                    SpawnOneTyped(t, local, z != null ? z.code : "2-1", m.transform.position, 90f, true);
                }
                Debug.Log($"[SeeFight3D] {m.name} at {f:P0} calls {NpcCatalog.ClawlingsPerCall} Clawlings (call {calls + 1}/{NpcCatalog.ClawlingAt.Length})");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes only when SpawnAll subscribed, which is the sea-rules path.
            if (_seaRules) { ShipHullHealth.ServerSunk -= OnSunk; AdmiralsShutdown(); }
        }

        /// <summary>
        /// Maps map-group kinds to prefabs the same way SpawnAll's inline selection does.
        /// </summary>
        private GameObject PrefabFor(NpcKind k)
        {
            return k == NpcKind.HeavyPirate ? heavyPiratePrefab : k == NpcKind.Merchant ? merchantPrefab : lightPiratePrefab;
        }

        // Offline editor preview (no server): spawn local cosmetic hulls so the world is populated.
        private void SpawnLocalPreview()
        {
            // Unnetworked ships, so neither the count nor the HP is scaled by balance.
            SpawnGroup(lightPiratePrefab, 2, new Vector3(220f, 0f, 240f), 100f, "Npc_PirateLight_Local", false, 7f);
            SpawnGroup(heavyPiratePrefab, 1, new Vector3(-100f, 0f, -60f), 120f, "Npc_PirateHeavy_Local", false, 5.5f);
        }

        // Spawns a ring of ships; networked groups scale their count by the balance multiplier.
        private void SpawnGroup(GameObject prefab, int count, Vector3 center, float radius, string label,
                                   bool networked = true, float cruise = 6.5f)
        {
            // A null prefab or non-positive count spawns nothing. Unlike SpawnTyped, there is no
            // random angle offset and no search for water.
            if (prefab == null || count <= 0) return;
            // Rounded up with a 0.1 floor, as in SpawnTyped.
            if (networked) count = Mathf.CeilToInt(count * Mathf.Max(0.1f, BalanceManager.Settings.npcCountMultiplier));
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced angles; even indices at 35% of the radius and odd ones at 70%.
                float angle = i * Mathf.PI * 2f / count;
                Vector3 p = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * (i % 2 == 0 ? 0.35f : 0.7f));
                SpawnOne(prefab, p, label + "_" + i, networked, center, radius, cruise);
            }
        }

        /// <summary>
        /// Without a roam centre, the patrol roams around the world origin.
        /// </summary>
        private void SpawnOne(GameObject prefab, Vector3 pos, string name, bool networked = true,
                              Vector3? roamCenter = null, float roamRadius = 380f, float cruise = 6.5f)
        {
            GameObject go = Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.name = name;

            NpcShipPatrol patrol = go.GetComponent<NpcShipPatrol>();
            if (patrol != null) patrol.ConfigureRoam(roamCenter ?? Vector3.zero, roamRadius, cruise);

            // Networked NPC: scale HP by the balance multiplier and spawn it on the network.
            if (networked)
            {
                ShipHullHealth hp = go.GetComponent<ShipHullHealth>();
                // Multiplies the prefab's own MaxHp by the floored balance multiplier.
                if (hp != null) hp.ConfigureMaxHp(hp.MaxHp * Mathf.Max(0.1f, BalanceManager.Settings.npcHpMultiplier));
                NetworkObject nob = go.GetComponent<NetworkObject>();
                // Only networked ships are spawned on the network; local preview ships stay
                // scene-only.
                if (nob != null && !nob.IsSpawned) nob.Spawn(true);
            }
            Debug.Log($"[SeeFight3D] Spawned NPC {name} at {pos} (free roam)");
        }

        /// <summary>
        /// Places count points evenly on a circle from the given phase, e.g. count 4 gives points
        /// 90° apart; count 0 returns an empty array.
        /// </summary>
        private static Vector3[] RingWaypoints(Vector3 center, float radius, int count, float phase = 0f)
        {
            Vector3[] wps = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float a = phase + i * Mathf.PI * 2f / count;
                wps[i] = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            }
            return wps;
        }
    }
}
