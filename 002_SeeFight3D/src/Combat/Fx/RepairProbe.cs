/*
 * A command-line self-test drives the local ship through sailing, repair, attack, leave and window
 * scenarios. It checks each scenario against fixed thresholds, saves screenshots and a JSON
 * verdict into a folder, then quits. FromCommandLine creates a persistent probe that holds the
 * folder path, and Unity then runs Start as one long coroutine. Start relies on dev server RPCs to
 * set hull health and fake attacks, with timed waits between steps. Each scenario's result is
 * ANDed into one flag, so a single failed check fails the run while later scenarios still run and
 * log.
 */
namespace SeeFight3D.Combat.Fx
{
    using System;
    using System.IO;
    using System.Text;
    using Unity.Netcode;
    using UnityEngine;
    using SeeFight3D.Ships;
    using SeeFight3D.UI;
    using SeeFight3D.World.Maps;

    public sealed class RepairProbe : MonoBehaviour
    {
        /// <summary>
        /// Gathers every Note text joined by "; ", and Finish writes it as the JSON "log" field.
        /// </summary>
        private readonly StringBuilder _log = new();
        /// <summary>
        /// Output folder for screenshots and the result file; FromCommandLine sets it right after
        /// AddComponent, before Start first runs.
        /// </summary>
        private string _dir;

        /// <summary>
        /// Runs once after the first scene loads. It does nothing in batch mode, when
        /// "--repair-test" is absent, when the flag is the last argument with no folder after it,
        /// or when a probe already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FromCommandLine()
        {
            if (Application.isBatchMode) return;

            var args = System.Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--repair-test");
            if (i < 0 || i + 1 >= args.Length) return;
            if (FindAnyObjectByType<RepairProbe>() != null) return;

            var go = new GameObject("RepairProbe");
            // Keeps the probe alive across scene changes, since the final check waits for the
            // client to leave the sea.
            DontDestroyOnLoad(go);
            var probe = go.AddComponent<RepairProbe>();
            probe._dir = args[i + 1];
        }

        private System.Collections.IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float wait = 0;
            // Polls for up to 90 unscaled seconds; if no local ship appears, Finish records "no
            // local ship" and the run fails.
            while (MapRuntime.LocalShip() == null && wait < 90f) { wait += Time.unscaledDeltaTime; yield return null; }

            var ship = MapRuntime.LocalShip();
            if (ship == null) { Finish(false, "no local ship"); yield break; }
            yield return new WaitForSeconds(3f);

            var hull = ship.GetComponent<ShipHullHealth>();
            var motor = ship.GetComponent<ShipMotor>();
            var lo = ship.GetComponent<ShipLoadout>();
            bool ok = true;

            // Full hull first, so the baseline top speed can be compared with the damaged run
            // below.
            hull.DevSetHullServerRpc(1f);
            yield return new WaitForSeconds(0.5f);
            float vFull = 0f;
            yield return Sail(ship, motor, v => vFull = v);

            motor.Stop();
            yield return new WaitForSeconds(4f);
            hull.DevSetHullServerRpc(0.2f);
            yield return new WaitForSeconds(0.5f);
            float vLow = 0f;
            yield return Sail(ship, motor, v => vLow = v);
            // The guard gives a ratio of 0, and so a failure, when the baseline barely moved.
            // Example: full 10 m/s and low 7.8 m/s give 0.78, inside 0.7–0.86 and above 7.2, so
            // the check passes.
            float ratio = vFull > 0.1f ? vLow / vFull : 0f;
            bool paceOk = ratio > 0.7f && ratio < 0.86f && vLow > 7.2f;
            ok &= paceOk;
            Note($"speed full {vFull:0.00} m/s, at 20 % {vLow:0.00} m/s, ratio {ratio:0.00} (expect ~0.78, > 7.2 m/s to outrun NPCs) {(paceOk ? "ok" : "FAIL")}");

