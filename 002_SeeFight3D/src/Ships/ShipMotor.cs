using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Net.Security;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// The simplest sailing model: a heading, a speed, and a rudder.
    ///
    /// Movement is written straight to the transform rather than to a
    /// CharacterController — ships don't fall or climb.
    ///
    /// Authority: the server drives the position (or the ship itself when it
    /// is not networked). Speed / destination / sailing are NetworkVariables
    /// the server publishes, so clients can still turn, bank and render correctly.
    /// </summary>
    [RequireComponent(typeof(NetworkObject))]
    public sealed class ShipMotor : NetworkBehaviour
    {
        [SerializeField] private float maxSpeed = 12f;    // metres per second
        [SerializeField] private float turnSpeed = 50f;   // degrees per second at full rudder
        [SerializeField] private float accel = 5f;        // m/s^2
        [SerializeField] private float arriveRadius = 7f;

        private float _speed;          // authoritative, this frame
        private float _rudder;         // -1..1, -1 = hard left
        private Transform _follow;
        private float _followRange;
        private float _repathT;
        private Vector3 _lastPos;
        private float _stuckT;
        private ShipLoadout _loadout;
        private bool _loadoutLooked;

        private CaptainProfile _captain;
        private bool _captainLooked;

        private readonly List<Vector3> _path = new List<Vector3>();

        // Published so clients can animate sails and bank into the wake.
        // The client paths (CurrentSpeed, Sailing, Destination) read the vars
        // when spawned and fall back to local values only while not.
        private readonly NetworkVariable<float> _networkSpeed =
            new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<Vector3> _destination =
            new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _sailing =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        public float CurrentSpeed => IsSpawned ? _networkSpeed.Value : _speed;
        /// <summary>
        /// Speed as a fraction of top speed, clamped to 0..1; the 0.01 floor keeps a zero BaseSpeed
        /// from dividing by zero. Reverse speed counts by magnitude.
        /// </summary>
        public float NormalizedSpeed => Mathf.Clamp01(Mathf.Abs(CurrentSpeed) / Mathf.Max(BaseSpeed, 0.01f));
        public float Rudder => _rudder;
        public bool Sailing => IsSpawned ? _sailing.Value : _path.Count > 0;
        public Vector3 Destination => IsSpawned
            ? _destination.Value
            : (_path.Count > 0 ? _path[_path.Count - 1] : transform.position);

        /// <summary>The loadout and hull damage both slow you. The loadout lookup
        /// is cached, because this is read per frame.</summary>
        private float SpeedMultiplier
        {
            get
            {
                // The loadout lookup runs once, but the hull is fetched each call, so a hull added
                // later is still seen.
                if (!_loadoutLooked) { _loadout = GetComponent<ShipLoadout>(); _loadoutLooked = true; }
                // A damaged hull sails slower: full speed at 75% HP or more, easing
                // down to 70% speed at 0 HP.
                ShipHullHealth hull = GetComponent<ShipHullHealth>();
                float hp = hull != null ? hull.Normalized : 1f;
                // Worked example: at 0.375 HP, hp / 0.75 = 0.5, so the factor is Lerp(0.7, 1, 0.5)
                // = 0.85; at 0 HP it is 0.7, and from 0.75 up it is 1.
                float hullFactor = hp >= 0.75f ? 1f : Mathf.Lerp(0.7f, 1f, hp / 0.75f);

                return (_loadout != null ? _loadout.SpeedMultiplier : 1f) * hullFactor;
            }
        }

        /// <summary>True on the machine allowed to drive the position: the
        /// server, or the ship itself when it is not networked.</summary>
        private bool Authority => !IsSpawned || IsServer;

        /// <summary>Top speed in metres per second, from the captain's design
        /// (rated in knots), never below maxSpeed.</summary>
        public float BaseSpeed
        {
            get
            {
                if (!_captainLooked) { _captain = GetComponent<CaptainProfile>(); _captainLooked = true; }
                if (_captain == null) return maxSpeed;

                DesignDef def = DesignCatalog.Get(_captain.Design);
                if (def.SpeedKn <= 0f) return maxSpeed;

                // Knots in metres/sec, and never slower than the sailing physics
                // that the handling numbers were tuned against.
                return Mathf.Max(maxSpeed, def.SpeedKn / 1.94f);
            }
        }

        /// <summary>Turn rate scales with the hull's top speed, so faster designs
        /// also turn faster.</summary>
        private float TurnRate => Mathf.Max(turnSpeed, 80f) * Mathf.Max(1f, BaseSpeed / Mathf.Max(maxSpeed, 0.01f));

        public override void OnNetworkSpawn()
        {
            enabled = true;
            var nt = GetComponent<ShipNetTransformSetup>();
            if (nt != null) nt.ConfigureAsPlayer();

            if (IsServer)
            {
                // NPCs and players share one navigation grid.
                ShipNavGrid.EnsureBuilt(Mathf.Max(120f, 600f * 1.2f));
            }

            // A ship you own gets a click controller the moment it is known to be
            // ours, so the panel works on a ship spawned after connecting.
            //
            // Only on a player ship: `IsOwner` is also true on the server while
            // hosting, which would otherwise add the controller to ships that
            // aren't yours.
            if (IsOwner
                && !Application.isBatchMode
                && GetComponent<NetworkObject>().IsPlayerObject
                && GetComponent<ShipClickControl>() == null)
            {
                gameObject.AddComponent<ShipClickControl>();
            }
        }

        private void Start()
        {
            // Not networked (a character preview, say): drive itself.
            if (!IsSpawned)
            {
                // A ship that is not spawned never gets OnNetworkSpawn, so the grid and the click
                // controller have to be set up here instead.
                ShipNavGrid.EnsureBuilt(Mathf.Max(120f, 600f * 1.2f));
                if (name.StartsWith("PlayerShip") && GetComponent<ShipClickControl>() == null)
                    gameObject.AddComponent<ShipClickControl>();
            }
        }

        // Public entry points: works standalone, and routes through the server
        // when networked.

        public void SailTo(Vector3 point)
        {
            // Orders are on the water plane; Y is dropped before any path or clamp sees it.
            point.y = 0f;
            if (Authority) ServerSailTo(ClampFor(point), null, 0f);
            else SailToServerRpc(point);
        }

        public void Follow(NetworkObject target, float keepWithin)
        {
            if (target == null) return;
            if (Authority) ServerSailTo(target.transform.position, target.transform, keepWithin);
            else FollowServerRpc(target.NetworkObjectId, keepWithin);
        }

        public void Stop()
        {
            if (Authority) ServerStop();
            else StopServerRpc();
        }

        [ServerRpc]
        private void SailToServerRpc(Vector3 point)
        {
            // Rate limit per owner first, so a flood of RPCs is dropped before any other work is
            // done.
            if (!PacketGuard.Allow(OwnerClientId, "sail", 30f, 60f)) return;
            // A NaN or infinite point would poison the path search and the transform, so it counts
            // as a strike and is dropped.
            if (!float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z))
            { PacketGuard.Strike(OwnerClientId, "sail point not finite"); return; }
            GetComponent<CaptainProfile>()?.ServerActionCancelsLeave("set sail");
            ServerSailTo(ClampFor(point), null, 0f);
        }

        [ServerRpc]
        private void FollowServerRpc(ulong targetId, float keepWithin)
        {
            if (!PacketGuard.Allow(OwnerClientId, "follow", 20f, 40f)) return;
            if (!float.IsFinite(keepWithin)) { PacketGuard.Strike(OwnerClientId, "follow distance not finite"); return; }
            GetComponent<CaptainProfile>()?.ServerActionCancelsLeave("set sail");
            // An unknown or despawned id is silently ignored.
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject target)
                && target != null && target != NetworkObject)
            {
                // Only the client's keep-within distance is clamped, to 20..110; the target's
                // position is read on the server. Following yourself is rejected above.
                ServerSailTo(target.transform.position, target.transform, Mathf.Clamp(keepWithin, 20f, 110f));
            }
        }

        [ServerRpc]
        private void StopServerRpc()
        {
            if (!PacketGuard.Allow(OwnerClientId, "stop", 10f, 20f)) return;
            ServerStop();
        }

        /// <summary>Dev-only: place the ship somewhere specific.</summary>
        public void DevTeleport(Vector3 pos, Quaternion rot)
        {
            if (Authority) ServerTeleport(pos, rot);
            else DevTeleportServerRpc(pos, rot);
        }

        [ServerRpc]
        private void DevTeleportServerRpc(Vector3 pos, Quaternion rot)
        {
            // Only honoured when the server was launched with --dev-cheats.
            if (!ProfileArgs.Has("--dev-cheats"))
            {
                Debug.LogWarning($"[SeeFight3D] Refused teleport from client {OwnerClientId} (no --dev-cheats)");
                return;
            }
            ServerTeleport(pos, rot);
        }

        /// <summary>Server-side: stop the ship and move it to a position and rotation.</summary>
        public void ServerTeleport(Vector3 pos, Quaternion rot)
        {
            // Stop first so the old path doesn't drag the ship off the new spot on the next
            // Update.
            ServerStop();
            // NetworkTransform drives the transform authoritatively; a bare
            // transform.SetPositionAndRotation would fight it.
            var nt = GetComponent<NetworkTransform>();
            // Teleport through NetworkTransform only when it is spawned and may write here;
            // otherwise setting the transform directly is the only option.
            if (nt != null && nt.IsSpawned && nt.CanCommitToTransform)
            {
                nt.Teleport(pos, rot, transform.localScale);
            }
            else
            {
                transform.SetPositionAndRotation(pos, rot);
            }
        }

        // --------------------------------------------------------------------

        /// <summary>Clamps a player's sail order to the map and to the zones
        /// the captain may enter.</summary>
        private Vector3 ClampFor(Vector3 p)
        {
            p = Clamp(p);
            // Only player sail orders are gated here; follow targets and AI plots
            // go through ServerSailTo directly.
            CaptainProfile c = GetComponent<CaptainProfile>();
            if (c == null || !SeaWorld.Active) return p;

            SeaWorld.Region dest = SeaWorld.ZoneAt(p);
            SeaWorld.Region home = SeaWorld.ZoneAt(transform.position);
            // The point is kept as is when either end is outside every zone, when it stays in the
            // same zone, or when the captain may enter the destination.
            if (dest == null || home == null || dest == home || c.MayEnter(dest.code)) return p;

            // Refuse the locked zone: keep the point inside the current zone.
            Vector3 local = p - home.offset;
            // A half-width of 575 around the home zone's offset, applied per axis, keeps the point
            // inside that zone's square.
            float half = 575f;
            local.x = Mathf.Clamp(local.x, -half, half);
            local.z = Mathf.Clamp(local.z, -half, half);
            c.ServerGateNotice(dest);
            Vector3 kept = home.offset + local;
            kept.y = 0f;
            return kept;
        }

        /// <summary>Side-effect-free clamp: the active sea world's bounds when one
        /// is loaded, otherwise the current map's sailing bounds. Flattens Y.</summary>
        private static Vector3 Clamp(Vector3 p)
        {
            // The sea-world clamp takes priority over the per-map bounds when both exist.
            p = SeaWorld.Active ? SeaWorld.Clamp(p) : MapGrid.ClampSail(MapSession.CurrentMapId, p);
            p.y = 0f;
            return p;
        }

        private void ServerSailTo(Vector3 point, Transform follow, float keepWithin)
        {
            ShipHullHealth hull = GetComponent<ShipHullHealth>();
            // Sunk ships keep their old state; the order is simply dropped.
            if (hull != null && hull.IsSunk) return;  // sunk ships don't go anywhere

            // A repair that can't be done under way blocks sailing until it is cancelled.
            if (!_loadoutLooked) { _loadout = GetComponent<ShipLoadout>(); _loadoutLooked = true; }
            // The order is refused rather than queued; the player has to cancel the repair and
            // order again.
            if (_loadout != null && _loadout.Repairing && !_loadout.RepairWhileMoving)
            {
                _loadout.ServerNotice("Repairing: press Repair again to cancel and sail", false);
                return;
            }

            _follow = follow;
            _followRange = keepWithin;
            _path.Clear();
            // FindPath may return an empty list, meaning no route; the ship then reports not
            // sailing, and Destination falls back to the requested point.
            _path.AddRange(ShipNavGrid.FindPath(transform.position, point));
            // Follow targets re-plot 1.2 s from now; the stuck timer restarts for the new plan.
            _repathT = 1.2f;
            _stuckT = 0f;
            if (IsSpawned)
            {
                _destination.Value = _path.Count > 0 ? _path[_path.Count - 1] : point;
                _sailing.Value = _path.Count > 0;
            }
        }

        /// <summary>Server-side stop, for combat to call directly (an AI firing
        /// commands at a networked ship over its owner-only RPC does nothing).</summary>
        public void ServerHalt()
        {
            // Outside the server this does nothing, so callers can use it without checking.
            if (IsServer) ServerStop();
        }

        public void ServerStop()
        {
            _path.Clear();
            _follow = null;
            if (IsSpawned) _sailing.Value = false;
        }

        private void Update()
        {
            // Clients never move the ship; they only read the published variables.
            if (!Authority) return;
            float dt = Time.deltaTime;

            // A sunk ship is a prop. Controls, AI and combat all stop just by
            // checking IsSunk; this stops the ship itself.
            ShipHullHealth hull = GetComponent<ShipHullHealth>();
            if (hull != null && hull.IsSunk)
            {
                _path.Clear();
                _speed = 0f;
                // Publishing keeps clients from still showing the last speed and sailing state.
                Publish();
                return;
            }

            if (_follow != null)
            {
                // Close enough to the target: hold. Otherwise re-plot toward it
                // periodically, or as soon as the path runs out.
                if (Flat(_follow.position - transform.position).magnitude <= _followRange * 0.9f)
                {
                    // Holding at 90% of the range gives a margin so the ship doesn't start and
                    // stop at the edge.
                    _path.Clear();
                }
                else if ((_repathT -= dt) <= 0f || _path.Count == 0)
                {
                    _repathT = 1.2f;
                    _path.Clear();
                    _path.AddRange(ShipNavGrid.FindPath(transform.position, _follow.position));
                }
                // Following a ship that has just sunk would chase a prop forever.
                ShipHullHealth followHull = _follow.GetComponent<ShipHullHealth>();
                if (followHull != null && followHull.IsSunk)
                {
                    _follow = null;
                    _path.Clear();
                }
            }

            // ---- Decide the target speed and rudder ----
            float targetSpeed = 0f;
            // The rudder resets each frame, so it reads zero whenever there is nothing to steer
            // toward.
            _rudder = 0f;

            if (_path.Count > 0)
            {
                Vector3 toWaypoint = Flat(_path[0] - transform.position);
                float dist = toWaypoint.magnitude;
                bool isLast = _path.Count == 1;
                // Intermediate waypoints are cleared within a wider radius so the
                // ship doesn't circle them.
                if (dist < (isLast ? 0.05f : arriveRadius * 2.2f))
                {
                    // A waypoint reached this frame gives zero target speed, so the ship pauses
                    // one frame between waypoints.
                    _path.RemoveAt(0);
                }
                else
                {
                    // Turn toward it, limited by the turn rate.
                    float angle = Vector3.SignedAngle(Flat(transform.forward), toWaypoint, Vector3.up);
                    float turn = Mathf.Clamp(angle, -TurnRate * dt, TurnRate * dt);
                    transform.Rotate(0f, turn, 0f, Space.World);
                    // The rudder reaches full deflection at 45 degrees off course; it is only for
                    // display, and the actual turn is the clamped value.
                    _rudder = Mathf.Clamp(angle / 45f, -1f, 1f);

                    targetSpeed = BaseSpeed * SpeedMultiplier;
                }
            }

            // Speed is set directly, without easing; the single-waypoint arrival
            // check below stops the ship.
            _speed = targetSpeed;

            Vector3 heading = Flat(transform.forward).normalized;
            float step = _speed * dt;
            Vector3 next = transform.position + heading * step;

            // Near the final waypoint, land ON it in this frame's step instead
            // of parking just outside.
            if (_path.Count == 1 && _speed > 0f)
            {
                Vector3 toWp = Flat(_path[0] - transform.position);
                float dist = toWp.magnitude;
                // Turn radius is speed divided by the turn rate in radians: 15.5 m/s at 103
                // degrees per second (1.8 rad/s) gives about 8.6 m.
                float turnRadius = _speed / Mathf.Max(TurnRate * Mathf.Deg2Rad, 0.01f);
                if (dist <= step + 0.01f)
                {
                    // Keeps the current height and takes only the waypoint's X and Z.
                    next = new Vector3(_path[0].x, transform.position.y, _path[0].z);
                    _path.Clear();
                    _speed = 0f;
                    if (IsSpawned && IsServer) _sailing.Value = false;
                }
                else if (dist < turnRadius * 2f)
                {
                    // Inside the turning circle, move straight toward the waypoint
                    // rather than sweeping a circle around it.
                    next = transform.position + (toWp / dist) * step;
                }
            }

            // Don't drive into land. Look ahead by the distance to the next
            // waypoint, between 1.5 and 6 metres.
            float look = _path.Count > 0
                ? Mathf.Clamp(Flat(_path[0] - transform.position).magnitude, 1.5f, 6f)
                : 6f;
            // Stops only when the probe ahead is blocked and the current spot isn't, so a ship
            // already on a blocked cell can still move out.
            if (_speed > 0.1f && ShipNavGrid.Blocked(next + heading * look) && !ShipNavGrid.Blocked(transform.position))
            {
                _speed = 0f;
                next = transform.position;
            }

            transform.position = next;

            // Stuck watchdog: asked to sail but not getting anywhere, run the
            // plot again rather than sit with a ghost destination.
            if (_path.Count > 0)
            {
                // Counts only when asked to move at more than 1 m/s yet it moved under 0.1 m this
                // frame, so deliberate holds don't trigger a re-plot.
                if (Flat(transform.position - _lastPos).sqrMagnitude < 0.01f && targetSpeed > 1f)
                    _stuckT += dt;
                else _stuckT = 0f;
                if (_stuckT > 2.5f)
                {
                    Vector3 dest = _path[_path.Count - 1];
                    // Re-plotting keeps the follow target and range, and it resets _stuckT, so
                    // this fires at most once per 2.5 s.
                    ServerSailTo(dest, _follow, _followRange);
                }
            }
            _lastPos = transform.position;

            Publish();
        }

        private void Publish()
        {
            if (!IsSpawned || !IsServer) return;
            // Only when it changes, and with a dead band on the continuous
            // value — every write is bandwidth to every client.
            if (Mathf.Abs(_networkSpeed.Value - _speed) > 0.05f) _networkSpeed.Value = _speed;
            bool sailing = _path.Count > 0;
            if (_sailing.Value != sailing) _sailing.Value = sailing;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
