/*
 * Serves admin panel requests on the server. Register hooks OnRequest to a named message, which
 * guards size and rate, parses the JSON request and checks the sender's admin standing. It then
 * answers a state query with an ops snapshot or runs an allowed command through the event manager.
 * Answers go back by Reply on a second named message, carrying the request's rid. Per-client
 * timing lives in two static dictionaries keyed by client id, and refusals and run commands are
 * appended to an audit file.
 */
using System;
using System.IO;
using SeeFight3D.Net.Profiles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Events
{
    /// <summary>
    /// The in-game admin panel. A logged-in admin's client asks for the
    /// server's state (<see cref="OpsReporter.Snapshot"/>) or sends a command,
    /// which goes through <see cref="EventManager.Command"/>.
    ///
    /// Trust: the sender's account must pass
    /// <see cref="AdminCatalog.ServerIsAdmin"/> on the server. Every command,
    /// refused ones included, is written to the admin audit log.
    /// </summary>
    [Serializable]
    public sealed class AdminRequest
    {
        public int rid;          // echoed in the reply
        public string op;        // "state" | "cmd"
        public string line;      // cmd only: the command
    }

    [Serializable]
    public sealed class AdminReply
    {
        public int rid;
        public bool ok;
        public string text;      // output, or why it was refused
        public OpsSnapshot state; // state replies only
    }

    public static class AdminService
    {
        public const string ToServer = "sf3d.admin.req";
        public const string ToClient = "sf3d.admin.rep";

        // The commands the in-game panel may run.
        static readonly System.Collections.Generic.HashSet<string> Allowed =
            new System.Collections.Generic.HashSet<string>
            {
                "announce", "start", "stop", "inspect", "list",
                "enable", "disable", "reset",
                "npc",
                "maps",
                "validate",
                "crew",
                "rank",
                "jolly",
                "isle",
            };

        // Registered once; the handler is never removed.
        static bool _registered;

        public static void Register()
        {
            var nm = NetworkManager.Singleton;
            // Returns without marking itself registered when there is no manager, this is not the
            // server, or messaging is not ready, so a later call can still register; after success
            // further calls do nothing.
            if (_registered || nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(ToServer, OnRequest);
            _registered = true;
        }

        // Per-client rate limits: one state reply per 0.9 s, ten commands per 10 s.
        static readonly System.Collections.Generic.Dictionary<ulong, float> LastState = new();
        static readonly System.Collections.Generic.Dictionary<ulong, (float start, int n)> CmdWindow = new();

        static void OnRequest(ulong sender, FastBufferReader reader)
        {
            // Size (4 KiB) and packet-rate checks come before any parsing, so oversized or
            // flooding packets are dropped without a reply.
            if (!Net.Security.PacketGuard.SizeOk(sender, reader, 4 * 1024, "admin") ||
                !Net.Security.PacketGuard.Allow(sender, "admin", 4f, 10f)) return;
            AdminRequest req;
            // Any read or JSON failure adds a strike against the sender and ends the request with
            // no reply.
            try { reader.ReadValueSafe(out string json); req = JsonUtility.FromJson<AdminRequest>(json); }
            catch { Net.Security.PacketGuard.Strike(sender, "malformed admin packet"); return; }
            if (req == null) return;

            var who = Net.Profiles.CaptainRegistry.Get(sender)?.Profile;
            // Admin standing is checked before the op is read, so non-admins are refused and
            // audited for state queries as well as commands.
            var allowed = Net.Profiles.AdminCatalog.ServerIsAdmin(who);
            var whoText = who != null ? who.name + " (" + who.uid + ")" : "client " + sender;
            if (!allowed)
            {
                Audit(whoText, req.op, req.line, "refused: not an admin");
                Reply(sender, new AdminReply { rid = req.rid, ok = false, text = "Admins only." });
                return;
            }

            var now = Time.realtimeSinceStartup;
            if (req.op == "state")
            {
                // A state request within 0.9 s of the last answered one is dropped with no reply,
                // so its rid is never answered: requests at 0.0 s and 0.5 s give one reply, one at
                // 1.0 s gets another.
                if (LastState.TryGetValue(sender, out var last) && now - last < 0.9f) return;
                LastState[sender] = now;
                Reply(sender, new AdminReply { rid = req.rid, ok = true, state = OpsReporter.Snapshot() });
                return;
            }
            if (req.op != "cmd")
            {
                Reply(sender, new AdminReply { rid = req.rid, ok = false, text = "unknown request" });
                return;
            }

            // Ten commands at 0–9 s fill a window; one at 9.5 s is refused, one at 10.0 s opens a
            // new window. The count rises before the allow-list check, so refused verbs still use
            // it up.
            var window = CmdWindow.TryGetValue(sender, out var w) && now - w.start < 10f ? w : (start: now, n: 0);
            if (window.n >= 10)
            {
                Reply(sender, new AdminReply { rid = req.rid, ok = false, text = "Too many commands: wait a few seconds." });
                return;
            }
            CmdWindow[sender] = (window.start, window.n + 1);

            var line = (req.line ?? "").Trim();
            // Null or blank lines become empty, and anything past 200 characters is cut before the
            // verb is read and audited.
            if (line.Length > 200) line = line.Substring(0, 200);
            // `npc sink` is refused here as well; Harbour Watch offers it.
            var verb = line.Split(' ')[0].ToLowerInvariant();
            // The verb is the first space-separated token, lowercased, so "NPC Sink" is refused
            // like "npc sink".
            if (!Allowed.Contains(verb) || (verb == "npc" && line.Split(' ').Length > 1 &&
                line.Split(' ')[1].ToLowerInvariant() == "sink"))
            {
                Audit(whoText, "cmd", line, "refused: not offered in game");
                Reply(sender, new AdminReply { rid = req.rid, ok = false, text = "'" + verb + "' is not available in the game panel (use Harbour Watch)." });
                return;
            }

            string text;
            // A throwing command becomes a "failed: " reply instead of an exception; the caller
            // label uses "?" when the sender has no profile.
            try { text = EventManager.Instance != null ? EventManager.Instance.Command(line, "ingame:" + (who?.name ?? "?")) : "events not running"; }
            catch (Exception e) { text = "failed: " + e.Message; }
            // Success is read from the output's prefix: e.g. "no such event" gives ok = false.
            var ok = !text.StartsWith("failed") && !text.StartsWith("unknown") && !text.StartsWith("usage") && !text.StartsWith("no ");
            // Audit and feed get only the output's first line; the reply carries all of it.
            Audit(whoText, "cmd", line, text.Split('\n')[0]);
            OpsReporter.Feed("admin", (who?.name) + " (in game): " + line + " → " + text.Split('\n')[0]);
            Reply(sender, new AdminReply { rid = req.rid, ok = ok, text = text });
        }

        static void Reply(ulong client, AdminReply r)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            var json = JsonUtility.ToJson(r);
            // The starting size allows two bytes per character plus a header; the writer may grow
            // to 4 MiB, and fragmented delivery lets a large snapshot span packets in order.
            using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 4 * 1024 * 1024);
            w.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessage(ToClient, client, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        [Serializable]
        sealed class AuditLine
        {
            public string utc, who, op, line, result;
        }

        static void Audit(string who, string op, string line, string result)
        {
            Debug.Log($"[SeeFight3D] Admin panel: {who} {op} '{line}' → {result}");
            try
            {
                var path = EventManager.RealmFile("admin_audit").Replace(".json", ".log");
                // JSON lines rather than a hand-rolled format: free text may hold
                // quotes or newlines.
                var rec = JsonUtility.ToJson(new AuditLine
                {
                    utc = DateTime.UtcNow.ToString("o"), who = who,
                    op = op, line = line ?? "", result = result,
                });
                // One JSON object per line; any failure is only logged, so the reply still goes
                // out.
                File.AppendAllText(path, rec + "\n");
            }
            catch (Exception e) { Debug.LogWarning($"[SeeFight3D] admin audit not written: {e.Message}"); }
        }
    }
}
