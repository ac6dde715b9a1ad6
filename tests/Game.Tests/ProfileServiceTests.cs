/*
 * Runs a real ProfileService per test on a free loopback port with its own temporary data folder,
 * and drives it through ProfileClient as a game client or map server would: accounts and sessions,
 * profile leases, saves with ledger dedup, guilds, hall and rank replies, event state, the ops
 * queue and error replies. The constructor points ProfileClient at the service by rewriting the
 * process command line, which every test in the process shares; the collection attribute makes
 * xUnit run tests of that collection one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SeeFight3D.Net.Profiles;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The profile service on a free loopback port with a temporary data folder, driven through ProfileClient.</summary>
    [Collection("command line")]
    public sealed class ProfileServiceTests : IDisposable
    {
        const string Secret = "test-secret";
        readonly string _root = Path.Combine(Path.GetTempPath(), "sf3d-profile-" + Guid.NewGuid().ToString("N"));
        readonly ProfileService _svc;

        public ProfileServiceTests()
        {
            // Binding port 0 lets the OS choose a free port, which is read back and released for
            // the service to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // ProfileClient takes its endpoint from the command line (--profile host:port).
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new[] { "game", "-batchmode", "--profile", "127.0.0.1:" + port });
            var data = Path.Combine(_root, "data");
            // The service and its store share the data folder; the ops test finds
            // config/ops.local.json beside it under _root.
            _svc = new ProfileService(data, port, Secret, new FileProfileStore(data));
            _svc.Start();
        }

        public void Dispose()
        {
            // Stopped first so the service releases its files before the folder is deleted.
            _svc.Stop();
            try { Directory.Delete(_root, true); } catch { }
        }

        /// <summary>
        /// Waits up to 5000 ms for a reply.
        /// </summary>
        static ProfileResponse Send(ProfileRequest r) => ProfileClient.SendBlocking(r, 5000);
        /// <summary>
        /// Each account uses one password with remember on and device dev1, so a later resume can
        /// present the returned remember token.
        /// </summary>
        static ProfileResponse Register(string user) =>
            Send(new ProfileRequest { op = "register", user = user, pass = "hunter22", remember = true, device = "dev1" });
        static ProfileResponse Verify(string token, string server, string secret = Secret) =>
            Send(new ProfileRequest { op = "verify", secret = secret, token = token, server = server });
        /// <summary>
        /// Player calls send the session token; fill sets extra fields, which the guild ops reuse:
        /// user and pass carry the guild name and tag, line a search, and uid a guild id.
        /// </summary>
        static ProfileResponse Player(string op, string token, Action<ProfileRequest> fill = null)
        {
            var r = new ProfileRequest { op = op, token = token };
            fill?.Invoke(r);
            return Send(r);
        }
        /// <summary>
        /// Guild ops return their reply as JSON in state.
        /// </summary>
        static GuildReply State(ProfileResponse r) => JsonUtility.FromJson<GuildReply>(r.state);

        [Fact]
        public void RegisterThenLoginAndResume()
        {
            var reg = Register("Anne_Bonny");
            Assert.True(reg.ok, reg.error);
            Assert.False(string.IsNullOrEmpty(reg.token));
            Assert.Equal("Anne_Bonny", reg.name);
            // Login matches the name without regard to case and returns the same uid.
            var login = Send(new ProfileRequest { op = "login", user = "anne_bonny", pass = "hunter22" });
            Assert.True(login.ok, login.error);
            Assert.Equal(reg.uid, login.uid);
            var resume = Send(new ProfileRequest { op = "resume", user = "Anne_Bonny", rememberToken = reg.rememberToken, device = "dev1" });
            Assert.True(resume.ok, resume.error);
            // Resume hands out a new remember token each time.
            Assert.NotEqual(reg.rememberToken, resume.rememberToken);
            var guest = Send(new ProfileRequest { op = "guest", device = "dev1:default", user = "Guest" });
            Assert.True(guest.ok, guest.error);
            Assert.StartsWith("Guest-", guest.name);
        }

        [Fact]
        public void VerifyLeasesAndSecondServerIsRefused()
        {
            var reg = Register("Calico_Jack");
            // The first verify leases the profile to this server and returns it with starter gold.
            var v = Verify(reg.token, "emerald");
            Assert.True(v.ok, v.error);
            Assert.Equal(reg.uid, v.profile.uid);
            Assert.Equal(StarterProfile.Gold, v.profile.gold);
            var other = Verify(reg.token, "palmshade");
            Assert.False(other.ok);
            // A second server is refused while the lease is held, with retry set.
            Assert.True(other.retry);
            Assert.StartsWith("Signed in elsewhere", other.error);
        }

        [Fact]
        public void SaveThenVerifyReturnsSavedProfile()
        {
            var reg = Register("Mary_Read");
            var p = Verify(reg.token, "emerald").profile;
            p.gold = 12345;
            p.xp = 500;
            var entry = new LedgerEntry { atUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), uid = p.uid, reason = "sink", key = "k1", delta = "xp:+500" };
            var save = new ProfileRequest { op = "save", secret = Secret, server = "emerald", profile = p, ledger = new[] { entry, entry }, release = true };
            Assert.True(Send(save).ok);
            // The entry appears twice per save and the save is sent twice, yet one line is
            // written.
            Assert.True(Send(save).ok);   // resent: the ledger line is written once
            var lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(_root, "data", "ledger"))[0]);
            Assert.Single(lines);
            // Release freed the lease, so another server verifies and sees the saved gold.
            var again = Verify(reg.token, "palmshade");
            Assert.True(again.ok, again.error);
            Assert.Equal(12345, again.profile.gold);
            save.release = false;
            // The lease now belongs to the other server.
            Assert.Equal("not your lease", Send(save).error);
        }

        [Fact]
        public void GuildCreatedJoinedAndLeft()
        {
            var lead = Register("Blackbeard").token;
            var crew = Register("Israel_Hands").token;
            var made = Player("guild_create", lead, r => { r.user = "Queen Anne"; r.pass = "QAR"; r.release = true; });
            Assert.True(made.ok, made.error);
            Assert.Equal("leader", State(made).myRole);
            // The lower-case search finds the guild by its tag.
            var list = State(Player("guild_list", crew, r => r.line = "qar")).list;
            Assert.Single(list);
            var joined = State(Player("guild_join", crew, r => r.uid = list[0].id));
            Assert.True(joined.InGuild);
            Assert.Equal("member", joined.myRole);
            Assert.Equal(2, State(Player("guild_me", lead)).mine.members.Count);
            Assert.False(State(Player("guild_leave", crew)).InGuild);
            var mine = State(Player("guild_me", lead)).mine;
            Assert.Single(mine.members);
            // The leave is recorded in the guild log under the leaver's name.
            Assert.Contains(mine.log, l => l.kind == "member" && l.who == "Israel_Hands");
        }

        [Fact]
        public void HallAndRankReplyParse()
        {
            var reg = Register("Henry_Every");
            var p = Verify(reg.token, "emerald").profile;
            p.xp = 900;
            // No release, so the lease stays with this server.
            Assert.True(Send(new ProfileRequest { op = "save", secret = Secret, server = "emerald", profile = p }).ok);
            Player("guild_create", reg.token, r => { r.user = "Fancy Crew"; r.pass = "FC"; });
            var hall = JsonUtility.FromJson<HallPage>(Player("hall", reg.token, r => { r.hallCategory = "xp"; r.hallPeriod = "all"; }).state);
            Assert.Equal(1, hall.me.position);
            Assert.Equal(reg.uid, hall.rows[0].uid);
            var guilds = JsonUtility.FromJson<HallPage>(Player("hall", reg.token, r => { r.hallCategory = "xp"; r.hallPeriod = "all"; r.release = true; }).state);
            // With release set the reply is a guild page, tagged with the guild's tag and scoring
            // the member's 900.
            Assert.Contains("[FC]", guilds.me.name);
            Assert.Equal(900, guilds.rows[0].score);
            var rank = Player("rank_me", reg.token);
            Assert.True(rank.ok, rank.error);
            // The rank reply reflects the saved xp.
            Assert.Equal(900, JsonUtility.FromJson<RankInfo>(rank.state).xp);
        }

        [Fact]
        public void EventStateRoundTripsAndClaimIsExclusive()
        {
            var store = Send(new ProfileRequest { op = "event_store", secret = Secret, realm = "emerald_7777", state = "{\"savedAt\":42}" });
            Assert.True(store.ok, store.error);
            // State is stored and returned as the exact string, keyed by realm.
            Assert.Equal("{\"savedAt\":42}", Send(new ProfileRequest { op = "event_load", secret = Secret, realm = "emerald_7777" }).state);
            Assert.True(Send(new ProfileRequest { op = "event_claim", secret = Secret, realm = "r", eventId = "kraken", instance = "a" }).ok);
            // The first instance to claim an event in a realm holds it; the second is refused.
            Assert.False(Send(new ProfileRequest { op = "event_claim", secret = Secret, realm = "r", eventId = "kraken", instance = "b" }).ok);
        }

        [Fact]
        public void OpsQueueShowsInStateForItsPortAndWrongSecretIsRefused()
        {
            Assert.True(Send(new ProfileRequest { op = "ops_snapshot", secret = Secret, port = 7777, server = "emerald", snapshot = "{}" }).ok);
            // The service writes its own ops secret, separate from the game secret, into
            // config/ops.local.json.
            string ops = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "config", "ops.local.json")))
                .RootElement.GetProperty("opsSecret").GetString();
            // The game secret is refused for the ops queue; the ops secret is accepted.
            Assert.False(Send(new ProfileRequest { op = "ops_queue", secret = Secret, port = 7777, line = "list", by = "Ops" }).ok);
            Assert.True(Send(new ProfileRequest { op = "ops_queue", secret = ops, port = 7777, line = "list", by = "Ops" }).ok);
            var state = JsonUtility.FromJson<OpsState>(Send(new ProfileRequest { op = "ops_state", secret = ops }).state);
            Assert.Equal(7777, Assert.Single(state.servers).port);
            var cmd = Assert.Single(state.commands);
            // The snapshot registered the server port and the queued command waits there.
            Assert.Equal(("list", 7777, "queued"), (cmd.line, cmd.port, cmd.status));
        }

        [Fact]
        public void RegisterRefusesNamesTheLoginScreenRefuses()
        {
            // The same names the login screen's name check refuses (a space, a hyphen, seventeen
            // characters) are refused here.
            foreach (var name in new[] { "Anne Bonny", "Jack-Rackham", "Seventeen_Chars_X" })
                Assert.False(Register(name).ok, name);
        }

        [Fact]
        public void ErrorPaths()
        {
            var reg = Register("Ned_Low");
            // A taken name in another case is refused with a name message.
            Assert.Contains("name", Register("ned_low").error);
            Assert.Contains("password", Send(new ProfileRequest { op = "login", user = "Ned_Low", pass = "wrong!" }).error);
            Assert.StartsWith("Sign in first", Verify("no-such-token", "emerald").error);
            Assert.False(Verify(reg.token, "emerald", "bad").ok);
            // event_load without a secret is refused.
            Assert.False(Send(new ProfileRequest { op = "event_load", realm = "emerald_7777" }).ok);
            Assert.StartsWith("Sign in first", Player("guild_me", null).error);
            Assert.Equal("You are not in a guild.", Player("guild_leave", reg.token).error);
            // An unknown op is refused.
            Assert.False(Send(new ProfileRequest { op = "nonsense" }).ok);
        }
    }
}
