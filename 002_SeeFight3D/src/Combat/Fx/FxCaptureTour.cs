using System.Collections;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.SceneManagement;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Screenshot driver for the visual review. Runs only outside batch mode when the game is
    /// started with --fx-capture &lt;dir&gt;. Once the Ocean scene is loaded it waits for the local ship,
    /// fires the cannons at the nearest hostile ship and writes PNGs of every phase.
    /// </summary>
    public sealed class FxCaptureTour : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Only subscribes when --fx-capture is given; Arg returns null when the flag is last
            // and has no value.
            if (Application.isBatchMode || Arg("--fx-capture") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The handler stays subscribed, so reloading Ocean could add a second tour without
                // the existing-instance check.
                if (s.name != "Ocean") return;
                if (FindAnyObjectByType<FxCaptureTour>() == null)
                    new GameObject("FxCaptureTour").AddComponent<FxCaptureTour>();
            };
        }

        static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end because the value is the next argument.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        // ---- ship lookup ------------------------------------------------------------------------

        static ShipHullHealth NearestHostile(Transform me)
        {
            ShipHullHealth best = null; float bestD = float.MaxValue;
            foreach (var sh in FindObjectsByType<ShipHullHealth>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Names starting with "PlayerShip" are skipped, so friendly player ships are never
                // chosen as targets.
                if (sh == null || sh.IsSunk || sh.transform == me || sh.name.StartsWith("PlayerShip")) continue;
                float d = (sh.transform.position - me.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = sh; }
            }
            return best;
        }

        /// <summary>Teleport `ship` to a point `gap` metres from `target`, facing the same way, through the
        /// motor or the NetworkTransform so replication can't snap it back.</summary>
        static void PlaceBeside(Transform ship, Transform target, float gap)
        {
            // Places the ship on the target's starboard side. The height is kept from the ship's
            // own position so it stays on its waterline.
            var pos = target.position + target.right * gap;
            pos.y = ship.position.y;
            var rot = Quaternion.LookRotation(new Vector3(target.forward.x, 0f, target.forward.z));
            var nt  = ship.GetComponent<NetworkTransform>();
            var mot = ship.GetComponent<SeeFight3D.Ships.ShipMotor>();
            // The motor is preferred. Otherwise a NetworkTransform teleport is used only where
            // this side may commit to the transform, else the transform is set directly.
            if (mot != null) { mot.DevTeleport(pos, rot); return; }
            if (nt != null && nt.IsSpawned && nt.CanCommitToTransform) nt.Teleport(pos, rot, ship.localScale);
            else ship.SetPositionAndRotation(pos, rot);
        }

        // ---- camera + shots ---------------------------------------------------------------------

        Camera _cam;

        IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // The capture waits for the end of the frame so the image holds the fully rendered
            // frame. The UTC millisecond prefix keeps file names unique across runs.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(_dir, string.Format("{0:yyyyMMdd_HHmmss_fff}_{1}.png", System.DateTime.UtcNow, name));
            ScreenCapture.CaptureScreenshot(path);
            // CaptureScreenshot writes asynchronously; waiting one more frame lets the write begin
            // before the log line.
            yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }

        // ---- main tour --------------------------------------------------------------------------

        IEnumerator Start()
        {
            _dir = Arg("--fx-capture");
            Directory.CreateDirectory(_dir);

            float waited = 0f;
            GameObject own = null;
            // Uses unscaled time, so the 40 s limit holds even if the time scale is 0.
            while ((own = MapRuntime.LocalShip()) == null && waited < 40f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (own == null) { Debug.LogWarning("[SeeFight3D] FxCapture: no local ship"); Application.Quit(); yield break; }

            // Give the ocean, the fleet and the first enemy spawns a moment to settle.
            yield return new WaitForSeconds(5f);

            var battery = own.GetComponent<ShipCannonBattery>();
            // TryFire is non-public and is reached by reflection. If it is absent, tryFire is null
            // and the volleys pass without firing.
            var tryFire = typeof(ShipCannonBattery).GetMethod("TryFire",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            _cam = new GameObject("FxCaptureCam", typeof(Camera)).GetComponent<Camera>();
            // Depth 60 draws this camera above the main camera, whose settings are copied to keep
            // the same look.
            if (Camera.main != null) _cam.CopyFrom(Camera.main);
            _cam.depth = 60f; _cam.fieldOfView = 50f;

            ShipHullHealth target = null;
            for (int volley = 0; volley < 5; volley++)
            {
                // Alternate between a camera astern of the ship and a set-piece camera beside the engagement.
                var target2 = NearestHostile(own.transform);
                // Only volleys 0 to 2 fire; at volley 3 a live hostile is kept for the damage shot
                // and the loop ends.
                if (volley == 3 && target2 != null && !target2.IsSunk) { target = target2; break; }
                if (target2 == null) { Debug.LogWarning("[SeeFight3D] FxCapture: no hostile"); break; }
                PlaceBeside(own.transform, target2.transform, 42f);
                yield return null;                                                  // let ghosts settle
                yield return null;

                Vector3 mid = (own.transform.position + target2.transform.position) * 0.5f + Vector3.up * 3f;
                // Even volleys frame from astern and odd volleys from the side, so the first two
                // detailed volleys give both views.
                if (volley % 2 == 0) _cam.transform.position = own.transform.position - own.transform.forward * 40f
                                         - own.transform.right * 6f + Vector3.up * 13f;   // dead astern, just off the wake
                else _cam.transform.position = mid + own.transform.forward * 62f + Vector3.up * 9f;
                _cam.transform.LookAt(mid);

                tryFire?.Invoke(battery, null);
                Debug.Log(string.Format("[SeeFight3D] FxCapture volley {0} at {1} hp={2:F0}", volley, target2.name, target2.Hp));
                if (volley < 2)                                                    // detailed phase frames for the first two volleys only
                {
                    // Each Snap wait follows the previous one, so the frames land about 0.12,
                    // 0.42, 0.97 and 2.17 s after firing.
                    yield return Snap(string.Format("v{0}_a_muzzle", volley), 0.12f);   // smoke + flash at the gun
                    yield return Snap(string.Format("v{0}_b_flight", volley), 0.30f);   // ball + blur mid-water, smoke growing
                    yield return Snap(string.Format("v{0}_c_impact", volley), 0.55f);   // splash + hull flash
                    yield return Snap(string.Format("v{0}_d_smoke", volley), 1.20f);    // burst + embers + waterline smoke
                    yield return new WaitForSeconds(0.4f);
                }
                else yield return new WaitForSeconds(1.8f);
            }

            // Frame the surviving hostile and record its damage state.
            if (target != null)
            {
                yield return new WaitForSeconds(2.5f);
                _cam.transform.position = target.transform.position + target.transform.right * 26f
                                        + target.transform.forward * -14f + Vector3.up * 11f;
                _cam.transform.LookAt(target.transform.position + Vector3.up * 5f);
                // Normalized appears to be health from 0 to 1, giving a name such as damage_hp40.
                yield return Snap(string.Format("damage_hp{0}", Mathf.RoundToInt(target.Normalized * 100f)), 0.6f);
            }

            // Sail it fast for a few seconds and shoot the bow spray, then the wake from astern.
            float t = 0f;
            var ownMot = own.GetComponent<SeeFight3D.Ships.ShipMotor>();
            // Sails a 400 m point straight ahead so the ship reaches speed and shows bow spray;
            // the camera follows every frame.
            ownMot?.SailTo(own.transform.position + own.transform.forward * 400f);
            while (t < 5.5f)
            {
                t += Time.deltaTime;
                _cam.transform.position = own.transform.position + own.transform.forward * 26f
                                        + own.transform.right * 16f + Vector3.up * 6f;
                _cam.transform.LookAt(own.transform.position + own.transform.forward * 8f + Vector3.up * 2f);
                yield return null;
            }
            yield return Snap("spray_bow", 0.0f);
            _cam.transform.position = own.transform.position - own.transform.forward * 34f
                                    + own.transform.right * 10f + Vector3.up * 12f;
            _cam.transform.LookAt(own.transform.position);
            float t2 = 0f;
            while (t2 < 0.5f) { yield return null; t2 += Time.deltaTime; }
            yield return Snap("spray_wake", 0.0f);

            Debug.Log("[SeeFight3D] FxCapture done");
            yield return new WaitForSeconds(0.5f);
            Application.Quit();
        }
    }
}
