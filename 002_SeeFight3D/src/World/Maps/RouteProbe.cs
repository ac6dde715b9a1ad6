/*
 * Two probes, each switched on by a launch argument, drive the local ship through scripted sea
 * checks and write screenshots and a JSON verdict into the directory named after the flag. Each
 * class only subscribes to scene loads in a static initializer, adds one instance of itself when
 * the Ocean scene loads, and runs its whole check in the Start coroutine. That coroutine waits up
 * to 45 s for MapRuntime.LocalShip, steers through ShipMotor, captures frames with Snap, then
 * calls Write and quits. All timing uses unscaled real time, so Time.timeScale does not stretch
 * any timeout.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeeFight3D.Ships;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Manual harness (241.md): walks the local ship along the connected
    /// harbour→reef→open-water→east-gate track, enabled by the launch argument
    ///   <c>--route-test &lt;dir&gt;</c>
    /// taking a screenshot after each leg and writing
    /// <c>route_result.json</c> of what it did (ok, seconds, metres sailed
    /// and the time of each leg).
    ///
    /// Only runs outside -batchmode, in the Ocean scene, with a real ship,
    /// nav grid, sea and camera.
    /// </summary>
    public sealed class RouteProbe : MonoBehaviour
    {
        // The route: harbour mouth → reef approach → open water →
        // the east gate into 2-1 → across 2-1 to the 3-1 border.
        private static readonly (string, Vector3)[] Route =
        {
            ("harbour mouth", new Vector3(-40, 0f, -300f)),
            ("reef approach", new Vector3(140, 0f, 120f)),
            ("open water", new Vector3(380f, 0f, 120f)),
            ("east gate 1-1", new Vector3(585f, 0f, 20f)),
            ("2-1 arrival", new Vector3(700f, 0f, 0f)),
            ("2-1 centre", new Vector3(1200f, 0f, -60f)),
            ("2-1 / 3-1 border", new Vector3(1795f, 0f, 0f)),
        };

        /// <summary>
        /// Output directory taken from the argument after --route-test; Start sets it before any
        /// Snap or Write, and both build their paths from it.
        /// </summary>
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Batch mode and launches with no value after the flag skip the probe; Arg returns
            // null both when the flag is absent and when it is the last argument.
            if (Application.isBatchMode || Arg("--route-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The lookup stops a second probe from being added if the Ocean scene loads again;
                // the handler is never removed.
                if (s.name == "Ocean" && FindAnyObjectByType<RouteProbe>() == null)
                    new GameObject("RouteProbe").AddComponent<RouteProbe>();
            };
        }

        /// <summary>
        /// Returns the argument that follows flag, matched case-insensitively; the loop stops one
        /// short of the end so args[i + 1] always exists, e.g. ["game", "--route-test"] gives null.
        /// </summary>
        private static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so the whole route is driven frame by
        /// frame from here.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            _dir = Arg("--route-test");
            // The folder must exist before the screenshots and the result file are written; an
            // existing folder is left as is.
            Directory.CreateDirectory(_dir);
            float wait = 0f;
            // Polls every frame for up to 45 real seconds; a ship that appears later than that
            // ends the run with a "no ship" result.
            while (MapRuntime.LocalShip() == null && wait < 45f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }

            var ship = MapRuntime.LocalShip();
            // Write itself quits the application for the "no ship" log, so yield break only ends
            // the coroutine.
            if (ship == null) { Write(false, "no ship", 0, 0); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var motor = ship.GetComponent<ShipMotor>();
            var cam = CameraFx.ShipCameraFollow.Instance;
            var log = new StringBuilder();
            // start, dist and last span the whole route; dist sums per-frame horizontal steps, so
            // it is the distance actually sailed and not the straight-line distance between
            // way-points.
            float start = Time.realtimeSinceStartup;
            float dist = 0f;
            var last = ship.transform.position;

            // Cleared by any leg that ends more than 30 m from its way-point; the later legs still
            // run.
            bool ok = true;
            yield return Snap("route_00_start");
            for (int i = 0; i < Route.Length; i++)
            {
                var (name, at) = Route[i];
                motor.SailTo(at);
                float leg0 = Time.realtimeSinceStartup;
                float w = 0f;
                float reissue = 0f;
                // A leg ends within 30 m horizontally of the way-point or after 180 real seconds;
                // with seven way-points the sailing can take at most about 21 minutes, plus
                // screenshots.
                while (Flat(ship.transform.position - at).magnitude > 30f && w < 180f)
                {
                    w += Time.unscaledDeltaTime;
                    // Flat drops the height, so vertical motion of the hull does not add to the
                    // distance.
                    dist += Flat(ship.transform.position - last).magnitude;
                    last = ship.transform.position;
                    if (cam != null) cam.Recenter();
                    // The ship may stop a touch off the way-point; re-issue now and then.
                    if ((reissue += Time.unscaledDeltaTime) > 10f) { reissue = 0f; motor.SailTo(at); }
                    yield return null;
                }
                // Measured again because the loop may have ended on the 180 s timeout rather than
                // on arrival.
                bool reached = Flat(ship.transform.position - at).magnitude <= 30f;
                ok &= reached;
                // Appends e.g. "reef approach +42s; " or "reef approach NOT REACHED +180s; ", with
                // seconds counted in real time from this leg's SailTo.
                log.Append($"{name} {(reached ? "" : "NOT REACHED ")}+{Time.realtimeSinceStartup - leg0:0}s; ");
                // Gives e.g. route_07_2-1_-_3-1_border: the index is padded to two digits, spaces
                // become underscores and the slash a hyphen, so the name is a valid file name.
                yield return Snap($"route_{i + 1:00}_{name.Replace(' ', '_').Replace('/', '-')}");
            }

            // ok is true only if every leg was reached; seconds includes the opening screenshot,
            // since start was taken before it.
            Write(ok, log.ToString(), Time.realtimeSinceStartup - start, dist);
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Projects a vector onto the horizontal plane, so every arrival and distance check ignores
        /// height.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        /// <summary>
        /// Builds the JSON by hand with the log as a raw string field, so leg names must stay free
        /// of quotes and backslashes for the file to parse.
        /// </summary>
        private void Write(bool ok, string log, float seconds, float metres)
        {
            // Seconds and metres are rounded to whole numbers, and the time is UTC to the second.
            string json =
                "{" +
                $"\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                $"\"ok\":{(ok ? "true" : "false")}," +
                $"\"seconds\":{seconds:0},\"metres\":{metres:0}," +
                $"\"legs\":\"{log}\"" +
                "}";
            // Overwrites any result left by an earlier run in the same directory.
            File.WriteAllText(Path.Combine(_dir, "route_result.json"), json);
            Debug.Log($"[SeeFight3D] Route {json}");
            // Only the early "no ship" path quits here; the normal path quits at the end of Start.
            if (log == "no ship") Application.Quit();
        }

        private System.Collections.IEnumerator Snap(string name)
        {
            // Capturing after WaitForEndOfFrame takes the fully rendered frame; the UTC prefix
            // keeps shots from separate runs apart.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir,
                System.DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + name + ".png"));
            // Two more frames pass before the caller moves the ship again.
            yield return null;
            yield return null;
        }
    }

    /// <summary>
    /// The sea-crossing check, enabled by the launch argument
    ///   <c>--sea-cross &lt;dir&gt;</c>
    /// It puts the local ship just inside each east sea border, sails it
    /// across into the neighbouring tile and on toward that tile's centre,
    /// and records:
    ///   * that the crossing happened with the connection and ship kept;
    ///   * that the ship stayed in view of the main camera;
    ///   * that the neighbour's NPCs near that point are moving;
    ///   * that sky and sun are restored back in the home tile, and that the
    ///     sea chart opens.
    /// It also checks the PvP rule against another captain, if one is present.
    ///
    /// Writes sea_cross_result.json next to the screenshots.
    /// </summary>
    public sealed class SeaCrossProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory from --sea-cross, with the same role as in RouteProbe.
        /// </summary>
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Same gating as RouteProbe: outside batch mode only, and only when --sea-cross has a
            // value after it.
            if (Application.isBatchMode || Arg("--sea-cross") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<SeaCrossProbe>() == null)
                    new GameObject("SeaCrossProbe").AddComponent<SeaCrossProbe>();
            };
        }

        /// <summary>
        /// Same lookup as RouteProbe.Arg, repeated here because that one is private.
        /// </summary>
        private static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        private System.Collections.IEnumerator Start()
        {
            _dir = Arg("--sea-cross");
            Directory.CreateDirectory(_dir);
            float wait = 0f;
            while (MapRuntime.LocalShip() == null && wait < 45f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }

            var ship = MapRuntime.LocalShip();
            var log = new StringBuilder();
            // Needs both a ship and an active SeaWorld; otherwise the run fails at once, and Write
            // quits on any failure.
            bool ok = ship != null && SeaWorld.Active;
            if (!ok)
            {
                Write(false, "no ship or sea not active", "");
                yield break;
            }

            yield return new WaitForSecondsRealtime(4f);
            var home = SeaWorld.Regions[0];
            // Regions[0] is the home tile; a ship found elsewhere is teleported to a fixed point
            // near that tile's origin and given 6 s to settle.
            if (SeaWorld.ZoneAt(ship.transform.position) != home)
            {
                // respawn near the dock before testing
                ship.GetComponent<ShipMotor>().DevTeleport(
                    home.offset + new Vector3(60f, 0.3f, -120f), Quaternion.LookRotation(Vector3.forward));
                yield return new WaitForSecondsRealtime(6f);
            }

            // A horizon shot from the home tile before sailing.
            yield return Horizon("start_1-1_horizon", ship.transform);
            // The client id is kept so that each crossing can check the connection was not
            // replaced.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var clientId = nm.LocalClientId;
            var motor = ship.GetComponent<ShipMotor>();
            var cam = CameraFx.ShipCameraFollow.Instance;
            // Sky material name and sun colour are recorded here and compared after the return
            // home.
            string skyStart = RenderSettings.skybox != null ? RenderSettings.skybox.name : "none";
            var sunStart = RenderSettings.sun != null ? RenderSettings.sun.color : Color.clear;

            if (cam != null) cam.SetZoom(2);

            // Check the server's PvP rule against another player-owned hull,
            // if one turns up within a few seconds.
            string pve = "no other captain present";
            float waitPeer = 0f;
            // Polls in 0.5 s steps for up to 12 s; pve keeps its "no" prefix until a peer is
            // found, so the first match ends the loop.
            while (waitPeer < 12f && pve.StartsWith("no", System.StringComparison.Ordinal))
            {
                var hulls = FindObjectsByType<Combat.ShipHullHealth>();
                foreach (var peer in hulls)
                {
                    // Skips the local ship and every hull that is not a player ship, so NPCs never
                    // count as another captain.
                    if (peer.gameObject == ship || !peer.IsPlayerShip) continue;
                    var target = ship.GetComponent<Combat.ShipHullHealth>();
                    var selector = ship.GetComponent<Combat.ShipTargeting>();
                    // Tries a manual selection of the peer; the outcome only goes into the pve
                    // text and never changes ok.
                    selector?.SetManual(peer);
                    pve = $"other captain {peer.name}: " +
                          $"PvpBlocked={peer.PvpBlockedFrom(target)} " +
                          $"targetAccepted={selector != null && selector.Selected == peer}";
                    break;
                }
                if (pve.StartsWith("no", System.StringComparison.Ordinal))
                    yield return new WaitForSecondsRealtime(0.5f);
                waitPeer += 0.5f;
            }
            Debug.Log("[SeeFight3D] SeaCross PvE check: " + pve);

            int crossings = 0;
            // Every region with an east neighbour is tested in turn; regions without one are
            // skipped.
            foreach (var start in SeaWorld.Regions)
            {
                var east = SeaWorld.Neighbour(start, EdgeDir.East);
                if (east == null) continue;

                // With the 600 m half-width that SeaEdges uses for border lines, this point is 90
                // m short of the line, and the 230 m sail below ends 140 m into the neighbour.
                var edgePoint = start.offset + new Vector3(510f, 0.3f, 0f); // just inside the east border
                motor.DevTeleport(edgePoint, Quaternion.LookRotation(Vector3.right));
                yield return new WaitForSecondsRealtime(2f);
                // Read after the 2 s settle, so it reflects where the teleport actually left the
                // ship.
                var z0 = SeaWorld.ZoneAt(ship.transform.position);
                yield return Snap($"cross_{start.code}_before");

                // Sail 230 m east, across the border.
                wait = Time.realtimeSinceStartup;
                motor.SailTo(edgePoint + Vector3.right * 230f);
                float w = 0f;
                // Waits up to 40 s for any zone change; crossed then requires the new zone to be
                // exactly the east neighbour.
                while (SeaWorld.ZoneAt(ship.transform.position) == z0 && w < 40f)
                {
                    w += Time.unscaledDeltaTime;
                    yield return null;
                }
                var z1 = SeaWorld.ZoneAt(ship.transform.position);
                // took reuses wait, which holds the real time at which this leg's sailing began.
                float took = Time.realtimeSinceStartup - wait;
                yield return new WaitForSecondsRealtime(2.5f);
                yield return Snap($"cross_{east.code}_after");

                // Holds only if the client is still connected under the same id and LocalShip
                // still returns the same object, so a reconnect or respawn fails the leg.
                bool same = nm.IsConnectedClient && nm.LocalClientId == clientId &&
                            MapRuntime.LocalShip() == ship;
                bool crossed = z1 == east;

                // Sail on toward the neighbour's centre with the camera following,
                // picking the first target with a clear straight line.
                var mid = east.offset + new Vector3(-150f, 0.3f, 0f);
                // Candidates lie 150 m west of the neighbour's origin at z offsets 0, ±150, ±300
                // and ±450; the first with a clear straight path wins, otherwise the z = 0 point
                // is used anyway.
                foreach (float cz in new[] { 0f, 150f, -150f, 300f, -300f, 450f, -450f })
                {
                    var cand = east.offset + new Vector3(-150f, 0.3f, cz);
                    bool clear = true;
                    // s runs from 0 to 20, so both ends and every 5% step of the path are sampled.
                    for (int s = 0; s <= 20 && clear; s++)
                        clear = !Ships.ShipNavGrid.Blocked(Vector3.Lerp(ship.transform.position, cand, s / 20f));
                    if (clear)
                    {
                        mid = cand;
                        break;
                    }
                }
                motor.SailTo(mid);
                float w2 = 0f;
                float worstView = 0f; // max off-centre in the viewport, +1 if behind the camera
                float reissue = 0f;
                // Ends on the 110 s timeout, within 45 m of mid, or once x is 400 m past the
                // neighbour's west edge; reached below tests only the x condition.
                while (w2 < 110f && (Vector3.Distance(Flat(ship.transform.position), Flat(mid)) > 45f &&
                       ship.transform.position.x < east.offset.x - MapGrid.Half + 400f))
                {
                    w2 += Time.unscaledDeltaTime;
                    if (cam != null) cam.Recenter();
                    if ((reissue += Time.unscaledDeltaTime) > 8f) { reissue = 0f; motor.SailTo(mid); }
                    var vp = Camera.main != null
                        ? Camera.main.WorldToViewportPoint(ship.transform.position)
                        : new Vector3(0.5f, 0.5f, 1f);
                    // The larger of the horizontal and vertical offsets from the viewport centre,
                    // plus 1 behind the camera: vp (0.9, 0.5, 10) gives 0.4 and vp (0.5, 0.5, -3)
                    // gives 1.0; with no main camera it stays 0.
                    float off = Mathf.Max(Mathf.Abs(vp.x - 0.5f), Mathf.Abs(vp.y - 0.5f))
                                + (vp.z < 0f ? 1f : 0f);
                    // Logs only the first frame that reaches 0.45, because worstView is raised
                    // after this check.
                    if (off >= 0.45f && worstView < 0.45f)
                        Debug.Log($"[SeeFight3D] SeaCross OUT OF VIEW " +
                            $"t={w2:0.0}s off={off:0.00} vc={vp} " +
                            $"cam={(Camera.main == null ? "none" : Camera.main.name + " @" + Camera.main.transform.position + " fwd " + Camera.main.transform.forward)} " +
                            $"ship @{ship.transform.position} frame={Time.frameCount} dt={Time.unscaledDeltaTime:0.000}");
                    worstView = Mathf.Max(worstView, off);
                    yield return null;
                }
                bool reached = ship.transform.position.x >= east.offset.x - MapGrid.Half + 400f;
                // Fails if any frame had the ship within 0.05 of the viewport edge or behind the
                // camera.
                bool inView = worstView < 0.45f;
                yield return Snap($"cross_{east.code}_centre");

                // ...and the neighbour's NPCs must be AROUND this point (313.md).
                // Record what is near now, wait a bit, and see that it moved —
                // a live, visible population, not an empty tile.
                var seen = new Dictionary<Combat.ShipHullHealth, Vector3>();
                foreach (var h in FindObjectsByType<Combat.ShipHullHealth>())
                {
                    if (h == null || h.IsPlayerShip || h.IsSunk) continue;
                    // Tracks living non-player hulls within 320 m, compared as squared distances,
                    // keyed by hull with their starting position.
                    if ((h.transform.position - ship.transform.position).sqrMagnitude < 320f * 320f)
                        seen[h] = h.transform.position;
                }
                yield return new WaitForSecondsRealtime(8f);
                int npcMoved = 0;
                foreach (var kv in seen)
                    if (kv.Key != null && (kv.Key.transform.position - kv.Value).sqrMagnitude > 3f * 3f) npcMoved++;
                string visit = $"NPCs within 320 m of the centre of {east.code}: {seen.Count}, moved >3 m in 8 s: {npcMoved}";
                Debug.Log($"[SeeFight3D] SeaCross {visit}");
                log.Append(visit).Append("; ");
                // Fails when fewer than half the nearby NPCs moved: 3 of 7 fails (6 < 7) and 4 of
                // 7 passes; with no NPCs nearby this check does not fail.
                if (seen.Count > 0 && npcMoved * 2 < seen.Count) ok = false;

                // A leg counts only if all four checks hold; any miss clears ok, but the remaining
                // regions are still tested.
                if (crossed && same && reached && inView) crossings++;
                else ok = false;

                string leg = $"{z0.code} -> {z1.code} in {took:0.0}s sailing, connection kept={same}, " +
                             $"400 m into {east.code} reached={reached} in {w2:0}s (x={ship.transform.position.x:0})" +
                             $", ship in view={inView} (max off-centre {worstView:0.00})";
                log.Append(leg).Append("; ");
                Debug.Log("[SeeFight3D] SeaCross " + leg);
            }

            // back to the home tile
            var home2 = SeaWorld.Regions[0];
            // Back to the same spot used before testing, then 6 s pass before the sky and sun are
            // sampled.
            motor.DevTeleport(home2.offset + new Vector3(60f, 0.3f, -120f), Quaternion.LookRotation(Vector3.forward));
            yield return new WaitForSecondsRealtime(6f);
            string skyBack = RenderSettings.skybox != null ? RenderSettings.skybox.name : "none";
            var sunBack = RenderSettings.sun != null ? RenderSettings.sun.color : Color.clear;
            // Passes when the skybox name matches and the summed RGB difference of the sun colour
            // is under 0.05; with no sun both sides are Color.clear and match.
            bool skyOk = skyBack == skyStart &&
                         Mathf.Abs(sunBack.r - sunStart.r) + Mathf.Abs(sunBack.g - sunStart.g) + Mathf.Abs(sunBack.b - sunStart.b) < 0.05f;

            if (cam != null) cam.SetZoom(0);
            yield return new WaitForSecondsRealtime(1f);
            // Up close and at the horizon, back in the home tile.
            yield return Snap("back_1-1_low");
            yield return Horizon("back_1-1_horizon", ship.transform);
            log.Append($"back in 1-1: sky {skyBack} (start {skyStart}), sun restored={skyOk}; ");
            if (!skyOk) ok = false;

            // Open the sea chart, capture it, close it again.
            if (cam != null) cam.SetZoom(2);
            // A missing chart fails the run; otherwise Toggle is called twice around the shot,
            // with 1.5 s allowed before capture.
            var chart = FindAnyObjectByType<UI.SeaChart>();
            if (chart != null)
            {
                chart.Toggle();
                yield return new WaitForSecondsRealtime(1.5f);
                yield return Snap("sea_chart");
                chart.Toggle();
                log.Append("sea chart captured; ");
            }
            else { log.Append("no sea chart; "); ok = false; }

            // Write quits at once when ok is false, so the trailing wait and Quit run only after a
            // passing result.
            Write(ok, log.ToString(), pve);
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Stand a temporary camera low behind the ship, looking out over the
        /// bow at the open water. The camera is stood up only for the shot and
        /// removed again immediately.
        /// </summary>
        private System.Collections.IEnumerator Horizon(string name, Transform ship)
        {
            var go = new GameObject("ProbeHorizonCam");
            var c = go.AddComponent<Camera>();
            // Depth 50 draws this camera after lower-depth cameras, so the screenshot shows its
            // view.
            c.depth = 50f;
            c.fieldOfView = 55f;
            c.farClipPlane = 2500f;
            // 40 m behind and 9 m above the ship, looking along the bow and tilted slightly down.
            go.transform.position = ship.position - ship.forward * 40f + Vector3.up * 9f;
            go.transform.rotation = Quaternion.LookRotation(ship.forward + Vector3.down * 0.05f);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Snap(name);
            // Removed once the shot is taken, so later captures use the normal cameras again.
            Object.Destroy(go);
        }

        private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        /// <summary>
        /// Same hand-built format as RouteProbe.Write, with the leg log and the PvP text as string
        /// fields and no totals.
        /// </summary>
        private void Write(bool ok, string legs, string pve)
        {
            string json =
                "{" +
                $"\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                $"\"ok\":{(ok ? "true" : "false")}," +
                $"\"legs\":\"{legs}\"," +
                $"\"pve\":\"{pve}\"" +
                "}";
            // Overwrites any result from an earlier run in the same directory.
            File.WriteAllText(Path.Combine(_dir, "sea_cross_result.json"), json);
            Debug.Log("[SeeFight3D] SeaCross result " + json);
            if (!ok) Application.Quit();
        }

        /// <summary>
        /// Same capture as RouteProbe.Snap, but it also logs the saved path after the two extra
        /// frames.
        /// </summary>
        private System.Collections.IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(_dir,
                System.DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            yield return null;
            yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }
    }
}
