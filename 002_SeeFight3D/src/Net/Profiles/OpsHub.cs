using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // Cross-server admin commands + the realm-shared event state.
    // Lives INSIDE the profile service, which is the one process every
    // game server already talks to over TCP: a monitor reaching any one
    // server can reach any other (or all of them) through it.
    //
    //   agent (in each server process)            service                monitor
    //   ----------------------------------------  -------------------    -------
    //   ops-snapshot every 2 s -----------------> registry + lastSnapshot
    //   <---- { id, port, line } commands <------ queue, handed back
    //   executes, posts the result with the next
    //   snapshot, done ------------------------->                         stops polling
    //   ops-event-claim (before spawning) -------> one claim per
    //                                              realm+event, one
    //                                              process wins
    //   ops-event-store (building/reveal coords) -> one file per realm
    public sealed class OpsHub
    {
        [Serializable] sealed class OpsSecretFile { public string opsSecret; }

        // The secret is a config file, not a repo file: same pattern as
        // profile.local.json, but shared between the profile service and
        // the monitor (both read/write the same file) so there is nothing
        // to hand-copy between them. Created once, never rewritten.
        public string OpsSecret { get; }

        static string LoadOrCreateSecret(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var f = JsonUtility.FromJson<OpsSecretFile>(System.IO.File.ReadAllText(path));
                    // An existing file with an empty or missing secret is treated like no file and
                    // gets overwritten with a fresh one.
                    if (f != null && !string.IsNullOrEmpty(f.opsSecret)) return f.opsSecret;
                }
                var b = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                // URL-safe base64 without padding: 32 random bytes give a 43-character secret that
                // can sit in JSON or a command line unescaped.
                var s = Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path,
                    JsonUtility.ToJson(new OpsSecretFile { opsSecret = s }, true));
                Debug.Log($"[SeeFight3D] Ops: created a new ops secret in {path}");
                return s;
            }
            catch (Exception e)
            {
                // Fail closed: without it the Ops endpoints refuse everyone.
                Debug.LogError($"[SeeFight3D] Ops: no ops secret ({e.Message}): the monitor will be refused");
                // A null secret makes OpsTrusted false for every request, including ones that send
                // no secret at all.
                return null;
            }
        }

        // Admin-only requests carry a shared secret (see Protocol.cs):
        // without it anyone over plain TCP could queue commands against
        // every server.
        public bool OpsTrusted(ProfileRequest r) =>
            !string.IsNullOrEmpty(OpsSecret) && r.secret == OpsSecret;
        readonly Dictionary<int, Srv> _servers = new Dictionary<int, Srv>();
        // realm+eventId -> owner + heartbeat: only one worker may run a
        // given event, whatever server asks (see AgentService).
        readonly Dictionary<string, Lease> _claims = new Dictionary<string, Lease>();
        readonly List<OpsCommand> _commands = new List<OpsCommand>();
        /// <summary>
        /// Command ids start at minutes since the start of 2026 times 1000, so ids issued after a
        /// service restart land above those of the previous run; before that date the Math.Max
        /// keeps the base at 1000.
        /// </summary>
        int _nextId = Math.Max(1, (int)((DateTime.UtcNow - new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes)) * 1000;
        DateTime _lastQueued = DateTime.MinValue;
        readonly string _eventsDir;

        sealed class Srv
        {
            public string map;
            public string instance;
            public string snapshot;
            public DateTime at;
        }

        sealed class Lease
        {
            public string instance;
            public DateTime at;
        }

        [Serializable]
        sealed class OpsSnapshotEvents
        {
            public OpsEventLite[] events;
        }

        [Serializable]
        sealed class OpsEventLite
        {
            public string eventId;
            public string state;
        }

        public OpsHub(string dataDir, string configDir)
        {
            _eventsDir = System.IO.Path.Combine(dataDir, "events");
            System.IO.Directory.CreateDirectory(_eventsDir);
            OpsSecret = LoadOrCreateSecret(System.IO.Path.Combine(configDir, "ops.local.json"));
        }

        static string Realm(string map, int port) => $"{map}_{port}";

        public ProfileResponse Snapshot(ProfileRequest r)
        {
            if (r.port <= 0) return new ProfileResponse { error = "no port" };
            var now = DateTime.UtcNow;
            // Each snapshot replaces the whole entry for the port, so a new process on the same
            // port takes over its slot and instance.
            _servers[r.port] = new Srv { map = r.server, instance = r.instance, snapshot = r.snapshot, at = now };
            if (r.results != null)
                foreach (var res in r.results)
                {
                    // Results for ids already trimmed away are ignored; a missing status counts as
                    // "done".
                    var cmd = _commands.FirstOrDefault(c => c.id == res.id);
                    if (cmd == null) continue;
                    cmd.result = res.result;
                    cmd.status = string.IsNullOrEmpty(res.status) ? "done" : res.status;
                    cmd.doneAt = now.ToString("o");
                }

            // Drop this server's claims for events no longer active in its
            // snapshot and refresh the ones still alive.
            var realm = Realm(r.server, r.port);
            var active = new System.Collections.Generic.HashSet<string>();
            try
            {
                // An unparseable or absent snapshot leaves the active set empty, which drops every
                // claim this instance holds in the realm.
                var env = JsonUtility.FromJson<OpsSnapshotEvents>(r.snapshot ?? "{}");
                if (env?.events != null)
                    foreach (var e in env.events)
                        if (e.state == "Starting" || e.state == "Active" || e.state == "Ending") active.Add(e.eventId);
            }
            catch { }
            // Claims held by another instance of the same realm are left alone; they expire only
            // through the 30 s timeout in Claim.
            foreach (var key in _claims.Keys.Where(k => k.StartsWith(realm + "|")).ToList())
                if (_claims[key].instance != r.instance) { }
                else if (active.Contains(key.Substring(realm.Length + 1))) _claims[key].at = now;
                else _claims.Remove(key);

            // Commands move from queued to sent once and keep being returned on every snapshot
            // until a result sets doneAt, so a lost response is redelivered.
            foreach (var c in _commands.Where(c => c.status == "queued" && c.port == r.port)) c.status = "sent";
            var pending = _commands.Where(c => c.status == "sent" && c.port == r.port && string.IsNullOrEmpty(c.doneAt)).ToArray();
            Trim();
            // Poll fast (250 ms) for 30 s after any command is queued so results come back
            // quickly, otherwise every 2 s.
            var pollMs = (DateTime.UtcNow - _lastQueued).TotalSeconds < 30 ? 250 : 2000;
            return new ProfileResponse { ok = true, commands = pending, pollMs = pollMs };
        }

        // One worker per realm runs an event; everyone else stands by.
        // A claim not refreshed for 30 s is up for grabs.
        public ProfileResponse Claim(ProfileRequest r)
        {
            var key = r.realm + "|" + r.eventId;
            var now = DateTime.UtcNow;
            // The same instance may always re-claim; another instance wins only once the lease is
            // at least 30 s old.
            if (_claims.TryGetValue(key, out var l) && l.instance != r.instance &&
                (now - l.at).TotalSeconds < 30)
                return new ProfileResponse { error = $"{r.eventId} already runs on another server process of realm {r.realm}" };
            _claims[key] = new Lease { instance = r.instance, at = now };
            return new ProfileResponse { ok = true };
        }

        // The realm's map travels with the event: a building placed or a
        // reveal coordinate picked on one server shows up everywhere.
        public ProfileResponse Store(ProfileRequest r)
        {
            // Realm becomes part of a file name, so any invalid file-name character is rejected
            // before building the path.
            if (string.IsNullOrEmpty(r.realm) || r.realm.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return new ProfileResponse { error = "bad realm" };
            var path = System.IO.Path.Combine(_eventsDir, $"shared_{r.realm}.json");
            var tmp = path + ".tmp";
            // Write to a temp file and then swap it in, so a reader never sees a half-written
            // state file; a null state stores an empty file.
            System.IO.File.WriteAllText(tmp, r.state ?? "");
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
            else System.IO.File.Move(tmp, path);
            return new ProfileResponse { ok = true };
        }

        public ProfileResponse Load(ProfileRequest r)
        {
            if (string.IsNullOrEmpty(r.realm) || r.realm.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return new ProfileResponse { error = "bad realm" };
            var path = System.IO.Path.Combine(_eventsDir, $"shared_{r.realm}.json");
            // An unknown realm is not an error: it reads as empty state.
            return new ProfileResponse { ok = true, state = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "" };
        }

        public ProfileResponse State()
        {
            var now = DateTime.UtcNow;
            var s = new OpsState
            {
                utc = now.ToString("o"),
                servers = _servers.Select(kv => new OpsServerEntry
                {
                    port = kv.Key,
                    map = kv.Value.map,
                    instance = kv.Value.instance,
                    snapshot = kv.Value.snapshot,
                    age = (float)(now - kv.Value.at).TotalSeconds,
                }).OrderBy(x => x.port).ToArray(),
                // The latest 60 commands: the Ops inbox shows what was
                // sent and what came back.
                commands = _commands.Skip(Math.Max(0, _commands.Count - 60)).ToArray(),
                claims = _claims.Select(kv => new OpsClaim
                {
                    key = kv.Key,
                    instance = kv.Value.instance,
                    age = (float)(now - kv.Value.at).TotalSeconds,
                }).ToArray(),
            };
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(s) };
        }

        public ProfileResponse Queue(ProfileRequest r)
        {
            if (string.IsNullOrWhiteSpace(r.line) || r.line.Length > 200)
                return new ProfileResponse { error = "bad command" };
            // Port 0 is the broadcast target; any other port must be a server that has sent a
            // snapshot.
            if (r.port != 0 && !_servers.ContainsKey(r.port))
                return new ProfileResponse { error = $"no server on port {r.port}" };

            var cmd = new OpsCommand
            {
                id = _nextId++,
                port = r.port,
                line = r.line.Trim(),
                by = r.by ?? "?",
                status = "queued",
                at = DateTime.UtcNow.ToString("o"),
            };
            _commands.Add(cmd);
            _lastQueued = DateTime.UtcNow;

            // Port 0 = every server this registry has seen recently.
            if (cmd.port == 0)
            {
                // Broadcast only reaches servers heard from in the last 20 s, stricter than the 10
                // min registry retention.
                var ports = _servers.Where(kv => (DateTime.UtcNow - kv.Value.at).TotalSeconds < 20)
                                    .Select(kv => kv.Key).ToList();
                if (ports.Count == 0)
                {
                    cmd.status = "failed";
                    cmd.result = "no live server";
                    return new ProfileResponse { ok = true, commands = new[] { cmd } };
                }
                foreach (var p in ports)
                    _commands.Add(new OpsCommand { id = _nextId++, port = p, line = cmd.line, by = cmd.by, status = "queued", at = cmd.at });
                cmd.status = "done";
                cmd.result = $"sent to {ports.Count} server(s): " + string.Join(", ", ports);
            }

            Debug.Log($"[SeeFight3D] Ops: command #{cmd.id} for {(cmd.port == 0 ? "all servers" : cmd.port.ToString())} by {cmd.by}: {cmd.line}");
            return new ProfileResponse { ok = true, commands = new[] { cmd } };
        }

        void Trim()
        {
            // Keeps the 400 newest commands; a sent command trimmed before its result arrives
            // stops being redelivered.
            if (_commands.Count > 400) _commands.RemoveRange(0, _commands.Count - 400);
            // Servers that stopped talking for good leave the monitor's view.
            foreach (var port in _servers.Where(kv => (DateTime.UtcNow - kv.Value.at).TotalMinutes > 10).Select(kv => kv.Key).ToList())
                _servers.Remove(port);
        }
    }
}
