/*
 * Holds a captain's server-side dev commands, currency spending, and the full-profile snapshot
 * path, plus the networked fields for the captain's stats. Each owner-facing method checks that
 * the object is spawned and owned, then calls a ServerRpc; on the server that RPC runs Guard and
 * any --dev-cheats check before changing Captain.Profile. After a change, ServerSendSnapshot turns
 * the profile into JSON, splits it into numbered chunks and sends them only to the owner.
 * SnapshotChunkClientRpc rebuilds the JSON on the owner, sets LastSnapshot and raises
 * SnapshotReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        [ServerRpc]
        void DevCrewExpireInServerRpc(FixedString64Bytes id, int seconds)
        {
            if (!Guard("DevCrewExpireIn")) return;
            if (!ProfileArgs.Has("--dev-cheats") || Captain?.Profile?.crew == null) return;
            // Crew entries are matched by comparing their string id with the fixed string's text;
            // an id that is not owned changes nothing.
            var owned = Captain.Profile.crew.Find(c => c.id == id.ToString());
            if (owned == null) return;
            // Negative seconds are clamped, so for example -5 makes the entry expire now, and
            // _crewTick becomes 1.
            owned.expiresUnix = Combat.CrewEffects.NowUnix + Math.Max(0, seconds);
            _crewTick = Math.Max(0, seconds) + 1f;
        }

        public void DevGrant(long xp, long elp, long gold, long pearls, long crystals = 0)
        {
            // Only the owning client of a spawned object sends the request; the server still runs
            // its own checks.
            if (IsSpawned && IsOwner)
            {
                DevGrantServerRpc(xp, elp, gold, pearls, crystals);
            }
        }

        [ServerRpc]
        void DevGrantServerRpc(long xp, long elp, long gold, long pearls, long crystals)
        {
            if (!Guard("DevGrant")) return;
            if (Captain == null) return;
            // The server checks for --dev-cheats itself, so a client cannot get the grant just by
            // sending the RPC.
            if (!ProfileArgs.Has("--dev-cheats")) { Debug.LogWarning($"[SeeFight3D] Refused dev grant from client {OwnerClientId} (no --dev-cheats)"); return; }
            var profile = Captain.Profile;
            // Each amount is clamped at zero, so a negative argument adds nothing and can never
            // lower a balance.
            profile.pearls  = profile.pearls  + Math.Max(0, pearls);
            profile.crystals = profile.crystals + Math.Max(0, crystals);
            Captain.Ledger("dev_grant", $"pearls:+{pearls},crystals:+{crystals},gold:+{gold},elp:+{elp}");
            // XP, elp and gold go through Grant, while pearls and crystals were added directly
            // above; the snapshot then pushes the new totals to the owner.
            Grant(Math.Max(0, xp), Math.Max(0, elp), Math.Max(0, gold), "dev_grant");
            ServerSendSnapshot();
        }

        public void DevRankRun()
        {
            if (IsSpawned && IsOwner) DevRankRunServerRpc();
        }

        [ServerRpc]
        void DevRankRunServerRpc()
        {
            if (!Guard("DevRankRun")) return;
            if (!ProfileArgs.Has("--dev-cheats") || CaptainRegistry.Instance == null) return;
            // The rank run is requested through the registry, and its result message is only
            // logged.
            CaptainRegistry.Instance.RequestRankRun(msg =>
                Debug.Log($"[SeeFight3D] Dev rank run: {msg}"));
        }

        public void DevRenown(long amount)
        {
            if (IsSpawned && IsOwner) DevRenownServerRpc(amount);
        }

        [ServerRpc]
        void DevRenownServerRpc(long amount)
        {
            if (!Guard("DevRenown")) return;
            if (Captain == null) return;
            if (!ProfileArgs.Has("--dev-cheats")) { Debug.LogWarning($"[SeeFight3D] Refused dev renown from client {OwnerClientId} (no --dev-cheats)"); return; }
            // Grant, refresh, then send, in that order, so the snapshot the owner gets already
            // holds the new renown.
            ServerGrantRenown(Math.Max(0, amount));
            ServerRefresh();
            ServerSendSnapshot();
        }

        // ---- paying for things ----------------------------------------------

        /// <summary>Spend a currency. False (and nothing changes) if the captain cannot afford it;
        /// only gold and pearls are spendable here.</summary>
        bool Pay(Combat.Currency c, long cost)
        {
            var p = Captain.Profile;

            // A negative cost is refused, because subtracting it would add currency.
            if (cost < 0) return false;

            switch (c)
            {
                // The balance is checked before subtracting, so a cost of 50 against 40 gold
                // returns false and leaves 40.
                case Combat.Currency.Gold:    { if (p.gold < cost) return false; p.gold -= cost; return true; }
                case Combat.Currency.Pearls:  { if (p.pearls < cost) return false; p.pearls -= cost; return true; }
                // Any currency besides gold and pearls is refused, even though Cur names a third
                // one.
                default: return false;
            }
        }

        /// <summary>
        /// Gives the display name of a currency; anything besides pearls and gold is shown as event
        /// tokens.
        /// </summary>
        static string Cur(Combat.Currency c) => c switch
        {
            Combat.Currency.Pearls => "pearls",
            Combat.Currency.Gold => "gold",
            _ => "event tokens",
        };

        // ---- pushing the profile to the captain ------------------------------

        /// <summary>Owner asks for a fresh copy of the profile.</summary>
        public void RequestSnapshot()
        {
            // Only the owner can request a fresh copy; the server answers with a full snapshot.
            if (IsSpawned && IsOwner) SnapshotServerRpc();
        }

        [ServerRpc]
        void SnapshotServerRpc()
        {
            if (!Guard("Snapshot")) return;
            ServerSendSnapshot();
        }

        /// <summary>Server: push the whole profile to the owner in chunks.</summary>
        public void ServerSendSnapshot()
        {
            // Does nothing on clients or before a captain is attached.
            if (!IsServer || Captain == null) return;
            // Runs before serialising, so whatever it writes into the profile is included in the
            // JSON.
            ServerPullInto(Captain.Profile);
            // The badge is recomputed here rather than shipped from wherever the profile was made.
            Captain.Profile.isAdmin = AdminCatalog.ServerIsAdmin(Captain.Profile);

            // The logbook is left out of the snapshot; the rest of the profile ships in chunks.
            var saved = Captain.Profile.logbook;
            // The logbook is detached only while serialising, and the finally block puts it back
            // even if ToJson throws.
            Captain.Profile.logbook = null;
            string json;
            try { json = JsonUtility.ToJson(Captain.Profile); }
            finally { Captain.Profile.logbook = saved; }

            var bytes = Encoding.UTF8.GetBytes(json);
            // Each snapshot gets a new sequence number, so the receiver can tell its chunks apart
            // from those of an earlier one.
            int seq = ++_snapSeq;
            // This is a ceiling division. With a chunk size of 1000, 2500 bytes give 3 chunks, and
            // the last one is 500 bytes. Empty data still gives one chunk.
            int count = Mathf.Max(1, (bytes.Length + SnapshotChunk - 1) / SnapshotChunk);
            // The chunks are sent only to the owning client, not to every observer.
            var toOwner = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } } };
            for (int i = 0; i < count; i++)
            {
                int len = Math.Min(SnapshotChunk, bytes.Length - i * SnapshotChunk);
                var part = new byte[len];
                Buffer.BlockCopy(bytes, i * SnapshotChunk, part, 0, len);
                SnapshotChunkClientRpc(seq, i, count, part, toOwner);
            }
        }

        int _rxSeq = -1;

        [ClientRpc]
        void SnapshotChunkClientRpc(int seq, int index, int count, byte[] data, ClientRpcParams _ = default)
        {
            // Other clients that hold this object ignore the chunk.
            if (!IsOwner) return;
            // Malformed headers are dropped. A snapshot split into more than 64 chunks is never
            // put back together on the receiving side.
            if (data == null || count <= 0 || count > 64 || index < 0 || index >= count) return;
            // A new sequence number or a different chunk count throws away any partial buffer and
            // starts counting again.
            if (seq != _rxSeq || _rx == null || _rx.Length != count) { _rxSeq = seq; _rx = new byte[count][]; _rxGot = 0; }
            // A duplicate chunk is ignored, so it is not counted twice toward completion.
            if (_rx[index] != null) return;
            _rx[index] = data;
            if (++_rxGot < count) return;

            string json;
            try
            {
                using var ms = new MemoryStream();
                // The parts are joined in index order, whatever order they arrived in.
                foreach (var part in _rx) ms.Write(part, 0, part.Length);
                // Only the written length is decoded, because GetBuffer can return a larger
                // backing array.
                json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
            catch (Exception e) { Debug.LogWarning($"[SeeFight3D] Profile snapshot {seq} unreadable: {e.Message}"); return; }
            finally { _rx = null; }

            // A null result is dropped, leaving LastSnapshot unchanged.
            var p = JsonUtility.FromJson<ProfileData>(json);
            if (p == null) return;
            LastSnapshot = p;
            SnapshotReceived?.Invoke(p);
        }
        // Partial damage carried between shots, keyed by a target's storage key.
        readonly Dictionary<string, float> _damageCarry = new Dictionary<string, float>();
        readonly Dictionary<string, List<float>> _pvpKills = new Dictionary<string, List<float>>();

        /// <summary>
        /// These fields can be written only by the server and read by every client.
        /// </summary>
        readonly NetworkVariable<FixedString32Bytes> _uid = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<FixedString64Bytes> _name = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<FixedString32Bytes> _design = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<FixedString64Bytes> _guild = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> _level = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> _eliteLevel = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<long> _renown = new(writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// The pirate rank starts at 1 rather than 0.
        /// </summary>
        readonly NetworkVariable<int> _pirateRank = new(1, writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<byte> _goldDecks = new(writePerm: NetworkVariableWritePermission.Server);
        readonly NetworkVariable<byte> _eliteDecks = new(writePerm: NetworkVariableWritePermission.Server);

        // Counters. Only the owner reads these, and only the server writes them.
        readonly NetworkVariable<long> _xp = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<long> _elp = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<long> _gold = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<long> _pearls = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<long> _crystals = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<long> _mojo = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        readonly NetworkVariable<FixedString4096Bytes> _quests = new(writePerm: NetworkVariableWritePermission.Server, readPerm: NetworkVariableReadPermission.Owner);
        /// <summary>
        /// The harbor position starts at (0, 0, -300), which is not the same as HarborCentre below.
        /// </summary>
        readonly NetworkVariable<Vector3> _harbor = new(new Vector3(0, 0, -300), writePerm: NetworkVariableWritePermission.Server);

        public Combat.CrewStats Crew { get; private set; } = Combat.CrewStats.None;

        /// <summary>
        /// This value is static and writable, so any change to it affects every instance.
        /// </summary>
        public static Vector3 HarborCentre = new Vector3(0, 0, -330);
        readonly NetworkVariable<double> _leaveAt = new(writePerm: NetworkVariableWritePermission.Server);
        float _restockTick = 5;
        /// <summary>
        /// These random generators are static, so every CaptainProfile instance draws from the same
        /// two.
        /// </summary>
        static readonly System.Random _boardRng = new System.Random();
        static readonly System.Random _lootRng = new System.Random();
    }
}
