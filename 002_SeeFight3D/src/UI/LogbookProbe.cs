using System.Collections;
using System.IO;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>Proof probe for the per-captain Logbook.
    ///  `--logbook-test DIR`  waits for the local ship, buys stone ammunition, opens the Logbook and waits
    ///   for the paid line to show, then switches to the Paid filter and checks every row is paid,
    ///   capturing each step. On touch layouts it also opens the Logbook from the touch menu, measures the
    ///   tiles and tap pads and checks the chat opens on its first tap. A verdict JSON is written to DIR.</summary>
    public sealed class LogbookProbe : MonoBehaviour
    {
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // The probe is inert unless the flag is given, and never runs in batch mode, because
            // it needs a rendered screen to capture.
            if (Application.isBatchMode || Arg("--logbook-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The handler fires on every scene load; only the first load of Ocean creates a
                // probe.
                if (s.name != "Ocean" || FindAnyObjectByType<LogbookProbe>() != null) return;
                new GameObject("LogbookProbe").AddComponent<LogbookProbe>();
            };
        }

        private static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--logbook-test");
            Directory.CreateDirectory(_dir);

            float t = 0;
            // Waits up to 60s of real time for the ship and the window; a failure writes a false
            // verdict and quits.
            while ((MapRuntime.LocalShip() == null || LogbookWindow.Instance == null) && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null || LogbookWindow.Instance == null) { Write(false, "no ship or logbook window"); yield break; }

            // Let the login-time traffic settle before the Buy.
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            // Buys stone shots so that the Logbook gets a paid line to look for.
            cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "stone", 0, 100);

            // Give the server its round trip before reading the result.
            yield return new WaitForSecondsRealtime(1.5f);

            var lw = LogbookWindow.Instance;
            lw.Open();

            // Wait for the fetch to land with our line in it.
            bool line = false;
            t = 0;
            while (t < 8f && !line)
            {
                yield return new WaitForSecondsRealtime(.5f);
                var p = lw.Last;
                if (p?.rows != null) foreach (var r in p.rows)
                    if (r.c == "paid" && r.text.Contains("Stone Ammunition")) line = true;
                t += .5f;
            }
            // -1 in the verdict means no page was ever received.
            int total = lw.Last != null ? lw.Last.total : -1;
            yield return Snap("01_logbook_all", .3f);

            lw.Show("paid");
            // Wait for a non-empty Paid page whose rows are all paid.
            bool onlyPaid = false;
            t = 0;
            while (t < 6f && !onlyPaid)
            {
                yield return new WaitForSecondsRealtime(.5f);
                var p = lw.Last;
                // An empty Paid page does not pass, because an empty page would trivially have
                // only paid rows.
                onlyPaid = p != null && p.cat == "paid" && p.rows != null && p.rows.Length > 0
                    && System.Array.TrueForAll(p.rows, r => r.c == "paid");
                t += .5f;
            }
            yield return Snap("02_logbook_paid", .3f);
            lw.Close();

            // ---- the touch path (mobile/WebGL only) -------------------------
            string touch = "desktop layout";
            bool touchOk = true;
            if (MobileControls.Active)
            {
                var tm = TouchMenu.Instance;
                touchOk = false;
                if (tm != null)
                {
                    // Wait for admin status to land, so the admin tile check below is meaningful.
                    for (float u = 0; u < 10f && !AdminPanel.IAmAdmin(); u += .5f)
                        yield return new WaitForSecondsRealtime(.5f);

                    tm.Toggle();
                    yield return Snap("03_touch_menu", .4f);

                    // Measure a tile in pixels: a tile that exists can still be too small to tap.
                    bool adminTile = tm.Tiles[tm.Tiles.Count - 1].gameObject.activeSelf == AdminPanel.IAmAdmin();
                    var c4 = new Vector3[4];
                    tm.Tiles[0].GetWorldCorners(c4);
                    float wPx = c4[2].x - c4[0].x, hPx = c4[2].y - c4[0].y;
                    // 5 is the Logbook tile.
                    tm.DebugTap(5);
                    yield return new WaitForSecondsRealtime(1f);
                    // The tile must be at least 12% of the screen height, so on a 1080-pixel
                    // screen that is about 130 pixels.
                    touchOk = !TouchMenu.IsOpen && LogbookWindow.IsOpen && hPx >= Screen.height * .12f && adminTile;
                    touch = $"menu tile {wPx:0}x{hPx:0} px on a {Screen.width}x{Screen.height} screen, the Logbook tile opened it {LogbookWindow.IsOpen}, admin tile shown only to admins {adminTile} (admin {AdminPanel.IAmAdmin()})";
                    yield return Snap("04_touch_logbook", .3f);

                    // Tap pads: at least five, each no shorter than 5.5% of the screen height.
                    int pads = 0; float minH = 9999f;
                    // Only active pads are counted; pads are found by the object name "TouchPad".
                    foreach (var img in FindObjectsByType<RectTransform>(FindObjectsInactive.Exclude))
                        if (img.name == "TouchPad")
                        {
                            pads++;
                            img.GetWorldCorners(c4);
                            minH = Mathf.Min(minH, c4[2].y - c4[0].y);
                        }
                    touchOk &= pads >= 5 && minH >= Screen.height * .055f;
                    touch += $", {pads} tap pads (smallest {minH:0} px tall)";

                    lw.Close();

                    // The chat starts collapsed and opens on its first tap.
                    var ch = ChatHud.Instance;
                    bool startsClosed = ch != null && ch.IsCollapsed;
                    // If ChatHud is missing, startsClosed is false and the touch check fails.
                    ch?.ToggleCollapsed();                                        // exactly what the first tap does
                    yield return Snap("05_touch_chat_open", .6f);
                    bool opens = ch != null && !ch.IsCollapsed;
                    ch?.ToggleCollapsed();                                        // leave it collapsed for the run
                    touchOk &= startsClosed && opens;
                    touch += $", chat starts collapsed {startsClosed} and opens {opens}";
                }
            }

            Write(line && onlyPaid && touchOk,
                $"captain {cp.CaptainName}: paid line on page 1 {line} ({total} entries), Paid filter {onlyPaid}; {touch}");
        }

        private IEnumerator Snap(string name, float waitReal)
        {
            if (waitReal > 0) yield return new WaitForSecondsRealtime(waitReal);
            yield return new WaitForEndOfFrame();           // ScreenCapture needs a real frame
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            string json = "{\"utc\":\"" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\""
                + ",\"ok\":" + (ok ? "true" : "false")
                + ",\"log\":\"" + log + "\"}";
            File.WriteAllText(Path.Combine(_dir, "logbook_result.json"), json);
            Debug.Log("[SeeFight3D] Logbook probe " + json);
            // Every path ends here, so the verdict file is the only output once the run stops.
            Application.Quit();
        }

    }
}
