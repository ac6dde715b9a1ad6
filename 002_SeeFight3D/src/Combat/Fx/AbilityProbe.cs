/*
 * Spawns one probe in the Ocean scene when the flag is given outside batch mode, and its Start
 * coroutine runs a scripted capture pass, then quits the application. It waits for the local ship
 * and picks the closest unsunk hull that is neither a player ship nor a merchant. If none is near,
 * it teleports the ship to each non-merchant NPC group in turn and looks again. For each of three
 * slots it places the ship beside the target, locks the target, casts, and saves timed screenshots
 * through Snap.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using SeeFight3D.CameraFx;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
namespace SeeFight3D.Combat.Fx
{
    // Run with: --ability-probe <dir>
    //
    // Places the local ship beside the nearest hostile and casts each of the
    // first three ability slots in turn, capturing muzzle, flight and impact.
    public sealed class AbilityProbe : MonoBehaviour
    {
        /// <summary>
        /// Output folder read from the argument in Start; Snap joins every screenshot path onto it.
        /// </summary>
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Returning here leaves no sceneLoaded handler, so without the flag the probe never
            // appears.
            if (Application.isBatchMode || Arg("--ability-probe") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean" || FindAnyObjectByType<AbilityProbe>() != null) return;
                new GameObject("AbilityProbe").AddComponent<AbilityProbe>();
            };
        }

        private static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // Stops one short of the end so a[i + 1] exists, which means a flag given last with no
            // value reads as absent. For args {game, --ABILITY-PROBE, shots} the case-blind match
            // returns shots.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase))
                    return a[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--ability-probe");
            Directory.CreateDirectory(_dir);

            float t = 0;
            // Unscaled time keeps the 45 second limit in real seconds whatever the time scale.
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Debug.LogWarning("[SeeFight3D] AbilityProbe: no local ship"); Application.Quit(); yield break; }
            yield return new WaitForSecondsRealtime(4f);

            ShipHullHealth target = Nearest(ship.transform);
            // With no hostile at hand, visit each non-merchant NPC group until one turns up.
            var map = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            var motor = ship.GetComponent<ShipMotor>();
            if (target == null && map != null && motor != null)
            {
                foreach (var npc in map.npcGroups)
                {
                    if (npc.kind == NpcKind.Merchant) continue;
                    // Drops the ship 0.6 radius from the group centre along negative world z; a
                    // radius of 50 lands it 30 units away.
                    motor.DevTeleport(npc.center + new Vector3(0f, .3f, -npc.radius * .6f), Quaternion.identity);
                    float seek = 0;
                    // Each group gets up to 4 real seconds, with Nearest re-run every frame; the
                    // assignment in the condition leaves the last result in target.
                    while ((target = Nearest(ship.transform)) == null && seek < 4f) { seek += Time.unscaledDeltaTime; yield return null; }
                    if (target != null) break;
                }
            }
            if (target == null) { Debug.LogWarning("[SeeFight3D] AbilityProbe: no hostile"); Application.Quit(); yield break; }

            var abilities = ship.GetComponent<ShipAbilityController>();
            var res = ship.GetComponent<ShipResource>();
            var cam = ShipCameraFollow.Instance;
            if (cam != null) cam.SetZoom(1);

            for (int i = 0; i < 3; i++)
            {
                Place(ship.transform, target.transform, 34f);
                ship.GetComponent<ShipTargeting>()?.SetManual(target);
                // Let spirit refill before each cast.
                yield return new WaitForSecondsRealtime(2.5f);
                float before = target.Hp;
                abilities.Cast(i);
                // Spirit shows as -1 when the ship has no ShipResource.
                Debug.Log($"[SeeFight3D] AbilityProbe cast slot {i} at {target.name} (spirit {(res != null ? res.Value : -1):F0})");

                // The waits add up after the cast: muzzle near 0.25 s, flight near 0.6 s, impact
                // near 1.2 s and second volley near 1.5 s, each plus a frame or two. Slot index 1
                // takes no second-volley shot.
                yield return Snap($"ability{i + 1}_a_muzzle", .25f);
                yield return Snap($"ability{i + 1}_b_flight", .35f);
                yield return Snap($"ability{i + 1}_c_impact", .6f);
                if (i != 1) yield return Snap($"ability{i + 1}_d_second_volley", .3f);
                Debug.Log($"[SeeFight3D] AbilityProbe slot {i} {abilities.NameOf(i)}: target hp {before:F0} -> {target.Hp:F0}");
                yield return new WaitForSecondsRealtime(1.5f);
            }
            Debug.Log("[SeeFight3D] AbilityProbe done");
            yield return new WaitForSecondsRealtime(.5f);
            Application.Quit();
        }

        /// <summary>
        /// Squared distance ranks hulls the same as distance without a square root. Name prefixes
        /// exclude player ships and merchants, and null comes back when nothing qualifies.
        /// </summary>
        private static ShipHullHealth Nearest(Transform me)
        {
            ShipHullHealth best = null;
            float bd = float.MaxValue;
            foreach (var h in FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.IsSunk || h.transform == me) continue;
                if (h.name.StartsWith("PlayerShip") || h.name.StartsWith("Npc_Merchant")) continue;
                float d = (h.transform.position - me.position).sqrMagnitude;
                if (d < bd) { bd = d; best = h; }
            }
            return best;
        }

        private static void Place(Transform ship, Transform target, float gap)
        {
            // Puts the ship gap units off the target's right side at the ship's own height, facing
            // the target's heading flattened to the horizontal; without a ShipMotor nothing moves.
            var p = target.position + target.right * gap;
            p.y = ship.position.y;
            var m = ship.GetComponent<ShipMotor>();
            if (m != null)
                m.DevTeleport(p, Quaternion.LookRotation(new Vector3(target.forward.x, 0f, target.forward.z)));
        }

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0) yield return new WaitForSecondsRealtime(wait);
            // Capturing after end of frame takes the finished rendered image; the UTC millisecond
            // stamp keeps names distinct across slots and runs.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(_dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            yield return null;
            Debug.Log($"[SeeFight3D] Captured {path}");
        }
    }
}
