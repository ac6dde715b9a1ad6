/*
 * Runs timed world events on the server: Update waits for the sea world, calls Init once, then
 * every half second drives Step, polls the ops inbox, retries pending rewards and sends restart
 * reminders. Each instance moves through its lifecycle by comparing persisted UTC timestamps with
 * Now. Hull damage and sink callbacks update participants and sink counts through the _npcs map.
 * Rewards become pending entries that are paid when the captain is online. All of this lives in
 * one EventStateFile. Any change sets _dirty, and Update writes the file to disk and to the ops
 * hub at most every two seconds. Notices leave as JSON over the named-message channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Events
{
    /// <summary>
    /// The self-running world events framework: a server-only manager that owns event instances end to end - definitions,
    /// the state machine, spawns, objectives, damage contribution and rewards - plus the operations surface (the commands
    /// the server console and the ops inbox feed into Command()) and the notices that show every captain the same banner,
    /// timer, objective and progress.
    ///
    /// Lifecycle: Scheduled -> Starting (announce + countdown) -> Active (waves) -> Ending (results) -> Completed /
    /// Cancelled. There is at most one live instance per event id, claimed through the ops hub; the schedule section of
    /// the state file holds the next start and the cooldown as absolute UTC instants, so a restart resumes a live event
    /// and never starts the next one early.
    /// </summary>
    public sealed class EventManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// second copy being destroyed does not clear the first.
        /// </summary>
        public static EventManager Instance { get; private set; }

        /// <summary>Named-message channel for event notices.</summary>
        public const string Channel = "sf3d.event";

        public const string RestartingReason = "The sea server is restarting.";

        /// <summary>
        /// Event definitions keyed by id. When LoadDefinitions meets a repeated id, the later entry
        /// replaces the earlier one.
        /// </summary>
        readonly Dictionary<string, EventDef> _defs = new();
        /// <summary>
        /// LoadState replaces this object wholesale. Every persisted timestamp, schedule, instance,
        /// reward key and pending reward lives inside it.
        /// </summary>
        EventStateFile _state = new();
        /// <summary>
        /// Each hull spawned by this process, mapped to its instance and the spawn entry that made
        /// it. It is not persisted. On resume Activate refills it by respawning the missing ships.
        /// Damage, sink counting and despawn all look up hulls here.
        /// </summary>
        readonly Dictionary<ShipHullHealth, (EventInstance inst, EventSpawnDef spawn)> _npcs = new();
        /// <summary>
        /// Profile uid of the last qualifying captain to damage each event hull. OnSunk reads it to
        /// credit the kill.
        /// </summary>
        readonly Dictionary<ShipHullHealth, string> _lastHitBy = new();
        string _dir;              // data/events in the server folder
        /// <summary>
        /// state_&lt;realm&gt;.json inside _dir. Save writes it through a .tmp sibling.
        /// </summary>
        string _statePath;
        /// <summary>
        /// Built as the map id, an underscore, then the session port (7777 when there is no
        /// session) plus the realm port offset. RealmFile uses the same formula.
        /// </summary>
        string _realm;
        /// <summary>
        /// Becomes true at the end of Init's setup. Command, Send and the save in OnDestroy all do
        /// nothing until then.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Set by every state change. Update saves only when it is set and two seconds have passed.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Unscaled-time accumulators for the 0.5 s step, the 5 s progress broadcast and the 2 s
        /// save throttle.
        /// </summary>
        float _tick, _progressT, _saveT;
        /// <summary>
        /// Absolute Unix seconds of an announced restart. Zero means no restart is pending.
        /// </summary>
        double _restartAt;
        /// <summary>
        /// Reminders still to send for the pending restart. Each one fires once as it counts down
        /// from 2 to 0.
        /// </summary>
        int _restartReminders;
        /// <summary>
        /// Static copy of the restart time read by RestartDue. RestartReminders clears _restartAt
        /// but leaves this value alone.
        /// </summary>
        static double s_restartAt;

        /// <summary>
        /// Optional extra snapshot entries so captains who connect while something is running still see everything that is live.
        /// </summary>
        public static Func<IEnumerable<EventNotice>> ExtraSnapshots;

        /// <summary>Whether this ship is an NPC currently spawned by (or registered for) an event.</summary>
        public static bool IsEventNpc(ShipHullHealth h) => h != null && EventNpcs.Contains(h);

        /// <summary>Adds a ship to or removes it from the set of event NPCs.</summary>
        public static void RegisterEventNpc(ShipHullHealth h, bool on)
        {
            // A null hull is ignored, so the static set never holds a null key from this path.
            if (h == null) return;
            if (on) EventNpcs.Add(h);
            else EventNpcs.Remove(h);
        }
        /// <summary>
        /// Static, so it outlives any single manager. SpawnWave adds to it, and DespawnNpcs and
        /// OnSunk remove from it.
        /// </summary>
        static readonly HashSet<ShipHullHealth> EventNpcs = new();

        /// <summary>Broadcasts a notice to every captain, once the manager is ready.</summary>
        public static void Send(EventNotice n)
        {
            // Before Init finishes, or with no manager at all, the notice is silently dropped.
            if (Instance != null && Instance._ready) Instance.Broadcast(n);
        }

        /// <summary>
        /// A live view of the dictionary. A reload changes what callers see.
        /// </summary>
        public IReadOnlyCollection<EventDef> Definitions => _defs.Values;
        public string Realm => _realm;

        /// <summary>
        /// The one path policy for per-realm event files: data/events in the server folder, named after the map and port.
        /// </summary>
        public static string RealmFile(string name)
        {
            // Creates the events folder if it is missing, so callers can write the returned path
            // straight away.
            string dir = Path.Combine(ServerDir(), "data", "events");
            Directory.CreateDirectory(dir);
            // For example, map id "reef", port 7777 and a zero offset turn name "log" into
            // log_reef_7777.json.
            string realm = MapSession.CurrentMapId + "_" + ((MapSession.Current != null ? MapSession.Current.port : 7777) + RealmCatalog.PortOffset);
            return Path.Combine(dir, name + "_" + realm + ".json");
        }

        /// <summary>The realm's durable state.</summary>
        public EventStateFile State => _state;

        /// <summary>
        /// Unix time in seconds with millisecond fractions. Every schedule and instance timestamp
        /// in the state file uses this clock.
        /// </summary>
        static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>
        /// Idempotent. AddComponent runs Awake immediately, so Instance is already set when this
        /// returns. DontDestroyOnLoad keeps the manager alive across scene loads.
        /// </summary>
        public static EventManager Create()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("EventManager");
            DontDestroyOnLoad(go);
            return go.AddComponent<EventManager>();
        }

        void Awake() => Instance = this;

        /// <summary>
        /// Unhooks the hull callbacks so a destroyed manager is not called. The final save happens
        /// only if Init ran, so an empty state never overwrites the file.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            ShipHullHealth.ServerDamaged -= OnDamaged;
            ShipHullHealth.ServerSunk -= OnSunk;
            if (_ready) Save();
        }

        // Boot: locate the server folder, load definitions + state, resume the old instances, subscribe. Runs once.
        void Init()
        {
            // The inbox and outbox folders are created here so that PollInbox's directory listing
            // always finds them.
            _dir = Path.Combine(ServerDir(), "data", "events");
            Directory.CreateDirectory(Path.Combine(_dir, "inbox"));
            Directory.CreateDirectory(Path.Combine(_dir, "outbox"));
            _realm = MapSession.CurrentMapId + "_" + ((MapSession.Current != null ? MapSession.Current.port : 7777) + RealmCatalog.PortOffset);
            _statePath = Path.Combine(_dir, "state_" + _realm + ".json");

            // Definitions must load before the state, because LoadState schedules each definition
            // and cancels resumed instances whose definition is gone.
            LoadDefinitions();
            LoadState();
            OpsReporter.Ensure();
            AdminService.Register();

            // Damage and sinks are counted only for hulls in _npcs, which are filled later when
            // Activate or AdvanceWaves spawn ships.
            ShipHullHealth.ServerDamaged += OnDamaged;
            ShipHullHealth.ServerSunk += OnSunk;

            // Set before the command-line start, because Command refuses everything while _ready
            // is false.
            _ready = true;
            JollyRogerDay.Create();
            // A --event-start argument starts that event at once with no countdown, and logs "arg"
            // as the starter.
            var autoScript = ProfileArgs.Get("--event-start");
            if (!string.IsNullOrEmpty(autoScript)) Command("start " + autoScript + " now", "arg");
            Debug.Log($"[SeeFight3D] Events: {_defs.Count} definitions ({string.Join(", ", _defs.Keys)}), realm {_realm}, state {_statePath}");
        }

        /// <summary>
        /// Walks up at most six levels from the data path. At each level it accepts a folder named
        /// Server that contains config, or a Server child that contains config. If neither is found
        /// it falls back to ../Server next to the data path.
        /// </summary>
        internal static string ServerDir()
        {
            var d = new DirectoryInfo(Application.dataPath); // .../Server/Assets
            for (int i = 0; i < 6 && d != null; i++, d = d.Parent)
                if (d.Name == "Server" && Directory.Exists(Path.Combine(d.FullName, "config"))) return d.FullName;
                else { var sub = Path.Combine(d.FullName, "Server"); if (Directory.Exists(Path.Combine(sub, "config"))) return sub; }
            return Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Server"));
        }

        void LoadDefinitions()
        {
            // The built-in resource is the default. A config/events.json on disk replaces it
            // completely; the two are not merged.
            var text = Resources.Load<TextAsset>("Events/events")?.text;     // built-in default
            var disk = Path.Combine(ServerDir(), "config", "events.json");   // production: Server/config/events.json wins when present
            if (File.Exists(disk)) { text = File.ReadAllText(disk); Debug.Log("[SeeFight3D] Events: definitions from " + disk); }
            // No text at all leaves the manager with no definitions rather than failing.
            if (string.IsNullOrEmpty(text)) { _defs.Clear(); return; }
            // If the JSON is malformed this throws before _defs is cleared, so a failed reload
            // keeps the previous definitions. Command's reload case catches the exception.
            var parsed = JsonUtility.FromJson<EventDefList>(text).events;
            _defs.Clear();
            // Entries without an id are skipped.
            foreach (var d in parsed)
                if (!string.IsNullOrEmpty(d.id)) _defs[d.id] = d;
        }

        void LoadState()
        {
            // The local file first; the ops hub's copy replaces it only when it was saved later.
            try
            {
                // A missing file keeps the empty default state. An unreadable one is logged and
                // replaced with a fresh state.
                if (File.Exists(_statePath))
                    _state = JsonUtility.FromJson<EventStateFile>(File.ReadAllText(_statePath)) ?? new EventStateFile();
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Events: state unreadable (" + e.Message + "); starting fresh"); _state = new EventStateFile(); }
            // Waits for the ops hub's copy of this realm's state. A null reply, a refusal or an
            // empty state leaves the local file in charge.
            var hub = ProfileClient.SendBlocking(new ProfileRequest { op = "event_load", secret = ProfileArgs.ReadSecret(), realm = _realm }, 1500);
            if (hub != null && hub.ok && !string.IsNullOrEmpty(hub.state))
                try
                {
                    var file = JsonUtility.FromJson<EventStateFile>(hub.state);
                    // The hub copy wins only when its savedAt is strictly later. Parse errors in
                    // it are swallowed and the local state is kept.
                    if (file != null && file.savedAt > _state.savedAt)
                    {
                        _state = file;
                        Debug.Log("[SeeFight3D] Events: state from the ops hub (newer than the local file)");
                    }
                }
                catch { }
            // Stamped with this realm so a copy taken from the hub or an old file always records
            // where it now lives.
            _state.realm = _realm;
            // Every definition gets its place on the calendar: a realm that has never seen an event first starts it after firstDelayMinutes.
            foreach (var d in _defs.Values)
                if (Schedule(d.id) == null)
                    _state.schedule.Add(new EventSchedule { eventId = d.id, nextAt = Now + d.firstDelayMinutes * 60 });
            // Reattach instances that a previous process left mid-flight.
            foreach (var inst in _state.instances)
                if (inst.state == EventState.Starting || inst.state == EventState.Active || inst.state == EventState.Ending)
                {
                    // An instance whose definition has disappeared cannot run, so it is cancelled
                    // with that reason.
                    if (!_defs.TryGetValue(inst.eventId, out var def)) { inst.state = EventState.Cancelled; inst.result = "definition removed"; continue; }
                    // An instance that was already Ending is finished at once. Its cooldown is
                    // measured from this boot, not from when it started ending.
                    if (inst.state == EventState.Ending) { Finish(inst, def, inst.result == "success"); continue; }
                    bool wasActive = inst.state == EventState.Active;
                    // An Active or Starting instance becomes Starting again, so the countdown is
                    // announced once more and Activate respawns what is left of each wave up to
                    // the stored one.
                    inst.state = EventState.Starting; // re-announce countdown; spawns resume up to the stored wave without duplicates
                    // Back-dates the countdown so only its last 15 seconds remain. With
                    // startingSeconds 60, stateSince becomes Now-45 and Activate fires about 15 s
                    // later. If startingSeconds is 15 or less, Max(0, …) leaves the whole
                    // countdown.
                    inst.stateSince = Now - Mathf.Max(0, def.startingSeconds - 15);
                    // The "resumed" marker is what tells Activate to respawn all stored waves. A
                    // resumed Starting instance keeps its old result.
                    inst.result = wasActive ? "resumed" : inst.result;
                    Debug.Log($"[SeeFight3D] Events: resuming {inst.instanceId} ({inst.eventId}) wave {inst.wave}, {inst.participants.Count} participants");
                }
            // Marked dirty so the merged state, with its new schedules and resumes, is written on
            // the first save.
            _dirty = true;
        }

        void Save()
        {
            try
            {
                // Keep the file bounded: finished instances beyond the 20 most recent are dropped.
                foreach (var done in _state.instances.Where(i => i.state == EventState.Completed || i.state == EventState.Cancelled).OrderByDescending(i => i.stateSince).Skip(20).ToList())
                    _state.instances.Remove(done);
                // New keys are appended at the end, so removing from the front keeps the most
                // recent 2000.
                if (_state.rewardedKeys.Count > 2000) _state.rewardedKeys.RemoveRange(0, _state.rewardedKeys.Count - 2000);
                // LoadState compares this value to pick between the local file and the hub copy.
                _state.savedAt = Now;
                var text = JsonUtility.ToJson(_state, true);
                var tmp = _statePath + ".tmp";
                // Writing to a temporary file first means a crash mid-write never leaves a
                // half-written state file in place.
                File.WriteAllText(tmp, text);
                // The shared copy on the ops hub, overwritten wholesale with each save - see LoadState above
                ProfileClient.Send(new ProfileRequest { op = "event_store", secret = ProfileArgs.ReadSecret(), realm = _realm, state = text }, 2500);
                bool replaced = false;
                // File.Replace or File.Move can fail with IOException while another process holds
                // the file. Each attempt waits 30 ms, with up to three tries.
                for (int attempt = 0; attempt < 3 && !replaced; attempt++)
                    try
                    {
                        if (File.Exists(_statePath)) File.Replace(tmp, _statePath, null);
                        else File.Move(tmp, _statePath);
                        replaced = true;
                    }
                    catch (IOException) { Thread.Sleep(30); }
                // Last resort after three failed swaps: overwrite the state file by copy, then
                // remove the temporary file.
                if (!replaced) { File.Copy(tmp, _statePath, true); File.Delete(tmp); }
                // Cleared only on success. Any exception leaves _dirty set, so Update tries again
                // two seconds later.
                _dirty = false;
            }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Events: save failed: " + e.Message); }
        }

        /// <summary>
        /// At most one schedule entry per definition is expected. LoadState and reload add one only
        /// when none exists.
        /// </summary>
        EventSchedule Schedule(string id) => _state.schedule.FirstOrDefault(s => s.eventId == id);
        /// <summary>
        /// The single non-finished instance of an event, or null. Step, start and stop use it to
        /// keep one live instance per id.
        /// </summary>
        EventInstance Live(string id) => _state.instances.FirstOrDefault(i => i.eventId == id && (i.state == EventState.Starting || i.state == EventState.Active || i.state == EventState.Ending));
        public IEnumerable<EventInstance> LiveInstances => _state.instances.Where(i => i.state == EventState.Starting || i.state == EventState.Active || i.state == EventState.Ending);

        void Update()
        {
            // Before networking is listening there is nothing to do, and the component stays
            // enabled so it can start later.
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return;
            // A client disables this component on its first listening frame, so no event logic
            // ever runs there.
            if (!net.IsServer) { enabled = false; return; } // client: never runs
            if (!_ready)
            {
                // Wait until the sea world and its NPC spawner exist.
                if (!SeaWorld.Active || NpcShipSpawner.Instance == null) return;
                // Init runs on the first server frame where the sea world and the NPC spawner both
                // exist. After that _ready is true, so the snapshot callback is added only once.
                Init();
                net.OnClientConnectedCallback += SendSnapshotTo;
            }
            // Unscaled time keeps events running at real-time pace even when the game's time scale
            // changes.
            _tick += Time.unscaledDeltaTime; _progressT += Time.unscaledDeltaTime; _saveT += Time.unscaledDeltaTime;

            if (_tick >= 0.5f)
            {
                // Reset to zero rather than reduced by 0.5, so steps are at least half a second
                // apart and never catch up in bursts.
                _tick = 0f;
                Step();           // state machine + waves + objective
                PollInbox();      // the ops inbox - cheap file check
                GrantPending();   // retry undelivered rewards for captains absent at completion
                RestartReminders();
            }
            if (_progressT >= 5f)
            {
                _progressT = 0;
                // Five-second progress packets for every live instance, sent whether or not
                // anything changed.
                foreach (var inst in LiveInstances.ToList()) Broadcast(Notice("progress", inst)); // the HUD updates from packets, not polling
            }
            if (_dirty && _saveT >= 2f) { _saveT = 0; Save(); } // coalesce bursts of kills and joins into one disk write
        }

        // ---- the state machine (called every 0.5 s; everything it decides is a persisted timestamp, so a restart resumes the lifecycle) ----
        void Step()
        {
            var now = Now;
            // Counts registered captains once per step. Scheduled starts compare it against each
            // definition's minPlayers.
            var captains = CaptainRegistry.All.Count();
            foreach (var def in _defs.Values)
            {
                var inst = Live(def.id);
                var sched = Schedule(def.id);
                if (inst == null)
                {
                    // Scheduled: due, off-cooldown, enough captains logged in.
                    if (def.enabled && sched != null && now >= sched.nextAt && now >= sched.cooldownUntil && captains >= def.minPlayers)
                    {
                        // If the hub refuses the lease, the attempt is retried a minute later
                        // instead of on every half-second step.
                        if (Claim(def.id, out var why)) Begin(def, "schedule", false);
                        else { sched.nextAt = now + 60; Debug.Log($"[SeeFight3D] Events: {def.id} not started: {why}"); }
                    }
                    continue;
                }
                switch (inst.state)
                {
                    case EventState.Starting:
                        // Starting becomes Active once startingSeconds have passed since
                        // stateSince. Begin and LoadState back-date stateSince to shorten this.
                        if (now - inst.stateSince >= def.startingSeconds) Activate(inst, def);
                        break;
                    case EventState.Active:
                        AdvanceWaves(inst, def);
                        // The objective is checked before the timeout, so a final sink on the same
                        // step as expiry still counts as success.
                        if (ObjectiveDone(inst, def)) StartEnding(inst, def, true);
                        else if (now >= inst.endsAt) StartEnding(inst, def, false); // timeout is a *result*, never a crash
                        break;
                    case EventState.Ending:
                        // The results stay on screen for endingSeconds, then Finish despawns the
                        // ships and starts the cooldown.
                        if (now - inst.stateSince >= def.endingSeconds) Finish(inst, def, inst.result == "success");
                        break;
                }
            }
        }

        EventInstance Begin(EventDef def, string by, bool skipCountdown)
        {
            // The instance id combines the event id, a UTC timestamp to the second and a random
            // number from 100 to 998. With skipCountdown, stateSince is back-dated by
            // startingSeconds so the next Step activates it.
            var inst = new EventInstance
            {
                instanceId = $"{def.id}-{DateTime.UtcNow:yyyyMMddHHmmss}-{UnityEngine.Random.Range(100, 999)}",
                eventId = def.id, startedBy = by, state = EventState.Starting,
                createdAt = Now, stateSince = skipCountdown ? Now - def.startingSeconds : Now,
                waveSunk = new int[MaxWave(def) + 1],
            };
            _state.instances.Add(inst);
            var sched = Schedule(def.id);
            // The next automatic start is measured from this start, not from the end. The cooldown
            // set in Finish or Cancel is checked separately.
            if (sched != null) sched.nextAt = Now + def.intervalMinutes * 60;
            _dirty = true;
            Log(inst, "Scheduled → Starting (by " + by + ")");
            // With a 45-second countdown, "{s}" in announceStarting becomes "45". No announcement
            // is sent when the countdown is skipped.
            if (!skipCountdown) Broadcast(Notice("announce", inst, Fill(def.announceStarting, def.startingSeconds)));
            return inst;
        }

        void Activate(EventInstance inst, EventDef def)
        {
            inst.state = EventState.Active;
            // activeAt and endsAt are set only the first time. A resumed instance keeps its
            // original deadline.
            if (inst.activeAt <= 0) { inst.activeAt = Now; inst.endsAt = Now + def.durationSeconds; }
            inst.stateSince = Now;
            // If a restart pushed the deadline into the past or near it, the event still gets at
            // least 60 more seconds.
            if (inst.endsAt < Now + 60) inst.endsAt = Now + 60; // resumed past a wall clock: give the captains a fair shot
            bool resumed = inst.result == "resumed";
            // A fresh activation spawns only the current wave, which is 0 for a new instance. A
            // resumed one respawns waves 0 through the stored wave, skipping already-sunk ships.
            // For example, a resume stored at wave 2 spawns waves 0, 1 and 2.
            for (int w = resumed ? 0 : inst.wave; w <= inst.wave; w++) SpawnWave(inst, def, w, resumed);
            _dirty = true;
            Log(inst, $"Starting → Active (wave {inst.wave}, {_npcs.Count(n => n.Value.inst == inst)} NPCs)");
            Broadcast(Notice("announce", inst, def.announceActive));
        }

        // Spawn every definition in `wave` (and, when resuming, skip the ships the previous process already sank - sunk is a persisted count).
        void SpawnWave(EventInstance inst, EventDef def, int wave, bool resume)
        {
            var spawner = NpcShipSpawner.Instance;
            if (spawner == null) return;
            // The persisted sink count for this wave is shared across all spawn entries of the
            // wave and used up in definition order. For counts 3 and 2 with 4 sunk, the first
            // entry spawns nothing and the second spawns one ship.
            int alreadySunk = resume && wave < inst.waveSunk.Length ? inst.waveSunk[wave] : 0;
            foreach (var s in def.spawns)
            {
                if (s.wave != wave) continue;
                var type = NpcCatalog.Get(s.npcType);
                var region = SeaWorld.Regions.FirstOrDefault(r => r.code == s.zone);
                // A spawn entry naming an unknown NPC type or zone is logged and skipped, and the
                // rest of the wave still spawns.
                if (type == null || region == null) { Debug.LogWarning($"[SeeFight3D] Events: bad spawn {s.npcType} in {s.zone}"); continue; }
                var anchor = region.offset + new Vector3(s.x, 0, s.z);
                for (int i = 0; i < s.count; i++)
                {
                    if (alreadySunk > 0) { alreadySunk--; continue; } // this slot was sunk before the restart
                    // Ships are spaced evenly around the anchor, with a random offset of up to one
                    // radian. Even indices sit at 35% of the radius and odd ones at 70%.
                    var ang = i * Mathf.PI * 2 / Mathf.Max(1, s.count) + UnityEngine.Random.value;
                    var p = anchor + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * (s.radius * (i % 2 == 0 ? 0.35f : 0.7f));
                    ShipNavGrid.EnsureBuilt(720f); // NPCs must never start life on an island
                    // Up to ten random retries inside the square around the anchor. If every try
                    // is blocked, the last point is used anyway.
                    for (int t = 0; ShipNavGrid.Blocked(p) && t < 10; t++)
                        p = anchor + new Vector3(UnityEngine.Random.Range(-s.radius, s.radius), 0, UnityEngine.Random.Range(-s.radius, s.radius));
                    var hull = spawner.SpawnEventNpc(type, p, s.zone, anchor, s.radius, s.hpMultiplier, s.damageMultiplier);
                    // A null hull from the spawner is skipped and is not counted toward the
                    // totals.
                    if (hull == null) continue;
                    _npcs[hull] = (inst, s);
                    EventNpcs.Add(hull);
                    // Totals grow only on fresh spawns, or on a resume whose stored total was
                    // zero, so respawning after a restart does not double-count.
                    if (!resume || inst.total == 0) { inst.total++; if (s.boss) inst.bossTotal++; }
                }
            }
            // Clears the "resumed" marker so a later Activate for this instance is not treated as
            // a resume.
            if (resume) inst.result = ""; // the wave is frozen as defined; only what is missing comes back
        }

        /// <summary>
        /// Highest wave number among the spawn entries, or 0 when there are none. Begin sizes
        /// waveSunk as this plus one.
        /// </summary>
        static int MaxWave(EventDef def) => def.spawns.Length == 0 ? 0 : def.spawns.Max(s => s.wave);

        // Wave escalation: when the ships deployed so far are sunk to `nextWaveAtFraction`, the next wave spawns once.
        void AdvanceWaves(EventInstance inst, EventDef def)
        {
            // Counts are cumulative across all deployed waves. With 4 ships in wave 0 and
            // nextWaveAtFraction 0.5, wave 1 spawns once CeilToInt(2.0) = 2 ships are sunk. At
            // most one wave advances per step.
            if (inst.wave >= MaxWave(def)) return;
            int deployedInWave = def.spawns.Where(s => s.wave <= inst.wave).Sum(s => s.count);
            int sunkInWave = 0;
            for (int w = 0; w <= inst.wave && w < inst.waveSunk.Length; w++) sunkInWave += inst.waveSunk[w];
            if (deployedInWave <= 0 || sunkInWave < Mathf.CeilToInt(deployedInWave * def.nextWaveAtFraction)) return;
            inst.wave++;
            SpawnWave(inst, def, inst.wave, false);
            _dirty = true;
            Log(inst, $"wave {inst.wave}");
            Broadcast(Notice("announce", inst, def.announceWave));
        }

        static bool ObjectiveDone(EventInstance inst, EventDef def)
        {
            switch (def.objective)
            {
                // sink_all compares against the count of every spawn entry in every wave, not just
                // the ships deployed so far, so all waves must spawn and sink.
                case "sink_all": return inst.total > 0 && inst.sunk >= def.spawns.Sum(s => s.count);
                // At least one sink is always required, even if objectiveCount is zero or
                // negative.
                case "sink_count": return inst.sunk >= Mathf.Max(1, def.objectiveCount);
                case "sink_boss":
                // sink_boss and any unrecognised objective both need every counted boss sunk. With
                // no bosses spawned this never completes and the event can only expire.
                default: return inst.bossTotal > 0 && inst.bossSunk >= inst.bossTotal;
            }
        }

        void StartEnding(EventInstance inst, EventDef def, bool success)
        {
            inst.state = EventState.Ending;
            inst.stateSince = Now;
            inst.result = success ? "success" : "expired";
            // Rewards are paid the moment success is reached, before the results period. An
            // expired event pays nothing.
            if (success) DistributeRewards(inst, def);
            _dirty = true;
            Log(inst, "Active → Ending (" + inst.result + ")");
            Broadcast(Notice("announce", inst, success ? def.announceSuccess : def.announceFail));
        }

        void Finish(EventInstance inst, EventDef def, bool success)
        {
            // Finish does not change result, so the "success" or "expired" set by StartEnding
            // remains on the completed instance.
            DespawnNpcs(inst);
            inst.state = EventState.Completed;
            inst.stateSince = Now;
            var sched = Schedule(def.id);
            // The cooldown starts when the results period ends. Step will not begin this event
            // again until both nextAt and cooldownUntil have passed.
            if (sched != null) sched.cooldownUntil = Now + def.cooldownSeconds;
            _dirty = true;
            Log(inst, "Ending → Completed (" + inst.result + ")");
            Broadcast(Notice("ended", inst));
        }

        void Cancel(EventInstance inst, string by)
        {
            DespawnNpcs(inst);
            inst.state = EventState.Cancelled;
            inst.stateSince = Now;
            inst.result = "cancelled by " + by;
            var sched = Schedule(inst.eventId);
            // A cancelled event also enters its cooldown. The reset command clears it.
            if (sched != null && _defs.TryGetValue(inst.eventId, out var def)) sched.cooldownUntil = Now + def.cooldownSeconds;
            _dirty = true;
            Log(inst, "→ Cancelled (" + by + ")");
            Broadcast(Notice("ended", inst, (_defs.TryGetValue(inst.eventId, out var d) ? d.name : inst.eventId) + " was called off."));
        }

        void DespawnNpcs(EventInstance inst)
        {
            // Copied with ToList because entries are removed from _npcs inside the loop.
            foreach (var kv in _npcs.Where(n => n.Value.inst == inst).ToList())
            {
                _npcs.Remove(kv.Key);
                EventNpcs.Remove(kv.Key);
                _lastHitBy.Remove(kv.Key);
                // The hull may already have been destroyed by Unity. Its bookkeeping is still
                // cleared before it is skipped.
                if (kv.Key == null) continue;
                var no = kv.Key.GetComponent<NetworkObject>();
                // Networked hulls are despawned with destroy=true. Anything not spawned on the
                // network is destroyed locally.
                if (no != null && no.IsSpawned) no.Despawn(true);
                else Destroy(kv.Key.gameObject);
            }
        }

        // ---- contribution tracking (server truth; the client HUD only ever sees the broadcasted summaries) ----
        void OnDamaged(ShipHullHealth hull, ulong attacker, float dealt)
        {
            // Damage counts only while the instance is Active. Hits during the countdown or
            // results period are ignored.
            if (!_npcs.TryGetValue(hull, out var entry) || entry.inst.state != EventState.Active) return;
            // Damage from an attacker with no registered captain or profile is not attributed to
            // anyone.
            var cap = CaptainRegistry.Get(attacker); var prof = cap?.Profile; if (prof == null) return;
            // Captains below the event's minLevel earn no participation or kill credit, though
            // their damage still hurts the ship.
            if (_defs.TryGetValue(entry.inst.eventId, out var edef) && prof.level < edef.minLevel) return;
            var p = Participant(entry.inst, prof.uid, prof.name);
            p.damage += dealt; p.lastSeen = Now;
            // Only qualifying captains become the last hitter, so the kill goes to the last
            // qualifying attacker.
            _lastHitBy[hull] = prof.uid;
            _dirty = true;
        }

        void OnSunk(ShipHullHealth hull)
        {
            // A hull that is not in _npcs was not spawned by this manager, so its sinking is
            // ignored.
            if (!_npcs.TryGetValue(hull, out var entry)) return;
            var inst = entry.inst;
            // The hull leaves both maps even when the instance is no longer Active, so later sinks
            // never count.
            _npcs.Remove(hull);
            EventNpcs.Remove(hull);
            if (inst.state != EventState.Active) return;
            inst.sunk++;
            if (entry.spawn.boss) inst.bossSunk++;
            // The bounds check guards against a stored waveSunk array shorter than the current
            // definition's waves.
            if (entry.spawn.wave < inst.waveSunk.Length) inst.waveSunk[entry.spawn.wave]++;
            // The kill goes to the last qualifying hitter, if that captain is already a
            // participant.
            if (_lastHitBy.TryGetValue(hull, out var uid) && inst.participants.FirstOrDefault(x => x.uid == uid) is { } p) p.kills++;
            _lastHitBy.Remove(hull);
            _dirty = true;
            Broadcast(Notice("progress", inst));
        }

        // Attribution belongs to the profile, not the avatar instance.
        static EventParticipant Participant(EventInstance inst, string uid, string name)
        {
            var p = inst.participants.FirstOrDefault(x => x.uid == uid);
            if (p != null) return p;
            p = new EventParticipant { uid = uid, name = name, firstSeen = Now, lastSeen = Now };
            inst.participants.Add(p);
            return p;
        }

        void DistributeRewards(EventInstance inst, EventDef def)
        {
            // With no recorded damage there are no shares to compute, so nothing is paid.
            float total = inst.participants.Sum(p => p.damage);
            if (total <= 0) return;
            // The top contributor is the highest damage dealer. On a tie the sort is stable, so
            // the earlier participant wins.
            var top = inst.participants.OrderByDescending(p => p.damage).First();
            foreach (var p in inst.participants)
            {
                // With minDamageShare 0.1 and damages 600, 300 and 100 (total 1000), every share
                // is at least 0.1, so all three qualify.
                if (p.rewarded || p.damage / total < def.reward.minDamageShare) continue; // small contributors: no payout
                // Continuing the example: with topBonus 0.5 and reward gold 1000, the 600-damage
                // captain gets 1500 gold and the others 1000 each.
                float mult = p == top ? 1 + def.reward.topBonus : 1f;
                var key = "ev:" + inst.instanceId + ":" + p.uid;
                // The key survives restarts in rewardedKeys, so a resumed instance that succeeds
                // again never pays the same captain twice.
                if (_state.rewardedKeys.Contains(key)) { p.rewarded = true; continue; } // a previous process already granted it: never twice
                // The casts to long truncate fractional amounts.
                p.gold = (long)(def.reward.gold * mult);
                p.xp = (long)(def.reward.xp * mult);
                p.pearls = (long)(def.reward.pearls * mult);
                p.rewarded = true;
                _state.rewardedKeys.Add(key);
                _state.pending.Add(new PendingReward { key = key, uid = p.uid, eventName = def.name, gold = p.gold, xp = p.xp, pearls = p.pearls,
                    crew = p == top ? (def.reward.topCrew ?? "") : "", crewDays = def.reward.topCrewDays, createdAt = Now });
            }
            // Saved before payment, so the pending entries and reward keys exist on disk even if
            // the process dies during GrantPending.
            Save(); // the pending rewards must survive an immediate restart after the final wave
            GrantPending();
        }

        // Keyed by 'ev:<instance>:<uid>': delivered when the captain is online, kept pending across restarts until then.
        void GrantPending()
        {
            // Runs every step. A reward waits until its captain is online with a ship, then is
            // paid once and removed.
            if (_state.pending.Count == 0) return;
            // Iterates over a copy because paid entries are removed from the list during the loop.
            foreach (var r in _state.pending.ToList())
            {
                var cap = CaptainRegistry.All.FirstOrDefault(c => c.Profile != null && c.Profile.uid == r.uid && c.Ship != null);
                if (cap == null) continue;
                cap.Ship.ServerGrantEventReward(r.key, r.eventName, r.gold, r.xp, r.pearls);
                // The crew grant carries an "event:" prefixed key alongside the reward itself.
                if (!string.IsNullOrEmpty(r.crew)) cap.Ship.ServerGrantCrew(r.crew, r.crewDays, "event:" + r.key);
                // Removal happens right after the grant calls. The save that follows on the next
                // dirty cycle makes the removal durable.
                _state.pending.Remove(r);
                _dirty = true;
                Debug.Log($"[SeeFight3D] Events: paid {r.key} to {cap.Profile.name}: {r.gold} gold, {r.xp} XP, {r.pearls} pearls");
            }
        }

        void Log(EventInstance inst, string what)
        {
            Debug.Log("[SeeFight3D] Event " + inst.instanceId + ": " + what);
            // Each transition is mirrored to the ops feed under the event's display name, or its
            // id if the definition is gone.
            OpsReporter.Feed("event", (_defs.TryGetValue(inst.eventId, out var def) ? def.name : inst.eventId) + ": " + what);
        }

        // Lease from the ops hub so only one process runs an event; an unreachable hub does not block it.
        bool Claim(string eventId, out string why)
        {
            why = null;
            // Asks the ops hub for this realm and event on behalf of this process.
            var res = ProfileClient.SendBlocking(new ProfileRequest { op = "event_claim", secret = ProfileArgs.ReadSecret(), realm = _realm, eventId = eventId, instance = OpsReporter.ProcessInstance }, 800);
            if (res != null && res.ok) return true;
            // An error mentioning the harbour office is treated as the hub being unreachable, and
            // the start proceeds without a lease.
            if (res != null && res.error != null && res.error.Contains("harbour office"))
            {
                Debug.LogWarning("[SeeFight3D] Events: ops hub unreachable; starting without a lease");
                return true;
            }
            // Any other refusal is reported with the hub's error text. A null reply is reported as
            // "no answer".
            why = res?.error ?? "no answer";
            return false;
        }

        // ---- operations surface: same verbs from the server console and the ops inbox ----
        // Returns a human result; an unknown event id gives an error result, not an exception.
        public string Command(string line, string by)
        {
            // Before Init every command gets the same refusal, including those handled by other
            // services.
            if (!_ready) return "events not ready";
            // Split on spaces with empty entries dropped. Trim also removes a trailing carriage
            // return left by inbox files with CRLF line endings.
            var args = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) return "empty command";
            var cmd = args[0].ToLowerInvariant();
            var arg = args.Length > 1 ? args[1] : null;
            // World inspection verbs are handled before anything else and bypass the event-id
            // check.
            if (WorldInspector.Handles(cmd))
            {
                var report = WorldInspector.Command(line, by);
                Debug.Log($"[SeeFight3D] World command by {by}: {line} → {report.Split('\n')[0]}");
                return report;
            }
            // These verbs are passed to their own handlers with the raw argument array, before the
            // event-id check below.
            if (cmd == "crew") return CrewCommand(args, by);      // admin crew grant
            if (cmd == "cannon") return CannonCommand(args, by);   // admin cannon stockpile
            if (cmd == "jolly") return JollyRogerDay.Command(args, by);
            if (cmd == "isle") return GuildIslands.Command(args, by);
            if (cmd == "rank") return RankCommand(args, by);   // ranking rules / run / admin correction / scar / inspect

            EventDef def = null;
            // Any second word is treated as an event id, except for list, announce, reload and
            // restart, whose arguments are not ids.
            if (arg != null && cmd != "list" && cmd != "announce" && cmd != "reload" && cmd != "restart" && !_defs.TryGetValue(arg, out def))
                return $"unknown event '{arg}'";

            string result;
            switch (cmd)
            {
                case "list":
                    result = string.Join("\n", _defs.Values.Select(d =>
                    {
                        var inst = Live(d.id); var sched = Schedule(d.id);
                        // One line per definition. Remaining times are clamped at zero and printed
                        // as whole seconds.
                        return $"{d.id}  {(d.enabled ? "enabled" : "disabled")}  {(inst != null ? inst.state.ToString() : "idle")}  next in {Math.Max(0, (sched?.nextAt ?? 0) - Now):0}s  cooldown {Math.Max(0, (sched?.cooldownUntil ?? 0) - Now):0}s";
                    }));
                    break;
                case "start":
                    if (def == null) return "usage: start ID [now]";
                    if (Live(def.id) != null) return def.id + " is already running";
                    if (!Claim(def.id, out var why)) return $"{def.id} refused: {why}";
                    // A third word "now" skips the countdown. The lease is claimed here as well,
                    // just like a scheduled start.
                    var started = Begin(def, by, args.Length > 2 && args[2] == "now");
                    result = "started " + started.instanceId;
                    break;
                case "stop":
                    if (def == null) return "usage: stop ID";
                    var infl = Live(def.id);
                    if (infl == null) return def.id + " is not running";
                    Cancel(infl, by);
                    result = "stopped " + infl.instanceId;
                    break;
                case "inspect":
                    if (def == null) return "usage: inspect ID";
                    // Shows the live instance if there is one, otherwise the most recently created
                    // instance of that event.
                    var last = Live(def.id)
                        ?? _state.instances.Where(x => x.eventId == def.id).OrderByDescending(x => x.createdAt).FirstOrDefault();
                    result = last == null ? def.id + ": no instance yet" :
                        $"{last.instanceId} {last.state} {last.result} wave {last.wave} sunk {last.sunk}/{last.total} boss {last.bossSunk}/{last.bossTotal} " +
                        $"left {Math.Max(0, last.endsAt - Now):0}s participants: " + string.Join(", ", last.participants.Select(p => $"{p.name} dmg {p.damage:0} kills {p.kills}{(p.rewarded ? " rewarded" : "")}"));
                    break;
                case "reset":
                    if (def == null) return "usage: reset ID";
                    var old = Live(def.id);
                    if (old != null) Cancel(old, by);
                    var sched = Schedule(def.id);
                    // Moves the next automatic start one full interval away and clears the
                    // cooldown, so a cancel does not delay it further.
                    if (sched != null) { sched.nextAt = Now + def.intervalMinutes * 60; sched.cooldownUntil = 0; }
                    result = $"{def.id} reset (next automatic start in {def.intervalMinutes:0} min)";
                    break;
                case "reload":
                    // A parse failure keeps the old definitions and reports the error. New
                    // definitions get schedules, but running instances keep using their definition
                    // objects by id.
                    try { LoadDefinitions(); }
                    catch (Exception e) { return "reload failed: " + e.Message; }
                    foreach (var d in _defs.Values) if (Schedule(d.id) == null) _state.schedule.Add(new EventSchedule { eventId = d.id, nextAt = Now + d.firstDelayMinutes * 60 });
                    result = $"reloaded {_defs.Count} definitions: {string.Join(", ", _defs.Keys)}";
                    break;
                case "announce":
                    // Free text to every captain on the map, bypassing events entirely.
                    var text = line.Trim().Length > 9 ? line.Trim().Substring(9).Trim() : "";
                    if (text.Length == 0) return "usage: announce TEXT";
                    // Long announcements are cut to 160 characters.
                    if (text.Length > 160) text = text.Substring(0, 160);
                    Broadcast(new EventNotice { kind = "announce", eventId = "", instanceId = "", name = "Harbour master", text = text, state = "Notice" });
                    result = "announced";
                    break;
                case "restart":
                    // A restart announced with a countdown and reminders instead of a surprise stop.
                    int seconds = 60;
                    // With no argument the countdown is 60 seconds. Any argument must be an
                    // integer from 5 to 600.
                    if (arg != null && (!int.TryParse(arg, out seconds) || seconds < 5 || seconds > 600)) return "usage: restart SECONDS (5..600)";
                    _restartAt = Now + seconds; s_restartAt = _restartAt;
                    // Over 30 s gives reminders at 30 s and 10 s, over 10 s gives one at 10 s, and
                    // shorter countdowns give none.
                    _restartReminders = seconds > 30 ? 2 : seconds > 10 ? 1 : 0;
                    Broadcast(RestartNotice());
                    result = $"restart in {seconds}s announced";
                    break;
                case "disable": case "enable":
                    if (def == null) return "usage: " + cmd + " ID";
                    // Changes only the in-memory definition. A reload, or reading the definitions
                    // from file again, restores the configured value.
                    def.enabled = cmd == "enable"; // session-only knob; tuning lives in events.json
                    result = def.id + " " + cmd + "d";
                    break;
                default:
                    return $"unknown command '{cmd}' (list, start, stop, inspect, reset, enable, disable, announce, restart, reload, maps, validate, npc)";
            }
            // Set for every successful command, including read-only ones like list and inspect.
            _dirty = true;
            Debug.Log($"[SeeFight3D] Events command by {by}: {line} → {result.Replace('\n', ';')}");
            return result;
        }

        /// <summary>
        /// The admin cannon hand-out: N of EVERY cannon type into an online captain's stockpile, recorded as
        /// <c>admin:&lt;operator&gt;</c>. The captain is found by name or uid.
        /// </summary>
        static string CannonCommand(string[] a, string by)
        {
            // Needs "grant", a captain and an integer count from 1 to 10000.
            if (a.Length < 4 || a[1].ToLowerInvariant() != "grant" || !int.TryParse(a[3], out int n) || n < 1 || n > 10000)
                return "usage: cannon grant CAPTAIN N (N of every cannon type, 1..10000)";
            string who = a[2];
            // Matches the first online captain whose name or uid equals the argument, ignoring
            // case.
            var target = CaptainRegistry.All.FirstOrDefault(c => c.Profile != null &&
                (string.Equals(c.Profile.name, who, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(c.Profile.uid, who, StringComparison.OrdinalIgnoreCase)));
            if (target?.Ship == null) return "no captain '" + who + "' online on this map";
            var added = target.Ship.ServerGrantCannons(n, "admin:" + by);
            Debug.Log($"[SeeFight3D] Cannon grant by {by}: {n} each -> {target.Profile.name}: {added}");
            // A successful reply starts with "ok ". The text after those three characters is
            // reported as the number of cannon types.
            if (!added.StartsWith("ok")) return "failed: " + added;
            return $"granted {n} of each of {added.Substring(3)} cannon types to {target.Profile.name}";
        }

        /// <summary>
        /// The admin crew hand-out: list the available crew, or grant a catalogued crew member to an online captain's ship,
        /// recorded as <c>admin:&lt;operator&gt;</c>.
        /// </summary>
        static string CrewCommand(string[] a, string by)
        {
            // Lists only catalogued crew marked available.
            if (a.Length >= 2 && a[1].ToLowerInvariant() == "list")
                return string.Join("\n", CrewCatalog.All.Where(d => d.available).Select(d => $"{d.id}  {d.name} {d.level}  {(d.Timed ? "timed" : "permanent")}"));
            if (a.Length < 4 || a[1].ToLowerInvariant() != "grant")
                return "usage: crew list | crew grant CAPTAIN CREW_ID [DAYS]";
            string who = a[2];
            var target = CaptainRegistry.All.FirstOrDefault(c => c.Profile != null &&
                (string.Equals(c.Profile.name, who, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(c.Profile.uid, who, StringComparison.OrdinalIgnoreCase)));
            if (target?.Ship == null) return "no captain '" + who + "' online on this map";
            // Seven days by default. The days are mentioned in the reply only for timed crew.
            int days = 7;
            if (a.Length > 4 && (!int.TryParse(a[4], out days) || days < 1 || days > 90)) return "usage: DAYS 1..90";
            var def = CrewCatalog.Get(a[3]);
            if (def == null || !def.available) return "unknown or not-yet-available crew '" + a[3] + "' (crew list)";
            var result = target.Ship.ServerGrantCrew(def.id, days, "admin:" + by);
            Debug.Log($"[SeeFight3D] Crew grant by {by}: {def.id} x{days}d -> {target.Profile.name}: {result}");
            return result == "ok" ? $"granted {def.name} {def.level} to {target.Profile.name}{(def.Timed ? $" (+{days} days)" : "")}" : "failed: " + result;
        }

        /// <summary>
        /// The ranking console surface: `rank rules` shows the renown rules in force; `rank run` starts the daily ranking
        /// for the connected captains; `rank set KEY VALUE` changes a rule and saves it (RankCatalog.SaveRules); `rank adjust`
        /// is the named manual renown correction; `rank scar` changes a captain's scars; `rank show` inspects a captain.
        /// </summary>
        static string RankCommand(string[] a, string by)
        {
            var rules = RankCatalog.Rules;
            // A bare "rank" shows the rules.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "rules";
            if (sub == "rules")
                return $"renown: pvp {rules.pvp} (x{rules.pvpRepeatFactor} per repeat of the same victim within {rules.pvpRepeatWindowMinutes} min, none after {rules.pvpRepeatMax}), quest {rules.quest}, glitter {rules.treasure}, event reward {rules.eventReward}, boss {rules.boss}; NPC ships: their own renown (NpcCatalog)";
            if (sub == "run")
            {
                if (CaptainRegistry.Instance == null) return "no captain registry";
                CaptainRegistry.Instance.RequestRankRun(msg => Debug.Log($"[SeeFight3D] Rank run by {by}: {msg}"));
                return "daily pirate ranking started (captains here get it with their next save)";
            }
            if (sub == "set")
            {
                if (a.Length < 4) return "usage: rank set KEY VALUE";
                // Parsed with the invariant culture, so a decimal point works the same on every
                // machine. Values outside 0..100000 are refused.
                if (!float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) || v < 0 || v > 100000)
                    return "usage: VALUE 0..100000";
                switch (a[2])
                {
                    // The renown amounts are stored as long, so fractional values are truncated.
                    case "pvp": rules.pvp = (long)v; break;
                    case "quest": rules.quest = (long)v; break;
                    case "treasure": rules.treasure = (long)v; break;
                    case "eventReward": rules.eventReward = (long)v; break;
                    case "boss": rules.boss = (long)v; break;
                    case "pvpRepeatWindowMinutes": rules.pvpRepeatWindowMinutes = v; break;
                    // The repeat factor is a multiplier applied per repeat, so it is capped at 1.
                    case "pvpRepeatFactor": if (v > 1) return "usage: pvpRepeatFactor 0..1"; rules.pvpRepeatFactor = v; break;
                    case "pvpRepeatMax": rules.pvpRepeatMax = (int)v; break;
                    default: return "unknown key '" + a[2] + "' (rank rules)";
                }
                RankCatalog.SaveRules();
                Debug.Log($"[SeeFight3D] Rank rule {a[2]} = {v} by {by}");
                return $"{a[2]} = {v} (saved to ranking.json; this map server)";
            }
            // The remaining subcommands all need a captain who is online on this map.
            if (a.Length < 3) return "usage: rank rules | rank run | rank set KEY VALUE | rank adjust CAPTAIN +/-N [REASON] | rank scar CAPTAIN +/-N | rank show CAPTAIN";
            var cap = CaptainRegistry.All.FirstOrDefault(c => c.Profile != null && (string.Equals(c.Profile.name, a[2], StringComparison.OrdinalIgnoreCase) || string.Equals(c.Profile.uid, a[2], StringComparison.OrdinalIgnoreCase)));
            if (cap?.Ship == null) return "no captain '" + a[2] + "' online on this map";
            var p = cap.Profile;
            if (sub == "show")
            {
                return $"{p.name} ({p.uid}): {p.renown:N0} renown, rank {RankCatalog.RankOf(p)} {RankCatalog.Name(RankCatalog.RankOf(p))} ({p.rankPoints:N0} points), highest {p.highestRank}, streak {p.loginStreak}, scars {p.scars}, events this week {p.eventsWeek}, promotions {p.rankHistory?.Count ?? 0}; sinks NPC {p.sinksNpc} / captains {p.sinksPvp} / creatures {p.monsterSinks} / bosses {p.bossSinks}, boardings {p.boardings}, glitters {p.treasures}, quests {p.questsCompleted}, events {p.eventsWon}";
            }
            if (sub == "scar")
            {
                if (a.Length < 4 || !int.TryParse(a[3], out int d) || d == 0 || Math.Abs(d) > 20) return "usage: rank scar CAPTAIN +/-N";
                int before = p.scars;
                // Scars stay within 0..20. The reply shows the resulting factor 1 - 0.05 × scars;
                // for example, 4 scars gives 0.80.
                p.scars = Mathf.Clamp(p.scars + d, 0, 20);
                cap.Ledger("rank_scar", $"scars:{before}->{p.scars},by:{by}");
                return $"{p.name}: scars {before} -> {p.scars} (D = {Mathf.Max(0f, 1f - 0.05f * p.scars):0.00} from the next daily ranking)";
            }
            if (sub == "adjust")
            {
                // The change must be non-zero and at most ten million either way. Words after the
                // amount become the reason.
                if (a.Length < 4 || !long.TryParse(a[3], out long d) || d == 0 || Math.Abs(d) > 10000000) return "usage: rank adjust CAPTAIN +/-N [REASON]";
                string reason = a.Length > 4 ? string.Join(" ", a.Skip(4)) : "admin correction";
                return cap.Ship.ServerAdjustRenown(d, reason, by);
            }
            return "usage: rank rules | rank set KEY VALUE | rank adjust CAPTAIN +/-N [REASON] | rank show CAPTAIN";
        }

        void PollInbox()
        {
            // Each *.cmd file is one batch. Files are handled in the order the directory listing
            // returns them.
            foreach (var file in Directory.GetFiles(Path.Combine(_dir, "inbox"), "*.cmd"))
            {
                string text;
                // The file is deleted right after reading, so a batch runs at most once. If
                // reading or deleting fails, the file is skipped this time.
                try { text = File.ReadAllText(file); File.Delete(file); } catch { continue; } // another reader may race us; first one wins
                var result = new StringBuilder();
                foreach (var line in text.Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    // Each non-blank line is echoed with "> " and followed by its result, all
                    // attributed to "inbox".
                    result.AppendLine("> " + line.Trim()).AppendLine(Command(line, "inbox"));
                }
                // The result file shares the command file's name with a .result extension,
                // overwriting any earlier result of the same name.
                File.WriteAllText(Path.Combine(_dir, "outbox", Path.GetFileNameWithoutExtension(file) + ".result"), result.ToString());
            }
        }

        /// <summary>
        /// Returns null for empty text, so such announcements carry no banner or chat text.
        /// </summary>
        static string Fill(string text, float seconds) => string.IsNullOrEmpty(text) ? null : text.Replace("{s}", Mathf.RoundToInt(seconds).ToString());

        EventNotice Notice(string kind, EventInstance inst, string text = null)
        {
            // A missing definition leaves def null. Every field then falls back to the instance's
            // own data or to zero.
            _defs.TryGetValue(inst.eventId, out var def);
            string zone = def != null && def.zones.Length > 0 ? string.Join(" + ", def.zones) : "";
            // Beacon at the staging area of the first spawn definition.
            var first = def != null && def.spawns.Length > 0 ? def.spawns[0] : null;
            var region = first != null ? SeaWorld.Regions.FirstOrDefault(r => r.code == first.zone) : null;
            var beacon = region != null ? region.offset + new Vector3(first.x, 0, first.z) : Vector3.zero;
            // The total matches ObjectiveDone: the target count, every spawn, or the boss spawns
            // for sink_boss and unknown objectives.
            int total = def == null ? 0
                : def.objective == "sink_count" ? Mathf.Max(1, def.objectiveCount)
                : def.objective == "sink_all" ? def.spawns.Sum(s => s.count)
                : def.spawns.Where(s => s.boss).Sum(s => s.count);
            // Progress is boss sinks for sink_boss and all sinks otherwise. An unknown objective
            // therefore reports all sinks against a boss total.
            int progress = def == null ? 0 : def.objective == "sink_boss" ? inst.bossSunk : inst.sunk;
            // Starting shows the countdown left, Active the time to the deadline, and Ending or
            // finished states show zero.
            double left = inst.state == EventState.Starting && def != null ? inst.stateSince + def.startingSeconds - Now
                : inst.state == EventState.Active ? inst.endsAt - Now : 0;
            return new EventNotice
            {
                kind = kind, eventId = inst.eventId, instanceId = inst.instanceId, name = def != null ? def.name : inst.eventId, text = text,
                zone = zone, state = inst.state.ToString(), secondsLeft = (float)Math.Max(0, left), progress = progress, total = total,
                x = beacon.x, z = beacon.z, objective = def != null ? def.objective : ""
            };
        }

        /// <summary>
        /// Officer chatter to the captains near a map (not a broadcast to everyone logged in - patrols are local news).
        /// The zone code is a region prefix; captains on neighbouring same-major regions count as hearing distance.
        /// </summary>
        public static void AnnounceNear(string zoneCode, string name, string text)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) return;
            // Captains within two map majors of the zone hear the message. For example, zone "5-2"
            // reaches regions numbered 3 to 7.
            int major = MapMajor(zoneCode);
            var targets = new List<ulong>();
            foreach (var c in net.ConnectedClientsList)
            {
                if (c.PlayerObject == null) continue;
                var region = SeaWorld.ZoneAt(c.PlayerObject.transform.position);
                // Players with no player object, or outside every region, are skipped.
                if (region != null && Mathf.Abs(MapMajor(region.code) - major) <= 2) targets.Add(c.ClientId);
            }
            Debug.Log($"[SeeFight3D] Announce near {zoneCode} to {targets.Count} captain(s): {text}");
            if (targets.Count == 0) return;
            var json = JsonUtility.ToJson(new EventNotice { kind = "announce", eventId = "", instanceId = "", name = name, text = text, zone = zoneCode, state = "Notice" });
            // Capacity starts at twice the string length plus 16, and can grow up to 64 KiB.
            using var writer = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 65536);
            writer.WriteValueSafe(json);
            net.CustomMessagingManager.SendNamedMessage(Channel, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        /// <summary>
        /// Parses the number before the first dash: "12-3" gives 12. A null or empty code, a
        /// leading dash, no dash or a non-numeric prefix all give 0.
        /// </summary>
        public static int MapMajor(string code) { int d = string.IsNullOrEmpty(code) ? -1 : code.IndexOf('-'); return d > 0 && int.TryParse(code.Substring(0, d), out var v) ? v : 0; }

        // Every notice goes to all captains; announcements also go to the chat as system lines.
        void Broadcast(EventNotice n)
        {
            // Plain chat-log lines for everything that is actually an announcement (start/wave/success/fail/cancel), so the
            // captains see the same thing the HUD banner showed - the HUD banner is transient by design.
            if (!string.IsNullOrEmpty(n.text) && n.kind != "progress")
                ChatService.ServerSystem(string.IsNullOrEmpty(n.name) ? n.text : n.name + ": " + n.text);
            // The chat line above is sent even when no client is connected. Only the network
            // packet depends on the checks below.
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) return;
            // With no connected clients there is no one to receive the packet, so serialising it
            // is skipped.
            if (net.ConnectedClientsIds.Count == 0) return; // nobody is listening
            var json = JsonUtility.ToJson(n);
            using var writer = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 65536);
            writer.WriteValueSafe(json);
            // Reliable, fragmented and sequenced, so large notices arrive whole and in order.
            net.CustomMessagingManager.SendNamedMessageToAll(Channel, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>True during the five minutes after an announced restart time has passed (process-static).</summary>
        public static bool RestartDue => s_restartAt > 0 && Now >= s_restartAt && Now < s_restartAt + 300;

        /// <summary>
        /// secondsLeft is recalculated each time, so each reminder shows the current countdown.
        /// </summary>
        EventNotice RestartNotice() => new EventNotice { kind = "restart", eventId = "", instanceId = "", name = "Harbour master", state = "Notice",
            secondsLeft = (float)Math.Max(0, _restartAt - Now), text = "The sea server restarts for an update. Your progress is saved; you rejoin automatically." };

        void RestartReminders()
        {
            if (_restartAt <= 0) return;
            var left = _restartAt - Now;
            // Two minutes after the announced time has passed, the pending restart is forgotten
            // and no more reminders are sent.
            if (left < -120) { _restartAt = 0; return; } // restart failed or was cancelled and the process survived
            // Each threshold fires once, because the counter drops below the value that matched.
            if ((_restartReminders == 2 && left <= 30) || (_restartReminders == 1 && left <= 10)) { _restartReminders--; Broadcast(RestartNotice()); }
        }

        /// <summary>Late joiners get a snapshot of everything live, instead of believing the sea is quiet.</summary>
        void SendSnapshotTo(ulong clientId)
        {
            var net = NetworkManager.Singleton;
            // Client id 0 is the server's own id in Netcode, so it gets no snapshot.
            if (net == null || !net.IsServer || clientId == 0) return;
            var snapshots = LiveInstances.Select(inst => Notice("snapshot", inst)).ToList();
            if (ExtraSnapshots != null) snapshots.AddRange(ExtraSnapshots());
            // A restart still counting down is included, so a late joiner sees it.
            if (_restartAt > Now) snapshots.Add(RestartNotice()); // a captain who connects mid-countdown sees it
            foreach (var n in snapshots)
            {
                var json = JsonUtility.ToJson(n);
                using var writer = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 65536);
                writer.WriteValueSafe(json);
                // Snapshots go only to the new client, one named message per notice.
                net.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        public OpsEvent[] OpsEvents()
        {
            var list = new List<OpsEvent>();
            // The twelve most recently created instances, live or finished.
            foreach (var i in _state.instances.OrderByDescending(x => x.createdAt).Take(12))
            {
                _defs.TryGetValue(i.eventId, out var def);
                // Reuses Notice only to get the same secondsLeft the captains see.
                var n = Notice("progress", i);
                list.Add(new OpsEvent
                {
                    instanceId = i.instanceId, eventId = i.eventId, name = def != null ? def.name : i.eventId, state = i.state.ToString(),
                    result = i.result, zones = def != null ? string.Join(" + ", def.zones) : "", objective = def != null ? def.objective : "",
                    startedBy = i.startedBy, createdAt = i.createdAt, activeAt = i.activeAt, endsAt = i.endsAt, secondsLeft = n.secondsLeft,
                    wave = i.wave, sunk = i.sunk, total = i.total, bossSunk = i.bossSunk, bossTotal = i.bossTotal,
                    npcsAlive = _npcs.Count(x => x.Value.inst == i && x.Key != null && !x.Key.IsSunk), participants = i.participants.Count,
                    top = i.participants.OrderByDescending(p => p.damage).Take(5).Select(p => $"{p.name}  {p.damage:0} dmg  {p.kills} kills{(p.rewarded ? "  rewarded" : "")}").ToArray()
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Remaining times are clamped at zero. A definition without a schedule reports zero for
        /// both.
        /// </summary>
        public OpsEventDef[] OpsDefinitions() => _defs.Values.Select(d =>
        {
            var s = Schedule(d.id);
            return new OpsEventDef { id = d.id, name = d.name, description = d.description,
                zones = string.Join(" + ", d.zones),
                objective = d.objective,
                enabled = d.enabled, nextIn = (float)Math.Max(0, (s?.nextAt ?? 0) - Now), cooldownIn = (float)Math.Max(0, (s?.cooldownUntil ?? 0) - Now),
                intervalMinutes = d.intervalMinutes, durationSeconds = d.durationSeconds };
        }).ToArray();
    }
}
