using System.Collections;
using System.IO;
using SeeFight3D.Npc;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Capture probe for the stern wake. Started with `--wake-turn <dir>`, it waits for your ship in the
    /// Ocean scene, sails a curving course, then saves an overhead shot, a captain's-view shot and a shot of
    /// the nearest NPC under way as PNGs into <dir>, and quits.
    /// </summary>
    public sealed class WakeTurnProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || Arg("--wake-turn") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                if (FindAnyObjectByType<WakeTurnProbe>() == null)
                    new GameObject("WakeTurnProbe").AddComponent<WakeTurnProbe>();
            };
        }

        static string Arg(string flag)
        {
            var a = System.Environment.GetCommandLineArgs();
            // The scan stops one short of the end, so a flag given last with no value counts as
            // absent. The flag is matched ignoring case.
            for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], flag, System.StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--wake-turn");
            // Fails with an exception if the flag's value is not a usable path, and the probe then
            // never runs.
            Directory.CreateDirectory(_dir);

            // Wait up to 45 s for the local ship.
            float t = 0;
            // Uses unscaled time, so a paused or slowed game still ends the wait after 45 real
            // seconds.
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            GameObject ship = MapRuntime.LocalShip();
            // With no local ship the probe quits at once and captures nothing.
            if (ship == null) { Application.Quit(); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var motor = ship.GetComponent<ShipMotor>();
            var follow = SeeFight3D.CameraFx.ShipCameraFollow.Instance;
            Vector3 start = new Vector3(0, 0.3f, -120f);                       // open water
            motor.DevTeleport(start, Quaternion.LookRotation(Vector3.right));
            yield return new WaitForSecondsRealtime(2f);

            // A curving course, big legs so the turns show clearly in the wake.
            var wps = new[] {
                new Vector3(90,  0, -120), new Vector3(150, 0, -60), new Vector3(150, 0, 30),
                new Vector3(100, 0, 90),  new Vector3(40,  0, 60),
            };
            foreach (var wp in wps)
            {
                motor.SailTo(wp);
                float w = 0;
                // Each leg ends when the ship is within 22 m of its waypoint in the water plane,
                // or after 25 s, so a blocked course still moves on.
                while (w < 25f && Vector3.Distance(new Vector3(ship.transform.position.x, 0, ship.transform.position.z), wp) > 22f)
                { w += Time.unscaledDeltaTime; if (follow != null) follow.Recenter(); yield return null; }
            }

            // Probe camera at depth 50 so it draws over the scene's own cameras.
            var camGo = new GameObject("WakeProbeCam");
            var cam = camGo.AddComponent<Camera>();
            cam.depth = 50; cam.fieldOfView = 50; cam.farClipPlane = 2000f;
            Vector3 sp = ship.transform.position;

            // Top-down first, so the V-wedge is seen from above.
            cam.transform.position = sp + new Vector3(-20, 150, -60);
            cam.transform.LookAt(sp + new Vector3(10, 0, -20));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Snap("wake_turn_overhead");
            // Switching the probe camera off hands the view back to the follow camera for the
            // captain's shot. It is switched on again for the NPC shot.
            cam.enabled = false;   // hand back to the follow camera for the captain's view; re-enabled below

            // The new course is 100 degrees off the current heading and 120 m out, so the
            // captain's shot catches the wake under a turn.
            motor.SailTo(sp + Quaternion.Euler(0, 100, 0) * ship.transform.forward * 120f);
            yield return new WaitForSecondsRealtime(6f);
            if (follow != null) { follow.Recenter(); follow.SetZoom(2); }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("wake_turn_captain");

            // Nearest NPC under way, shot from behind-and-above its stern.
            Transform npc = null; float best = float.MaxValue;
            foreach (var id in FindObjectsByType<NpcIdentity>())
            {
                var fx = id.GetComponent<ShipWakeFX>();
                // Only NPCs with a wake intensity of at least 0.2 count, so the shot shows a
                // visible wake.
                if (fx == null || fx.Intensity < 0.2f) continue;
                float d = (id.transform.position - ship.transform.position).sqrMagnitude;
                if (d < best) { best = d; npc = id.transform; }
            }
            if (npc != null)
            {
                cam.enabled = true;
                Vector3 np = npc.position;
                cam.transform.position = np - npc.forward * 45f + Vector3.up * 40f + npc.right * 15f;
                cam.transform.LookAt(np - npc.forward * 12f);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Snap("wake_npc_" + npc.name);
            }

            Debug.Log("[SeeFight3D] WakeTurn done" + (npc != null ? ", NPC " + npc.name : ", no NPC under way nearby"));
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        IEnumerator Snap(string name)
        {
            // Capturing after the frame has rendered includes the probe camera's view.
            yield return new WaitForEndOfFrame();
            // UTC timestamp in the file name keeps repeated runs from overwriting each other.
            string path = Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            // The screenshot is written a frame or two later, so the probe waits two frames before
            // it logs and moves on.
            yield return null; yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }
    }
}
