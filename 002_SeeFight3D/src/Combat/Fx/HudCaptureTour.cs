/*
 * Drives a scripted pass through the game's HUD and saves screenshots. It runs only when the
 * capture flag with a directory is on the command line and the game is not in batch mode. A static
 * hook registers a listener that creates one tour object when the "Ocean" scene loads. Its Start
 * coroutine waits for the local ship, then runs every step in a fixed order, and each step ends in
 * Snap, which waits, re-centres the follow camera and writes a PNG named by UTC time and step. A
 * private camera from EnsureCam is enabled only around its own shots, and ClearView turns that
 * camera away from blocked lines of sight. Dev calls on the profile, motor, hull and panels grant
 * resources, teleport, sink and respawn the ship, and the run ends by quitting the application.
 */
using System;
using System.Collections;
using System.IO;
using SeeFight3D.CameraFx;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Automated HUD verification tour. Activate with <c>--hud-capture &lt;dir&gt;</c>
    /// (not in batch mode). Walks the UI: the ledger's shop tabs, sailing, the action
    /// bar menus, a fight with Auto attack and boarding, the sinking of the target,
    /// our own sinking, respawn and leaving the game. Every step saves a timestamped PNG.
    /// </summary>
    public sealed class HudCaptureTour : MonoBehaviour
    {
        /// <summary>
        /// Capture directory, read from the flag's value in Start before any Snap, which combines
        /// it into every output path.
        /// </summary>
        string _dir;
        /// <summary>
        /// Stays null until EnsureCam creates it. Each path that enables it has passed an EnsureCam
        /// call first, at the latest the one before the waterline shot.
        /// </summary>
        Camera _cam;

        /// <summary>
        /// Runs once after the first scene has loaded. Without the flag, or in batch mode, nothing
        /// is registered, so normal runs carry no listener.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || Arg("--hud-capture") == null)
            {
                return;
            }
            // The handler stays subscribed for the whole process. The FindAnyObjectByType check
            // keeps a later "Ocean" load from starting a second tour while one still exists.
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean"
                    && FindAnyObjectByType<HudCaptureTour>() == null)
                {
                    new GameObject("HudCaptureTour").AddComponent<HudCaptureTour>();
                }
            };
        }

        /// <summary>
        /// Scans the process arguments for the flag, ignoring case, and returns the token right
        /// after it. The loop stops one short of the end, so a flag given last with no value yields
        /// null, just like an absent flag. Example: "... --HUD-capture shots" returns "shots".
        /// </summary>
        static string Arg(string flag)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
            {
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return a[i + 1];
                }
            }
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--hud-capture");
            Directory.CreateDirectory(_dir);
            // Polls with unscaled time, so a zero time scale cannot stall the 40 s limit. If no
            // ship appears, the tour quits before taking any shot.
            float wait = 0f;
            while (MapRuntime.LocalShip() == null && wait < 40f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            GameObject ship = MapRuntime.LocalShip();
            if (ship == null)
            {
                Debug.LogWarning("[SeeFight3D] HudCapture: no local ship");
                Application.Quit();
                yield break;
            }
            yield return new WaitForSeconds(4f);
            yield return Snap("01_hud_idle", 0f);

            // --- the Ledger: captain profile, buy+equip a ship and a cannon ---
            CaptainProfile cp = ship.GetComponent<CaptainProfile>();
            CaptainsLedgerWindow ledger = CaptainsLedgerWindow.Instance;
            if (cp != null && ledger != null)
            {
                // Grants resources before any purchase. The snapshot names label ledger tabs 0 to
                // 4 as captain, ships, foundry, decks and chandlery.
                cp.DevGrant(0, 0, 0, 60000, 200);
                yield return new WaitForSeconds(1.2f);
                ledger.Open(0);
                yield return Snap("15a_ledger_captain", 1.4f);
                // Selecting "elite_26" before tab 1 opens makes the first ships shot show that
                // design.
                ledger.SelectDesign("elite_26");
                ledger.Open(1);
                yield return Snap("15b_ledger_ships_locked", 0.9f);
                // An explicit --buy-design wins. Otherwise the elite level is clamped to 1..26, so
                // level 0 gives "elite_1" and level 30 gives "elite_26".
                string buy = Arg("--buy-design") ?? $"elite_{Mathf.Clamp(cp.EliteLevel, 1, 26)}";
                ledger.SelectDesign(buy);
                yield return Snap("15c_ledger_ships_" + buy, 0.5f);
                // Buys only when there is no snapshot or the design is not owned. The equip call
                // below runs either way, so the design ends up equipped on every pass.
                if (ledger.Snapshot == null || !DesignCatalog.Owned(ledger.Snapshot, buy))
                {
                    cp.Shop(CaptainProfile.ShopOp.BuyDesign, buy, 0, 1);
                    yield return new WaitForSeconds(0.4f);
                }
                cp.Shop(CaptainProfile.ShopOp.EquipDesign, buy, 0, 1);
                yield return Snap("15d_ledger_bought_" + buy, 0.6f);
                ledger.Close();
                yield return new WaitForSeconds(1.2f);
                // CloseUp uses _cam without creating it, so the camera must exist before the call
                // below.
                EnsureCam();
                yield return CloseUp(ship.GetComponent<ShipHullHealth>(), "15e_design_" + buy);
                ledger.Open(2);
                // Swaps cannons in order: buy firestorm, unequip pdr12, then equip firestorm, with
                // half-second waits between the shop calls.
                cp.Shop(CaptainProfile.ShopOp.BuyCannon, "firestorm", 0, 10);
                yield return new WaitForSeconds(0.5f);
                cp.Shop(CaptainProfile.ShopOp.Unequip, "pdr12", 0, 10);
                yield return new WaitForSeconds(0.5f);
                cp.Shop(CaptainProfile.ShopOp.Equip, "firestorm", 0, 10);
                yield return Snap("15f_ledger_foundry", 1f);

                // Foundry: upgrade the Firestorm's stats, then select it.
                cp.Shop(CaptainProfile.ShopOp.Upgrade, "firestorm", 0, 3);
                yield return new WaitForSeconds(0.5f);
                cp.Shop(CaptainProfile.ShopOp.Upgrade, "firestorm", 1, 2);
                yield return new WaitForSeconds(0.5f);
                cp.Shop(CaptainProfile.ShopOp.Upgrade, "firestorm", 2, 1);
                yield return new WaitForSeconds(0.8f);
                ledger.SelectCannon("firestorm");
                yield return new WaitForSeconds(0.4f);
                // Scroll regression: scroll the Foundry lists, then check the
                // offsets after the re-equip below.
                ledger.DebugScrollAll(0f);
                yield return Snap("15f2_foundry_stacks_scrolled", 0.4f);
                cp.Shop(CaptainProfile.ShopOp.Equip, "firestorm", 1, 1);
                yield return new WaitForSeconds(1.2f);
                // Logged after the re-equip so the offsets can be compared with the scrolled state
                // captured just before.
                Debug.Log("[SeeFight3D] HudCapture scroll after action (Foundry): " + ledger.DebugScrollPositions());
                yield return Snap("15f3_foundry_after_action", 0.2f);
                // Reverses the earlier swap, putting pdr12 back for the fight that follows.
                cp.Shop(CaptainProfile.ShopOp.Unequip, "firestorm", 0, 10);
                yield return new WaitForSeconds(0.4f);
                cp.Shop(CaptainProfile.ShopOp.Equip, "pdr12", 0, 10);
                ledger.Open(3);
                yield return Snap("15g_ledger_decks", 0.8f);
                ledger.Open(4);
                yield return Snap("15h_ledger_chandlery", 0.8f);

                // Chandlery: scrolled, then too big an ammo order must be refused
                // whole (gold and shot count untouched), a fitting one must land.
                ledger.DebugScrollAll(0f);
                yield return new WaitForSeconds(0.3f);
                Debug.Log("[SeeFight3D] HudCapture scroll before action (Chandlery): " + ledger.DebugScrollPositions());
                ShipLoadout loAm = ship.GetComponent<ShipLoadout>();
                // Counts default to -1 without a loadout. Then h0 and h1 are equal, so "refused"
                // depends on gold alone, and "ok" is false because -1 never equals -1 + 250.
                int hi = LoadoutCatalog.IndexOf("hollow");
                long g0 = cp.Gold;
                long h0 = loAm != null ? loAm.Count(hi) : -1;
                // The oversized order counts as refused only if gold and the hollow count are both
                // unchanged. The 250-shot order counts as ok only if the count rose by exactly 250
                // and gold fell by exactly 75.
                cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "hollow", 0, 1000000);
                yield return new WaitForSeconds(0.8f);
                long g1 = cp.Gold, h1 = loAm != null ? loAm.Count(hi) : -1;
                cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "hollow", 0, 250);
                yield return new WaitForSeconds(0.8f);
                long g2 = cp.Gold, h2 = loAm != null ? loAm.Count(hi) : -1;
                Debug.Log("[SeeFight3D] HudCapture scroll after action (Chandlery): " + ledger.DebugScrollPositions());
                Debug.Log($"[SeeFight3D] HudCapture ammo order: too big -> gold {g0}->{g1} hollow {h0}->{h1} (refused={g1 == g0 && h1 == h0}); "
                          + $"250 -> gold {g1}->{g2} hollow {h1}->{h2} (ok={h2 == h1 + 250 && g1 - g2 == 75})");
                yield return Snap("15j_chandlery_ammo_order", 0.3f);
                ledger.Close();

                // Level-up panel: top up to the next level's ELP threshold.
                long need = EconomyCatalog.ElpFor(cp.EliteLevel + 1) - cp.ElitePoints;
                if (need > 0)
                {
                    cp.DevGrant(0, need, 0, 0, 0);
                }
                yield return Snap("15i_elite_levelup_toast", 2.4f);
                yield return new WaitForSeconds(3f);
            }

            // --- Sailing: one click to the side of the bow ---
            ShipMotor sailMotor = ship.GetComponent<ShipMotor>();
            if (sailMotor != null)
            {
                Vector3 start = ship.transform.position;
                // Aims at a point 160 units out along the bow direction turned 70 degrees about
                // the vertical. The log after 5.5 s reports the distance actually covered.
                sailMotor.SailTo(start + Quaternion.Euler(0f, 70f, 0f) * ship.transform.forward * 160f);
                yield return Snap("01i_sailing_click", 3.5f);
                yield return new WaitForSeconds(2f);
                Debug.Log($"[SeeFight3D] HudCapture sail test moved {Vector3.Distance(start, ship.transform.position):F1} m (server-authoritative)");
                sailMotor.Stop();
            }

            // --- the action bar and its menus, then ammo and buffs in use ---
            ActionBarHud bar = FindAnyObjectByType<ActionBarHud>();
            // The static local loadout, not the ship component used for the chandlery check, feeds
            // the ammo step and the later status log.
            ShipLoadout lo = ShipLoadout.Local;
            if (bar != null)
            {
                bar.DebugHover(2);		// tooltip of the boarding slot
                yield return Snap("01b_bar_tooltip_board", 0.15f);
                bar.DebugHover(-1);
                bar.DebugActivate(3);	// AMMO
                yield return Snap("01c_menu_ammo", 0.15f);
                bar.DebugActivate(3);
                bar.DebugActivate(5);	// ITEMS
                yield return Snap("01d_menu_items", 0.15f);
                bar.DebugActivate(5);
                bar.DebugActivate(7);	// BUFFS
                yield return Snap("01e_menu_buffs", 0.15f);
                bar.DebugActivate(7);
                bar.DebugActivate(8);	// MATERIALS
                yield return Snap("01f_menu_materials", 0.15f);
                bar.DebugActivate(8);
                bar.DebugActivate(4);	// HARPOONS
                yield return Snap("01g_menu_harpoons", 0.15f);
                bar.DebugActivate(4);
            }
            if (lo != null)
            {
                lo.SelectAmmo(3);
                lo.Use(14);
                lo.Use(16);
                yield return Snap("01h_ammo_heated_buffs", 0.6f);
            }

            // --- waterline profile of our ship ---
            EnsureCam();
            _cam.enabled = true;
            Vector3 sp = ship.transform.position;
            // Places the camera 34 units off the ship's right side and 2.2 up, looking 3.5 up at
            // the hull. It is disabled right after, so later HUD shots use the normal view again.
            _cam.transform.position = sp + ship.transform.right * 34f + Vector3.up * 2.2f;
            _cam.transform.LookAt(sp + Vector3.up * 3.5f);
            yield return Snap("02_waterline_side", 0.3f);
            _cam.enabled = false;

            // --- combat on: the player hull vs a hostile, watch bar + sliding %. ---
            ShipCannonBattery battery = ship.GetComponent<ShipCannonBattery>();
            ShipHullHealth target = NearestHostile(ship.transform);
            // With no hostile in reach, teleports to each non-merchant NPC group in map order, 0.6
            // radius on the -z side of its centre. At each group it polls up to 4 s for a hostile
            // before trying the next.
            if (target == null && MapRuntime.Current != null && MapRuntime.Current.Definition != null)
            {
                MapDefinition def = MapRuntime.Current.Definition;
                ShipMotor motorT = ship.GetComponent<ShipMotor>();
                if (motorT != null)
                {
                    foreach (NpcGroupDef g in def.npcGroups)
                    {
                        if (g.kind == NpcKind.Merchant) continue;
                        motorT.DevTeleport(g.center + new Vector3(0f, 0.3f, -g.radius * 0.6f), Quaternion.identity);
                        float seek = 0f;
                        target = NearestHostile(ship.transform);
                        while (target == null && seek < 4f)
                        {
                            seek += Time.unscaledDeltaTime;
                            yield return null;
                            target = NearestHostile(ship.transform);
                        }
                        if (target != null)
                        {
                            break;
                        }
                    }
                }
            }
            // Without a target, Finish quits after 0.6 s and every later step is skipped.
            if (target == null)
            {
                Debug.LogWarning("[SeeFight3D] HudCapture: no hostile");
                Finish();
                yield break;
            }
            Debug.Log($"[SeeFight3D] HudCapture target {target.name} hp={target.Hp:F0}/{target.MaxHp:F0}");
            // Moves the ship 38 units off the target's right, facing the target's heading. One
            // frame then passes before manual targeting.
            PlaceBeside(ship.transform, target.transform, 38f);
            yield return null;
            ship.GetComponent<ShipTargeting>()?.SetManual(target);
            bar?.DebugActivate(0);
            if (battery != null)
            {
                battery.AutoAttack = true;
            }
            bool combatSnap = false, midSnap = false, boarded = false;
            float fight = 0f;
            // Ends when the target is gone, sinks, or the fight counter passes 90. The counter
            // adds only loop-frame deltas, so time spent inside Snap and CloseUp is not counted.
            while (target != null && !target.IsSunk && fight < 90f)
            {
                // Re-places the ship every frame: 38 units while the target is above 40%, 18 units
                // at 40% or below. For example, Normalized 0.35 gives 18.
                bool closeIn = target.Normalized <= 0.4f;
                // Close in to boarding range when the fight says it's on.
                if (!closeIn)
                {
                    PlaceBeside(ship.transform, target.transform, 38f);
                }
                else
                {
                    PlaceBeside(ship.transform, target.transform, 18f);
                }
                fight += Time.deltaTime;
                float n = target.Normalized;
                // One-shot flags fire each shot once. A single hit from 1.0 to 0.5 triggers the
                // below-0.97 and below-0.62 steps in the same iteration, in that order.
                if (!combatSnap && n < 0.97f)
                {
                    combatSnap = true;
                    yield return Snap("04_hud_attack_auto", 0.05f);
                    yield return Snap("05_hud_heated_burn", 1.1f);
                }
                if (!midSnap && n < 0.62f)
                {
                    midSnap = true;
                    // Fire stops during the close-up. It resumes only if the target is still
                    // afloat and above 0.4, so boarding range never restarts Auto attack.
                    if (battery != null)
                    {
                        battery.AutoAttack = false;
                    }
                    yield return CloseUp(target, "06_damage_torn_sails");
                    if (battery != null && target != null && !target.IsSunk && target.Normalized > 0.4f)
                    {
                        battery.AutoAttack = true;
                    }
                }
                // Boarding happens once: Auto attack off, slot 1, then slot 2 after 0.3 s. Auto
                // attack is never re-enabled after this point.
                if (closeIn && !boarded)
                {
                    boarded = true;
                    if (battery != null)
                    {
                        battery.AutoAttack = false;
                    }
                    bar?.DebugActivate(1);
                    yield return new WaitForSeconds(0.3f);
                    bar?.DebugActivate(2);
                    Debug.Log($"[SeeFight3D] HudCapture boarding at hp={target.Normalized:P0}");
                    yield return Snap("07_hud_boarded", 0.35f);
                }
                yield return null;
            }
            // Clears Auto attack on every loop exit: sunk, destroyed or timed out.
            if (battery != null)
            {
                battery.AutoAttack = false;
            }

            // --- the sinking ship: first tear apart, then under the surface ---
            if (target != null && target.IsSunk)
            {
                Vector3 k = target.transform.position;
                // View the breakup from outside, beside the wreck.
                _cam.enabled = true;
                // Flat direction from our ship to the wreck. The camera sits 44 out past the
                // wreck, 18 to the side (from the cross product with up) and 8 up. If both
                // positions coincide, the direction normalizes to zero and only the side and up
                // terms remain zero as well, leaving the camera 8 above the wreck.
                Vector3 outw = (k - ship.transform.position);
                outw.y = 0;
                outw.Normalize();
                Vector3 sideA = Vector3.Cross(Vector3.up, outw);
                _cam.transform.position = k + outw * 44f + sideA * 18f + Vector3.up * 8f;
                _cam.transform.LookAt(k + Vector3.up * 3f);
                // Four shots at growing delays, about 8.3 s in total, follow the wreck from
                // breakup to gone.
                yield return Snap("08_breakup_crack", 1.1f);
                yield return Snap("09_breakup_rear", 1.6f);
                yield return Snap("10_breakup_founder", 2.4f);
                yield return Snap("11_breakup_gone", 3.2f);
                _cam.enabled = false;
            }
            else
            {
                Debug.LogWarning($"[SeeFight3D] HudCapture: target not sunk after {fight:F0}s");
            }

            // --- the loot toast and the rank-up ---
            yield return Snap("12_hud_loot_toast", 0.2f);
            CaptainProfile cpr = ship.GetComponent<CaptainProfile>();
            if (cpr != null)
            {
                // Renown is logged before and after the grant, together with the resulting rank
                // and its catalog name.
                long rBefore = cpr.Renown;
                cpr.DevRenown(30);
                yield return Snap("12b_rank_up", 2.6f);
                Debug.Log($"[SeeFight3D] HudCapture rank: renown {rBefore} -> {cpr.Renown}, rank {cpr.Rank} {RankCatalog.Name(cpr.Rank)}");
            }

            // --- repair slot, then the materials menu again ---
            if (bar != null)
            {
                bar.DebugActivate(9);
                yield return Snap("13_hud_repair", 1.2f);
                bar.DebugActivate(8);
                yield return Snap("14_menu_materials_after", 0.2f);
                bar.DebugActivate(8);
            }
            ShipHullHealth hull = ship.GetComponent<ShipHullHealth>();
            // Status line after the fight. Count indices 3, 18 and 22 appear under the labels
            // written in the message.
            Debug.Log($"[SeeFight3D] HudCapture player hull {hull.Hp:F0}/{hull.MaxHp:F0} ammo={lo?.SelectedAmmo} heated={lo?.Count(3)} planks={lo?.Count(18)} rope={lo?.Count(22)}");

            // --- own sinking: camera on the wreck ---
            Vector3 before = ship.transform.position;
            hull.DevSinkSelfServerRpc();
            wait = 0f;
            // Waits up to 5 s of unscaled time for the server to mark the hull sunk. The shots
            // follow even if it has not.
            while (!hull.IsSunk && wait < 5f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            EnsureCam();
            _cam.enabled = true;
            Vector3 me = ship.transform.position;
            // Looks 3 up at the ship from 52 to its right and 6 up. ClearView may rotate that
            // offset, and it ignores the ship's own meshes.
            _cam.transform.position = ClearView(me + Vector3.up * 3f, ship.transform.right * 52f + Vector3.up * 6f, ship.transform);
            _cam.transform.LookAt(me + Vector3.up * 3f);
            yield return Snap("15y_own_sinking", 1.2f);
            yield return Snap("15z_own_sinking_late", 1.6f);
            _cam.enabled = false;
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Snap("16_sunk_panel", 0.1f);

            // --- return to port: respawn after sinking ---
            SeaCommandPanel.DebugRespawn();
            wait = 0f;
            // Polls up to 8 s for IsSunk to clear. The log then reports hull state and the
            // distance from the pre-sink position.
            while (hull.IsSunk && wait < 8f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"[SeeFight3D] HudCapture respawn: sunk={hull.IsSunk} hp={hull.Hp:F0}/{hull.MaxHp:F0} moved={(ship.transform.position - before).magnitude:F0}m");
            yield return Snap("17_respawned", 0.3f);

            // --- Leave Game: must load the login scene again ---
            SceneManager.sceneLoaded += (sc, mode) =>
            {
                Debug.Log($"[SeeFight3D] HudCapture leave: back to scene {sc.name}");
                Debug.Log("[SeeFight3D] HudCapture done");
                Application.Quit();
            };
            SeaCommandPanel.DebugLeave();
            // If no scene loads within 8 real seconds, a warning is logged and Finish quits
            // instead.
            yield return new WaitForSecondsRealtime(8f);
            Debug.LogWarning("[SeeFight3D] HudCapture leave: no return to login within 8 s");
            Finish();
        }

        /// <summary>
        /// Created once. It copies the main camera's settings when one exists, then overrides depth
        /// and field of view. It starts disabled so it never replaces the main view unasked.
        /// </summary>
        void EnsureCam()
        {
            if (_cam != null)
            {
                return;
            }
            _cam = new GameObject("HudCaptureCam", typeof(Camera)).GetComponent<Camera>();
            if (Camera.main != null)
            {
                _cam.CopyFrom(Camera.main);
            }
            _cam.depth = 60;
            _cam.fieldOfView = 42f;
            _cam.enabled = false;
        }

        /// <summary>
        /// A camera position from which no large mesh outside the given ship blocks
        /// the look point; tries the offset in four quarter turns.
        /// </summary>
        static Vector3 ClearView(Vector3 look, Vector3 offset, Transform ship)
        {
            // Collects all mesh renderers once and reuses the list across the four tries.
            MeshRenderer[] all = FindObjectsByType<MeshRenderer>();
            for (int tries = 0; tries < 4; tries++)
            {
                // Rotates the offset by 0, 90, 180 and 270 degrees about the vertical, keeping its
                // height and length.
                Vector3 pos = look + Quaternion.Euler(0f, 90f * tries, 0f) * offset;
                Vector3 to = look - pos;
                float dist0 = to.magnitude;
                Ray r = new Ray(pos, to / dist0);
                bool blocked = false;
                foreach (MeshRenderer m in all)
                {
                    // Skips destroyed or disabled renderers and every mesh under the given ship,
                    // so the subject cannot block its own view.
                    if (m == null || !m.enabled || m.transform.IsChildOf(ship))
                    {
                        continue;
                    }
                    Bounds b = m.bounds;
                    // Meshes under 2 units tall or wider than 400 along x are never treated as
                    // blockers.
                    if (b.size.y < 2f || b.size.x > 400f)	// skip flat and huge meshes
                    {
                        continue;
                    }
                    // A hit counts only if it lands more than 4 units before the look point. With
                    // the own-sinking offset of about 52.35 long, hits nearer than about 48.35
                    // block.
                    if (b.IntersectRay(r, out float d) && d < dist0 - 4f)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    return pos;
                }
            }
            // When all four directions are blocked, the unrotated offset is used.
            return look + offset;	// fall back to the standard view
        }

        /// <summary>
        /// Puts the camera 24 off the hull's left, 12 behind and 4 up, looking 6 above the hull.
        /// The name gets the health percent, so Normalized 0.617 yields "_hp62".
        /// </summary>
        IEnumerator CloseUp(ShipHullHealth h, string name)
        {
            _cam.enabled = true;
            Vector3 p = h.transform.position;
            _cam.transform.position = ClearView(p + Vector3.up * 6f, -h.transform.right * 24f - h.transform.forward * 12f + Vector3.up * 4f, h.transform);
            _cam.transform.LookAt(p + Vector3.up * 6f);
            yield return Snap(name + "_hp" + Mathf.RoundToInt(h.Normalized * 100f), 0.45f);
            _cam.enabled = false;
        }

        void Finish()
        {
            Debug.Log("[SeeFight3D] HudCapture done");
            // Logs completion, then quits 0.6 s later through Invoke on this component.
            Invoke(nameof(Quit), 0.6f);
        }

        void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Skips sunk ships, the given transform, and names starting "PlayerShip" or
        /// "Npc_Merchant", then picks the smallest squared distance. In even UTC minutes
        /// "Npc_PirateLight" ships have their squared distance cut to 1%, and in odd minutes all
        /// others do. A favoured ship 300 away (90000 becomes 900) therefore beats one 40 away
        /// (1600).
        /// </summary>
        static ShipHullHealth NearestHostile(Transform me)
        {
            ShipHullHealth best = null;
            float bd = float.MaxValue;
            foreach (ShipHullHealth h in FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.IsSunk || h.transform == me || h.name.StartsWith("PlayerShip") || h.name.StartsWith("Npc_Merchant"))
                {
                    continue;
                }
                float d = (h.transform.position - me.position).sqrMagnitude;
                bool wantWarship = DateTime.UtcNow.Minute % 2 == 0;
                if (wantWarship == h.name.StartsWith("Npc_PirateLight"))
                {
                    d *= 0.01f;    // prefer the side this pass asks for
                }
                if (d < bd)
                {
                    bd = d;
                    best = h;
                }
            }
            return best;
        }

        static void PlaceBeside(Transform ship, Transform target, float gap)
        {
            // Offset along the target's right by gap, at the ship's own height, heading along the
            // target's flattened forward.
            Vector3 p = target.position + target.right * gap;
            p.y = ship.position.y;
            Quaternion rot = Quaternion.LookRotation(new Vector3(target.forward.x, 0f, target.forward.z));
            // Teleport through the motor when there is one, else through the
            // NetworkTransform when this side may commit it.
            NetworkTransform net = ship.GetComponent<NetworkTransform>();
            ShipMotor motor = ship.GetComponent<ShipMotor>();
            // The motor path wins whenever a ShipMotor exists. The NetworkTransform is used only
            // when it is spawned and this side may commit. Otherwise the transform is set
            // directly.
            if (motor != null)
            {
                motor.DevTeleport(p, rot);
            }
            else if (net != null && net.IsSpawned && net.CanCommitToTransform)
            {
                net.Teleport(p, rot, ship.localScale);
            }
            else
            {
                ship.SetPositionAndRotation(p, rot);
            }
        }

        IEnumerator Snap(string name, float wait)
        {
            // Scaled-time wait, so shots after a time-scale change stretch or shrink with it.
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
            // Re-centres the follow camera if one exists. WaitForEndOfFrame then lets the frame,
            // UI included, finish rendering before capture.
            ShipCameraFollow.Instance?.SnapToShip();
            yield return new WaitForEndOfFrame();
            // The millisecond UTC stamp keeps file names distinct and sorted by capture time.
            string path = Path.Combine(_dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            // One more frame passes before the path is logged.
            yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }
    }
}
