/*
 * Server-side limiter that decides per client and per channel whether a packet may be handled,
 * counts misbehaviour and disconnects repeat offenders. Allow runs a token bucket per client and
 * key. Each refusal, and each oversized payload reported by SizeOk, becomes a strike, and 25
 * strikes within 10 seconds trigger Kick. Kick marks the client, bars its uid for 300 seconds,
 * disconnects it and discards its buckets and strikes. Barred answers later checks by uid, while
 * Forget clears only per-connection state. Allow and Strike do nothing off the server or for
 * client id 0.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.Net.Security
{
    /// <summary>
    /// Server's gate for client-to-server channels (RPCs, custom messages, bulk byte streams).
    ///
    /// Callers check Allow() first and drop the packet; bad behaviour is Struck, and a captain who keeps being bad is disconnected and barred for five minutes.
    /// </summary>
    public static class PacketGuard
    {
        public const int StrikeLimit = 25;      // bad events inside the strike window that earn a kick
        public const float StrikeWindow = 10f;
        public const float BanSeconds = 300f;   // how long a kicked captain stays barred

        private sealed class Bucket { public float tokens, at; }
        /// <summary>
        /// One bucket per client and key, so each channel is limited separately.
        /// </summary>
        private static readonly Dictionary<(ulong, string), Bucket> Buckets = new Dictionary<(ulong, string), Bucket>();
        private static readonly Dictionary<ulong, List<float>> Strikes = new Dictionary<ulong, List<float>>();
        /// <summary>
        /// Keyed by uid rather than client id, so a bar outlives the connection and also covers a
        /// reconnect under a new id.
        /// </summary>
        private static readonly Dictionary<string, float> BarredUntil = new Dictionary<string, float>();
        private static readonly HashSet<ulong> Kicked = new HashSet<ulong>();

        private static int _dropped;
        public static int Dropped => _dropped;

        /// <returns>false: the caller drops the packet. Every drop counts as a strike.</returns>
        public static bool Allow(ulong clientId, string key, float perSecond, float burst)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || clientId == 0) return true;
            // A kicked client is refused without adding strikes, until Forget removes it.
            if (Kicked.Contains(clientId)) return false;

            float now = Time.realtimeSinceStartup;
            // A new bucket starts full. Example with perSecond 2 and burst 5: five calls in the
            // same instant pass, the sixth is dropped and struck, and 0.5 s later one token has
            // refilled.
            if (!Buckets.TryGetValue((clientId, key), out Bucket b)) Buckets[(clientId, key)] = b = new Bucket { tokens = burst, at = now };
            b.tokens = Mathf.Min(burst, b.tokens + (now - b.at) * perSecond);
            b.at = now;
            if (b.tokens >= 1f) { b.tokens -= 1f; return true; }
            _dropped++;
            Strike(clientId, "rate:" + key);
            return false;
        }

        public static void Strike(ulong clientId, string why)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || clientId == 0 || Kicked.Contains(clientId)) return;
            float now = Time.realtimeSinceStartup;
            if (!Strikes.TryGetValue(clientId, out var list)) Strikes[clientId] = list = new List<float>();
            // Sliding window: strikes older than StrikeWindow are discarded before counting, so
            // the 25 must fall within any 10 seconds.
            list.RemoveAll(t => now - t > StrikeWindow);
            list.Add(now);
            // Logs only the first strike and every tenth, keeping a flood from filling the log.
            if (list.Count == 1 || list.Count % 10 == 0) Debug.LogWarning($"[SeeFight3D] [Security] client {clientId} strike {list.Count}: {why}");
            if (list.Count < StrikeLimit) return;
            list.Clear();
            Kick(clientId, why);
        }

        public static void Kick(ulong clientId, string why)
        {
            var nm = NetworkManager.Singleton;
            // Kicked.Add fails for a client already kicked, so Kick runs once per client until
            // Forget.
            if (nm == null || !nm.IsServer || !Kicked.Add(clientId)) return;

            string uid = CaptainRegistry.UidOf(clientId);
            // The bar is stored only when a uid is known; a client without one is disconnected but
            // not barred.
            if (!string.IsNullOrEmpty(uid)) BarredUntil[uid] = Time.realtimeSinceStartup + BanSeconds;
            Debug.LogWarning($"[SeeFight3D] [Security] disconnecting client {clientId} ({uid ?? "?"}): {why}; barred {BanSeconds:0} s");
            // Even if the disconnect fails, the client stays marked as kicked, so Allow keeps
            // refusing it.
            try { nm.DisconnectClient(clientId, "Disconnected: too many requests."); }
            catch (System.Exception ex) { Debug.LogWarning("[SeeFight3D] [Security] disconnect failed: " + ex.Message); }
            DropBuckets(clientId);
        }

        public static bool Barred(string uid) => !string.IsNullOrEmpty(uid) && BarredUntil.TryGetValue(uid, out float t) && Time.realtimeSinceStartup < t;

        /// <summary>
        /// BarredUntil is left alone, so a bar stays in force after the connection ends.
        /// </summary>
        public static void Forget(ulong clientId) { Kicked.Remove(clientId); DropBuckets(clientId); }

        private static void DropBuckets(ulong clientId)
        {
            Strikes.Remove(clientId);
            // Keys are collected first because a Dictionary cannot be modified while its keys are
            // enumerated.
            var stale = new List<(ulong, string)>();
            foreach (var k in Buckets.Keys) if (k.Item1 == clientId) stale.Add(k);
            foreach (var k in stale) Buckets.Remove(k);
        }

        /// <returns>false (and struck): more bytes than this channel allows</returns>
        public static bool SizeOk(ulong clientId, FastBufferReader reader, int max, string channel)
        {
            // Rejected only when strictly longer than max; a payload of exactly max bytes passes.
            if (reader.Length <= max) return true;
            _dropped++;
            Strike(clientId, $"oversized {channel} ({reader.Length} > {max} bytes)");
            return false;
        }
    }
}
