/*
 * Keeps one signed-in player's running counters and logbook on the server and turns them into
 * ledger entries for saving. Count and Hall add deltas into two sorted dictionaries. FlushTally
 * empties both into PendingLedger through Ledger, hall stats first, then combat. Log adds entries
 * newest-first to the profile's logbook and trims them by age and count. Every change sets Dirty,
 * and Ledger reads Profile.uid, so Profile must be assigned before anything is flushed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// One signed-in player's profile on the server.
    /// </summary>
    public sealed class Captain
    {
        public ulong ClientId;            // the connection this login arrived on
        public string Token;
        public ProfileData Profile;
        public bool Dirty;                // written since the last save
        public CaptainProfile Ship;
        public bool Ashore;

        /// <summary>
        /// Seven days in seconds: 604800.
        /// </summary>
        const long LogbookMaxAgeSeconds = 7L * 24 * 60 * 60;
        const int LogbookMaxEntries = 1500;

        public void Count(string field, long delta)
        {
            if (delta == 0) return;
            // Totals may go negative: Count("hull", 5) then Count("hull", -8) leaves -3.
            Tally[field] = (Tally.TryGetValue(field, out var had) ? had : 0) + delta;
            Dirty = true;
        }

        public void Hall(string stat, long delta = 1)
        {
            // Zero and negative deltas are dropped, so hall totals only ever grow.
            if (delta <= 0) return;
            HallTally[stat] = (HallTally.TryGetValue(stat, out var had) ? had : 0) + delta;
            Dirty = true;
        }

        public void FlushTally()
        {
            if (HallTally.Count > 0)
            {
                var parts = new List<string>();
                foreach (var kv in HallTally) parts.Add(string.Format("{0}:{1}", kv.Key, kv.Value));
                // The dictionary is cleared before Ledger runs, so each flush sends only what was
                // counted since the previous flush.
                HallTally.Clear();
                Ledger("hall", string.Join(",", parts));
            }
            if (Tally.Count == 0) return;
            var deltas = new List<string>();
            foreach (var kv in Tally)
                deltas.Add(string.Format("{0}:{1}{2}", kv.Key, kv.Value >= 0 ? "+" : "", kv.Value));
            Tally.Clear();
            Ledger("combat", string.Join(",", deltas));
        }

        public void Log(string cat, string text)
        {
            if (Profile == null || string.IsNullOrEmpty(text)) return;
            var book = Profile.logbook ?? (Profile.logbook = new List<LogbookEntry>());
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The newest entry goes at index 0, so the list runs from newest to oldest and Prune
            // can trim from the tail.
            book.Insert(0, new LogbookEntry { t = now, c = cat, text = text });
            Prune(Profile, now);
            Dirty = true;
        }

        public static void Prune(ProfileData p, long now)
        {
            var book = p?.logbook;
            if (book == null) return;
            var cutoff = now - LogbookMaxAgeSeconds;
            var keep = book.Count;
            while (keep > 0 && (keep > LogbookMaxEntries || book[keep - 1].t < cutoff)) keep--;
            if (keep < book.Count) book.RemoveRange(keep, book.Count - keep);
        }

        public void Ledger(string reason, string delta)
        {
            var mapId = SeeFight3D.World.Maps.MapSession.CurrentMapId;
            PendingLedger.Add(new LedgerEntry
            {
                atUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                uid = Profile.uid,
                server = mapId,
                reason = reason,
                key = string.Format("{0}:{1}:{2}:{3}", Profile.uid, mapId, ServerRunId,
                    Interlocked.Increment(ref _ledgerSeq)),
                delta = delta
            });
            Dirty = true;
        }

        public readonly List<LedgerEntry> PendingLedger = new List<LedgerEntry>();
        /// <summary>
        /// Captured when the object is constructed.
        /// </summary>
        public float SessionStart = Time.realtimeSinceStartup;
        // an additive total per field; sorted for a deterministic flush order
        public readonly SortedDictionary<string, long> Tally = new SortedDictionary<string, long>();
        public readonly SortedDictionary<string, long> HallTally = new SortedDictionary<string, long>();
        // minted once per server process
        public static readonly string ServerRunId =
            DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        static long _ledgerSeq;
    }
}
