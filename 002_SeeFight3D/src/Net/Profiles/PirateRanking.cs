using System;
using System.Collections.Generic;
using System.Linq;
using SeeFight3D.Combat;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    // The Pirate Ranking (GDD v18 §8.4) is GLOBAL and computed here, in the one
    // process every battle already talks to: a captain sees the same rank on any
    // server, positions stay total instead of "top 200 per map", and the ~hourly
    // batch is one sort + one pass over the profiles, not a server roster merge.
    public sealed class PirateRanking
    {
        [Serializable]
        public sealed class Entry
        {
            public string uid;
            public long points;
            public int rank;       // 1..10
            public int position;   // 1 = most points
            // Breakdown kept for /ops and captain diagnostics.
            public float a, b, c, d, e;
        }

        [Serializable]
        sealed class Doc
        {
            public string day = "";       // the hour the batch ran for, yyyy-MM-dd HH:00
            public int captains;
            public List<Entry> entries = new List<Entry>();
            public long[] cutoffs = new long[RankCatalog.MaxRank + 1];
        }

        Doc _doc = new Doc();
        readonly Dictionary<string, Entry> _byUid = new Dictionary<string, Entry>();
        readonly object _lock = new object();

        public string Day { get { lock (_lock) return _doc.day; } }

        // The ranking is refreshed at least hourly (GDD v18 §8.4): the batch is
        // labelled with the current UTC hour bucket.
        public static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd HH:00");

        public void Load(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                lock (_lock)
                {
                    _doc = JsonUtility.FromJson<Doc>(json) ?? new Doc();
                    Index();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeeFight3D] Pirate ranking unreadable: {e.Message}");
            }
        }

        public string Json() { lock (_lock) return JsonUtility.ToJson(_doc); }

        void Index()
        {
            _byUid.Clear();
            foreach (var e in _doc.entries) _byUid[e.uid] = e;
        }

        public Entry Get(string uid)
        {
            lock (_lock) return uid != null && _byUid.TryGetValue(uid, out var e) ? e : null;
        }

        // One evaluation over every profile. `profiles` is the service's cache.
        public void Run(IEnumerable<ProfileData> profiles)
        {
            // One week key for the whole batch, so all profiles are scored against the same week
            // even across midnight.
            var week = HallOfFame.WeekKey(DateTime.UtcNow);
            var rows = new List<(ProfileData p, Entry e)>();
            foreach (var p in profiles)
            {
                if (p == null || string.IsNullOrEmpty(p.uid)) continue;
                var f = RankCatalog.PirateFormula(p, week);
                rows.Add((p, new Entry { uid = p.uid, points = f.p, a = f.a, b = f.b, c = f.c, d = f.d, e = f.e }));
            }
            // Deterministic ties: earlier account wins (GDD v18 §25.11).
            rows.Sort((x, y) =>
                x.e.points != y.e.points ? y.e.points.CompareTo(x.e.points)
                                         : x.p.createdUnix.CompareTo(y.p.createdUnix));
            int n = rows.Count;
            var cut = new long[RankCatalog.MaxRank + 1];
            for (int i = 0; i < n; i++)
            {
                var e = rows[i].e;
                e.position = i + 1;
                // Rank depends on the zero-based position, so the single top captain alone gets
                // MaxRank.
                e.rank = RankFor(i, n, e.points);
                // Cutoff = the lowest points of each band.
                if (cut[e.rank] == 0 || e.points < cut[e.rank]) cut[e.rank] = e.points;
            }
            lock (_lock)
            {
                // The new doc and index are swapped in under the lock so readers never see a
                // half-built ranking.
                _doc = new Doc { day = Today, captains = n, entries = rows.Select(r => r.e).ToList(), cutoffs = cut };
                Index();
            }
            Debug.Log($"[SeeFight3D] Pirate ranking {Today}: {n} captains, top {(n > 0 ? rows[0].e.points : 0):N0} points");
        }

        // GDD v18 §8.3: the top position -> 10, then the bands of SharePct from
        // 09 down to 02; the rest -> 01, and zero points is 01.
        public static int RankFor(int position0, int n, long points)
        {
            if (points <= 0 || n <= 0) return 1;
            if (position0 == 0) return RankCatalog.MaxRank;
            // Share of captains ahead of this one, e.g. position0 49 of n 1000 gives 4.9%,
            // returned by the first band whose running sum passes it.
            float pctFromTop = position0 / (float)n * 100f;
            float band = 0f;
            for (int r = RankCatalog.MaxRank - 1; r >= 2; r--)       // 09 down to 02
            {
                band += RankCatalog.SharePct[r];
                if (pctFromTop < band) return r;
            }
            return 1;
        }

        public RankInfo Info(ProfileData p)
        {
            var i = new RankInfo
            {
                xp = p != null ? p.xp : 0,
                elp = p != null ? p.elitePoints : 0,
                renown = p != null ? p.renown : 0,
                level = p != null ? p.level : 1,
                eliteLevel = p != null ? p.eliteLevel : 0,
                scars = p != null ? p.scars : 0,
                streak = p != null ? p.loginStreak : 0,
                renownGrade = RankCatalog.RenownGrade(p != null ? p.renown : 0),
            };
            // Events Week counts only this week's events; the stored number resets
            // with the week key, so a captain who never asked still reads correctly.
            if (p != null)
                i.eventsWeek = p.eventsWeekKey == HallOfFame.WeekKey(DateTime.UtcNow) ? p.eventsWeek : 0;
            lock (_lock)
            {
                i.day = _doc.day;
                i.captains = _doc.captains;
                // The cutoffs array is cloned so callers cannot alter the shared batch.
                i.cutoffs = (long[])_doc.cutoffs.Clone();
                if (p != null && _byUid.TryGetValue(p.uid, out var e))
                {
                    i.rank = e.rank; i.position = e.position; i.points = e.points;
                    i.a = e.a; i.b = e.b; i.c = e.c; i.d = e.d; i.e = e.e;
                }
            }
            return i;
        }

        // Stamp a profile with this batch's rank; returns whether it changed, so
        // the caller knows to persist. Captains missing from the batch keep
        // their stored values.
        public bool ApplyTo(ProfileData p)
        {
            var e = Get(p != null ? p.uid : null);
            if (e == null) return false;
            bool changed = p.pirateRank != e.rank || p.rankPoints != e.points;
            p.pirateRank = e.rank;
            p.rankPoints = e.points;
            // Highest rank only rises; each new high is stamped and appended to the history.
            if (e.rank > p.highestRank)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                p.highestRank = e.rank;
                p.highestRankUnix = now;
                (p.rankHistory ?? (p.rankHistory = new List<RankStep>())).Add(new RankStep { rank = e.rank, atUnix = now });
                changed = true;
            }
            return changed;
        }

        // One UTC day counts once; a missed day resets the streak.
        public static void CountLogin(ProfileData p)
        {
            // Whole UTC days since the epoch; a second login on the same day changes nothing.
            var day = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalDays;
            if (p.lastLoginDay == day) return;
            // Consecutive days extend the streak up to 999; any gap, or a first login, restarts it
            // at 1.
            p.loginStreak = p.lastLoginDay == day - 1 ? Math.Min(p.loginStreak + 1, 999) : 1;
            p.lastLoginDay = day;
        }
    }
}
