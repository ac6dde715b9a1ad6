/*
 * Holds two opt-in probes for the Ocean scene. Each is added once by a sceneLoaded hook when its
 * own argument gives an output folder, saves screenshots and a small JSON verdict there, then
 * quits. QuestGiverProbe checks the level-1 quest giver: from 300 m away Talk must not be offered
 * and the marker must be active, and from a free spot nearby Talk must be offered and tapping it
 * must open the quest dialog. QuestProbe takes a fresh level-1 captain through accepting quests,
 * being held outside Palmshade, completing every level-1 quest and the test quest, reaching level
 * 2 and then entering Palmshade.
 */
using System;
using System.IO;
using System.Collections;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Every exit from Start goes through Write, which records the verdict and quits, including the
    /// early exits for a missing ship or giver.
    /// </summary>
    public sealed class QuestGiverProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            if (ProfileArgs.Get("--quest-giver-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                if (UnityEngine.Object.FindAnyObjectByType<QuestGiverProbe>() != null) return;
                var go = new GameObject("QuestGiverProbe");
                // The folder is set here, before Start runs, whereas QuestProbe reads its folder
                // inside Start.
                go.AddComponent<QuestGiverProbe>()._dir = ProfileArgs.Get("--quest-giver-test");
            };
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            // go to the level-1 giver: stand 300 m off, then step back to within reach
            float w = 0f;
            while (MapRuntime.LocalShip() == null && w < 90f) { yield return null; w += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var motor = ship.GetComponent<ShipMotor>();
            var giver = QuestCatalog.GiverFor(1);
            // WorldPos turns the giver's map and x/z into a world position; a false return is
            // reported the same way as a missing giver.
            if (giver == null || !QuestCatalog.WorldPos(giver.map, giver.x, giver.z, out var gpos))
            { Write(false, "no level-1 giver"); yield break; }

            // 300 m off: marker on, Talk off
            motor.DevTeleport(gpos + new Vector3(0f, 0f, 300f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(2.5f);
            // farOk is true when Talk is not offered at 300 m; the log negates it back into 'Talk
            // offered'.
            bool farOk = !QuestUi.TalkHere;
            // GameObject.Find returns only active objects, so a hidden marker yields null and
            // reads as not shown.
            var marker = GameObject.Find("QuestGiver");
            bool shown = marker != null && marker.activeInHierarchy;

            // within reach, facing it
            var spot = gpos;
            // Searches rings for an unblocked point: 12 angles 30° apart per ring, with radius 20
            // m for a = 0–11, 32 m for 12–23, 44 m and then 56 m. For example, a = 14 gives 60° at
            // 32 m. If all 48 points are blocked, spot stays on the giver.
            for (int a = 0; a < 48; a++)
            {
                float ang = a * 30f * Mathf.Deg2Rad; float r = 20f + (a / 12) * 12f;
                var c = gpos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                if (!ShipNavGrid.Blocked(c)) { spot = c; break; }
            }
            var to = gpos - spot; to.y = 0f;
            // Faces the giver; when spot is within 1 m of it, the direction is too short to use,
            // so world forward is used instead.
            motor.DevTeleport(spot, Quaternion.LookRotation(to.sqrMagnitude > 1f ? to : Vector3.forward));
            yield return new WaitForSecondsRealtime(2.5f);
            // SnapToShip runs only when the camera follow exists; TalkHere is read after a further
            // second.
            ShipCameraFollow.Instance?.SnapToShip(); yield return new WaitForSecondsRealtime(1f);
            bool near = QuestUi.TalkHere;
            yield return Snap("01_giver_near");

            // Talk → the quest dialog
            KeyBindings.TapTalk();
            yield return new WaitForSecondsRealtime(1f);
            bool opened = QuestUi.DialogOpen;
            yield return Snap("02_talk_opens_quests");
            QuestUi.Instance?.Close();

            // Passes only when all four checks hold.
            Write(shown && farOk && near && opened,
                $"giver {giver.name} at {giver.map} ({giver.x:0}, {giver.z:0}): marker shown {shown}, Talk offered 300 m away {!farOk}; {Vector3.Distance(spot, gpos):0} m from the giver: Talk offered {near}, Talk opens the quest window {opened}");
        }

        IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            File.WriteAllText(Path.Combine(_dir, "quest_giver_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}");
            Debug.Log("[SeeFight3D] Quest giver probe ok=" + ok + " " + log);
            Application.Quit();
        }
    }

    /// <summary>
    /// Requires a level-1 captain, since every check assumes the captain starts at level 1 and
    /// rises to 2.
    /// </summary>
    public sealed class QuestProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            if (ProfileArgs.Get("--quest-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                if (UnityEngine.Object.FindAnyObjectByType<QuestProbe>() != null) return;
                new GameObject("QuestProbe").AddComponent<QuestProbe>();
            };
        }

        IEnumerator Start()
        {
            _dir = ProfileArgs.Get("--quest-test");
            Directory.CreateDirectory(_dir);
            // wait for the local ship and the quest window
            float w = 0f;
            // Waits up to 60 s for both the local ship and the quest window instance.
            while ((MapRuntime.LocalShip() == null || QuestUi.Instance == null) && w < 60f) { yield return null; w += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null || QuestUi.Instance == null) { Write(false, "no ship or quest window"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var motor = ship.GetComponent<ShipMotor>();
            int lvl = cp.Level;
            if (lvl != 1) { Write(false, $"needs a fresh level-1 captain (this one is level {lvl})"); yield break; }
            var ui = QuestUi.Instance;

            // 1. the quest window on a level-1 captain — accept the first quest
            ui.Open();
            yield return Snap("01_quest_window", 0.8f);
            string first = null;
            // Picks the id of the first non-test level-1 quest in catalog order.
            foreach (var q in QuestCatalog.ForLevel(1)) { if (!q.test) { first = q.id; break; } }
            cp.Quest(CaptainProfile.QuestOp.Accept, first);
            bool accepted = false;
            // Polls the active list every 0.25 s for up to 5 s (20 polls) until the accepted quest
            // appears.
            for (float t = 0f; t < 5f && !accepted; t += 0.25f)
            { yield return new WaitForSecondsRealtime(0.25f); accepted = Array.Exists(cp.QuestStateNow.active, a => a.id == first); }
            ui.Select(first);
            yield return Snap("02_quest_accepted", 0.6f);
            ui.Close();

            // 2. the gate into Palmshade holds at level 1: a teleport to its offset stays outside
            var palm = SeaWorld.Get("palmshade");
            bool gateHeld = false;
            if (palm != null)
            {
                // Teleports onto the zone's offset; gateHeld is true when the zone at the ship's
                // final position is a different one or none.
                motor.DevTeleport(palm.offset + new Vector3(0f, 0f, 0f), Quaternion.identity);
                yield return new WaitForSecondsRealtime(2.5f);
                gateHeld = SeaWorld.ZoneAt(ship.transform.position)?.code != palm.code;
                yield return Snap("03_gate_closed", 0.2f);
            }

            // 3. finish every level-1 quest, then the test
            int doneCount = 0;
            float t2;
            // For each non-test level-1 quest: accept it unless already active (the first one is),
            // wait up to 4 s for it to show, force it done with DevComplete, then wait up to 4 s
            // for its id in done. A null done list counts as empty.
            foreach (var q in QuestCatalog.ForLevel(1)) if (!q.test)
            {
                if (!Array.Exists(cp.QuestStateNow.active, a => a.id == q.id)) cp.Quest(CaptainProfile.QuestOp.Accept, q.id);
                for (t2 = 0f; t2 < 4f && !Array.Exists(cp.QuestStateNow.active, a => a.id == q.id); t2 += 0.2f)
                    yield return new WaitForSecondsRealtime(0.2f);
                cp.Quest(CaptainProfile.QuestOp.DevComplete, q.id);
                for (t2 = 0f; t2 < 4f && Array.IndexOf(cp.QuestStateNow.done ?? Array.Empty<string>(), q.id) < 0; t2 += 0.2f)
                    yield return new WaitForSecondsRealtime(0.2f);
                // Counted only if the id actually reached the done list.
                if (Array.IndexOf(cp.QuestStateNow.done ?? Array.Empty<string>(), q.id) >= 0) doneCount++;
            }

            // the level's test quest — accepted like the others, then completed
            var test = QuestCatalog.TestFor(1);
            cp.Quest(CaptainProfile.QuestOp.Accept, test.id);
            for (float t = 0f; t < 4f && !Array.Exists(cp.QuestStateNow.active, a => a.id == test.id); t += 0.2f)
                yield return new WaitForSecondsRealtime(0.2f);
            bool testOpened = Array.Exists(cp.QuestStateNow.active, a => a.id == test.id);
            cp.Quest(CaptainProfile.QuestOp.DevComplete, test.id);

            // wait for the captain to reach level 2
            for (float t = 0f; t < 6f && cp.Level < 2; t += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
            bool leveled = cp.Level == 2;
            ui.Open();
            yield return Snap("04_level_2_quests", 0.8f);
            ui.Close();

            // 4. at level 2 the gate opens: a teleport into Palmshade lands inside it
            bool gateOpen = false;
            if (palm != null && leveled)
            {
                // Runs only after levelling; it lands 400 m to the -x side of the offset, and
                // ZoneAt must report Palmshade's code there.
                motor.DevTeleport(palm.offset + new Vector3(-400f, 0f, 0f), Quaternion.identity);
                yield return new WaitForSecondsRealtime(2.5f);
                gateOpen = SeaWorld.ZoneAt(ship.transform.position)?.code == palm.code;
                yield return Snap("05_in_palmshade", 0.2f);
            }

            // The pass condition expects exactly 10 non-test level-1 quests done, so a catalog
            // with another count fails even if every quest completes.
            bool ok = accepted && gateHeld && doneCount == 10 && testOpened && leveled && gateOpen;
            Write(ok, $"accepted {accepted}; gate held at level 1 {gateHeld}; level-1 quests done {doneCount}/10; Pirate Test opened {testOpened}; level 1 -> {cp.Level} {leveled}; 2-1 open after {gateOpen}");
        }

        IEnumerator Snap(string name, float wait)
        {
            // A positive wait delays the capture so the UI can settle after Open, Close or a
            // teleport.
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // The JSON is built once so the same text goes to both the file and the console.
            string r = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "quest_result.json"), r);
            Debug.Log("[SeeFight3D] Quest probe " + r);
            Application.Quit();
        }
    }
}
