/*
 * Runs one scripted in-game check per launch when the game is started with an --escape-probe
 * directory, then writes one pass/fail result file and quits. A static hook that runs after scene
 * load creates a persistent object holding that directory. Its Start coroutine waits for the local
 * ship, applies an optional render scale, then tests the other command-line flags in a fixed order
 * and runs only the first branch whose flag and arguments are present. With none of those flags,
 * it runs the 5-2 stealth, lantern and teleport sequence. The branches drive the ship, profile and
 * UI through timed waits, save screenshots through Shot, and report through Finish.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Ships;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Escape and item-transport probe, started with:
    ///   --escape-probe &lt;dir&gt;
    /// Walks to 5-2 and checks that the ship is hit while visible, the tortuga hides it, the admin lantern
    /// is refused for a guest, and the chart teleport lands in 5-1 more than 500 m away.
    /// Further flags run their own checks instead and write the same result file.
    /// </summary>
    public sealed class EscapeItemsProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory for screenshots and the result file. FromCommandLine assigns it right
        /// after AddComponent returns, and Unity calls Start only later, so Start always sees it
        /// set.
        /// </summary>
        private string _dir;

        /// <summary>
        /// Runs once after the first scene has loaded. It does nothing in batch mode, when the flag
        /// has no value after it, or when a probe object already exists, so one process never runs
        /// two probes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--escape-probe");
            // Example: with arguments "game --escape-probe out", i is 1 and i + 1 = 2 < 3, so
            // "out" is taken. If the flag is the last argument, i + 1 equals Length and the method
            // returns.
            if (i < 0 || i + 1 >= args.Length || FindAnyObjectByType<EscapeItemsProbe>() != null) return;
            var c = new GameObject("EscapeItemsProbe");
            // The object must survive scene changes, or the coroutine below would stop midway
            // through a teleport or a login.
            DontDestroyOnLoad(c);
            c.AddComponent<EscapeItemsProbe>()._dir = args[i + 1];
        }

        /// <summary>
        /// Coroutine entry point. Every check shares the ship lookup and component fetch at the
        /// top, then leaves with yield break after its own Finish call.
        /// </summary>
        private IEnumerator Start()
        {
            // Creates the folder if it is missing, and does nothing if it already exists.
            Directory.CreateDirectory(_dir);
            var log = new StringBuilder();
            float deadline = 0f;
            // Polls every frame for up to 60 seconds of real time. Unscaled delta is used so that
            // a paused time scale cannot stall the wait, although the later WaitForSeconds calls
            // do follow scaled time.
            while (MapRuntime.LocalShip() == null && deadline < 60f) { yield return null; deadline += Time.unscaledDeltaTime; }
            GameObject ship = MapRuntime.LocalShip();
            if (ship == null) { Finish(false, "no ship"); yield break; }
            // Lets the freshly spawned ship settle before any check starts.
            yield return new WaitForSeconds(3f);

            int rs = Array.IndexOf(Environment.GetCommandLineArgs(), "--render-scale");
            // The scale is parsed with the invariant culture, so "0.5" is read the same way on
            // every system locale. A missing or unparseable value leaves the rendering settings
            // untouched.
            if (rs >= 0 && rs + 1 < Environment.GetCommandLineArgs().Length &&
                float.TryParse(Environment.GetCommandLineArgs()[rs + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float renderScale))
            {
                UI.Settings.GameSettings.RenderScale = renderScale;
                UI.Settings.GameSettings.ApplyRendering();
            }

            // Components are fetched once and reused by every branch. Only the loadout is checked
            // for null below.
            ShipMotor motor = ship.GetComponent<ShipMotor>();
            ShipHullHealth hull = ship.GetComponent<ShipHullHealth>();
            ShipLoadout lo = ship.GetComponent<ShipLoadout>();
            var cam = CameraFx.ShipCameraFollow.Instance;
            SeaWorld.Region r52 = null;
            // If several regions share the code, the last match wins.
            foreach (SeaWorld.Region r in SeaWorld.Regions) if (r.code == "5-2") r52 = r;
            if (r52 == null || lo == null) { Finish(false, "no 5-2 / loadout"); yield break; }
            // Running verdict for the crew check and the default sequence, which narrow it with &=
            // as each step passes or fails.
            bool ok = true;

            // Design check: equip the given design, then its visual must be on the ship.
            int di = Array.IndexOf(Environment.GetCommandLineArgs(), "--design-check");
            // Takes the design id from the next argument, then checks it against both the profile
            // snapshot and the ship's object tree.
            if (di >= 0)
            {
                string did = Environment.GetCommandLineArgs()[di + 1];
                var cp = Net.Profiles.CaptainProfile.Local;
                // The wait of 4 seconds is for the equip request, and the later 1.5 seconds is for
                // the snapshot reply. If the reply arrives later, LastSnapshot is still old or
                // null and the check fails.
                cp.Shop(Net.Profiles.CaptainProfile.ShopOp.EquipDesign, did, 0, 1);
                yield return new WaitForSeconds(4f);
                cp.RequestSnapshot();
                yield return new WaitForSeconds(1.5f);
                Net.Profiles.ProfileData sd = Net.Profiles.CaptainProfile.LastSnapshot;
                // Search the whole subtree for the design's visual.
                bool vis = false;
                // The true argument includes inactive children, so a design visual that is
                // switched off still counts as present.
                foreach (var t in ship.GetComponentsInChildren<Transform>(true))
                    if (t.name.Contains("Visual_" + did) || t.name == did) { vis = true; break; }
                yield return Shot("design_" + did + "_sea");
                // Sails 80 m straight ahead so that the second screenshot shows the design under
                // way.
                motor.SailTo(ship.transform.position + ship.transform.forward * 80f);
                yield return new WaitForSeconds(5f);
                yield return Shot("design_" + did + "_sailing");
                // A pass needs the snapshot's active design to equal the requested id and the
                // visual to be found. The admin flag is only logged.
                Finish(sd != null && sd.activeDesign == did && vis,
                    $"active design {sd?.activeDesign}, visual on the ship {vis}, admin {UI.AdminPanel.IAmAdmin()}");
                yield break;
            }

            // Rank check: a renown gain must show in the daily rank and the halls, then the ledger's
            // rank page is shot with its leaderboard tabs.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rank-check") >= 0)
            {
                var cp = Net.Profiles.CaptainProfile.Local;
                // The renown hall below expects a score of at least 500, matching this grant. The
                // xp hall expects at least 5,000,000, matching the first DevGrant amount.
                cp.DevRenown(500);
                cp.DevGrant(5000000L, 0L, 0L, 0L, 0L);
                // Fixed pauses of 18 and 19 seconds come before and after the rank run. The rank
                // data is read only after both.
                yield return new WaitForSeconds(18f);
                cp.DevRankRun();
                yield return new WaitForSeconds(19f);
                var ledR = UI.CaptainsLedgerWindow.Instance;
                // Opens ledger page 6 and requests a rank refresh and the weekly renown hall
                // before the polling starts.
                ledR.Open(6);
                ledR.DebugRankRefresh();
                ledR.DebugHall("renown", "week", false);
                Net.Profiles.RankInfo ri = null; Net.Profiles.HallRow me = null;
                // Polls up to 24 times at 0.5 s intervals, so for about 12 seconds at most, and
                // stops once both the rank info and the own hall row have arrived.
                for (int i = 0; i < 24; i++)
                {
                    ri = ledR.DebugRankInfo;
                    if (ri != null) { me = ledR.DebugHallMe; if (me != null) break; }
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return Shot("rank_page_daily");
                // The daily rank must be at least 1 with positive points, e and captain count, c
                // must be exactly 3, and the profile's rank must agree with it.
                bool vis = ri != null && ri.rank >= 1 && ri.points > 0L && ri.e > 0f
                    && ri.c == 3f && ri.captains > 0 && cp.Rank == ri.rank;
                log.Append($"daily rank {ri?.rank} #{ri?.position} of {ri?.captains}, points {ri?.points} " +
                           $"(A {ri?.a:0.#} B {ri?.b:0.#} C {ri?.c} D {ri?.d} E {ri?.e}), " +
                           $"ship rank {cp.Rank}; ");
                // The own hall row must have a real position and at least the 500 renown granted
                // above.
                bool hallOk = me != null && me.position > 0 && me.score >= 500L;
                log.Append($"hall renown/week: position {me?.position}, score {me?.score}; ");
                ledR.DebugHall("xp", "all", false);
                yield return new WaitForSeconds(3f);
                Net.Profiles.HallRow mx = ledR.DebugHallMe;
                yield return Shot("rank_page_xp_all");
                // Checks the all-time xp hall against the 5,000,000 granted at the start. Example:
                // a score of 4,999,999 fails the whole check through hallOk.
                bool okX = mx != null && mx.score >= 5000000L;
                log.Append($"hall xp/all: position {mx?.position}, score {mx?.score:N0}; ");
                hallOk &= okX;
                // Opens the hall dropdown only for its screenshot, then closes it before the next
                // hall is loaded.
                ledR.DebugHallDrop(true);
                yield return new WaitForSeconds(1f);
                yield return Shot("rank_page_dropdown");
                ledR.DebugHallDrop(false);
                ledR.DebugHall("npc_sinks", "all", false);
                yield return new WaitForSeconds(2f);
                yield return Shot("rank_page_npc_all");
                // Same renown hall with the last argument set to true, shot as the guild view.
                ledR.DebugHall("renown", "all", true);
                yield return new WaitForSeconds(1f);
                yield return Shot("rank_page_guilds");
                ledR.Close();
                Finish(vis && hallOk, log.ToString());
                yield break;
            }

            // Crew check: hire a crew, put some aboard and some ashore, check who serves and what they
            // add; then the Crew pages, an admin grant and the powder boys running out.
            // Plus the Quartermaster's ammo refill.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--crew-check") >= 0)
            {
                var cp = Net.Profiles.CaptainProfile.Local;
                var battrA = ship.GetComponent<ShipCannonBattery>();
                // Grants funds before hiring. The first reload cooldown is read 2 seconds later as
                // the baseline before any crew is added.
                cp.DevGrant(0L, 0L, 10000000L, 100000L, 0L);
                yield return new WaitForSeconds(2f);
                float reload0 = battrA.CooldownSeconds;
                var hire = Net.Profiles.CaptainProfile.ShopOp.BuyCrew;
                var aboard = Net.Profiles.CaptainProfile.ShopOp.CrewAboard;
                // Each pair is an id and the amount passed as the last Shop argument. The check
                // below expects the powder boys, hired with 2, to expire about 2 days from now.
                foreach (var h in new[] { ("master_gunner_1", 1), ("powder_boys_1", 2),
                                          ("crown_warden_1", 3), ("crown_mercenary_1", 1),
                                          ("carpenter_1", 1) })
                {
                    cp.Shop(hire, h.Item1, 0, h.Item2);
                    yield return new WaitForSeconds(1.2f);
                }
                // The crown warden and then the mercenary are sent aboard (the server refuses an
                // amount below 1); a gunner moved ashore with 1 must still be counted as serving.
                cp.Shop(aboard, "crown_warden_1", 0, 1);
                yield return new WaitForSeconds(1.2f);
                cp.Shop(aboard, "crown_mercenary_1", 0, 1);
                yield return new WaitForSeconds(1.2f);
                cp.Shop(Net.Profiles.CaptainProfile.ShopOp.CrewAshore, "master_gunner_1", 0, 1);
                yield return new WaitForSeconds(1.5f);
                // Snapshot taken after all the hires and moves. From here the crew effects are
                // computed locally from it at the same timestamp.
                Net.Profiles.ProfileData sd = Net.Profiles.CaptainProfile.LastSnapshot;
                long tn = Combat.CrewEffects.NowUnix;
                var eff = Combat.CrewEffects.Compute(sd, tn);
                var srv = new System.Collections.Generic.List<string>();
                // Collects the ids that count as serving at time tn, for the log and for the
                // assertions below.
                foreach (var c in sd.crew) if (Combat.CrewEffects.Serving(sd, c, tn)) srv.Add(c.id);
                float reload1 = battrA.CooldownSeconds;
                var pb = sd.crew.Find(x => x.id == "powder_boys_1");
                // Converts the remaining seconds to days. Example: 172,800 s / 86,400 = 2.0. A
                // missing entry gives −1, which fails the check.
                float days = pb != null ? (pb.expiresUnix - tn) / 86400f : -1f;
                // Expects four serving members: the mercenary is left out and the gunner moved
                // ashore is still included. Used must be 1, capacity 4, hit +5 %, NPC dodge at
                // least 49 %. The reload must be more than 15 % faster: from 2.00 s it must drop
                // below 1.70 s. The expiry must be within 0.01 day, about 14 minutes, of 2 days.
                ok &= srv.Count == 4 && !srv.Contains("crown_mercenary_1") &&
                      srv.Contains("master_gunner_1") && Combat.CrewEffects.Used(sd, tn) == 1 &&
                      eff.Capacity == 4 && Mathf.Abs(eff.HitPct - 5f) < 0.01f &&
                      eff.NpcDodgePct >= 49f && reload1 < reload0 * 0.85f &&
                      Mathf.Abs(days - 2f) < 0.01f;
                log.Append($"aboard [{string.Join(",", srv)}] {Combat.CrewEffects.Used(sd, tn)}/{eff.Capacity}; " +
                           $"hit +{eff.HitPct}%, npc dodge {eff.NpcDodgePct}%, repair +{eff.RepairValue}, " +
                           $"reload {reload0:0.00}s -> {reload1:0.00}s, powder boys {days:0.00} days; ");

                // Quartermaster: hiring him must bring the explosive rounds up to 500.
                var liveLo = ship.GetComponent<ShipLoadout>();
                // The loadout is fetched again from the ship so that the count reflects the live
                // component after the hire.
                int balls0 = liveLo.Count(26);
                cp.Shop(hire, "quartermaster_1", 0, 1);
                float waited = 0f;
                // Polls every 0.25 s for up to 9 s, which is 36 polls, until the count reaches
                // 500.
                while (liveLo.Count(26) < 500 && waited < 9f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
                int balls1 = liveLo.Count(26);
                // The refill is only judged when the ship starts below 100. Example: 40 → 500
                // passes, 40 → 300 fails, and 150 → any count passes.
                bool qmOk = balls0 >= 100 || (balls1 >= 500);
                log.Append($"quartermaster: explosive {balls0} -> {balls1} in {waited:0.0} s; ");
                ok &= qmOk;

                // The pages: the crew, one member's detail and an entry not yet available.
                var led = UI.CaptainsLedgerWindow.Instance;
                // The page screenshots are skipped when no ledger window exists. The pass verdict
                // does not depend on them.
                if (led != null)
                {
                    led.Open(5);
                    yield return new WaitForSeconds(1.5f);
                    yield return Shot("crew_page");
                    led.SelectCrew("crown_warden");
                    yield return new WaitForSeconds(1f);
                    yield return Shot("crew_page_warden");
                    led.SelectCrew("fury_handler");
                    yield return new WaitForSeconds(1f);
                    yield return Shot("crew_page_coming_later");
                }
                // The grant by admin command must reach the snapshot and the page.
                bool granted = false;
                var nmA = Unity.Netcode.NetworkManager.Singleton;
                if (nmA != null && nmA.CustomMessagingManager != null)
                {
                    // Builds an admin "cmd" request whose line grants lookout_1 to this profile's
                    // uid.
                    string ja = UnityEngine.JsonUtility.ToJson(new Events.AdminRequest
                        { rid = 1, op = "cmd", line = $"crew grant {sd.uid} lookout_1" });
                    // The buffer gets twice the string length plus 16 bytes for the serialized
                    // string. The using block disposes the temporary allocation once the message
                    // has been sent to client id 0, which is the Netcode server.
                    using (var wa = new Unity.Netcode.FastBufferWriter(ja.Length * 2 + 16, Unity.Collections.Allocator.Temp))
                    { wa.WriteValueSafe(ja); nmA.CustomMessagingManager.SendNamedMessage("sf3d.admin.req",
                        0UL, wa, Unity.Netcode.NetworkDelivery.ReliableSequenced); }
                    yield return new WaitForSeconds(2.5f);
                    // The grant counts only if lookout_1 shows up in the snapshot that is current
                    // 2.5 seconds after sending.
                    granted = Net.Profiles.CaptainProfile.LastSnapshot?.crew?.Exists(
                        x => x.id == "lookout_1") == true;
                    if (led != null)
                    {
                        led.SelectCrew("lookout");
                        yield return new WaitForSeconds(1f);
                        yield return Shot("crew_page_granted");
                        led.Close();
                    }
                }
                log.Append($"admin grant lookout_1 -> {granted}; ");
                // Only an admin must see the grant arrive. A guest passes this step whatever the
                // outcome.
                ok &= granted || !UI.AdminPanel.IAmAdmin();

                // Expiry: once the powder boys' time runs out the reload must slow down again.
                cp.DevCrewExpireIn("powder_boys_1", 2);
                yield return new WaitForSeconds(5f);
                sd = Net.Profiles.CaptainProfile.LastSnapshot;
                var pb2 = sd.crew.Find(x => x.id == "powder_boys_1");
                // A missing entry is treated as still aboard, so this step passes only when the
                // entry exists and no longer serves.
                bool pbAboard = pb2 == null || Combat.CrewEffects.Serving(sd, pb2, Combat.CrewEffects.NowUnix);
                float reload2 = battrA.CooldownSeconds;
                log.Append($"after expiry: powder boys aboard={pbAboard}, reload {reload2:0.00}s; ");
                // After expiry the reload must be at least 0.1 s slower than with the powder boys.
                // Example: 1.60 s → 1.75 s passes, and 1.60 s → 1.65 s fails.
                Finish(ok && !pbAboard && reload2 > reload1 + 0.1f, log.ToString());
                yield break;
            }

            // Reach check: abeam of a 1-1 NPC close by it must be in reach and take damage;
            // moved further off it must be out of reach.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--range-check") >= 0)
            {
                // Moves to the world origin and waits before searching, so the NPC list reflects
                // the ship's new surroundings.
                motor.DevTeleport(new Vector3(0f, 0.3f, 0f), Quaternion.identity);
                yield return new WaitForSeconds(4f);
                ShipHullHealth npc = null; float best = float.MaxValue;
                // Picks the nearest live, non-boss NPC standing in zone 1-1. Squared distances are
                // enough for comparing and skip the square root.
                foreach (var idn in UnityEngine.Object.FindObjectsByType<Npc.NpcIdentity>())
                {
                    if (idn.Type == null || idn.Type.boss) continue;
                    if (SeaWorld.ZoneAt(idn.transform.position)?.code != "1-1") continue;   // plain 1-1
                    var hh = idn.GetComponent<ShipHullHealth>();
                    if (hh == null || hh.IsSunk) continue;
                    float dd = (idn.transform.position - ship.transform.position).sqrMagnitude;
                    if (dd < best) { best = dd; npc = hh; }
                }
                if (npc == null) { Finish(false, "no 1-1 NPC"); yield break; }
                var batt = ship.GetComponent<ShipCannonBattery>();
                var tgt = ship.GetComponent<ShipTargeting>();
                // The NPC's right vector, flattened onto the water plane and normalized, gives a
                // broadside direction.
                Vector3 side = npc.transform.right; side.y = 0f; side.Normalize();
                Vector3 p0 = npc.transform.position; p0.y = 0.3f;
                // Places the ship 62 m abeam on the same heading as the NPC. The later far test
                // uses 110 m along the same side.
                motor.DevTeleport(p0 + side * 62f, Quaternion.LookRotation(npc.transform.forward));
                yield return new WaitForSeconds(2f);
                tgt.SetManual(npc);
                yield return new WaitForSeconds(0.5f);
                float gapNear = Vector3.Distance(ship.transform.position, npc.transform.position);
                // Both the centre distance and the hull-to-hull gap are logged, since reach is
                // reported against the gap.
                float hullGap = ShipReach.Gap(ship.transform, npc.transform);
                bool inReach = batt.TargetInReach;
                if (cam != null) cam.SnapToShip();
                yield return Shot("range_in_reach");
                float hpBefore = npc.Hp;
                batt.AutoAttack = true;
                // Fires automatically for 8 seconds, and the damage is the NPC's HP difference
                // over that window.
                yield return new WaitForSeconds(8f);
                batt.AutoAttack = false;
                float dealt = hpBefore - npc.Hp;
                // The NPC position is read again because it may have moved during the firing.
                Vector3 p1 = npc.transform.position; p1.y = 0.3f;
                motor.DevTeleport(p1 + side * 110f, Quaternion.LookRotation(npc.transform.forward));
                yield return new WaitForSeconds(2f);
                float gapFar = ShipReach.Gap(ship.transform, npc.transform);
                bool outside = batt.TargetInReach;
                if (cam != null) cam.SnapToShip();
                yield return Shot("range_out_of_reach");
                // A pass needs the target in reach and damaged at 62 m, and out of reach at 110 m.
                Finish(inReach && dealt > 0f && !outside,
                       $"reach {batt.EffectiveRange:0} m; " +
                       $"near: centre {gapNear:0} m, hull gap {hullGap:0} m, inReach={inReach}, " +
                       $"damage {dealt:0}; far: hull gap {gapFar:0} m, inReach={outside}; ");
                yield break;
            }

            // Ammo check: load the given round, fire it at a 1-1 NPC from astern, and it must
            // be drawn down (or held by admin stock) and do damage.
            {
                // Only runs when a round id follows the flag. Otherwise execution falls through to
                // the later checks.
                int ga = Array.IndexOf(Environment.GetCommandLineArgs(), "--ammo-check");
                if (ga >= 0 && ga + 1 < Environment.GetCommandLineArgs().Length)
                {
                    string did = Environment.GetCommandLineArgs()[ga + 1];
                    // An unknown round id gives −1 and ends the check as a failure below.
                    int idx = LoadoutCatalog.IndexOf(did);
                    ShipHullHealth npc = null; float best = float.MaxValue;
                    foreach (var idn in UnityEngine.Object.FindObjectsByType<Npc.NpcIdentity>())
                    {
                        if (idn.Type == null || idn.Type.boss) continue;
                        if (SeaWorld.ZoneAt(idn.transform.position)?.code != "1-1") continue;
                        var hh = idn.GetComponent<ShipHullHealth>();
                        if (hh == null || hh.IsSunk) continue;
                        float dd = (idn.transform.position - ship.transform.position).sqrMagnitude;
                        if (dd < best) { best = dd; npc = hh; }
                    }
                    if (npc == null || idx < 0) { Finish(false, $"no NPC or unknown ammo {did}"); yield break; }
                    // Sit astern of the target.
                    Vector3 p0 = npc.transform.position; p0.y = 0.3f;
                    // The offset is along world −Z with the ship facing world +Z, toward the NPC's
                    // spot, regardless of which way the NPC heads.
                    motor.DevTeleport(p0 + new Vector3(0f, 0f, -35f), Quaternion.identity);
                    yield return new WaitForSeconds(2f);
                    // The stock is read before selecting and firing, so the drawdown can be
                    // measured.
                    int ball0 = lo.Count(idx);
                    lo.SelectAmmo(idx);
                    yield return new WaitForSeconds(1.5f);
                    // Confirms the selection 1.5 seconds after the request.
                    bool loaded = lo.SelectedAmmo == idx;
                    var tgt = ship.GetComponent<ShipTargeting>();
                    var battC = ship.GetComponent<ShipCannonBattery>();
                    tgt.SetManual(npc);
                    float hpFresh = npc.Hp;
                    battC.AutoAttack = true;
                    // Fires for 15 seconds at the manually set target.
                    yield return new WaitForSeconds(15f);
                    battC.AutoAttack = false;
                    if (cam != null) cam.SnapToShip();
                    yield return Shot("ammo_" + did);
                    int ball1 = lo.Count(idx);
                    float gap = Vector3.Distance(ship.transform.position, npc.transform.position);
                    // The round must have been drawn down, unless admin stock holds it.
                    bool landed = ball1 < ball0 || lo.AdminStock;
                    // A pass needs the round loaded, the stock drawn down (or admin stock on), and
                    // some HP lost. The log names the round that is actually selected.
                    Finish(loaded && landed && npc.Hp < hpFresh,
                        $"{did}: admin={lo.AdminStock} loaded={loaded} (selected " +
                        $"{LoadoutCatalog.All[lo.SelectedAmmo].Id}), balls {ball0} -> {ball1}, npc hp " +
                        $"{hpFresh:0} -> {npc.Hp:0}, range {battC.RangeMeters:0} m, dist {gap:0} m; ");
                    yield break;
                }
            }

            // Claim check with two clients: A takes the nearest 1-1 NPC and keeps hitting it;
            // B's hit on that same NPC must be refused.
            int ch = Array.IndexOf(Environment.GetCommandLineArgs(), "--claim-check");
            // Needs two values after the flag: the role ("A" or anything else for B) and a file
            // path both clients share.
            if (ch >= 0 && ch + 2 < Environment.GetCommandLineArgs().Length)
            {
                string who = Environment.GetCommandLineArgs()[ch + 1];
                string path = Environment.GetCommandLineArgs()[ch + 2];
                var cp = Net.Profiles.CaptainProfile.Local;
                if (who == "A")
                {
                    ShipHullHealth taken = null; float best = float.MaxValue;
                    foreach (var idn in UnityEngine.Object.FindObjectsByType<Npc.NpcIdentity>())
                    {
                        if (idn.Type == null || idn.Type.boss) continue;
                        if (SeaWorld.ZoneAt(idn.transform.position)?.code != "1-1") continue;
                        var hh = idn.GetComponent<ShipHullHealth>();
                        if (hh == null || hh.IsSunk) continue;
                        float dd = (idn.transform.position - ship.transform.position).sqrMagnitude;
                        if (dd < best) { best = dd; taken = hh; }
                    }
                    if (taken == null) { Finish(false, "A: no 1-1 NPC"); yield break; }
                    // Only the type id and the spot are shared, and B finds the NPC again from
                    // them.
                    string did = taken.GetComponent<Npc.NpcIdentity>().Type.id;
                    Vector3 p0 = taken.transform.position; p0.y = 0.3f;
                    motor.DevTeleport(p0 + new Vector3(0f, 0f, -40f), Quaternion.identity);
                    yield return new WaitForSeconds(2f);
                    // Writes "type|x|z" with invariant formatting to one decimal. Example: "<type
                    // id>|120.0|-35.5". B splits on '|' and parses the numbers with the same
                    // culture.
                    System.IO.File.WriteAllText(path,
                        FormattableString.Invariant($"{did}|{p0.x:0.0}|{p0.z:0.0}"));
                    // Keep hitting it for 28 s.
                    for (int i = 0; i < 14; i++) { cp.DevHitNearest(did, 10f); yield return new WaitForSeconds(2f); }
                    Finish(true, $"A claimed {did} at {p0:F0} and kept hitting it for 28 s; ");
                    yield break;
                }
                // B: wait for A's stake, then hit that NPC; it must refuse.
                float t = 0f;
                // B polls every 0.5 s for up to 30 s for A's file to appear.
                while (!System.IO.File.Exists(path) && t < 30f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                string[] parts = System.IO.File.ReadAllText(path).Split('|');
                Vector3 claimed = new Vector3(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                    0.3f, float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
                // Sit 40 m off the claimed spot.
                motor.DevTeleport(claimed + new Vector3(0f, 0f, 40f), Quaternion.identity);
                yield return new WaitForSeconds(3f);
                // The nearest NPC of the claimed type is the one A holds.
                ShipHullHealth npc = null; float best0 = float.MaxValue;
                foreach (var idn in UnityEngine.Object.FindObjectsByType<Npc.NpcIdentity>())
                {
                    if (idn.Type == null || idn.Type.id != parts[0]) { continue; }
                    float dd = (idn.transform.position - ship.transform.position).sqrMagnitude;
                    if (dd < best0) { best0 = dd; npc = idn.GetComponent<ShipHullHealth>(); }
                }
                float hp0 = npc != null ? npc.Hp : -1f;
                cp.DevHitNearest(parts[0], 300f);
                yield return new WaitForSeconds(1.5f);
                float hp = npc != null ? npc.Hp : -1f;
                // The hit is judged refused when the NPC lost less than 100 of the 300 requested.
                // Example: 5,000 → 4,990 passes. If no NPC was found, the check fails.
                bool refused = npc != null && hp0 - hp < 100f;
                yield return Shot("claim_refused");
                Finish(refused,
                    $"B hit {parts[0]} for 300 while A held it: hp {hp0:0} -> {hp:0} (refused={refused}); ");
                yield break;
            }

            // Corsair check: the Blackflame Corsair in 5-1 has its hull size, barely moves when
            // shot, and pays 2500 pearls when sunk.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--corsair-check") >= 0)
            {
                SeaWorld.Region r51 = null;
                // Same last-match lookup as for 5-2.
                foreach (SeaWorld.Region r in SeaWorld.Regions) if (r.code == "5-1") r51 = r;
                // Arrives 150 m inside 5-1 from the region offset, then polls for the corsair.
                motor.DevTeleport(r51.offset + new Vector3(0f, 0.3f, 150f), Quaternion.identity);
                ShipHullHealth npc = null;
                // Up to 30 checks at 0.5 s intervals. The wait only happens when nothing was
                // found, so the loop exits as soon as a live corsair shows up.
                for (float t = 0f; npc == null && t < 15f; t += 0.5f)
                {
                    foreach (var idn in UnityEngine.Object.FindObjectsByType<Npc.NpcIdentity>())
                        if (idn.Type != null && idn.Type.id == "blackflame_corsair" &&
                            !idn.GetComponent<ShipHullHealth>().IsSunk) { npc = idn.GetComponent<ShipHullHealth>(); break; }
                    if (npc == null) yield return new WaitForSeconds(0.5f);
                }
                if (npc == null) { Finish(false, "no Blackflame Corsair seen in 5-1"); yield break; }
                var cp = Net.Profiles.CaptainProfile.Local;
                Vector3 p0 = npc.transform.position; p0.y = 0.3f;
                // Parks 8 m to the side and 30 m behind the corsair's spot for the screenshots.
                motor.DevTeleport(p0 + new Vector3(8f, 0f, -30f), Quaternion.identity);
                yield return new WaitForSeconds(3f);
                if (cam != null) cam.SnapToShip();
                yield return Shot("corsair_burning_sails");
                log.Append($"corsair hull {npc.MaxHp:N0}; ");
                // Shoot it and measure how far it moves.
                var p1 = npc.transform.position;
                cp.DevHitNearest("blackflame_corsair", 5000f);
                yield return new WaitForSeconds(12f);
                float swing = UnityEngine.Vector3.Distance(
                    new UnityEngine.Vector3(p1.x, 0f, p1.z),
                    new UnityEngine.Vector3(npc.transform.position.x, 0f, npc.transform.position.z));
                log.Append($"moved {swing:0.0} m in 12 s after being shot; ");
                if (cam != null) cam.SnapToShip();
                yield return Shot("corsair_fighting");
                // Pearls and xp are read before sinking, so the reward is the difference
                // afterward.
                long pearls0 = cp.Pearls, xp0 = cp.Xp;
                cp.DevSinkNearest("blackflame_corsair");
                yield return new WaitForSeconds(3f);
                log.Append($"sunk: pearls +{cp.Pearls - pearls0:N0}, xp {xp0}->{cp.Xp}; ");
                // A pass needs a maximum hull between 100,000 and 150,000 inclusive, less than 3 m
                // of movement, and exactly +2,500 pearls.
                Finish(npc.MaxHp >= 100000f && npc.MaxHp <= 150000f && swing < 3f && cp.Pearls - pearls0 == 2500L,
                    log.ToString());
                yield break;
            }

            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--stock-check") >= 0)
            {
                // With admin stock the tortuga is not used up and every ammo is unlimited;
                // a guest spends one tortuga and has limited ammo.
                yield return new WaitForSeconds(2f);
                // The tortuga count is read before and 2.5 seconds after using one.
                int i0 = lo.Count(53);
                lo.Use(53);
                yield return new WaitForSeconds(2.5f);
                int i1 = lo.Count(53);
                int unlimitedAmmo = 0, ammo = 0;
                // Counts the ammo entries that are not retired and how many of them the loadout
                // reports as unlimited.
                foreach (var e in LoadoutCatalog.All)
                    if (e.Category == LoadoutCategory.Ammo && !e.Retired) { ammo++;
                                                                          if (lo.IsUnlimited(e.Index)) unlimitedAmmo++; }
                bool hall = lo.AdminStock;
                // With admin stock, nothing is spent, the ship is stealthed and all ammo is
                // unlimited. As a guest, exactly one is spent and at least one ammo type is
                // limited. Example: 3 → 2 with 5 of 7 unlimited passes as a guest.
                bool stockOk = hall ? (i1 == i0 && lo.Stealthed && unlimitedAmmo == ammo)
                                    : (i1 == i0 - 1 && unlimitedAmmo < ammo);
                if (CameraFx.ShipCameraFollow.Instance != null) CameraFx.ShipCameraFollow.Instance.SnapToShip();
                yield return new WaitForSeconds(1f);
                yield return Shot(hall ? "admin_stock" : "guest_stock");
                Finish(stockOk, $"admin stock={hall}: tortuga {i0} -> {i1} after use, stealthed={lo.Stealthed}; " +
                                $"ammo unlimited {unlimitedAmmo}/{ammo}; ");
                yield break;
            }

            int resumeFlag = Array.IndexOf(Environment.GetCommandLineArgs(), "--resume-phase");
            if (resumeFlag >= 0 && resumeFlag + 1 < Environment.GetCommandLineArgs().Length)
            {
                // The fixed spot both phases agree on. Phase 2 compares the position after login
                // against it.
                var resumeP = new Vector3(-150f, 0.3f, 520f);
                if (Environment.GetCommandLineArgs()[resumeFlag + 1] == "1")
                {
                    // Phase one: sit at a known spot and leave the sea.
                    motor.DevTeleport(resumeP, Quaternion.Euler(0f, 75f, 0f));
                    yield return new WaitForSeconds(3f);
                    var startLeave = ship.transform.position;
                    Net.Profiles.CaptainProfile.Local.LeaveSeaServerRpc(true);
                    Finish(true, $"phase 1: left the sea at {startLeave:F0} ({SeaWorld.ZoneAt(startLeave)?.code}); ");
                }
                else
                {
                    // Phase two: a fresh login into the sea must put us back where we left.
                    yield return new WaitForSeconds(2f);
                    var pos = ship.transform.position;
                    // Measures the distance on the water plane only. Example: arriving at (−140,
                    // 528) is 12.8 m away and passes, since the limit is 15 m.
                    float drift = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(resumeP.x, resumeP.z));
                    Finish(drift < 15f, $"phase 2 after login: at {pos:F0} ({SeaWorld.ZoneAt(pos)?.code}), {drift:0} m from where we left; ");
                }
                yield break;
            }

            int phaseFlag = Array.IndexOf(Environment.GetCommandLineArgs(), "--tortuga-phase");
            if (phaseFlag >= 0 && phaseFlag + 1 < Environment.GetCommandLineArgs().Length)
            {
                // Two runs: the first uses the tortuga and must be stealthed, the second logs
                // back in and must no longer be stealthed.
                if (Environment.GetCommandLineArgs()[phaseFlag + 1] == "1")
                {
                    lo.Use(53);
                    yield return new WaitForSeconds(4f);
                    // Phase 1 passes if the ship is stealthed 4 seconds after the use. It reports
                    // the remaining buff time before the outside harness logs out.
                    Finish(lo.Stealthed, $"phase 1: stealthed={lo.Stealthed} ({lo.BuffLeft(53):0} s left), logging out; ");
                }
                else
                {
                    yield return new WaitForSeconds(4f);
                    // Phase 2 passes only if stealth is gone after the fresh login. The remaining
                    // time and tortuga count are logged.
                    Finish(!lo.Stealthed, $"phase 2 after login: stealthed={lo.Stealthed} ({lo.BuffLeft(53):0} s left), " +
                        $"tortuga count {lo.Count(53)}; ");
                }
                yield break;
            }

            // 1. visible in 5-2: the ship is hit
            motor.DevTeleport(r52.offset + new Vector3(170f, 0.3f, 60f), Quaternion.identity);
            yield return new WaitForSeconds(12f);
            float h0 = hull.Hp;
            yield return new WaitForSeconds(8f);
            // The visible hull loss is logged for comparison with the hidden window below.
            float lostVisible = h0 - hull.Hp;
            if (cam != null) cam.SnapToShip();
            yield return Shot("5-2_storm_islands");
            log.Append($"5-2 visible: hull lost {lostVisible:N0} in 8 s; ");

            // 2. the tortuga hides the ship
            int tortugaIdx = 53, lanternIdx = 55;
            log.Append($"tortuga count {lo.Count(tortugaIdx)}; ");
            lo.Use(tortugaIdx);
            yield return new WaitForSeconds(2f);
            log.Append($"stealthed={lo.Stealthed} ({lo.BuffLeft(tortugaIdx):0} s left); ");
            // Two seconds after use, the ship must be stealthed with more than 1700 seconds of
            // buff left.
            ok &= lo.Stealthed && lo.BuffLeft(tortugaIdx) > 1700f;

            // While it is on: no hits
            yield return Shot("tortuga_light_on");
            // A 3-second pause comes before the hidden window. Over the next 10 seconds the hull
            // may lose at most 0.5.
            yield return new WaitForSeconds(3f);
            h0 = hull.Hp;
            yield return new WaitForSeconds(10f);
            float lostHidden = h0 - hull.Hp;
            log.Append($"hidden: hull lost {lostHidden:N0} in 10 s; ");
            ok &= lostHidden <= 0.5f;

            // The admin lantern is refused for a guest.
            lo.Use(lanternIdx);
            yield return new WaitForSeconds(1.5f);
            log.Append($"admin lantern as guest: active={lo.BuffActive(lanternIdx)}; ");
            // The lantern must not become active for a guest profile.
            ok &= !lo.BuffActive(lanternIdx);

            // Open the chart pick, shoot it, and close it again.
            Vector3 posBefore = ship.transform.position;
            // Opens the destination pick with an empty callback, only for the screenshot, then
            // ToggleChart closes it. The teleport below is requested directly.
            UI.SeaChart.PickDestination(_ => { });
            yield return new WaitForSeconds(2.5f);
            yield return Shot("compass_chart_pick");
            UI.SeaChart.ToggleChart();
            yield return new WaitForSeconds(0.5f);

            // 3. the teleport to 5-1
            int destIdx = -1;
            // Finds the index of 5-1. The last match wins, and the index stays −1 if no region has
            // that code.
            for (int ri = 0; ri < SeaWorld.Regions.Count; ri++) if (SeaWorld.Regions[ri].code == "5-1") destIdx = ri;
            lo.UseTeleport(destIdx);
            yield return new WaitForSeconds(4f);
            if (cam != null) cam.SnapToShip();
            yield return Shot("teleport_countdown");
            yield return new WaitForSeconds(8f);
            Vector3 posAfter = ship.transform.position;
            string zoneAfter = SeaWorld.ZoneAt(posAfter)?.code;
            log.Append($"teleport {posBefore:F0} -> {posAfter:F0} ({zoneAfter}); ");
            // The ship must end up in zone 5-1 and more than 500 m from where it stood before the
            // chart was opened.
            ok &= zoneAfter == "5-1" && (posAfter - posBefore).magnitude > 500f;
            if (cam != null) cam.SnapToShip();
            yield return new WaitForSeconds(1f);
            yield return Shot("teleport_arrived");

            Finish(ok, log.ToString());
        }

        /// <summary>
        /// Saves one screenshot into the output directory and is yielded from the checks so that
        /// they wait for it.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            // Waits for the frame to finish rendering so that the capture holds the whole frame.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // File names start with the UTC time to the second. Two shots with the same name in
            // the same second overwrite each other.
            File.WriteAllBytes(Path.Combine(_dir, $"{DateTime.UtcNow:HHmmss}_{name}.png"), tex.EncodeToPNG());
            // The captured texture is no longer needed once encoded. Destroying it frees it right
            // away instead of leaving it for the next asset cleanup.
            Destroy(tex);
        }

        /// <summary>
        /// Writes the result file and ends the run. This is the only place that writes the result
        /// file and quits.
        /// </summary>
        private void Finish(bool ok, string log)
        {
            // Builds the JSON by hand. Double quotes in the log are turned into single quotes so
            // that they cannot close the log string early.
            File.WriteAllText(Path.Combine(_dir, "escape_result.json"),
                "{\"ok\":" + (ok ? "true" : "false") + ",\"log\":\"" + log.Replace("\"", "'") + "\"}");
            Debug.Log("[SeeFight3D] Escape probe: " + log);
            // Quits the player. In the editor, Application.Quit has no effect.
            Application.Quit();
        }
    }
}
