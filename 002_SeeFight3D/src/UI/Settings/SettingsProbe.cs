/*
 * Runs a scripted check of the Settings window when the game is started with "--settings-test
 * <dir>" outside batch mode. Once the Ocean scene loads, one probe object waits for the local ship
 * and resets every key binding and settings group. It then walks the four pages and tests
 * rebinding, ship trails, the name plate, UI scale, effects, chart zoom and the HUD configurator.
 * Each step goes through Check, which logs an ok or FAIL line and clears _ok on failure, while
 * Snap saves screenshots into the directory. Done writes settings_result.json and quits the game.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
// --settings-test <dir> — captures the Settings window's four pages, scroll, configurator.
namespace SeeFight3D.UI.Settings
{
    public sealed class SettingsProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Init()
        {
            // If the run is in batch mode, or the flag is absent or has nothing after it, no scene
            // handler is registered and the probe never starts.
            if (Application.isBatchMode || Arg("--settings-test") == null) return;
            SceneManager.sceneLoaded += (s, _) => {
                // The FindAnyObjectByType test stops a later reload of Ocean from adding a second
                // probe.
                if (s.name == "Ocean" && FindAnyObjectByType<SettingsProbe>() == null)
                    new GameObject("SettingsProbe").AddComponent<SettingsProbe>();
            };
        }
        static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so a[i + 1] always exists, which means a flag
            // given as the last argument returns null just like a missing one. Matching ignores
            // case, so "--Settings-Test out" returns "out".
            for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        /// <summary>
        /// _ok starts true, only Check sets it false, and nothing sets it back, so a single failed
        /// check makes the whole run fail.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder(); bool _ok = true;
        string _dir;

        void Check(bool cond, string what)
        {
            _log.AppendLine((cond ? "ok   " : "FAIL ") + what);
            Debug.Log("[SeeFight3D] SettingsTest " + (cond ? "ok " : "FAIL ") + what);
            if (!cond) _ok = false;
        }

        IEnumerator Start()
        {
            // CreateDirectory also succeeds when the directory already exists.
            _dir = Arg("--settings-test"); Directory.CreateDirectory(_dir);
            float t = 0;
            GameObject ship;
            // Waits at most about 40 s of unscaled time for the local ship. If none appears, the
            // run records a failure and ends early.
            while ((ship = SeeFight3D.World.Maps.MapRuntime.LocalShip()) == null && t < 40f) { t += Time.unscaledDeltaTime; yield return null; }
            Check(ship != null, "local ship exists");
            if (ship == null) { Done(); yield break; }
            // This pause uses scaled time, unlike the unscaled 40 s wait above.
            yield return new WaitForSeconds(4f);

            // Resetting first gives the later checks known defaults, such as Attack on Digit1 and
            // StopShip on X, which the swap check below depends on.
            KeyBindings.ResetAll();
            GameSettings.ResetAll(GameSettings.GeneralKeys);
            GameSettings.ResetAll(GameSettings.ControlKeys);
            GameSettings.ResetAll(GameSettings.SoundKeys);
            GameSettings.ResetAll(GameSettings.GraphicsKeys);

            Check(SettingsWindow.Instance != null, "settings window exists");
            if (SettingsWindow.Instance == null) { Done(); yield break; }

            for (int p = 0; p < 4; p++)
            {
                SettingsWindow.Instance.Open(p);
                // Page p gets its name from the array, so p = 0 saves settings_1_general and p = 3
                // saves settings_4_graphics.
                yield return Snap($"settings_{p + 1}_{new[] { "general", "controls", "sound", "graphics" }[p]}", .7f);
            }
            // The graphics page can be scrolled right down — window, scroll viewport and content.
            var sr = SettingsWindow.Instance.GetComponentInChildren<ScrollRect>(true);
            // The first ScrollRect is found with inactive children included, and a
            // verticalNormalizedPosition of 0 puts the view at the bottom.
            if (sr != null) { sr.verticalNormalizedPosition = 0f; yield return Snap("settings_4b_graphics_scrolled", .4f); }
            Check(sr != null, "graphics page scrolls");

            // A key can be rebound and the bar follows; binding a used key swaps the two.
            KeyBindings.Set(Bind.Attack, Key.Q);
            Check(KeyBindings.Get(Bind.Attack) == Key.Q, "Attack bound to Q");
            // One frame passes before the slot caption is read.
            var bar = FindAnyObjectByType<ActionBarHud>(); yield return null;
            string cap = bar != null ? FindSlotCaption(bar) : "?";
            Check(cap == "Q", "action bar slot 1 caption follows the binding (" + cap + ")");
            KeyBindings.Set(Bind.StopShip, Key.Q);
            // Worked case: Attack is now Q and StopShip is still on its default X, so
            // Set(StopShip, Q) finds Attack on Q and gives it StopShip's old key, X.
            Check(KeyBindings.Get(Bind.StopShip) == Key.Q && KeyBindings.Get(Bind.Attack) == Key.X, "rebinding a used key swaps the two (Attack took X)");
            SettingsWindow.Instance.Open(1); yield return Snap("settings_2b_controls_rebound", .5f);
            KeyBindings.ResetAll();
            // ResetAll deletes the stored keys and reloads, so each action falls back to its entry
            // in Defaults.
            Check(KeyBindings.Get(Bind.Attack) == Key.Digit1 && KeyBindings.Get(Bind.StopShip) == Key.X, "restore default values");

            // Ship trails — the wake ribbon disappears while the setting is off and comes back exactly.
            var wake = ship.GetComponentInChildren<SeeFight3D.Ships.ShipWakeFX>();
            // Two frames are allowed after each toggle before the renderer is checked.
            GameSettings.ShipTrails = false; yield return null; yield return null;
            var ribbon = GameObject.Find("WakeRibbonWorld"); var mr = ribbon != null ? ribbon.GetComponent<MeshRenderer>() : null;
            // If the ship has no wake component, or no WakeRibbonWorld object exists, this check
            // and the next one pass without testing anything.
            Check(wake == null || mr == null || !mr.enabled, "ship trails off hides the wake ribbon");
            GameSettings.ShipTrails = true; yield return null; yield return null;
            Check(wake == null || mr == null || mr.enabled, "ship trails on shows it again");

            // Hide own name plate.
            GameSettings.HideOwnPlate = true; yield return null; yield return null;
            // The plate is found by the name "Plate_" plus the ship's object name, and the check
            // passes if no such object exists.
            var plate = GameObject.Find("Plate_" + ship.name);
            Check(plate == null || !plate.activeSelf, "hide your name plate");
            GameSettings.HideOwnPlate = false;

            // UI scale — ×1.25 → the referenceResolution becomes 1920/1.25.
            GameSettings.UiScale = 1.25f;
            var sc = SettingsWindow.Instance.GetComponentInChildren<CanvasScaler>(true);
            // Worked number: 1920 / 1.25 = 1536, and the check accepts a value within one unit of
            // that.
            Check(sc != null && Mathf.Abs(sc.referenceResolution.x - 1536) < 1, $"UI scale 125 % ({(sc != null ? sc.referenceResolution.x : 0):0})");
            SettingsWindow.Instance.Open(3); yield return Snap("settings_4c_ui_scale_125", .6f);
            SettingsWindow.Instance.Close(); yield return Snap("settings_4d_hud_125", .6f);
            GameSettings.UiScale = 1f;
            Check(sc != null && Mathf.Abs(sc.referenceResolution.x - 1920) < 1, "UI scale back to 100 %");

            // Effects toggle — off ⇒ the gain is 0 (nothing plays), on ⇒ back to the slider.
            GameSettings.EffectsOn = false;
            // The check needs the gain to be exactly zero.
            Check(GameSettings.EffectsGain == 0f, "effects off silences effects");
            GameSettings.EffectsOn = true;

            // Chart zoom buttons.
            var hud = FindAnyObjectByType<CombatHud>();
            if (hud != null)
            {
                SettingsWindow.Instance.Close();
                // The steps +1, -2 and +1 add up to zero, so the chart ends at the same zoom step
                // it started on.
                float r0 = hud.ChartRange;
                hud.DebugChartZoom(+1); yield return Snap("settings_6_chart_zoom_out", .5f);
                Check(hud.ChartRange > r0, $"chart zoom out ({r0:0} → {hud.ChartRange:0} m)");
                hud.DebugChartZoom(-2); yield return Snap("settings_6b_chart_zoom_in", .5f);
                Check(hud.ChartRange < r0, $"chart zoom in ({hud.ChartRange:0} m)");
                hud.DebugChartZoom(+1);
            }

            // Configurator — edit overlay with a caption and the active outlines.
            SettingsWindow.Instance.Close();
            HudLayout.StartEditing(); yield return Snap("settings_5_configurator", .8f);
            HudLayout.StopEditing(); HudLayout.ResetAll();
            // HudLayout.ResetAll runs after editing stops, so the screenshot shows the layout as
            // it was before the reset.
            Check(!HudLayout.Editing, "configurator closes");

            Done();
        }

        static string FindSlotCaption(ActionBarHud bar)
        {
            return bar.SlotKeyCaption(0);  // the first slot's actual key label, read from the hud
        }

        IEnumerator Snap(string name, float wait)
        {
            // The capture waits for the end of the frame because CaptureScreenshotAsTexture reads
            // the frame that has just been rendered.
            if (wait > 0) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // Each file name begins with a UTC timestamp, so a rerun adds new files instead of
            // overwriting old ones.
            File.WriteAllBytes(Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png"), tex.EncodeToPNG());
            // The captured texture is destroyed after encoding so it is not kept in memory.
            Destroy(tex);
        }
        void Done()
        {
            // The JSON text is built by hand: newlines in the log become "; ", carriage returns
            // are removed, and double quotes are turned into single quotes.
            File.WriteAllText(Path.Combine(_dir, "settings_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(_ok ? "true" : "false")},\"log\":\"{_log.ToString().Replace("\n", "; ").Replace("\r", "").Replace("\"", "'")}\"}}");
            Debug.Log("[SeeFight3D] SettingsTest done ok=" + _ok);
            // Quit runs through Invoke 0.6 s later in scaled time, not right away.
            Invoke(nameof(Quit), .6f);
        }
        void Quit() { Application.Quit(); }
    }
}