            // The probe treats Repair as a toggle: each call is followed by polling, for up to 3
            // s, until Repairing flips to the expected state.
            lo.Repair();
            float t = 0f;
            while (!lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool started = lo.Repairing;
            yield return new WaitForSeconds(4f);
            var p0 = ship.transform.position;
            float hp0 = hull.Normalized;
            // A sail order during repair should leave the ship in place, moving under 2.5 m
            // horizontally, while the hull gains more than 3 percentage points in 4 s.
            motor.SailTo(ship.transform.position + ship.transform.forward * 200f);
            yield return new WaitForSeconds(4f);
            Capture("repair_holding");
            Capture("repair_fx");
            float moved = Vector3.Distance(Flat(p0), Flat(ship.transform.position));
            float gained = hull.Normalized - hp0;
            bool lockOk = started && lo.Repairing && moved < 2.5f && gained > 0.03f;
            ok &= lockOk;
            Note($"repair started={started}, still repairing after a sail order={lo.Repairing}, moved {moved:0.0} m (< 2.5), hull +{gained * 100:0.0} % in 4 s {(lockOk ? "ok" : "FAIL")}");

            // Cancel, restart, then cancel again, so that the ship is not repairing when the next
            // sail order must move it more than 10 m in 5 s.
            lo.Repair();
            t = 0;
            while (lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool cancelled = !lo.Repairing;
            lo.Repair();
            t = 0;
            while (!lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool restarted = lo.Repairing;
            lo.Repair();
            t = 0;
            while (lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            var p1 = ship.transform.position;
            motor.SailTo(ship.transform.position + ship.transform.forward * 200f);
            yield return new WaitForSeconds(5f);
            float cancelMove = Vector3.Distance(Flat(p1), Flat(ship.transform.position));
            Capture("sailing_after_cancel");
            bool cancelOk = cancelled && restarted && !lo.Repairing && cancelMove > 10f;
            ok &= cancelOk;
            Note($"cancelled={cancelled}, restarted at once={restarted}, sailed {cancelMove:0.0} m after cancelling (> 10) {(cancelOk ? "ok" : "FAIL")}");

            motor.Stop();
            yield return new WaitForSeconds(1.5f);
            // 40 % hull leaves room for repair to start before the fake attack.
            hull.DevSetHullServerRpc(0.4f);
            yield return new WaitForSeconds(0.6f);
            lo.Repair();
            t = 0;
            while (!lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool startedA = lo.Repairing;
            // A simulated attack should end the repair, make a Repair call 0.8 s later be refused,
            // and allow repair again after a further 3 s.
            hull.DevAttackedServerRpc();
            t = 0;
            while (lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool stopped = !lo.Repairing;
            Capture("repair_stopped_attacked");
            lo.Repair();
            yield return new WaitForSeconds(0.8f);
            bool locked = !lo.Repairing;
            yield return new WaitForSeconds(3f);
            lo.Repair();
            t = 0;
            while (!lo.Repairing && t < 3f) { t += Time.deltaTime; yield return null; }
            bool restartedA = lo.Repairing;
            // Ends the restarted repair so the leave scenarios begin with the ship not repairing.
            if (restartedA) lo.Repair();
            bool attackOk = startedA && stopped && locked && restartedA;
            ok &= attackOk;
            Note($"repair under attack: started={startedA}, stopped by an attack={stopped}, refused at once={locked}, starts after 3 s={restartedA} {(attackOk ? "ok" : "FAIL")}");

            yield return new WaitForSeconds(3.5f);
            // Two seconds after a leave request, the countdown is expected to read between 25 and
            // 30 s; an attack should then drop it to 0 or below.
            SeaCommandPanel.RequestLeave();
            yield return new WaitForSeconds(2f);
            float wait1 = SeaCommandPanel.LeaveSecondsLeft;
            Capture("leave_countdown");
            hull.DevAttackedServerRpc();
            yield return new WaitForSeconds(0.8f);
            float wait2 = SeaCommandPanel.LeaveSecondsLeft;
            Capture("leave_stopped_attacked");
            yield return new WaitForSeconds(3.5f);
            SeaCommandPanel.RequestLeave();
            yield return new WaitForSeconds(1f);
            float wait4 = SeaCommandPanel.LeaveSecondsLeft;
            // A sail order issued while a fresh countdown runs, above 25 s, should cancel it to 0
            // or below within 0.8 s.
            motor.SailTo(ship.transform.position + ship.transform.forward * 60f);
            yield return new WaitForSeconds(0.8f);
            float wait3 = SeaCommandPanel.LeaveSecondsLeft;
            motor.Stop();
            bool stopOk = wait4 > 25f && wait3 <= 0f;
            ok &= stopOk;
            Note($"leave stopped by a sail order: {wait4:0.0} s -> {wait3:0.0} {(stopOk ? "ok" : "FAIL")}");

            Capture("window_buttons");
            bool resizeOk = true;
            // Window checks run only while the custom chrome is active; otherwise resizeOk stays
            // true and only the state is logged.
            if (WindowChrome.Active)
            {
                if (Screen.fullScreenMode != FullScreenMode.Windowed)
                {
                    WindowChrome.ToggleMaximize();
                    yield return new WaitForSeconds(2.5f);
                }
                resizeOk = Screen.fullScreenMode == FullScreenMode.Windowed && !WindowChrome.HasCaption();
                Capture("window_restored");
                Note($"restored to a window {Screen.width}x{Screen.height}, OS title bar={WindowChrome.HasCaption()}");
            }
            ok &= resizeOk;
            Note($"window: chrome active={WindowChrome.Active}, title bar removed={WindowChrome.CaptionRemoved} {(resizeOk ? "ok" : "FAIL")}");

            yield return new WaitForSeconds(3.5f);
            SeaCommandPanel.RequestLeave();
            yield return new WaitForSeconds(1f);
            float waitStill = SeaCommandPanel.LeaveSecondsLeft;
            var nm2 = NetworkManager.Singleton;
            t = 0;
            // Waits up to 40 unscaled seconds for the disconnect. stillOk also needs t above 25,
            // so leaving the sea too early fails; the logged time adds the 1 s waited before
            // polling.
            while (nm2 != null && nm2.IsConnectedClient && t < 40f) { t += Time.unscaledDeltaTime; yield return null; }
            bool left = nm2 == null || !nm2.IsConnectedClient;
            bool stillOk = wait1 > 25f && wait1 <= 30f && wait2 <= 0f && waitStill > 25f && left && t > 25f;
            ok &= stillOk;
            Note($"leave: countdown {wait1:0.0} s after 2 s, after an attack {wait2:0.0} (stopped), again {waitStill:0.0} s, left the sea after {t + 1f:0} s={left} {(stillOk ? "ok" : "FAIL")}");

            Finish(ok, null);
        }

        /// <summary>
        /// Drops height so that only horizontal travel counts in the distance checks.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// Sails toward a point 400 m ahead for 10 s and reports the peak absolute speed through
        /// the callback, since an iterator method cannot return a value or use out parameters.
        /// </summary>
        private System.Collections.IEnumerator Sail(GameObject ship, ShipMotor motor, Action<float> top)
        {
            motor.SailTo(ship.transform.position + ship.transform.forward * 400f);
            float best = 0f;
            for (float t = 0; t < 10f; t += Time.deltaTime) { best = Mathf.Max(best, Mathf.Abs(motor.CurrentSpeed)); yield return null; }
            top(best);
        }

        private void Capture(string name)
        {
            // The UTC second stamp plus the step name keeps file names distinct across runs.
            string path = Path.Combine(_dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[SeeFight3D] Captured " + path);
        }

        private void Note(string s)
        {
            _log.Append(s).Append("; ");
            Debug.Log("[SeeFight3D] RepairProbe: " + s);
        }

        private void Finish(bool ok, string err)
        {
            if (err != null) Note(err);
            // The JSON is built by hand; double quotes in the log become single quotes so the
            // string field stays closed.
            string json = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\","
                + $"\"ok\":{(ok ? "true" : "false")},\"log\":\"{_log.ToString().Replace("\"", "'")}\"}}";
            File.WriteAllText(Path.Combine(_dir, "repair_result.json"), json);
            Debug.Log("[SeeFight3D] RepairProbe done ok=" + ok);
            // Quit waits one second, then calls Application.Quit.
            StartCoroutine(Quit());
        }

        private System.Collections.IEnumerator Quit()
        {
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }
    }
}
