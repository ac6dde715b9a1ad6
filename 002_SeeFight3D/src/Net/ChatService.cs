/*
 * Runs a server-side chat relay over a Netcode named-message channel. Each frame, Update follows
 * the current NetworkManager, registers the message handler and connect callback once the server
 * is listening, and starts a guild refresh every 20 seconds. Incoming JSON packets are checked for
 * size and rate, cleaned, and then either run as slash commands or routed by channel. Routed lines
 * go to everyone, to guild members, or to a whisper pair, after mute and ban checks against a
 * moderation list kept as JSON on disk. All outgoing traffic leaves through SendTo as a JSON batch
 * of Line records. General, GuildSearch and System lines are kept in capped history queues and
 * replayed to each client when it connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Net.Security;
using SeeFight3D.World.Maps;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Net {
    /// <summary>
    /// Needs a single live component reached through Instance; Create reuses it, and ServerSystem
    /// does nothing while Instance is null.
    /// </summary>
    public sealed class ChatService : MonoBehaviour {
        public static ChatService Instance { get; private set; }
        public const string Channel = "sf3d.chat";
        public const int MaxLen = 160;

        /// <summary>
        /// The numeric values are sent on the wire as Line.ch, and the first three also index the
        /// History array.
        /// </summary>
        public enum Ch { General, GuildSearch, System, Guild, Whisper, Roster, Clear }
        /// <summary>
        /// The wire record for one chat line; t is Unix seconds from Now, and to carries the
        /// whisper target's name or, for guild lines, the guild tag.
        /// </summary>
        [Serializable] public sealed class Line { public int ch; public string from; public string text; public string to; public long t; public bool admin; }
        [Serializable] sealed class Batch { public Line[] lines; }
        [Serializable] sealed class Send { public int ch; public string text; }

        /// <summary>
        /// Holds per-client flood state for RateOk: the time of the last accepted message and the
        /// times accepted within the last 20 seconds.
        /// </summary>
        readonly Dictionary<ulong, (float last, Queue<float> times)> _rate = new();
        /// <summary>
        /// Has one queue each for General, GuildSearch and System (indexes 0 to 2); Post stores
        /// only lines whose channel is below History.Length, so guild, whisper and other lines are
        /// never replayed.
        /// </summary>
        static readonly Queue<Line>[] History = { new(), new(), new() };

        string ModPath => EventManager.RealmFile("chat_mod");
        [Serializable] sealed class ModEntry { public string name; public string kind; public string by; public long until; }
        [Serializable] sealed class ModFile { public List<ModEntry> entries = new(); }
        ModFile _mod;
        /// <summary>
        /// _syncAt counts down to the next guild refresh, and _syncBusy stops a second async
        /// GuildSync from starting while one is awaiting the API.
        /// </summary>
        NetworkManager _nm; bool _registered; float _syncAt; bool _syncBusy;

        public static ChatService Create() {
            if (Instance != null) return Instance;
            var go = new GameObject("ChatService");
            // Keeps the service alive across scene loads so history and moderation state persist.
            DontDestroyOnLoad(go);
            return go.AddComponent<ChatService>();
        }

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; Unregister(); }

        void Update() {
            var nm = NetworkManager.Singleton;
            // When the singleton is replaced, the handlers on the old manager are removed and
            // registration runs again against the new one.
            if (nm != _nm) { Unregister(); _nm = nm; }
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            // periodically ask the API which guild each connected captain belongs to
            if ((_syncAt -= Time.unscaledDeltaTime) <= 0 && !_syncBusy) { _syncAt = 20f; GuildSync(); }
            // Registers only once per manager; the custom messaging manager may not exist yet on
            // early frames, so the check repeats each frame.
            if (_registered || nm.CustomMessagingManager == null) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Channel, OnClientMessage);
            nm.OnClientConnectedCallback += SendHistoryTo;
            _registered = true;
        }

        void Unregister() {
            if (!_registered || _nm == null) return;
            if (_nm.CustomMessagingManager != null) _nm.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            _nm.OnClientConnectedCallback -= SendHistoryTo;
            _registered = false;
        }

        void OnClientMessage(ulong sender, FastBufferReader reader) {
            // Rejects oversized packets before any JSON parsing; parse failures count as a strike
            // rather than being dropped silently.
            if (!PacketGuard.SizeOk(sender, reader, 2048, "chat")) return;
            if (!PacketGuard.Allow(sender, "chat", 6f, 12f)) return;
            Send m;
            try { reader.ReadValueSafe(out string json); m = JsonUtility.FromJson<Send>(json); }
            catch { PacketGuard.Strike(sender, "malformed chat packet"); return; }
            if (m == null || string.IsNullOrWhiteSpace(m.text)) return;
            var cap = CaptainOf(sender);
            // Messages from clients without a spawned player object carrying a CaptainProfile are
            // ignored, because the sender's name and admin flag come from that profile.
            if (cap == null || cap.Captain == null) return;
            string cname = cap.CaptainName;
            bool gm = AdminCatalog.ServerIsAdmin(cap.Captain.Profile);
            string text = Clean(m.text);
            if (text.Length == 0) return;

            // commands arrive as general text — intercept before broadcasting
            if (text == "/roster") { Roster(sender); return; }
            if (text == "/guildsync") { _syncAt = 0; return; }
            if (text.StartsWith("/")) { Command(sender, cname, gm, text); return; }

            // Clients may only post to General, GuildSearch or Guild; a client-supplied System,
            // Whisper, Roster or Clear channel is dropped.
            if (m.ch != (int)Ch.General && m.ch != (int)Ch.GuildSearch && m.ch != (int)Ch.Guild) return;
            if (m.ch == (int)Ch.Guild && string.IsNullOrEmpty(cap.GuildId)) { Tell(sender, "Join a guild to use the guild chat."); return; }
            if (Blocked(sender, cname)) return;
            // Guild lines go only to connected clients whose cached GuildId matches, and they
            // bypass Post, so they are neither logged as broadcasts nor kept in history.
            if (m.ch == (int)Ch.Guild) {
                if (!RateOk(sender)) { Tell(sender, "Easy, captain: wait a moment before the next message."); return; }
                var gl = new Line { ch = (int)Ch.Guild, from = cname, text = Filter(text), t = Now, admin = gm, to = cap.GuildTag };
                Debug.Log("[SeeFight3D] Chat [Guild " + cap.GuildTag + "] " + cname + ": " + gl.text);
                SendTo(GuildClients(cap.GuildId), gl);
                return;
            }
            // rate limit only real chatter — command replies must always get through
            if (!RateOk(sender)) { Tell(sender, "Easy, captain: wait a moment before the next message."); return; }
            Post(new Line { ch = m.ch, from = cname, text = Filter(text), t = Now, admin = gm });
        }

        void Command(ulong sender, string name, bool admin, string text) {
            // Splits into at most three parts so the message keeps its spaces, e.g. "/w Bob fair
            // winds all" gives ["/w", "Bob", "fair winds all"].
            var parts = text.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string cmd = parts[0].ToLowerInvariant();

            // players can always whisper
            if (cmd is "/w" or "/whisper" or "/msg") {
                if (parts.Length < 3) { Tell(sender, "Whisper: /w Name message"); return; }
                if (Blocked(sender, name)) return;
                if (!RateOk(sender)) { Tell(sender, "Easy, captain: wait a moment before the next message."); return; }
                // ulong.MaxValue is the not-found result; exact receives the captain's name in its
                // stored casing for display.
                ulong to = ClientOf(parts[1], out string exact);
                if (to == ulong.MaxValue) { Tell(sender, "No captain named " + parts[1] + " is at sea."); return; }
                var wl = new Line { ch = (int)Ch.Whisper, from = name, to = exact, text = Filter(parts[2]), t = Now, admin = admin };
                Debug.Log("[SeeFight3D] Chat whisper " + name + " -> " + exact + ": " + wl.text);
                // A whisper to oneself is delivered once instead of twice.
                SendTo(to == sender ? new[] { sender } : new[] { sender, to }, wl);
                return;
            }
            if (cmd is "/who") { Tell(sender, "At sea: " + string.Join(", ", OnlineNames())); return; }
            // Every non-admin command other than whisper and /who falls through to this help line.
            if (!admin) { Tell(sender, "Commands: /w Name message · /who · @Name to call a captain"); return; }
            string target = parts.Length >= 2 ? parts[1].TrimStart('@') : null;

            switch (cmd) {
                case "/sys":
                    if (parts.Length < 2) break;
                    // Drops the first five characters ("/sys") and trims, keeping the rest of the
                    // original text, internal spaces included.
                    ServerSystem(text.Substring(5).Trim());
                    return;
                case "/mute":
                    if (target == null) break;
                    // Mute length is in minutes, clamped to 1..43200 (30 days), with a default of
                    // 30 when the number is missing or does not parse.
                    int mins = parts.Length >= 3 && int.TryParse(parts[2], out int m) ? Mathf.Clamp(m, 1, 43200) : 30;
                    SetMod(target, "mute", Now + mins * 60L, name);
                    Tell(sender, $"{target} is muted for {mins} minute(s).");
                    TellByName(target, $"An admin muted you in chat for {mins} minute(s).");
                    CaptainRegistry.Record(sender, "chat_mute", $"{target}:{mins}m");
                    return;
                case "/ban":
                    if (target == null) break;
                    // Ban length is in days, clamped to 0..3650; 0 is stored as until = 0, which
                    // Active treats as permanent, e.g. "/ban Bob 2" stores Now + 172800.
                    int days = parts.Length >= 3 && int.TryParse(parts[2], out int d) ? Mathf.Clamp(d, 0, 3650) : 0;
                    SetMod(target, "ban", days == 0 ? 0 : Now + days * 86400L, name);
                    string span = days == 0 ? "for good" : $"for {days} day(s)";
                    Tell(sender, $"{target} is banned from chat {span}.");
                    TellByName(target, $"An admin banned you from chat {span}.");
                    CaptainRegistry.Record(sender, "chat_ban", $"{target}:{(days == 0 ? "permanent" : days + "d")}");
                    return;
                case "/unmute":
                    if (target == null) break;
                    ClearMod(target, "mute"); Tell(sender, $"{target} can chat again."); TellByName(target, "You can chat again.");
                    return;
                case "/unban":
                    if (target == null) break;
                    ClearMod(target, "ban"); Tell(sender, $"{target}'s chat ban is lifted."); TellByName(target, "Your chat ban is lifted.");
                    return;
                case "/kick": {
                    if (target == null) break;
                    ulong id = ClientOf(target, out string exactName);
                    if (id == ulong.MaxValue) { Tell(sender, "No captain named " + target + " is at sea."); return; }
                    if (id == sender) { Tell(sender, "You cannot kick yourself."); return; }
                    ServerSystem(exactName + " was removed from the sea by an admin.");
                    CaptainRegistry.Record(sender, "chat_kick", exactName);
                    NetworkManager.Singleton.DisconnectClient(id, "Removed from the sea by an admin.");
                    return;
                }
                case "/clear":
                    // Empties server history first so clients connecting later get no replay, then
                    // sends a Clear line so connected clients wipe their view.
                    foreach (var q in History) q.Clear();
                    var nm = NetworkManager.Singleton;
                    if (nm != null) SendTo(nm.ConnectedClientsIds, new Line { ch = (int)Ch.Clear, t = Now });
                    ServerSystem("The chat was cleared by an admin.");
                    return;
                case "/mods": {
                    Load();
                    var list = new List<string>();
                    // Shows remaining minutes rounded up, e.g. 61 seconds left shows as 2 min;
                    // permanent entries show "for good".
                    foreach (var e in _mod.entries) if (Active(e)) list.Add(e.name + " " + e.kind + (e.until == 0 ? " (for good)" : $" ({Mathf.CeilToInt((e.until - Now) / 60f)} min)"));
                    Tell(sender, list.Count == 0 ? "Nobody is muted or banned." : "Muted / banned: " + string.Join(", ", list));
                    return;
                }
            }
            // Reached when an admin command is unknown or lacks its name or text argument.
            Tell(sender, "Admin: /sys text · /mute Name [min] · /unmute Name · /ban Name [days, 0 = for good] · /unban Name · /kick Name · /clear · /mods · /who");
        }

        // asks the profiles API which guild tag each connected captain wears, caches it on
        // the profile and pays out any pending rewards
        async void GuildSync() {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            var caps = new List<CaptainProfile>();
            foreach (var c in nm.ConnectedClientsList) {
                var cp = c.PlayerObject != null ? c.PlayerObject.GetComponent<CaptainProfile>() : null;
                if (cp != null && !string.IsNullOrEmpty(cp.Uid)) caps.Add(cp);
            }
            // Sets the busy flag only after the early returns, so the finally block always clears
            // it.
            if (caps.Count == 0) return;
            _syncBusy = true;
            try {
                string line = string.Join(",", caps.ConvertAll(c => c.Uid));
                var result = await ProfileClient.Send(new ProfileRequest {
                    op = "guilds_for",
                    secret = ProfileArgs.ReadSecret(),
                    server = MapSession.CurrentMapId,
                    line = line
                }, 6000);
                // A failed or empty reply leaves every cached guild unchanged until the next
                // 20-second cycle.
                if (result == null || !result.ok || string.IsNullOrEmpty(result.state)) return;
                var reply = JsonUtility.FromJson<GuildReply>(result.state);
                var byUid = new Dictionary<string, GuildTag>();
                // A later tag with the same uid overwrites an earlier one.
                if (reply?.tags != null) foreach (var t in reply.tags) byUid[t.uid] = t;
                foreach (var cp in caps) {
                    if (cp == null) continue;
                    // Captains missing from the reply are cleared to no guild; TryGetValue leaves
                    // tag null in that case, which also skips the payout below.
                    if (byUid.TryGetValue(cp.Uid, out var tag)) cp.ServerSetGuild(tag.id, tag.tag);
                    else cp.ServerSetGuild("", "");
                    // Claims are awaited one captain at a time, so a sync with many pending
                    // rewards stays busy across several API calls.
                    if (tag == null || tag.pendingGold <= 0) continue;
                    // claim the pending rewards from the API, then pay them out
                    var claim = await ProfileClient.Send(new ProfileRequest {
                        op = "guild_claim",
                        secret = ProfileArgs.ReadSecret(),
                        server = MapSession.CurrentMapId,
                        uid = cp.Uid
                    }, 6000);
                    // The API returns the claimed amount as text in state; only a positive parsed
                    // number is paid out.
                    if (claim != null && claim.ok && long.TryParse(claim.state, out long gold) && gold > 0 && cp != null) cp.ServerGuildPayout(gold);
                }
            } catch (System.Exception e) { Debug.LogWarning("[SeeFight3D] Guild sync: " + e.Message); }
            finally { _syncBusy = false; }
        }

        /// <summary>
        /// Returns an empty list when there is no manager or the guild id is empty, and SendTo
        /// ignores empty recipient lists.
        /// </summary>
        static List<ulong> GuildClients(string guildId) {
            var outList = new List<ulong>();
            var nm = NetworkManager.Singleton;
            if (nm == null || string.IsNullOrEmpty(guildId)) return outList;
            foreach (var c in nm.ConnectedClientsList) {
                var cp = c.PlayerObject != null ? c.PlayerObject.GetComponent<CaptainProfile>() : null;
                if (cp != null && cp.GuildId == guildId) outList.Add(c.ClientId);
            }
            return outList;
        }

        void Load() {
            // Reads the moderation file only once per instance; later edits to the file on disk
            // are not picked up.
            if (_mod != null) return;
            try { _mod = File.Exists(ModPath) ? JsonUtility.FromJson<ModFile>(File.ReadAllText(ModPath)) : null; }
            catch (Exception e) { Debug.LogWarning("[SeeFight3D] Chat moderation file: " + e.Message); }
            // A missing, unreadable or malformed file still leaves a usable empty list, so callers
            // never see a null _mod.
            _mod ??= new ModFile();
            _mod.entries ??= new();
        }
        void SaveMod() { try { File.WriteAllText(ModPath, JsonUtility.ToJson(_mod, true)); } catch (Exception e) { Debug.LogWarning("[SeeFight3D] Chat moderation save: " + e.Message); } }
        /// <summary>
        /// An entry stays active while its expiry is in the future, or for ever when until is 0;
        /// expired entries stay in the file but are ignored.
        /// </summary>
        static bool Active(ModEntry e) => e.until == 0 || e.until > Now;

        void SetMod(string target, string kind, long until, string by) {
            Load();
            // Replaces any entry of the same kind for the same name, ignoring case, so a second
            // mute resets its length instead of stacking; bans and mutes are kept separately.
            _mod.entries.RemoveAll(e => e.kind == kind && string.Equals(e.name, target, StringComparison.OrdinalIgnoreCase));
            _mod.entries.Add(new ModEntry { name = target, kind = kind, until = until, by = by });
            SaveMod();
        }
        void ClearMod(string target, string kind) {
            Load();
            _mod.entries.RemoveAll(e => e.kind == kind && string.Equals(e.name, target, StringComparison.OrdinalIgnoreCase));
            SaveMod();
        }

        // enforcement happens on the sender's own line, so they know why nothing appears
        bool Blocked(ulong sender, string name) {
            // The first active matching entry decides, so a captain who is both muted and banned
            // sees whichever entry comes first.
            Load();
            foreach (var e in _mod.entries) {
                if (!string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase) || !Active(e)) continue;
                // Remaining ban time is rounded up to whole hours, e.g. 90 minutes left gives 5400
                // / 3600 = 1.5, shown as 2.
                if (e.kind == "ban") { Tell(sender, e.until == 0 ? "You are banned from chat." : $"You are banned from chat for {Mathf.CeilToInt((e.until - Now) / 3600f)} more hour(s)."); return true; }
                if (e.kind == "mute") { Tell(sender, $"You are muted for {Mathf.CeilToInt((e.until - Now) / 60f)} more minute(s)."); return true; }
            }
            return false;
        }

        void TellByName(string name, string text) {
            ulong id = ClientOf(name, out _);
            if (id != ulong.MaxValue) Tell(id, text);
        }

        /// <summary>
        /// Names are sorted case-insensitively for /who and the roster list.
        /// </summary>
        static List<string> OnlineNames() {
            var names = new List<string>();
            var nm = NetworkManager.Singleton;
            if (nm == null) return names;
            foreach (var c in nm.ConnectedClientsList) {
                var cp = c.PlayerObject != null ? c.PlayerObject.GetComponent<CaptainProfile>() : null;
                if (cp != null && !string.IsNullOrEmpty(cp.CaptainName)) names.Add(cp.CaptainName);
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Sends the roster as one comma-separated text line on the Roster channel, for the client
        /// to parse instead of printing it.
        /// </summary>
        void Roster(ulong sender) =>
            SendTo(new[] { sender }, new Line { ch = (int)Ch.Roster, text = string.Join(",", OnlineNames()), t = Now });

        /// <summary>System line from server code.</summary>
        public static void ServerSystem(string text) {
            // Silently does nothing on clients and before the service exists, so any server code
            // may call it.
            if (Instance == null || string.IsNullOrWhiteSpace(text)) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            Instance.Post(new Line { ch = (int)Ch.System, from = "", text = Clean(text), t = Now });
        }

        void Post(Line l) {
            // authoritative log even with nobody connected
            Debug.Log($"[SeeFight3D] Chat [{(Ch)l.ch}] {l.from}: {l.text}");
            // Each history queue keeps only the newest 40 lines.
            if (l.ch < History.Length) {
                var q = History[l.ch];
                q.Enqueue(l);
                while (q.Count > 40) q.Dequeue();
            }
            var nm = NetworkManager.Singleton;
            // The line is stored and logged even when no one is connected, so later joiners can
            // still receive it.
            if (nm == null || nm.ConnectedClientsIds.Count == 0) return;
            SendTo(nm.ConnectedClientsIds, l);
        }

        /// <summary>
        /// Private system replies bypass Post, so they are neither logged as broadcasts nor kept in
        /// history.
        /// </summary>
        void Tell(ulong client, string text) =>
            SendTo(new[] { client }, new Line { ch = (int)Ch.System, from = "", text = text, t = Now });

        void SendHistoryTo(ulong client) {
            var all = new List<Line>();
            foreach (var q in History) all.AddRange(q);
            // Merges the three queues by timestamp into a single batch of up to 120 lines; equal
            // timestamps have no guaranteed order.
            all.Sort((a, b) => a.t.CompareTo(b.t));
            if (all.Count > 0) SendTo(new[] { client }, all.ToArray());

            var c = CaptainOf(client);
            if (c != null) Debug.Log("[SeeFight3D] Chat: " + c.CaptainName + " joined");
        }

        /// <summary>
        /// Every outgoing message, even a single line, is wrapped in a Batch so clients always
        /// parse the same shape.
        /// </summary>
        void SendTo(System.Collections.Generic.IReadOnlyList<ulong> clients, params Line[] lines) {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || clients.Count == 0) return;
            string json = JsonUtility.ToJson(new Batch { lines = lines });
            // Starts with room for two bytes per character plus a small header and may grow up to
            // 256 KiB; the writer is disposed at the end of the method.
            using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 262144);
            w.WriteValueSafe(json);
            // The fragmented sequenced delivery mode lets a large history batch exceed one packet
            // while staying in order.
            nm.CustomMessagingManager.SendNamedMessage(Channel, clients, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Unix seconds, used for Line.t and for moderation expiry.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Returns null when the client is unknown, has no player object, or that object has no
        /// CaptainProfile.
        /// </summary>
        static CaptainProfile CaptainOf(ulong client) {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.ConnectedClients.TryGetValue(client, out var nc) || nc.PlayerObject == null) return null;
            return nc.PlayerObject.GetComponent<CaptainProfile>();
        }

        /// <summary>
        /// Matches names ignoring case and returns the first connected captain found; exact falls
        /// back to the input when nothing matches.
        /// </summary>
        static ulong ClientOf(string name, out string exact) {
            exact = name;
            var nm = NetworkManager.Singleton;
            if (nm == null) return ulong.MaxValue;
            foreach (var c in nm.ConnectedClientsList) {
                var cp = c.PlayerObject != null ? c.PlayerObject.GetComponent<CaptainProfile>() : null;
                if (cp != null && string.Equals(cp.CaptainName, name, StringComparison.OrdinalIgnoreCase)) { exact = cp.CaptainName; return c.ClientId; }
            }
            return ulong.MaxValue;
        }

        bool RateOk(ulong client) {
            float now = Time.unscaledTime;
            // A first-time client starts with last = -99, so its first message always passes the
            // 1.5-second gap.
            if (!_rate.TryGetValue(client, out var r)) r = (-99f, new Queue<float>());
            while (r.times.Count > 0 && now - r.times.Peek() > 20f) r.times.Dequeue();
            // Needs at least 1.5 seconds since the last accepted message and fewer than six
            // accepted within 20 seconds, e.g. after messages at 0, 2, 4, 6, 8 and 10 seconds, the
            // next passes only after 20.
            bool ok = now - r.last >= 1.5f && r.times.Count < 6;
            // Rejected attempts change neither timestamp, so a blocked sender is not pushed
            // further back by retrying.
            _rate[client] = ok ? (now, Enqueue(r.times, now)) : (r.last, r.times);
            return ok;
        }
        /// <summary>
        /// Adds to the queue in place and returns it, so it can be used inside the tuple
        /// expression.
        /// </summary>
        static Queue<float> Enqueue(Queue<float> q, float v) { q.Enqueue(v); return q; }

        public static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Strips anything between angle brackets, not just known rich-text tags.
            s = Regex.Replace(s, @"<[^>]*>", ""); // kill rich-text tags
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
            // Collapses all whitespace runs to single spaces before the length cap, so padding
            // cannot use up the 160 characters.
            s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // Cuts long text to exactly MaxLen characters instead of rejecting it.
            return s.Length <= MaxLen ? s : s.Substring(0, MaxLen);
        }

        // Extra words can be added one per line in Server/config/chat_filter.local.txt.
        static Regex _bad;
        /// <summary>
        /// These built-in terms are always included; nonblank lines from the local file are added
        /// to them.
        /// </summary>
        static readonly string[] BadWords = { "fuck","shit","bitch","cunt","asshole","nigger","faggot","whore","retard",
            "caralho","porra","puta","foda","merda","buceta","mierda","joder","cabron","pendejo","coño",
            "orospu","siktir","amk","piç","yarrak","μαλάκα","μαλακας","πουτάνα","γαμώ","γαμω" };
        public static string Filter(string s) {
            // Builds the regex once, on the first call; changes to the local word file after that
            // have no effect until the process restarts.
            if (_bad == null) {
                var words = new List<string>(BadWords);
                try {
                    string path = Path.Combine(Application.dataPath, "..", "Server", "config", "chat_filter.local.txt");
                    // A missing or unreadable local file leaves only the built-in list.
                    if (File.Exists(path)) foreach (var l in File.ReadAllLines(path)) if (!string.IsNullOrWhiteSpace(l)) words.Add(l.Trim());
                } catch { }
                var pats = new List<string>();
                foreach (var w in words) {
                    // common leetspeak substitutions for vowels and s
                    var pat = Regex.Escape(w.ToLowerInvariant()).Replace("a", "[a4@]").Replace("e", "[e3]").Replace("i", "[i1!]").Replace("o", "[o0]").Replace("s", "[s5$]");
                    pats.Add(pat);
                }
                // word on the left boundary, any suffix — catches inflections and plurals
                // without touching words that merely contain the letters ("scunthorpe")
                _bad = new Regex(@"(?<![\p{L}])(" + string.Join("|", pats) + @")\w*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            // Replaces each match, including its trailing word characters, with the same number of
            // asterisks, so the message length is unchanged.
            return _bad.Replace(s, m => new string('*', m.Length));
        }
    }
}
