/*
 * Runs a server-side event day driven by a calendar of dates. Update fires once a second: it loads
 * the calendar once, decides from an admin force or today's entry whether the day should run, and
 * starts or ends it. While the day runs, it respawns two named NPC ships on a timer, replaces sunk
 * wrecks in their zone, and sends a progress card every ten passes. The static hull events feed
 * OnDamaged and OnSunk. These record damage per attacker and the last hitter, then pay shared
 * rewards when a ship sinks, or random loot when a wreck sinks. Admin commands and the Ops view
 * read and edit the same calendar and force state, and SaveCalendar writes it to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Events
{
    /// Jolly Roger Day (server): an event day driven by a calendar. While it runs, the Freedom
    /// (maps 1-20) and the Freedom II (maps up to 45) respawn every 20 minutes. Every map gets
    /// shipwrecks to harpoon and Lion Chests, and Lion Keys are on sale. Ship rewards are shared
    /// by damage. The last shot wins the ship's design and the most damage wins a Lion Chest.
    /// Admins can force the day on or off.
    public sealed class JollyRogerDay : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only while it still points at that component.
        /// The static entry points return early or report when it is null.
        /// </summary>
        public static JollyRogerDay Instance { get; private set; }
        /// <summary>
        /// False when no instance exists, and also between EndDay and the next StartDay.
        /// LionKeyPurchaseRefused relies on it.
        /// </summary>
        public static bool Active => Instance != null && Instance._running;

        /// <summary>
        /// Used as eventId and instanceId on every card, and as the ledger key in Grant.
        /// </summary>
        public const string EventId = "jolly_roger_day";
        public const string Name = "Jolly Roger Day!";
        /// <summary>
        /// These ids are looked up in NpcCatalog and also serve as the keys of _ships and
        /// _nextSpawn.
        /// </summary>
        public const string FreedomId = "jr_freedom";
        public const string Freedom2Id = "jr_freedom2";
        public const string WreckId = "jr_shipwreck";

        /// <summary>
        /// Full rewards for one Freedom sinking. PayShip multiplies each by a captain's damage
        /// share, so a 30% share gets 75,000 XP, 45 crystals and 75,000 pearls.
        /// </summary>
        public const long FreedomXp = 250000; public const long FreedomCrystals = 150; public const long FreedomPearls = 250000;
        /// <summary>
        /// For Freedom II the same 30% share gets 150,000 XP, 90 crystals and 150,000 pearls.
        /// </summary>
        public const long Freedom2Xp = 500000; public const long Freedom2Crystals = 300; public const long Freedom2Pearls = 500000;

        /// <summary>
        /// Counted from a successful spawn, not from the sinking. A ship sunk 5 minutes after
        /// spawning returns 15 minutes later, while one that survives past 20 minutes is replaced
        /// on the first tick after it sinks.
        /// </summary>
        public const float SpawnEverySeconds = 1200f;   // 20 minute spawn timer
        /// <summary>
        /// Delay between a wreck sinking and its replacement, queued in _wreckRespawns.
        /// </summary>
        public const float WreckRespawnSeconds = 600f;
        /// <summary>
        /// Passed with LionChestRespawnSeconds to SeaGlitters.ServerLionChests in StartDay.
        /// </summary>
        public const int LionChestsPerMap = 25;
        public const float LionChestRespawnSeconds = 300f;
        /// <summary>
        /// Placed on each eligible map when the day starts. Each sunk wreck queues exactly one
        /// replacement in its own zone.
        /// </summary>
        public const int WrecksPerMap = 3;
        /// <summary>
        /// Caps Lion Key purchases per captain per server day. The same value is also the lower
        /// bound of the flare amounts in WreckLoot and of the crystal and flare ranges in LionPool.
        /// </summary>
        public const int LionKeysPerDay = 50;
        /// <summary>
        /// Paid by AwardDesign when the last shooter already owns the design.
        /// </summary>
        public const long DesignFallbackPearls = 25000; // owned already: pearls instead
        /// <summary>
        /// Compared with damage divided by total in PayShip. 150 of 10,000 damage is 1.5% and earns
        /// no XP, pearls or crystals, though that captain can still win the last-shot design.
        /// </summary>
        const float MinShare = 0.02f;                   // under 2% damage: no ship reward

        // The calendar file lives in the realm's data folder so the admin desk can maintain it.
        // Without it, the shipped Resources default is used. An admin can force the day on or off.
        [Serializable]
        public sealed class Day
        {
            /// <summary>
            /// Month and day are checked by ParseDate only for entries added by command; entries
            /// loaded from a file are used as they are read.
            /// </summary>
            public int month, day, year;            // year 0 = every year (MM-DD line); dates are server time
            /// <summary>
            /// Joined into the occasion text in StartDay and into the Ops rows. LoadCalendar
            /// replaces a null array with an empty one.
            /// </summary>
            public string[] countries = Array.Empty<string>();
            public string occasion = "";
            /// <summary>
            /// Disabled entries stay in the file and in listings, but On skips them.
            /// </summary>
            public bool enabled = true;
        }
        /// <summary>
        /// Shape of the JSON that JsonUtility reads from the realm file or the Resources default,
        /// and that SaveCalendar writes.
        /// </summary>
        [Serializable] sealed class DayFile
        {
            public Day[] days = Array.Empty<Day>();
            public string forced = ""; // "" = follow the calendar, "on", "off"
            /// <summary>
            /// Written as yyyy-MM-dd. LoadCalendar drops the force when this does not parse.
            /// </summary>
            public string forcedDate = ""; // the day the force applies to
        }
        /// <summary>
        /// The add, remove and defaults commands replace this array rather than edit it.
        /// SaveCalendar reorders it by month, day and year.
        /// </summary>
        Day[] _days = Array.Empty<Day>();
        string CalendarPath => EventManager.RealmFile("jolly_calendar");
        bool? _forced; // null calendar, true forced on, false forced off
        DateTime _forcedDate; // the force lives only until the server day changes
        /// <summary>
        /// _spawnZone is the region code set by "jolly on" or "jolly spawn" and preferred by Spawn;
        /// null means a random eligible map. _occasion holds the text built in StartDay.
        /// </summary>
        string _spawnZone, _occasion = "";
        /// <summary>
        /// _loaded is set before LoadCalendar runs, so the calendar loads once. _running is true
        /// from StartDay until EndDay.
        /// </summary>
        bool _loaded, _running;
        /// <summary>
        /// _tick counts down game seconds to the next Update pass; _cardT counts down those passes
        /// to the next progress card.
        /// </summary>
        float _tick, _cardT;

        /// <summary>
        /// One live event ship: damage per client id and the last client to hit it, both read by
        /// PayShip.
        /// </summary>
        sealed class Ship
        {
            public ShipHullHealth hull;
            public string typeId;
            public string zone;
            public readonly Dictionary<ulong, float> damage = new();
            /// <summary>
            /// Stays ulong.MaxValue until OnDamaged records a hitter.
            /// </summary>
            public ulong lastShot = ulong.MaxValue;
        }
        /// <summary>
        /// Keyed by type id, so at most one Freedom and one Freedom II are tracked at a time.
        /// </summary>
        readonly Dictionary<string, Ship> _ships = new();
        /// <summary>
        /// Cleared in StartDay so the first tick spawns both ships. "jolly spawn" sets an entry to
        /// 0 to force a spawn on the next tick.
        /// </summary>
        readonly Dictionary<string, double> _nextSpawn = new(); // typeId -> earliest respawn
        /// <summary>
        /// Live wrecks with their zone and last harpooner. An entry is removed when the wreck sinks
        /// or the day ends.
        /// </summary>
        readonly Dictionary<ShipHullHealth, (string zone, ulong lastShot)> _wrecks = new();
        /// <summary>
        /// Zones waiting for a replacement wreck, with their due time in Unix seconds. Update scans
        /// this list every pass.
        /// </summary>
        readonly List<(string zone, double at)> _wreckRespawns = new();

        /// <summary>
        /// Unix seconds from the system clock with a millisecond fraction. All spawn timers use it,
        /// so they follow wall time rather than game time.
        /// </summary>
        static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>
        /// Returns the existing instance, or else builds a GameObject that persists across scenes.
        /// AddComponent runs Awake, which sets Instance.
        /// </summary>
        public static JollyRogerDay Create()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("JollyRogerDay");
            DontDestroyOnLoad(go);
            return go.AddComponent<JollyRogerDay>();
        }

        /// <summary>
        /// Subscribes to the static hull events and installs the snapshot provider. The assignment
        /// replaces any earlier ExtraSnapshots delegate. The provider returns one snapshot card
        /// while the day runs and an empty array otherwise.
        /// </summary>
        void Awake()
        {
            Instance = this;
            ShipHullHealth.ServerDamaged += OnDamaged;
            ShipHullHealth.ServerSunk += OnSunk;
            EventManager.ExtraSnapshots = () => _running ? new[] { Card("snapshot") } : Array.Empty<EventNotice>();
            Debug.Log("[SeeFight3D] Jolly Roger Day ready (calendar loads on the first server tick)");
        }

        /// <summary>
        /// Unsubscribes so the static events stop calling a destroyed component.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; ShipHullHealth.ServerDamaged -= OnDamaged; ShipHullHealth.ServerSunk -= OnSunk; }

        // ---- the calendar ----

        Day Today() { var t = DateTime.Now.Date; return On(t); }
        /// <summary>
        /// First enabled entry matching the month and day whose year is 0 or equals the date's
        /// year. If both a yearly and a dated entry match, array order decides.
        /// </summary>
        Day On(DateTime t) => _days.FirstOrDefault(d => d.enabled && d.month == t.Month && d.day == t.Day && (d.year == 0 || d.year == t.Year));
        (DateTime at, Day day)? Next()
        {
            // Checks today and the next 399 days and returns the earliest match with its date.
            // Returns null when nothing falls in that window, for example a dated entry further
            // out.
            for (var i = 0; i < 400; i++) { var t = DateTime.Now.Date.AddDays(i); var d = On(t); if (d != null) return (t, d); }
            return null;
        }

        /// <summary>
        /// Reads the admin copy from the realm folder if it exists, otherwise the Resources
        /// default, then sets the days and the force state.
        /// </summary>
        void LoadCalendar()
        {
            DayFile f = null; var overridden = false;
            // A read or parse exception is logged, and loading falls through to the default.
            try { var p = CalendarPath; if (System.IO.File.Exists(p)) { f = JsonUtility.FromJson<DayFile>(System.IO.File.ReadAllText(p)); } }
            catch (Exception ex) { Debug.LogWarning("[SeeFight3D] Jolly Roger calendar file unreadable, using the default: " + ex.Message); }
            // True only when the admin file parsed to a non-null object.
            overridden = f != null;
            // If the Resources asset is missing too, f stays null.
            if (f == null) { var a = Resources.Load<TextAsset>("Events/jolly_roger_days"); f = a != null ? JsonUtility.FromJson<DayFile>(a.text) : null; }
            // With no calendar at all, no day is scheduled.
            _days = f?.days ?? Array.Empty<Day>();
            // Fills null fields so the later string joins and concatenations never see null.
            foreach (var d in _days) { d.countries ??= Array.Empty<string>(); d.occasion ??= ""; }
            // Any value other than "on" or "off", including empty, means follow the calendar.
            _forced = f?.forced == "on" ? true : f?.forced == "off" ? false : null;
            // A force dated in the past still loads here; Update clears it on the next pass.
            if (_forced.HasValue && !DateTime.TryParse(f.forcedDate, out _forcedDate)) _forced = null; // old file without a date
            Debug.Log($"[SeeFight3D] Jolly Roger calendar: {_days.Length} dates ({(overridden ? "admin copy " + CalendarPath : "default")})");
        }

        /// <summary>
        /// Writes the days and the current force, with its date, to CalendarPath.
        /// </summary>
        void SaveCalendar()
        {
            // the command writes it to the same path it is loaded from
            try
            {
                // Sorted by month, day, then year, so on the same month and day a yearly entry
                // (year 0) comes before a dated one.
                var f = new DayFile { days = _days.OrderBy(d => d.month).ThenBy(d => d.day).ThenBy(d => d.year).ToArray(),
                    forced = _forced == null ? "" : _forced.Value ? "on" : "off",
                    forcedDate = _forced == null ? "" : _forcedDate.ToString("yyyy-MM-dd") };
                // _days takes the sorted order, so later listings match the file.
                _days = f.days; var path = CalendarPath;
                // Writes a temporary file first, so a failed write leaves the existing calendar
                // intact. The old file is deleted before the move because File.Move fails when the
                // target exists.
                System.IO.File.WriteAllText(path + ".tmp", JsonUtility.ToJson(f, true));
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(path + ".tmp", path);
            }
            catch (Exception ex) { Debug.LogWarning("[SeeFight3D] Jolly Roger calendar not saved: " + ex.Message); }
        }

        // MM-DD or YYYY-MM-DD; false on anything that is not a date
        static bool ParseDate(string s, out int year, out int month, out int day)
        {
            // All outputs are zeroed first, so a failed parse leaves zeros.
            year = month = day = 0;
            // Null is treated as empty. An empty string splits into one part and is rejected.
            var p = (s ?? "").Split('-');
            // Two parts make a yearly entry; three parts make a dated one.
            if (p.Length == 2 && int.TryParse(p[0], out month) && int.TryParse(p[1], out day)) year = 0;
            else if (p.Length == 3 && int.TryParse(p[0], out year) && int.TryParse(p[1], out month) && int.TryParse(p[2], out day)) { }
            else return false;
            // Dated entries must fall between 2020 and 2100.
            if (year != 0 && (year < 2020 || year > 2100)) return false;
            // Yearly entries are checked against the leap year 2024, so February 29 is accepted. A
            // dated entry uses its own year, so February 29 in a non-leap year fails.
            return month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year > 0 ? year : 2024, month);
        }
        /// <summary>
        /// Zero-padded key shown in listings and in Ops, in full form for dated entries and
        /// month-day form for yearly ones.
        /// </summary>
        static string Key(Day d) => d.year > 0 ? $"{d.year:0000}-{d.month:00}-{d.day:00}" : $"{d.month:00}-{d.day:00}";

        // ---- the ADMIN desk view ----

        public static OpsJolly Ops()
        {
            // Returns null when no instance exists.
            var me = Instance;
            if (me == null) return null;
            // Today's entry is reported even when an admin force overrides it.
            var today = me.Today(); var next = me.Next();
            return new OpsJolly
            {
                running = me._running,
                mode = me._forced == null ? "calendar" : me._forced.Value ? "started by an admin for today" : "stopped by an admin for today",
                today = today?.occasion ?? "",
                occasion = me._running ? me._occasion : "",
                next = next.HasValue ? $"{next.Value.at:yyyy-MM-dd} {next.Value.day.occasion}" : "",
                nextInDays = next.HasValue ? (int)(next.Value.at - DateTime.Now.Date).TotalDays : -1, // days, 0 = today
                serverTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ships = me._ships.Values.Select(sh => $"{(sh.typeId == Freedom2Id ? "Freedom II" : "Freedom")} in {sh.zone} · hull {(sh.hull != null ? sh.hull.Hp / Mathf.Max(1f, sh.hull.MaxHp) * 100f : 0):0} %").ToArray(),
                nextShips = me._running ? new[] { FreedomId, Freedom2Id }.Where(id => !me._ships.ContainsKey(id))
                    .Select(id => $"{(id == Freedom2Id ? "Freedom II" : "Freedom")} in {Mathf.Max(0, (int)((me._nextSpawn.TryGetValue(id, out var t) ? t : Now) - Now)) / 60} min").ToArray() : Array.Empty<string>(),
                wrecks = me._wrecks.Count,
                days = me._days.Select(d => new OpsJollyDay { key = Key(d), occasion = d.occasion, countries = string.Join(", ", d.countries ?? Array.Empty<string>()), enabled = d.enabled, yearly = d.year == 0 }).ToArray(),
            };
        }

        /// <summary>
        /// Seconds until the next local midnight; at 23:30 it gives 1800.
        /// </summary>
        static float SecondsLeft() => (float)(DateTime.Now.Date.AddDays(1) - DateTime.Now).TotalSeconds; // server midnight resets the day

        void Update()
        {
            var nm = NetworkManager.Singleton;
            // Clients and inactive worlds never load the calendar or run the day.
            if (nm == null || !nm.IsServer || !SeaWorld.Active) return;
            // Throttles the body to one pass per second of game time (Time.deltaTime follows the
            // time scale).
            if ((_tick -= Time.deltaTime) > 0f) return;
            _tick = 1f;
            // The calendar loads on the first server tick (or a command before it), not in Awake, so it waits until the
            // NetworkManager is a server and SeaWorld is active. The command-line flag forces the
            // day on only for the current date.
            EnsureLoaded();

            if (_forced != null && _forcedDate != DateTime.Now.Date) { _forced = null; SaveCalendar(); } // the force expired with the day: back to the calendar
            var today = Today();
            // A force wins over the calendar. Forced on with no entry today, StartDay gets null
            // and the occasion becomes "a special occasion".
            bool shouldRun = _forced ?? today != null;
            // Acts only on transitions. Moving from one calendar entry to the next while running
            // keeps the day running and leaves _occasion unchanged.
            if (shouldRun && !_running) StartDay(today);
            else if (!shouldRun && _running) EndDay();
            if (!_running) return;

            foreach (var typeId in new[] { FreedomId, Freedom2Id })
            {
                // A ship counts as gone when it was never spawned, its hull was destroyed, or it
                // sank.
                if (_ships.TryGetValue(typeId, out var s) && s.hull != null && !s.hull.IsSunk) continue;
                // Waits out the respawn timer set when the previous ship spawned.
                if (_nextSpawn.TryGetValue(typeId, out var t) && Now < t) continue;
                // The timer is set only on success, so a failed spawn (no catalog entry, spawner
                // or eligible map) is retried on the next pass.
                if (Spawn(typeId)) _nextSpawn[typeId] = Now + SpawnEverySeconds;
            }

            // Walks backwards so RemoveAt does not skip entries. Each entry is removed before its
            // wreck spawns.
            for (var i = _wreckRespawns.Count - 1; i >= 0; i--)
                if (Now >= _wreckRespawns[i].at) { var z = _wreckRespawns[i].zone; _wreckRespawns.RemoveAt(i); SpawnWreck(z); }

            // Every 10 passes, about every 10 seconds, a progress card goes out.
            if ((_cardT -= 1f) <= 0f) { _cardT = 10f; EventManager.Send(Card("progress")); }
        }

        void EnsureLoaded()
        {
            // The command-line flag is applied after loading, so it overrides any force stored in
            // the file.
            if (!_loaded) { _loaded = true; LoadCalendar(); if (Net.Profiles.ProfileArgs.Has("--jolly-roger-day")) { _forced = true; _forcedDate = DateTime.Now.Date; } } // forced on: only until the date changes
        }

        void StartDay(Day today)
        {
            _running = true;
            // An occasion with countries becomes "occasion (A, B)"; without countries it is the
            // occasion alone.
            _occasion = today != null ? (today.countries != null && today.countries.Length > 0 ? today.occasion + " (" + string.Join(", ", today.countries) + ")" : today.occasion) : "a special occasion";
            // Clearing the timers makes both ships spawn on the next passes.
            _nextSpawn.Clear();
            // Places WrecksPerMap wrecks on every eligible map up to 45.
            foreach (var r in Maps(45)) for (var i = 0; i < WrecksPerMap; i++) SpawnWreck(r.code);
            SeaGlitters.Instance?.ServerLionChests(true, LionChestsPerMap, LionChestRespawnSeconds);
            // Refreshes every registered captain's ship when the day starts or ends.
            RefreshQuests();
            EventManager.Send(Card("announce", $"{Name} We celebrate {_occasion}. Freedom and Freedom II sail every 20 minutes; load elite shot (Flare hits harder), harpoon the wrecks, open Lion Chests."));
            Debug.Log("[SeeFight3D] Jolly Roger Day started: " + _occasion);
        }

        void EndDay()
        {
            _running = false;
            // Tracked ships are removed without going through PayShip, so no rewards are paid for
            // them.
            foreach (var s in _ships.Values) Despawn(s.hull);
            // Iterates a copy of the keys, so changes to _wrecks while hulls go away do not break
            // the loop.
            foreach (var h in _wrecks.Keys.ToList()) Despawn(h);
            // Clearing the queued respawns stops old wrecks from returning when a later day
            // starts.
            _ships.Clear(); _wrecks.Clear(); _wreckRespawns.Clear();
            SeaGlitters.Instance?.ServerLionChests(false, 0, 0);
            RefreshQuests();
            // Sent directly rather than through Card, so this notice has no zone or secondsLeft.
            EventManager.Send(new EventNotice { kind = "ended", eventId = EventId, instanceId = EventId, name = Name, state = "Completed", text = "Jolly Roger Day is over. Your Lion Keys stay with you for the next one." });
            Debug.Log("[SeeFight3D] Jolly Roger Day ended");
        }

        /// <summary>
        /// Refreshes each captain's ship so it sees the changed state of the day.
        /// </summary>
        static void RefreshQuests() { foreach (var cp in CaptainRegistry.All) cp.Ship?.ServerRefresh(); }
        static void Despawn(ShipHullHealth h)
        {
            // Removes the hull from EventManager's event NPCs first. A spawned network object is
            // despawned through Netcode; anything else is destroyed locally.
            if (h == null) return;
            EventManager.RegisterEventNpc(h, false);
            var no = h.GetComponent<NetworkObject>();
            if (no != null && no.IsSpawned) no.Despawn(); else UnityEngine.Object.Destroy(h.gameObject);
        }

        // ---- ships and wrecks ----

        static IEnumerable<SeaWorld.Region> Maps(int maxMap) =>
            SeaWorld.Regions.Where(r => !r.bonus && r.arena < 0 && EventManager.MapMajor(r.code) >= 1 && EventManager.MapMajor(r.code) <= maxMap);

        /// <summary>
        /// Makes up to 40 random tries in a square of ±edge around the region centre. A point is
        /// accepted only if it and the points 25 units ahead and behind are unblocked. After 40
        /// misses it falls back to the centre.
        /// </summary>
        static Vector3 OpenWater(SeaWorld.Region r, float edge)
        {
            for (var i = 0; i < 40; i++)
            {
                var p = r.offset + new Vector3(UnityEngine.Random.Range(-edge, edge), 0f, UnityEngine.Random.Range(-edge, edge));
                if (!ShipNavGrid.Blocked(p) && !ShipNavGrid.Blocked(p + Vector3.forward * 25) && !ShipNavGrid.Blocked(p - Vector3.forward * 25)) return p;
            }
            return r.offset;
        }

        bool Spawn(string typeId)
        {
            // Returns false without side effects if anything it needs is missing, and Update
            // retries next pass.
            var type = NpcCatalog.Get(typeId);
            var spawner = FindAnyObjectByType<NpcShipSpawner>();
            // Freedom only in maps 1-20, Freedom II in maps up to 45
            var maps = Maps(typeId == FreedomId ? 20 : 45).ToList();
            if (type == null || spawner == null || maps.Count == 0) return false;
            // _spawnZone is used only if it is eligible for this type. After "jolly on" with map
            // 30, Freedom II spawns there while Freedom picks a random map from 1 to 20.
            var r = (_spawnZone != null ? maps.FirstOrDefault(m => m.code == _spawnZone) : null) ?? maps[UnityEngine.Random.Range(0, maps.Count)];
            // Spawns 140 units inside the region edge and patrols within 120 of it.
            var pos = OpenWater(r, r.half - 140f);
            var hull = spawner.SpawnEventNpc(type, pos, r.code, r.offset, r.half - 120f, 1f, 1f);
            if (hull == null) return false;
            // Registered as an event NPC until it sinks or is despawned.
            EventManager.RegisterEventNpc(hull, true);
            // Replaces the previous entry, so damage tracking starts empty for each new ship.
            _ships[typeId] = new Ship { hull = hull, typeId = typeId, zone = r.code };
            EventManager.Send(Card("announce", $"{type.name} has set sail in {r.Label}! Elite shot only; Flare hits harder."));
            Debug.Log($"[SeeFight3D] Jolly Roger Day: {type.name} spawned in {r.code} at {pos:F0} ({hull.MaxHp:0} hull)");
            return true;
        }

        void SpawnWreck(string zone)
        {
            // Does nothing after the day ends. An unknown zone code is dropped without a retry.
            if (!_running) return;
            var type = NpcCatalog.Get(WreckId);
            var spawner = FindAnyObjectByType<NpcShipSpawner>();
            var r = SeaWorld.Regions.FirstOrDefault(x => x.code == zone);
            if (type == null || spawner == null || r == null) return;
            var pos = OpenWater(r, r.half - 100f);
            // The patrol centre is the wreck's own position.
            var hull = spawner.SpawnEventNpc(type, pos, r.code, pos, 1f, 1f, 1f);
            if (hull == null) return;
            // stands still: no patrol, no shooting
            var patrol = hull.GetComponent<NpcShipPatrol>(); if (patrol != null) patrol.enabled = false;
            var combat = hull.GetComponent<NpcShipCombat>(); if (combat != null) combat.enabled = false;
            // Random heading so wrecks do not all face the same way.
            hull.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // No harpooner yet; OnDamaged fills in the last one.
            _wrecks[hull] = (zone, ulong.MaxValue);
        }

        /// <summary>
        /// True for live wrecks and tracked ships; false with no instance or a null hull.
        /// </summary>
        public static bool Handles(ShipHullHealth h) => Instance != null && h != null && (Instance._wrecks.ContainsKey(h) || Instance._ships.Values.Any(s => s.hull == h));
        /// <summary>
        /// Identifies the ship by its GameObject name through NpcCatalog, whether or not the day is
        /// tracking it.
        /// </summary>
        public static bool IsFreedom2(ShipHullHealth h) => h != null && NpcCatalog.FromName(h.name)?.id == Freedom2Id;
        public static bool IsFreedom(ShipHullHealth h) => h != null && NpcCatalog.FromName(h.name)?.id == FreedomId;

        // ---- damage and rewards ----

        void OnDamaged(ShipHullHealth hull, ulong attacker, float dealt)
        {
            // Hits with client id 0 or ulong.MaxValue are ignored for both ships and wrecks.
            if (attacker == ulong.MaxValue || attacker == 0) return;
            foreach (var s in _ships.Values)
            {
                if (s.hull != hull) continue;
                // Adds to the attacker's running total and makes them the last shooter. The quest
                // event gets the damage rounded up, so 12.3 counts as 13.
                s.damage[attacker] = (s.damage.TryGetValue(attacker, out var d) ? d : 0f) + dealt;
                s.lastShot = attacker;
                CaptainRegistry.Get(attacker)?.Ship?.ServerQuestEvent("ship_damage", (long)Mathf.Ceil(dealt));
                return;
            }
            // Wrecks keep only the last attacker, not damage totals.
            if (_wrecks.TryGetValue(hull, out var w)) _wrecks[hull] = (w.zone, attacker); // the last harpoon gets the loot
        }

        void OnSunk(ShipHullHealth hull)
        {
            if (_wrecks.TryGetValue(hull, out var wreck)) // harpooned wreck
            {
                _wrecks.Remove(hull);
                // A replacement is queued only while the day runs.
                if (_running) _wreckRespawns.Add((wreck.zone, Now + WreckRespawnSeconds));
                var cp = CaptainRegistry.Get(wreck.lastShot)?.Ship;
                // Loot goes out only if the last harpooner still resolves to a captain's ship.
                if (cp != null) WreckLoot(cp);
                return;
            }
            var ship = _ships.Values.FirstOrDefault(s => s.hull == hull);
            if (ship == null) return;
            // Removed before payment. The spawn timer was set at spawn time, so the next ship may
            // appear on the next pass.
            _ships.Remove(ship.typeId);
            EventManager.RegisterEventNpc(hull, false);
            PayShip(ship);
        }

        void PayShip(Ship s)
        {
            var isF2 = s.typeId == Freedom2Id;
            // With zero total damage nothing is paid: no shares, no design, no chest and no
            // announcement.
            float total = s.damage.Values.Sum();
            if (total <= 0f) return;
            long xp = isF2 ? Freedom2Xp : FreedomXp, pearls = isF2 ? Freedom2Pearls : FreedomPearls, crystals = isF2 ? Freedom2Crystals : FreedomCrystals;
            // The biggest damage dealer; on a tie, the first in the dictionary's enumeration order
            // wins.
            var topKey = s.damage.OrderByDescending(kv => kv.Value).First().Key;
            foreach (var kv in s.damage)
            {
                // Each share is the attacker's damage over the total, and the products are
                // truncated by the casts.
                var share = kv.Value / total;
                if (share < MinShare) continue;
                var cp = CaptainRegistry.Get(kv.Key)?.Ship;
                if (cp == null) continue;
                var n = (long)(xp * share);
                cp.ServerGrantEventReward($"jrd:{s.hull.LifeId}:{kv.Key}", "Jolly Roger Day! " + (isF2 ? "Freedom II" : "Freedom"), 0, n, (long)(pearls * share));
                Grant(cp, "crystals", (long)(crystals * share), isF2 ? "Freedom II" : "Freedom");
            }
            var last = CaptainRegistry.Get(s.lastShot)?.Ship;
            // Freedom II's last shot awards ev_jollyroger, Freedom's awards ev_unity. A last
            // shooter who cannot be resolved gets nothing.
            var design = last != null ? AwardDesign(last, isF2 ? "ev_jollyroger" : "ev_unity", (isF2 ? "Freedom II" : "Freedom") + " Last Shot") : null;
            var top = CaptainRegistry.Get(topKey)?.Ship;
            if (top != null) GrantItem(top, "lion_chest", 1, (isF2 ? "Freedom II" : "Freedom") + " Most Damage");
            // Announces the design result when there is one, otherwise a general message.
            EventManager.Send(Card("announce", (isF2 ? "Freedom II" : "Freedom") + " is sunk! " + (design != null ? "" + design : "Rewards for every captain who fought her.")));
        }

        /// Last shot of a ship: the ship's event design, equipped at once. If the captain
        /// already owns it: pearls instead.
        static string AwardDesign(SeeFight3D.Net.Profiles.CaptainProfile cp, string designId, string why)
        {
            // Returns null without paying when the captain or the design cannot be found.
            var capt = cp?.Captain; var d = DesignCatalog.Get(designId);
            if (capt == null || d == null) return null;
            // Chat is off because PayShip's announcement carries the result. Since the design and
            // captain were checked above, a false here means the captain already owns it.
            if (!GrantDesign(cp, designId, why, false))
            {
                // The reward key includes the current UTC ticks, so each fallback payout gets a
                // distinct key.
                cp.ServerGrantEventReward($"jrd_fallback:{designId}:{capt.Profile.uid}:{DateTime.UtcNow.Ticks}", "Jolly Roger Day! " + why, 0, 0, DesignFallbackPearls);
                cp.GetComponent<ShipLoadout>()?.ServerNotice($"{why}: you already own the {d.Name}: +{DesignFallbackPearls:N0} pearls", true);
                return $"{capt.Profile.name} fired the last shot and already owns the {d.Name}: {DesignFallbackPearls:N0} pearls instead.";
            }
            // The won design is equipped at once, then the ship is reapplied and refreshed.
            capt.Profile.activeDesign = designId;
            capt.Ledger("jolly_roger_day_design", designId + ",equipped");
            cp.ServerApplyShip();
            cp.ServerRefresh();
            cp.ServerSendSnapshot(); // the banner needs the new loadout and ship stats now
            return $"{capt.Profile.name} fired the last shot and wins the {d.Name} design!";
        }

        /// Freedom II boarding: crystals, a random Commonwealth Officer, maybe the
        /// Jolly Roger design.
        public static string ServerBoardFreedom2(CaptainProfile cp)
        {
            if (cp == null) return "";
            Grant(cp, "crystals", 500, "Freedom II boarding");
            // Range with integers excludes the upper bound, so the officer level is 1, 2 or 3.
            var officer = UnityEngine.Random.Range(1, 4);
            cp.ServerGrantCrew($"commonwealth_officer_{officer}", 14, "jolly_roger_day:boarding");
            // GrantDesign is called only when the 10% roll succeeds. Legacy is also false when the
            // captain already owns the design.
            var legacy = UnityEngine.Random.value < 0.10f && GrantDesign(cp, "ev_jollyroger", "Freedom II boarding");
            return $"+500 crystals, Commonwealth Officer level {officer}{(legacy ? ", the Jolly Roger Legacy" : "")}";
        }

        /// The loot of a harpooned wreck: flares, crystals, scatter charges, maybe a Lion Chest;
        /// never nothing.
        static void WreckLoot(SeeFight3D.Net.Profiles.CaptainProfile cp)
        {
            // Four independent rolls. Flares run from LionKeysPerDay to 150, crystals 20 to 60,
            // scatter charges 3 to 8, and a chest comes with an 8% chance.
            var drops = 0;
            if (UnityEngine.Random.value < 0.60f) { GrantItem(cp, "flare", UnityEngine.Random.Range(LionKeysPerDay, 151), "Shipwreck"); drops++; }
            if (UnityEngine.Random.value < 0.40f) { Grant(cp, "crystals", UnityEngine.Random.Range(20, 61), "Shipwreck"); drops++; }
            if (UnityEngine.Random.value < 0.35f) { GrantItem(cp, "scatter_charge", UnityEngine.Random.Range(3, 9), "Shipwreck"); drops++; }
            if (UnityEngine.Random.value < 0.08f) { GrantItem(cp, "lion_chest", 1, "Shipwreck"); drops++; }
            // All four rolls miss with probability 0.4 × 0.6 × 0.65 × 0.92 ≈ 14%. The fallback
            // then grants between LionKeysPerDay and 100 flares.
            if (drops == 0) GrantItem(cp, "flare", UnityEngine.Random.Range(LionKeysPerDay, 101), "Shipwreck"); // always something
            // Counts one wreck for quests, whatever the loot.
            cp.ServerQuestEvent("wreck", 1);
        }

        // The Lion Chest pool: id, amount range, weight
        static readonly (string id, int min, int max, float weight)[] LionPool =
        {
            ("crystals", LionKeysPerDay, 200, 18), ("super_plates", 10, 30, 12), ("lionheart", 1, 3, 10), ("bloodlust", 1, 3, 10),
            ("unstoppable", 1, 2, 9), ("dragonfire", 1, 3, 9), ("menders_elixir", 1, 2, 9), ("mojo", 1, 3, 9),
            ("flare", LionKeysPerDay, 100, 10), ("lion_key", 1, 1, 4),
        };

        /// One Lion Chest: two weighted draws from the pool.
        public static string OpenLionChest(SeeFight3D.Net.Profiles.CaptainProfile cp)
        {
            // The weights sum to 100.
            var total = LionPool.Sum(t => t.weight);
            var got = new List<string>();
            for (var n = 0; n < 2; n++)
            {
                // The roll falls in [0, 100] and weights are subtracted in pool order until it is
                // no longer positive. A roll of 25 leaves 7 after crystals, then −5 at
                // super_plates.
                var roll = UnityEngine.Random.value * total;
                foreach (var (id, lo, hi, w) in LionPool)
                {
                    if ((roll -= w) > 0) continue;
                    // hi + 1 makes the upper bound inclusive. The two draws are independent and
                    // can repeat an item, and a lion_key draw yields another key.
                    var amount = UnityEngine.Random.Range(lo, hi + 1);
                    // Crystals go to the profile through Grant, mojo through ServerGrantMojo, and
                    // everything else into the loadout through GrantItem.
                    if (id == "crystals") Grant(cp, "crystals", amount, "Lion Chest");
                    else if (id == "mojo") cp.ServerGrantMojo(amount, "lion_chest");
                    else GrantItem(cp, id, amount, "Lion Chest");
                    got.Add($"{amount:N0} x {Label(id)}");
                    break;
                }
            }
            return string.Join(", ", got);
        }

        /// <summary>
        /// Uses the loadout catalog name when the id is found, otherwise the raw id.
        /// </summary>
        static string Label(string id) => id == "crystals" ? "Crystals" : id == "mojo" ? "Mojo" : (LoadoutCatalog.IndexOf(id) is var i && i >= 0 ? LoadoutCatalog.All[i].Name : id);

        static void Grant(SeeFight3D.Net.Profiles.CaptainProfile cp, string what, long n, string why)
        {
            var capt = cp?.Captain;
            // Amounts of zero or less are ignored. Any kind other than "crystals" is added as
            // gold.
            if (capt == null || n <= 0) return;
            if (what == "crystals") capt.Profile.crystals += n; else capt.Profile.gold += n;
            capt.Ledger(EventId, $"{what}:+{n},from:{why}");
            cp.ServerLog("received", $"You received {n:N0} x {(what == "crystals" ? "Crystals" : "Gold")}.");
            cp.GetComponent<ShipLoadout>()?.ServerNotice($"{why}: +{n:N0} {(what == "crystals" ? "crystals" : "gold")}", true);
            // Marks the profile changed and refreshes the ship.
            capt.Dirty = true; cp.ServerRefresh();
        }

        static void GrantItem(SeeFight3D.Net.Profiles.CaptainProfile cp, string id, int n, string why)
        {
            var i = LoadoutCatalog.IndexOf(id);
            var ships = cp != null ? cp.GetComponent<ShipLoadout>() : null;
            // An unknown id, missing loadout, missing captain or non-positive amount drops the
            // grant silently, with no log or notice.
            if (i < 0 || ships == null || cp.Captain == null || n <= 0) return;
            ships.ServerAdd(i, n);
            cp.Captain.Ledger("jolly_roger_day_item", $"{id}:+{n},from:{why}");
            cp.ServerLog("received", $"You received {n:N0} x {LoadoutCatalog.All[i].Name}.");
            ships.ServerNotice($"{why}: +{n:N0} {LoadoutCatalog.All[i].Name}", true);
        }

        static bool GrantDesign(SeeFight3D.Net.Profiles.CaptainProfile cp, string designId, string why, bool chat = true)
        {
            // Returns false when the captain or design is missing or the design is already owned.
            // Callers use that to pay a fallback instead.
            var capt = cp?.Captain; if (capt == null || DesignCatalog.Get(designId) == null) return false;
            // The designs list is created on first use.
            capt.Profile.designs ??= new List<string>();
            if (capt.Profile.designs.Contains(designId)) return false;
            capt.Profile.designs.Add(designId); capt.Ledger("jolly_roger_day_design", designId + ",from:" + why);
            var name = DesignCatalog.Get(designId).Name;
            cp.ServerLog("received", "You received the " + name + " design.");
            cp.GetComponent<ShipLoadout>()?.ServerNotice($"{why}: the {name} design is yours!", true);
            capt.Dirty = true; cp.ServerRefresh();
            if (chat) SeeFight3D.Net.ChatService.ServerSystem($"{capt.Profile.name} won the {name} design on Jolly Roger Day!");
            return true;
        }

        /// Server-side purchase gate: Lion Keys are one-day only, and no more than
        /// LionKeysPerDay a day per captain. Returns the refusal reason, or null if granted.
        public static string LionKeyPurchaseRefused(ProfileData p, int n)
        {
            // Checked before the daily counter is touched.
            if (!Active) return "Lion Keys are sold on Jolly Roger Day only";
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // The counter resets when the stored server-local date differs from today.
            if (p.lionKeysDay != today) { p.lionKeysDay = today; p.lionKeysBought = 0; }
            // With 45 bought, a request for 10 makes 55, which is over 50, so it is refused with
            // "5 left" and nothing is counted.
            if (p.lionKeysBought + n > LionKeysPerDay) return $"At most {LionKeysPerDay} Lion Keys a day ({LionKeysPerDay - p.lionKeysBought} left)";
            // Counts the keys as soon as the check passes.
            p.lionKeysBought += n;
            return null;
        }

        EventNotice Card(string kind, string text = null)
        {
            // A live ship shows its zone and the grid cell of its position relative to the region
            // centre. Otherwise it shows minutes to respawn, rounded up (61 seconds shows 2), and
            // 0 when overdue or when no timer exists.
            string Where(string id, string label)
            {
                if (_ships.TryGetValue(id, out var s) && s.hull != null && !s.hull.IsSunk)
                {
                    var r = SeaWorld.Regions.FirstOrDefault(x => x.code == s.zone);
                    var local = r != null ? s.hull.transform.position - r.offset : Vector3.zero;
                    return $"{label} {s.zone} · {QuestCatalog.Cell(local.x, local.z)}";
                }
                return $"{label} in {Mathf.Max(0, Mathf.CeilToInt((float)((_nextSpawn.TryGetValue(id, out var t) ? t : Now) - Now) / 60f))} min";
            }
            // secondsLeft counts down to server midnight, when the calendar day changes.
            return new EventNotice { kind = kind, eventId = EventId, instanceId = EventId, name = Name, text = text, objective = "jolly",
                zone = Where(FreedomId, "Freedom") + "\n" + Where(Freedom2Id, "Freedom II"), state = "Active", secondsLeft = SecondsLeft() };
        }

        // ---- the admin command ----
        // jolly            status     jolly on [map]     jolly off      jolly auto (back to the calendar)
        // jolly days       list the calendar          jolly add <MM-DD|YYYY-MM-DD> <occasion>
        // jolly remove|enable|disable <date>          jolly defaults (back to the shipped calendar)
        // jolly spawn [map] respawn the ships now

        public static string Command(string[] a, string by)
        {
            var me = Instance;
            if (me == null) return "Jolly Roger Day not running on this server";
            // Loads the calendar first, so edits never overwrite the file with an empty list.
            me.EnsureLoaded(); // a command before the first tick acts on the loaded calendar, not an empty one
            // With no subcommand, the status is returned.
            var cmd = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            switch (cmd)
            {
                // Forces the day on for today only. An optional map code steers later spawns;
                // without one the zone resets to random.
                case "on": me._forced = true; me._forcedDate = DateTime.Now.Date; me._spawnZone = a.Length > 2 ? a[2] : null; me.SaveCalendar(); break;
                // The force is stored with today's date, so the day stops on the next pass and
                // resumes following the calendar after midnight.
                case "off": me._forced = false; me._forcedDate = DateTime.Now.Date; me.SaveCalendar(); break;
                // Update then follows the calendar from the next pass.
                case "auto": me._forced = null; me.SaveCalendar(); break;
                case "days": return $"{me._days.Length} dates: " + string.Join("; ", me._days.Select(d => Key(d) + " " + d.occasion + (d.enabled ? "" : " (off)")));
                case "add":
                    // Needs a valid date and at least one word for the occasion.
                    if (a.Length < 4 || !ParseDate(a[2], out var y1, out var mo1, out var dd1)) return "usage: jolly add <MM-DD | YYYY-MM-DD> <occasion>";
                    // The occasion is cut to 60 characters.
                    var what = string.Join(" ", a.Skip(3)).Trim(); if (what.Length > 60) what = what.Substring(0, 60);
                    // An entry with the same year, month and day is replaced. A yearly entry and a
                    // dated one on the same month and day are kept as separate entries.
                    var kept = me._days.Where(d => d.year != y1 || d.month != mo1 || d.day != dd1).ToList(); var replaced = kept.Count < me._days.Length;
                    kept.Add(new Day { year = y1, month = mo1, day = dd1, occasion = what, countries = Array.Empty<string>(), enabled = true });
                    me._days = kept.ToArray(); me.SaveCalendar();
                    Debug.Log($"[SeeFight3D] Jolly Roger calendar: {by} {(replaced ? "changed" : "added")} {a[2]} {what}");
                    return $"{(replaced ? "Changed" : "Added")} {a[2]}: {what}";
                case "remove": case "enable": case "disable":
                    if (a.Length < 3 || !ParseDate(a[2], out var y2, out var mo2, out var dd2)) return "usage: jolly " + cmd + " <MM-DD | YYYY-MM-DD>";
                    // Matches exactly, year included, so a yearly entry is addressed only by its
                    // MM-DD form.
                    var d = me._days.FirstOrDefault(x => x.year == y2 && x.month == mo2 && x.day == dd2);
                    if (d == null) return "no date " + a[2] + " in the calendar";
                    if (cmd == "remove") me._days = me._days.Where(x => x != d).ToArray(); else d.enabled = cmd == "enable";
                    me.SaveCalendar();
                    Debug.Log($"[SeeFight3D] Jolly Roger calendar: {by} {cmd} {a[2]} {d.occasion}");
                    return $"{a[2]} {d.occasion}: {(cmd == "remove" ? "removed" : cmd == "enable" ? "on" : "off")}";
                case "defaults":
                    // After the admin file is deleted, LoadCalendar reads the shipped default.
                    try { if (System.IO.File.Exists(me.CalendarPath)) System.IO.File.Delete(me.CalendarPath); }
                    catch (Exception ex) { return "failed: " + ex.Message; }
                    // The live force is saved and restored because LoadCalendar would otherwise
                    // reset it from the default.
                    var forcedNow = me._forced; var forcedDateNow = me._forcedDate;
                    me.LoadCalendar(); me._forced = forcedNow; me._forcedDate = forcedDateNow;
                    // Without a force the file stays deleted, and the default applies until the
                    // next edit.
                    if (me._forced != null) me.SaveCalendar(); // only a live force keeps the file
                    return $"Calendar back to the default {me._days.Length} dates";
                case "spawn":
                    // Only works while the day runs.
                    if (!me._running) return "the day is not running (jolly on)";
                    me._spawnZone = a.Length > 2 ? a[2] : null;
                    // A zero timer makes the next pass spawn each missing ship. Ships that are
                    // still afloat are left alone.
                    foreach (var t in new[] { FreedomId, Freedom2Id }) if (!me._ships.ContainsKey(t)) me._nextSpawn[t] = 0;
                    break;
            }
            // on, off, auto, spawn and unknown subcommands fall through to the status line. The
            // running state changes only on the next pass, so the status just after "on" can still
            // read "off".
            Debug.Log($"[SeeFight3D] Jolly Roger Day command by {by}: {string.Join(" ", a)}");
            var today = me.Today();
            return $"Jolly Roger Day: {(me._running ? "running" : "off")}, mode {(me._forced == null ? "calendar" : me._forced.Value ? "forced on" : "forced off")}, " +
                   $"today {today?.occasion ?? "no national day"}, ships {string.Join(", ", me._ships.Values.Select(s => $"{s.typeId}@{s.zone}"))}, wrecks {me._wrecks.Count}";
        }
    }
}
