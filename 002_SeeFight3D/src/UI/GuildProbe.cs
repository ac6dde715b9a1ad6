/*
 * Drives the guild window, chat and Hall through a scripted guild round-trip when launched with
 * `--guild-test <dir>`. It then writes a pass/fail result into that directory and quits. Init
 * hooks scene loads and adds one probe whenever the Ocean scene loads. The Start coroutine waits
 * for the ship and windows, then founds a guild if needed. It posts an announcement, donates, pays
 * out and screenshots the tabs. Then it checks the captain's tag, a tagged guild chat line and a
 * ranked Hall entry. Finally it leaves the guild. Snap and Write both depend on `_dir`, which
 * Start sets first.
 */
using System;
using System.Collections;
using System.IO;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>
    /// `--guild-test <dir>`: found a guild, tag the captain, hear guild chat with the tag,
    /// read it in the ranked Hall, then leave. Screenshots along the way.
    /// </summary>
    public sealed class GuildProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Arg("--guild-test") == null) return;
            SceneManager.sceneLoaded += delegate (Scene s, LoadSceneMode _)
            {
                // The scene-name check and the lookup keep the run to one probe, in the Ocean
                // only.
                if (s.name == "Ocean" && FindAnyObjectByType<GuildProbe>() == null)
                    new GameObject("GuildProbe").AddComponent<GuildProbe>();
            };
        }

        private static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so that a flag given as the last argument, with
            // no value after it, yields null.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        private string _dir;

        private IEnumerator Start()
        {
            _dir = Arg("--guild-test");
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // The wait for the ship and both windows lasts up to 60 s of unscaled time.
            while ((MapRuntime.LocalShip() == null || GuildWindow.Instance == null || ChatHud.Instance == null) && t < 60f)
            { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            // If setup fails, a failed result is written and the app quits without running the
            // rest.
            if (ship == null || GuildWindow.Instance == null) { Write(false, "no ship or guild window"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var gw = GuildWindow.Instance;
            gw.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("01_window_none", 0f);
            // The guild name uses the full HHmmss stamp and the pass uses its last three digits.
            // For example, 142537 gives "P537".
            string stamp = DateTime.UtcNow.ToString("HHmmss");
            // A guild is founded only when the captain isn't already in one. The reply is then
            // polled every 0.25 s for up to 8 s.
            if (gw.Reply == null || !gw.Reply.InGuild)
            {
                gw.Call("guild_create", r => { r.user = "Probe Fleet " + stamp; r.pass = "P" + stamp.Substring(3); r.release = true; }, "founded");
                t = 0f; while ((gw.Reply == null || !gw.Reply.InGuild) && t < 8f) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            }
            bool founded = gw.Reply != null && gw.Reply.InGuild;
            string gname = founded ? gw.Reply.mine.name : "none";
            yield return Snap("02_window_guild", 0.6f);
            // an announcement, a donation and a payout, then the tabs that show them
            bool noted = false, donated = false, paid = false;
            if (founded)
            {
                gw.Call("guild_announce", r => r.line = "Muster at Tidehaven at dusk, guns loaded.", "posted");
                t = 0f; while (t < 6f && !noted) { yield return new WaitForSecondsRealtime(0.25f);
                    noted = gw.Reply.mine.announcements != null && gw.Reply.mine.announcements.Count > 0; t += 0.25f; }
                gw.DebugTab(1); // Orders
                yield return Snap("05_tab_announcements", 0.4f);
                // The gold before the donation is the baseline. For example, if the baseline is
                // 5000, the donation counts only once guild_me reports at least 6000. The check
                // re-queries every 0.5 s for up to 10 s.
                long g0 = gw.Reply.mine.gold;
                cp.GuildDonate(1000, 0);
                t = 0f; while (t < 10f && !donated) { yield return new WaitForSecondsRealtime(0.5f);
                    gw.Call("guild_me", null, null);
                    donated = gw.Reply != null && gw.Reply.InGuild && gw.Reply.mine.gold >= g0 + 1000; t += 0.5f; }
                string me = ClientSession.Uid;
                gw.Call("guild_payout", r => { r.uid = me; r.port = 500; }, "paid");
                t = 0f; while (t < 6f && !paid) { yield return new WaitForSecondsRealtime(0.25f);
                    // The payout counts once the guild log holds an entry of kind "payout".
                    paid = gw.Reply.mine.log != null && gw.Reply.mine.log.Exists(l => l.kind == "payout"); t += 0.25f; }
                gw.DebugTab(4); // Treasury
                yield return Snap("06_tab_treasury", 0.4f);
                gw.DebugTab(2); yield return Snap("07_tab_members", 0.4f);
                gw.DebugTab(2, 1); // the ranks panel
                yield return Snap("08_tab_ranks", 0.4f);
                gw.DebugTab(0);
                yield return Snap("09_tab_overview", 0.4f);
            }
            // These fields carry the action results to the final Write.
            _guildActions = $"announcement {noted}, donation {donated}, payout {paid}";
            _guildActionsOk = noted && donated && paid;
            // tag round-trip
            t = 0f; while (string.IsNullOrEmpty(cp.GuildTag) && t < 30f) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            bool tagged = !string.IsNullOrEmpty(cp.GuildTag);
            gw.Close();
            var chat = ChatHud.Instance;
            chat.DebugTab(3); // the Guild tab
            chat.Send("guild muster at the harbour");
            yield return new WaitForSecondsRealtime(1.5f);
            // The chat check passes only if the visible text holds both the sent line and the
            // bracketed tag.
            bool guildLine = chat.Visible.Contains("guild muster at the harbour") && chat.Visible.Contains("[" + cp.GuildTag + "]");
            yield return Snap("03_guild_chat_tag", 0.2f);
            // the Hall, by guilds
            string tag = cp.GuildTag;
            var ledger = CaptainsLedgerWindow.Instance;
            bool ranked = false;
            if (ledger != null)
            {
                ledger.Open(6);
                ledger.DebugHall("xp", "all", true);
                t = 0f; while (t < 8f && !ranked)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    var page = ledger.HallShown;
                    // A Hall hit needs a positive position and the captain's name carrying the
                    // bracketed tag.
                    ranked = page != null && page.me != null && page.me.position > 0
                             && page.me.name.Contains("[" + tag + "]");
                    t += 0.5f;
                }
                yield return Snap("04_hall_guilds", 0.3f);
                ledger.Close();
            }
            // and leave, so the probe guild doesn't linger
            gw.Call("guild_leave", null, "left");
            yield return new WaitForSecondsRealtime(2f);
            // The run passes only if all five checks hold.
            Write(founded && tagged && guildLine && ranked && _guildActionsOk,
                $"captain {cp.CaptainName}: guild {gname}, tag [{tag}] {tagged}, guild chat {guildLine}, ranked in the Hall {ranked}, {_guildActions}; left after");
        }

        private bool _guildActionsOk;
        private string _guildActions = "";

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            // Waiting for end of frame makes the screenshot capture the fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // The result is one JSON object with utc, ok and log fields, written to
            // guild_result.json and echoed to the console before the app quits.
            string json = "{\"utc\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                        + "\",\"ok\":" + (ok ? "true" : "false") + ",\"log\":\"" + log + "\"}";
            File.WriteAllText(Path.Combine(_dir, "guild_result.json"), json);
            Debug.Log("[SeeFight3D] Guild probe " + json);
            Application.Quit();
        }
    }
}
