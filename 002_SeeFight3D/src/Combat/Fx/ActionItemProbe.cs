using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeeFight3D.CameraFx;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// --action-test <dir> : checks that the ship boosts Iron Plates and Frostbolt actually take effect.
    /// Places the ship abeam of the nearest hostile NPC and records the damage of each hit on our own hull
    /// with the plates off and then on; then reads the NPC's chase speed over a 2 s window, fires a
    /// Frostbolt, and reads it again. Results are written as numbers and screenshots. Started only under the flag.
    /// </summary>
    public sealed class ActionItemProbe : MonoBehaviour
    {
        readonly StringBuilder _log = new StringBuilder();
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Skipped in batch mode because the probe needs rendered frames for its screenshots.
            if (Application.isBatchMode || Arg("--action-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // sceneLoaded fires on every load, so this guard keeps a reload of the ocean scene
                // from adding a second probe.
                if (s.name != "Ocean" || Object.FindAnyObjectByType<ActionItemProbe>() != null) return;
                new GameObject("ActionItemProbe").AddComponent<ActionItemProbe>();
            };
        }

        static string Arg(string flag)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end because the flag must be followed by a value; a trailing
            // flag with no directory counts as absent.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        void Note(string s) { _log.AppendLine(s); Debug.Log("[SeeFight3D] ActionTest " + s); }

        IEnumerator Start()
        {
            _dir = Arg("--action-test");
            Directory.CreateDirectory(_dir);
            float t = 0f;
            GameObject ship;
            // Waits up to 40 s of unscaled time for the local ship, so a paused or slowed time
            // scale does not stretch the timeout.
            while ((ship = MapRuntime.LocalShip()) == null && t < 40f) { t += Time.unscaledDeltaTime; yield return null; }
            if (ship == null) { Note("no local ship"); Done(false, false, "{}"); yield break; }
            yield return new WaitForSeconds(3f);

            ShipLoadout lo = ShipLoadout.Local;
            var hull = ship.GetComponent<ShipHullHealth>();
            var motor = ship.GetComponent<ShipMotor>();
            var targeting = ship.GetComponent<ShipTargeting>();
            var battery = ship.GetComponent<ShipCannonBattery>();
            if (battery != null) battery.AutoAttack = false;              // our own salvos only

            // A hostile to trade with: teleport to each non-merchant NPC group until a combat NPC shows up.
            ShipHullHealth npc = null;
            var map = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            if (map != null && motor != null)
                foreach (var g in map.npcGroups)
                {
                    if (g.kind == NpcKind.Merchant) continue;
                    motor.DevTeleport(g.center + new Vector3(0f, 0.3f, -g.radius * 0.6f), Quaternion.identity);
                    float seek = 0f;
                    // Gives each group 4 s to spawn or come into range before moving to the next.
                    while ((npc = Nearest(ship.transform)) == null && seek < 4f) { seek += Time.unscaledDeltaTime; yield return null; }
                    if (npc != null) break;
                }
            if (npc == null) { Note("no hostile NPC in view"); Done(false, false, "{}"); yield break; }
            var npcCombat = npc.GetComponent<NpcShipCombat>();
            Note($"target {npc.name} hp={npc.Hp:F0}/{npc.MaxHp:F0}");

            motor.Stop();
            Place(motor, npc.transform, 40f);                             // 40 m off the beam
            yield return new WaitForSeconds(0.5f);
            targeting?.SetManual(npc);
            battery?.Fire();
            // Starts the run with the plates off so the first batch of hits measures unprotected
            // damage.
            if (lo.ToggleOn(LoadoutCatalog.All[32].Index)) lo.Use(32);

            // ---------- Iron Plates: damage per hit on our hull, plates off then on ----------
            var off = new List<float>();
            yield return Hits(hull, npc, motor, off, 4, 40f);
            int plates0 = lo.Count(32);
            lo.Use(32);
            float w = 0f;
            // Toggle state may take a few frames to flip after Use; waits up to 3 s and then
            // carries on even if it never turned on.
            while (!lo.ToggleOn(32) && w < 3f) { w += Time.deltaTime; yield return null; }
            Note($"plates on={lo.ToggleOn(32)} count={plates0}");
            yield return Snap("action_plates_on", 0.2f);
            var on = new List<float>();
            yield return Hits(hull, npc, motor, on, 4, 40f);
            // late hits may still be in flight; wait them out
            yield return new WaitForSeconds(0.5f);
            int platesAfter = lo.Count(32);
            // Only toggles if still on, since Use flips the state and calling it blindly could
            // turn plates on again.
            if (lo.ToggleOn(32)) lo.Use(32);                              // toggle the plates back off
            float avgOff = Avg(off), avgOn = Avg(on);
            // A zero off-plate average gives ratio 0, which can never pass the 0.9 check.
            float ratio = avgOff > 0f ? avgOn / avgOff : 0f;
            // Counts plates consumed between the start of the plates-on run and the end of the
            // extra wait, so late hits are charged too.
            int spent = plates0 - platesAfter;
            // Passes only with at least two hits each way, on-plate damage within 0.03 of 0.9
            // times off-plate damage (for example 20.0 off and 18.0 on gives 0.900), and exactly
            // one plate spent per hit taken with plates on.
            bool platesOk = off.Count >= 2 && on.Count >= 2 && Mathf.Abs(ratio - 0.9f) < 0.03f && spent == on.Count;
            Note($"plates: hits off={off.Count} avg={avgOff:F1}  on={on.Count} avg={avgOn:F1}  ratio={ratio:F3} (want 0.900)  plates spent={spent} (want {on.Count})  ok={platesOk}");

            // ---------- Frostbolt: measured on a 2 s window at chase speed ----------
            float before = 0f, after = 0f;
            bool frostOk = false;
            if (npcCombat != null && !npc.IsSunk)
            {
                Place(motor, npc.transform, 75f);
                yield return new WaitForSeconds(0.6f);                     // NPC re-acquires and reaches chase speed
                before = 0f;
                yield return Speed(npc.transform, 2f, v => before = v);
                // re-place (the measurement may have drifted the NPC down its own track) and aim at it
                Place(motor, npc.transform, 75f);
                yield return new WaitForSeconds(0.6f);
                targeting?.SetManual(npc);

                int fb0 = lo.Count(46);
                lo.Use(46);
                var camF = ShipCameraFollow.Instance;
                if (camF != null) camF.LookAtPoint((ship.transform.position + npc.transform.position) * 0.5f);
                yield return new WaitForSeconds(0.5f);
                yield return Snap("action_frostbolt", 0f);                 // the frosted shot in flight
                yield return new WaitForSeconds(0.6f);
                yield return Snap("action_frostbolt_hit", 0f);             // and the impact on the NPC
                if (camF != null) camF.Recenter();
                after = 0f;
                yield return Speed(npc.transform, 2f, v => after = v);
                int fb1 = lo.Count(46);
                // Ratio is reported as 0 when the NPC was nearly still beforehand, which also
                // fails the check instead of dividing by a tiny speed.
                float f = before > 0.1f ? after / before : 0f;
                // Passes only if exactly one rocket was spent and chase speed fell to within 0.08
                // of 0.7 times its earlier value, so 5.00 m/s before needs 3.10 to 3.90 m/s after.
                frostOk = (fb0 - fb1) == 1 && Mathf.Abs(f - 0.7f) < 0.08f;
                Note($"frostbolt: chase speed before={before:F2} m/s after={after:F2} m/s ratio={f:F2} (want 0.70)  rockets {fb0}->{fb1}  ok={frostOk}");
            }
            else Note("frostbolt: NPC gone before the test");

            // Reached only with a non-null npc, since every path that failed to find one has
            // already returned.
            string json = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"npc\":\"{npc.name}\","
                        + System.FormattableString.Invariant($"\"plates\":{{\"hits_off\":{off.Count},\"avg_off\":{avgOff:F1},\"hits_on\":{on.Count},\"avg_on\":{avgOn:F1},\"ratio\":{ratio:F3},\"spent\":{spent},\"ok\":{(platesOk ? "true" : "false")}}},")
                        + System.FormattableString.Invariant($"\"frostbolt\":{{\"before\":{before:F2},\"after\":{after:F2},\"ok\":{(frostOk ? "true" : "false")}}}}}");
            Done(platesOk, frostOk, json);
        }

        static float Avg(List<float> v)
        {
            if (v.Count == 0) return 0f;
            float s = 0f; foreach (float x in v) s += x; return s / v.Count;
        }

        /// <summary>
        /// Records the hull Hp drop of each hit on our own ship until <paramref name="count"/> hits are in
        /// (60 s watchdog), re-placing the ship beside the NPC every 3 s.
        /// </summary>
        static IEnumerator Hits(ShipHullHealth hull, ShipHullHealth npc, ShipMotor motor, List<float> into, int count, float gap)
        {
            // Ends early if the NPC sinks or after 60 s, so the list may hold fewer hits than
            // asked.
            float last = hull.Hp, waited = 0f, place = 0f;
            while (into.Count < count && waited < 60f && npc != null && !npc.IsSunk)
            {
                waited += Time.deltaTime; place += Time.deltaTime;
                // Re-places periodically because both ships drift apart while trading fire.
                if (place > 3f) { place = 0f; Place(motor, npc.transform, gap); }
                float h = hull.Hp;
                // A drop is counted as a hit only when Hp falls by more than 0.5 in one frame, so
                // slow drains and rounding jitter are not recorded; two hits landing in the same
                // frame are recorded as one.
                if (h < last - 0.5f) into.Add(last - h);
                last = h;
                yield return null;
            }
        }

        /// <summary>World speed of an NPC over a fixed window; result in m/s.</summary>
        static IEnumerator Speed(Transform npc, float seconds, System.Action<float> result)
        {
            Vector3 p0 = npc.position;
            float t = 0f;
            // Divides by the time actually elapsed rather than the requested window, since the
            // last frame overshoots it.
            while (t < seconds) { t += Time.deltaTime; yield return null; }
            // Horizontal distance only, so bobbing on waves does not add to the speed.
            Vector3 d = npc.position - p0; d.y = 0f;
            result(d.magnitude / Mathf.Max(t, 0.01f));
        }

        static void Place(ShipMotor motor, Transform target, float gap)
        {
            Vector3 p = target.position + target.right * gap;       // abeam, at the player's height
            // Keeps our own height so the teleport does not lift or sink the ship to the NPC's
            // height.
            p.y = motor.transform.position.y;
            // Faces the NPC's heading with pitch removed, so both ships run parallel and beam to
            // beam.
            motor.DevTeleport(p, Quaternion.LookRotation(new Vector3(target.forward.x, 0f, target.forward.z)));
        }

        static ShipHullHealth Nearest(Transform me)
        {
            ShipHullHealth best = null; float bestD = float.MaxValue;
            foreach (var h in Object.FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.IsSunk || h.transform == me || h.IsPlayerShip) continue;
                if (h.name.StartsWith("Npc_Merchant")) continue;            // merchants don't fight
                if (h.GetComponent<NpcShipCombat>() == null) continue;      // needs a combat controller
                float d = (h.transform.position - me.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            return best;
        }

        IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // Captures after rendering finishes so the screenshot holds the complete frame.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png"), tex.EncodeToPNG());
            // Frees the captured texture, which is not collected on its own.
            Object.Destroy(tex);
        }

        void Done(bool plates, bool frost, string json)
        {
            File.WriteAllText(Path.Combine(_dir, "action_test.json"), json);
            File.WriteAllText(Path.Combine(_dir, "action_test.txt"), _log.ToString());
            Debug.Log($"[SeeFight3D] ActionTest done plates={plates} frostbolt={frost}");
            // Short delay lets the final log lines flush before the application exits.
            Invoke(nameof(Quit), 0.6f);
        }
        void Quit() => Application.Quit();
    }

    public sealed class VolleyStyle
    {
        public bool Crit;
        public string Ammo = "round";
        public string Cannon = "";
        public float HitFraction = 0.6f;
    }
}
