using System.Collections.Generic;
using SeeFight3D.Net;
using SeeFight3D.Ships;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace SeeFight3D.Npc
{
/// <summary>
/// Server-side NPC ship movement.
///
/// FREE-ROAM mode (default): the ship keeps heading for a random destination in its sea zone.
/// Direction change is bounded by a max turn rate so it still visibly turns, and it replans
/// around land instead of sailing through it.
/// Waypoint mode (freeRoam off): the fixed-loop patrol over the waypoints.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public sealed class NpcShipPatrol : NetworkBehaviour
{
    [SerializeField] private float cruiseSpeed = 6.5f;
    [SerializeField] private float turnSpeed = 32f;
    [SerializeField] private float waypointReach = 18f;
    [SerializeField] private bool freeRoam = true;
    [SerializeField] private float roamRadius = 380f;
    [SerializeField] private Vector3 roamCenter = Vector3.zero;
    [SerializeField] private bool respawnOnSink = true;
    [SerializeField] private float respawnDelay = 18f;

    [SerializeField] private Vector3[] waypoints;
    private int _index;
    private Vector3 _roamTarget;
    private bool _hasRoamTarget;
    private float _heldT;
    private float _escapeT;

    // Obstacle avoidance
    private readonly List<Vector3> _path = new List<Vector3>();
    private int _pathIndex;
    private Vector3 _pathGoal;
    private bool _needPath = true;
    private float _blockedT;
    private int _failedPlans;

    // Fleet slow effect (Water gun): while _slowUntil is in the future, SpeedNow scales
    // the ship's cruise speed by _slowFactor.
    private float _slowFactor = 1f;
    private float _slowUntil;

    /// <summary>Water-gun hit: scale this ship's speed to <paramref name="factor"/> for
    /// <paramref name="seconds"/> seconds.</summary>
    public void Slow(float factor, float seconds)
    {
        // The factor is clamped to between 0.1 and 1, so a hit can never stop a ship or speed it
        // up. A later hit replaces both the factor and the end time.
        _slowFactor = Mathf.Clamp(factor, 0.1f, 1f);
        _slowUntil = Time.time + seconds;
    }

    private float SpeedNow => cruiseSpeed * (Time.time < _slowUntil ? _slowFactor : 1f);

    // Whether the ship respawns after sinking (on by default).
    public bool RespawnOnSink => respawnOnSink;

    /// <summary>Apply the per-ship respawn toggle.</summary>
    public void SetRespawn(bool on) => respawnOnSink = on;

    /// <summary>Override the 18s default respawn delay (at least 1s).</summary>
    public void SetRespawnDelay(float seconds) => respawnDelay = Mathf.Max(1f, seconds);

    // Cached identity, used to keep structures and anchored wrecks still.
    private NpcIdentity _id;
    private bool _leashed;

    /// <summary>Tag this NPC as a fleet member so its roam destinations always orbit its
    /// home point.</summary>
    public void SetLeashed(bool on) => _leashed = on;

    public float RespawnDelay => respawnDelay;
    public bool FreeRoam => freeRoam;

    public void SetWaypoints(Vector3[] points)
    {
        waypoints = points;
        _index = 0;
        // Assigning waypoints switches to waypoint mode, so the ship patrols them.
        freeRoam = false;
    }

    /// <summary>
    /// Random destination inside the ship's own sea ZONE, resampled until the nav grid
    /// says it is open water REACHABLE from here — a destination in a different lake
    /// would never path, so it is rejected rather than chased. If no valid destination is
    /// found the ship stays at its home point; without zones a legacy area is sampled.
    /// </summary>
    public Vector3 PickRoamPoint()
    {
        if (SeaWorld.Active)
        {
            var zone = SeaWorld.ZoneAt(roamCenter);
            if (zone != null)
            {
                // Keep the picked destination inside ITS zone's ocean area (minus shore margin).
                ShipNavGrid.EnsureBuilt(720f);
                // Usable half-width of the zone, kept at least 60. For example, a zone with half
                // 400 gives reach 290. Small zones are still clamped to 60 even if that reaches
                // past their edge.
                float reach = Mathf.Max(60f, zone.half - 110f);
                for (int i = 0; i < 16; i++)
                {
                    // Some destinations orbit the home point (roamRadius, default 380);
                    // the rest roam their zone so the fleet covers it all. A LEASHED ship
                    // always orbits its home point.
                    Vector3 p;
                    if (_leashed || Random.value < 0.55f)
                    {
                        float ang = Random.Range(0f, Mathf.PI * 2f);
                        // The square root of a uniform value spreads picks evenly over the disc's
                        // area. Without it they would bunch near the centre. For example, a value
                        // of 0.25 gives half the radius.
                        float rad = roamRadius * Mathf.Sqrt(Random.value);
                        p = roamCenter + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                    }
                    else
                        p = zone.offset + new Vector3(Random.Range(-reach, reach), 0f, Random.Range(-reach, reach));
                    // Keep the pick inside ITS zone's own half-size (and out of neighbours)
                    p.x = Mathf.Clamp(p.x, zone.offset.x - reach, zone.offset.x + reach);
                    p.z = Mathf.Clamp(p.z, zone.offset.z - reach, zone.offset.z + reach);
                    if (ShipNavGrid.Blocked(p)) continue;                  // land or rock field
                    // A point in open water but in a disconnected pocket would never path, so it
                    // is rejected here rather than chased.
                    if (!ShipNavGrid.Reachable(transform.position, p)) continue; // different lake

                    return p;
                }
                // After 16 rejected samples the home point is returned even though it was never
                // checked for being blocked or reachable.
                return roamCenter;   // own zone has no valid point: stay put
            }
        }

        // Legacy water-area sampling (demo scene / no zones).
        float area = Random.value;
        Vector3 c;
        float r;
        // Each fallback area is chosen with a fixed probability: 28%, 22%, 28%, 14%, and 8% for
        // the home disc.
        if (area < 0.28f)      { c = new Vector3(260f, 0f, 260f);    r = 90f; }
        else if (area < 0.50f) { c = new Vector3(80f, 0f, 80f);      r = 70f; }
        else if (area < 0.78f) { c = new Vector3(-80f, 0f, -40f);    r = 120f; }
        else if (area < 0.92f) { c = new Vector3(-300f, 0f, -260f);  r = 80f; }
        else                   { c = roamCenter;                      r = roamRadius; }
        float ang2 = Random.Range(0f, Mathf.PI * 2f);
        float rad2 = r * Mathf.Sqrt(Random.value);
        return c + new Vector3(Mathf.Cos(ang2) * rad2, 0f, Mathf.Sin(ang2) * rad2);
    }

    /// <summary>
    /// Configure (or reconfigure) the ship's free-roam area: home point, radius (at least 40)
    /// and optionally cruise speed. Switches to free-roam mode and picks a new target.
    /// </summary>
    public void ConfigureRoam(Vector3 center, float radius, float speed = -1f)
    {
        roamCenter = center;
        roamRadius = Mathf.Max(40f, radius);
        freeRoam = true;
        if (speed > 0f) cruiseSpeed = speed;
        PickRoamTarget(true);
    }

    /// <summary>Re-pick this ship's roam target.</summary>
    public void ResetRoam()
    {
        _hasRoamTarget = false;
        _index = 0;
        PickRoamTarget(true);
    }

    public override void OnNetworkSpawn()
    {
        var sync = GetComponent<ShipNetTransformSetup>();
        if (sync != null) sync.ConfigureAsNpc();
        if (IsServer) PickRoamTarget(true);
    }

    private void Update()
    {
        // Only the server moves a spawned ship; an unspawned one moves locally.
        bool spawned = IsSpawned;
        // A client copy of a spawned ship only receives synced transforms. Moving it locally would
        // fight the server.
        if (spawned && !IsServer) return;

        // Structures and anchored zero-cruise ships (shipwrecks) never move: disable the component.
        if (_id == null) _id = GetComponent<NpcIdentity>();
        if (_id != null && _id.Type != null &&
            (_id.Type.structure || (_id.Type.anchored && _id.Type.cruise < 0.05f)))
        {
            // Disabling stops Update for good on this component. Nothing here turns it back on.
            enabled = false;
            return;
        }

        Vector3 target;
        if (freeRoam)
        {
            if (!_hasRoamTarget) PickRoamTarget(force: true);
            target = _roamTarget;
        }
        else
        {
            if (waypoints == null || waypoints.Length == 0) return;
            target = waypoints[_index];
        }

        Vector3 pos = transform.position;
        // Flattening the target to the hull height keeps the look rotation and distance checks
        // horizontal.
        target.y = pos.y;

        Vector3 flat = new Vector3(target.x, 0f, target.z);
        // A target that moves more than 1 unit (squared distance over 1) from the goal of the
        // current route forces a replan.
        if ((flat - _pathGoal).sqrMagnitude > 1f) _needPath = true;

        // Replan only when the target changes or the route is exhausted.
        if (_needPath && ShipNavGrid.TryPathBudget())
        {
            _needPath = false;
            _pathGoal = flat;
            ShipNavGrid.EnsureBuilt(720f);
            _path.Clear();
            _path.AddRange(ShipNavGrid.FindPath(pos, target));
            _pathIndex = 0;
            if (_path.Count > 1 || ShipNavGrid.LineFree(pos, target)) _failedPlans = 0;
            // A single-node path whose straight line also fails means the destination is
            // not reachable — pick a fresh target instead.
            if (_path.Count == 1 && !ShipNavGrid.LineFree(pos, _path[0]))
            {
                // Eight consecutive failed plans count as trapped, but the teleport only runs on a
                // spawned ship. An unspawned one just keeps re-picking targets. The counter resets
                // whenever a plan yields more than one node or a clear straight line.
                if (++_failedPlans >= 8 && spawned)
                {
                    // Repeated failed plans: the ship is trapped in an enclosed pocket.
                    _failedPlans = 0;
                    Unstick(pos);
                }
                if (freeRoam)
                {
                    PickRoamTarget(force: true);
                    _needPath = true;
                    return;
                }
                // Waypoint mode skips an unreachable waypoint instead of retrying it. The length
                // is non-zero here because the earlier check returned on an empty or null array.
                _index = (_index + 1) % waypoints.Length;
                return;
            }
        }

        // Follow the route; advance through points we've reached.
        Vector3 aim = (_path.Count > 0 && _pathIndex < _path.Count) ? _path[_pathIndex] : target;
        aim.y = pos.y;
        Vector3 toAim = aim - pos; toAim.y = 0f;
        if (toAim.magnitude < waypointReach)
        {
            // An intermediate route node advances the index and ends the frame. Only the last node
            // (or the target when there is no route) counts as arrival.
            if (_pathIndex < _path.Count - 1) { _pathIndex++; return; }
            if (freeRoam) PickRoamTarget(force: true);
            else _index = (_index + 1) % waypoints.Length;
            _needPath = true;
            return;
        }
        Quaternion toRot = Quaternion.LookRotation(toAim.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, toRot, turnSpeed * Time.deltaTime);

        Vector3 fwd = transform.forward; fwd.y = 0f;
        // A ship pointing straight up or down has no horizontal heading. It turns in place this
        // frame and does not move.
        if (fwd.sqrMagnitude > 0.0001f)
        {
            // Land guard: never step into land ahead.
            if (!ShipNavGrid.Blocked(pos) && _heldT < 4f && ShipNavGrid.LandAhead(pos, fwd, 10f))
            {
                // Held at a wall: after 1.5s force a replan.
                _blockedT += Time.deltaTime;
                _heldT += Time.deltaTime;
                if (_blockedT > 1.5f)
                {
                    _blockedT = 0f;
                    _needPath = true;
                }
                return;
            }
            // Escape window: after 4 seconds held at a wall the land check is off for 2.5 seconds
            // so the ship can push past. Then both timers reset and the guard applies again.
            if (_heldT >= 4f)
            {
                _escapeT += Time.deltaTime;
                if (_escapeT > 2.5f) { _escapeT = 0f; _heldT = 0f; }
            }
            else _heldT = 0f;
            _blockedT = 0f;
            Vector3 step = pos + fwd.normalized * (SpeedNow * Time.deltaTime);
            // Keep hull on the sine surface
            step.y = OceanWaves.SampleHeight(step.x, step.z, Time.time);
            transform.position = step;
        }
    }

    /// <summary>
    /// Hard teleport-unstick for a ship trapped in an enclosed water pocket: move it — rotation
    /// preserved — to a clear point with an open route to another point of its zone, so it
    /// roams again.
    /// </summary>
    private void Unstick(Vector3 from)
    {
        SeaWorld.Region zone = SeaWorld.ZoneAt(roamCenter) ?? SeaWorld.ZoneAt(from);
        Vector3 center = zone != null ? zone.offset : roamCenter;
        float reach = zone != null ? Mathf.Max(60f, zone.half - 110f) : roamRadius;
        for (int q = 0; q < 40; q++)
        {
            Vector3 cand;
            if (q < 24)
            {
                // Expanding spiral up to ~500 u from the trapped position (escape a small pocket first)
                cand = from + Quaternion.Euler(0f, q * 47f, 0f) * Vector3.forward * (40f + 20f * q);
            }
            else
            {
                cand = center + new Vector3(Random.Range(-reach, reach), 0f, Random.Range(-reach, reach));
            }
            cand.x = Mathf.Clamp(cand.x, center.x - reach, center.x + reach);
            cand.z = Mathf.Clamp(cand.z, center.z - reach, center.z + reach);
            if (ShipNavGrid.Blocked(cand)) continue;
            // A candidate is kept only if it has an open route (more than one path node or a clear
            // line) to a random open point of the zone. Otherwise the ship could land in another
            // pocket. If all 40 tries fail, the ship stays where it is.
            Vector3 target = center + new Vector3(Random.Range(-reach, reach), 0f, Random.Range(-reach, reach));
            if (ShipNavGrid.Blocked(target)) continue;
            if (ShipNavGrid.FindPath(cand, target).Count <= 1 && !ShipNavGrid.LineFree(cand, target)) continue;
            cand.y = OceanWaves.SampleHeight(cand.x, cand.z, Time.time);
            var nt = GetComponent<NetworkTransform>();
            // When a NetworkTransform has authority here, Teleport is used so clients jump rather
            // than interpolate across land. Otherwise the position is set directly.
            if (nt != null && nt.IsSpawned && nt.CanCommitToTransform)
                nt.Teleport(cand, transform.rotation, transform.localScale);
            else transform.position = cand;
            _path.Clear();
            _needPath = true;
            Debug.Log($"[SeeFight3D] NPC unstuck: {name} {from:F0} -> {cand:F0} (no way out of an enclosed pocket)");
            return;
        }
    }

    /// <summary>Pick a new roam target (see <see cref="PickRoamPoint"/>) unless one is set and
    /// <paramref name="force"/> is false; a new target triggers a replan.</summary>
    private void PickRoamTarget(bool force) { if (!force && _hasRoamTarget) return; _roamTarget = PickRoamPoint(); _hasRoamTarget = true; _needPath = true; }
}
}
