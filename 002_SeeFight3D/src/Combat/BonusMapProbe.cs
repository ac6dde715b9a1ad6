/*
 * Runs an in-game bonus-map test, but only when the game is launched with --bonus-test outside
 * batch mode. Start works through eight steps in order: give a map, use it, inspect the instance,
 * wait for the first wave, clear waves, leave, resume, then sink and respawn. Later steps rely on
 * state left by earlier ones; for example, the resume check expects the wave index that step 6
 * reached. Each step ANDs its check into ok and appends a Note. Write saves the joined notes as
 * bonus_result.json beside the screenshots and quits.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Bonus maps, driven by the real game with its own teleports as the only shortcut.
    /// A map is given and used. The ship sails into its instance. The first wave comes
    /// to the captain. Cleared waves pay gold and pearls. Leaving brings the ship back
    /// where it left. Using the map again resumes at the same wave. Sinking in the
    /// arena pauses the run and respawns the ship at home.
    /// </summary>
    public sealed class BonusMapProbe : MonoBehaviour
    {
        /// <summary>
        /// Set by Init right after AddComponent, which happens before Start runs.
        /// </summary>
        string _dir;
        /// <summary>
        /// Collects every Note, separated by "; ", for the final JSON log.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || SeeFight3D.Net.Profiles.ProfileArgs.Get("--bonus-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean" || FindAnyObjectByType<BonusMapProbe>() != null) return;
                var p = new GameObject("BonusMapProbe").AddComponent<BonusMapProbe>();
                p._dir = ProfileArgs.Get("--bonus-test");
            };
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Waits up to 90 s of unscaled time for the local ship.
            while (MapRuntime.LocalShip() == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var motor = ship.GetComponent<ShipMotor>();
            bool ok = true;

            // The map under test: the one named by --bonus-map, or item 11.
            int map = int.TryParse(ProfileArgs.Get("--bonus-map"), out var id) && BonusMaps.ByItem(id) != null ? id : 11;
            var bd = BonusMaps.ByItem(map);
            var world = BonusMaps.MapOf(bd);
            var home = SeaWorld.Get("emerald");
            motor.DevTeleport((home != null ? home.offset : Vector3.zero) + new Vector3(200f, 0f, 120f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(3f);
            // Stops the ship after the teleport so drift does not disturb the later position
            // checks.
            motor.Stop();

            // 1. A map in the hold.
            cp.DevGiveItem(bd.Id, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            bool received = lo.Count(map) >= 1;
            ok &= received;
            Note($"{bd.Name} maps in the hold {lo.Count(map)}");

            // 2. Using the map starts the countdown, then the ship sails into the instance.
            var from = ship.transform.position;
            lo.Use(map);
            yield return new WaitForSecondsRealtime(1.5f);
            // Read 1.5 s after Use, while the countdown should still be running.
            bool counting = lo.BonusCountdownKind == 1;
            yield return Snap("01_countdown", 0.2f);
            t = 0f;
            // A non-zero BonusMapItem marks the ship as inside the instance; this polls every 0.1
            // s for up to 20 s.
            while (t < 20f && lo.BonusMapItem == 0) { yield return new WaitForSecondsRealtime(0.1f); t += 0.1f; }
            yield return Snap("01b_sailing_screen", 0.45f);
            yield return new WaitForSecondsRealtime(2.5f);
            bool centred = Centred(ship);
            ok &= centred;
            Note($"camera on the ship after sailing in: {centred}");

            // 3. Inside, the zone is the bonus map's own, with its copied content and islands.
            var zone = SeaWorld.ZoneAt(ship.transform.position);
            bool shadow = zone != null && zone.bonus;
            int stones = 0;
            string bonusName = null;
            UnityEngine.Transform island = null;
            // Scans scene roots whose names start with BonusContent_. The last match gives the
            // copy's name, IslandCard_ children are counted across all matches, and the first one
            // found becomes the island to look at.
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!root.name.StartsWith("BonusContent_")) continue;
                bonusName = root.name;
                foreach (var t2 in root.GetComponentsInChildren<Transform>())
                    if (t2.name.StartsWith("IslandCard_")) { stones++; if (island == null) island = t2; }
            }
            // Passes only when a content copy exists and the zone's definition is the very object
            // that BonusMaps.MapOf returned.
            bool fogged = bonusName != null && zone != null && world != null && zone.def == world;
            Note($"instance: slot {lo.BonusSlot} ({zone?.code}), copy {bonusName}, {stones} islands, zone '{zone?.def.displayName}' fx {zone?.def.ambientFx} -> {fogged}");
            ok &= fogged;
            // Needs the countdown seen, the used map active, wave index 0, at least two ships, the
            // map consumed from the hold and a bonus zone. Notes print the wave index plus one.
            bool entered = counting && lo.BonusMapItem == map && lo.BonusWave == 0 && lo.BonusLeft >= 2 && lo.Count(map) == 0 && shadow;
            ok &= entered;
            Note($"entered: countdown {counting}, map {lo.BonusMapItem}, wave {lo.BonusWave + 1}, ships {lo.BonusLeft}, maps left {lo.Count(map)}, ship in {zone?.code} ({zone?.Label}) -> {entered}");
            yield return Snap("02_wave_1", 1.5f);

            // A look at the islands from a little way off, then back to the centre.
            if (island != null)
            {
                var centre = ship.transform.position;
                // Flattening the direction keeps the view level. The ship is placed 190 m short of
                // the island, facing it; an island 500 m east of centre puts the ship 310 m east.
                var at = island.position - centre;
                at.y = 0f;
                motor.DevTeleport(island.position - at.normalized * 190f, Quaternion.LookRotation(at.normalized));
                yield return Snap("02b_islands", 2.5f);
                motor.DevTeleport(centre, Quaternion.identity);
                yield return new WaitForSecondsRealtime(1.5f);
                motor.Stop();
            }

            // 4. The wave sails to the captain.
            float closest = float.MaxValue, t0 = Time.unscaledTime;
            // Every 0.5 s for up to 60 s, finds the flat distance to the nearest afloat hull
            // carrying NpcIdentity, resetting closest on each pass.
            while (Time.unscaledTime - t0 < 60f)
            {
                closest = float.MaxValue;
                foreach (var h in FindObjectsByType<ShipHullHealth>())
                    if (h != null && !h.IsSunk && h.GetComponent<NpcIdentity>() != null)
                        closest = Mathf.Min(closest, Vector3.Distance(Flat(h.transform.position), Flat(ship.transform.position)));
                if (closest < 110f) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // If no such hull is ever found, closest stays at float.MaxValue and the step fails.
            bool arrived = closest < 110f;
            ok &= arrived;
            Note($"the wave came to the captain: nearest {closest:0} m after {Time.unscaledTime - t0:0} s -> {arrived}");
            yield return Snap("02c_wave_closing", 2f);

            // 5. The wave cleared: gold and pearls banked and the next wave under way.
            long g0 = cp.Gold, p0 = cp.Pearls;
            lo.DevBonusClearWave();
            // Waits up to 12 s for the wave index to reach 1, then 5.5 s more for rewards and the
            // next wave.
            t = 0f; while (t < 12f && lo.BonusWave < 1) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            yield return new WaitForSecondsRealtime(5.5f);
            bool next = lo.BonusWave == 1 && cp.Gold > g0 && cp.Pearls > p0 && lo.BonusLeft >= 2;
            ok &= next;
            Note($"wave 1 cleared: gold +{cp.Gold - g0:N0}, pearls +{cp.Pearls - p0:N0}, now wave {lo.BonusWave + 1} with {lo.BonusLeft} ships -> {next}");
            yield return Snap("03_wave_2", 0.5f);

            // 6. One more wave cleared, then leave: back where the ship left from.
            lo.DevBonusClearWave();
            t = 0f; while (t < 10f && lo.BonusWave < 2) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            yield return new WaitForSecondsRealtime(2.5f);
            // Leaving is issued once wave index 2 is reached or 10 s pass; the ship counts as home
            // when BonusMapItem returns to 0.
            lo.LeaveBonus();
            t = 0f; while (t < 20f && lo.BonusMapItem != 0) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            yield return new WaitForSecondsRealtime(2.5f);
            bool leftCentred = Centred(ship);
            ok &= leftCentred;
            Note($"camera on the ship after sailing home: {leftCentred}");
            // Horizontal distance only, so a change in height does not count against the 25 m
            // limit.
            float drift = Vector3.Distance(Flat(ship.transform.position), Flat(from));
            var back = SeaWorld.ZoneAt(ship.transform.position);
            bool cleared = lo.BonusMapItem == 0 && drift < 25f && back != null && !back.bonus;
            ok &= cleared;
            Note($"left: back in {back?.code}, {drift:0} m from the spot it left -> {cleared}");
            yield return Snap("04_back_home", 0.5f);

            // 7. Using the map again resumes at the wave it left on, without taking a map.
            yield return new WaitForSecondsRealtime(1f);
            // The hold is empty by now, so success shows a resume rather than a fresh start; it
            // expects wave index 2, shown as wave 3.
            lo.Use(map);
            t = 0f; while (t < 20f && lo.BonusMapItem == 0) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            yield return new WaitForSecondsRealtime(1.5f);
            bool resumed = lo.BonusMapItem == map && lo.BonusWave == 2 && SeaWorld.InArena(ship.transform.position);
            ok &= resumed;
            Note($"resumed without a map: map {lo.BonusMapItem}, wave {lo.BonusWave + 1} (expect 3), in the arena {SeaWorld.InArena(ship.transform.position)} -> {resumed}");
            yield return Snap("05_resumed", 0.5f);

            // 8. Sinking in the arena pauses the run and the ship respawns in its home sea.
            ship.GetComponent<ShipHullHealth>().DevSinkSelfServerRpc();
            t = 0f; while (t < 10f && lo.BonusMapItem != 0) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            yield return new WaitForSecondsRealtime(4f);
            // Respawn is requested explicitly after 4 s; the check then compares the new zone's
            // code with the emerald zone's.
            ship.GetComponent<ShipHullHealth>().RespawnAtSeaServerRpc();
            yield return new WaitForSecondsRealtime(3f);
            var home2 = SeaWorld.ZoneAt(ship.transform.position);
            bool respawn = lo.BonusMapItem == 0 && home2 != null && !home2.bonus && home2.code == home?.code;
            ok &= respawn;
            Note($"sunk in the arena: run paused {lo.BonusMapItem == 0}, respawned in {home2?.code} (expect {home?.code}) -> {respawn}");
            yield return new WaitForSecondsRealtime(2f);
            Write(ok, _log.ToString());
        }

        /// <summary>
        /// Drops height so distances are measured on the sea plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        static bool Centred(GameObject ship)
        {
            var cam = Camera.main;
            if (cam == null || ship == null) return false;
            var vp = cam.WorldToViewportPoint(ship.transform.position);
            // True when the ship is in front of the camera and within the middle 40% across and
            // middle 50% up. Viewport point (0.5, 0.5, 10) passes; (0.8, 0.5, 10) fails.
            return vp.z > 0f && vp.x > 0.3f && vp.x < 0.7f && vp.y > 0.25f && vp.y < 0.75f;
        }

        void Note(string s)
        {
            _log.Append(s).Append("; ");
            Debug.Log("[SeeFight3D] BonusMapProbe " + s);
        }

        IEnumerator Snap(string name, float wait)
        {
            // Same capture sequence as the boarding probe: optional wait, end of frame, capture,
            // one more frame.
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // Turns backslashes into slashes and double quotes into single quotes so the log fits
            // inside the JSON string; a\b becomes a/b.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "bonus_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Bonus probe ok=" + ok + " " + log);
            // Quitting right after the write ends the test run.
            Application.Quit();
        }
    }
}
