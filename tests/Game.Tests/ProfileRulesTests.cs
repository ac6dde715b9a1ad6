/*
 * Unit tests for the rules under the profile service and the map server's captain jobs, each built
 * from plain objects with no network: hall-of-fame period deltas, rebuilds, paging and search;
 * ranking points, rank bands and login streaks; save migrations; file store expiry and ledger
 * reads; guild rights and payout fee; and the connection approval gate. Only the store tests touch
 * disk, under a per-instance temporary folder removed on Dispose. The ledger lines from
 * SortieLines feed both hall tests, so their order and wording are what those expectations are
 * counted from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The rules the profile service and the map server's captain jobs rest on, class by class.</summary>
    public sealed class ProfileRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; Dispose
        /// swallows failures so a leftover or locked file cannot fail the run.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "sf3d-rules-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Static, so it is read once and every test shares one timestamp; the ledger test places
        /// its lines relative to it.
        /// </summary>
        static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The ledger lines a captain's server writes for one sortie, as CaptainProfile words them.</summary>
        static List<LedgerEntry> SortieLines(string uid)
        {
            var c = new Captain { Profile = new ProfileData { uid = uid } };
            // The flush turns these tallies into one ledger line and the eight Ledger calls add
            // one each, giving the nine lines the period test lines up against.
            c.Hall("damage", 750); c.Hall("monster_sinks"); c.Hall("xp", 100); c.Hall("quests", 1);
            c.FlushTally();
            // Sinks and boards are reported over two lines each; only the line carrying xp is
            // counted as the sinking in the period deltas.
            c.Ledger("sink", "xp:+100,gold:+50");
            c.Ledger("sink", "pearls:+3");
            c.Ledger("quest", "q1:accept");
            c.Ledger("quest", "q1:done,pearls:+5");
            c.Ledger("pvp_sink", "victim:SF-2,repeat:0,renown:+10");
            c.Ledger("renown", "renown:+10");
            c.Ledger("board", "npc:Sloop,gold:+5,pearls:+1");
            c.Ledger("board", "xp:+40,gold:+5");
            return c.PendingLedger;
        }

        [Fact]
        public void PeriodDeltaCountsEachLineOnce()
        {
            // A null marks a line with nothing a period counts: the pearls-only sink line, the
            // quest accept and the first board line. The flush line keeps only damage and
            // monster_sinks, since xp and quests come from the sink, board and quest-done lines.
            var want = new[] { "damage:750,monster_sinks:1", "xp:100,npc_sinks:1,sinkings:1", null, null, "quests:1",
                "player_sinks:1,sinkings:1", "renown:10", null, "xp:40,npc_sinks:1,sinkings:1,boardings:1" };
            // Position i of the expected array matches line i of SortieLines.
            Assert.Equal(want, SortieLines("SF-1").Select(HallOfFame.PeriodDelta).ToArray());
        }

        [Fact]
        public void RebuildMatchesLiveApplyAndKeepsAllRows()
        {
            var hall = new HallOfFame();
            hall.SetTotals(new ProfileData { uid = "SF-1", name = "Anne", xp = 900, questsCompleted = 4 });
            var lines = SortieLines("SF-1");
            // Live path: each line's delta is applied at the line's own time.
            foreach (var l in lines) hall.Apply(l.uid, HallOfFame.PeriodDelta(l), l.atUnixMs);
            string Snapshot() => string.Join(";", new[] { "xp", "sinkings", "quests", "damage" }.SelectMany(cat =>
                new[] { "week", "month", "hour24", "all" }.Select(per => $"{cat}/{per}={hall.Totals(cat, per).GetValueOrDefault("SF-1")}")));
            var live = Snapshot();
            // 100 from the sink line plus 40 from the second board line.
            Assert.Contains("xp/week=140;", live);
            // The monster sink, the player sink and the board each add one.
            Assert.Contains("sinkings/hour24=3;", live);
            // The all-time column comes from SetTotals, not from the ledger sum.
            Assert.Contains("xp/all=900;", live);
            hall.RebuildPeriods(lines, 1);
            hall.RebuildPeriods(lines, 1);   // a replay clears the periods first: never doubles them
            Assert.Equal(live, Snapshot());
            // The second rebuild with the same argument leaves the count at 1.
            Assert.Equal(1, hall.Rebuilt);
            // Saved and loaded into a hall that already holds the snapshot rows: merged, not doubled, and not rebuilt again.
            var again = new HallOfFame();
            again.SetTotals(new ProfileData { uid = "SF-1", name = "Anne", xp = 900, questsCompleted = 4 });
            again.Load(hall.Json());
            // The rebuild count travels in the saved JSON.
            Assert.Equal(1, again.Rebuilt);
            // 140 rather than 280 and 900 rather than 1800: the loaded rows merge with the ones
            // already set.
            Assert.Equal(140, again.Totals("xp", "week")["SF-1"]);
            Assert.Equal(900, again.Totals("xp", "all")["SF-1"]);
        }

        [Fact]
        public void QueryRanksPagesSearchesAndFindsMyPage()
        {
            var hall = new HallOfFame();
            // Three at 500: the earlier snapshot first, then by uid.
            hall.SetTotals(new ProfileData { uid = "b", name = "Bess", xp = 500, lastLoginUnix = 200 });
            hall.SetTotals(new ProfileData { uid = "a", name = "Abe", xp = 500, lastLoginUnix = 200 });
            hall.SetTotals(new ProfileData { uid = "c", name = "Cal", xp = 500, lastLoginUnix = 100 });
            // U1 to U9 score 390 down to 310, placing them at positions 4 to 12.
            for (int i = 1; i <= 9; i++) hall.SetTotals(new ProfileData { uid = "U" + i, name = "Cap" + i, xp = 400 - i * 10 });
            hall.SetTotals(new ProfileData { uid = "z", name = "Zero" });
            var p = hall.Query("xp", "all", 1, 3, null, "z");   // 3 per page is raised to the floor of 5
            // Twelve ranked rows, so "z" with no score is not counted; at five per page that is
            // three pages.
            Assert.Equal((3, 12, 5), (p.pages, p.total, p.rows.Length));
            Assert.Equal(new[] { "c", "a", "b" }, p.rows.Take(3).Select(r => r.uid));
            // An unranked captain gets position 0 and score 0 but still has a name in "me".
            Assert.Equal((0, "Zero", 0L), (p.me.position, p.me.name, p.me.score));
            var last = hall.Query("xp", "all", 99, 5, null, null);
            // Page 99 is clamped to the last page, which holds positions 11 and 12.
            Assert.Equal(3, last.page);
            Assert.Equal(new[] { 11, 12 }, last.rows.Select(r => r.position));
            // The search is trimmed and matched without regard to case against the name Cap5.
            var found = hall.Query("xp", "all", 1, 5, " cap5 ", "U5");
            // The row keeps its position from the full ranking, while total and pages count only
            // the matches.
            Assert.Equal(8, Assert.Single(found.rows).position);
            Assert.Equal((1, 1), (found.total, found.pages));
            Assert.Equal(8, found.me.position);
            // Position 8 at five per page falls on page 2; an unranked captain gives 0.
            Assert.Equal(2, hall.PageOf("xp", "all", "U5", 5));
            Assert.Equal(0, hall.PageOf("xp", "all", "z", 5));
            // Nothing was applied for any week, so that table is empty.
            Assert.Empty(hall.Query("xp", "week", 1, 5, null, null).rows);
        }

        [Fact]
        public void RankingOrdersByPointsThenAgeAndBandsTheRanks()
        {
            ProfileData Cap(string uid, long created, long xp, int scars = 0) =>
                new ProfileData { uid = uid, createdUnix = created, xp = xp, level = 2, loginStreak = 10, scars = scars };
            var top = Cap("D", 400, 20000, 4);
            // The current week's key makes these five events count for D.
            top.eventsWeek = 5; top.eventsWeekKey = HallOfFame.WeekKey(DateTime.UtcNow);
            var stale = Cap("E", 500, 10000);
            stale.eventsWeek = 5; stale.eventsWeekKey = "w1999-01";   // another week's events do not count
            var all = new[] { Cap("A", 200, 10000), Cap("B", 100, 10000), Cap("C", 50, 10000, 20), top, stale };
            var r = new PirateRanking();
            r.Run(all);
            // i=(xp/1000)/2, level term 2 + events + grade 1/5, boosters 3, karma 1-0.05*scars, streak 10/10.
            var got = all.Select(p => r.Get(p.uid)).OrderBy(e => e.position).Select(e => (e.uid, e.points, e.rank));
            // The three on 33 points are ordered oldest first by createdUnix (100, 200, 500), yet
            // get different rank bands. E's stale events leave it level with A. C's 20 scars give
            // karma 1 - 0.05 * 20 = 0, so 0 points.
            Assert.Equal(new[] { ("D", 173L, RankCatalog.MaxRank), ("B", 33L, 11), ("A", 33L, 7), ("E", 33L, 4), ("C", 0L, 1) }, got);
            var info = r.Info(all[0]);
            // The cutoffs are the points held at each band: 173 for the top rank, 33 for rank 7.
            Assert.Equal((5, 173L, 33L), (info.captains, info.cutoffs[RankCatalog.MaxRank], info.cutoffs[7]));
        }

        [Fact]
        public void ApplyToStampsRankAndHighestOnlyRises()
        {
            var me = new ProfileData { uid = "SF-1", xp = 10000, level = 2, loginStreak = 3 };
            var r = new PirateRanking();
            r.Run(new[] { me });
            // True means the profile changed; alone, the captain holds the top rank.
            Assert.True(r.ApplyTo(me));
            Assert.Equal((RankCatalog.MaxRank, RankCatalog.MaxRank), (me.pirateRank, me.highestRank));
            // Same run, same ranks: nothing to write, so false.
            Assert.False(r.ApplyTo(me));
            // A second captain with more xp pushes this one down.
            r.Run(new[] { me, new ProfileData { uid = "SF-2", xp = 90000, level = 2, loginStreak = 3 } });
            Assert.True(r.ApplyTo(me));
            Assert.True(me.pirateRank < RankCatalog.MaxRank);
            // The current rank fell but the highest reached is kept.
            Assert.Equal(RankCatalog.MaxRank, me.highestRank);
            // One history entry after both the rise and the fall.
            Assert.Single(me.rankHistory);
            // False for a uid the last Run did not see.
            Assert.False(r.ApplyTo(new ProfileData { uid = "SF-9", pirateRank = 4 }));
        }

        [Fact]
        public void LoginStreakCountsOncePerDayAndResetsOnAGap()
        {
            // Whole days since the epoch; the cast drops the fraction.
            long today = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalDays;
            var p = new ProfileData { lastLoginDay = today - 1, loginStreak = 4 };
            PirateRanking.CountLogin(p);
            // A second login on the same day leaves the streak at 5.
            PirateRanking.CountLogin(p);
            Assert.Equal((5, today), (p.loginStreak, p.lastLoginDay));
            p = new ProfileData { lastLoginDay = today - 1, loginStreak = 999 };
            PirateRanking.CountLogin(p);
            // A streak already at 999 does not rise.
            Assert.Equal(999, p.loginStreak);
            p = new ProfileData { lastLoginDay = today - 2, loginStreak = 40 };
            PirateRanking.CountLogin(p);
            // A missed day starts the count over at 1.
            Assert.Equal(1, p.loginStreak);
        }

        [Fact]
        public void MigrationUpgradesAnOldSaveOnceAndLeavesNewOnesAlone()
        {
            var p = new ProfileData { eliteDecks = 12, goldDecks = 5, activeDesign = "elite_redredemption", questId = "gone", questProgress = 7 };
            // The duplicate and the unknown entry go, and so does the spike design.
            p.designs.AddRange(new[] { "elite_spike14", "elite_blacksails", "elite_blacksails", "bogus" });
            p.hold.Add(new ItemStack { id = "round_shot", count = 50 });
            p.hold.Add(new ItemStack { id = "repair_kit", count = 3 });
            p.hold.Add(new ItemStack { id = "harpoon_copper", count = 20 });
            ProfileMigrations.Apply(p);
            Assert.Equal(ProfileMigrations.Current, p.version);
            Assert.Equal(new[] { "elite_blacksails" }, p.designs);
            // The old active design maps to elite_1.
            Assert.Equal("elite_1", p.activeDesign);   // elite_26 is not reached at elite level 0
            Assert.Equal((8, 0), (p.eliteDecks, p.goldDecks));
            // The first two items are removed and the harpoon count goes from 20 to 200.
            Assert.Equal((0L, 0L, 200L), (p.Count("round_shot"), p.Count("repair_kit"), p.Count("harpoon_copper")));
            Assert.Equal(("", 0, 1), (p.questId, p.questProgress, p.level));
            p.SetCount("harpoon_copper", 5);
            // The version is now Current, so the one-time steps do not run again and the hand-set
            // 5 survives.
            ProfileMigrations.Apply(p);
            Assert.Equal(5, p.Count("harpoon_copper"));

            // With the points for elite level 14 the old design maps to elite_14.
            var elite = new ProfileData { activeDesign = "elite_spike14", elitePoints = EconomyCatalog.ElpFor(14) };
            ProfileMigrations.Apply(elite);
            Assert.Equal("elite_14", elite.activeDesign);

            var fresh = StarterProfile.Create("SF-000001", "Anne");
            var before = JsonUtility.ToJson(fresh);
            ProfileMigrations.Apply(fresh);   // what the server does on every join
            // Identical JSON shows a starter profile is already at Current and needs no change.
            Assert.Equal(before, JsonUtility.ToJson(fresh));
            Assert.Equal(200, fresh.Count("harpoon_copper"));
        }

        [Fact]
        public void StoreExpiresSessionsAfterThreeDaysAndRememberedLoginsAfterThirty()
        {
            var store = new FileProfileStore(_dir);
            Assert.Null(store.LoadSession("nope"));
            store.SaveSession("s1", "SF-1");
            Assert.Equal("SF-1", store.LoadSession("s1"));
            var session = Path.Combine(_dir, "sessions", "s1.txt");
            // Age is read from the file's last write time; four days is past the session limit,
            // and the stale file is deleted on read.
            File.SetLastWriteTimeUtc(session, DateTime.UtcNow.AddDays(-4));
            Assert.Null(store.LoadSession("s1"));
            Assert.False(File.Exists(session));
            store.SaveRemember("r1", "SF-1|dev1");
            var remember = Path.Combine(_dir, "remember", "r1.txt");
            File.SetLastWriteTimeUtc(remember, DateTime.UtcNow.AddDays(-10));
            // Ten days is within the remembered-login limit; 31 days is past it.
            Assert.Equal("SF-1|dev1", store.LoadRemember("r1"));
            File.SetLastWriteTimeUtc(remember, DateTime.UtcNow.AddDays(-31));
            Assert.Null(store.LoadRemember("r1"));
            store.SaveRemember("r2", "SF-1|dev1");
            store.DeleteRemember("r2");
            Assert.Null(store.LoadRemember("r2"));
        }

        [Fact]
        public void LedgerSinceCutsByTimeAndSkipsOtherFilesAndBadLines()
        {
            var store = new FileProfileStore(_dir);
            LedgerLine Line(string key, long at) => new LedgerLine(JsonUtility.ToJson(new LedgerEntry { uid = "SF-1", key = key, atUnixMs = at, delta = "" }), "SF-1", key, at);
            // The returned keys are distinct and leave out the empty key, yet both k1 lines and
            // the empty-key line are written, as the final read shows.
            var keys = store.AppendLedger(new[] { Line("k1", Now), Line("k1", Now), Line("", Now), Line("old", Now - 3600_000) });
            Assert.Equal(new[] { "k1", "old" }, keys.OrderBy(k => k));
            var ledger = Path.Combine(_dir, "ledger");
            // GetFiles()[0] relies on the append having made exactly one file; the two lines added
            // here are not valid entries and are skipped on read.
            File.AppendAllText(Directory.GetFiles(ledger)[0], "x\nnot json\n");
            // A recent line in a file named for a long-past day is skipped, as is one in a file
            // whose name is not a day.
            File.WriteAllText(Path.Combine(ledger, "2000-01-01.jsonl"), Line("ancient", Now).Json + "\n");
            File.WriteAllText(Path.Combine(ledger, "notes.jsonl"), Line("notes", Now).Json + "\n");
            // The "old" line is an hour back, past the one-minute cut.
            Assert.Equal(new[] { "", "k1", "k1" }, store.LedgerSince(Now - 60_000).Select(e => e.key).OrderBy(k => k));
        }

        [Fact]
        public void GuildRightsByRoleAndPayoutFee()
        {
            var g = new Guild();
            foreach (var (uid, role) in new[] { ("L", "leader"), ("O", "officer"), ("M", "member"), ("P", "applicant") })
                g.members.Add(new GuildMember { uid = uid, role = role });
            Assert.True(g.Can("L", GuildRight.All));
            // Officers hold these three rights but not payout or rank management.
            Assert.True(g.Can("O", GuildRight.Kick | GuildRight.Applications | GuildRight.BuildTowers));
            Assert.False(g.Can("O", GuildRight.Kick | GuildRight.Payout));   // every asked bit must be held
            Assert.False(g.Can("O", GuildRight.ManageRanks));
            Assert.False(g.Can("M", GuildRight.Announce));
            Assert.False(g.Can("P", GuildRight.EditInfo));
            // An unknown uid fails even when no right is asked for.
            Assert.False(g.Can("X", GuildRight.None));
            g.memberRights = (int)GuildRight.Announce;
            // memberRights widens what plain members may do.
            Assert.True(g.Can("M", GuildRight.Announce));
            // Consistent with keeping 90% and rounding the net down: 15 gives 13 rather than 13.5,
            // and 1 gives 0.
            Assert.Equal((900L, 13L, 0L), (Guild.PayoutNet(1000), Guild.PayoutNet(15), Guild.PayoutNet(1)));
        }

        [Fact]
        public void ApprovalGateAdmitsTheHostAndRefusesBadPayloadsAtOnce()
        {
            var nm = new GameObject("nm-rules").AddComponent<NetworkManager>();
            CaptainRegistry.Install(nm);
            NetworkManager.ConnectionApprovalResponse Ask(ulong id, byte[] payload)
            {
                var resp = new NetworkManager.ConnectionApprovalResponse();
                nm.ConnectionApprovalCallback(new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, resp);
                // Every answer here is decided at once, without waiting on the profile service.
                Assert.False(resp.Pending);
                return resp;
            }
            // Client id 0 is the host: approved with no payload and registered as SF-HOST.
            Assert.True(Ask(0, null).Approved);
            Assert.Equal("SF-HOST", CaptainRegistry.Get(0).Profile.uid);
            // An oversize payload is refused before it is read as a token.
            Assert.False(Ask(7, new byte[257]).Approved);
            foreach (var token in new[] { "", "|harbour", new string('t', 129) })
                Assert.Equal("Sign in first.", Ask(7, System.Text.Encoding.UTF8.GetBytes(token)).Reason);
            // A refused client is never registered.
            Assert.Null(CaptainRegistry.Get(7));
        }
    }
}
