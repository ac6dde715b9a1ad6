using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // Map servers (verify, save, heartbeat, ranking) and the rank and Hall of Fame pages.
    public sealed partial class ProfileService
    {
        /// <summary>Rows per Hall of Fame page, as many as the ledger's Hall card shows.</summary>
        const int HallPerPage = 8;

        /// <summary>
        /// A map server admits a player: the session's profile, and a save lease on it for that
        /// server. A lease another server still holds asks the server to retry.
        /// </summary>
        ProfileResponse Verify(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            if (_leases.TryGetValue(uid, out var l) && l.server != r.server && Fresh(l.at))
                return new ProfileResponse { retry = true, error = "Signed in elsewhere: your captain is still aboard another sea." };
            _leases[uid] = (r.server, DateTime.UtcNow);
            // A session in use stays alive.
            _store.SaveSession(Sha256Hex(r.token), uid);
            var p = ProfileOf(uid);
            PirateRanking.CountLogin(p);
            p.lastLoginUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _ranking.ApplyTo(p);
            _hall.SetName(uid, p.name);
            Persist(p);
            return new ProfileResponse { ok = true, uid = uid, name = p.name, profile = p };
        }

        /// <summary>
        /// Stores a map server's copy of a profile with its ledger lines, stamped with the current
        /// ranking; "release" ends the server's lease.
        /// </summary>
        ProfileResponse Save(ProfileRequest r)
        {
            var p = r.profile;
            if (p == null || string.IsNullOrEmpty(p.uid) || !_byUid.ContainsKey(p.uid)) return Fail("Unknown captain.");
            if (_leases.TryGetValue(p.uid, out var l) && l.server != r.server && Fresh(l.at)) return Fail("not your lease");
            AppendLedger(p.uid, r.server, r.ledger);
            _ranking.ApplyTo(p);
            _hall.SetTotals(p);
            Persist(p);
            if (r.release) _leases.Remove(p.uid);
            else _leases[p.uid] = (r.server, DateTime.UtcNow);
            return new ProfileResponse { ok = true, pirateRank = p.pirateRank };
        }

        void AppendLedger(string uid, string server, LedgerEntry[] entries)
        {
            if (entries == null || entries.Length == 0) return;
            var fresh = new List<LedgerEntry>();
            var lines = new List<LedgerLine>();
            var batch = new HashSet<string>();
            foreach (var e in entries)
            {
                if (e == null) continue;
                // A resent save carries lines already written: the key tells them apart.
                if (!string.IsNullOrEmpty(e.key) && (_ledgerKeys.ContainsKey(e.key) || !batch.Add(e.key))) continue;
                if (string.IsNullOrEmpty(e.uid)) e.uid = uid;
                if (string.IsNullOrEmpty(e.server)) e.server = server;
                lines.Add(new LedgerLine(JsonUtility.ToJson(e), e.uid, e.key, e.atUnixMs));
                fresh.Add(e);
            }
            foreach (var k in _store.AppendLedger(lines)) _ledgerKeys[k] = DateTime.UtcNow;
            foreach (var e in fresh)
            {
                var d = HallOfFame.PeriodDelta(e);
                if (d != null) _hall.Apply(e.uid, d, e.atUnixMs);
            }
        }

        ProfileResponse Heartbeat(ProfileRequest r)
        {
            if (r.port <= 0) return Fail("no port");
            _live[r.port] = (new LiveServer { map = r.server, port = r.port, players = r.players, cap = r.cap }, DateTime.UtcNow);
            return Ok();
        }

        /// <summary>Servers heard from in the last 15 s (three missed heartbeats).</summary>
        ProfileResponse Realms()
        {
            var now = DateTime.UtcNow;
            var list = new List<LiveServer>();
            foreach (var kv in _live.OrderBy(kv => kv.Key))
            {
                var age = (float)(now - kv.Value.at).TotalSeconds;
                if (age >= 15f) continue;
                var s = kv.Value.s;
                list.Add(new LiveServer { map = s.map, port = s.port, players = s.players, cap = s.cap, age = age });
            }
            return new ProfileResponse { ok = true, servers = list.ToArray() };
        }

        /// <summary>Ranks every captain, stamps and stores the profiles whose rank moved, and reports.</summary>
        string RunRanking()
        {
            _ranking.Run(_profiles.Values);
            int changed = 0;
            foreach (var p in _profiles.Values)
                if (_ranking.ApplyTo(p)) { _store.SaveProfile(p.uid, JsonUtility.ToJson(p)); changed++; }
            FileProfileStore.WriteAtomic(RankingPath, _ranking.Json());
            return $"pirate ranking {_ranking.Day}: {_profiles.Count} captains ranked, {changed} profiles changed";
        }

        ProfileResponse RankMe(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(_ranking.Info(ProfileOf(uid))) };
        }

        /// <summary>One Hall of Fame page of captains, or of guilds (release) summed over their members.</summary>
        ProfileResponse Hall(ProfileRequest r)
        {
            var uid = SessionUid(r.token);
            if (uid == null) return Fail(SignInFirst);
            var cat = string.IsNullOrEmpty(r.hallCategory) ? "xp" : r.hallCategory;
            var period = string.IsNullOrEmpty(r.hallPeriod) ? "all" : r.hallPeriod;
            var search = (r.line ?? "").Trim();
            HallPage page;
            if (r.release) page = GuildHall(cat, period, r.hallPage, search, uid);
            else
            {
                // Page 0 is "my page"; "day" is read by the Hall as the last 24 hours.
                int at = r.hallPage > 0 ? r.hallPage : search.Length > 0 ? 1 : Math.Max(1, _hall.PageOf(cat, period, uid, HallPerPage));
                page = _hall.Query(cat, period, at, HallPerPage, search, uid);
                foreach (var row in page.rows.Append(page.me))
                    if (row != null) row.rank = _ranking.Get(row.uid)?.rank ?? 0;
            }
            return new ProfileResponse { ok = true, state = JsonUtility.ToJson(page) };
        }

        /// <summary>Guild rows: uid is the guild id, the name carries the tag, rank is the member count.</summary>
        HallPage GuildHall(string cat, string period, int page, string search, string uid)
        {
            var per = _hall.Totals(cat, period);
            var rows = _guilds.Values.Select(g => new HallRow
                {
                    uid = g.id, name = $"[{g.tag}] {g.name}", rank = g.members.Count,
                    score = g.members.Sum(m => per.TryGetValue(m.uid, out var v) ? v : 0),
                })
                .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < rows.Count; i++) rows[i].position = i + 1;
            var mine = GuildOf(uid);
            var me = mine == null ? null : rows.FirstOrDefault(x => x.uid == mine.id)
                ?? new HallRow { uid = mine.id, name = $"[{mine.tag}] {mine.name}", rank = mine.members.Count };
            if (search.Length > 0) rows = rows.Where(x => x.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            int pages = Math.Max(1, (rows.Count + HallPerPage - 1) / HallPerPage);
            if (page <= 0) page = search.Length == 0 && me != null && me.position > 0 ? (me.position - 1) / HallPerPage + 1 : 1;
            page = Math.Clamp(page, 1, pages);
            return new HallPage
            {
                category = cat, period = period, page = page, pages = pages, total = rows.Count, me = me,
                rows = rows.Skip((page - 1) * HallPerPage).Take(HallPerPage).ToArray(),
            };
        }
    }
}
