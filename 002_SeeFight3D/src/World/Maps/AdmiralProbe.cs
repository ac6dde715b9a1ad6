/*
 * Runs a scripted admiral fight on a client started with --admiral-probe <dir>. A static hook
 * creates one persistent probe object, and its Start coroutine waits for the local ship, teleports
 * into region 5-2, sinks escorts unless in wingman mode, polls for an admiral NPC, then fights her
 * and, outside wingman mode, sinks her. Each stage appends to one shared log and may call Shot for
 * a screenshot. Each exit of Start goes through Finish, which writes admiral_result.json and quits
 * the application.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>--admiral-probe &lt;dir&gt;: drives the admiral scene on this client. The probe
    /// sinks escorts first (--admiral-count, two by default), waits for the admiral, frames
    /// her, fights her, sinks her and checks the reward, writing screenshots and a result
    /// file into &lt;dir&gt;.</summary>
    public sealed class AdmiralProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads. It creates no probe in batch mode, when the flag
        /// has no value after it, or when a probe already exists, so only one probe runs per
        /// process.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--admiral-probe");
            if (i < 0 || i + 1 >= args.Length) return;
            if (FindAnyObjectByType<AdmiralProbe>() != null) return;
            var go = new GameObject("AdmiralProbe");
            DontDestroyOnLoad(go);
            var probe = go.AddComponent<AdmiralProbe>();
            probe._dir = args[i + 1];
            int c = Array.IndexOf(args, "--admiral-count");
            // --admiral-count is used only when a positive integer follows it; otherwise _count
            // keeps its default of 2, so '--admiral-count 0' also leaves 2.
            if (c >= 0 && c + 1 < args.Length && int.TryParse(args[c + 1], out int n) && n > 0) probe._count = n;
            // --admiral-wingman: sink nobody and wait longer for the second-in-command.
            probe._wingman = Array.IndexOf(args, "--admiral-wingman") >= 0;
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            var log = new StringBuilder();
            float t = 0f;
            // Polls every frame for up to 60 s of unscaled time, so a changed time scale does not
            // stretch or shrink the wait.
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            GameObject ship = MapRuntime.LocalShip();
            if (ship == null) { Finish(false, "no ship"); yield break; }
            yield return new WaitForSeconds(3f);
            var motor = ship.GetComponent<ShipMotor>();
            var cam = CameraFx.ShipCameraFollow.Instance;
            var cp = Net.Profiles.CaptainProfile.Local;
            SeaWorld.Region c52 = null;
            foreach (var r in SeaWorld.Regions) if (r.code == "5-2") c52 = r;
            if (c52 == null || cp == null) { Finish(false, "no 5-2 / profile"); yield break; }
            motor.DevTeleport(c52.offset + new Vector3(170f, 0.3f, 60f), Quaternion.identity);
            yield return new WaitForSeconds(5f);
            // The loop test includes !_wingman, so a wingman run sinks nothing; each sink is
            // followed by a 2.5 s pause.
            for (int i = 0; !_wingman && i < _count; i++) { cp.DevSinkNearest("santa_lucia"); yield return new WaitForSeconds(2.5f); }
            log.Append($"sank {_count} santa_lucia; ");
            // Wait for her to appear; the wingman run waits longer.
            ShipHullHealth adm = null;
            t = 0f;
            while (adm == null && t < (_wingman ? 60f : 25f))
            {
                // Scans every NpcIdentity every 0.5 s and keeps the last one whose type is flagged
                // admiral and whose hull is not sunk; t advances in fixed 0.5 s steps rather than
                // real time.
                foreach (var id in FindObjectsByType<NpcIdentity>())
                    if (id.Type != null && id.Type.admiral && !id.GetComponent<ShipHullHealth>().IsSunk)
                        adm = id.GetComponent<ShipHullHealth>();
                if (adm == null) yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            if (adm == null) { yield return Shot("no_admiral"); Finish(false, log + "no admiral seen in 25 s"); yield break; }
            log.Append($"admiral {adm.name} hull {adm.MaxHp:N0} in {SeaWorld.ZoneAt(adm.transform.position)?.code}; ");
            // The hull check passes only for a maximum from 400,000 to 500,000 inclusive, and it
            // feeds the final ok.
            bool hpOk = adm.MaxHp >= 400000f && adm.MaxHp <= 500000f;
            // Beside her, facing her.
            var admPos = adm.transform.position; admPos.y = 0.3f;
            // Places the ship +10 in x and -32 in z from her at sea height 0.3, rotated to look
            // straight at her.
            var at = admPos + new Vector3(10f, 0f, -32f);
            motor.DevTeleport(at, Quaternion.LookRotation(admPos - at));
            yield return new WaitForSeconds(7f);
            if (cam != null) cam.SnapToShip();
            yield return Shot("admiral_frame");
            var own = ship.GetComponent<ShipHullHealth>();
            // Own hull is sampled before DevHitNearest, so the logged difference is the damage
            // taken over the next 12 s.
            float hp0 = own.Hp;
            cp.DevHitNearest("admiral_lucia", 5000f);
            yield return new WaitForSeconds(12f);
            log.Append($"own hull lost {hp0 - own.Hp:N0} in 12 s while fighting her; ");
            yield return Shot("admiral_fight");
            if (_wingman)
            {
                yield return new WaitForSeconds(6f);
                Finish(true, log.ToString());
                yield break;
            }
            // Gold, pearls, xp and level are snapshotted before the sink so the reward can be
            // logged as deltas.
            long g0 = cp.Gold, p0 = cp.Pearls, x0 = cp.Xp;
            int l0 = cp.Level;
            cp.DevSinkNearest("admiral_lucia");
            yield return new WaitForSeconds(2f);
            yield return Shot("admiral_sunk");
            yield return new WaitForSeconds(2f);
            long dg = cp.Gold - g0, dp = cp.Pearls - p0;
            log.Append($"reward gold+{dg:N0} pearls+{dp:N0} xp {x0}->{cp.Xp} (level {l0}->{cp.Level}); ");
            var re = Net.Profiles.CaptainProfile.LastSnapshot?.crew?.Find(c => c.id == "crown_mercenary_3");
            // The crew reward counts only if crown_mercenary_3 in the last snapshot expires more
            // than two days (172,800 s) from now; 3.5 days left passes, 1.9 fails.
            bool reOk = re != null && re.expiresUnix > Combat.CrewEffects.NowUnix + 2 * 24 * 3600;
            log.Append("crew reward crown_mercenary_3: " + (re != null ? $"{(re.expiresUnix - Combat.CrewEffects.NowUnix) / 86400.0:0.00} days" : "none") + "; ");
            // ok needs the hull range, positive gold and pearl gains and the crew check; xp and
            // level are only logged.
            bool ok = hpOk && dg > 0 && dp > 0 && reOk;
            Finish(ok, log.ToString());
        }

        private IEnumerator Shot(string name)
        {
            // Waits for end of frame so the capture holds the rendered frame; the UTC HHmmss
            // prefix makes shots sort by time.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_dir, $"{DateTime.UtcNow:HHmmss}_{name}.png"), tex.EncodeToPNG());
            Destroy(tex);
        }

        private void Finish(bool ok, string log)
        {
            // The JSON is built by hand; double quotes in the log become single quotes so they do
            // not end the string literal early.
            File.WriteAllText(Path.Combine(_dir, "admiral_result.json"),
                $"{{\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}");
            Debug.Log($"[SeeFight3D] Admiral probe: {log}");
            Application.Quit();
        }

        private int _count = 2;
        private string _dir;
        private bool _wingman;
    }
}
