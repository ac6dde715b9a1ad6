/*
 * Scripted combat test that attaches itself to the Ocean scene when launched with the damage-text
 * flag outside batch mode, then drives one long Start coroutine. Start waits for the local ship,
 * gives and switches on the loadout items, parks beside the nearest lugger and fires, while a
 * HpChanged handler records each real hull loss to compare with the debug counters and values kept
 * by FloatingCombatText. It then runs the combat and target audits, the quest and layout checks,
 * and the chat drag, leaving one bool per check. Note collects the log, Snap saves screenshots
 * into _dir, and Write ANDs all the bools into a JSON result and quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    // --dmg-text-test <dir>: loads plates and keen powder, fires at a Barnacle Lugger and
    // checks that the "taken" numbers match the real hull losses, the navy-blue and red
    // variants, both audits, the quest tracker line and the left column layout, saving
    // screenshots along the way.
    public sealed class CombatTextProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene load and only registers a sceneLoaded handler, so the
        /// probe appears when the Ocean scene loads; the FindAnyObjectByType check keeps a reload
        /// of Ocean from adding a second probe.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            if (ProfileArgs.Get("--dmg-text-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // _dir is assigned in the same statement, right after AddComponent; Start first
                // runs on a later frame, so the directory is known by then.
                if (s.name == "Ocean" && Object.FindAnyObjectByType<CombatTextProbe>() == null)
                    new GameObject("CombatTextProbe").AddComponent<CombatTextProbe>()._dir = ProfileArgs.Get("--dmg-text-test");
            };
        }

        /// <summary>
        /// Each Note adds "text; " here, and the whole text becomes the log that Write stores.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();

        string _dir;

        /// <summary>
        /// Every check below leaves its own bool (on, icons, red, shownHonest, audit, coords,
        /// column, chatMoved), and only the final Write combines them.
        /// </summary>
        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;

            GameObject ship;
            // Polls every frame for at most 90 s of unscaled time, so a zero time scale cannot
            // stall the wait.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            // Catalog indices used by Use, ToggleOn and Count on the loadout.
            int plates = LoadoutCatalog.IndexOf("bronze_plates"), powder = LoadoutCatalog.IndexOf("keen_powder");
            cp.DevGiveItem("bronze_plates", 40);
            yield return new WaitForSecondsRealtime(2.6f);
            cp.DevGiveItem("keen_powder", 40);
            yield return new WaitForSecondsRealtime(2.6f);
            lo.Use(plates);                       // switch them on for both halves
            yield return new WaitForSecondsRealtime(0.6f);
            lo.Use(powder);
            yield return new WaitForSecondsRealtime(1.2f);
            // on is taken once, after both toggles and before any firing, so both items must be on
            // at this moment.
            bool on = lo.ToggleOn(plates) && lo.ToggleOn(powder);
            Note($"plates {lo.Count(plates)} on {lo.ToggleOn(plates)}, powder {lo.Count(powder)} on {lo.ToggleOn(powder)}");
            yield return Snap("01_tray_counts");

            // Barnacle Lugger; if none is found, hop into the Emerald region and look again.
            var region = SeaWorld.Get("emerald");
            var npc = FindNpc(ship);
            if (npc == null)
            {
                // With no "emerald" region the jump goes to (200, 0, 120) from the world origin
                // instead of from the region offset.
                motor.DevTeleport((region != null ? region.offset : Vector3.zero) + new Vector3(200f, 0f, 120f), Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                npc = FindNpc(ship);
            }
            // The failure text carries the log gathered so far, so the tray counts still reach the
            // result file.
            if (npc == null) { Write(false, _log + "no NPC ship in 1-1"); yield break; }
            // Fires from 60% of the shorter of the NPC fire range and the battery range; with 100
            // and 80 that gives 48.
            float dist = Mathf.Min(GameBalanceManager.Settings.npcFireRange, bat.RangeMeters) * 0.6f;

            // lastHp starts at the current hull, and every drop is added to lost and to losses; a
            // rise, such as a hull reset, only moves lastHp. Example: 500 to 460 records 40, then
            // a jump back to 1000 records nothing.
            float lost = 0f, lastHp = hull.Hp;
            var losses = new List<float>();
            hull.HpChanged += (now, max) =>
            {
                if (now < lastHp) { lost += lastHp - now; losses.Add(lastHp - now); }
                lastHp = now;
            };

            // Plated pass: park at range and fire until both the powder and the plate icon have shown.
            int shownFrom = FloatingCombatText.DebugTakenValues.Count;
            int shot = 0;
            // At most six rounds, ending early once both the powder icon and the plate icon
            // counters are above zero.
            for (int round = 0; round < 6 && (FloatingCombatText.DebugAttackIcon == 0 || FloatingCombatText.DebugPlateIcon == 0); round++)
            {
                // A sunk or destroyed target is swapped for the nearest lugger still eligible, and
                // the pass stops if none is left.
                if (npc == null || npc.IsSunk) npc = FindNpc(ship);
                if (npc == null) break;
                hull.DevSetHullServerRpc(1f);
                Park(ship, motor, npc, dist);
                yield return new WaitForSecondsRealtime(1f);
                motor.Stop();
                tg.SetManual(npc);
                bat.Fire();
                // Checks every 0.5 s for 3.5 s; shot holds the last combined icon count, so a
                // screenshot is taken only when it grows, named by round and elapsed time, for
                // example 02_plated_2_1.5.
                for (t = 0f; t < 3.5f; t += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    int now = FloatingCombatText.DebugAttackIcon + FloatingCombatText.DebugPlateIcon;
                    if (now > shot)
                    {
                        shot = now;
                        // A snapshot whenever a new icon shows.
                        yield return Snap("02_plated_" + round + "_" + t.ToString("0.0"));
                    }
                }
            }
            // Extra wait lets numbers from shots still in flight land before they are judged.
            yield return new WaitForSecondsRealtime(2.5f);
            // Every number shown since the pass began must match a real hull loss.
            bool shownHonest = shownFrom < FloatingCombatText.DebugTakenValues.Count;
            var shownStr = new StringBuilder();
            for (int i = shownFrom; i < FloatingCombatText.DebugTakenValues.Count; i++)
            {
                float v = FloatingCombatText.DebugTakenValues[i];
                shownStr.Append(v.ToString("0.#")).Append(' ');
                shownHonest &= losses.Exists(l => Mathf.Abs(l - v) <= 1f);
            }
            Note("plated: hull losses [" + string.Join(" ", losses.ConvertAll(l => l.ToString("0.#"))) + "], numbers shown [" + shownStr.ToString().Trim() + "] -> " + shownHonest);
            // Needs the powder icon, the plate icon and at least one navy plated number.
            bool icons = FloatingCombatText.DebugAttackIcon > 0 && FloatingCombatText.DebugPlateIcon > 0 && FloatingCombatText.DebugPlated > 0;
            Note($"with plates + powder: dealt {FloatingCombatText.DebugDealt} (powder icon {FloatingCombatText.DebugAttackIcon}), taken navy {FloatingCombatText.DebugPlated} (plate icon {FloatingCombatText.DebugPlateIcon}), taken red {FloatingCombatText.DebugRed}");

            // Unplated pass: toggle plates and powder again, then fire until a red number shows.
            lo.Use(plates);
            yield return new WaitForSecondsRealtime(0.4f);
            lo.Use(powder);
            yield return new WaitForSecondsRealtime(1f);
            // Baseline of the red counter; both loops end as soon as it changes, with at most five
            // rounds.
            int red0 = FloatingCombatText.DebugRed;
            for (int round = 0; round < 5 && FloatingCombatText.DebugRed == red0; round++)
            {
                if (npc == null || npc.IsSunk) npc = FindNpc(ship);
                if (npc == null) break;
                hull.DevSetHullServerRpc(1f);
                Park(ship, motor, npc, dist);
                yield return new WaitForSecondsRealtime(1f);
                motor.Stop();
                tg.SetManual(npc);
                bat.Fire();
                for (t = 0f; t < 3.5f && FloatingCombatText.DebugRed == red0; t += 0.5f)
                    yield return new WaitForSecondsRealtime(0.5f);
            }
            bool red = FloatingCombatText.DebugRed > red0;
            yield return new WaitForSecondsRealtime(0.15f);
            yield return Snap("03_unplated_red");
            Note($"plates off: red numbers {FloatingCombatText.DebugRed - red0}");

            // Combat audit: run it and wait for the report.
            lo.DevCombatAudit();
            // Polls every 0.25 s for up to 8 s; the audit counts only if the report contains "all
            // match".
            for (t = 0f; t < 8f && lo.DebugAuditReport == null; t += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
            bool audit = lo.DebugAuditReport != null && lo.DebugAuditReport.Contains("all match");
            Note("combat audit: " + (lo.DebugAuditReport ?? "no report"));

            // Target audit on the lugger, parked close in front of the firer.
            if (npc == null || npc.IsSunk) npc = FindNpc(ship);
            if (npc != null)
            {
                Park(ship, motor, npc, 20f);
                yield return new WaitForSecondsRealtime(1.2f);
                motor.Stop();
                hull.DevSetHullServerRpc(1f);
                // Clears the combat audit report so it cannot be read as the target audit result.
                lo.DebugClearAuditReport();
                lo.DevTargetAudit(npc.NetworkObjectId);
                // The target audit gets up to 120 s, far longer than the 8 s given to the combat
                // audit.
                for (t = 0f; t < 120f && lo.DebugAuditReport == null; t += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
                // ANDed, so both audits must report "all match".
                audit &= lo.DebugAuditReport != null && lo.DebugAuditReport.Contains("all match");
                Note("target audit: " + (lo.DebugAuditReport ?? "no report"));
            }
            else { audit = false; Note("target audit: no Lugger"); }

            // Quest tracker: accept the barnacle quest.
            cp.Quest(CaptainProfile.QuestOp.Accept, "q_barnacles");
            yield return new WaitForSecondsRealtime(1.5f);
            var q = QuestCatalog.Get("q_barnacles");
            // With the quest or its objectives missing the line stays empty, and coords becomes
            // false.
            string line = q != null && q.objectives.Length > 0 ? QuestCatalog.Describe(q.objectives[0], 0) : "";
            // The objective line has to carry its coordinates after a " · " separator.
            bool coords = line.Contains(" · ");
            Note("quest line '" + line + "'");
            yield return Snap("04_quest_tracker");
            // The quest window.
            if (QuestUi.Instance != null)
            {
                QuestUi.Instance.Open();
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Snap("05_quest_window");
                QuestUi.Instance.Close();
            }
            // Starts true, so skipped layout checks do not fail the run.
            bool column = true;
            if (MobileControls.Active)
            {
                // UI size: with --probe-ui-scale, the control row must stay below the quest tracker.
                if (float.TryParse(ProfileArgs.Get("--probe-ui-scale"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float scale))
                {
                    GameSettings.UiScale = scale;
                    GameSettings.ApplyUiScale();
                    yield return new WaitForSecondsRealtime(1.5f);
                    float btnTop = MobileControls.LeftRowTopPx;
                    var sTrk = GameObject.Find("QuestTracker") ?? FindTracker();
                    float trkBottom = sTrk != null ? Bottom(sTrk.transform as RectTransform) : -1f;
                    // Passes when either measurement is missing (btnTop <= 0 or trkBottom < 0) or
                    // when the tracker bottom is at or above the top of the button row; with
                    // btnTop 300, a trkBottom of 320 passes and 280 fails.
                    column = btnTop <= 0f || trkBottom < 0f || trkBottom >= btnTop;
                    Note($"ui scale {scale}: button row top {btnTop:0} px, quest tracker bottom {trkBottom:0} px, lift {LeftColumn.PushPx:0} px -> {column}");
                    yield return Snap("06_column_scaled");
                    // Sets the scale back to 1, whatever it was before the test.
                    GameSettings.UiScale = 1f;
                    GameSettings.ApplyUiScale();
                }
            }
            // --probe-column: accept a few quests, then check that the quest tracker and the
            // event cards do not overlap.
            if (ProfileArgs.Has("--probe-column"))
            {
                int n = 0;
                // n grows only for non-test quests, so just the first three of them are accepted.
                foreach (var quest in QuestCatalog.ForLevel(1))
                    if (!quest.test && n++ < 3) { cp.Quest(CaptainProfile.QuestOp.Accept, quest.id); yield return new WaitForSecondsRealtime(0.6f); }
                // Waits up to 20 s for event cards to appear.
                for (t = 0f; t < 20f && !EventHud.CardsShown; t += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(1f);
                var sTracker = GameObject.Find("QuestTracker");
                var strips = GameObject.Find("EventTrackers");
                bool apart = true;
                if (sTracker != null && strips != null && EventHud.CardsShown)
                {
                    var tc = new Vector3[4];
                    (sTracker.transform as RectTransform).GetWorldCorners(tc);
                    // The strips' span starts at the opposite extremes and is widened by each
                    // active child; corner 0 is bottom-left and corner 1 is top-left.
                    float topOfStrips = float.MinValue, bottomOfStrips = float.MaxValue;
                    foreach (Transform s in strips.transform)
                    {
                        if (!s.gameObject.activeSelf) continue;
                        if (s is RectTransform r)
                        {
                            var c = new Vector3[4];
                            r.GetWorldCorners(c);
                            topOfStrips = Mathf.Max(topOfStrips, c[1].y);
                            bottomOfStrips = Mathf.Min(bottomOfStrips, c[0].y);
                        }
                    }
                    // Apart when the tracker sits wholly above or wholly below the strips, with 1
                    // px of slack; with no active strips topOfStrips stays at float.MinValue, so
                    // this is true.
                    apart = tc[0].y >= topOfStrips - 1f || tc[1].y <= bottomOfStrips + 1f;
                    Note($"column: quest tracker {tc[0].y:0}-{tc[1].y:0} px, event cards {bottomOfStrips:0}-{topOfStrips:0} px -> {apart}");
                }
                else
                {
                    Note($"column: quest tracker {sTracker != null}, event cards {EventHud.CardsShown} (no event running?)");
                }
                yield return Snap("10_left_column");
                // If the tracker or the cards were missing, apart stays true and does not fail the
                // column.
                column &= apart;
            }

            // Chat box moved: hold-and-drag its grip, then put the saved position back.
            bool chatMoved = true;
            // Runs only with mobile controls and a chat HUD; the chat is toggled here and toggled
            // back after the drag.
            if (MobileControls.Active && ChatHud.Instance != null)
            {
                ChatHud.Instance.ToggleCollapsed();
                yield return new WaitForSecondsRealtime(0.8f);
                HoldToMove grip = null;
                // Takes a chat HoldToMove without a ScrollRect, and the last such match wins.
                foreach (var h in Object.FindObjectsByType<HoldToMove>())
                    if (h.LayoutId == "chat" && h.GetComponent<UnityEngine.UI.ScrollRect>() == null) grip = h; // the title, not the body
                if (grip != null && grip.Panel != null)
                {
                    var before = grip.Panel.anchoredPosition;
                    var savedOffset = HudLayout.Offset("chat");
                    // The fake pointer event starts at the current pointer position, or at zero if
                    // there is no pointer.
                    var ev = new PointerEventData(EventSystem.current) { position = UnityEngine.InputSystem.Pointer.current?.position.ReadValue() ?? Vector2.zero };
                    grip.OnPointerDown(ev);
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return Snap("07_chat_lifted");
                    grip.OnBeginDrag(ev);
                    // Ten drags of (40, 25) feed a total of (400, 250).
                    for (int i = 0; i < 10; i++) { ev.delta = new Vector2(40f, 25f); grip.OnDrag(ev); yield return null; }
                    grip.OnEndDrag(ev);
                    grip.OnPointerUp(ev);
                    yield return new WaitForSecondsRealtime(0.3f);
                    var delta = grip.Panel.anchoredPosition - before;
                    // The moved panel has to stay inside the screen.
                    var repay = new Vector3[4];
                    grip.Panel.GetWorldCorners(repay);
                    bool fits = repay[1].y <= Screen.height - 60f && repay[2].x <= Screen.width + 1f;
                    // Needs a move of more than 50 by 30 units, an x scale back at 1, and a panel
                    // whose top stays at least 60 px below the screen top and whose right edge is
                    // within 1 px of the screen width.
                    chatMoved = delta.x > 50f && delta.y > 30f && Mathf.Approximately(grip.Panel.localScale.x, 1f) && fits;
                    Note($"chat hold-and-drag moved it {delta.x:0},{delta.y:0} units -> {chatMoved}");
                    yield return Snap("08_chat_moved");
                    // Puts the saved chat offset back and commits it, so the test drag does not
                    // stay in the layout.
                    HudLayout.Restore("chat", savedOffset);
                    HudLayout.Commit();
                }
                else { chatMoved = false; Note("chat: no HoldToMove grip"); }
                ChatHud.Instance.ToggleCollapsed();
                // Opens the layout editor just long enough for a screenshot.
                HudLayout.StartEditing();
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Snap("09_layout_editor");
                HudLayout.StopEditing();
            }
            column &= chatMoved;
            // The run passes only if every check passed.
            Write(on && icons && red && coords && column && shownHonest && audit, _log.ToString());
        }

        // Fallback lookup of the quest tracker: the parent, carrying an Image, of the
        // quest's banner text.
        static GameObject FindTracker()
        {
            // Finds a UI Text showing this quest's banner whose parent has an Image; the size
            // limit under 25 skips larger texts with the same words.
            foreach (var t in Object.FindObjectsByType<UnityEngine.UI.Text>())
                if (t.text == "Barnacles on the Bow" && t.transform.parent != null && t.transform.parent.GetComponent<UnityEngine.UI.Image>() != null && t.fontSize < 25)
                    return t.transform.parent.gameObject;
            return null;
        }

        /// <summary>
        /// Bottom edge of the rect in world space.
        /// </summary>
        static float Bottom(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return c[0].y; // bottom-left corner
        }

        // Puts the ship at a fixed range from the target on the line between them,
        // turned broadside on.
        static void Park(GameObject ship, ShipMotor motor, ShipHullHealth target, float dist)
        {
            // Flat direction from the target to the ship; when the two are closer than 1 m it uses
            // Vector3.back instead.
            Vector3 bow = Flat(ship.transform.position - target.transform.position);
            if (bow.sqrMagnitude < 1f) bow = Vector3.back;
            // Cross(up, dir) is level and square to dir, so the ship faces along it with the
            // target on one side: for dir (0, 0, 1) it faces (1, 0, 0).
            motor.DevTeleport(target.transform.position + bow.normalized * dist,
                Quaternion.LookRotation(Vector3.Cross(Vector3.up, bow.normalized), Vector3.up));
        }

        /// <summary>
        /// Returns the nearest ship by squared distance that is not sunk, is a barnacle_lugger and
        /// has at least 300 hp, or null.
        /// </summary>
        static ShipHullHealth FindNpc(GameObject ship)
        {
            ShipHullHealth best = null; float bestDist = float.MaxValue;
            foreach (var ident in Object.FindObjectsByType<ShipHullHealth>())
            {
                // The Unity bool test on ident treats a destroyed object as false.
                var npc = ident ? ident.GetComponent<NpcIdentity>() : null;
                if (ident == null || ident.IsSunk || npc == null || npc.Type == null || npc.Type.id != "barnacle_lugger" || ident.Hp < 300f) continue;
                float d = (((Component)ident).transform.position - ship.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = ident; }
            }
            return best;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Each entry goes both to the result log and to the Unity console.
        /// </summary>
        void Note(string s) { _log.Append(s).Append("; "); Debug.Log("[SeeFight3D] CombatTextProbe " + s); }

        /// <summary>
        /// Waits for the end of the frame so the rendered UI is captured, then yields one more
        /// frame.
        /// </summary>
        IEnumerator Snap(string name)
        {
            var frame = new WaitForEndOfFrame();
            yield return frame;
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // Backslashes and double quotes are replaced so the log can sit inside a JSON string.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "dmg_text_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Combat text probe ok=" + ok + " " + log);
            // The result file is written before the application quits.
            Application.Quit();
        }
    }
}
