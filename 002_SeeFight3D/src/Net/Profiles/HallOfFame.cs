using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
	// Fleet-wide scoreboards. The "all" buckets are cumulative: each
	// player's latest absolute values are SET from a snapshot, so replaying
	// the same snapshot never double-counts. Week/month/hour buckets
	// accumulate from ledger deltas.
	public sealed class HallOfFame
	{
		// One score per (player, category, period). bucket = "all", a week
		// key (w2026-17, ISO week), a month key (m2026-05) or an
		// hour key (h483219).
		[Serializable] private sealed class Score
		{
			public string uid;
			public string cat;
			public string bucket;
			public long v;
			public long at; // unix ms of the last change — ties sort by it
		}

		[Serializable] private sealed class Name
		{
			public string uid;
			public string name;
		}

		[Serializable] private sealed class Doc
		{
			public int rebuilt;
			public int version = 1;
			public List<Score> scores = new List<Score>();
			public List<Name> names = new List<Name>();
		}

		private readonly Dictionary<string, Score> _scores = new Dictionary<string, Score>();
		private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
		private readonly object _lock = new object();

		public int Rebuilt => _rebuilt;
		private int _rebuilt;
		private bool _dirty;
		private float _savedAt;

		public static string WeekKey(DateTime utc)
		{
			var wk = System.Globalization.ISOWeek.GetWeekOfYear(utc);
			var yr = System.Globalization.ISOWeek.GetYear(utc);
			return $"w{yr}-{wk:00}";
		}

		public static string MonthKey(DateTime utc) => $"m{utc:yyyy-MM}";

		public static string HourKey(DateTime utc) =>
			"h" + (long)(utc - DateTime.UnixEpoch).TotalHours;

		public void Load(string json)
		{
			if (string.IsNullOrEmpty(json)) return;
			try
			{
				var doc = JsonUtility.FromJson<Doc>(json);
				lock (_lock)
				{
					// Keys are rebuilt as "uid|cat|bucket", the same shape SetTotals and
					// ApplyPeriods use, so loaded rows merge with live ones instead of duplicating
					// them.
					foreach (var s in doc.scores) _scores[s.uid + "|" + s.cat + "|" + s.bucket] = s;
					foreach (var n in doc.names) _names[n.uid] = n.name;
					_rebuilt = doc.rebuilt;
				}
				Debug.Log($"[SeeFight3D] Hall of Fame: {doc.scores.Count} scores, {doc.names.Count} captains");
			}
			catch (Exception e) { Debug.LogWarning("[SeeFight3D] Hall of Fame unreadable: " + e.Message); }
		}

		public string Json()
		{
			lock (_lock)
			{
				// Hour buckets older than the furthest hour chart (24h) are
				// dead weight — without this the file only ever grows.
				Prune(DateTime.UtcNow);
				var doc = new Doc { rebuilt = _rebuilt, scores = _scores.Values.ToList(),
					names = _names.Select(kv => new Name { uid = kv.Key, name = kv.Value }).ToList() };
				// Cleared while the lock is still held, so a change made by another thread after
				// this point marks the data dirty again.
				_dirty = false;
				return JsonUtility.ToJson(doc);
			}
		}

		// A save is due at most every 20 seconds, and only when something
		// changed since the last one.
		public bool SaveDue(float now)
		{
			// _savedAt only moves when this returns true, so the 20-second spacing is measured
			// from the last save that was due.
			if (!_dirty || now - _savedAt < 20f) return false;
			_savedAt = now;
			return true;
		}

		// Name map. Only marks dirty when the name differs from the known one.
		public void SetName(string uid, string name)
		{
			if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(name)) return;
			lock (_lock)
			{
				if (!_names.TryGetValue(uid, out var have) || have != name)
				{
					_names[uid] = name;
					_dirty = true;
				}
			}
		}

		// One absolute snapshot per player replaces the "all" buckets. Kept
		// separate from Apply(): this never writes a period bucket.
		public void SetTotals(ProfileData p)
		{
			if (p == null || string.IsNullOrEmpty(p.uid)) return;
			var at = p.lastLoginUnix * 1000L;
			lock (_lock)
			{
				if (!string.IsNullOrEmpty(p.name)) _names[p.uid] = p.name;
				foreach (var kv in Totals(p))
				{
					var key = p.uid + "|" + kv.Key + "|all";
					if (!_scores.TryGetValue(key, out var s))
					{
						// A missing row is created only for a positive value, so players with zero
						// in a category add no "all" rows.
						if (kv.Value <= 0) continue;
						s = _scores[key] = new Score { uid = p.uid, cat = kv.Key, bucket = "all", at = at };
					}
					// "at" only moves forward, so an older snapshot arriving late never makes a
					// player look newer in tie order.
					if (s.v != kv.Value) { s.v = kv.Value; s.at = Math.Max(s.at, at); }
				}
				_dirty = true;
			}
		}

		// The categories a snapshot carries, named exactly like the ledger
		// delta keys so SetTotals and Apply can never drift apart.
		public static Dictionary<string, long> Totals(ProfileData p) => new Dictionary<string, long>
		{
			["xp"] = p.xp,
			["renown"] = p.renown,
			["npc_sinks"] = p.sinksNpc,
			["player_sinks"] = p.sinksPvp,
			["monster_sinks"] = p.monsterSinks,
			["boss_sinks"] = p.bossSinks,
			["boardings"] = p.boardings,
			["treasures"] = p.treasures,
			["quests"] = p.questsCompleted,
			["events"] = p.eventsWon,
			["damage"] = p.damageDealt,
			["sinkings"] = p.sinksNpc + p.sinksPvp,
		};

		// Period deltas (week/month/hour) — additive: every call adds the
		// delta's values to the current period buckets.
		public void Apply(string uid, string delta, long atUnixMs)
		{
			if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(delta)) return;
			lock (_lock)
			{
				ApplyPeriods(uid, delta, atUnixMs);
				_dirty = true;
			}
		}

		private static long Num(string delta, string key)
		{
			var i = delta.IndexOf(key, StringComparison.Ordinal);
			if (i < 0) return 0;
			i += key.Length;
			int e = i;
			while (e < delta.Length && (char.IsDigit(delta[e]) || delta[e] == '-')) e++;
			return long.TryParse(delta.Substring(i, e - i), out var v) ? v : 0;
		}

		/// <summary>The period delta one ledger line carries ("cat:n,…"), or null when it carries none.</summary>
		public static string PeriodDelta(LedgerEntry l)
		{
			if (l == null || string.IsNullOrEmpty(l.uid) || string.IsNullOrEmpty(l.reason) || l.delta == null) return null;
			var parts = new List<string>();
			if (l.reason == "hall")
			{
				foreach (var cat in new[] { "damage", "monster_sinks", "boss_sinks" })
				{
					var n = Num(l.delta, cat + ":");
					if (n > 0) parts.Add($"{cat}:{n}");
				}
			}
			else
			{
				var xp = Num(l.delta, "xp:+");
				if (xp > 0) parts.Add($"xp:{xp}");
				if (l.reason == "renown")
				{
					var r = Num(l.delta, "renown:+");
					if (r > 0) parts.Add($"renown:{r}");
				}
				var earned = l.delta.Contains("xp:+");
				// A sink, boarding or admiral line counts as a sinking only when it also
				// earned xp, matching how the snapshot counters feed "npc_sinks" and
				// "sinkings".
				if ((l.reason == "sink" || l.reason == "board" || l.reason == "admiral") && earned) { parts.Add("npc_sinks:1"); parts.Add("sinkings:1"); }
				if (l.reason == "board" && earned) parts.Add("boardings:1");
				if (l.reason == "pvp_sink") { parts.Add("player_sinks:1"); parts.Add("sinkings:1"); }
				if (l.reason == "quest" && l.delta.Contains(":done")) parts.Add("quests:1");
				if (l.reason == "event" && l.delta.Contains("pearls:")) parts.Add("events:1");
				if (l.reason == "glitter" && earned) parts.Add("treasures:1");
			}
			return parts.Count > 0 ? string.Join(",", parts) : null;
		}

		// Period-only stream (never touches "all" buckets): replay every
		// ledger delta line into the period table. Re-running this clears
		// the period buckets first, so it is idempotent.
		public void RebuildPeriods(List<LedgerEntry> lines, int version)
		{
			lock (_lock)
			{
				// Only period buckets are cleared; "all" rows come from snapshots and must survive
				// a replay.
				foreach (var k in _scores.Keys.Where(k => !k.EndsWith("|all")).ToList()) _scores.Remove(k);
				// Lines are replayed in time order so each bucket's "at" ends at its newest
				// change, which drives tie order in Query.
				foreach (var l in lines.OrderBy(x => x.atUnixMs))
				{
					var d = PeriodDelta(l);
					if (d != null) ApplyPeriods(l.uid, d, l.atUnixMs);
				}
				_rebuilt = version;
				_dirty = true;
			}
			Debug.Log($"[SeeFight3D] Hall of Fame: periods rebuilt from {lines.Count:N0} ledger lines");
		}

		private void ApplyPeriods(string uid, string delta, long atUnixMs)
		{
			var when = DateTimeOffset.FromUnixTimeMilliseconds(atUnixMs).UtcDateTime;
			// One delta lands in three buckets at once; for example, a delta at 2026-05-04 10:30
			// UTC goes to the week, month and hour keys of that moment.
			var periods = new[] { WeekKey(when), MonthKey(when), HourKey(when) };
			foreach (var part in delta.Split(','))
			{
				var colon = part.IndexOf(':');
				if (colon <= 0) continue;
				// Zero, negative or unparsable values are skipped, so period buckets can only
				// grow.
				if (!long.TryParse(part.Substring(colon + 1), out var v) || v <= 0) continue;
				var cat = part.Substring(0, colon);
				foreach (var b in periods)
				{
					var key = uid + "|" + cat + "|" + b;
					if (!_scores.TryGetValue(key, out var s)) s = _scores[key] = new Score { uid = uid, cat = cat, bucket = b };
					s.v += v;
					s.at = Math.Max(s.at, atUnixMs);
				}
			}
		}

		private void Prune(DateTime now)
		{
			// Keep "all", the current and previous week and month, and hour
			// buckets from the last 25 hours. Drop everything else.
			var hourNow = (long)(now - DateTime.UnixEpoch).TotalHours;
			var keepWeeks = new[] { WeekKey(now), WeekKey(now.AddDays(-7)) };
			var keepMonths = new[] { MonthKey(now), MonthKey(now.AddMonths(-1)) };
			var drop = new List<string>();
			foreach (var kv in _scores)
			{
				var b = kv.Value.bucket;
				var keep = b == "all" || keepWeeks.Contains(b) || keepMonths.Contains(b) ||
				           (b.StartsWith("h") && long.TryParse(b.Substring(1), out var h) && hourNow - h <= 25);
				if (!keep) drop.Add(kv.Key);
			}
			foreach (var k in drop) _scores.Remove(k);
		}

		// One category, one period, ranked. period: week / month / all / hour24.
		public HallPage Query(string cat, string period, int page, int perPage, string search, string meUid)
		{
			var now = DateTime.UtcNow;
			perPage = Mathf.Clamp(perPage, 5, 50);
			var sums = new Dictionary<string, (long v, long at)>();
			lock (_lock)
			{
				var hourNow = (long)(now - DateTime.UnixEpoch).TotalHours;
				string bucket = period switch
				{
					"week" => WeekKey(now),
					"month" => MonthKey(now),
					"all" => "all",
					_ => null, // hour24 — sum the last 24 hour buckets
				};
				foreach (var s in _scores.Values.Where(s => s.cat == cat))
				{
					if (bucket != null)
					{
						if (s.bucket != bucket) continue;
					}
					else if (!(s.bucket.StartsWith("h") && long.TryParse(s.bucket.Substring(1), out var h) && hourNow - h < 24))
						continue;
					// A missing uid yields the default (0, 0), so the first bucket starts its sum
					// from zero.
					sums.TryGetValue(s.uid, out var a);
					sums[s.uid] = (a.v + s.v, Math.Max(a.at, s.at));
				}

				// Ties on score go to whoever reached it earlier, then to the uid, so positions
				// are stable between calls.
				var rows = sums.Where(kv => kv.Value.v > 0)
					.OrderByDescending(kv => kv.Value.v)
					.ThenBy(kv => kv.Value.at)
					.ThenBy(kv => kv.Key)
					.Select((kv, i) => new HallRow { position = i + 1, uid = kv.Key,
						name = _names.TryGetValue(kv.Key, out var n) ? n : kv.Key, score = kv.Value.v })
					.ToList();

				// Captains with nothing in this category must still get a
				// position row for the "my position" card — position 0.
				var me = rows.FirstOrDefault(r => r.uid == meUid) ??
					new HallRow { position = 0, uid = meUid, name = meUid != null && _names.TryGetValue(meUid, out var mn) ? mn : "", score = 0 };

				// Search only filters the rows; each row keeps its overall
				// position in the full ranking.
				if (!string.IsNullOrWhiteSpace(search))
				{
					rows = rows.Where(r => r.name.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
						.ToList();
				}

				// Ceiling division that never drops below one page; for example, 101 rows at 50
				// per page gives 3 pages, and 0 rows gives 1.
				int pages = Math.Max(1, (rows.Count + perPage - 1) / perPage);
				// An out-of-range page is clamped rather than rejected, so the result is never an
				// empty page past the end.
				page = Mathf.Clamp(page, 1, pages);
				return new HallPage
				{
					category = cat, period = period, page = page, pages = pages, total = rows.Count,
					rows = rows.Skip((page - 1) * perPage).Take(perPage).ToArray(),
					me = me,
				};
			}
		}

		// uid → value for one category+period, for relationship arrows.
		public Dictionary<string, long> Totals(string cat, string period)
		{
			// Every page is fetched at the largest page size; each Query call takes the lock on
			// its own, so the pages are not one consistent snapshot.
			var p = Query(cat, period, 1, 50, null, null);
			var d = new Dictionary<string, long>();
			for (int pg = 1; pg <= p.pages; pg++)
				foreach (var r in (pg == 1 ? p : Query(cat, period, pg, 50, null, null)).rows) d[r.uid] = r.score;
			return d;
		}

		public int PageOf(string cat, string period, string uid, int perPage)
		{
			var p = Query(cat, period, 1, 50, null, uid);
			// Position 0 means the player is not ranked and maps to page 0; otherwise, for
			// example, position 23 at 10 per page gives page 3.
			return p.me != null && p.me.position != 0 ? (p.me.position - 1) / Mathf.Clamp(perPage, 5, 50) + 1 : 0;
		}
	}
}
