/*
 * Records screenshots of sea-creature attacks when the game is launched outside batch mode with a
 * --creature-fight directory argument. Init hooks scene loading and adds a single probe object
 * once the Ocean scene loads. Start waits for the local ship, then searches region 2-1 for each
 * listed creature type and parks the ship 32 m off the creature's right side. It watches the
 * creature's CreatureMotion.LastAttack and calls Snap for three screenshots on each new strike. At
 * the end it logs a one-line summary, writes it to creature_fight_result.txt in the same directory
 * and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// Local CI only, driven by `--creature-fight <dir>`: teleports beside whichever creature the region
    /// holds, broadside to it, lets it swim and captures frames whenever it strikes.
    /// </summary>
    public sealed class CreatureFightProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory from the --creature-fight argument. Start sets it before any Snap call
        /// builds a file path from it.
        /// </summary>
        string _dir;

        /// <summary>
        /// Runs once after the first scene loads and registers a sceneLoaded handler, so any later
        /// load of the Ocean scene can create the probe.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Returns early in batch mode or when the flag is absent, so normal play never gets a
            // probe.
            if (Application.isBatchMode || Arg("--creature-fight") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                // Prevents a second probe if the Ocean scene is loaded again.
                if (FindAnyObjectByType<CreatureFightProbe>() != null) return;
                new GameObject("CreatureFightProbe").AddComponent<CreatureFightProbe>();
            };
        }

        /// <summary>
        /// Returns the argument after the flag, matched case-insensitively. The loop stops one
        /// short of the end, so a flag given last with no value yields null.
        /// </summary>
        static string Arg(string flag)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--creature-fight");
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Polls for up to 45 s of unscaled time for the local ship. If none appears, the
            // application quits without writing a report.
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Application.Quit(); yield break; }
            // Let the ship settle on the water.
            yield return new WaitForSecondsRealtime(3f);

            var motor = ship.GetComponent<ShipMotor>();
            // A separate camera at depth 50 renders over the normal view once enabled. It stays
            // disabled except while a creature is being watched.
            var camGo = new GameObject("CreatureFightCam");
            var cam = camGo.AddComponent<Camera>();
            cam.depth = 50f;
            cam.fieldOfView = 42f;
            cam.farClipPlane = 1500f;
            cam.enabled = false;

            var report = new StringBuilder();
            foreach (var (typeId, regionCode) in new[] { ("reefcoil", "2-1"), ("clawmaw", "2-1") })
            {
                SeaWorld.Region region = null;
                // The last matching region and spawn win. If either is missing, the type is
                // skipped without adding anything to the report.
                foreach (var r in SeaWorld.Regions) if (r.code == regionCode) region = r;
                NpcSpawn spawn = null;
                foreach (var s in NpcCatalog.Sea1[regionCode]) if (s.type == typeId) spawn = s;
                if (region == null || spawn == null) continue;

                // Start at the fixed spawn point. If the creature's random home point is elsewhere,
                // scan a coarse grid around the region.
                NpcIdentity hit = null;
                // Ten candidate points: the spawn centre first, then nine grid points 330 m apart
                // around the region offset. For example, gx = -1 and gz = 1 give offset + (-330,
                // 0, 330).
                var starts = new List<Vector3> { region.offset + spawn.center };
                for (int gz = -1; gz <= 1; gz++)
                    for (int gx = -1; gx <= 1; gx++)
                        starts.Add(region.offset + new Vector3(gx * 330f, 0f, gz * 330f));
                foreach (var start in starts)
                {
                    if (hit != null) break;
                    motor.DevTeleport(start + new Vector3(0, 0.3f, 0), Quaternion.identity);
                    float scan = 0f;
                    // At each point, checks every 0.5 s, six times in all, for a live NpcIdentity
                    // of the wanted type. Sunk ones are ignored.
                    while (scan < 3.0f && hit == null)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        foreach (var id in FindObjectsByType<NpcIdentity>())
                            if (id.Type != null && id.Type.id == typeId
                                && !id.GetComponent<ShipHullHealth>().IsSunk) { hit = id; break; }
                        scan += 0.5f;
                    }
                }
                if (hit == null) { report.Append(typeId + ": not found; "); continue; }
                var c = hit.transform.position;
                var broadside = hit.transform.right;
                // Teleports the ship 32 m along the creature's right axis, facing the creature's
                // heading, so the two lie side by side. Stop keeps the motor from driving the ship
                // off.
                motor.DevTeleport(c + broadside * 32f + new Vector3(0, 0.3f, 0),
                    Quaternion.LookRotation(hit.transform.forward));
                motor.Stop();

                var motion = hit.GetComponentInChildren<CreatureMotion>();
                int strikes = 0, shots = 0;
                // A strike is detected when LastAttack passes this baseline. With no
                // CreatureMotion, motion stays null and no strike is ever counted.
                float lastStrike = motion != null ? motion.LastAttack : -1f;
                float watch = 0f;
                // Each strike adds three frames, so the eight-frame cap ends the watch after the
                // third strike (3, 6, 9) unless 14 s run out first.
                while (watch < 14f && shots < 8)
                {
                    c = hit.transform.position;
                    var look = Vector3.Lerp(c, ship.transform.position, 0.4f);
                    var side = Vector3.Cross(Vector3.up, (ship.transform.position - c).normalized);
                    // The camera sits 55 m to the side of the creature–ship line and 16 m up. It
                    // aims at a point 40 % of the way from creature to ship so both stay in view.
                    cam.transform.position = look + side * 55f + Vector3.up * 16f;
                    cam.transform.LookAt(look + Vector3.up * 3f);
                    cam.enabled = true;
                    if (motion != null && motion.LastAttack > lastStrike)
                    {
                        lastStrike = motion.LastAttack;
                        strikes++;
                        // Three frames over the strike, ~0.15 s apart.
                        for (int k = 0; k < 3; k++)
                        {
                            yield return new WaitForSecondsRealtime(k == 0 ? 0.15f : 0.15f);
                            yield return Snap($"fight_{typeId}_strike{strikes}_{k}");
                            shots++;
                        }
                    }
                    yield return null;
                    // Only this single-frame yield adds to watch, so time spent in strike captures
                    // does not count toward the 14 s.
                    watch += Time.unscaledDeltaTime;
                }
                cam.enabled = false;
                report.Append($"{typeId} ({hit.name}): {strikes} strikes, {shots} frames; ");
                hit = null;
            }
            Destroy(camGo);
            Debug.Log("[SeeFight3D] CreatureFight " + report);
            File.WriteAllText(Path.Combine(_dir, "creature_fight_result.txt"), report.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        IEnumerator Snap(string name)
        {
            // Waits for the end of the frame so the capture follows rendering. The UTC timestamp
            // prefix sorts the files by capture time.
            yield return new WaitForEndOfFrame();
            var path = Path.Combine(_dir,
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }
    }
}
