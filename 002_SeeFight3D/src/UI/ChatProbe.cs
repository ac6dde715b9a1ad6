using System.Collections;
using System.IO;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Chat proof. Run it as `--chat-test out` alone, or with two clients:
    /// one `--chat-test out --chat-role a`, the other `--chat-test out --chat-role b`.
    /// Role a finds the other captain in its @ suggestion list, whispers it,
    /// mentions it, bans it and lifts the ban. Role b reads the whisper, the
    /// mention and the ban, and tries to speak while banned. Frames and
    /// chat_result.json land in the folder.
    /// </summary>
    public sealed class ChatProbe : MonoBehaviour
    {
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Headless batch runs never take part, since Snap needs a rendered frame; without the
            // flag the hook is never added.
            if (Application.isBatchMode || Arg("--chat-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // Ocean can load more than once, so the check stops a second probe from running
                // the same test twice.
                if (s.name == "Ocean" && FindAnyObjectByType<ChatProbe>() == null)
                    new GameObject(nameof(ChatProbe)).AddComponent<ChatProbe>();
            };
        }

        private static string Arg(string flag)
        {
            string[] a = System.Environment.GetCommandLineArgs();
            // Stopping one short of the end means a flag given as the last argument, with no value
            // after it, reads as absent.
            for (int i = 0; i + 1 < a.Length; i++)
            {
                if (string.Equals(a[i], flag, System.StringComparison.OrdinalIgnoreCase))
                    return a[i + 1];
            }
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--chat-test");
            Directory.CreateDirectory(_dir);

            // The ship spawns when an Ocean opens, which need not be first, so
            // wait for it as well as for chat.
            float t = 0f;
            // Both waits share one 60 second budget of unscaled time, so a paused or slowed game
            // still times out.
            while ((MapRuntime.LocalShip() == null || ChatHud.Instance == null) && t < 60f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            GameObject ship = MapRuntime.LocalShip();
            if (ship == null || ChatHud.Instance == null)
            {
                Write(false, "no ship or chat"); yield break;
            }
            // Let both captains arrive and appear on each other's list.
            yield return new WaitForSecondsRealtime(3f);
            ChatHud chat = ChatHud.Instance;
            string me = ship.GetComponent<CaptainProfile>().CaptainName;
            string role = Arg("--chat-role") ?? "solo";
            string log;

            if (role == "a")
            {
                // The suggestion list holds every captain but the local one.
                string other = null;
                t = 0f;
                while (other == null && t < 40f)
                {
                    // Typing "hello @" again each second refreshes the suggestion list while the
                    // other captain may still be joining; the loop gives up after about 40 tries.
                    chat.DebugType("hello @");
                    yield return new WaitForSecondsRealtime(1f);
                    // Only the first suggestion is taken, so with more than two captains the
                    // target is whichever the list puts first.
                    if (chat.Suggestions.Count > 0) other = chat.Suggestions[0];
                    t += 1f;
                }
                yield return Snap("a_01_mention_list", 0.1f);
                // Clearing the input box keeps the half-typed mention out of later sends.
                chat.DebugType("");
                if (other == null) { Write(false, "no other captain in the @ list"); yield break; }

                chat.Send("/w " + other + " a quiet word for you");
                // The gaps between sends are meant to leave room for the chat rate limit and for
                // delivery to role b.
                yield return new WaitForSecondsRealtime(1.8f);
                chat.Send("ahoy @" + other + ", over here");
                yield return new WaitForSecondsRealtime(4f);
                // Ban them, then lift the ban.
                chat.Send("/ban " + other + " 1");
                // The ban lasts long enough for b to see the notice and try to speak before the
                // unban goes out.
                yield return new WaitForSecondsRealtime(8f);
                chat.Send("/unban " + other);
                yield return new WaitForSecondsRealtime(1.5f);

                log = chat.Visible;
                yield return Snap("a_02_after", 0.1f);
                bool banned = log.Contains("banned from chat");
                bool unbanned = log.Contains("chat ban is lifted");
                Write(banned && unbanned,
                      "a " + me + " found " + other + " in the @ list; ban confirmed "
                      + banned + ", unban " + unbanned);
                yield break;
            }

            if (role == "b")
            {
                // Watch for the whisper, the mention, the notice, then attempt.
                t = 0f;
                while (!chat.Visible.Contains("a quiet word for you") && t < 90f)
                {
                    yield return new WaitForSecondsRealtime(0.5f); t += 0.5f;
                }
                yield return Snap("b_01_whisper", 0.2f);
                t = 0f;
                while (!chat.Visible.Contains("over here") && t < 20f)
                {
                    yield return new WaitForSecondsRealtime(0.5f); t += 0.5f;
                }
                yield return Snap("b_02_mention", 0.1f);
                t = 0f;
                // If the ban notice never shows, b still speaks after 20 seconds, and the check
                // below then fails on its own.
                while (!chat.Visible.Contains("banned you") && t < 20f)
                {
                    yield return new WaitForSecondsRealtime(0.5f); t += 0.5f;
                }
                chat.Send("may I speak?");
                yield return new WaitForSecondsRealtime(1.5f);
                log = chat.Visible;
                yield return Snap("b_03_banned", 0.1f);

                // The colour code ties the line to whisper styling, so plain text with the same
                // words does not pass.
                bool sawWhisper = log.Contains("a quiet word for you") && log.Contains("#6DF58A");
                bool sawMention = log.Contains("over here");
                bool refused = log.Contains("You are banned from chat") && !log.Contains(": may I speak?");
                // Two shakes are expected here, one for the mention and one for the ban notice.
                Write(sawWhisper && sawMention && refused && chat.Shakes >= 2,
                      "b " + me + ": green whisper " + sawWhisper + ", mention " + sawMention
                      + ", shakes " + chat.Shakes + ", ban stops lines " + refused);
                yield break;
            }

            // Solo: the local rules.

            // Two quick lines: the second should come back as system text.
            chat.Send("Fair winds from the probe");
            // Sent in the same frame as the first line, so the rate limit has to turn it into a
            // warning instead of a chat line.
            chat.Send("second line too fast");
            yield return new WaitForSecondsRealtime(1.8f);

            // A thrown line, which the filter should mask.
            chat.Send("this is shit");
            yield return new WaitForSecondsRealtime(1.8f);

            // Our own whisper, which says the name.
            chat.Send("/w " + me + " a quiet word");
            yield return new WaitForSecondsRealtime(1.2f);

            string general = chat.Visible;
            yield return Snap("01_general", 0.2f);

            bool sawNormal = general.Contains("Fair winds from the probe");
            bool sawLimit = !general.Contains("second line too fast") && general.Contains("wait a moment");
            bool sawMask = general.Contains("****") && !general.Contains("shit");
            bool sawOwnWhisper = general.Contains("a quiet word");
            Write(sawNormal && sawLimit && sawMask && sawOwnWhisper,
                  "captain " + me + "; hello " + sawNormal + ", rate limit " + sawLimit
                  + ", filter " + sawMask + ", whisper " + sawOwnWhisper + "; lines " + chat.Lines);
        }

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            // The capture waits for the end of the frame so the screenshot holds the whole drawn
            // UI.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // The log goes in unescaped, so a quote or backslash in a captain name makes the file
            // invalid JSON.
            string text = "{\"utc\":\"" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                + "\",\"ok\":" + (ok ? "true" : "false") + ",\"log\":\"" + log + "\"}";
            File.WriteAllText(Path.Combine(_dir, "chat_result.json"), text);
            Debug.Log("[SeeFight3D] Chat probe " + text);
            // Every path ends by writing the result and quitting, so each run leaves exactly one
            // result file.
            Application.Quit();
        }
    }
}
