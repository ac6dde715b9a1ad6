/*
 * Registers a probe that adds itself when the Ocean scene loads, if a command-line directory was
 * given, and then drives the local ship through scripted moments as a coroutine. It waits for the
 * ship and sets the hull to 40 %, 15 % and full, counting PackFire_ children at each step. It then
 * moves the ship beside the nearest healthy barnacle_lugger NPC, fires cannon volleys and a
 * thunder_rocket, and polls the ExplosionFx object for active bursts. Each check is ANDed into one
 * pass flag, notes build a shared log, and snapshots land in the directory. Write ends every path
 * by saving the JSON verdict and quitting.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using SeeFight3D.CameraFx;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Debug auto-run (--pack-vfx-test DIR): checks that the pack's fire and explosion effects
    /// show up at real moments — hull damage tiers, a cannon hit, a rocket blast — captures
    /// frames into DIR, writes a JSON verdict there and quits.
    /// </summary>
    public sealed class PackVfxProbe : MonoBehaviour
    {
        /// <summary>
        /// Filled in by the sceneLoaded handler right after AddComponent, so it is set before Start
        /// runs on the next frame.
        /// </summary>
        private string _dir;
        private readonly StringBuilder _log = new StringBuilder();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // In batch mode or without the flag, no handler is registered and the probe never
            // appears.
            if (Application.isBatchMode || ProfileArgs.Get("--pack-vfx-test") == null) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, _) =>
            {
                // The find guard keeps a reload of Ocean from creating a second probe.
                if (s.name == "Ocean" && Object.FindAnyObjectByType<PackVfxProbe>() == null)
                    new GameObject("PackVfxProbe").AddComponent<PackVfxProbe>()._dir =
                        ProfileArgs.Get("--pack-vfx-test");
            };
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t0 = 0f;
            // Waits up to 90 s of unscaled time; if no ship appears by then, the run fails with
            // "no ship".
            while (MapRuntime.LocalShip() == null && t0 < 90f)
            {
                yield return null;
                t0 += Time.unscaledDeltaTime;
            }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            bool ok = true;
            ShipCameraFollow.Instance?.SetZoom(0);
            yield return new WaitForSecondsRealtime(1f);

            // ---- tiers: 40 % then 15 % ----
            hull.DevSetHullServerRpc(0.40f);
            yield return new WaitForSecondsRealtime(2.5f);
            ShipCameraFollow.Instance?.SnapToShip();
            yield return new WaitForSecondsRealtime(1f);
            // Counts only active transforms whose names start with PackFire_, at any depth under
            // the ship.
            int lit40 = Lit(ship);
            yield return Snap("01_fire_40pct");
            hull.DevSetHullServerRpc(0.15f);
            yield return new WaitForSecondsRealtime(2.5f);
            ShipCameraFollow.Instance?.SnapToShip();
            yield return new WaitForSecondsRealtime(1f);
            int lit15 = Lit(ship);
            yield return Snap("02_fire_15pct");
            // Needs at least one fire at 40 % and strictly more at 15 %; for example, 1 then 3
            // passes, but 2 then 2 fails.
            bool tiers = lit40 >= 1 && lit15 > lit40;
            ok &= tiers;
            Note($"pack fires lit at 40 %: {lit40}, at 15 %: {lit15} -> {tiers}");
            hull.DevSetHullServerRpc(1f);
            yield return new WaitForSecondsRealtime(1.5f);
            // After repair to full, no active PackFire_ object may remain.
            int cleared = Lit(ship);
            ok &= cleared == 0;
            Note($"repaired to full: {cleared} lit");

            // ---- a cannon strike ----
            var world = SeaWorld.Get("emerald");
            var npc = FindLugger(ship);
            if (npc == null)
            {
                // With no lugger nearby, jumps 200 m east and 120 m north of the emerald world's
                // offset, or of the origin if that world is missing, then searches again.
                motor.DevTeleport((world != null ? world.offset : Vector3.zero) + new Vector3(200, 0, 120),
                                  Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                npc = FindLugger(ship);
            }
            if (npc == null) { Write(false, _log + "no Lugger"); yield break; }
            Vector3 dir = npc.transform.position - ship.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1f) dir = Vector3.forward;   // directly on top: no bearing
            // Parks 26 m short of the lugger, heading along Cross(up, dir). That is dir turned
            // 90°, so the lugger lies abeam on the port side.
            motor.DevTeleport(npc.transform.position - dir.normalized * 26f,
                              Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir.normalized)));
            yield return new WaitForSecondsRealtime(1.2f);
            motor.Stop();
            tg.SetManual(npc);
            int shots = 0;
            // At most 4 volleys, each polled for up to 3.5 s in 0.1 s steps; both loops stop once
            // 2 hits are captured.
            for (int volley = 0; volley < 4 && shots < 2; volley++)
            {
                bat.Fire();
                for (float w = 0f; w < 3.5f && shots < 2; w += 0.1f)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    // A hit is recognised only by an active direct child named Explosion_Burst
                    // under ExplosionFx.
                    if (Active("Explosion_Burst") > 0)
                    {
                        shots++;
                        yield return new WaitForSecondsRealtime(0.35f);
                        yield return Snap($"03_cannon_hit_{shots}");
                        yield return new WaitForSecondsRealtime(0.3f);
                    }
                }
            }
            ok &= shots > 0;
            Note($"cannon hits with the pack's burst: {shots} frames");

            // ---- the Skyfire rocket's blast ----
            cp.DevGiveItem("thunder_rocket", 5);
            yield return new WaitForSecondsRealtime(2.6f);
            tg.SetManual(npc);
            lo.Use(LoadoutCatalog.IndexOf("thunder_rocket"));
            bool blast = false;
            // Polls every 0.05 s for up to 4 s and stops at the first active Explosion_Blast.
            for (float w = 0f; w < 4f && !blast; w += 0.05f)
            {
                yield return new WaitForSecondsRealtime(0.05f);
                if (Active("Explosion_Blast") > 0)
                {
                    blast = true;
                    yield return new WaitForSecondsRealtime(0.3f);
                    yield return Snap("04_rocket_blast");
                }
            }
            ok &= blast;
            Note($"Skyfire rocket blast seen: {blast}");

            Write(ok, _log.ToString());
        }

        private static int Lit(GameObject ship)
        {
            int n = 0;
            foreach (var t in ship.GetComponentsInChildren<Transform>(false))
                if (t.name.StartsWith("PackFire_")) n++;
            return n;
        }

        private static int Active(string name)
        {
            var fx = GameObject.Find("ExplosionFx");
            // Without an ExplosionFx object the count is 0, which the callers read as "no
            // explosion yet".
            if (fx == null) return 0;
            int n = 0;
            foreach (Transform t in fx.transform)
                if (t.gameObject.activeSelf && t.name == name) n++;
            return n;
        }

        /// <summary>
        /// Picks the nearest candidate by squared distance. Sunk ships, other NPC types and any
        /// hull under 300 Hp are skipped, and null is returned when none qualify.
        /// </summary>
        private static ShipHullHealth FindLugger(GameObject ship)
        {
            ShipHullHealth best = null;
            float bestD = float.MaxValue;
            foreach (var h in Object.FindObjectsByType<ShipHullHealth>())
            {
                var id = h != null ? h.GetComponent<NpcIdentity>() : null;
                if (h == null || h.IsSunk || id == null || id.Type == null || id.Type.id != "barnacle_lugger"
                    || h.Hp < 300f) continue;
                float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            return best;
        }

        /// <summary>
        /// Entries are joined with "; " into the log that Write stores, and each one is echoed to
        /// the console.
        /// </summary>
        private void Note(string s) { _log.Append(s).Append("; "); Debug.Log("[SeeFight3D] PackVfxProbe " + s); }

        private IEnumerator Snap(string name)
        {
            // Waiting for the end of the frame lets the capture include the fully rendered image.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Backslashes become slashes and double quotes become single quotes, so the log cannot
            // end the hand-built JSON string early.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "pack_vfx_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                $"\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Pack VFX probe ok=" + ok + " " + log);
            // Quitting here ends the run whether the verdict passed or failed.
            Application.Quit();
        }
    }
}
