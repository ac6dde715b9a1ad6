using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SeeFight3D.Net.Security;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// The server's view of who is on it: each client that passes the
    /// connection gate is checked against the profile service before they
    /// become a player. A dead profile service turns new sign-ins away. A
    /// save that fails is retried, up to ten times, until the service takes it.
    /// </summary>
    public sealed class CaptainRegistry : MonoBehaviour
    {
        public static CaptainRegistry Instance { get; private set; }
        readonly Dictionary<ulong, Captain> _byClient = new Dictionary<ulong, Captain>();
        /// <summary>
        /// Task continuations only enqueue here; Update drains the queue, so registry state and
        /// Unity calls are touched from the main loop alone.
        /// </summary>
        readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();
        string _secret;
        /// <summary>
        /// The timer counts down from 1 second, so the first heartbeat goes out about a second
        /// after start and then every 5 seconds.
        /// </summary>
        float _beatT = 1f;   // first heartbeat goes out promptly
        float _saveT;
        // Timed retries, run from Update.
        readonly List<(float at, Action act)> _timers = new List<(float at, Action act)>();
        /// <summary>
        /// Due times use real time, so retries keep their spacing when time scale changes.
        /// </summary>
        void InvokeAfter(float delay, Action a) { _timers.Add((Time.realtimeSinceStartup + delay, a)); }
        NetworkManager _nm;

        public static event Action<Captain> CaptainJoined;

        public static Captain Get(ulong clientId)
        {
            // Returns null when no registry is installed or the client is unknown.
            return Instance != null && Instance._byClient.TryGetValue(clientId, out var c) ? c : null;
        }

        public static IEnumerable<Captain> All =>
            Instance != null ? Instance._byClient.Values : System.Array.Empty<Captain>();
        public static string UidOf(ulong clientId)
        {
            var c = Get(clientId);
            return c != null && c.Profile != null ? c.Profile.uid : null;
        }

        public static void Record(ulong clientId, string reason, string delta)
        {
            Get(clientId)?.Ledger(reason, delta);
        }

        public static CaptainRegistry Install(NetworkManager nm)
        {
            // Installing twice returns the first registry and leaves the NetworkManager hooks as
            // they are.
            if (Instance != null) return Instance;
            var go = new GameObject("CaptainRegistry");
            DontDestroyOnLoad(go);
            var r = go.AddComponent<CaptainRegistry>();
            r._nm = nm;
            r._secret = ProfileArgs.ReadSecret();
            // This assignment replaces any approval callback already set on the manager.
            nm.ConnectionApprovalCallback = r.Approve;
            nm.OnClientDisconnectCallback += r.OnDisconnect;
            Instance = r;
            Debug.Log($"[SeeFight3D] Captain registry installed " +
                      $"(profile service {ProfileClient.Host}:{ProfileClient.Port}, " +
                      $"secret={(string.IsNullOrEmpty(r._secret) ? "MISSING" : "ok")})");
            return r;
        }

        void Approve(NetworkManager.ConnectionApprovalRequest req,
                     NetworkManager.ConnectionApprovalResponse resp)
        {
            // No player object is made at approval in any branch, approved or not.
            resp.CreatePlayerObject = false;
            ulong id = req.ClientNetworkId;
            if (id == 0)
            {
                // The host's company is in-process; it never signs in.
                var host = StarterProfile.Create("SF-HOST", "Host");
                _byClient[id] = new Captain { ClientId = id, Profile = host };
                resp.Approved = true;
                return;
            }
            // Full means full: refusing here, before a network object is
            // spawned or a profile loaded, is what keeps the sea this side of
            // lag. The count excludes the host like every other count here.
            int count = 0;
            foreach (var c in _byClient.Values)
                if (c.Profile != null && c.Profile.uid != "SF-HOST") count++;
            // The cap is checked before the payload, so a full server turns everyone away whatever
            // they send.
            if (count >= RealmCatalog.ServerCap)
            {
                resp.Approved = false;
                resp.Reason = $"This sea is full ({count}/{RealmCatalog.ServerCap} captains). Choose another server.";
                Debug.LogWarning($"[SeeFight3D] Rejected client {id}: server full ({count}/{RealmCatalog.ServerCap})");
                return;
            }
            if (req.Payload != null && req.Payload.Length > 256)
            {
                // An oversized payload is a bug or an attack.
                resp.Approved = false;
                Debug.LogWarning($"[SeeFight3D] [Security] Rejected client {id}: oversized connection payload ({req.Payload.Length} bytes)");
                return;
            }
            var token = req.Payload != null && req.Payload.Length > 0
                ? System.Text.Encoding.UTF8.GetString(req.Payload) : null;
            // A client may ask to start ashore in the harbour instead of at
            // sea. Honoured only on a server started with --dev-cheats.
            bool startHarbour = false;
            // The suffix is stripped even without --dev-cheats, so the profile service always sees
            // the bare token.
            if (token != null && token.EndsWith("|harbour"))
            {
                token = token.Substring(0, token.Length - "|harbour".Length);
                startHarbour = ProfileArgs.Has("--dev-cheats");
            }
            if (SeeFight3D.Events.EventManager.RestartDue)
            {
                resp.Approved = false;
                resp.Reason = "The sea server is restarting.";
                return;
            }
            // The 128-character limit applies after the harbour suffix is removed.
            if (string.IsNullOrEmpty(token) || token.Length > 128)
            {
                resp.Approved = false;
                resp.Reason = "Sign in first.";
                Debug.LogWarning($"[SeeFight3D] Rejected client {id}: no session token");
                return;
            }

            // Deny by default until the profile service answers (it may itself
            // retry while a save is in flight on the client's previous session).
            resp.Pending = true;
            VerifyLoop(id, token, resp, Time.realtimeSinceStartup, startHarbour);
        }

        void VerifyLoop(ulong id, string token, NetworkManager.ConnectionApprovalResponse resp,
                        float started, bool startHarbour = false)
        {
            string map = MapSession.CurrentMapId;
            ProfileClient.Send(new ProfileRequest { op = "verify", token = token, secret = _secret,
                server = map }, 6000).ContinueWith(t =>
            {
                // A faulted or cancelled send becomes an error response, which the client sees as
                // a rejection.
                var r = t.IsCompletedSuccessfully ? t.Result
                    : new ProfileResponse { error = "profile service error" };
                _main.Enqueue(() =>
                {
                    // Retries are allowed only within 12 seconds of the first attempt. At 0.5
                    // seconds apart that is about 24 more asks before a retry answer falls through
                    // to rejection.
                    if (r.retry && Time.realtimeSinceStartup - started < 12f)
                    {
                        // Another connection is still saving this uid; back off and ask again.
                        InvokeAfter(0.5f, () => VerifyLoop(id, token, resp, started, startHarbour));
                        return;
                    }
                    if (!r.ok || r.profile == null)
                    {
                        resp.Approved = false;
                        resp.Reason = r.error ?? "Sign in failed.";
                        resp.Pending = false;
                        Debug.LogWarning($"[SeeFight3D] Rejected client {id}: {resp.Reason}");
                        return;
                    }
                    // Only one connection per captain: an older connection with
                    // the same uid is dropped.
                    bool dropped = false;
                    foreach (var old in new List<Captain>(_byClient.Values))
                        if (old.Profile.uid == r.profile.uid && old.ClientId != id)
                        {
                            Debug.Log($"[SeeFight3D] {r.profile.name} reconnected; dropping old client {old.ClientId}");
                            // Store the old session's progress before the new one loads the profile.
                            _byClient.Remove(old.ClientId);
                            Save(old, release: true);
                            _nm.DisconnectClient(old.ClientId, "Signed in elsewhere.");
                            dropped = true;
                        }
                    if (dropped)
                    {
                        // Ask again so the new session loads the profile as the old one left it.
                        InvokeAfter(0.5f, () => VerifyLoop(id, token, resp, started, startHarbour));
                        return;
                    }
                    // A captain already known to be flooding the server is turned
                    // away here, before a profile is loaded for them and a
                    // network object is spawned on their behalf.
                    if (PacketGuard.Barred(r.profile.uid))
                    {
                        resp.Approved = false;
                        resp.Pending = false;
                        resp.Reason = "Too many requests: wait a few minutes before you sail again.";
                        Debug.LogWarning($"[SeeFight3D] [Security] Rejected client {id} = {r.profile.uid}: barred after a flood");
                        return;
                    }
                    ProfileMigrations.Apply(r.profile);
                    r.profile.lastMap = map;
                    // Starting in the harbour clears the sea spot.
                    if (startHarbour) r.profile.seaAt = "";
                    // Any earlier entry for this client id is replaced.
                    _byClient[id] = new Captain
                    {
                        ClientId = id,
                        Token = token,
                        Profile = r.profile,
                    };
                    resp.Approved = true;
                    resp.Pending = false;
                    Debug.Log($"[SeeFight3D] Approved client {id} = {r.profile.name} ({r.profile.uid}) " +
                              $"gold={r.profile.gold} lvl={r.profile.level} elite={r.profile.eliteLevel}");
                    CaptainJoined?.Invoke(_byClient[id]);
                });
            });
        }

        void Update()
        {
            while (_main.TryDequeue(out var act))
                act();

            // Walking backwards lets RemoveAt keep the remaining indices valid. Timers an action
            // adds land at the end, past i, so they wait for a later frame.
            for (int i = _timers.Count - 1; i >= 0; i--)
            {
                if (Time.realtimeSinceStartup >= _timers[i].at)
                {
                    var act = _timers[i].act;
                    _timers.RemoveAt(i);
                    act();
                }
            }

            // Every server tells the directory it is alive and how full it is.
            _beatT -= Time.unscaledDeltaTime;
            if (_beatT <= 0f && _nm != null && _nm.IsServer)
            {
                _beatT = 5f;
                int count = 0;
                foreach (var c in _byClient.Values)
                    if (c.Profile != null && c.Profile.uid != "SF-HOST") count++;
                // With no current map session, the heartbeat reports 7777 plus the offset.
                int port = MapSession.Current != null ? MapSession.Current.port : NetworkGameManager.DefaultPort;
                int gamePort = port + RealmCatalog.PortOffset;
                ProfileClient.Send(new ProfileRequest
                {
                    op = "heartbeat",
                    secret = _secret,
                    server = MapSession.CurrentMapId,
                    port = gamePort,
                    players = count,
                    cap = RealmCatalog.ServerCap,
                }, 6000);
            }

            _saveT += Time.unscaledDeltaTime;
            // Every 15 seconds, captains with unsaved changes or a ship are saved. Captains with
            // neither are skipped.
            if (_saveT >= 15f)
            {
                _saveT = 0f;
                foreach (var c in _byClient.Values)
                    if (c.Dirty || c.Ship != null) Save(c, release: false);
            }
        }

        void OnDisconnect(ulong id)
        {
            if (!_byClient.TryGetValue(id, out var c)) return;
            // The entry is removed first, so the periodic save cannot send a second copy after the
            // releasing save.
            _byClient.Remove(id);
            if (c.Profile.uid == "SF-HOST") return;
            Save(c, release: true);
            Debug.Log($"[SeeFight3D] {c.Profile.name} left; profile saved and released");
        }

        void Save(Captain c, bool release)
        {
            if (c.Profile.uid == "SF-HOST") return;
            c.Ship?.ServerPullInto(c.Profile);     // the live ship is what the player has earned
            RecordSeaPosition(c);
            c.FlushTally();
            float now = Time.realtimeSinceStartup;
            // Only the time since the last save is added, and the clock is reset. Example:
            // SessionStart 100, now 160 adds 60, and the next save counts from 160.
            c.Profile.playSeconds += (long)(now - c.SessionStart);
            c.SessionStart = now;
            var entries = c.PendingLedger.ToArray();
            // The entries travel in the saved request, which is retried until
            // the service takes it.
            c.PendingLedger.Clear();
            c.Dirty = false;
            var req = new ProfileRequest
            {
                op = "save", secret = _secret, server = MapSession.CurrentMapId,
                profile = c.Profile, ledger = entries, release = release,
            };
            // The request is serialised once. Every retry rebuilds it from this snapshot, so later
            // changes to the profile do not leak into a retry.
            string json = JsonUtility.ToJson(req);
            SendSave(json, c.Profile.uid, 0);
        }

        // The ship's last sea spot only counts at sea, never once ashore.
        // A sunk ship keeps its previous spot.
        static void RecordSeaPosition(Captain c)
        {
            if (c.Ashore)
            {
                c.Profile.seaAt = "";
                return;
            }
            if (c.Ship == null || !SeaWorld.Active) return;
            var hull = c.Ship.GetComponent<SeeFight3D.Combat.ShipHullHealth>();
            if (hull != null && hull.IsSunk) return;
            var t = c.Ship.transform;
            var spot = t.position;
            float yaw = t.eulerAngles.y;
            var loadout = c.Ship.GetComponent<SeeFight3D.Combat.ShipLoadout>();
            // The loadout may supply its own spot and yaw. When it returns false, the stored spot
            // is left as it was.
            if (loadout != null && !loadout.ServerSeaSpot(out spot, out yaw))
                return;
            c.Profile.seaAt = MapSession.CurrentMapId;
            c.Profile.seaX = spot.x;
            c.Profile.seaZ = spot.z;
            c.Profile.seaYaw = yaw;
        }

        /// <summary>Asks the profile service to run the ranking and hands the
        /// caller the service's report (or the reason it failed).</summary>
        public void RequestRankRun(Action<string> done)
        {
            ProfileClient.Send(new ProfileRequest { op = "rank_run", secret = _secret,
                server = MapSession.CurrentMapId }, 6000).ContinueWith(t =>
            {
                var r = t.IsCompletedSuccessfully ? t.Result : null;
                _main.Enqueue(() =>
                {
                    // The service just wrote fresh stats over each captain's
                    // row; save ours afterwards so a pending save cannot put
                    // the old numbers back.
                    foreach (var c in _byClient.Values) c.Dirty = true;
                    done?.Invoke(r != null && r.ok ? r.state : "ranking failed: " + (r?.error ?? "no answer"));
                });
            });
        }

        void SendSave(string json, string uid, int attempt)
        {
            var req = JsonUtility.FromJson<ProfileRequest>(json);
            ProfileClient.Send(req, 6000).ContinueWith(t =>
            {
                var r = t.IsCompletedSuccessfully ? t.Result : null;
                if (r != null && r.ok)
                {
                    // The service reports the captain's pirate rank back with
                    // the save; put it on their ship.
                    if (r.pirateRank > 0)
                        _main.Enqueue(() =>
                        {
                            foreach (var c in _byClient.Values)
                                if (c.Profile?.uid == uid) c.Ship?.ServerSetPirateRank(r.pirateRank);
                        });
                    return;
                }
                _main.Enqueue(() =>
                {
                    // A lease refusal is final and is not retried.
                    if (r != null && r.error == "not your lease")
                    {
                        // Another server owns this profile now; nothing more to store here.
                        Debug.LogWarning($"[SeeFight3D] Save for {uid} refused: profile moved to another server");
                        return;
                    }
                    // Attempt 0 is the first send, so a save goes out at most 11 times, 1.5
                    // seconds apart.
                    if (attempt >= 10)
                    {
                        Debug.LogError($"[SeeFight3D] Profile save for {uid} gave up after {attempt} tries: {r?.error}");
                        return;
                    }
                    Debug.LogWarning($"[SeeFight3D] Profile save failed for {uid}: {r?.error}; retry {attempt + 1}");
                    InvokeAfter(1.5f, () => SendSave(json, uid, attempt + 1));
                });
            });
        }

        /// <summary>
        /// Each blocking save may take up to 3 seconds per captain. Unlike Save, this path neither
        /// records the sea spot, flushes the tally nor adds play time.
        /// </summary>
        void OnApplicationQuit()
        {
            // Best effort: the service also ages leases out on its own.
            foreach (var c in _byClient.Values)
            {
                if (c.Profile.uid == "SF-HOST") continue;
                c.Ship?.ServerPullInto(c.Profile);
                ProfileClient.SendBlocking(new ProfileRequest
                {
                    op = "save", secret = _secret, server = MapSession.CurrentMapId,
                    profile = c.Profile, ledger = c.PendingLedger.ToArray(), release = true,
                }, 3000);
            }
        }
    }
}
