/*
 * Runs guild island fortifications on the server and mirrors their state to clients. Once a
 * second, Update finishes timed work, raises garrisons, spawns hulls for built towers and grows
 * hulls that are under construction. Hull events and the two delegate hooks on ShipHullHealth and
 * NpcShipCombat feed back into the shared _isles list and the _towers map from hull to island and
 * socket. Player orders come in on the command channel and are paid through the profile server
 * before any work starts. Each change sets _dirty for a throttled save to a realm file and pushes
 * a JSON snapshot that clients keep in Live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;

namespace SeeFight3D.Events
{
    /// <summary>
    /// Guild islands, server side.
    ///
    /// Each island has tower sockets. A guild that holds an island builds, upgrades and repairs towers there and
    /// pays for the work from its guild treasury. A tower's level and its island's biome set its hull and damage.
    /// An island that nobody holds gets a level-1 garrison.
    ///
    /// A tower does not shoot at ships of its owner guild, and it takes no damage from them. An island is also
    /// protected for a while after it changes hands.
    ///
    /// When a tower is hit, a siege starts and the damage of each guild is recorded. When the last tower falls,
    /// the eligible guild that dealt the most damage takes the island. A siege that goes quiet breaks off and the
    /// towers are rebuilt.
    ///
    /// The state is saved to disk and sent to the clients.
    /// </summary>
    public sealed class GuildIslands : MonoBehaviour
    {
        /// <summary>
        /// Server-to-client snapshots travel on Channel and client orders on CommandChannel; each
        /// name is used on both ends, so a change must reach both sides.
        /// </summary>
        public const string Channel = "sf3d.isle";
        public const string CommandChannel = "sf3d.isle.cmd";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static GuildIslands Instance { get; private set; }
        /// <summary>
        /// The latest snapshot in this process: a host sets it directly in Broadcast and a pure
        /// client sets it in OnMessage; _liveAt records when, so server time can be extrapolated.
        /// </summary>
        public static IsleMessage Live { get; private set; }
        public static event Action LiveChanged;

        private IsleConfig _cfg;
        private readonly List<IsleState> _isles = new List<IsleState>();
        /// <summary>
        /// Each spawned tower hull maps to its island and socket state; a hull counts as a tower in
        /// Handles, MayShoot, Refuse, OnDamaged and OnSunk only through this map.
        /// </summary>
        private readonly Dictionary<ShipHullHealth, (IsleState island, IsleTowerState tower)> _towers = new Dictionary<ShipHullHealth, (IsleState, IsleTowerState)>();
        /// <summary>
        /// Keyed by island id, holds the Time.time of the last under-attack announcement so
        /// announcements are throttled per island.
        /// </summary>
        private readonly Dictionary<string, float> _announcedAt = new Dictionary<string, float>();
        /// <summary>
        /// Hull a tower lost while under construction, summed by GrowConstruction and taken off its
        /// hull when the build completes.
        /// </summary>
        private readonly Dictionary<IsleTowerState, float> _lostWhileBuilding = new Dictionary<IsleTowerState, float>();
        /// <summary>
        /// The Hp that GrowConstruction last left on a building hull, so a drop below it by the
        /// next tick is counted as damage.
        /// </summary>
        private readonly Dictionary<IsleTowerState, float> _lastSet = new Dictionary<IsleTowerState, float>();
        private bool _ready;
        private bool _dirty;
        private bool _clientRegistered;
        /// <summary>
        /// _tick counts seconds down to the next once-a-second step; _saveT and _sendT are
        /// decremented once per step, so they count steps, not frames.
        /// </summary>
        private float _tick;
        private float _saveT;
        private float _sendT;
        /// <summary>
        /// Stored timestamps such as buildEndsAt, protectedUntil and lastDamageAt are Unix seconds
        /// from this; only reachedAtMs uses NowMs.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Static so the static BuildProgressAt can age the snapshot by real seconds elapsed since
        /// it arrived.
        /// </summary>
        private static float _liveAt;
        /// <summary>
        /// Remembers which NetworkManager was seen last, so a new one clears _clientRegistered and
        /// the snapshot handler is registered again.
        /// </summary>
        private NetworkManager _nm;

        /// <summary>
        /// Runs before the first scene loads, so the component exists whichever scene starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() => Create();

        /// <summary>
        /// Returns the existing instance or builds a persistent GameObject; AddComponent runs
        /// Awake, which sets Instance.
        /// </summary>
        public static GuildIslands Create()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("GuildIslands");
            DontDestroyOnLoad(go);
            return go.AddComponent<GuildIslands>();
        }

        private void Awake()
        {
            Instance = this;
            var f = Resources.Load<TextAsset>("Events/guild_islands");
            // A missing resource gives a default IsleConfig, and its enabled value then decides
            // whether the server side runs.
            _cfg = f != null ? JsonUtility.FromJson<IsleConfig>(f.text) : new IsleConfig();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Both hooks are single delegate slots, so each is cleared only if it still holds this
            // instance's method; a handler set by other code is left alone.
            ShipHullHealth.ServerDamaged -= OnDamaged;
            ShipHullHealth.ServerSunk -= OnSunk;
            if (NpcShipCombat.TargetFilter == (Func<ShipHullHealth, ShipHullHealth, bool>)MayShoot) NpcShipCombat.TargetFilter = null;
            if (ShipHullHealth.ServerRefuseDamage == (Func<ShipHullHealth, ulong, bool>)Refuse) ShipHullHealth.ServerRefuseDamage = null;
        }

        /// <summary>
        /// True only for a hull currently registered as a tower of this instance.
        /// </summary>
        public static bool Handles(ShipHullHealth h) => Instance != null && h != null && Instance._towers.ContainsKey(h);

        private void Update()
        {
            var nm = NetworkManager.Singleton;
            // A replaced NetworkManager needs the client handler registered again on its messaging
            // manager.
            if (nm != _nm) { _nm = nm; _clientRegistered = false; }
            if (nm == null || !nm.IsListening) return;

            // Only a pure client registers the snapshot handler; a host gets Live from Broadcast
            // without a network round trip.
            if (nm.IsClient && !nm.IsServer && !_clientRegistered && nm.CustomMessagingManager != null)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Channel, OnMessage);
                _clientRegistered = true;
            }
            // The server logic needs an active sea world and an enabled config; without them the
            // loop stops here every frame.
            if (!nm.IsServer || !SeaWorld.Active || _cfg == null || !_cfg.enabled) return;
            if (!_ready) StartServer(nm);

            // Frame time is subtracted until the countdown passes zero, then it resets to one
            // second, so the code below runs about once a second.
            if ((_tick -= Time.deltaTime) > 0f) return;
            _tick = 1f;
            var now = Now;

            foreach (var s in _isles)
            {
                // A siege with no damage for inactivityTimeoutMinutes ends, e.g. 10 minutes means
                // 600 seconds since lastDamageAt, and Rebuild(s, true) respawns every tower at
                // full hull.
                if (s.siege && now - s.lastDamageAt > _cfg.inactivityTimeoutMinutes * 60f) { EndSiege(s, "The siege of " + s.name + " broke off."); Rebuild(s, true); }
                // Work that has finished is completed before Garrison runs, so a socket whose
                // build has just ended is already Built when Garrison checks.
                foreach (var t in s.towers) FinishWork(s, t, now);
                if (now >= s.protectedUntil) Garrison(s);							// a level-1 castle on every vacant, inhabited island

                // a built tower that has no hull in the sea yet
                foreach (var t in s.towers) if (t.Built && !t.destroyed && !_towers.Values.Any(v => v.tower == t)) SpawnTower(s, t);
                // Each tower in its first construction has its hull raised to match elapsed build
                // time.
                foreach (var t in s.towers) GrowConstruction(s, t, now);
            }

            // a hull that is gone, or whose Hull changed outside our damage pipeline
            foreach (var kv in _towers.ToList())
            {
                // A destroyed Unity object compares equal to null, so its stale entry is dropped.
                if (kv.Key == null) { _towers.Remove(kv.Key); continue; }
                // A hull whose Hp drifted by more than half a point from the stored value is
                // copied back into state, so saves and snapshots follow the hull.
                if (!kv.Value.tower.destroyed && Mathf.Abs(kv.Value.tower.hp - kv.Key.Hp) > 0.5f) { kv.Value.tower.hp = kv.Key.Hp; _dirty = true; }
            }

            // After a save _saveT is 30; a dirty state saves once it drops below 25, six steps
            // later, and a clean state just resets the counter at zero.
            if (--_saveT <= 0f || (_dirty && _saveT < 25f)) { if (_dirty) Save(); _saveT = 30f; }

            var siege = _isles.Any(s => s.siege);
            // Snapshots go out every 5 steps while any island is besieged, otherwise every 30;
            // direct Broadcast calls elsewhere do not reset this countdown.
            if (--_sendT <= 0f) { _sendT = siege ? 5f : 30f; Broadcast(); }
        }

        // ------------------------------------------------------------------ the map, the types, the tiers

        private void StartServer(NetworkManager nm)
        {
            // Set first so StartServer runs only once per component.
            _ready = true;
            ShipHullHealth.ServerDamaged += OnDamaged;
            ShipHullHealth.ServerSunk += OnSunk;
            // TargetFilter and ServerRefuseDamage are assigned, not added, so this instance
            // replaces any earlier filter.
            NpcShipCombat.TargetFilter = MayShoot;
            ShipHullHealth.ServerRefuseDamage = Refuse;
            // Each new client gets a full snapshot at once; SendTo skips the server's own id.
            nm.OnClientConnectedCallback += id => SendTo(id);
            nm.CustomMessagingManager?.RegisterNamedMessageHandler(CommandChannel, OnCommand);

            // the npc catalog takes its shooting numbers from here
            foreach (var r in _cfg.roles)
            {
                // Every role's NPC type gets the tower damage range from config; each hull's
                // DamageMultiplier later scales it by tier and biome.
                var def = NpcCatalog.Get(r.type);
                if (def == null) continue;
                def.damageMin = _cfg.tower.damageMin;
                def.damageMax = _cfg.tower.damageMax;
            }

            // Saved state supplies ownership, towers and timers, while config supplies name,
            // biome, map and keep position each start.
            var saved = Load();
            foreach (var d in _cfg.islands)
            {
                var region = SeaWorld.Regions.FirstOrDefault(x => x.code == d.map);
                // An island whose map is not a region of this sea is skipped and never enters
                // _isles.
                if (region == null) { Debug.LogWarning("[SeeFight3D] Guild island " + d.id + ": no map " + d.map + " in this sea"); continue; }
                var s = saved.FirstOrDefault(x => x.id == d.id) ?? new IsleState { id = d.id };
                s.name = d.name; s.biome = d.biome; s.map = d.map;
                // The keep is stored in world coordinates by adding the region offset to its local
                // config position.
                s.keepX = region.offset.x + d.keep.x; s.keepZ = region.offset.z + d.keep.z;
                foreach (var slot in d.slots)
                {
                    // Sockets come from config: a saved tower is matched by slot id, otherwise an
                    // empty one is added.
                    var t = s.towers.FirstOrDefault(x => x.slot == slot.id);
                    if (t == null) s.towers.Add(t = new IsleTowerState { slot = slot.id });
                    // A negative buildingLevel marks an order waiting for payment; one saved that
                    // way is reset to 0 because that payment can no longer arrive.
                    if (t.buildingLevel < 0) t.buildingLevel = 0;
                    // A tower whose role is no longer a configured type is wiped to an empty
                    // socket.
                    if (!_cfg.towerTypes.Any(x => x.id == t.role)) { t.role = ""; t.destroyed = false; t.buildEndsAt = 0; t.buildingLevel = 0; }
                    // Max hull is recomputed from the current config, and a stored hp below zero
                    // or above the new max is reset to full.
                    if (t.Built) { t.maxHp = MaxHp(d, t); if (t.hp < 0f || t.hp > t.maxHp) t.hp = t.maxHp; }
                }
                // a tower that lost its socket
                s.towers.RemoveAll(t => d.slots.All(x => x.id != t.slot));
                _isles.Add(s);
                Garrison(s);																		// an empty, inhabited castle always has its level-1 garrison
            }
            // Logs each loaded island with its map, status and owner tag.
            Debug.Log(string.Format("[SeeFight3D] Guild islands: {0} ({1})", _isles.Count,
                string.Join(", ", _isles.Select(s => s.name + " " + s.map + " " + s.Status(Now) + (s.ownerTag.Length > 0 ? " [" + s.ownerTag + "]" : "")))));
            // Forces a save of the merged state on the first save check.
            _dirty = true;
        }

        /// <summary>
        /// Null when the island id is not in the config.
        /// </summary>
        private IsleDef Def(IsleState s) => _cfg.islands.FirstOrDefault(d => d.id == s.id);

        private IsleRoleDef Role(string id) => _cfg.roles.FirstOrDefault(r => r.id == id) ?? new IsleRoleDef { id = id, type = "isle_tower_bal" };

        /// <summary>
        /// An unknown biome id gets a default definition, so its multipliers are the IsleBiomeDef
        /// defaults.
        /// </summary>
        private IsleBiomeDef Biome(string id) => _cfg.biomes.FirstOrDefault(b => b.id == id) ?? new IsleBiomeDef { id = id };

        // ------------------------------------------------ the tower types, their tiers, the battle's numbers

        private IsleTowerType TType(string id) => _cfg.towerTypes.FirstOrDefault(x => x.id == id);

        /// <summary>
        /// The level is clamped to the tiers that exist: with 3 tiers, level 0 reads tier 1 and
        /// level 7 reads tier 3; an unknown type or one with no tiers gives null.
        /// </summary>
        private IsleTowerLevel Lvl(string id, int level)
        {
            var tt = TType(id);
            return tt == null || tt.levels.Length == 0 ? null : tt.levels[Mathf.Clamp(level, 1, tt.levels.Length) - 1];
        }

        // a built tower's Hull: its tier's Hull, its island's toughness
        private float MaxHp(IsleDef d, IsleTowerState t)
        {
            // Tier hull times biome health, rounded, e.g. 1200 × 1.25 = 1500; no tier gives 0, and
            // a null definition falls back to the default biome.
            var l = Lvl(t.role, t.level);
            return l == null ? 0f : Mathf.Round(l.hp * Biome(d?.biome ?? "").health);
        }

        /// <summary>
        /// Maps level to a multiplier: 1 for level 1 or below, then 1.5, 2, 3, 4, and 5 for level 6
        /// and up.
        /// </summary>
        private static float LevelMul(int level) => level <= 1 ? 1f : level == 2 ? 1.5f : level == 3 ? 2f : level == 4 ? 3f : level == 5 ? 4f : 5f;

        // ------------------------------------------------------------------ towers

        private void SpawnTower(IsleState s, IsleTowerState t)
        {
            // Every lookup must succeed; if one fails no hull is made, and the Update check tries
            // again on the next step because the tower is still unregistered.
            var def = Def(s);
            var slot = def?.slots.FirstOrDefault(x => x.id == t.slot);
            var region = SeaWorld.Regions.FirstOrDefault(x => x.code == s.map);
            var role = TType(t.role);
            var level = Lvl(t.role, t.level);
            if (role == null || level == null) return;
            var def2 = NpcCatalog.Get(role.type);
            var spawner = FindAnyObjectByType<NpcShipSpawner>();
            if (slot == null || region == null || def2 == null || spawner == null) return;

            var pos = region.offset + new Vector3(slot.x, 0f, slot.z);
            // The socket position is passed both as spawn point and as anchor.
            var hull = spawner.SpawnEventNpc(def2, pos, region.code, pos, 1f, 1f, 1f);
            if (hull == null) return;

            // built, not manned
            foreach (var mb in new MonoBehaviour[] { hull.GetComponent<NpcShipPatrol>() })
                if (mb != null) mb.enabled = false;
            // With patrol already switched off, buoyancy is turned off too, so the hull stays
            // fixed on the socket at sea level.
            foreach (var b in hull.GetComponentsInChildren<ShipBuoyancy>(true)) b.enabled = false;
            hull.transform.position = new Vector3(pos.x, 0f, pos.z);
            var toKeep = new Vector3(s.keepX - pos.x, 0f, s.keepZ - pos.z);
            // The tower faces away from the keep; a socket within one unit of the keep keeps the
            // identity rotation to avoid normalising a near-zero vector.
            hull.transform.rotation = toKeep.sqrMagnitude > 1f ? Quaternion.LookRotation(-toKeep.normalized) : Quaternion.identity;

            hull.ConfigureMaxHp(t.maxHp);
            // A stored hp of 0 spawns the hull at full.
            hull.ServerSetHp(t.hp > 0f ? t.hp : t.maxHp);

            var combat = hull.GetComponent<NpcShipCombat>();
            // Shot damage scales by tier damage times biome damage, e.g. 1.5 × 1.2 = 1.8.
            if (combat != null) combat.DamageMultiplier = level.damage * Biome(s.biome).damage;
            // A tower in its first construction stays silent; an upgrading tower, with
            // buildingLevel above 1, keeps shooting.
            if (combat != null) combat.enabled = t.buildingLevel != 1;

            // Registered last, so hull events count only for a fully set-up tower.
            _towers[hull] = (s, t);
        }

        private void DespawnTowers(IsleState s)
        {
            // A copy is taken because entries are removed inside the loop; networked hulls are
            // despawned with destroy, others destroyed locally.
            foreach (var kv in _towers.Where(k => k.Value.island == s).ToList())
            {
                _towers.Remove(kv.Key);
                if (kv.Key == null) continue;
                var ns = kv.Key.GetComponent<NetworkObject>();
                if (ns != null && ns.IsSpawned) ns.Despawn(true);
                else Destroy(kv.Key.gameObject);
            }
        }

        private void Rebuild(IsleState s, bool full)
        {
            DespawnTowers(s);
            var def = Def(s);
            // Every tower loses the destroyed mark and gets its max hull recomputed; only a full
            // rebuild restores hp, otherwise the stored hp is reused on respawn.
            foreach (var t in s.towers) { t.destroyed = false; t.maxHp = def != null ? MaxHp(def, t) : t.maxHp; if (full) t.hp = t.maxHp; }
            // Empty sockets are passed too, but SpawnTower returns early when the role has no
            // type.
            foreach (var t in s.towers) SpawnTower(s, t);
            _dirty = true;
            Broadcast();
        }

        // the guild of the ship an attack or an order comes from, and its tag
        private static string GuildOf(ulong clientId, out string tag)
        {
            // A client with no registered ship gives an empty guild id and tag.
            tag = "";
            var ship = CaptainRegistry.Get(clientId)?.Ship;
            if (ship == null) return "";
            tag = ship.GuildTag;
            return ship.GuildId ?? "";
        }

        // may a guild tower shoot at this ship: not at its owner guild's
        private bool MayShoot(ShipHullHealth shooter, ShipHullHealth target)
        {
            // Only registered towers are filtered; other shooters may always shoot.
            if (!_towers.TryGetValue(shooter, out var t)) return true;
            var guild = t.island.ownerGuildId;
            // An unowned island's tower, or a target without a network object, shoots freely.
            if (string.IsNullOrEmpty(guild) || target == null || target.NetworkObject == null) return true;
            return GuildOf(target.NetworkObject.OwnerClientId, out _) != guild;
        }

        // does the guild tower refuse any attack of this ship
        private bool Refuse(ShipHullHealth hull, ulong attacker)
        {
            if (!_towers.TryGetValue(hull, out var t)) return false;
            if (Now < t.island.protectedUntil) return true;                                 // the island is still protected
            var guild = t.island.ownerGuildId;
            // The guild rule needs an owner, a real client id and a matching guild; an attacker id
            // of ulong.MaxValue is never refused by it.
            return !string.IsNullOrEmpty(guild) && attacker != ulong.MaxValue && GuildOf(attacker, out _) == guild;
        }

        // a tower has been hit: the contribution of the guild of the attacker
        private void OnDamaged(ShipHullHealth hull, ulong attacker, float dealt)
        {
            // Only positive damage to a registered tower counts.
            if (!_towers.TryGetValue(hull, out var mapping) || dealt <= 0f) return;
            var s = mapping.island;
            mapping.tower.hp = hull.Hp;
            // The first hit opens a siege with an empty contribution list and a history entry.
            if (!s.siege) { s.siege = true; s.siegeStartedAt = Now; s.contributions.Clear(); AddHistory(s, "siege", "", "", "A siege began."); }
            s.lastDamageAt = Now;

            var gid = GuildOf(attacker, out var tag);
            // A guildless attacker keeps the siege alive through lastDamageAt but earns no share.
            if (!string.IsNullOrEmpty(gid))
            {
                var c = s.contributions.FirstOrDefault(x => x.guildId == gid);
                if (c == null) s.contributions.Add(c = new IsleContribution { guildId = gid, tag = tag });
                c.damage += dealt;
                // The time of the guild's latest hit, used in Resolve to break equal damage.
                c.reachedAtMs = NowMs;
                if (!string.IsNullOrEmpty(tag)) c.tag = tag;
            }

            // Announcements are throttled per island, e.g. with announceEverySeconds at 60, at
            // most one a minute.
            if (!_announcedAt.TryGetValue(s.id, out var last) || Time.time - last > _cfg.announceEverySeconds)
            {
                _announcedAt[s.id] = Time.time;
                Announce(s.name + " (" + s.map + ") is under attack" + (tag.Length > 0 ? " by [" + tag + "]" : "") + "!"
                       + (s.ownerTag.Length > 0 ? " [" + s.ownerTag + "], defend your island!" : ""));
            }
            _dirty = true;
        }

        // removes the hull of one tower
        private void DespawnOne(ShipHullHealth h)
        {
            // The map entry is removed first, so OnSunk ignores this hull if it later reports
            // sinking; the caller must call OnSunkTower itself.
            _towers.Remove(h);
            var ns = h.GetComponent<NetworkObject>();
            if (ns != null && ns.IsSpawned) ns.Despawn(true);
            else Destroy(h.gameObject);
        }

        private void OnSunk(ShipHullHealth hull)
        {
            if (!_towers.TryGetValue(hull, out var mapping)) return;
            // Removed before the tower is handled, so a second sink event for the same hull does
            // nothing.
            _towers.Remove(hull);
            OnSunkTower(mapping.island, mapping.tower);
        }

        // a tower is gone: its socket is freed, and if none remains during a siege, the island is resolved
        private void OnSunkTower(IsleState s, IsleTowerState tower)
        {
            // A sunk tower's socket is emptied, not left destroyed, so the count of standing
            // towers excludes it.
            ClearSlot(tower);
            var left = s.towers.Count(t => t.Built && !t.destroyed);
            Announce(string.Format("A tower of {0} has fallen ({1} standing).", s.name, left));
            // Outside a siege, losing the last tower resolves nothing; Garrison may then refill
            // the sockets once protection ends.
            if (left == 0 && s.siege) Resolve(s);
            _dirty = true;
            Broadcast();
        }

        // the island goes to the admissible guild that hurt it the most (a full one : to the next, or to nobody)
        private void Resolve(IsleState s)
        {
            // Eligible guilds have an id, are not the owner and hold fewer than
            // maximumIslandsPerGuild islands; ranking is by damage, then earlier latest hit, then
            // ordinal id, e.g. two guilds at 900 go to the one whose last hit came first.
            var winner = s.contributions.Where(c => !string.IsNullOrEmpty(c.guildId) && c.guildId != s.ownerGuildId && _isles.Count(x => x.ownerGuildId == c.guildId) < _cfg.maximumIslandsPerGuild)
                                        .OrderByDescending(c => c.damage).ThenBy(c => c.reachedAtMs).ThenBy(c => c.guildId, StringComparer.Ordinal)
                                        .FirstOrDefault();
            var now = Now;
            if (winner != null)
            {
                var previous = s.ownerTag;
                // The towers are already gone, so the new owner gets empty sockets to build on.
                s.ownerGuildId = winner.guildId; s.ownerTag = winner.tag ?? ""; s.capturedAt = now;
                var total = s.contributions.Sum(c => c.damage);
                // The winner's share of all recorded damage; a total of zero is shown as 100 %.
                AddHistory(s, "captured", winner.guildId, winner.tag, string.Format("[{0}] took the island with {1:N0} damage ({2:0} %)", winner.tag, winner.damage, total > 0 ? winner.damage / total * 100 : 100) + (previous.Length > 0 ? " from [" + previous + "]." : "."));
                Announce("[" + winner.tag + "] has captured " + s.name + "! Its sockets are empty: build towers in the Guild window.");
                Debug.Log(string.Format("[SeeFight3D] Guild island {0} captured by {1} ({2}), {3:0} of {4:0} damage", s.id, winner.tag, winner.guildId, winner.damage, total));
            }
            else
            {
                AddHistory(s, "held", s.ownerGuildId, s.ownerTag, "The towers fell, but no eligible guild claimed the island.");
                Announce("The towers of " + s.name + " fell, but no guild could claim it.");
            }
            // Protection starts in both branches, e.g. 30 minutes gives 1800 seconds during which
            // Refuse blocks all damage.
            s.protectedUntil = now + (long)(_cfg.postCaptureProtectionMinutes * 60f);
            // A null text adds no broke-off entry, since Resolve has written its own history.
            EndSiege(s, null);
        }

        private void EndSiege(IsleState s, string text)
        {
            // Contributions are cleared, so the next siege starts counting from zero.
            s.siege = false;
            s.contributions.Clear();
            if (text != null) { AddHistory(s, "broke_off", "", "", text); Announce(text); }
            _dirty = true;
            Broadcast();
        }

        // the history of an island: what was built or upgraded, a siege, a capture
        private static void AddHistory(IsleState s, string kind, string gid, string tag, string text)
        {
            // Newest entries go first, and the list keeps at most 20.
            s.history.Insert(0, new IsleHistory { t = Now, kind = kind, guildId = gid ?? "", tag = tag ?? "", text = text });
            if (s.history.Count > 20) s.history.RemoveRange(20, s.history.Count - 20);
        }

        /// <summary>
        /// Every message goes out as a global announce notice through EventManager.
        /// </summary>
        private static void Announce(string text)
            => EventManager.Send(new EventNotice { kind = "announce", eventId = "guild_islands", name = "Guild Islands", text = text });

        // ------------------------------------------------------------------ the garrison of an inhabited island

        /// <summary>
        /// A level-1 castle on an island nobody owns, out of siege, with no tower built or at work: every socket
        /// gets a level-1 tower of its own type (or the first tower type), at full Hull and with no construction
        /// time, so an empty island is never undefended.
        /// </summary>
        private void Garrison(IsleState s)
        {
            // Any built or busy tower blocks the garrison, so the guard keeps it from overwriting
            // towers a guild has paid for.
            if (!string.IsNullOrEmpty(s.ownerGuildId) || s.siege || s.towers.Any(t => t.Built || t.Busy)) return;
            var def = Def(s);
            if (def == null) return;
            foreach (var t in s.towers)
            {
                var slot = def.slots.FirstOrDefault(x => x.id == t.slot);
                // The socket's configured role if it names a known type, otherwise the first type;
                // with no types the socket stays empty.
                var role = (slot != null && TType(slot.role) != null) ? slot.role : _cfg.towerTypes.FirstOrDefault()?.id;
                if (role == null) continue;
                ClearSlot(t);                                                       // a clean socket first
                t.role = role; t.level = 1;
                // No build time is set, so the tower counts as finished at full hull and Update
                // spawns its hull on a later pass.
                t.maxHp = MaxHp(def, t); t.hp = t.maxHp;
            }
            AddHistory(s, "garrison", "", "", "A level-1 garrison holds the island: sink every tower to take it.");
            Debug.Log(string.Format("[SeeFight3D] Guild island {0}: level-1 garrison raised ({1} towers)", s.id, s.towers.Count(t => t.Built)));
            _dirty = true;
        }

        // the hull of a tower under construction follows its own work
        private void GrowConstruction(IsleState s, IsleTowerState t, long now)
        {
            // Only a first construction with an end time grows; upgrades keep their hull.
            if (t.buildingLevel != 1 || t.buildEndsAt <= 0) return;
            var total = (Lvl(t.role, 1)?.buildMinutes ?? 5f) * 60f;
            // Progress is elapsed over total build time: a 10-minute build is 600 s, and with 150
            // s left, 1 − 150/600 = 0.75.
            var progress = Mathf.Clamp01(1f - (t.buildEndsAt - now) / Mathf.Max(1f, total));
            foreach (var kv in _towers.Where(x => x.Value.tower == t))
            {
                // A drop of more than half a point below the last value set is counted as damage
                // taken while building.
                if (_lastSet.TryGetValue(t, out var previous) && kv.Key.Hp < previous - 0.5f) _lostWhileBuilding[t] = _lostWhileBuilding.GetValueOrDefault(t) + (previous - kv.Key.Hp);
                // Target hull is max × progress minus damage taken, at least 1: max 2000, progress
                // 0.75 and 300 lost give 1200; progress counts as at least 1 %.
                var target = Mathf.Max(1f, t.maxHp * Mathf.Max(0.01f, progress) - _lostWhileBuilding.GetValueOrDefault(t));
                // A hull already at 0 is not raised.
                if (kv.Key.Hp > 0f && Mathf.Abs(kv.Key.Hp - target) > 0.5f) kv.Key.ServerSetHp(target);
                _lastSet[t] = kv.Key.Hp;
                t.hp = kv.Key.Hp;
                _dirty = true;
            }
        }

        // how far the construction of the guild tower being raised at `pos` has got (0..1), or -1 if there is no
        // guild works there
        public static float BuildProgressAt(Vector3 pos)
        {
            // Reads the Live snapshot, so it works on clients; without a snapshot or config it
            // returns -1.
            var m = Live; var cfg = Instance != null ? Instance._cfg : null;
            if (m == null || cfg == null) return -1f;
            foreach (var s in m.islands)
            {
                var def = cfg.islands.FirstOrDefault(d => d.id == s.id);
                var region = def == null ? null : SeaWorld.Regions.FirstOrDefault(x => x.code == def.map);
                if (region == null) continue;
                foreach (var t in s.towers)
                {
                    if (t.buildingLevel != 1 || t.buildEndsAt <= 0) continue;
                    var slot = def.slots.FirstOrDefault(x => x.id == t.slot);
                    if (slot == null) continue;
                    var p = region.offset + new Vector3(slot.x, 0f, slot.z);
                    // Only a socket within 3 units horizontally matches, compared as squared
                    // distance against 9.
                    if (new Vector2(p.x - pos.x, p.z - pos.z).sqrMagnitude > 9f) continue;
                    var type = cfg.towerTypes.FirstOrDefault(x => x.id == t.role);
                    var total = (type != null && type.levels.Length > 0 ? type.levels[0].buildMinutes : 5f) * 60f;
                    // Server time is estimated from the snapshot plus whole real seconds since it
                    // arrived: now 1000 and 4.6 s later gives 1004.
                    var shown = m.now + (long)(Time.realtimeSinceStartup - _liveAt);
                    // The first matching socket answers, using the same formula as
                    // GrowConstruction.
                    return Mathf.Clamp01(1f - (t.buildEndsAt - shown) / Mathf.Max(1f, total));
                }
            }
            return -1f;
        }

        // a slot of a tower that is no longer there: free, ready to be rebuilt by its guild
        private static void ClearSlot(IsleTowerState t)
        {
            // Resets role, hull and every timer, so the socket is empty and no pending build or
            // repair completes on it.
            t.role = ""; t.level = 1; t.hp = 0f; t.maxHp = 0f; t.destroyed = false; t.buildEndsAt = 0; t.repairEndsAt = 0; t.buildingLevel = 0;
        }

        // the end of a construction, an upgrade, a repair
        private void FinishWork(IsleState s, IsleTowerState t, long now)
        {
            var def = Def(s);
            // Only a paid build or upgrade finishes; the -1 payment mark is never above zero.
            if (t.buildingLevel > 0 && t.buildEndsAt > 0 && now >= t.buildEndsAt)
            {
                // Before the level changes, an upgrade records its hull share; without hull on
                // record the share is 1.
                var upgrade = t.buildingLevel > 1;
                // an upgrade keeps its share of Hull
                float ratio = t.maxHp > 0f && t.hp > 0f ? t.hp / t.maxHp : 1f;
                t.level = t.buildingLevel;
                t.buildingLevel = 0; t.buildEndsAt = 0;
                t.maxHp = MaxHp(def, t);
                // An upgrade keeps its share: 600/1000 becomes 900 of a new 1500; a first build
                // ends at max minus damage taken while building, at least 1.
                t.hp = upgrade ? Mathf.Round(t.maxHp * ratio) : Mathf.Max(1f, t.maxHp - _lostWhileBuilding.GetValueOrDefault(t));
                // Construction bookkeeping for this tower is dropped, so a later build starts
                // clean.
                _lostWhileBuilding.Remove(t); _lastSet.Remove(t);
                foreach (var kv in _towers.Where(x => x.Value.tower == t).ToList())
                {
                    kv.Key.ConfigureMaxHp(t.maxHp);                       // the new level's Hull and damage
                    kv.Key.ServerSetHp(t.hp);
                    var combat = kv.Key.GetComponent<NpcShipCombat>();
                    var lv = Lvl(t.role, t.level);
                    if (combat != null && lv != null) combat.DamageMultiplier = lv.damage * Biome(s.biome).damage;
                    // Turns shooting back on, as a first construction was spawned silent.
                    if (combat != null) combat.enabled = true;
                }
                AddHistory(s, upgrade ? "upgraded" : "built", s.ownerGuildId, s.ownerTag, string.Format("{0} tower ({1}) {2} level {3}.", Cap(t.role), t.slot, upgrade ? "upgraded to" : "built at", t.level));
                _dirty = true;
                Broadcast();
            }
            // Repairs finish on their own timer, apart from builds.
            if (t.repairEndsAt > 0 && now >= t.repairEndsAt)
            {
                t.repairEndsAt = 0;
                // A tower emptied meanwhile only has its timer cleared.
                if (t.Built && !t.destroyed)
                {
                    t.hp = t.maxHp;
                    foreach (var kv in _towers.Where(x => x.Value.tower == t)) kv.Key.ServerSetHp(t.hp);
                    AddHistory(s, "repaired", s.ownerGuildId, s.ownerTag, Cap(t.role) + " tower (" + t.slot + ") repaired.");
                }
                _dirty = true;
                Broadcast();
            }
        }

        /// <summary>
        /// Capitalises the first character for messages; null or empty stays as it is.
        /// </summary>
        private static string Cap(string v) => string.IsNullOrEmpty(v) ? v : char.ToUpperInvariant(v[0]) + v.Substring(1);

        // ------------------------------------------------------------------ orders of the console

        private void OnCommand(ulong sender, FastBufferReader reader)
        {
            string result;
            try
            {
                // A command longer than 512 characters, or null, is dropped without an answer.
                reader.ReadValueSafe(out string s, false);
                if (s == null || s.Length > 512) return;
                var c = JsonUtility.FromJson<IsleCommand>(s);
                // A failed parse is answered with a refusal.
                result = c == null ? "Bad order." : Handle(sender, c);
            }
            catch (Exception e) { result = "Order refused."; Debug.LogWarning("[SeeFight3D] Guild island command unreadable: " + e.Message); }

            // the answer goes to the ship of the captain who gave the order
            var captain = CaptainRegistry.Get(sender)?.Ship;
            // No answer goes out if the sender has no ship or loadout.
            if (captain == null) return;
            var loadout = captain.GetComponent<ShipLoadout>();
            if (loadout == null) return;
            // A leading "!" marks a refusal and sends the notice flagged as failure.
            loadout.ServerNotice(result, !result.StartsWith("!"));
        }

        private string Handle(ulong sender, IsleCommand c)
        {
            // Checks go in order: island, socket, guild membership, ownership, siege, then
            // vacancy, so an unheld island can only be taken by siege.
            var s = _isles.FirstOrDefault(x => x.id == c.isle);
            if (s == null) return "!Unknown island.";
            var t = s.towers.FirstOrDefault(x => x.slot == c.slot);
            if (t == null) return "!Unknown tower socket.";

            var gid = GuildOf(sender, out var tag);
            if (string.IsNullOrEmpty(gid)) return "!Only guild captains can build guild towers.";

            var vacant = string.IsNullOrEmpty(s.ownerGuildId);
            if (!vacant && s.ownerGuildId != gid) return "!" + s.name + " belongs to [" + s.ownerTag + "].";
            if (s.siege) return "!Not during a siege.";
            if (vacant) return "!Take " + s.name + " first: sink every tower of its garrison, the guild with the most damage holds it.";

            var captainO = CaptainRegistry.Get(sender)?.Ship;
            if (captainO == null) return "!No ship.";
            var now = Now;
            // Action names are matched without regard to case.
            switch ((c.action ?? "").ToLowerInvariant())
            {
                case "build":
                {
                    if (t.Built) return "!That socket already has a tower.";
                    var tt = TType(c.type);
                    if (tt == null || tt.levels.Length == 0) return "!Unknown tower type.";
                    // -1 means an order for this socket is waiting on the treasury.
                    if (t.buildingLevel < 0) return "!An order for this socket is already with the treasury.";
                    var l1 = tt.levels[0];
                    // Set before the asynchronous payment so a second build on the same socket is
                    // refused until it settles.
                    t.buildingLevel = -1;																			// the work starts only after the treasury pays
                    PayThenBuild(sender, captainO.Uid, s, t, tt, 1, l1, gid, tag, vacant);
                    return "Ordering a " + Cap(tt.id) + " tower: " + CostText(l1.cost) + " from the guild treasury...";
                }
                case "upgrade":
                {
                    if (!t.Built || t.buildingLevel != 0) return "!Nothing to upgrade here (or work already under way).";
                    var tt = TType(t.role);
                    if (t.level >= tt.levels.Length) return "!Already at the highest level.";
                    // Levels are zero-based, so index t.level is the next tier: a level-2 tower
                    // reads levels[2], tier 3.
                    var l = tt.levels[t.level];
                    // The same -1 mark as for a build. An upgrade refuses any nonzero buildingLevel,
                    // so this mark keeps a second paid order off the socket.
                    t.buildingLevel = -1;
                    PayThenBuild(sender, captainO.Uid, s, t, tt, t.level + 1, l, gid, tag, false);
                    return string.Format("Ordering the upgrade to level {0}: {1} from the guild treasury...", t.level + 1, CostText(l.cost));
                }
                case "repair":
                {
                    // Hull within half a point of max counts as full.
                    if (!t.Built || t.hp >= t.maxHp - 0.5f) return "!That tower needs no repair.";
                    if (t.repairEndsAt > 0) return "!Repairs are already under way.";
                    var l = Lvl(t.role, t.level);
                    // Repairs cost nothing and start at once, e.g. 10 minutes default gives 600 s;
                    // the hull fills when FinishWork sees the end time.
                    t.repairEndsAt = now + (long)((l?.repairMinutes ?? 10f) * 60f);
                    _dirty = true; Broadcast();
                    return string.Format("Repairs started: {0:0} minutes.", l?.repairMinutes ?? 10f);
                }
                default: return "!Unknown order.";
            }
        }

        /// <summary>
        /// Lists only positive currencies, thousands-grouped; all zero gives "free".
        /// </summary>
        public static string CostText(IsleCost c)
        {
            var parts = new List<string>();
            if (c.gold > 0) parts.Add(string.Format("{0:N0} gold", c.gold));
            if (c.pearls > 0) parts.Add(string.Format("{0:N0} pearls", c.pearls));
            if (c.crowns > 0) parts.Add(string.Format("{0:N0} crowns", c.crowns));
            if (c.yulong > 0) parts.Add(string.Format("{0:N0} Yulong coins", c.yulong));
            if (c.safanad > 0) parts.Add(string.Format("{0:N0} Safanad coins", c.safanad));
            return parts.Count == 0 ? "free" : string.Join(", ", parts);
        }

        // the treasury pays over the guild server, and only then does the work start
        private async void PayThenBuild(ulong sender, string uid, IsleState s, IsleTowerState t, IsleTowerType tt, int toLevel, IsleTowerLevel l, string gid, string tag, bool claim)
        {
            // Stays null if the request throws, which then follows the failure path.
            ProfileResponse resp = null;
            try
            {
                // Only gold and pearls go into the request, clamped to int range into the port and
                // hallPage fields.
                var req = new ProfileRequest
                {
                    op = "guild_spend", secret = ProfileArgs.ReadSecret(), server = MapSession.CurrentMapId, uid = uid,
                    port = (int)Math.Min(int.MaxValue, l.cost.gold), hallPage = (int)Math.Min(int.MaxValue, l.cost.pearls),
                    line = string.Format("{0} tower level {1} on {2} ({3})", Cap(tt.id), toLevel, s.name, t.slot)
                };
                resp = await ProfileClient.Send(req, 6000);
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Guild tower payment failed: " + e.Message); }

            // The captain is looked up again after the await, in case they left while payment was
            // pending.
            var ship = CaptainRegistry.Get(sender)?.Ship;
            if (resp == null || !resp.ok)
            {
                // The pending mark is released only if it is still -1, so the socket can be
                // ordered again.
                if (t.buildingLevel == -1) t.buildingLevel = 0;
                ship?.GetComponent<ShipLoadout>()?.ServerNotice(resp?.error ?? "The guild treasury could not be reached: try again.", false);
                Broadcast();
                return;
            }

            var now = Now;
            if (claim && string.IsNullOrEmpty(s.ownerGuildId))
            {
                s.ownerGuildId = gid; s.ownerTag = tag ?? ""; s.capturedAt = now;
                AddHistory(s, "claimed", gid, tag, "[" + tag + "] claimed the island by building its first tower.");
                Announce("[" + tag + "] has claimed " + s.name + "!");
            }
            // Work is timed from confirmed payment, not from the order.
            t.buildingLevel = toLevel;
            t.buildEndsAt = now + (long)(l.buildMinutes * 60f);
            if (toLevel == 1)
            {
                t.role = tt.id; t.level = 1; t.destroyed = false;
                t.maxHp = MaxHp(Def(s), t);
                // A new tower starts at 1 % of max hull, at least 1, and GrowConstruction raises
                // it from there.
                t.hp = Mathf.Max(1f, t.maxHp * 0.01f);
            }
            AddHistory(s, toLevel == 1 ? "building" : "upgrading", gid, tag, string.Format("{0} tower {1} at {2} (ready in {3:0} min).", Cap(tt.id), toLevel == 1 ? "ordered" : string.Format("upgrading to level {0}", toLevel), t.slot, l.buildMinutes));
            ship?.GetComponent<ShipLoadout>()?.ServerNotice(string.Format("{0} tower {1}: ready in {2:0} minutes.", Cap(tt.id), toLevel == 1 ? "under construction" : string.Format("upgrading to level {0}", toLevel), l.buildMinutes), true);
            _dirty = true;
            Broadcast();
        }

        public static void SendCommand(string isle, string slot, string action, string type)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsClient || nm.CustomMessagingManager == null) return;
            // An order is sent as JSON to the server; nothing is sent unless this process is a
            // connected client.
            string s = JsonUtility.ToJson(new IsleCommand { isle = isle, slot = slot, action = action, type = type ?? "" });
            using (var w = new FastBufferWriter(s.Length * 2 + 16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(s, false);
                nm.CustomMessagingManager.SendNamedMessage(CommandChannel, NetworkManager.ServerClientId, w);
            }
        }

        // the towers offered here
        public static Events.IsleTowerType[] TowerTypes => Instance != null && Instance._cfg != null ? Instance._cfg.towerTypes : Array.Empty<Events.IsleTowerType>();

        // ------------------------------------------------------------------ save, sync, commands

        private static string FilePath => EventManager.RealmFile("guild_islands");

        private List<IsleState> Load()
        {
            try
            {
                // A missing file or empty parse gives an empty list; a read or parse error is
                // logged and state starts fresh.
                if (System.IO.File.Exists(FilePath))
                    return (JsonUtility.FromJson<IsleFile>(System.IO.File.ReadAllText(FilePath)) ?? new IsleFile()).islands ?? new List<IsleState>();
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Guild islands state unreadable, starting fresh: " + e.Message); }
            return new List<IsleState>();
        }

        private void Save()
        {
            // The flag clears before the write, so changes made afterwards mark the state dirty
            // again.
            _dirty = false;
            try
            {
                var p = FilePath;
                // The JSON goes to a temporary file first and then replaces the old one, so the
                // real file is swapped only after a full write.
                System.IO.File.WriteAllText(p + ".tmp", JsonUtility.ToJson(new IsleFile { islands = _isles }, true));
                if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                System.IO.File.Move(p + ".tmp", p);
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Guild islands not saved: " + e.Message); }
        }

        /// <summary>
        /// The snapshot holds the live _isles list and is serialised right away.
        /// </summary>
        private IsleMessage Message() => new IsleMessage { now = Now, islands = _isles };

        private void Broadcast()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            // On a host the local Live is refreshed without the network, stamped with real time.
            if (nm.IsClient) { Live = Message(); _liveAt = Time.realtimeSinceStartup; LiveChanged?.Invoke(); }
            // With no remote client connected, nothing is serialised.
            if (!nm.ConnectedClientsIds.Any(id => id != NetworkManager.ServerClientId)) return;
            string s = JsonUtility.ToJson(Message());
            // The writer may grow up to 256 KiB, and fragmented reliable delivery carries
            // snapshots larger than one packet.
            using (var w = new FastBufferWriter(s.Length * 2 + 16, Unity.Collections.Allocator.Temp, 256 * 1024))
            {
                w.WriteValueSafe(s, false);
                nm.CustomMessagingManager.SendNamedMessageToAll(Channel, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void SendTo(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Nothing is sent before StartServer has loaded the islands.
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null || clientId == NetworkManager.ServerClientId || !_ready) return;
            string s = JsonUtility.ToJson(Message());
            using (var w = new FastBufferWriter(s.Length * 2 + 16, Unity.Collections.Allocator.Temp, 256 * 1024))
            {
                w.WriteValueSafe(s, false);
                nm.CustomMessagingManager.SendNamedMessage(Channel, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string s, false);
                // A snapshot that parses to null leaves Live unchanged.
                var m = JsonUtility.FromJson<IsleMessage>(s);
                if (m == null) return;
                Live = m;
                _liveAt = Time.realtimeSinceStartup;
                LiveChanged?.Invoke();
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Guild island message unreadable: " + e.Message); }
        }

        /// <summary> Admin command: status, reset, give, finish, hp, rise; answers with the status of every island. </summary>
        public static string Command(string[] a, string by)
        {
            // a[0] is the command word itself; the sub-command defaults to status.
            if (Instance == null || !Instance._ready) return "guild islands not running on this server";
            var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "reset":
                {
                    // Without an island id every island is reset; the garrison returns at once
                    // since protection is cleared too.
                    foreach (var s in Instance._isles.Where(x => a.Length < 3 || x.id == a[2]))
                    {
                        s.ownerGuildId = ""; s.ownerTag = ""; s.protectedUntil = 0; s.siege = false; s.contributions.Clear();
                        AddHistory(s, "reset", "", "", "Reset by an admin (" + by + ").");
                        Instance.DespawnTowers(s);
                        foreach (var t in s.towers) { ClearSlot(t); }
                        Instance.Garrison(s);                                         // the level-1 garrison: an inhabited island is never left bare
                        Instance._dirty = true;
                    }
                    // Saved immediately rather than waiting for the save countdown.
                    Instance.Save();
                    break;
                }
                case "give":
                {
                    // Needs an island id in a[2] and a captain name or uid in a[3], matched
                    // without regard to case.
                    if (a.Length < 4) break;
                    var c = CaptainRegistry.All.FirstOrDefault(x => x.Profile != null && (string.Equals(x.Profile.name, a[3], StringComparison.OrdinalIgnoreCase) || string.Equals(x.Profile.uid, a[3], StringComparison.OrdinalIgnoreCase)));
                    if (c == null) return "no captain '" + a[3] + "' online";
                    var gid = GuildOf(c.ClientId, out var tag);
                    if (string.IsNullOrEmpty(gid)) return a[3] + " is in no guild";
                    foreach (var s in Instance._isles.Where(x => x.id == a[2]))
                    {
                        Instance.DespawnTowers(s);
                        foreach (var t in s.towers) { ClearSlot(t); }
                        // Protection is left as it was, and the sockets stay empty for the new
                        // owner to build.
                        s.ownerGuildId = gid; s.ownerTag = tag ?? ""; s.capturedAt = Now; s.siege = false; s.contributions.Clear();
                        AddHistory(s, "captured", gid, tag, "[" + tag + "] was given the island by an admin (" + by + ").");
                        Instance._dirty = true;
                    }
                    Instance.Broadcast();
                    break;
                }
                case "finish":
                {
                    foreach (var s in Instance._isles)
                        foreach (var t in s.towers) { if (t.buildingLevel > 0) t.buildEndsAt = Now; if (t.repairEndsAt > 0) t.repairEndsAt = Now; }
                    Instance._dirty = true;
                    break;
                }
                case "hp":
                {
                    // The ratio is parsed with invariant culture, so 0.5 reads the same on any
                    // locale.
                    if (a.Length < 4 || !float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio)) break;
                    foreach (var kv in Instance._towers.Where(k => k.Key != null && k.Value.tower.slot == a[2]).ToList())
                    {
                        // A ratio of zero or less sinks the tower as if in battle, which may
                        // resolve a siege; otherwise hull is set to a share of max, e.g. 0.5 of
                        // 3000 gives 1500.
                        if (ratio <= 0f) { Instance.DespawnOne(kv.Key); Instance.OnSunkTower(kv.Value.island, kv.Value.tower); }
                        else { kv.Key.ServerSetHp(kv.Key.MaxHp * Mathf.Clamp01(ratio)); kv.Value.tower.hp = kv.Key.Hp; }
                    }
                    Instance._dirty = true; Instance.Broadcast();
                    break;
                }
                case "rise":
                    // Lifting protection lets Refuse pass damage again and lets Garrison act on
                    // vacant islands.
                    foreach (var s in Instance._isles.Where(x => a.Length < 3 || x.id == a[2])) s.protectedUntil = 0;
                    Instance._dirty = true;
                    break;
            }
            // Every sub-command, including an unknown one, answers with the status line of each
            // island.
            var now = Now;
            return string.Join("; ", Instance._isles.Select(s =>
                s.name + " " + s.map + ": " + s.Status(now) + (s.ownerTag.Length > 0 ? " [" + s.ownerTag + "]" : "") + ", towers "
                + string.Join(" ", s.towers.Select(t => t.slot + ":" + (!t.Built ? "empty" : t.buildingLevel > 0 ? string.Format("building L{0}", t.buildingLevel) : string.Format("{0} L{1} {2:0}/{3:0}", t.role, t.level, t.hp, t.maxHp))))
                + (s.siege ? ", " + string.Join(" ", s.contributions.Select(c => string.Format("[{0}] {1:0}", c.tag, c.damage))) : "")));
        }
    }
}
