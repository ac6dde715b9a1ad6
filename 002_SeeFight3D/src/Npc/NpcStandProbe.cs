/*
 * Runs an end-to-end probe of NPC combat behaviour when launched with --npc-stand-test outside
 * batch mode, and writes a pass/fail JSON plus screenshots into the argument's directory. Once the
 * Ocean scene loads, Start waits for the local ship and fights a pirate inside its gun range, then
 * a pirate beyond it. It then finishes quests to reach level 2 and harpoons a sea monster found
 * near the second region's home. Attack is the shared measuring routine: it leaves its results in
 * _landed, _moved and _hurt, which Start reads right after each call. The run ends by writing the
 * result file and quitting the application.
 */
using System.Text;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// --npc-stand-test. The pirates' way of fighting, end to end: each one should stand off at
    /// its own gun range, wait while you are out of reach, hold steady while it hits you, and fire
    /// back on the same verdict the player uses. A sea monster should hold steady under a harpoon.
    /// </summary>
    public sealed class NpcStandProbe : MonoBehaviour
    {
        /// <summary>
        /// Notes joined by "; ", written into the result file at the end.
        /// </summary>
        StringBuilder _log = new();
        string _dir;
        /// <summary>
        /// Largest horizontal distance the target strayed during the last Attack's observation
        /// window, in metres.
        /// </summary>
        float _moved;
        /// <summary>
        /// Whether the captain's hull dropped by more than 0.5 during that window.
        /// </summary>
        bool _hurt;
        /// <summary>
        /// Whether the target's Hp fell by more than 0.5 during the firing phase.
        /// </summary>
        bool _landed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || ProfileArgs.Get("--npc-stand-test") == null) return;
            // The handler stays subscribed. The existence check keeps later Ocean loads from
            // adding a second probe.
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                if (FindAnyObjectByType<NpcStandProbe>() != null) return;
                var go = new GameObject("NpcStandProbe");
                go.AddComponent<NpcStandProbe>()._dir = ProfileArgs.Get("--npc-stand-test");
            };
        }

        System.Collections.IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(_dir);
            float t = 0;
            GameObject ship;
            // Waits up to 90 seconds of unscaled time for the local ship, so a paused time scale
            // does not stall the wait.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f)
            {
                yield return null; t += Time.unscaledDeltaTime;
            }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            bool ok = true;

            // --- an ordinary pirate: stands off, answers fire ---
            float npcReach = GameBalanceManager.Settings.npcFireRange;
            var ocean = SeaWorld.Get("emerald");
            var npc = FindNpc(ship, monster: false);
            if (npc == null)
            {
                // If no pirate is in range to be found, the ship jumps to a fixed point in the
                // emerald sea (or the origin offset) and looks again after four seconds.
                motor.DevTeleport((ocean != null ? ocean.offset : Vector3.zero) + new Vector3(200, 0, 120),
                    Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                npc = FindNpc(ship, monster: false);
            }
            if (npc == null) { Write(false, _log + "no NPC ship found in 1-1"); yield break; }

            // Sixty percent of the shorter of the two ranges keeps both sides in reach. For
            // example, an NPC range of 100 and our range of 120 gives 60 m.
            float near = Mathf.Min(npcReach, bat.RangeMeters) * 0.6f;
            yield return Attack(ship, motor, tg, bat, hull, npc, near, 10f);
            { ok &= _landed && _moved < 10f && _hurt;
              Note($"in reach ({near:0} m) of {npc.name}: hit {_landed}, it moved {_moved:0.0} m, fired back {_hurt} -> {_landed && _moved < 10f && _hurt}"); }
            yield return Snap("01_in_reach");

            // Our range of 140 against an NPC range of 100 gives min(134, 125) = 125 m, which runs
            // the case. Our range of 110 gives 104 m, below the 106 m needed, so the case is
            // skipped.
            float far = Mathf.Min(bat.RangeMeters - 6f, npcReach + 25f);
            if (far > npcReach + 6f)
            {
                // lay into it past its own range: it should neither close in nor fire back
                var npc2 = FindNpc(ship, monster: false, exclude: npc) ?? npc;
                hull.DevSetHullServerRpc(1f);
                yield return Attack(ship, motor, tg, bat, hull, npc2, far, 10f);
                bool held = _moved < 10f && !_hurt;
                { ok &= held;
                  Note($"beyond its reach ({far:0} m > {npcReach:0} m) of {npc2.name}: it moved {_moved:0.0} m, fired back {_hurt} -> {held}"); }
                yield return Snap("02_beyond_reach");
            }
            else Note($"beyond-reach case skipped: our guns reach {bat.RangeMeters:0} m, its guns {npcReach:0} m");

            // --- a sea monster: found around the second region's home and harpooned ---
            foreach (var q in QuestCatalog.All)
            {
                // Every ordinary quest is accepted and dev-completed, with short pauses so each
                // request can settle.
                if (q.test) continue;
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
            // Polls for up to six seconds for level 2. If the level never arrives, the probe
            // continues anyway.
            while (t < 6f && cp.Level < 2) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }

            var pa = SeaWorld.Get("palmshade");
            var rhome = pa != null ? pa.offset : new Vector3(1200, 0, 0);

            // sweep the waters around the home port until a monster with no pirates beside it turns up
            ShipHullHealth monster = null;
            // Eight points around the home port, four seconds each, so the search takes at most
            // about 32 seconds.
            foreach (var off in new[]
            {
                new Vector3(0, 0, 320), new Vector3(-150, 0, 380), new Vector3(150, 0, 380),
                new Vector3(-300, 0, -300), new Vector3(300, 0, -300), new Vector3(-350, 0, 100),
                new Vector3(350, 0, 100), new Vector3(0, 0, -380)
            })
            {
                motor.DevTeleport(rhome + off, Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                monster = FindNpc(ship, monster: true);
                if (monster != null) break;
            }
            if (monster == null) { Write(false, _log + "no sea monster found in 2-1"); yield break; }

            hull.DevSetHullServerRpc(1f);
            lo.Use(107);
            yield return new WaitForSecondsRealtime(1f);

            // The monster is fought from 22 m and watched for 14 seconds, longer than the pirate
            // cases.
            yield return Attack(ship, motor, tg, bat, hull, monster, 22f, 14f);
            { bool stood = _landed && _moved < 10f && !_hurt;
              ok &= stood;
              Note($"monster {monster.name} harpooned at 22 m: hit {_landed}, it moved {_moved:0.0} m, hurt the captain {_hurt} -> {stood}"); }
            yield return Snap("03_monster");

            Write(ok, _log.ToString());
        }

        /// <summary>Hold distance from a target and fire at it, as the player does. The target stays
        /// where its own controller put it, because the verdict is against there, not here.</summary>
        System.Collections.IEnumerator Attack(GameObject ship, ShipMotor motor, ShipTargeting tg,
            ShipCannonBattery bat, ShipHullHealth hull, ShipHullHealth target, float dist, float seconds)
        {
            bool monsterTarget = ShipCannonBattery.IsMonster(target);
            // The approach keeps the side the ship is already on. When ship and target are within
            // a metre, a fixed direction stands in.
            Vector3 dir = Flat(ship.transform.position - target.transform.position);
            if (dir.sqrMagnitude < 1f) dir = Vector3.back;
            motor.DevTeleport(target.transform.position + dir.normalized * dist,
                Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir.normalized)));
            yield return new WaitForSecondsRealtime(1.5f);
            motor.Stop();
            tg.SetManual(target);
            yield return new WaitForSecondsRealtime(0.5f);

            float hp0 = hull.Hp;
            Vector3 p0 = Flat(target.transform.position);
            // A round may fail to land, so keep firing from within range until one hits or the
            // attempts run out.
            float t0 = target.Hp;
            // Up to eight shots, stopping once the target's Hp has fallen more than 0.5 below its
            // starting value or the target is gone.
            for (int i = 0; i < 8 && target != null && target.Hp >= t0 - 0.5f; i++)
            {
                Vector3 back = Flat(ship.transform.position - target.transform.position);
                // If the target has drifted more than 6 m beyond the chosen distance, the ship is
                // repositioned before firing.
                if (back.magnitude > dist + 6f)
                {
                    if (back.sqrMagnitude < 1f) back = Vector3.back;
                    motor.DevTeleport(target.transform.position + back.normalized * dist,
                        Quaternion.LookRotation(Vector3.Cross(Vector3.up, back.normalized)));
                    yield return new WaitForSecondsRealtime(1f);
                    motor.Stop();
                    tg.SetManual(target);
                }
                bat.Fire();
                // shots at a sea monster are given longer to land than shots at a pirate
                yield return new WaitForSecondsRealtime(monsterTarget ? 6.5f : 2.5f);
            }
            _landed = target != null && target.Hp < t0 - 0.5f;
            // The baselines are taken after a one-second pause, so only damage and movement during
            // the observation window count.
            hp0 = hull.Hp;
            yield return new WaitForSecondsRealtime(1f);
            p0 = Flat(target.transform.position);
            float moved = 0;
            bool second = false;
            // Steps of 0.5 s; for seconds = 10 that is 20 steps, with the second shot at t = 5.
            // The window ends early if the target sinks.
            for (float t = 0; t < seconds && target != null && !target.IsSunk; t += 0.5f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (!second && t >= seconds * 0.5f) { second = true; bat.Fire(); }
                if (target != null) moved = Mathf.Max(moved, Vector3.Distance(Flat(target.transform.position), p0));
            }
            _moved = moved;
            _hurt = hull.Hp < hp0 - 0.5f;
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>The nearest living enemy of the right sort that is not the excluded one.</summary>
        static ShipHullHealth FindNpc(GameObject ship, bool monster, ShipHullHealth exclude = null)
        {
            ShipHullHealth best = null;
            float bestD = float.MaxValue;
            foreach (var h in FindObjectsByType<ShipHullHealth>(FindObjectsSortMode.None))
            {
                // Skips sunk hulls, hulls without an NpcIdentity, and any hull under 300 Hp; the
                // nearest remaining one wins by squared distance. Returns null if none qualify.
                if (h == null || h == exclude || h.IsSunk) continue;
                if (h.GetComponent<NpcIdentity>() == null) continue;
                if (h.Hp < 300f) continue;
                if (ShipCannonBattery.IsMonster(h) != monster) continue;
                // A monster with a living pirate within 120 m is passed over, so pirate fire
                // cannot be mistaken for the monster's.
                if (monster && PiratesNear(h, 120f)) continue;   // fell in with pirates; find another
                float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            return best;
        }

        static bool PiratesNear(ShipHullHealth m, float r)
        {
            foreach (var id in FindObjectsByType<NpcIdentity>(FindObjectsSortMode.None))
            {
                if (id == null || id.gameObject == m.gameObject) continue;
                var p = id.GetComponent<ShipHullHealth>();
                if (p == null || p.IsSunk || ShipCannonBattery.IsMonster(p)) continue;
                // Squared comparison avoids a square root; with r = 120 the threshold is 14400.
                if ((id.transform.position - m.transform.position).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

        void Note(string s) { _log.Append(s).Append("; "); Debug.Log($"[SeeFight3D] NpcStandProbe {s}"); }

        System.Collections.IEnumerator Snap(string name)
        {
            // Waits for the frame to finish rendering so the capture shows the completed frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // Backslashes and double quotes are swapped so the log can sit inside a JSON string
            // literal unescaped.
            log = log.Replace("\\", "/").Replace("\"", "'");
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "npc_stand_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log($"[SeeFight3D] NPC stand probe ok={ok} {log}");
            Application.Quit();
        }
    }
}
