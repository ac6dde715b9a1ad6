/*
 * Places reward spots on the sea around each map region on the server, grants the matching reward
 * when a live ship sails within reach, and mirrors the set of spots to every client so it can draw
 * and remove them. The server keeps the authoritative list in _spots with a zone per id, checks it
 * against every captain's ship five times a second, and queues respawns. Lion Chests follow the
 * same path but cost a key and have their own switch and timer. Changes travel as JSON on one
 * named channel with three ops (state, add, take), and all of them go through ApplyLocal into the
 * static Live mirror. A host plays both roles in one process, so its server code calls ApplyLocal
 * directly, while each client frame ClientUpdate builds, animates or drops visuals for nearby Live
 * spots.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

namespace SeeFight3D.World
{
    /// <summary>
    /// Sea glitters: sparks over the sea in every zone, collected by sailing
    /// close. Server-authoritative. Each kind is its own reward:
    ///   gold   - scales with the captain's level
    ///   xp     - a share of the gap to the next level, with a minimum
    ///   pearls - a few
    ///   hull   - heals a share of max HP
    ///   ammo   - rounds for a random gun
    /// A pick-up may add Mojo Flasks on top. Sea spots respawn on a timer
    /// per zone (glitterRespawnMin/Max); Lion Chests need a Lion Key and
    /// respawn on their own clock.
    /// </summary>
    public sealed class SeaGlitters : MonoBehaviour
    {
        /// <summary>
        /// Named-message channel shared by the server senders and the pure client's handler; both
        /// ends must use the same string.
        /// </summary>
        public const string Channel = "sf3d.glitter";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static SeaGlitters Instance { get; private set; }

        /// <summary>
        /// Tuning is read through this property on each use rather than cached in a field.
        /// </summary>
        static GameBalanceSettings B => GameBalanceManager.Settings;

        /// <summary>Client mirror (id to spot).</summary>
        public static readonly Dictionary<int, GlitterSpot> Live = new Dictionary<int, GlitterSpot>();

        /// <summary>
        /// The manager seen last frame; a different reference means a new session and triggers the
        /// reset in Update.
        /// </summary>
        NetworkManager _nm;
        /// <summary>
        /// Becomes true once the initial spots are seeded; guards the one-time setup in
        /// ServerUpdate.
        /// </summary>
        bool _serverReady;
        /// <summary>
        /// Whether the pure client has registered its handler on the current manager; cleared
        /// whenever networking stops so it registers again next session.
        /// </summary>
        bool _clientRegistered;
        /// <summary>
        /// Accumulators for the 0.2 s pickup scan and the 10 s full-state resend.
        /// </summary>
        float _scanT;
        float _syncT;

        public static SeaGlitters Create()
        {
            // Repeated calls return the existing component instead of adding a second one.
            if (Instance != null) return Instance;
            var go = new GameObject("SeaGlitters");
            // Kept across scene loads; the visuals are its children, so they are kept too.
            DontDestroyOnLoad(go);
            return go.AddComponent<SeaGlitters>();
        }

        void Awake()
        {
            Instance = this;
            // Live is static and outlives instances, so a new instance starts from an empty
            // mirror.
            Live.Clear();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Visual objects and the static mirror are dropped so a later instance starts empty.
            foreach (var v in _visuals.Values)
                if (v != null) Destroy(v);
            _visuals.Clear();
            Live.Clear();
        }

        void Update()
        {
            var nm = NetworkManager.Singleton;
            // On a new manager, spots, respawn queues and zone mapping from the old session are
            // discarded, and seeding runs again once the world is ready. _nextId is left alone.
            if (nm != _nm)
            {
                _nm = nm;
                _serverReady = false;
                _clientRegistered = false;
                _spots.Clear();
                _respawns.Clear();
                _chestRespawns.Clear();
                _zoneOf.Clear();
            }
            // When stopped or not yet started, nothing runs, and the handler flag is cleared so
            // the next session registers again.
            if (nm == null || !nm.IsListening) { _clientRegistered = false; return; }

            if (nm.IsServer) ServerUpdate(nm);
            // Headless dedicated runs a server but no Unity client; a host
            // applies messages locally and registers no handler.
            if (nm.IsClient && !Application.isBatchMode)
            {
                // Only a pure client registers; on a host IsServer is true and the server side
                // feeds ApplyLocal directly.
                if (!_clientRegistered && nm.CustomMessagingManager != null && nm.IsServer == false)
                {
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(
                        Channel, OnMessage);
                    _clientRegistered = true;
                }
                // Also runs on a host outside batch mode, which is how a host draws its visuals.
                ClientUpdate();
            }
        }

        void ServerUpdate(NetworkManager nm)
        {
            if (!_serverReady)
            {
                // Seeding waits until the sea world is active with at least one region; until then
                // this returns every frame and no scan or respawn runs.
                if (!SeaWorld.Active || SeaWorld.Regions.Count == 0) return;
                _serverReady = true;
                // Every later joiner gets the full spot list on connect through SendStateTo.
                nm.OnClientConnectedCallback += SendStateTo;
                // Seeded without per-spot messages; the single state push below covers them all. A
                // negative glittersPerZone counts as zero.
                foreach (var r in SeaWorld.Regions)
                    for (int i = 0; i < Mathf.Max(0, B.glittersPerZone); i++)
                        Spawn(r.code, false);
                Debug.Log($"[SeeFight3D] Sea glitters: {_spots.Count} spots over {SeaWorld.Regions.Count} maps");
                BroadcastState();
            }

            _scanT += Time.deltaTime;
            _syncT += Time.deltaTime;
            // Pickups are checked every 0.2 s. The full state is resent every 10 s, so a client
            // that missed an add or take catches up at the next push.
            if (_scanT >= 0.2f) { _scanT = 0f; Scan(); }
            if (_syncT >= 10f) { _syncT = 0f; BroadcastState(); }
            // Walks backwards so RemoveAt keeps the unvisited indices valid. Each due entry
            // becomes one new spot in the same zone, sent as an add; if Spawn finds no free point
            // the entry is still gone and the zone has one spot fewer.
            for (int i = _respawns.Count - 1; i >= 0; i--)
            {
                if (Time.time < _respawns[i].Item2) continue;
                var zoneCode = _respawns[i].Item1;
                _respawns.RemoveAt(i);
                Spawn(zoneCode, broadcast: true);
            }
            for (int i = _chestRespawns.Count - 1; i >= 0; i--)
            {
                if (Time.time < _chestRespawns[i].Item2) continue;
                var zoneCode = _chestRespawns[i].Item1;
                _chestRespawns.RemoveAt(i);
                // A chest respawn that falls due while chests are off is dropped, not delayed.
                if (_chestsOn) Spawn(zoneCode, broadcast: true, kind: GlitterKind.LionChest);
            }
        }

        /// <summary>Lion Chests on/off + tuning for Jolly Roger Day.
        /// Server-authoritative.</summary>
        public void ServerLionChests(bool on, int perZone, float respawn)
        {
            var nm = NetworkManager.Singleton;
            // Does nothing unless this process is the server.
            if (nm == null || !nm.IsServer) return;
            _chestsOn = on;
            // Pending chest respawns are discarded in both directions: switching on starts from a
            // fresh seeding, and switching off cancels any queued chest.
            _chestRespawns.Clear();
            if (on)
            {
                // Delay in seconds that Scan applies to each opened chest; only updated when
                // switching on.
                _chestRespawn = respawn;
                // n counts only chests that found a place, since Spawn can fail after its 30
                // tries.
                int n = 0;
                foreach (var r in SeaWorld.Regions)            // story zones only
                {
                    // Skips bonus regions and any region whose arena index is zero or more.
                    if (r.bonus || r.arena >= 0) continue;
                    for (int i = 0; i < perZone; i++)
                        if (Spawn(r.code, false, kind: GlitterKind.LionChest)) n++;
                }
                BroadcastState();
                Debug.Log($"[SeeFight3D] Lion Chests: {n} afloat");
            }
            else
            {
                // Removes every chest spot and its zone entry; the state push then makes clients
                // drop them from Live.
                for (int i = _spots.Count - 1; i >= 0; i--)
                    if (_spots[i].kind == (byte)GlitterKind.LionChest)
                    { _zoneOf.Remove(_spots[i].id); _spots.RemoveAt(i); }
                BroadcastState();
            }
        }

        // ----- server -----------------------------------------------------

        readonly List<GlitterSpot> _spots = new List<GlitterSpot>();
        /// <summary>
        /// Pending respawns as (zone code, Time.time when due); _chestRespawns below has the same
        /// shape for chests.
        /// </summary>
        readonly List<(string, float)> _respawns = new List<(string, float)>();
        readonly List<(string, float)> _chestRespawns = new List<(string, float)>();
        /// <summary>
        /// Per client id, the earliest Time.time at which the next missing-key notice may go out.
        /// </summary>
        readonly Dictionary<ulong, float> _noKeyNoticeAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Chest respawn delay until ServerLionChests sets one.
        /// </summary>
        float _chestRespawn = 300f;
        bool _chestsOn;
        /// <summary>
        /// Zone code for each live spot id, so a taken spot respawns in the zone it came from.
        /// </summary>
        readonly Dictionary<int, string> _zoneOf = new Dictionary<int, string>();
        /// <summary>
        /// Ids only increase for this component's lifetime, including across sessions, because
        /// Update's reset does not touch this counter.
        /// </summary>
        int _nextId = 1;

        /// <summary>
        /// Picks a random free point in the zone and adds a spot there. Returns false if the code
        /// matches no region or no point is found. Candidates lie in a square centred on the region
        /// offset, ±540 on x and z (1080 wide). Each must be unblocked on the nav grid and at least
        /// 35 units from every existing spot in any zone, and up to 30 candidates are tried. kind
        /// defaults to a RollKind result; chests pass it explicitly.
        /// </summary>
        bool Spawn(string zoneCode, bool broadcast,
            GlitterKind? kind = null)
        {
            SeaWorld.Region region = null;
            // If several regions share the code, the last match wins.
            foreach (var r in SeaWorld.Regions)
                if (r.code == zoneCode) region = r;
            if (region == null) return false;
            // Makes sure the nav grid exists before Blocked is queried.
            ShipNavGrid.EnsureBuilt(720f);
            float span = 540f;
            float x = 0, z = 0; bool ok = false;
            for (int tries = 0; tries < 30 && !ok; tries++)
            {
                var p = region.offset + new Vector3(
                    Random.Range(-span, span), 0f, Random.Range(-span, span));
                x = p.x; z = p.z;
                ok = !ShipNavGrid.Blocked(p);
                foreach (var s in _spots)
                {
                    if (!ok) break;
                    var d = new Vector2(s.x, s.z) - new Vector2(x, z);
                    // Compared squared to avoid a square root: 35 × 35 = 1225.
                    if (d.sqrMagnitude < 35f * 35f) ok = false;
                }
            }
            if (!ok) return false;
            var spot = new GlitterSpot
            {
                id = _nextId++, x = x, z = z,
                kind = (byte)(kind ?? RollKind())
            };
            _spots.Add(spot);
            _zoneOf[spot.id] = zoneCode;
            // During seeding the caller sends one full state instead, so no per-spot add goes out.
            if (broadcast)
            {
                var add = new GlitterMsg { op = "add" };
                add.spots.Add(spot);
                Broadcast(add);
            }
            return true;
        }

        /// <summary>
        /// Weights out of 100: gold 30, xp 30, ammo 20, hull 12, pearls 8. Example: a roll of 85
        /// fails the 30, 60 and 80 tests and passes the one at 92, giving Hull. A Lion Chest never
        /// comes from here.
        /// </summary>
        static GlitterKind RollKind()
        {
            var r = Random.value * 100f;
            if (r < 30f) return GlitterKind.Gold;
            if (r < 60f) return GlitterKind.Xp;
            if (r < 80f) return GlitterKind.Ammo;
            if (r < 92f) return GlitterKind.Hull;
            return GlitterKind.Pearls;
        }

        void Scan()
        {
            if (_spots.Count == 0) return;
            float radius = B.glitterRadius;
            float r2 = radius * radius;
            // Each live ship is tested against each spot on the x–z plane only; height is ignored.
            foreach (var cap in CaptainRegistry.All)
            {
                var cp = cap.Ship;
                if (cp == null) continue;
                var hull = cp.GetComponent<ShipHullHealth>();
                // A captain without a ship or hull component, or with a sunk hull, collects
                // nothing.
                if (hull == null || hull.IsSunk) continue;
                var p = cp.transform.position;
                // Walks backwards so removing a taken spot keeps the remaining indices valid. Once
                // removed, a spot cannot be taken by a later captain in the same scan.
                for (int i = _spots.Count - 1; i >= 0; i--)
                {
                    var s = _spots[i];
                    float dx = s.x - p.x, dz = s.z - p.z;
                    if (dx * dx + dz * dz > r2) continue;
                    bool chest = s.kind == (byte)GlitterKind.LionChest;
                    if (chest)
                    {
                        // Lion Chest: consumes a Lion Key, else refused (and
                        // the captain warned once every few seconds, so the
                        // prompt is not spammed)
                        var key = cp.GetComponent<ShipLoadout>();
                        // If the catalog has no key item (index -1), no one can open a chest.
                        int keyIdx = LoadoutCatalog.IndexOf("lion_key");
                        // Either a held key or an unlimited key entitlement counts.
                        bool hasKey = key != null && keyIdx >= 0
                            && (key.Count(keyIdx) >= 1 || key.IsUnlimited(keyIdx));
                        if (!hasKey)
                        {
                            ulong cid = cp.OwnerClientId;
                            // With no loadout there is no notice and no cooldown is recorded.
                            // Example: a keyless captain sitting on a chest is told at t=10 and
                            // not again before t=18, while each scan keeps refusing the chest.
                            if (key != null
                                && (!_noKeyNoticeAt.TryGetValue(cid, out var t)
                                    || Time.time >= t))
                            {
                                _noKeyNoticeAt[cid] = Time.time + 8f;
                                key.ServerNotice(
                                    "A Lion Chest needs a Lion Key (Black Market on Jolly Roger Day, event quests)",
                                    false);
                            }
                            // The chest stays where it is for someone with a key.
                            continue;
                        }
                        // The key is taken only after the check passes, just before the spot is
                        // removed.
                        key.ServerConsume(keyIdx, 1);
                    }
                    _spots.RemoveAt(i);
                    // "1-1" is the fallback zone when the id has no recorded zone.
                    string zone = _zoneOf.TryGetValue(s.id, out var z) ? z : "1-1";
                    _zoneOf.Remove(s.id);
                    // Chests wait the fixed chest delay; other spots wait a random time between
                    // glitterRespawnMin and glitterRespawnMax.
                    if (chest)
                        _chestRespawns.Add((zone, Time.time + _chestRespawn));
                    else
                        _respawns.Add((zone, Time.time + Random.Range(
                            B.glitterRespawnMin, B.glitterRespawnMax)));

                    // The reward is granted before any message is sent, and the returned label
                    // describes it; any mojo is appended below.
                    var label = chest ? OpenChest(cp)
                        : Grant(cp, hull, (GlitterKind)s.kind);
                    // dash of mojo on top (none from a chest)
                    float roll = chest ? 1f : Random.value;
                    // For a regular spot, a roll below 0.04 (4%) gives 3 to 5 flasks, since the
                    // int Random.Range excludes 6; from 0.04 up to 0.35 (31%) gives 1; otherwise
                    // none. A chest forces the roll to 1, so it gets none.
                    int dash = roll < 0.04f ? Random.Range(3, 6)
                        : (roll < 0.35f ? 1 : 0);
                    if (dash > 0)
                    {
                        cp.ServerGrantMojo(dash, "glitter");
                        label += $"  +{dash} Mojo Flask{(dash > 1 ? "s" : "")}";
                    }
                    ulong owner = cp.OwnerClientId;
                    // The collector gets a take with the label, and then everyone gets an
                    // unlabelled one. ApplyLocal acts on a take only while the id is still in
                    // Live, so whichever take a peer applies first removes the spot and plays the
                    // effect, and the other does nothing.
                    var give = new GlitterMsg { op = "take", id = s.id, label = label };
                    // The host's own ship has the server client id, so its labelled take is
                    // applied in-process rather than sent.
                    if (NetworkManager.Singleton != null && owner == NetworkManager.ServerClientId)
                        ApplyLocal(give);          // host
                    else
                        Send(give, owner);
                    // everyone dims the spot the same moment
                    Broadcast(new GlitterMsg { op = "take", id = s.id, label = "" });
                }
            }
        }

        /// <summary>Lion Key chest: rolls the reward, logs the used key and
        /// notifies the opener; returns the popup label.</summary>
        static string OpenChest(CaptainProfile cp)
        {
            // The loot text is used both for the opener's notice and for the returned popup label.
            string loot = JollyRogerDay.OpenLionChest(cp);
            cp.ServerLog("used", "-1x Lion Key was removed. Reason: Opened a Lion Chest.");
            cp.GetComponent<ShipLoadout>()?.ServerNotice(
                "Lion Chest: " + loot, true);
            return "Lion Chest: " + loot;
        }

        /// <summary>Pick-up reward; returns the popup/chat label.</summary>
        static string Grant(CaptainProfile cp, ShipHullHealth hull, GlitterKind kind)
        {
            var cb = cp.GetComponent<ShipLoadout>();
            // Level is clamped to at least 1 for both the gold formula and the XP gap.
            int level = Mathf.Max(1, cp.Level);
            switch (kind)
            {
                case GlitterKind.Gold:
                    {
                        // Example: with a base of 100 and 20 per level at level 5, the mean is
                        // 200, and the 0.75 to 1.25 multiplier gives 150 to 250.
                        long gold = Mathf.RoundToInt(
                            (B.glitterGoldBase + B.glitterGoldPerLevel * level)
                            * Random.Range(0.75f, 1.25f));
                        cp.ServerGrantPickup($"Glitter: +{gold:N0} gold", 0, gold, 0);
                        return $"+{gold:N0} gold";
                    }
                case GlitterKind.Xp:
                    {
                        // Example: if level 3 needs 1,000 XP and level 4 needs 1,600, the gap is
                        // 600. A share of 0.05 gives 30 before the ±25% jitter, and glitterXpMin
                        // raises anything smaller.
                        long gap = EconomyCatalog.XpFor(level + 1) - EconomyCatalog.XpFor(level);
                        long xp = System.Math.Max(B.glitterXpMin,
                            (long)System.Math.Round(gap * B.glitterXpShare
                                * Random.Range(0.75f, 1.25f)));
                        cp.ServerGrantPickup($"Glitter: +{xp:N0} XP", xp, 0, 0);
                        return $"+{xp:N0} XP";
                    }
                case GlitterKind.Pearls:
                    {
                        // The int Random.Range excludes its upper bound, so the +1 makes
                        // glitterPearlsMax reachable; the same holds for the ammo count below.
                        long pearls = Random.Range(
                            B.glitterPearlsMin, B.glitterPearlsMax + 1);
                        cp.ServerGrantPickup($"Glitter: +{pearls} pearls",
                            0, 0, pearls);
                        return $"+{pearls} pearls";
                    }
                case GlitterKind.Hull:
                    {
                        // Heal is asked for a share of max HP, and the label shows the amount Heal
                        // returns.
                        float healed = hull.Heal(hull.MaxHp * B.glitterHullShare);
                        if (cb != null) cb.ServerNotice($"Glitter: +{healed:N0} hull", true);
                        return $"+{healed:N0} hull";
                    }
                default:
                    {
                        // ammo for a random gun, the first one weighted double
                        int[] ammoPool = { 0, 0, 1, 2, 3 };
                        // Index 0 appears twice, so it has a 2 in 5 chance and indices 1 to 3 have
                        // 1 in 5 each.
                        int g = ammoPool[Random.Range(0, ammoPool.Length)];
                        int n = Random.Range(B.glitterAmmoMin, B.glitterAmmoMax + 1);
                        // Without a loadout no rounds are added, but the label still names them.
                        if (cb != null)
                        {
                            cb.ServerAdd(g, n);
                            cb.ServerNotice(
                                $"Glitter: +{n} {LoadoutCatalog.All[g].Name}", true);
                        }
                        return $"+{n} {LoadoutCatalog.All[g].Name}";
                    }
            }
        }

        // ----- replication (small payload: full state per push) -----------

        void BroadcastState()
        {
            // Snapshot of every server spot, chests included.
            var msg = new GlitterMsg { op = "state" };
            msg.spots.AddRange(_spots);
            Broadcast(msg);
            // Broadcast skips ApplyLocal for state messages, so the host's mirror is updated here
            // instead.
            ApplyLocal(msg);       // host has no client half on its own peer
        }

        void SendStateTo(ulong clientId)
        {
            // a newcomer gets the full state
            var nm = NetworkManager.Singleton;
            // The host's own client id is skipped; its mirror is fed through ApplyLocal.
            if (nm == null || !nm.IsServer || clientId == NetworkManager.ServerClientId) return;
            var msg = new GlitterMsg { op = "state" };
            msg.spots.AddRange(_spots);
            Send(msg, clientId);
        }

        void Broadcast(GlitterMsg m)
        {
            // Before any send, Broadcast applies every add and take to the host's own mirror, even
            // when no remote client is connected.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            // the host runs both halves in one process: its client half
            // must learn about every spot change directly
            if (m.op != "state") ApplyLocal(m);
            bool anyClient = false;
            foreach (var id in nm.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) { anyClient = true; break; }
            // Serialisation is skipped when only the host itself is connected.
            if (!anyClient) return;
            var json = JsonUtility.ToJson(m);
            // Starts at two bytes per JSON character plus 16 and may grow to 262,144 bytes.
            // Fragmented delivery lets large payloads span packets, and the writer is disposed at
            // the end of scope.
            using var writer = new FastBufferWriter(json.Length * 2 + 16,
                Allocator.Temp, 262144);
            writer.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessageToAll(Channel, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Same JSON framing as Broadcast, sent to one client.
        /// </summary>
        void Send(GlitterMsg m, ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            var json = JsonUtility.ToJson(m);
            using var writer = new FastBufferWriter(json.Length * 2 + 16,
                Allocator.Temp, 262144);
            writer.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }

        void OnMessage(ulong sender, FastBufferReader reader)
        {
            // Read with the same two-byte character encoding the writers use by default.
            reader.ReadValueSafe(out string json, false);
            GlitterMsg m;
            // A payload that fails to parse is dropped without effect.
            try { m = JsonUtility.FromJson<GlitterMsg>(json); } catch { return; }
            if (m != null) ApplyLocal(m);
        }

        /// <summary>
        /// On every peer, this is the only place Live is changed.
        /// </summary>
        void ApplyLocal(GlitterMsg m)
        {
            switch (m.op)
            {
                case "state":
                    // A state replaces the mirror: ids in the message are added or overwritten and
                    // every other id is removed, so missed adds and takes are put right by the
                    // next push.
                    var keep = new HashSet<int>();
                    foreach (var s in m.spots)
                    {
                        keep.Add(s.id);
                        Live[s.id] = s;
                    }
                    // Keys are copied first because Live cannot be changed while it is being
                    // enumerated.
                    foreach (var id in new List<int>(Live.Keys))
                        if (!keep.Contains(id)) Live.Remove(id);
                    break;
                case "add":
                    // An add overwrites any entry with the same id.
                    foreach (var s in m.spots) Live[s.id] = s;
                    break;
                case "take":
                    if (Live.TryGetValue(m.id, out var gone))
                    {
                        Live.Remove(m.id);
                        // Batch mode has no rendering, so the effect and label are skipped there.
                        if (!Application.isBatchMode) PickupFx(gone, m.label);
                    }
                    break;
            }
        }

        void ClientUpdate()
        {
            // spawn a few nearby visuals per frame, despawn distant ones
            var cam = Camera.main;
            // Without a main camera the origin stands in, and the distance checks below are
            // skipped, so only the map filter applies.
            Vector3 me = cam != null ? cam.transform.position : Vector3.zero;
            // At most three visuals are built per frame, spreading the cost when many spots arrive
            // at once.
            int spawnedThisFrame = 0;
            foreach (var kv in Live)
            {
                if (spawnedThisFrame >= 3) break;
                if (_visuals.ContainsKey(kv.Key)) continue;
                var s = kv.Value;
                float dx = s.x - me.x, dz = s.z - me.z;
                // only spots in the current map
                if (!MapIsolation.InCurrentMap(new Vector3(s.x, 0f, s.z))) continue;
                // Visuals are built inside 420 units but removed only beyond 460, so a spot near
                // the edge does not appear and vanish every frame.
                if (cam != null && dx * dx + dz * dz >= 420f * 420f) continue;
                var go = BuildVisual(s);
                OffCharts(go);
                _visuals[kv.Key] = go;
                spawnedThisFrame++;
            }
            var gone = new List<int>();
            foreach (var kv in _visuals)
            {
                // A visual is dropped when its spot leaves Live, goes out of range or lies outside
                // the current map. Ids are collected first, since _visuals cannot change during
                // enumeration.
                if (!Live.TryGetValue(kv.Key, out var s)) { gone.Add(kv.Key); continue; }
                float dx = s.x - me.x, dz = s.z - me.z;
                if (cam != null && dx * dx + dz * dz > 460f * 460f) gone.Add(kv.Key);
                else if (!MapIsolation.InCurrentMap(new Vector3(s.x, 0f, s.z))) gone.Add(kv.Key);
            }
            foreach (var id in gone)
            {
                if (_visuals[id] != null) Destroy(_visuals[id]);
                _visuals.Remove(id);
                _stars.Remove(id);
            }
            float now = Time.time;
            foreach (var kv in _visuals)
            {
                if (kv.Value == null) continue;
                var p = kv.Value.transform.position;
                // A chest rides 0.35 below the wave height sampled at its position and the current
                // time.
                if (Live.TryGetValue(kv.Key, out var spot)
                    && spot.kind == (byte)GlitterKind.LionChest)
                {
                    // the chest bobs on the waves and turns slowly
                    p.y = OceanWaves.SampleHeight(p.x, p.z, now) - 0.35f;
                    kv.Value.transform.position = p;
                    // The id shifts the phase of the tilt and the yaw (37° per id), so chests do
                    // not move in step; the yaw turns 9° per second.
                    kv.Value.transform.rotation = Quaternion.Euler(
                        Mathf.Sin(now * 1.1f + kv.Key) * 4f,
                        (now * 9f + kv.Key * 37f) % 360f,
                        Mathf.Sin(now * 0.9f + kv.Key) * 5f);
                    continue;
                }
                // Regular spots hover between 0.35 and 0.85, each with a phase taken from its id.
                p.y = 0.6f + Mathf.Sin(now * 1.6f + kv.Key) * 0.25f;
                kv.Value.transform.position = p;
                // the star's colour cycles over time
                if (_stars.TryGetValue(kv.Key, out var core) && core != null)
                {
                    var main = core.main;
                    main.startColor = Cycle(kv.Key, 0.85f);
                }
            }
        }

        /// <summary>The hue cycle: slow offset per spot so they do not pulse
        /// in unison.</summary>
        public static Color Cycle(int id, float alpha = 1f)
        {
            // Hue advances 0.22 of the wheel per second, a full cycle about every 4.5 s, and each
            // id adds 0.137. Example: id 3 at t=0 has hue 0.411.
            var c = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.22f + id * 0.137f, 1f),
                0.65f, 1f);
            c.a = alpha;
            return c;
        }

        /// <summary>
        /// Seven keys at hues 0, 1/6 … 1. Hue 0 and 1 are both red, so the gradient ends where it
        /// starts; alpha is constant.
        /// </summary>
        static Gradient Rainbow(float alpha)
        {
            var g = new Gradient();
            var keys = new GradientColorKey[7];
            for (int i = 0; i < 7; i++)
                keys[i] = new GradientColorKey(Color.HSVToRGB(i / 6f, 0.6f, 1f), i / 6f);
            g.SetKeys(keys, new[] {
                new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) });
            return g;
        }

        /// <summary>
        /// Used by the pickup burst, the label and the chest wisp. Ammo falls to the default, so
        /// any kind not listed also gets this orange.
        /// </summary>
        public static Color KindColor(GlitterKind k)
        {
            switch (k)
            {
                case GlitterKind.Gold: return new Color(1f, 0.82f, 0.30f);
                case GlitterKind.Xp: return new Color(0.75f, 0.50f, 1f);
                case GlitterKind.Pearls: return new Color(0.85f, 0.95f, 1f);
                case GlitterKind.Hull: return new Color(0.45f, 1f, 0.50f);
                case GlitterKind.LionChest: return new Color(1f, 0.72f, 0.18f);
                default: return new Color(1f, 0.55f, 0.25f); // ammo
            }
        }

        static void OffCharts(GameObject go)
        {
            if (go == null) return;
            // Includes inactive children; every object under the visual goes to layer 1.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 1;   // TransparentFX
        }

        /// <summary>
        /// _visuals holds each client visual by spot id, and _stars holds the star system of each
        /// regular spot for recolouring in ClientUpdate.
        /// </summary>
        readonly Dictionary<int, GameObject> _visuals = new Dictionary<int, GameObject>();
        readonly Dictionary<int, ParticleSystem> _stars = new Dictionary<int, ParticleSystem>();
        /// <summary>
        /// Loaded on first use and reused afterwards.
        /// </summary>
        FxLibrary _lib;
        GameObject _chestPrefab;

        /// <summary>
        /// Chests get the prefab, if Resources has it, plus a gold wisp, and return early; their
        /// height is then driven by ClientUpdate. Regular spots get rainbow motes and a star. If
        /// FxLibrary fails to load, a regular spot gets an empty object, which is still recorded so
        /// it is not rebuilt every frame.
        /// </summary>
        GameObject BuildVisual(GlitterSpot s)
        {
            if (_lib == null) _lib = FxLibrary.Load();
            var go = new GameObject($"Glitter_{s.id}");
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(s.x, 0.6f, s.z);
            if (s.kind == (byte)GlitterKind.LionChest)
            {
                // the chest model from Resources
                if (_chestPrefab == null)
                    _chestPrefab = Resources.Load<GameObject>("Fx/LionChest");
                // Loaded once; if it is missing, the chest shows only the wisp.
                if (_chestPrefab != null)
                    Instantiate(_chestPrefab, go.transform, false);
                if (_lib != null)
                {
                    // a wisp of gold above it, so the field reads treasure
                    var wisp = FxBuilder.Looping(go.transform, "Glint",
                        _lib.sparks, (0.8f, 1.6f), (0.3f, 0.9f), (0.25f, 0.5f),
                        KindColor(GlitterKind.LionChest));
                    var wem = wisp.emission;
                    wem.rateOverTime = 5f;
                    FxBuilder.Shape(wisp, ParticleSystemShapeType.Circle, 25f, 2.5f);
                    FxBuilder.Gravity(wisp, -0.1f);
                    wisp.transform.localPosition = Vector3.up * 1.5f;
                }
                return go;
            }
            if (_lib == null) return go;
            var col = KindColor((GlitterKind)s.kind);
            var motes = FxBuilder.Looping(go.transform, "Motes", _lib.sparks,
                (1.2f, 2.2f), (0.4f, 1.2f), (0.3f, 0.7f), col);
            // the motes pick random rainbow colours
            var mm = motes.main;
            // Each particle picks a random rainbow colour, replacing the kind colour passed above
            // for the motes.
            mm.startColor = new ParticleSystem.MinMaxGradient(Rainbow(1f))
            {
                mode = ParticleSystemGradientMode.RandomColor
            };
            var col2 = motes.colorOverLifetime;
            col2.enabled = true;
            // Fades in over the first 15% of life and out after 70%.
            var twinkleFade = new Gradient();
            twinkleFade.SetKeys(new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.75f, 0.9f, 1f), 0.5f),
                    new GradientColorKey(new Color(1f, 0.8f, 0.95f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col2.color = twinkleFade;
            var me = motes.emission;
            me.rateOverTime = 10f;
            FxBuilder.Shape(motes, ParticleSystemShapeType.Circle, 25f, 2f);
            FxBuilder.Gravity(motes, -0.12f);
            FxBuilder.Noise(motes, 0.6f, 0.8f);
            // the core star flash
            var core = FxBuilder.Looping(go.transform, "Star", _lib.flash,
                (0.7f, 1.1f), (0f, 0f), (6f, 9f),
                new Color(col.r, col.g, col.b, 0.85f));
            var ce = core.emission;
            ce.rateOverTime = 4.5f;
            var cm = core.main;
            // Local simulation keeps the star's particles with the parent as it bobs.
            cm.simulationSpace = ParticleSystemSimulationSpace.Local;
            _stars[s.id] = core;     // recoloured every frame by the hue cycle
            return go;
        }

        /// <summary>
        /// Plays the take effect on the peer that applies the take.
        /// </summary>
        void PickupFx(GlitterSpot s, string label)
        {
            if (_lib == null) _lib = FxLibrary.Load();
            var at = new Vector3(s.x, 1f, s.z);
            if (_lib != null)
            {
                var go = new GameObject("GlitterPickup");
                go.transform.position = at;
                // One-shot burst of 24 particles in the kind colour; its object is destroyed after
                // 3 s.
                var burst = FxBuilder.Make(go.transform, "Burst", _lib.sparks, true);
                FxBuilder.Burst(burst, 24, (0.5f, 1.1f), (3f, 8f), (0.2f, 0.45f),
                    KindColor((GlitterKind)s.kind));
                FxBuilder.Shape(burst, ParticleSystemShapeType.Sphere, 25f, 1f);
                FxBuilder.Gravity(burst, -0.2f);
                burst.Play();
                Destroy(go, 3f);
            }
            // Only a labelled take shows text, so onlookers see the burst without any text.
            if (!string.IsNullOrEmpty(label))
                CombatFxPool.Ensure().SpawnLabel(at + Vector3.up * 6f, label,
                    KindColor((GlitterKind)s.kind), 1.3f);
            // The sound plays for every take applied locally, labelled or not.
            CombatAudio.Ensure().PlayImpact(2.8f, 0.12f);
        }
    }
}
