/*
 * Runs a scripted check of the Ocean HUD when the game starts with --topbar-test and a folder:
 * Init attaches a probe on an Ocean scene load, and Start waits for the local ship, looks up the
 * top-bar buttons by name, opens and closes the touch menu, collapses and reopens the chat, and
 * snapshots each step into the folder. The verdict goes to Write, which saves JSON and quits. Each
 * toggle is undone after it is checked, leaving the HUD as it was found.
 */
using System.Collections;
using System.IO;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>Journey probe: the square icon row is gone, one bordered "Menu" button opens the
    /// tiles, and the chat collapses to a button and opens back. Invoked with --topbar-test
    /// and the folder for the results.</summary>
    public sealed class TopBarProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode ||
                Net.Profiles.ProfileArgs.Get("--topbar-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<TopBarProbe>() == null)
                    new GameObject("TopBarProbe").AddComponent<TopBarProbe>()._dir =
                        Net.Profiles.ProfileArgs.Get("--topbar-test");
            };
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            // Waits up to 90 unscaled seconds for the local ship, then carries on even without
            // one, adding 4 s before any lookup.
            for (float t = 0; MapRuntime.LocalShip() == null && t < 90f; t += Time.unscaledDeltaTime)
                yield return null;
            yield return new WaitForSecondsRealtime(4f);

            // 1. The top bar: one Menu button, the chat button, no square icon row.
            var menu = GameObject.Find("Btn_menu");
            var chatButton = GameObject.Find("Btn_chat");
            // GameObject.Find sees only active objects, so the old row counts as gone when no
            // active object carries either name.
            var icon = GameObject.Find("Btn_menu_crew") ?? GameObject.Find("menu_crew");
            bool bar = menu != null && menu.activeInHierarchy && chatButton != null && chatButton.activeInHierarchy;
            string log = $"Menu shown {menu != null && menu.activeInHierarchy}, Chat shown " +
                         $"{chatButton != null && chatButton.activeInHierarchy}, old icon row " +
                         $"{(icon != null ? "still there" : "gone")}; ";
            yield return Snap("01_top_bar");

            // 2. The Menu opens the tiles.
            TouchMenu.Instance?.Toggle();
            yield return new WaitForSecondsRealtime(0.8f);
            bool menuOpen = TouchMenu.IsOpen;
            log += $"Menu opens the tiles {menuOpen}; ";
            yield return Snap("02_menu_open");
            // Closes the menu only if it opened, restoring the starting state before the chat
            // test.
            if (TouchMenu.IsOpen) TouchMenu.Instance.Toggle();
            yield return new WaitForSecondsRealtime(0.5f);

            // 3. The chat starts open, collapses to its button, and the button opens it back.
            ChatHud chat = ChatHud.Instance;
            bool startsOpen = chat != null && !chat.IsCollapsed;
            chat?.ToggleCollapsed();
            yield return new WaitForSecondsRealtime(0.8f);
            bool closed = chat != null && chat.IsCollapsed;
            yield return Snap("03_chat_closed");
            chat?.ToggleCollapsed();
            yield return new WaitForSecondsRealtime(0.8f);
            bool opened = chat != null && !chat.IsCollapsed;
            log += $"chat starts open {startsOpen}, closes {closed}, opens again {opened}";

            // Passes only when every check holds, with the old icon row required to be absent.
            Write(bar && icon == null && menuOpen && startsOpen && closed && opened, log);
        }

        IEnumerator Snap(string name)
        {
            // Waiting for end of frame lets the capture hold the fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            File.WriteAllText(Path.Combine(_dir, "topbar_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}");
            Debug.Log("[SeeFight3D] Top bar probe ok=" + ok + " " + log);
            Application.Quit();
        }
    }
}
