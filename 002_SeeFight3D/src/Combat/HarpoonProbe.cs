/*
 * Runs a scripted harpoon check on the local ship when the game is started outside batch mode with
 * the --harpoon-test argument. Init hooks scene loading and attaches one probe once the Ocean
 * scene loads, passing the argument value on as the output folder. Start is a coroutine that waits
 * for the ship, then drives the profile, loadout, motor, targeting and cannon battery components
 * in a fixed order, pausing in real time after each request before it reads the result. Each check
 * is logged through Note and folded into one pass flag, and Write saves both as
 * harpoon_result.json and quits the application.
 */
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// --harpoon-test [snapDir]: a level-1 captain checks the starter Copper
    /// Harpoons, buys and loads Iron Harpoons, completes the level-1 quests,
    /// then throws one harpoon at a sea monster and runs an auto-attack cycle,
    /// checking the harpoons used against the damage dealt.
    /// </summary>
    public sealed class HarpoonProbe : MonoBehaviour
    {
        /// <summary>
        /// Output folder from the --harpoon-test argument. It is assigned in the same statement as
        /// AddComponent, before Start first runs, and Start, Snap and Write all build their paths
        /// under it.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Collects every Note as "text; " so that Write can store all checks in one log string.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // No scene hook is registered in batch mode or when ProfileArgs.Get returns null for
            // the argument.
            if (Application.isBatchMode || ProfileArgs.Get("--harpoon-test") == null) return;
            SceneManager.sceneLoaded += (scene, _) =>
            {
                // The handler fires on every later scene load, so the FindAnyObjectByType check
                // stops a reload of Ocean from adding a second probe.
                if (scene.name == "Ocean" && FindAnyObjectByType<HarpoonProbe>() == null)
                    new GameObject("HarpoonProbe").AddComponent<HarpoonProbe>()._dir =
                        ProfileArgs.Get("--harpoon-test");
            };
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;
            GameObject ship;
            // Polls once per frame for up to 90 seconds of unscaled time, so a changed time scale
            // neither stretches nor shortens the wait.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            bool ok = true;
            // Copper harpoons are addressed by a fixed loadout index, while the iron index is
            // resolved by id through LoadoutCatalog.IndexOf.
            const int copper = 107;
            int iron = LoadoutCatalog.IndexOf("harpoon_iron");

            // Level-1 loadout check: starter big Copper Harpoons.
            bool copper0 = lo.Count(copper) >= 200;
            // The &= keeps ok false once any check fails, while the later checks still run and
            // log.
            ok &= copper0;
            Note($"starter Copper Harpoons {lo.Count(copper)} -> {copper0}");

            // dev gold, then buy Iron Harpoons and load them
            cp.DevGrant(0, 0, 0, 10000, 0);
            // Each shop, loadout and quest call is followed by a real-time pause, and the checks
            // read state only after these pauses.
            yield return new WaitForSecondsRealtime(1.5f);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "harpoon_iron", 0, 20);
            yield return new WaitForSecondsRealtime(1.5f);
            lo.Use(iron);
            yield return new WaitForSecondsRealtime(1f);
            // Passes only if at least 20 Iron Harpoons are held and Use(iron) has made them the
            // selected harpoon.
            bool irons = lo.Count(iron) >= 20 && lo.SelectedHarpoon == iron;
            ok &= irons;
            Note($"Iron Harpoons bought {lo.Count(iron)}, loaded {lo.SelectedHarpoon == iron} -> {irons}");

            // quests -> level 2
            foreach (var q in QuestCatalog.ForLevel(1))
                if (!q.test)
                {
                    // Each regular level-1 quest is accepted and then dev-completed. Quests
                    // flagged test are skipped here and handled after the loop.
                    cp.Quest(CaptainProfile.QuestOp.Accept, q.id);
                    yield return new WaitForSecondsRealtime(0.3f);
                    cp.Quest(CaptainProfile.QuestOp.DevComplete, q.id);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            var test = QuestCatalog.TestFor(1);
            cp.Quest(CaptainProfile.QuestOp.Accept, test.id);
            yield return new WaitForSecondsRealtime(0.5f);
            cp.Quest(CaptainProfile.QuestOp.DevComplete, test.id);
            t = 0;
            // Polls every 0.25 s for up to 6 s until the level reaches 2. The loop ends either
            // way, and the level is only logged, never added to ok.
            while (t < 6f && cp.Level < 2) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            Note($"level {cp.Level}");

            // hunt the first sea monster around home
            ShipHullHealth monster = null;
            var region = SeaWorld.Get("palmshade");
            // Falls back to a fixed position when SeaWorld returns no palmshade region.
            Vector3 home = region != null ? region.offset : new Vector3(1200f, 0f, 0f);
            // Search offsets around home, tried in order. The last one is home itself.
            var spots = new[]
            {
                new Vector3(0f, 0f, 320f), new Vector3(-150f, 0f, 380f), new Vector3(150f, 0f, 380f),
                new Vector3(-300f, 0f, -300f), new Vector3(300f, 0f, -300f), new Vector3(-350f, 0f, 100f),
                new Vector3(350f, 0f, 100f), new Vector3(0f, 0f, -380f), new Vector3(0f, 0f, 0f),
            };
            foreach (var off in spots)
            {
                motor.DevTeleport(home + off, Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                // best is reset for each spot, so only monsters seen from the current spot
                // compete.
                float best = float.MaxValue;
                foreach (var s in FindObjectsByType<ShipHullHealth>())
                    if (!s.IsSunk && ShipCannonBattery.IsMonster(s) && s.Hp >= 300f)
                    {
                        float d = (s.transform.position - ship.transform.position).sqrMagnitude;
                        // Squared distance is enough to pick the nearest: 30 and 40 units compare
                        // as 900 and 1600.
                        if (d < best) { best = d; monster = s; }
                    }
                // Stops at the first spot that has an unsunk monster with at least 300 hp.
                if (monster != null) break;
            }
            // Prefixing _log keeps every earlier Note in the failure log.
            if (monster == null) { Write(false, _log + "no sea monster found in 2-1"); yield break; }

            // one manual throw at point-blank: exactly one harpoon used
            hull.DevSetHullServerRpc(1f);
            // Places the ship 22 units behind the monster along its forward axis, facing the same
            // way.
            motor.DevTeleport(monster.transform.position - monster.transform.forward * 22f,
                monster.transform.rotation);
            yield return new WaitForSecondsRealtime(1.5f);
            tg.SetManual(monster);
            yield return new WaitForSecondsRealtime(0.5f);
            float m0 = monster.Hp;
            int loaded0 = lo.Count(iron);
            bat.Fire();
            yield return new WaitForSecondsRealtime(2f);
            // Needs exactly one harpoon spent and a hull drop of at least 249, lowered to m0 - 1
            // for a weak monster; for example m0 = 180 gives a bar of 179.
            bool throwOne = loaded0 - lo.Count(iron) == 1
                            && m0 - monster.Hp >= Mathf.Min(249f, m0 - 1f);
            ok &= throwOne;
            Note($"monster {monster.name}: one Fire -> {loaded0 - lo.Count(iron)} harpoon, hull {m0:0} -> {monster.Hp:0} -> {throwOne}");

            // let the cannons recover so the auto-fire cycle starts clean
            yield return new WaitForSecondsRealtime(4.5f);

            // Then the auto-attack: at least two throws, and the damage must
            // match the harpoons used (250 each).
            float h0 = monster.Hp;
            // These counts, read before AutoAttack is switched on, are the baseline for the cycle.
            int hl0 = lo.Count(iron);
            bat.AutoAttack = true;
            // Snap waits 2.5 s on its own, so the screenshot falls inside the cycle, and
            // auto-attack runs roughly 13.5 s before it is switched off.
            yield return Snap("01_harpoon_throw", 2.5f);
            yield return new WaitForSecondsRealtime(11f);
            bat.AutoAttack = false;
            yield return new WaitForSecondsRealtime(1f);
            int loses = hl0 - lo.Count(iron);
            // A sunk monster counts as 0 hp, so its whole remaining hull counts as dealt.
            float dealt = h0 - (monster.IsSunk ? 0f : monster.Hp);
            bool total = loses >= 2
                         && dealt >= Mathf.Min(250f * loses * 0.99f, h0 - 1f);
            ok &= total;
            Note($"harpoons: {loses} thrown, monster {h0:0} -> {(monster.IsSunk ? 0f : monster.Hp):0} (-{dealt:0},"
                 + $" expect 250 each) -> {total}");

            yield return Snap("02_after_harpoons", 0.3f);
            Write(ok, _log.ToString());
        }

        /// <summary>
        /// Adds the text to the result log and echoes it to the Unity console.
        /// </summary>
        private void Note(string s) { _log.Append(s).Append("; "); Debug.Log("[SeeFight3D] HarpoonProbe " + s); }

        /// <summary>
        /// Waits the given real time, then waits for the end of the frame so the frame is fully
        /// rendered when captured, then yields one more frame.
        /// </summary>
        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Backslashes become slashes and double quotes become single quotes, so the log can
            // sit inside the hand-built JSON string literal below.
            log = log.Replace("\\", "/").Replace("\"", "'");
            // Writes utc, ok and log fields, overwriting any earlier result file in the folder.
            File.WriteAllText(Path.Combine(_dir, "harpoon_result.json"),
                              $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log($"[SeeFight3D] Harpoon probe ok={ok} {log}");
            Application.Quit();
        }
    }
}
