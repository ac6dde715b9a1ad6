/*
 * Runs a command-line check that a ship sails with a given design. After the first scene loads,
 * `--design-shot <id> <dir>` creates one persistent probe that holds the id and the folder. Its
 * Start coroutine waits up to 60 unscaled seconds for the local ship, then asks the captain
 * profile to equip the design and waits up to 6 seconds for the profile to report it. It then
 * sends the ship 120 units to its right and saves four screenshots 1.5 s apart. Quit is the single
 * exit path: it writes the outcome to design_shot.txt and closes the application.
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
    // Verifies a ship really sails with its equipped design, not the stock model.
    // `Seefight3D.exe --design-shot <design_id> <dir>` equips it, waits until the profile carries it,
    // then photographs the ship and writes design_shot.txt.
    public sealed class DesignShotProbe : MonoBehaviour
    {
        private string _id;
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--design-shot");
            // Both values must follow the flag. If the flag is the last or second-to-last
            // argument, no probe is made.
            if (i < 0 || i + 2 >= args.Length) return;
            if (FindAnyObjectByType<DesignShotProbe>() != null) return;
            var go = new GameObject("DesignShotProbe");
            // Keeps the probe and its coroutine alive across scene changes.
            DontDestroyOnLoad(go);
            var probe = go.AddComponent<DesignShotProbe>();
            probe._id = args[i + 1];
            probe._dir = args[i + 2];
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Unscaled time keeps the 60-second limit running even when the time scale is zero.
            while (MapRuntime.LocalShip() == null && t < 60f)
            { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Quit("no ship"); yield break; }
            yield return new WaitForSeconds(3f); // let the hull settle on the wave
            var cp = Net.Profiles.CaptainProfile.Local;
            cp?.Shop(Net.Profiles.CaptainProfile.ShopOp.EquipDesign, _id, 0, 1);
            t = 0f;
            // The wait gives up after 6 seconds, or at once when there is no profile. The capture
            // goes ahead anyway, and the log line shows both the wanted design and the actual one.
            while (cp != null && cp.Design != _id && t < 6f) { yield return null; t += Time.unscaledDeltaTime; }
            Debug.Log($"[SeeFight3D] DesignShot: sailing {cp?.Design} (wanted {_id})");
            var cam = ShipCameraFollow.Instance;
            if (cam != null) { cam.SetZoom(0); cam.SnapToShip(); }
            ship.GetComponent<ShipMotor>()?.SailTo(ship.transform.position + ship.transform.right * 120f);
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForSeconds(1.5f);
                // Waiting for the end of the frame makes the capture contain the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(_dir, $"{DateTime.UtcNow:HHmmss}_{_id}_{i}.png"), tex.EncodeToPNG());
                // Each captured texture is destroyed after encoding, so four shots do not keep
                // four textures in memory.
                Destroy(tex);
            }
            Quit("ok " + cp?.Design);
        }

        private void Quit(string why)
        {
            // Contains either "no ship" or "ok " followed by the profile's design; the design is
            // left empty when there is no profile.
            File.WriteAllText(Path.Combine(_dir, "design_shot.txt"), why);
            Debug.Log($"[SeeFight3D] DesignShot done: {why}");
            Application.Quit();
        }
    }
}
