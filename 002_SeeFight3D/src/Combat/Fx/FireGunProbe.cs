/*
 * Runs a command-line test of burning hulls and the bow gun. Init only registers a sceneLoaded
 * handler, so a probe appears whenever a scene named "Ocean" loads after registration and no probe
 * exists yet. Start waits for the local ship and drops the hull to 0.2 for two burning
 * screenshots. It then equips a design (the flag's value or a default id), raises the hull to 1,
 * and moves the ship next to the nearest live non-player hull. There it fires and takes three more
 * shots. Write ends every run: it saves fire_gun_result.json, whose ok field is the bow-gun check,
 * and quits.
 */
using System;
using System.Collections;
using System.IO;
using SeeFight3D.CameraFx;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // Photographs the burning hull, fires the bow cannon, and records the shape of its shot.
    // Run with `--fire-gun-test <dir>`; optionally `--fire-gun-design <id>` first.
    public sealed class FireGunProbe : MonoBehaviour
    {
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode) return;
            if (Arg("--fire-gun-test") == null) return;
            // The handler only sees scenes loaded after it is registered.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<FireGunProbe>() == null)
                {
                    var go = new GameObject("FireGunProbe");
                    go.AddComponent<FireGunProbe>();
                }
            };
        }

        private static string Arg(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag in the last position, with no value
            // after it, returns null. Flags match regardless of case.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--fire-gun-test");
            Directory.CreateDirectory(_dir);

            float t = 0f;
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            GameObject ship = MapRuntime.LocalShip();
            // Stops early with ok set to false when no ship appears within 60 seconds.
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(4f);

            var hull = ship.GetComponent<ShipHullHealth>();
            var cp = ship.GetComponent<Net.Profiles.CaptainProfile>();

            // 1: the wreck burns.
            hull.DevSetHullServerRpc(0.2f);
            yield return Snap("01_burning", 4f);
            yield return Snap("02_burning_b", 1.2f);

            // Equip the design, then restore the hull before the bow gun.
            string did = Arg("--fire-gun-design") ?? "admin_frostbyte";
            cp.Shop(Net.Profiles.CaptainProfile.ShopOp.EquipDesign, did, 0, 1);
            t = 0f;
            // After 8 seconds the test continues even if the design never took.
            while (cp.Design != did && t < 8f) { yield return null; t += Time.unscaledDeltaTime; }
            hull.DevSetHullServerRpc(1f);
            yield return new WaitForSecondsRealtime(1.5f);

            // Point our bow at the nearest hull.
            bool bow = GunPorts.IsBowGun(ship.transform);
            ShipHullHealth npc = null;
            float best = float.MaxValue;
            foreach (var h in FindObjectsByType<ShipHullHealth>())
            {
                // Sunk and player ships are skipped. Comparing squared distances picks the same
                // nearest hull without taking square roots.
                if (h.IsSunk || h.IsPlayerShip) continue;
                float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                if (d < best) { best = d; npc = h; }
            }
            if (npc != null)
            {
                var motor = ship.GetComponent<ShipMotor>();
                Vector3 away = npc.transform.position - ship.transform.position;
                away.y = 0f;
                // Places the ship 45 units from the target, on the side it came from. Its heading
                // is the direction to the target turned 30° about Y. Setting y to zero first keeps
                // both the position and the heading level.
                motor.DevTeleport(npc.transform.position - away.normalized * 45f,
                    Quaternion.LookRotation(Quaternion.Euler(0, 30f, 0) * away.normalized));
                yield return new WaitForSecondsRealtime(1.5f);

                // The three snaps land about 0.05, 0.3 and 0.9 seconds after the shot, plus their
                // frame waits.
                NavalFx.Ensure().FireBroadside(ship.transform, npc.transform, 1f, true, -1f);
                yield return Snap("03_bow_gun_a", 0.05f);
                yield return Snap("04_bow_gun_b", 0.25f);
                yield return Snap("05_bow_gun_c", 0.6f);
            }
            // With no target the gun never fires, but the result is still written with npc shown
            // as "none".
            Write(bow, $"design {cp.Design}, bow gun {bow}, npc {(npc != null ? npc.name : "none")}");
        }

        private IEnumerator Snap(string name, float wait)
        {
            // Waits in real time, then centres the camera on the ship before capturing at the end
            // of the frame. A wait of zero captures straight away.
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            ShipCameraFollow.Instance?.SnapToShip();
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Builds the JSON by hand, with the timestamp in UTC ISO form.
            string j = "{\"utc\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                + "\",\"ok\":" + (ok ? "true" : "false") + ",\"log\":\"" + log + "\"}";
            File.WriteAllText(Path.Combine(_dir, "fire_gun_result.json"), j);
            Debug.Log("[SeeFight3D] Fire / gun probe " + j);
            Application.Quit();
        }
    }
}
