/*
 * Drives a scripted pass over a live world event when the game is launched with --event-test and
 * an output folder. A scene hook spawns one probe in the Ocean scene. Its Start coroutine waits
 * for the local ship and captain profile and picks an active event notice. It then teleports next
 * to the objective, fires gold ammo at nearby hulls to catch the warning notice, and sinks event
 * NPCs until the notice closes. Screenshots and a one-line JSON verdict are written along the way,
 * and the app then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Events
{
    /// <summary>
    /// End-to-end QA of world events: waits for an active event and runs its objectives to completion,
    /// capturing the banner, the arriving fleet, the gold shot's warning, the flagship and the reward
    /// into the folder given by --event-test (event_result.json plus screenshots).
    /// </summary>
    public sealed class EventProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Returns early in batch mode or when the flag is missing or has no following value,
            // so normal launches never get a probe.
            if (Application.isBatchMode || Arg("--event-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                // The lookup stops a second probe from being added if the Ocean scene loads again.
                if (FindAnyObjectByType<EventProbe>() == null)
                    new GameObject("EventProbe").AddComponent<EventProbe>();
            };
        }

        /// <summary>
        /// The loop stops one short of the end, so a flag given as the last argument returns null;
        /// the first case-insensitive match wins.
        /// </summary>
        static string Arg(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        static EventNotice Pick(float waited)
        {
            string want = "raider_armada";
            var args = Environment.GetCommandLineArgs();
            // Unlike Arg, this match is case-sensitive and a later --event-pick overrides an
            // earlier one.
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--event-pick") want = args[i + 1];
            var note = EventHud.Live.Values.FirstOrDefault(x => x.state == "Active" && x.eventId == want);
            // After 30 seconds without the wanted event, any active notice is accepted instead.
            if (note == null && waited > 30f) note = EventHud.Live.Values.FirstOrDefault(x => x.state == "Active");
            return note;
        }

        IEnumerator Start()
        {
            _dir = Arg("--event-test");
            Directory.CreateDirectory(_dir);
            var log = new StringBuilder();
            float t = 0f;
            // Waits up to 45 seconds of unscaled time, so a paused or slowed timescale does not
            // stretch the limit.
            while ((MapRuntime.LocalShip() == null || CaptainProfile.Local == null) && t < 45f)
            { t += Time.unscaledDeltaTime; yield return null; }
            var ship = MapRuntime.LocalShip();
            var cp = CaptainProfile.Local;
            if (ship == null || cp == null) { Write(false, "no ship"); yield break; }
            var motor = ship.GetComponent<ShipMotor>();

            EventNotice notice = null;
            t = 0f;
            // Polls every half second of real time; t counts those steps, giving up after 90
            // seconds.
            while (t < 90f && (notice = Pick(t)) == null) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            if (notice == null) { Write(false, "no active event notice within 90 s"); yield break; }
            log.Append($"event {notice.eventId} active, objective {notice.objective} " +
                       $"{notice.progress}/{notice.total}; ");
            yield return Snap("event_01_banner");

            // Fleet arrival: come close to the objective area and wait for the wave to spawn.
            motor.DevTeleport(new Vector3(notice.x, 0.3f, notice.z - 70f), Quaternion.LookRotation(Vector3.forward));
            yield return new WaitForSecondsRealtime(3f);
            yield return Snap("event_02_fleet");

            // Gold shot: select the ammo then cannon a nearby hull - expect a warning.
            long gold0 = cp.Gold, xp0 = cp.Xp;
            string warned = null;
            // Only messages containing "shrug off" count as the warning; the handler records the
            // latest such text.
            Action<string, bool> onNotice = (m, good) => { if (m.Contains("shrug off")) warned = m; };
            ShipLoadout.LocalNotice += onNotice;
            var loadout = ShipLoadout.Local;
            if (loadout != null) loadout.SelectAmmo(0);
            // Try the nearest few hulls rather than a fixed one; the first shot that yields the
            // warning ends the attempts.
            var targets = FindObjectsByType<ShipHullHealth>()
                .Where(h => h != null && !h.IsSunk && !h.IsPlayerShip
                            && Vector3.Distance(h.transform.position, ship.transform.position) < 220f)
                .OrderBy(h => Vector3.Distance(h.transform.position, ship.transform.position)).Take(3)
                .ToList();
            ShipHullHealth tgt = null;
            var battery = ship.GetComponent<ShipCannonBattery>();
            foreach (var h in targets)
            {
                // Once a warning has arrived, the remaining targets are skipped without
                // teleporting or firing.
                if (warned != null || h == null || h.IsSunk) continue;
                tgt = h;
                // Puts the ship 40 units to the target's right, facing the same way as the target
                // hull.
                motor.DevTeleport(h.transform.position + h.transform.right * 40f,
                    Quaternion.LookRotation(h.transform.forward));
                yield return new WaitForSecondsRealtime(1f);
                float cd = 0f;
                // Waits up to 12 seconds for the battery cooldown before firing.
                while (cd < 12f && battery != null && battery.CooldownRemaining > 0f)
                { yield return new WaitForSecondsRealtime(0.2f); cd += 0.2f; }
                ship.GetComponent<ShipTargeting>()?.SetManual(h);
                battery?.Fire();
                float w = 0f;
                while (w < 3f && warned == null) { yield return new WaitForSecondsRealtime(0.2f); w += 0.2f; }
            }
            // Unsubscribes so the captured handler stops receiving notices after the gold shot
            // phase.
            ShipLoadout.LocalNotice -= onNotice;
            log.Append($"gold shot at {(tgt != null ? tgt.name : "no target")}: " +
                       $"{(warned != null ? "warned" : "no warning")}; ");

            // Sink event NPCs in turn until the notice closes, snapping the flagship once it appears.
            string[] order = { "reef_raider", "crimson_frigate", "mist_wraith",
                               "raider_commodore", "drowned_commodore" };
            bool snappedFlagship = false;
            t = 0f;
            while (t < 150f)
            {
                // The loop ends as soon as no live notice carries this event's id, or after 150
                // seconds.
                if (EventHud.Live.Values.FirstOrDefault(x => x.eventId == notice.eventId) == null) break;
                if (!snappedFlagship
                    && FindObjectsByType<NpcIdentity>().Any(i => i.Type != null
                        && (i.Type.id == "raider_commodore" || i.Type.id == "drowned_commodore")))
                {
                    snappedFlagship = true;
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return Snap("event_03_flagship");
                }
                // The step counter picks the next id from the list, cycling through all five and
                // wrapping to the start.
                cp.DevSinkNearest(order[(int)(t / 0.6f) % order.Length]);
                yield return new WaitForSecondsRealtime(0.6f);
                t += 0.6f;
            }
            var last = EventHud.LastNotice;
            log.Append($"last notice {last?.kind} {last?.state} " +
                       $"{last?.progress}/{last?.total}: {last?.text}; ");
            yield return new WaitForSecondsRealtime(3f);
            yield return Snap("event_04_end");

            long gold = cp.Gold - gold0, xp = cp.Xp - xp0;
            log.Append($"reward gold+{gold} xp+{xp}; ");
            // Success needs the notice's instance to be gone from the live set and some XP gained;
            // the gold change is logged but not checked.
            bool ok = !EventHud.Live.ContainsKey(notice.instanceId) && xp > 0;
            Write(ok, log.ToString());
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        void Write(bool ok, string log)
        {
            // The JSON is built by hand; double quotes in the log become single quotes so the log
            // string stays one JSON value.
            string j = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                       $"\"ok\":{(ok ? "true" : "false")}," +
                       $"\"log\":\"{log.Replace("\"", "'")}\"}}";
            File.WriteAllText(Path.Combine(_dir, "event_result.json"), j);
            Debug.Log("[SeeFight3D] Event probe " + j);
            // Both early failure messages begin with "no ", so they quit here, while a completed
            // run returns to Start, which quits after a short delay.
            if (log.StartsWith("no ")) Application.Quit();
        }

        IEnumerator Snap(string name)
        {
            // Waiting for the end of the frame lets the capture include the fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir,
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png"));
            // Two extra frames give the capture time to be written before the caller continues.
            yield return null;
            yield return null;
        }
    }
}
