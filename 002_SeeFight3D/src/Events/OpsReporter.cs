/*
 * Collects health and activity data on a batch-mode server, posts it as a JSON snapshot through
 * ProfileClient, and runs the console commands that come back in the reply. Update measures frame
 * time, FPS and process CPU over 2-second windows and tracks which zone each captain is in to
 * produce feed lines. It calls Send once the poll interval has passed or command results are
 * waiting. The HTTP continuation queues its handling onto _main, and LateUpdate drains that queue
 * on the main thread, where Run executes commands and stages results for the next send. Log
 * messages from any thread are counted, and recent error lines are folded into a short list under
 * _errLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Combat;
using SeeFight3D.World.Maps;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.Events
{
    public sealed class OpsReporter : MonoBehaviour
    {
        /// <summary>
        /// A random 12-hex-character id created once per process and sent in each request and
        /// snapshot; a restarted process gets a different value.
        /// </summary>
        public static readonly string ProcessInstance = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Set only by Ensure; the static entry points return quietly while it is null.
        /// </summary>
        static OpsReporter _instance;
        int _seq;
        /// <summary>
        /// Rolling activity feed; Feed caps it at 60 entries by dropping the oldest.
        /// </summary>
        readonly List<OpsFeed> _feed = new List<OpsFeed>();
        /// <summary>
        /// Command results waiting to be reported; while this is non-empty, Update sends without
        /// waiting for the interval, and a failed send puts the results back.
        /// </summary>
        readonly List<OpsCommand> _results = new List<OpsCommand>();
        /// <summary>
        /// Last zone code seen for each profile uid, compared by TrackZones to detect moves;
        /// _nameOf maps client ids to display names for the disconnect message.
        /// </summary>
        readonly Dictionary<string, string> _zoneOf = new Dictionary<string, string>();
        readonly Dictionary<ulong, string> _nameOf = new Dictionary<ulong, string>();
        bool _busy, _hooked;
        /// <summary>
        /// Seconds between sends; after each successful reply it is replaced by the server's
        /// pollMs, clamped to 0.2–5 s.
        /// </summary>
        float _t, _interval = 2f;
        float _fpsT, _uptime0;
        int _frames, _stalls;
        /// <summary>
        /// The 16 ms average and 60 fps defaults are reported until the first 2-second window
        /// completes.
        /// </summary>
        float _frameMax, _frameMaxWin, _frameAvg = 16f;
        TimeSpan _cpu0;
        float _cpuT0, _cpu, _fps = 60f;
        int _errors, _warnings;

        /// <summary>
        /// Up to 10 distinct error first lines, each with a repeat count and last-seen time,
        /// ordered from least to most recently seen.
        /// </summary>
        readonly List<(string line, int count, string at)> _lastErrors = new List<(string, int, string)>();
        readonly object _errLock = new object();
        readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();
        /// <summary>
        /// Ids of commands already executed, so a command delivered in more than one reply runs
        /// only once.
        /// </summary>
        readonly HashSet<int> _ran = new HashSet<int>();
        string _secret;

        /// <summary>
        /// Returns null unless the reporter exists and this process is the server; unlike Send, it
        /// leaves _results in place.
        /// </summary>
        public static OpsSnapshot Snapshot()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (_instance == null || nm == null || !nm.IsServer) return null;
            // Preview copy: recent feed, no command staging, nothing drained.
            var s = _instance.Build(nm);
            // Keeps only the newest 20 entries: with 60 entries it skips 40, and with fewer than
            // 20 it returns all of them.
            s.feed = _instance._feed.Skip(Math.Max(0, _instance._feed.Count - 20)).ToArray();
            return s;
        }

        public static void Feed(string kind, string text)
        {
            if (_instance == null) return;
            // Sequence numbers rise by one per entry and are never reset; the timestamp is UTC in
            // HH:mm:ss form.
            var entry = new OpsFeed { seq = ++_instance._seq, utc = System.DateTime.UtcNow.ToString("HH:mm:ss"), kind = kind, text = text };
            _instance._feed.Add(entry);
            if (_instance._feed.Count > 60) _instance._feed.RemoveAt(0);
        }

        public static void Ensure()
        {
            // The reporter is created only in batch mode and only once; DontDestroyOnLoad keeps it
            // alive across scene loads.
            if (_instance != null || !Application.isBatchMode) return;
            var go = new GameObject("OpsReporter");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<OpsReporter>();
        }

        void Start()
        {
            _uptime0 = Time.realtimeSinceStartup;
            // The secret is read once here and attached to every ops_snapshot request.
            _secret = ProfileArgs.ReadSecret();
            // This handler can run on any thread. Warnings are only counted, other non-error types
            // are ignored, and each error is reduced to its first line, capped at 220 characters.
            Application.logMessageReceivedThreaded += (msg, st, type) =>
            {
                if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) { if (type == LogType.Warning) _warnings++; return; }
                _errors++;
                var line = (msg ?? "").Split('\n')[0];
                if (line.Length > 220) line = line.Substring(0, 220);
                lock (_errLock)
                {
                    // A repeated line is removed and re-added with count+1 and a fresh time, which
                    // moves it to the end; a new line is appended, and the oldest entry is dropped
                    // past 10.
                    var i = _lastErrors.FindIndex(e => e.line == line);
                    if (i >= 0) { var e = _lastErrors[i]; _lastErrors.RemoveAt(i); _lastErrors.Add((line, e.count + 1, DateTime.UtcNow.ToString("HH:mm:ss"))); }
                    else { _lastErrors.Add((line, 1, DateTime.UtcNow.ToString("HH:mm:ss"))); if (_lastErrors.Count > 10) _lastErrors.RemoveAt(0); }
                }
            };
            var p = Process.GetCurrentProcess();
            // Baseline CPU time and wall time for the first CPU measurement window.
            _cpu0 = p.TotalProcessorTime; _cpuT0 = Time.realtimeSinceStartup;
        }

        void Update()
        {
            _frames++;
            float ms = Time.unscaledDeltaTime * 1000f;
            if (ms > _frameMax) _frameMax = ms;
            // A frame over 100 ms counts as a stall only once 20 s have passed since Start, so
            // loading hitches are not counted.
            if (ms > 100f && Time.realtimeSinceStartup - _uptime0 > 20f) _stalls++; // only counted after boot
            _fpsT += Time.unscaledDeltaTime;
            if (_fpsT >= 2f)
            {
                // Example: 120 frames in 2.0 s gives an average of 2000/120 ≈ 16.7 ms and 60 fps;
                // _frameMaxWin holds the worst frame of that window.
                _frameAvg = _fpsT * 1000f / Mathf.Max(1, _frames);
                _frameMaxWin = _frameMax; _frameMax = 0f;
                _fps = _frames / _fpsT; _frames = 0; _fpsT = 0f;
                var p = Process.GetCurrentProcess();
                float dt = Time.realtimeSinceStartup - _cpuT0;
                // CPU percent is CPU seconds used divided by wall seconds, times 100; for example,
                // 1.5 s over 2 s gives 75. Because process time sums all threads, the value can
                // exceed 100.
                if (dt > 0.1f) _cpu = (float)((p.TotalProcessorTime - _cpu0).TotalSeconds / dt * 100.0);
                _cpu0 = p.TotalProcessorTime; _cpuT0 = Time.realtimeSinceStartup;
            }
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // Connection callbacks are attached once, on the first frame this process is the
            // server.
            if (!_hooked)
            {
                _hooked = true;
                nm.OnClientConnectedCallback += id => Feed("join", $"client {id} connected");
                // Uses the name TrackZones recorded for the client, falling back to "client <id>".
                nm.OnClientDisconnectCallback += id => Feed("leave", (_nameOf.TryGetValue(id, out var nm2) ? nm2 : "client " + id) + " left");
            }
            TrackZones();
            _t += Time.unscaledDeltaTime;
            // A send happens when the interval has elapsed or results are pending. While a request
            // is in flight nothing is sent and _t keeps accumulating.
            if (_t < _interval && _results.Count == 0) return;
            if (_busy) return;
            _t = 0f;
            Send(nm);
        }

        /// <summary>
        /// A profile seen for the first time produces an "aboard" join line, and a later zone
        /// change produces a "map" line; "?" stands for a position outside every zone. Captains
        /// without a profile or ship are skipped.
        /// </summary>
        void TrackZones()
        {
            foreach (var c in CaptainRegistry.All)
            {
                if (c.Profile == null || c.Ship == null) continue;
                _nameOf[c.ClientId] = c.Profile.name;
                var z = SeaWorld.ZoneAt(c.Ship.transform.position);
                var code = z != null ? z.code : "?";
                if (_zoneOf.TryGetValue(c.Profile.uid, out var prev))
                {
                    if (prev != code) Feed("map", c.Profile.name + " sailed " + prev + " → " + code);
                }
                else Feed("join", c.Profile.name + " is aboard in " + code);
                _zoneOf[c.Profile.uid] = code;
            }
        }

        void Send(NetworkManager nm)
        {
            var snap = Build(nm);
            // Results are moved out before the request, so anything Run adds meanwhile is kept
            // separate from this batch.
            var results = _results.ToArray();
            _results.Clear();
            var req = new ProfileRequest { op = "ops_snapshot", secret = _secret, server = MapSession.CurrentMapId, port = (MapSession.Current != null ? MapSession.Current.port : 7777) + RealmCatalog.PortOffset, instance = ProcessInstance, snapshot = JsonUtility.ToJson(snap), results = results };
            _busy = true;
            ProfileClient.Send(req, 2500).ContinueWith(t =>
            {
                _main.Enqueue(() =>
                {
                    _busy = false;
                    var r = t.IsCompletedSuccessfully ? t.Result : null;
                    // On a faulted task or a reply without ok, the batch is re-queued, which
                    // forces another send on the next Update, and the interval is reset to 2 s.
                    if (r == null || !r.ok) { _results.AddRange(results); _interval = 2f; return; } // couldn't land: retry
                    // For example, pollMs 500 gives 0.5 s and 10000 gives 5 s; 0 or a negative
                    // value falls back to 2 s.
                    _interval = r.pollMs > 0 ? Mathf.Clamp(r.pollMs / 1000f, 0.2f, 5f) : 2f;
                    if (r.commands != null) foreach (var c in r.commands) Run(c);
                });
            });
        }

        // HTTP callbacks come off the ThreadPool; Unity API and command execution belong on the
        // main thread.
        void LateUpdate()
        {
            while (_main.TryDequeue(out var fn)) fn();
        }

        void Run(OpsCommand c)
        {
            if (!_ran.Add(c.id)) return; // already ran
            // Past 2000 ids the set is cleared but keeps the current id, so only older ids could
            // run again.
            if (_ran.Count > 2000) { _ran.Clear(); _ran.Add(c.id); }
            string result;
            // Commands go through EventManager tagged "monitor:" plus the issuer; an exception
            // becomes a "failed: …" result instead of propagating.
            try { result = EventManager.Instance != null ? EventManager.Instance.Command(c.line, "monitor:" + c.by) : "events not running"; }
            catch (Exception e) { result = "failed: " + e.Message; }
            Feed("command", $"#{c.id} {c.by}: {c.line} → {result.Split('\n')[0]}");
            // The status is taken from the text, so any result beginning with "failed", including
            // ones returned by Command itself, is reported as failed.
            _results.Add(new OpsCommand { id = c.id, result = result, status = result.StartsWith("failed") ? "failed" : "done" });
        }

        string[] LastErrors()
        {
            // Each entry is formatted as "time ×count line".
            lock (_errLock) return _lastErrors.Select(e => $"{e.at} ×{e.count} {e.line}").ToArray();
        }

        OpsSnapshot Build(NetworkManager nm)
        {
            var nt = nm.NetworkConfig.NetworkTransport;
            // A player status is "joining" with no ship, "sunk" when the hull reports sunk, and
            // "sailing" otherwise. Without a zone the map is "harbour", and ping stays -1 when the
            // transport throws.
            var players = new List<OpsPlayer>();
            foreach (var c in CaptainRegistry.All)
            {
                if (c.Profile == null) continue;
                var p = c.Profile;
                var hull = c.Ship != null ? c.Ship.GetComponent<ShipHullHealth>() : null;
                var pos = c.Ship != null ? c.Ship.transform.position : Vector3.zero;
                var z = c.Ship != null ? SeaWorld.ZoneAt(pos) : null;
                float ping = -1f; try { ping = (float)nt.GetCurrentRtt(c.ClientId); } catch { }
                players.Add(new OpsPlayer
                {
                    uid = p.uid, account = p.uid, name = p.name, clientId = (int)c.ClientId,
                    ship = string.IsNullOrEmpty(p.activeDesign) ? "The Elite" : p.activeDesign,
                    level = p.level, eliteLevel = p.eliteLevel, rank = RankCatalog.Name(RankCatalog.RankOf(p)),
                    hp = hull != null ? hull.Hp : 0f, maxHp = hull != null ? hull.MaxHp : 0f,
                    map = z != null ? z.code : "harbour", x = pos.x, z = pos.z, ping = ping,
                    status = c.Ship == null ? "joining" : hull != null && hull.IsSunk ? "sunk" : "sailing"
                });
            }
            var ev = EventManager.Instance;
            var events = ev != null ? ev.OpsEvents() : new OpsEvent[0];
            // NPC snapshots feed both the per-map summary and the health count, which excludes
            // sunk NPCs.
            var npcs = WorldInspector.SnapshotNpcs();
            var pa = players.ToArray();
            return new OpsSnapshot
            {
                utc = System.DateTime.UtcNow.ToString("o"),
                server = new OpsHealth
                {
                    map = MapSession.CurrentMapId,
                    port = (MapSession.Current != null ? MapSession.Current.port : 7777) + RealmCatalog.PortOffset,
                    realm = ev != null ? ev.Realm : "",
                    instance = ProcessInstance,
                    uptime = Time.realtimeSinceStartup - _uptime0,
                    fps = _fps, cpu = _cpu,
                    ramMb = Mathf.Max((float)Process.GetCurrentProcess().PrivateMemorySize64, (float)UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong()) / 1048576f,
                    tickRate = (int)nm.NetworkConfig.TickRate,
                    clients = nm.ConnectedClientsIds.Count,
                    objects = nm.SpawnManager.SpawnedObjectsList.Count,
                    errors = _errors, warnings = _warnings,
                    status = _fps < 30f ? "degraded" : "ok",
                    version = Application.version,
                    frameMsAvg = _frameAvg, frameMsMax = _frameMaxWin, stalls = _stalls,
                    npcs = npcs.Count(n => !n.sunk),
                    lastErrors = LastErrors()
                },
                players = pa,
                events = events,
                maps = WorldInspector.SnapshotMaps(pa, npcs, events),
                npcs = npcs,
                validation = WorldInspector.Validation,
                definitions = ev != null ? ev.OpsDefinitions() : new OpsEventDef[0],
                feed = _feed.ToArray(),
                jolly = JollyRogerDay.Ops()
            };
        }
    }
}
