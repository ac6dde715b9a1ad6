/*
 * Runs a scripted visual test when the game starts with an island-card test folder. Init registers
 * a scene-load hook that adds one probe object to the Ocean scene, and the probe's Start coroutine
 * then works through its stages one after another. In each stage it moves or sails the ship with
 * ShipMotor, takes screenshots through Snap, and appends findings to one StringBuilder while an ok
 * flag is AND-ed with each pass condition. Bounds gives the box-collider extent used to place the
 * ship, and _dir, set first in Start, is where Snap and Write put their files. Every exit path
 * goes through Write, which ends the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeeFight3D.CameraFx;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.World
{
    /// <summary>
    /// Test probe for the card-art islands. Inert unless the --island-card-test argument names
    /// an output folder. Teleports the local ship past every active IslandCard_* transform and
    /// takes screenshots, checks that each card has land boxes, sails the ship across one island
    /// to confirm the hull never enters its land, visits the other sea regions, then writes
    /// island_card_result.json and quits.
    /// </summary>
    public sealed class IslandCardProbe : MonoBehaviour
    {
        /// <summary>
        /// Output folder, taken from the argument after --island-card-test.
        /// </summary>
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Batch runs and normal launches never hook scene loading, so the probe does nothing
            // outside the test.
            if (Application.isBatchMode || Arg("--island-card-test") == null) return;
            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (scene.name != "Ocean") return;
                // Prevents a second probe if the Ocean scene loads again.
                if (FindAnyObjectByType<IslandCardProbe>() != null) return;
                new GameObject("IslandCardProbe").AddComponent<IslandCardProbe>();
            };
        }

        private static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so a[i + 1] always exists, which means a flag
            // given as the last argument returns null. Matching ignores case.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--island-card-test");
            // Creates nested folders as needed and does nothing if the folder already exists.
            Directory.CreateDirectory(_dir);

            // Wait for the local ship, then let the scene settle.
            float t = 0f;
            // Waits up to 60 seconds of unscaled time for the ship to spawn.
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            // Write quits the application, and the coroutine stops here as well.
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(4f);
            var motor = ship.GetComponent<ShipMotor>();

            var cards = new List<Transform>();
            // Inactive cards are included so the dump below lists every card, but only active ones
            // are tested. Sorting by ordinal name keeps the screenshot order stable between runs.
            foreach (var tr in FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (tr.name.StartsWith("IslandCard_")) cards.Add(tr);
            cards.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            if (cards.Count == 0) { Write(false, "no island cards in the map"); yield break; }
            foreach (var tr in cards)
                Debug.Log($"[SeeFight3D] IslandCard dump {tr.name} at {tr.position} active {tr.gameObject.activeInHierarchy} parent {(tr.parent != null ? tr.parent.name : "-")}/{(tr.parent != null && tr.parent.parent != null ? tr.parent.parent.name : "-")}");
            cards = cards.FindAll(tr => tr.gameObject.activeInHierarchy);
            if (cards.Count == 0) { Write(false, "no active island cards in the map"); yield break; }
            var log = new StringBuilder($"{cards.Count} cards in 1-1; ");
            bool ok = true;

            // Survey each island from the south and count its land boxes.
            foreach (var card in cards)
            {
                var b = Bounds(card);
                // Places the ship at the card's x, 70 m south of the southern edge of its land
                // boxes, facing +z toward the island.
                var behind = new Vector3(card.position.x, 0f, b.min.z - 70f);
                motor.DevTeleport(behind, Quaternion.identity);
                yield return Snap($"{card.name}_south", 1.6f);
                int boxes = card.GetComponentsInChildren<BoxCollider>().Length;
                log.Append($"{card.name}: {b.size.x:0} x {b.size.z:0} m, {boxes} land boxes; ");
                // A card with no box colliders fails the run, and its Bounds is then just a point
                // at the card's position.
                ok &= boxes > 0;
            }

            // This storm stage is optional and only logged, so it never changes ok. The two strike
            // shots, 0.03 s and 0.12 s after DebugStrike, capture different moments after the
            // strike.
            var f = cards.Find(by => by.name.EndsWith("v12"));
            if (f != null)
            {
                var fb = Bounds(f);
                motor.DevTeleport(new Vector3(f.position.x, 0f, fb.min.z - 90f), Quaternion.identity);
                yield return new WaitForSecondsRealtime(4f);
                var storm = FindAnyObjectByType<StormLightning>();
                log.Append($"storm in 5-2: {storm != null}; ");
                yield return Snap("storm_rain", 0.1f);
                if (storm != null)
                {
                    storm.DebugStrike();
                    yield return Snap("storm_strike_a", 0.03f);
                    yield return Snap("storm_strike_b", 0.12f);
                }
            }

            var occ = cards.Find(by => by.name.EndsWith("tr2")) ?? cards[0];
            var ob = Bounds(occ);
            Vector3 behindSpot = Vector3.zero;
            bool placed = false;
            // Scans rows north of the island's centre, 4 m apart, and sideways positions from -30
            // to +30 m in 10 m steps. It looks for a point 1.5 m up whose 14 m sphere touches no
            // non-trigger collider on any layer. Offsets of 10 m or less are rejected, so on a 100
            // m deep island the rows run from 0 to 48 m and the first usable row is at 12 m.
            for (float o = 0f; o < ob.size.z * 0.5f && !placed; o += 4f)
                for (float side = -30f; side <= 30f && !placed; side += 10f)
                {
                    var p = new Vector3(occ.position.x + side, 1.5f, ob.center.z + o);
                    if (!Physics.CheckSphere(p, 14f, ~0, QueryTriggerInteraction.Ignore)
                        && o > 10f) { behindSpot = p; placed = true; }
                }
            if (placed)
            {
                // Turns the ship 90 degrees about y before the screenshot. This stage is logged
                // but never fails the run.
                motor.DevTeleport(new Vector3(behindSpot.x, 0f, behindSpot.z),
                    Quaternion.Euler(0f, 90f, 0f));
                yield return Snap($"{occ.name}_ship_behind", 1.6f);
                log.Append($"behind {occ.name} at ({behindSpot.x:0},{behindSpot.z:0}); ");
            }
            else log.Append($"no water spot behind {occ.name}; ");

            // Sail north through the middle of an island: the hull must never enter its land.
            var cc = cards.Find(ch => ch.name.EndsWith("ts10")) ?? cards[0];
            var cb = Bounds(cc);
            // Starts 40 m south of the island and sails to 40 m past its north edge, along the
            // card's x.
            motor.DevTeleport(new Vector3(cc.position.x, 0f, cb.min.z - 40f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(1.5f);
            motor.SailTo(new Vector3(cc.position.x, 0f, cb.max.z + 40f));
            int inside = 0, samples = 0;
            t = 0f;
            // Samples every 0.2 s for at most 25 s, which is about 125 samples. A sample counts
            // once if any non-trigger collider within 2 m of a point 1.5 m above the ship belongs
            // to the island's hierarchy.
            while (t < 25f)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                samples++;
                foreach (var c in Physics.OverlapSphere(ship.transform.position + Vector3.up * 1.5f,
                                                       2f,
                                                       ~0, QueryTriggerInteraction.Ignore))
                    if (c.transform.IsChildOf(cc)) { inside++; break; }
                // Stops early once the motor reports it is no longer sailing, but only after the
                // first two seconds.
                if (!motor.Sailing && t > 2f) break;
                t += 0.2f;
            }
            // The horizontal distance left to the target is only logged. A crossing that stops
            // short still passes if no sample touched land.
            float reach = Vector3.Distance(Flat(ship.transform.position),
                                           new Vector3(cc.position.x, 0f, cb.max.z + 40f));
            yield return Snap($"{cc.name}_after_crossing", 0.2f);
            log.Append($"crossing {cc.name}: {inside}/{samples} samples inside land, {reach:0} m from the far side; ");
            ok &= inside == 0;

            // Visit every other sea region and check that its card islands are live.
            if (SeaWorld.Active)
            {
                foreach (var reg in SeaWorld.Regions)
                {
                    // Region 1-1 is skipped. Each other region is entered by teleporting 560 m
                    // south of its offset.
                    if (reg.code == "1-1") continue;
                    motor.DevTeleport(reg.offset + new Vector3(0f, 0f, -560f), Quaternion.identity);
                    // Wait for the zone tracker to report the region.
                    t = 0f;
                    // Polls the zone tracker four times a second for up to 10 s, then allows 2 s
                    // more. A zone that never switches is noted in the log but does not fail the
                    // run.
                    while (SeaZoneTracker.Current != reg && t < 10f)
                    { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                    yield return new WaitForSecondsRealtime(2f);
                    log.Append(SeaZoneTracker.Current == reg ? "" : $"(zone still {SeaZoneTracker.Current?.code}) ");
                    var here = new List<Transform>();
                    // Collects every active card in the scene at this moment, not only those of
                    // this region.
                    foreach (var tr in FindObjectsByType<Transform>(FindObjectsInactive.Include))
                        if (tr.name.StartsWith("IslandCard_") && tr.gameObject.activeInHierarchy) here.Add(tr);
                    log.Append($"{reg.code}: {here.Count} islands");
                    foreach (var card in here)
                    {
                        // A card destroyed during the earlier waits compares equal to null in
                        // Unity and is skipped.
                        if (card == null) continue;
                        var b = Bounds(card);
                        motor.DevTeleport(new Vector3(card.position.x, 0f, b.min.z - 25f), Quaternion.identity);
                        yield return Snap($"{reg.code}_{card.name}", 2.2f);
                        // Substring(11) drops the 11-character "IslandCard_" prefix.
                        log.Append(" " + card.name.Substring(11));
                    }
                    log.Append("; ");
                    // A region with no active cards fails the run.
                    ok &= here.Count > 0;
                    // Region 5-2 must have a storm rig.
                    if (reg.code == "5-2")
                    {
                        var stormHere = FindAnyObjectByType<StormLightning>();
                        log.Append($"storm {stormHere != null}; ");
                        // Here a missing storm rig fails the run, unlike the earlier optional
                        // storm stage.
                        ok &= stormHere != null;
                        if (stormHere != null)
                        {
                            yield return Snap("5-2_storm_rain", 0.5f);
                            stormHere.DebugStrike();
                            yield return Snap("5-2_storm_strike_a", 0.03f);
                            yield return Snap("5-2_storm_strike_b", 0.1f);
                        }
                    }
                }
            }
            // This line is reached only when every stage has run.
            Write(ok, log.ToString());
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private static Bounds Bounds(Transform card)
        {
            // Starting from a zero-size box at the card's pivot means the result always contains
            // the pivot. With no boxes, the result is that single point.
            var b = new Bounds(card.position, Vector3.zero);
            foreach (var box in card.GetComponentsInChildren<BoxCollider>())
                b.Encapsulate(box.bounds);
            return b;
        }

        private IEnumerator Snap(string name, float wait)
        {
            // A wait of zero or less skips the delay.
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            // Moves the follow camera onto the ship right after a teleport, before the capture.
            ShipCameraFollow.Instance?.SnapToShip();
            // The capture is taken after the frame finishes rendering. The extra frame afterwards
            // comes before the caller moves the ship again.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Builds one-line JSON with a UTC timestamp, the pass flag and the accumulated log.
            string json = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "island_card_result.json"), json);
            Debug.Log("[SeeFight3D] Island card probe " + json);
            // Ends the test once the result file is written.
            Application.Quit();
        }
    }
}
