using System.Collections;
using System.IO;
using SeeFight3D.Balance;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>Tavern journey probe: puts the local ship at the tavern berth, photographs the prompt
    /// and the pier, goes inside, buys a grog once the combat lock has passed, and casts off. Asserts
    /// the berth, the grog and the cast-off, and writes the result as JSON into the folder given by
    /// --tavern-test.</summary>
    public sealed class TavernProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Skipped in batch mode and when the flag is absent, so ordinary play never spawns the
            // probe.
            if (Application.isBatchMode || Arg("--tavern-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The hook fires on every scene load; the lookup keeps a reload of Ocean from
                // adding a second probe.
                if (s.name == "Ocean" && FindAnyObjectByType<TavernProbe>() == null)
                    new GameObject("TavernProbe").AddComponent<TavernProbe>();
            };
        }

        static string Arg(string flag)
        {
            string[] a = System.Environment.GetCommandLineArgs();
            // Stops one short of the end because the flag's value is the following argument; a
            // flag given last returns null, as if absent.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, System.StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--tavern-test");
            Directory.CreateDirectory(_dir);

            float t = 0, lastDrop = -999f, lastHp = 0;
            // Waits up to 45 real seconds for both ship and profile; unscaled time keeps a paused
            // or slowed game from stretching the limit.
            while ((MapRuntime.LocalShip() == null || CaptainProfile.Local == null) && t < 45f)
            { t += Time.unscaledDeltaTime; yield return null; }

            GameObject ship = MapRuntime.LocalShip();
            CaptainProfile cp = CaptainProfile.Local;
            TavernUi ui = FindAnyObjectByType<TavernUi>();
            // A missing piece fails the run at once; Write quits on this "no " log.
            if (ship == null || cp == null || ui == null) { Write(false, "no ship / profile / tavern UI"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var motor = ship.GetComponent<ShipMotor>();
            var hull = ship.GetComponent<ShipHullHealth>();
            lastHp = hull != null ? hull.Hp : 0f;
            // A drop in hull points restarts the lock clock that the grog waits out below.
            if (hull != null) hull.HpChanged += (hp, max) =>
            {
                // The 0.5 margin ignores tiny float wobble, so only real damage restarts the lock
                // clock; the starting -999 means no drop has been seen.
                if (hp < lastHp - 0.5f) lastDrop = Time.realtimeSinceStartup;
                lastHp = hp;
            };
            var log = new System.Text.StringBuilder();

            // 1. Put the ship at the berth and stop it.
            motor.DevTeleport(TavernCatalog.BerthPos + new Vector3(4f, 0.3f, 6f),
                Quaternion.LookRotation(Vector3.forward));
            yield return new WaitForSecondsRealtime(1f);
            // Stopped after a second so the teleport has landed before the motor is halted.
            motor.Stop();

            // 2. Let the ship settle at the berth.
            yield return new WaitForSecondsRealtime(3f);

            // 3. The berth prompt from the ship camera, then the pier from a second camera offshore.
            ShipCameraFollow follow = ShipCameraFollow.Instance;
            // Recentring and zooming gives every run the same framing for the berth prompt
            // screenshot.
            if (follow != null) { follow.Recenter(); follow.SetZoom(1); }
            yield return new WaitForSecondsRealtime(1f);
            yield return Snap("tavern_01_berth_prompt");

            var cam = new GameObject("ProbeTavernCam").AddComponent<Camera>();
            // Depth 50 draws this camera over the ship camera until it is destroyed.
            cam.depth = 50;
            cam.fieldOfView = 42f;
            cam.farClipPlane = 2000f;
            cam.transform.position = TavernCatalog.PierPos + new Vector3(70f, 22f, -55f);
            cam.transform.LookAt(TavernCatalog.PierPos + new Vector3(22f, 6f, 0f));
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Snap("tavern_02_pier_exterior");
            Destroy(cam.gameObject);
            // Read after both photos, so the berth check covers the settled position rather than
            // the teleport target.
            bool atBerth = TavernCatalog.AtBerth(ship.transform.position);

            // 4. Go inside.
            ui.Enter();
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Snap("tavern_03_interior");

            // 5. Wait out the combat lock after the last hull drop, then buy a grog: a sound hull must
            // not be charged, a damaged one is paid for and repaired. Retries wait a few seconds apart.
            float lockS = GameBalanceManager.Settings.combatLockSeconds + 0.5f;
            float w = 0f;
            // Waits at most 20 seconds; with a 5 s lock the grog waits until 5.5 s after the last
            // drop, so the purchase is not refused for combat.
            while (Time.realtimeSinceStartup - lastDrop < lockS && w < 20f)
            { yield return new WaitForSecondsRealtime(0.25f); w += 0.25f; }

            float hp0 = hull != null ? hull.Hp : -1;
            // A hull within half a point of full counts as sound and gets one try; a damaged hull
            // gets up to three tries, each polled for 5 s.
            bool wasSound = hull != null && hull.Hp >= hull.MaxHp - 0.5f;
            long gold0 = cp.Gold;
            int tryN = 0;
            // Any change in gold ends the retries, as the purchase has gone through.
            while (tryN < (wasSound ? 1 : 3) && cp.Gold == gold0)
            {
                if (tryN > 0) yield return new WaitForSecondsRealtime(3f);
                cp.TavernGrog();
                w = 0f;
                while (w < (wasSound ? 2f : 5f) && cp.Gold == gold0)
                { yield return new WaitForSecondsRealtime(0.2f); w += 0.2f; }
                tryN++;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // Exactly 50 gold must have left; a sound hull passes only when gold is untouched.
            bool paid = gold0 - cp.Gold == 50;
            bool grogOk = wasSound
                ? cp.Gold == gold0
                : paid && hull != null && hull.Hp > hp0 + 0.5f;
            log.Append($"atBerth={atBerth} hullSound={wasSound} paid={paid} (gold {gold0}->{cp.Gold}) " +
                       $"hull {hp0:0}->{(hull != null ? hull.Hp : -1):0}/{(hull != null ? hull.MaxHp : 0f):0} grogOk={grogOk}; ");
            yield return Snap("tavern_04_after_grog");

            // 6. Cast off.
            ui.Leave();
            yield return new WaitForSecondsRealtime(0.5f);
            bool castOff = !TavernUi.Inside;
            log.Append($"cast off={castOff}; ");

            Write(atBerth && grogOk && castOff, log.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        void Write(bool ok, string log)
        {
            // The log is inserted raw, so a double quote in it would break the JSON.
            string json = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                          $"\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "tavern_result.json"), json);
            Debug.Log("[SeeFight3D] Tavern probe " + json);
            // Only the early "no ..." failure quits here; the full run quits itself after its last
            // wait.
            if (log.StartsWith("no ")) Application.Quit();
        }

        IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png");
            // The UTC stamp in the file name keeps repeated runs from overwriting each other's
            // photos.
            ScreenCapture.CaptureScreenshot(path);
            // The capture is written at the end of a frame, so two more frames pass before the
            // path is logged.
            yield return null; yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }
    }
}
