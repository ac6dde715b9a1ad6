/*
 * Runs an in-game walkthrough of the Jolly Roger Day event when the game starts outside batch mode
 * with a --jolly-test output directory, attaching itself once the Ocean scene loads. It waits for
 * the local ship, switches the event on and off by dropping command files into the server's inbox,
 * and acts through developer hooks on the ship's components: teleports, item grants, forced hits
 * and shop buys. Each stage waits in real time, checks what it can observe, ANDs the result into
 * one pass flag, appends a note to a shared log and takes a screenshot. The stages depend on their
 * order, because later ones use keys, chests and the ship position that earlier ones leave behind.
 * At the end it writes one JSON file with the time, the pass flag and the log, then quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Events
{
    /// <summary>End to end probe of the Jolly Roger Day (--jolly-test): the day
    /// card, Lion Chests afloat (without a key the chest stays), Freedom fought
    /// and sunk with its loot and the Last Shot design, Freedom II broken and
    /// boarded, the wreck and the event quests, Lion Keys bought at the shop and
    /// chests opened from the hold and afloat, and everything gone when the day
    /// ends. One line of JSON and screenshots.</summary>
    public sealed class JollyRogerDayProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory taken from the --jolly-test value. Init assigns it right after
        /// AddComponent, and Start only runs on a later frame, so it is set before Start reads it.
        /// </summary>
        string _dir;
        /// <summary>
        /// Notes joined by "; ". The failure messages for a missing ship or a missing Freedom also
        /// write the log gathered so far.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// Runs once after the first scene has loaded, and only registers a sceneLoaded handler;
        /// the probe itself is attached when a scene named Ocean loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Headless batch runs and runs without the flag never subscribe, so the probe cannot
            // appear in them.
            if (Application.isBatchMode || ProfileArgs.Get("--jolly-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The lookup keeps a single probe alive if Ocean loads again.
                if (s.name == "Ocean" && FindAnyObjectByType<JollyRogerDayProbe>() == null)
                    new GameObject("JollyRogerDayProbe").AddComponent<JollyRogerDayProbe>()._dir
                        = ProfileArgs.Get("--jolly-test");
            };
        }

        /// <summary>
        /// Each command goes in its own file holding one newline-terminated line. The file name
        /// carries the UTC time down to milliseconds, so commands sent seconds apart stay separate.
        /// </summary>
        static void Inbox(string line)
        {
            // The server's event inbox (the one EventManager reads), which this probe drives by
            // dropping command files.
            var dir = Path.Combine(EventManager.ServerDir(), "data", "events", "inbox");
            // Creates the inbox folder if it is missing; does nothing when it already exists.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir,
                $"jolly_probe_{DateTime.UtcNow:HHmmssfff}.cmd"), line + "\n");
        }

        IEnumerator Start()
        {
            // Created up front so that Snap and Write can write into it.
            Directory.CreateDirectory(_dir);
            // The own ship, not merely a transform.
            GameObject ship = null;
            float t = 0;
            // Polls once per frame for up to 90 seconds, using unscaled time so a changed
            // timescale does not stretch or shrink the wait.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            // Each component is fetched once, and every later stage assumes it is present on the
            // ship.
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            // A failed check clears this flag, but the run goes on. It stops early only when there
            // is no ship or no Freedom.
            bool ok = true;

            // ------------------------------------------------------ the day card
            Inbox("jolly on 1-1");
            t = 0;
            // Polls every 0.25 s, counting the time in fixed steps, for up to 15 s until the HUD
            // shows this event's notice.
            while (t < 15 && (EventHud.LastNotice == null || EventHud.LastNotice.eventId != "jolly_roger_day"))
            {
                yield return new WaitForSecondsRealtime(0.25f);
                t += 0.25f;
            }
            bool day = EventHud.LastNotice != null && EventHud.LastNotice.eventId == "jolly_roger_day";
            ok &= day;
            // The notice's zone text is what TryCell later parses to find the boss cells.
            Note($"day card {day}: '{EventHud.LastNotice?.zone}'");
            yield return new WaitForSecondsRealtime(3f);
            yield return Snap("01_day_card");

            // ---------------- Lion Chests float through the sea while the day lasts
            var spot0 = NearestChest(ship.transform.position);
            // Counts every Lion Chest in the live table, on any map this client hears, not only
            // near the ship.
            int chestsAfloat = SeaGlitters.Live.Values.Count(g => g.kind == (byte)GlitterKind.LionChest);
            bool keptWithoutKey = false;
            // The no-key check runs only if a chest exists and the hold has no key. Otherwise
            // keptWithoutKey stays false and this stage fails.
            if (spot0 != null && lo.Count(LoadoutCatalog.IndexOf("lion_key")) == 0)
            {
                // A chest next to us, no key: the chest stays.
                motor.DevTeleport(new Vector3(spot0.x + 16f, 0, spot0.z), Quaternion.LookRotation(Vector3.left));
                yield return new WaitForSecondsRealtime(3f);
                yield return Snap("01b_lion_chest_afloat");
                // Then sits right on the chest. If its id is still live 2.5 s later, it was not
                // taken.
                motor.DevTeleport(new Vector3(spot0.x, 0, spot0.z), Quaternion.identity);
                yield return new WaitForSecondsRealtime(2.5f);
                keptWithoutKey = SeaGlitters.Live.ContainsKey(spot0.id);
            }
            // Needs at least 25 chests afloat and the chest kept.
            ok &= chestsAfloat >= 25 && keptWithoutKey;
            Note($"Lion Chests afloat {chestsAfloat} (1-1 and the other maps this client hears), no key: the chest stays {keptWithoutKey}");

            // ------------------------------------------------- find Freedom
            var freedom = Find("jr_freedom");
            // If no Freedom is alive nearby, jumps to the cell named on the day card, then polls
            // every 0.5 s for up to 10 s.
            if (freedom == null && TryCell(EventHud.LastNotice?.zone, "Freedom", out var seat))
                motor.DevTeleport(seat, Quaternion.identity);
            t = 0;
            while (t < 10) { if (freedom != null) break; yield return new WaitForSecondsRealtime(0.5f); freedom = Find("jr_freedom"); t += 0.5f; }
            if (freedom == null) { Write(false, _log + "no Freedom in 1-1"); yield break; }
            // Stock the hold with Flares, then load them.
            cp.DevGiveItem("flare", 400);
            yield return new WaitForSecondsRealtime(2.6f);
            lo.Use(LoadoutCatalog.IndexOf("flare"));
            yield return new WaitForSecondsRealtime(0.6f);
            // Stand off, held, fixed zoom.
            Park(ship, motor, freedom, 30f);
            yield return new WaitForSecondsRealtime(1.5f);
            // The null-conditional skips the zoom when there is no camera follow.
            ShipCameraFollow.Instance?.SetZoom(1);
            motor.Stop();
            tg.SetManual(freedom);
            float f0 = freedom.Hp;
            int volleys = 0;
            // Fires up to 8 volleys, each about 2.5 s apart, and stops at the first one that takes
            // more than 0.5 hull points off.
            while (volleys < 8 && freedom.Hp >= f0 - 0.5f)
            {
                bat.Fire();
                if (volleys == 0)
                {
                    // Mid flight, visible.
                    yield return new WaitForSecondsRealtime(0.35f);
                    yield return Snap("02a_volley_in_flight");
                    yield return new WaitForSecondsRealtime(2.15f);
                }
                else
                    yield return new WaitForSecondsRealtime(2.5f);
                volleys++;
            }
            bool hurt = freedom.Hp < f0 - 0.5f;
            ok &= hurt;
            Note($"Freedom {freedom.MaxHp:0} hull, Flare volleys: {f0 - freedom.Hp:0} damage -> {hurt}");
            yield return Snap("02_freedom_fight");

            // --------------------------------------------------- sink Freedom
            long cr0 = cp.Crystals, pe0 = cp.Pearls;
            int chest = LoadoutCatalog.IndexOf("lion_chest"), c0 = lo.Count(chest);
            // A leave value of 0 makes HitDown sink the ship outright.
            yield return HitDown(cp, "jr_freedom", freedom, 0f);
            yield return new WaitForSecondsRealtime(3f);
            bool sunk = cp.Crystals > cr0 && cp.Pearls > pe0
                     && lo.Count(chest) > c0;   // every event ship drops a chest
            ok &= sunk;
            Note($"Freedom sunk: crystals {cr0} -> {cp.Crystals}, pearls {pe0} -> {cp.Pearls}, " +
                 $"Lion Chests {c0} -> {lo.Count(chest)} -> {sunk}");

            // Wait for the prize hull design.
            t = 0;
            // Waits up to 5 s for the prize design to become the sailing design.
            while (cp.Design != "ev_unity" && t < 5f) { yield return null; t += Time.unscaledDeltaTime; }
            string ann = EventHud.LastAnnouncement;
            // Also requires the announcement text and a gain of at least 249999 pearls since the
            // baseline.
            bool won = cp.Design == "ev_unity"
                    && ann.Contains("wins the Unity") && cp.Pearls - pe0 >= 249999;
            ok &= won;
            Note($"Last Shot design: sailing '{cp.Design}', announced '{ann}' -> {won}");
            yield return new WaitForSecondsRealtime(2f);
            yield return Snap("02b_design_won");

            // --------------------------------------------------- Freedom II
            var f2 = Find("jr_freedom2");
            // Uses the same card fallback as Freedom. The label must be followed directly by " 1-1
            // · ", so "Freedom" and "Freedom II" do not match each other.
            if (f2 == null && TryCell(EventHud.LastNotice?.zone, "Freedom II", out seat))
            {
                // Sail to the card's own cell.
                motor.DevTeleport(seat, Quaternion.identity);
                t = 0; while (t < 6) { if (f2 != null) break; yield return new WaitForSecondsRealtime(0.5f); f2 = Find("jr_freedom2"); t += 0.5f; }
                Note($"Freedom II found from the card's cell: {f2 != null}");
            }
            if (f2 != null)
            {
                // Break its hull down to 8%, then board: won or repelled both pass.
                yield return HitDown(cp, "jr_freedom2", f2, f2.MaxHp * 0.08f);
                yield return new WaitForSecondsRealtime(2f);
                // Parks closer, at 16 m, for the boarding.
                Park(ship, motor, f2, 16f);
                yield return new WaitForSecondsRealtime(1.5f);
                motor.Stop();
                tg.SetManual(f2);
                yield return Snap("03_freedom2");
                long crB = cp.Crystals;
                lo.Board();
                yield return new WaitForSecondsRealtime(2f);
                // A win is judged only by a gain in crystals; a repelled boarding does not touch
                // ok.
                bool won2 = cp.Crystals > crB;
                Note("Freedom II boarded: " + (won2 ? "won (+crystals, Commonwealth Officer)" : "repelled (no prize: allowed)"));
                // Sink it too.
                if (f2 != null) yield return HitDown(cp, "jr_freedom2", f2, 0f);
                yield return new WaitForSecondsRealtime(2.5f);
            }
            else { ok = false; Note("no Freedom II in 1-1"); }

            // ------------------------------------------------------ the wreck
            var wreck = Find("jr_shipwreck");
            if (wreck == null)
            {
                // Search the 3 x 3 cells around the home region's centre.
                var reg = SeaWorld.Get("emerald");
                // Searches a 3 x 3 grid spaced 300 m apart: at most nine jumps of 3 s each, ending
                // early once the wreck is found. Without the region, the grid centres on the world
                // origin.
                for (int gx = -1; gx <= 1 && wreck == null; gx++)
                    for (int gz = -1; gz <= 1 && wreck == null; gz++)
                    {
                        motor.DevTeleport((reg != null ? reg.offset : Vector3.zero) + new Vector3(gx * 300f, 0, gz * 300f),
                            Quaternion.identity);
                        yield return new WaitForSecondsRealtime(3f);
                        wreck = Find("jr_shipwreck");
                    }
            }
            if (wreck != null)
            {
                Park(ship, motor, wreck, 22f);
                yield return new WaitForSecondsRealtime(1.5f);
                motor.Stop();
                yield return Snap("04_wreck");
                // Sink it point blank and count what it leaves.
                int flare = LoadoutCatalog.IndexOf("flare"), fl = lo.Count(flare);
                int shell = LoadoutCatalog.IndexOf("scatter_charge"), sh = lo.Count(shell);
                long crB = cp.Crystals;
                int ch0 = lo.Count(chest);
                // A single hit of 1000 is all the wreck gets.
                cp.DevHitNearest("jr_shipwreck", 1000f);
                yield return new WaitForSecondsRealtime(2.5f);
                bool loot = lo.Count(flare) > fl || cp.Crystals > crB || lo.Count(shell) > sh
                         || lo.Count(chest) > ch0;   // a prize wreck's own cargo
                var q = cp.QuestStateNow;
                // Index 1 holds Salvage Rights and index 0 holds Freedom's Wake. The note prints
                // -1 when an entry is missing.
                bool prog = q.jrOn && q.jrProgress != null && q.jrProgress.Length > 1
                            && q.jrProgress[1] >= 1;   // Salvage Rights at least 1
                ok &= loot && prog;
                Note($"wreck sunk: loot {loot}, Salvage Rights {(q.jrProgress != null && q.jrProgress.Length > 1 ? q.jrProgress[1] : -1)}/3, " +
                     $"Freedom's Wake {(q.jrProgress != null && q.jrProgress.Length > 0 ? q.jrProgress[0] : -1)}/25000 -> {loot && prog}");
            }
            else { ok = false; Note("no wreck in 1-1"); }

            yield return Snap("05_quest_tracker");

            // Two Lion Keys from the shop; one opens a chest in the hold.
            int key = LoadoutCatalog.IndexOf("lion_key");
            int k0 = lo.Count(key);
            t = 0;
            // Asks to buy 2 keys every 3 s for up to 30 s, until the count reaches k0 + 2.
            while (t < 30 && lo.Count(key) < k0 + 2)
            {
                cp.Shop(CaptainProfile.ShopOp.BuyItem, "lion_key", 0, 2);
                yield return new WaitForSecondsRealtime(3f);
                t += 3f;
            }
            // Requires exactly two more keys, so any extra purchase that lands later makes this
            // false.
            bool bought = lo.Count(key) == k0 + 2;
            int chBefore = lo.Count(chest);
            lo.Use(chest);
            yield return new WaitForSecondsRealtime(2f);
            // Opening from the hold must spend exactly one chest and one key.
            bool opened = lo.Count(chest) == chBefore - 1 && lo.Count(key) == k0 + 1;
            ok &= bought && opened;
            Note($"Black Market Lion Keys {k0} -> {k0 + 2} ({bought}); Lion Chest opened {opened} " +
                 $"(chests {chBefore} -> {lo.Count(chest)}, keys -> {lo.Count(key)})");
            yield return Snap("06_chest_opened");

            // ------------------------------- a floating Lion Chest, with a key
            spot0 = NearestChest(ship.transform.position);
            int keys0 = lo.Count(key);
            bool fopened = false;
            if (spot0 != null && keys0 > 0)
            {
                motor.DevTeleport(new Vector3(spot0.x, 0, spot0.z), Quaternion.identity);
                t = 0;
                // Waits up to 4 s for the chest to leave the live table, then 1 s more for the key
                // count to update.
                while (t < 4 && SeaGlitters.Live.ContainsKey(spot0.id)) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
                yield return new WaitForSecondsRealtime(1f);
                fopened = !SeaGlitters.Live.ContainsKey(spot0.id) && lo.Count(key) == keys0 - 1;
            }
            ok &= fopened;
            Note($"floating Lion Chest opened with a key {fopened} (keys {keys0} -> {lo.Count(key)})");
            yield return Snap("06b_floating_chest_opened");

            // -------------------------------------------------- the evening off
            int keysHeld = lo.Count(key);
            Inbox("jolly off");
            yield return new WaitForSecondsRealtime(4f);
            // Find returns only hulls that are not sunk, so null means no living event ship or
            // wreck is left.
            bool gone = Find("jr_freedom2") == null && Find("jr_shipwreck") == null;
            bool chestsGone = !SeaGlitters.Live.Values.Any(g => g.kind == (byte)GlitterKind.LionChest);
            bool questsGone = !cp.QuestStateNow.jrOn;
            // Keys stay with the player after the day ends, so the count held before must remain.
            ok &= gone && chestsGone && questsGone && lo.Count(key) == keysHeld;  // keys are the player's items
            Note($"day over: event ships and wrecks gone {gone}, Lion Chests gone {chestsGone}, " +
                 $"event quests closed {questsGone}, Lion Keys kept {lo.Count(key)}");
            yield return Snap("07_day_over");
            // Sent after the checks so the closing stage sees the forced "off" state.
            Inbox("jolly auto");  // back to the daily rolls for the live world
            // Write also quits the application, so nothing runs after this.
            Write(ok, _log.ToString());
        }

        // The card's cell label, e.g. 'Freedom 1-1 · 07 BC': a 30 x 30 grid over
        // the home region, a two-digit column from the west, a two-letter row
        // from the north.
        static bool TryCell(string zone, string label, out Vector3 at)
        {
            // Example: "Freedom 1-1 · 07 BC" gives col 7 and row ('B'-'A')*26 + ('C'-'A') = 28.
            // Cells are 40 m, so x = -600 + 7.5*40 = -300 and z = 600 - 28.5*40 = -540, both
            // relative to the region offset.
            at = default;
            if (string.IsNullOrEmpty(zone)) return false;
            // The 7 in the Substring call below is the length of " 1-1 · ", which follows the
            // label.
            int at0 = zone.IndexOf(label + " 1-1 · ", StringComparison.Ordinal);
            if (at0 < 0) return false;
            string tail = zone.Substring(at0 + label.Length + 7).Trim();
            // Needs two digits, a space and two letters, at least 5 characters.
            if (tail.Length < 5 || !int.TryParse(tail.Substring(0, 2), out int col)) return false;
            // The two letters read as base 26, with AA = 0; only tail[3] and tail[4] are used.
            int row = (tail[3] - 'A') * 26 + (tail[4] - 'A');
            const float half = 600f;
            float cell = 2 * half / 30f;
            var reg = SeaWorld.Get("emerald");
            // Aims at the cell's centre. Columns grow eastward from x = -600, rows grow southward
            // from z = +600.
            at = (reg != null ? reg.offset : Vector3.zero) + new Vector3(
                -half + (col + 0.5f) * cell, 0, half - (row + 0.5f) * cell);
            return true;
        }

        /// <summary>
        /// Each hit deals the hull above 'leave'. When sinking it adds 10 to overshoot, capped at
        /// 100000: Hp 3000 with leave 400 gives 2600. Hits land 0.5 s apart, at most 16 times, and
        /// stop when the hull is destroyed or within 0.5 of leave. The hit goes to the nearest ship
        /// of the type, not necessarily h.
        /// </summary>
        static IEnumerator HitDown(CaptainProfile cp, string typeId, ShipHullHealth h, float leave)
        {
            // Hit the nearest of the type until its hull is down to 'leave', 16 hits at most.
            for (int i = 0; i < 16 && h != null && h.Hp > leave + 0.5f; i++)
            {
                cp.DevHitNearest(typeId, Mathf.Min(100000f, h.Hp - leave + (leave <= 0 ? 10f : 0)));
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        static GlitterSpot NearestChest(Vector3 from)
        {
            // Returns null when no spot of kind 5 lies in the current map; otherwise the one at
            // the smallest squared horizontal distance.
            GlitterSpot best = null;
            float bd = float.MaxValue;
            foreach (var g in SeaGlitters.Live.Values)
            {
                if (g.kind != 5 || !MapIsolation.InCurrentMap(new Vector3(g.x, 0, g.z))) continue;
                float d = (new Vector2(g.x, g.z) - new Vector2(from.x, from.z)).sqrMagnitude;
                if (d < bd) { bd = d; best = g; }
            }
            return best;
        }

        // Alive, by npc type: nearest first.
        static ShipHullHealth Find(string typeId)
        {
            // Without a local ship, every distance sorts as 0, so the first match found is
            // returned.
            var me = MapRuntime.LocalShip();
            return FindObjectsByType<ShipHullHealth>()
                .Where(h => h != null && !h.IsSunk
                            && h.GetComponent<NpcIdentity>()?.Type?.id == typeId)
                .OrderBy(h => me == null ? 0
                    : (h.transform.position - me.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        // Park our hull ~dist m off the target, broadside on.
        static void Park(GameObject ship, ShipMotor motor, ShipHullHealth target, float dist)
        {
            // Flattened to the horizontal. When the ship is within 1 m of the target, Vector3.back
            // is used so normalizing never gets a zero vector.
            var away = ship.transform.position - target.transform.position;
            away.y = 0;
            if (away.sqrMagnitude < 1f) away = Vector3.back;
            var at = target.transform.position + away.normalized * dist;
            // Up crossed with the away direction faces along the hull's side, putting the
            // broadside toward the target.
            motor.DevTeleport(at, Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.normalized)));
        }

        void Note(string s)
        {
            _log.Append(s).Append("; ");
            Debug.Log("[SeeFight3D] JollyRogerDayProbe " + s);
        }

        IEnumerator Snap(string name)
        {
            // Waits for the end of the frame so the capture shows the fully rendered frame, then
            // waits one more frame before handing back.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            // Backslashes and double quotes are swapped out so the log can sit inside a JSON
            // string without escaping.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "jolly_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"," +
                $"\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Jolly Roger Day probe ok=" + ok + " " + log);
            Application.Quit();
        }
    }
}
