/*
 * Runs an ordered, scripted check of the Hexwright shield against the local ship in the Ocean
 * scene, when the flag names an output folder outside batch mode. Each step relies on state left
 * by the one before: buying the amulet, the sinking blow, sailing, stopping and the final Voodoo
 * Doom audit. The steps therefore cannot be reordered freely. Every check is ANDed into one result
 * and appended as a note, and Write stores both as a single JSON object and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
namespace SeeFight3D.Combat
{
    // Run with: --voodoo-test <dir>
    //
    // Drives the live Ocean scene through the Voodoo Doom behaviours and
    // records every answer to voodoo_result.json. Screenshots are captured at
    // the moments that matter: the shield on, the shield spent and the shield
    // mending.
    public sealed class VoodooProbe : MonoBehaviour
    {
        private string _dir;
        /// <summary>
        /// Notes joined with "; " become the log field of the result.
        /// </summary>
        private readonly StringBuilder _log = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || ProfileArgs.Get("--voodoo-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean" || FindAnyObjectByType<VoodooProbe>() != null) return;
                var go = new GameObject("VoodooProbe");
                // Awake runs inside AddComponent but Start comes later, so _dir is set before
                // Start reads it.
                go.AddComponent<VoodooProbe>()._dir = ProfileArgs.Get("--voodoo-test");
            };
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);

            // The ship has to be in the scene and registered before anything
            // is granted or bought.
            float t = 0f;
            // Real seconds, up to 90.
            while (MapRuntime.LocalShip() == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            // Write quits the application, so a failure ends the run too.
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var hull = ship.GetComponent<ShipHullHealth>();
            bool ok = true;

            // -- Without a Hexwright the amulet gives no shield and is kept --
            int ogoun = LoadoutCatalog.IndexOf("ogoun_amulet");
            cp.DevGrant(0, 0, 2000000, 5000);
            yield return new WaitForSecondsRealtime(1.5f);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "ogoun_amulet", 0, 3);
            yield return new WaitForSecondsRealtime(1.5f);
            // Counted after the purchase, so the next check asks whether Use consumed an amulet.
            int start = lo.Count(ogoun);

            lo.Use(ogoun);
            yield return new WaitForSecondsRealtime(1.5f);
            // Passes only with no shield maximum and the amulet count unchanged.
            bool noShield = hull.VpMax <= 0f && lo.Count(ogoun) == start;
            ok &= noShield;
            Note($"no Hexwright: shield {hull.VpMax:0}, amulet kept {lo.Count(ogoun)}/{start} -> {noShield}");

            // -- Hiring a Hexwright gives a full 5,000 shield ----------------
            cp.Shop(CaptainProfile.ShopOp.BuyCrew, "hexwright_3", 0, 1);
            yield return new WaitForSecondsRealtime(2f);
            // Allows one point of slack on the maximum and needs the current shield above 4,999.
            bool starts = Mathf.Abs(hull.VpMax - 5000f) < 1f && hull.Vp > 4999f;
            ok &= starts;
            Note($"Hexwright 3 hired: shield {hull.Vp:0} / {hull.VpMax:0} (expect 5,000) -> {starts}");
            yield return Snap("01_hud_shield", .5f);

            // -- A sinking blow empties the shield, the hull keeps afloat ----
            float hp0 = hull.Hp;
            hull.DevSinkSelfServerRpc();
            yield return new WaitForSecondsRealtime(1.5f);
            // Passes only if the ship is afloat, the shield is below 1 and the hull sits within 2
            // of 4,999.
            bool lost = !hull.IsSunk && hull.Vp < 1f && Mathf.Abs(hull.Hp - 4999f) < 2f;
            ok &= lost;
            Note($"blow of {hp0 + 1f:0}: afloat {!hull.IsSunk}, shield {hull.Vp:0}, hull {hp0:0} -> {hull.Hp:0} (expect 4,999) -> {lost}");
            yield return Snap("02_hud_shield_gone", .3f);

            // -- The amulet restores the shield ------------------------------
            yield return new WaitForSecondsRealtime(1f);
            var vp1 = hull.Vp;
            lo.Use(ogoun);
            yield return new WaitForSecondsRealtime(1.5f);
            // Needs a rise of more than 1,499 from the reading taken before Use.
            bool retired = hull.Vp - vp1 > 1499f;
            ok &= retired;
            Note($"Ogoun Amulet: shield {vp1:0} -> {hull.Vp:0} -> {retired}");

            // -- Under way the shield does not come back ---------------------
            var motor = ship.GetComponent<ShipMotor>();
            var vp2 = hull.Vp;
            // Sails toward a point 250 units ahead; any gain of more than 1 point over 12 seconds
            // fails.
            motor.SailTo(ship.transform.position + ship.transform.forward * 250f);
            yield return new WaitForSecondsRealtime(12f);
            bool sailing = hull.Vp <= vp2 + 1f;
            ok &= sailing;
            Note($"sailing 12 s: shield {vp2:0} -> {hull.Vp:0} (no mending under way) -> {sailing}");

            // -- At rest it comes back ---------------------------------------
            motor.Stop();
            yield return new WaitForSecondsRealtime(.5f);
            float vpStop = hull.Vp;
            // No instant top-up: nothing at first, then a steady climb.
            yield return new WaitForSecondsRealtime(6f);
            bool notYet = hull.Vp <= vpStop + 1f;
            yield return new WaitForSecondsRealtime(6f);
            // Both windows count: at most 1 point gained in the first 6 seconds, then more than
            // 100 in total after 12.
            bool mended = notYet && hull.Vp > vpStop + 100f;
            ok &= mended;
            Note($"stopped: shield {vpStop:0}, after 6 s {(notYet ? "unchanged" : "already mending")}, after 12 s {hull.Vp:0} -> {mended}");
            yield return Snap("03_hud_shield_mending", .3f);

            // -- And the Doom still has to agree either way ------------------
            lo.DebugClearAuditReport();
            lo.DevVoodooDoomCheck();
            t = 0f;
            // Polls every quarter second, adding a fixed 0.25 per step, for up to 24 polls.
            while (t < 6f && lo.DebugAuditReport == null)
            { yield return new WaitForSecondsRealtime(.25f); t += .25f; }
            bool doom = lo.DebugAuditReport != null && lo.DebugAuditReport.Contains("all match");
            ok &= doom;
            Note($"Voodoo Doom: {lo.DebugAuditReport ?? "no report"}");

            Write(ok, _log.ToString());
        }

        private void Note(string s)
        {
            _log.Append(s).Append("; ");
            Debug.Log("[SeeFight3D] VoodooProbe " + s);
        }

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            // Fixed names overwrite the previous run's screenshots in the same folder.
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Backslashes become slashes and double quotes become single ones, so the log can sit
            // inside a hand-built JSON string; a note with C:\out is written as C:/out.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "voodoo_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Voodoo probe ok=" + ok + " " + log);
            Application.Quit();
        }
    }
}
