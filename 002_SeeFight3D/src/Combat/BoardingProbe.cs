/*
 * Runs an in-game boarding test, but only when the game is launched with --boarding-test outside
 * batch mode. Init hooks scene loading and adds one probe to the Ocean scene. Start, a coroutine,
 * waits for the local ship and moves it into the emerald sea. For up to six rounds it then weakens
 * the nearest untried barnacle_lugger with hits and boards her twice, counting what each boarding
 * did. After that it captures the ledger's foundry tab, and Write records the verdict in the
 * directory named by the argument and quits.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// End-to-end test of boarding, driven from the real game. The captain weakens
    /// Barnacle Luggers with hits and boards them. A boarding must do no hull damage
    /// and leave her afloat. A second boarding must be refused. Gold won is counted.
    /// The Ledger's foundry tab is captured at the end.
    /// </summary>
    public sealed class BoardingProbe : MonoBehaviour
    {
        /// <summary>
        /// Directory from the --boarding-test argument; Snap and Write both write into it, so Start
        /// fills it in before anything else.
        /// </summary>
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // The probe is never created in batch mode or when the argument is absent, so normal
            // play is untouched.
            if (Application.isBatchMode || SeeFight3D.Net.Profiles.ProfileArgs.Get("--boarding-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The handler stays subscribed for every later scene load; the existence check
                // keeps a reload of Ocean from starting a second run.
                if (s.name != "Ocean" || FindAnyObjectByType<BoardingProbe>() != null) return;
                new GameObject("BoardingProbe").AddComponent<BoardingProbe>();
            };
        }

        IEnumerator Start()
        {
            _dir = ProfileArgs.Get("--boarding-test");
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Polls every frame on unscaled time, so a changed timescale does not stretch the
            // 60-second limit.
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(4f);

            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var motor = ship.GetComponent<ShipMotor>();
            var targeting = ship.GetComponent<ShipTargeting>();
            const string club = "barnacle_lugger";

            int tries = 0, won = 0, repelled = 0, noDamage = 0, afloat = 0, refusedTwice = 0;
            long goldGained = 0;

            // Keep to the emerald archipelago's own water.
            var tried = new System.Collections.Generic.HashSet<ShipHullHealth>();
            Vector3 home = Vector3.zero;
            // Falls back to the world origin when SeaWorld is inactive or has no "emerald" entry.
            if (SeaWorld.Active) { var loc = SeaWorld.Get("emerald"); if (loc != null) home = loc.offset; }
            motor.DevTeleport(home + new Vector3(200f, 0f, 120f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(4f);

            const int rounds = 6;
            for (int round = 0; round < rounds; round++)
            {
                ShipHullHealth target = null;
                float best = float.MaxValue;
                // Squared distance ranks ships the same as true distance without a square root;
                // sunk hulls, hulls already tried and hulls whose catalog id is not
                // barnacle_lugger are skipped.
                foreach (var h in FindObjectsByType<ShipHullHealth>())
                {
                    var t2 = NpcCatalog.FromName(h.name);
                    if (h.IsSunk || tried.Contains(h) || t2 == null || t2.id != club) continue;
                    float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                    if (d < best) { best = d; target = h; }
                }
                // The fleet sails on its own, so the quadrant may be empty for a
                // moment; put the Captain beside another part of the chain.
                Vector3[] spots = { new Vector3(-220f, 0f, 260f), new Vector3(200f, 0f, 120f), new Vector3(0f, 0f, 200f) };
                // Spots are tried in order only until a target is found, each with a 4 s wait
                // before the rescan.
                foreach (var s in spots)
                {
                    if (target != null) break;
                    motor.DevTeleport(home + s, Quaternion.identity);
                    yield return new WaitForSecondsRealtime(4f);
                    best = float.MaxValue;
                    foreach (var h in FindObjectsByType<ShipHullHealth>())
                    {
                        var t2 = NpcCatalog.FromName(h.name);
                        if (h.IsSunk || tried.Contains(h) || t2 == null || t2.id != club) continue;
                        float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                        if (d < best) { best = d; target = h; }
                    }
                }
                // No target left anywhere ends the rounds early, so tries can stay below the three
                // that the verdict needs.
                if (target == null) break;
                // Marked as tried before the hits, so a target that sinks or is skipped is never
                // picked again.
                tried.Add(target);
                // Places the captain 18 units off the target's right side, on her heading.
                motor.DevTeleport(target.transform.position + target.transform.right * 18f, target.transform.rotation);
                yield return new WaitForSecondsRealtime(1.2f);

                // Weaken her below 30% with hits.
                for (int h = 0; h < 6 && target != null && !target.IsSunk && target.Normalized > 0.30f; h++)
                {
                    // Each hit is 20% of max HP, with at most six hits. From full health, hits
                    // bring her to 80%, 60%, 40%, then 20%, and the fourth stops the loop because
                    // Normalized is no longer above 0.30.
                    cp.DevHitNearest(club, target.MaxHp * 0.20f);
                    yield return new WaitForSecondsRealtime(0.7f);
                }
                // A target that sank or was destroyed skips the rest of the round, so it never
                // counts as a try.
                if (target == null || target.IsSunk) continue;

                // Remount beside her and wait out any boarding cooldown.
                motor.DevTeleport(target.transform.position + target.transform.right * 18f, target.transform.rotation);
                yield return new WaitForSecondsRealtime(0.8f);
                float cd = 0f;
                // Waits in 0.5 s steps for at most 20 s; if the cooldown is still running, Board
                // is called anyway.
                while (lo.BoardCooldownLeft > 0.05f && cd < 20f) { yield return new WaitForSecondsRealtime(0.5f); cd += 0.5f; }
                targeting.SetManual(target);

                // Hull and gold are read just before boarding, so the checks below measure only
                // this boarding.
                float hp0 = target.Hp;
                long g0 = cp.Gold;
                lo.Board();
                tries++;
                yield return new WaitForSecondsRealtime(1.5f);
                if (target != null && !target.IsSunk) afloat++;
                // A hull change under 0.5 HP counts as no damage.
                if (target != null && Mathf.Abs(target.Hp - hp0) < 0.5f) noDamage++;
                long gained = cp.Gold - g0;
                // Any rise in gold counts as a win, and anything else as repelled, so won +
                // repelled equals tries.
                if (gained > 0) { won++; goldGained += gained; } else repelled++;

                if (round == 0) yield return Snap("01_boarded", 0.1f);

                // The second boarding also waits out the cooldown, so a refusal has to come from
                // the target having already been boarded.
                cd = 0f;
                while (lo.BoardCooldownLeft > 0.05f && cd < 20f) { yield return new WaitForSecondsRealtime(0.5f); cd += 0.5f; }
                long g1 = cp.Gold;
                if (target != null && !target.IsSunk)
                {
                    targeting.SetManual(target);
                    lo.Board();
                    yield return new WaitForSecondsRealtime(1.0f);
                    // Unchanged gold counts as a refusal; a target sunk before the second attempt
                    // adds nothing here, which fails the verdict.
                    if (cp.Gold == g1) refusedTwice++;
                }
                target = null;     // take a fresh one for the next round
            }

            // The ledger's foundry tab.
            var ledger = CaptainsLedgerWindow.Instance;
            if (ledger != null)
            {
                ledger.Open(2);
                ledger.SelectCannon("pdr20");
                yield return Snap("02_foundry_gold", 0.8f);
                ledger.SelectCannon("overlord");
                yield return Snap("03_foundry_not_sold", 0.8f);
                ledger.Close();
            }

            // Passes only if at least three boardings ran and every one left the hull undamaged,
            // kept the target afloat and had its second boarding refused.
            bool ok = tries >= 3 && noDamage == tries && afloat == tries && refusedTwice == tries && won + repelled == tries;
            Write(ok, $"{tries} boardings: {won} won (+{goldGained:N0} gold), {repelled} repelled; no hull damage {noDamage}/{tries}, still afloat {afloat}/{tries}, second boarding refused {refusedTwice}/{tries}");
        }

        IEnumerator Snap(string name, float wait)
        {
            // The optional realtime wait lets the scene settle; WaitForEndOfFrame makes the
            // capture take a fully rendered frame.
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            // One more frame gives the capture time to be taken before the caller moves on.
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // Doubled braces produce literal braces in the interpolated string; the time is UTC,
            // and log goes in unescaped.
            var s = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "boarding_result.json"), s);
            Debug.Log("[SeeFight3D] Boarding probe " + s);
            // Quitting right after the write ends the test run; inside the editor Application.Quit
            // has no effect.
            Application.Quit();
        }
    }
}
