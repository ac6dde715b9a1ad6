using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// The profile service behind every account, save, guild, ranking and event hub request. Per
    /// TCP connection one JSON <see cref="ProfileRequest"/> line comes in and one
    /// <see cref="ProfileResponse"/> line goes out. Map servers prove themselves with the shared
    /// secret, players with a session token. Every request runs under one lock, so the store, the
    /// ops hub and the caches only ever see one request at a time.
    /// </summary>
    public sealed partial class ProfileService
    {
        const int MaxLine = 8 << 20;
        /// <summary>A save lease not renewed by a verify or save for this long is up for grabs.</summary>
        const int LeaseSeconds = 90;
        /// <summary>Bumping this replays the ledger into the Hall's period buckets on the next start.</summary>
        const int HallVersion = 1;

        readonly string _dataDir;
        readonly int _port;
        readonly string _secret;
        readonly IProfileStore _store;
        readonly object _gate = new object();
        readonly OpsHub _hub;
        readonly HallOfFame _hall = new HallOfFame();
        readonly PirateRanking _ranking = new PirateRanking();
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        readonly Dictionary<string, ProfileData> _profiles = new Dictionary<string, ProfileData>();
        readonly Dictionary<string, (string server, DateTime at)> _leases = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<int, (LiveServer s, DateTime at)> _live = new Dictionary<int, (LiveServer, DateTime)>();
        /// <summary>Ledger keys already written: a save is resent until it lands, with the same lines.</summary>
        readonly Dictionary<string, DateTime> _ledgerKeys = new Dictionary<string, DateTime>();
        TcpListener _listener;
        Timer _timer;
        DateTime _prunedAt;
        volatile bool _stopped;

        string HallPath => Path.Combine(_dataDir, "hall_of_fame.json");
        string RankingPath => Path.Combine(_dataDir, "pirate_ranking.json");

        public ProfileService(string dataDir, int port, string secret, IProfileStore store)
        {
            _dataDir = Path.GetFullPath(dataDir);
            _port = port;
            _secret = secret;
            _store = store;
            Directory.CreateDirectory(_dataDir);
            // The config folder sits beside the data folder, as for mongo.local.json.
            _hub = new OpsHub(_dataDir, Path.Combine(Directory.GetParent(_dataDir)?.FullName ?? _dataDir, "config"));
        }

        /// <summary>Binds the port (throws when it cannot), loads the data and starts answering.</summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            lock (_gate) Load();
            _timer = new Timer(_ => Tick(), null, 1000, 5000);
            new Thread(AcceptLoop) { IsBackground = true, Name = "ProfileService" }.Start();
            Debug.Log($"[SeeFight3D] Profile service on port {_port} ({_store.Name}): {_accounts.accounts.Count} accounts, {_guilds.Count} guilds");
        }

        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            _timer?.Dispose();
            try { _listener?.Stop(); } catch { }
            lock (_gate)
            {
                try
                {
                    FileProfileStore.WriteAtomic(HallPath, _hall.Json());
                    FileProfileStore.WriteAtomic(RankingPath, _ranking.Json());
                }
                catch (Exception e) { Debug.LogWarning("[SeeFight3D] Profile service: final save failed: " + e.Message); }
            }
        }

        /// <summary>Lower-case hex SHA-256 of the certificate's DER bytes: the realm's TLS pin.</summary>
        public static string CertSha256(X509Certificate cert)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(cert.GetRawCertData())).ToLowerInvariant();
        }

        void Load()
        {
            // The saved Hall first: the profiles' totals and names, newer than its last save, go over it.
            _hall.Load(ReadFile(HallPath));
            LoadAccounts();
            foreach (var a in _accounts.accounts)
            {
                var p = Parse<ProfileData>(_store.LoadProfile(a.uid), a.uid);
                if (p == null) continue;
                _profiles[a.uid] = p;
                _hall.SetTotals(p);
            }
            foreach (var json in _store.LoadGuilds())
            {
                var g = Parse<Guild>(json, "a guild");
                if (g != null && !string.IsNullOrEmpty(g.id)) _guilds[g.id] = g;
            }
            _ranking.Load(ReadFile(RankingPath));
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Two months of ledger cover the current and the previous month bucket.
            if (_hall.Rebuilt < HallVersion)
                _hall.RebuildPeriods(_store.LedgerSince(now - 62L * 86400000), HallVersion);
            foreach (var e in _store.LedgerSince(now - 86400000))
                if (!string.IsNullOrEmpty(e.key)) _ledgerKeys[e.key] = DateTime.UtcNow;
        }

        /// <summary>One stored record; an unreadable one is skipped with a warning rather than stopping the service.</summary>
        static T Parse<T>(string json, string what) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception e) { Debug.LogWarning($"[SeeFight3D] Profile service: {what} unreadable: {e.Message}"); return null; }
        }

        static string ReadFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        /// <summary>Every 5 s: the hourly ranking, the Hall's save, and ageing of leases, servers and keys.</summary>
        void Tick()
        {
            lock (_gate)
            {
                if (_stopped) return;
                try
                {
                    if (_ranking.Day != PirateRanking.Today) RunRanking();
                    if (_hall.SaveDue((float)_clock.Elapsed.TotalSeconds)) FileProfileStore.WriteAtomic(HallPath, _hall.Json());
                    var now = DateTime.UtcNow;
                    if ((now - _prunedAt).TotalMinutes < 1) return;
                    _prunedAt = now;
                    foreach (var k in _leases.Where(kv => !Fresh(kv.Value.at)).Select(kv => kv.Key).ToList()) _leases.Remove(k);
                    foreach (var k in _live.Where(kv => (now - kv.Value.at).TotalMinutes > 10).Select(kv => kv.Key).ToList()) _live.Remove(k);
                    foreach (var k in _ledgerKeys.Where(kv => (now - kv.Value).TotalDays > 1).Select(kv => kv.Key).ToList()) _ledgerKeys.Remove(k);
                }
                catch (Exception e) { Debug.LogWarning("[SeeFight3D] Profile service housekeeping: " + e.Message); }
            }
        }

        static bool Fresh(DateTime at) => (DateTime.UtcNow - at).TotalSeconds < LeaseSeconds;

        // ---- the wire ----

        void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch (ObjectDisposedException) { return; }
                catch (Exception) { if (_stopped) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = 10000;
                    c.SendTimeout = 10000;
                    var s = c.GetStream();
                    var line = ReadLine(s);
                    if (line == null) return;
                    ProfileRequest req = null;
                    try { req = JsonUtility.FromJson<ProfileRequest>(line); } catch { }
                    string reply;
                    // The reply is written out under the lock: it may hold cached profiles and
                    // guilds that another request would otherwise change mid-serialisation.
                    lock (_gate)
                    {
                        ProfileResponse r;
                        try { r = req == null ? Fail("Bad request.") : Handle(req); }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"[SeeFight3D] Profile service: {req?.op} failed: {e}");
                            r = Fail("Profile service error: " + e.Message);
                        }
                        reply = JsonUtility.ToJson(r) + "\n";
                    }
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    s.Write(bytes, 0, bytes.Length);
                    s.Flush();
                }
                catch (Exception e) { Debug.LogWarning("[SeeFight3D] Profile service connection: " + e.Message); }
            }
        }

        /// <summary>One UTF-8 line, or null on an empty or oversized request.</summary>
        static string ReadLine(Stream s)
        {
            var buf = new MemoryStream();
            var chunk = new byte[8192];
            while (true)
            {
                int n = s.Read(chunk, 0, chunk.Length);
                if (n <= 0) break;
                int nl = Array.IndexOf(chunk, (byte)'\n', 0, n);
                buf.Write(chunk, 0, nl >= 0 ? nl : n);
                if (nl >= 0) break;
                if (buf.Length > MaxLine) return null;
            }
            return buf.Length == 0 ? null : Encoding.UTF8.GetString(buf.GetBuffer(), 0, (int)buf.Length).TrimEnd('\r');
        }

        ProfileResponse Handle(ProfileRequest r)
        {
            switch (r.op)
            {
                case "register": return Register(r);
                case "login": return Login(r);
                case "resume": return Resume(r);
                case "forget": return Forget(r);
                case "guest": return Guest(r);
                case "settings_load": return SettingsLoad(r);
                case "settings_save": return SettingsSave(r);
                case "realms": return Realms();
                case "rank_me": return RankMe(r);
                case "hall": return Hall(r);
                // An operator's requests carry the ops secret (config/ops.local.json), not the map servers' one.
                case "ops_state": return _hub.OpsTrusted(r) ? _hub.State() : Fail("Wrong or missing ops secret.");
                case "ops_queue": return _hub.OpsTrusted(r) ? _hub.Queue(r) : Fail("Wrong or missing ops secret.");
            }
            if (r.op != null && r.op.StartsWith("guild_") && r.op != "guild_claim" && r.op != "guild_deposit" && r.op != "guild_spend")
                return GuildOp(r);
            // Everything below is a map server's request.
            if (!ServerTrusted(r)) return Fail("This server is not trusted by the profile service (wrong or missing secret).");
            switch (r.op)
            {
                case "verify": return Verify(r);
                case "save": return Save(r);
                case "heartbeat": return Heartbeat(r);
                case "rank_run": return new ProfileResponse { ok = true, state = RunRanking() };
                case "guilds_for": return GuildsFor(r);
                case "guild_claim": return GuildClaim(r);
                case "guild_deposit": return GuildDeposit(r);
                case "guild_spend": return GuildSpend(r);
                case "event_load": return _hub.Load(r);
                case "event_store": return _hub.Store(r);
                case "event_claim": return _hub.Claim(r);
                case "ops_snapshot": return _hub.Snapshot(r);
            }
            return Fail("Unknown request: " + r.op);
        }

        static ProfileResponse Fail(string error) => new ProfileResponse { ok = false, error = error };
        static ProfileResponse Ok() => new ProfileResponse { ok = true };

        bool ServerTrusted(ProfileRequest r) =>
            !string.IsNullOrEmpty(_secret) && r.secret != null &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(r.secret), Encoding.UTF8.GetBytes(_secret));

        static string Sha256Hex(string s) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        static string NewToken()
        {
            var b = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        void Persist(ProfileData p)
        {
            _profiles[p.uid] = p;
            _store.SaveProfile(p.uid, JsonUtility.ToJson(p));
        }
    }
}
