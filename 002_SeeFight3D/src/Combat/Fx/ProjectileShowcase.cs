using System.Collections;
using System.IO;
using UnityEngine;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Fire each projectile type from a parked ship and capture a frame mid-flight — the only
    /// way to judge a trail, whose whole point is motion. Debug auto-run, started only when
    /// launched with --projectile-showcase DIR.
    /// </summary>
    public sealed class ProjectileShowcase : MonoBehaviour
    {
        private string _dir;

        private static readonly string[] Fx =
        {
            "round", "stone", "splinter", "heated", "hollow",
            "burning_ice", "confetti", "explosive", "flare",
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Arg("--projectile-showcase") == null) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && Object.FindAnyObjectByType<ProjectileShowcase>() == null)
                    new GameObject("ProjectileShowcase").AddComponent<ProjectileShowcase>();
            };
        }

        private static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end because a flag needs a value after it; a
            // trailing flag returns null.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--projectile-showcase");
            Directory.CreateDirectory(_dir);

            // Wait for the local ship.
            float t = 0f;
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            var ship = MapRuntime.LocalShip();
            if (ship == null || !NavalFx.Available)
            {
                Debug.LogWarning("[SeeFight3D] ProjectileShowcase: no ship / fx");
                Application.Quit();
                yield break;
            }

            yield return new WaitForSecondsRealtime(4f);
            var motor = ship.GetComponent<SeeFight3D.Ships.ShipMotor>();
            if (motor != null) motor.Stop();
            yield return new WaitForSecondsRealtime(2f);

            // A target 60 m off the starboard beam and a camera of its own.
            var target = new GameObject("ShowcaseTarget").transform;
            var cam = new GameObject("ShowcaseCam").AddComponent<Camera>();
            cam.depth = 50f;
            cam.fieldOfView = 34f;
            cam.farClipPlane = 1500f;
            cam.nearClipPlane = 0.3f;

            foreach (var fx in Fx)
            {
                var st = ship.transform;
                target.position = st.position + st.right * 60f + Vector3.up * 1.5f;
                // Frame the line of fire near the shooter, so the muzzle and the trail
                // leaving it are both in view.
                Vector3 aim = st.position + st.right * 12f + Vector3.up * 4f;
                // The camera sits ahead of and outboard from the aim point, looking back along the
                // line of fire.
                cam.transform.position = aim + st.forward * 26f + st.right * 6f + Vector3.up * 4f;
                cam.transform.LookAt(aim);
                // One frame passes before firing so the target and camera poses are applied.
                yield return null;   // commit poses before firing

                NavalFx.Ensure().FireBroadside(st, target, 0f, true, -1f,
                    new VolleyStyle { Ammo = fx, HitFraction = 1f });
                // 0.18 s is short enough for the shot to be mid-flight yet far enough that it has
                // left the barrel.
                yield return new WaitForSecondsRealtime(0.18f);   // well clear of the barrel
                yield return Snap("proj_" + fx);
                yield return new WaitForSecondsRealtime(2.2f);
            }

            Object.Destroy(cam.gameObject);
            Debug.Log("[SeeFight3D] ProjectileShowcase done");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        private IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            // The timestamp prefix keeps runs from overwriting one another's frames.
            string path = Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            yield return null;    // the file lands after the frame renders
            yield return null;
            Debug.Log($"[SeeFight3D] Captured {path}");
        }
    }
}
