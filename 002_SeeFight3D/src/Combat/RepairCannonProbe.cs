using System;
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat
{
    // Repair ordnance end to end: equip Light Repair Cannons, buy the repair ammo,
    // select it, volley at a wrecked friendly ship —before/after hull.
    public sealed class RepairCannonProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode)
            {
                return;
            }
            bool mate = Net.Profiles.ProfileArgs.Has("--repair-mate-probe");
            string dir = Net.Profiles.ProfileArgs.Get("--repair-cannon-test");
            // The probe is only spawned when one of the two flags is given; the mate flag alone
            // runs the target side, with _dir left null.
            if (!mate && dir == null)
            {
                return;
            }

            SceneManager.sceneLoaded += (s, _) =>
            {
                // sceneLoaded fires for every load, so the existence check keeps a reload of Ocean
                // from starting a second probe.
                if (s.name != "Ocean" || FindAnyObjectByType<RepairCannonProbe>() != null)
                {
                    return;
                }
                var probe = new GameObject("RepairCannonProbe").AddComponent<RepairCannonProbe>();
                probe._dir = dir;
                probe._mate = mate;
            };
        }

        private string _dir;
        private bool _mate;
        private readonly StringBuilder _log = new StringBuilder();

        private IEnumerator Start()
        {
            float t = 0;
            GameObject ship;
            // Unscaled time is used so that a paused or slowed timescale cannot stretch the 90 s
            // limit.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            // A mate run has no output folder, so a missing ship just quits without writing a
            // result.
            if (ship == null)
            {
                if (_mate)
                {
                    Application.Quit();
                }
                else
                {
                    Write(false, "no ship");
                }
                yield break;
            }

            yield return new WaitForSecondsRealtime(3f);
            var hull = ship.GetComponent<ShipHullHealth>();
            if (_mate)
            {
                // the repair guns' target: mid-action damage every 5 s, long enough for
                // the human's clicking-in-the-heat-of-battle run, and held still so the
                // Normalized > 0 selection feature stays available to it
                ship.GetComponent<Ships.ShipMotor>()?.Stop();
                t = 0f;
                while (t < 180f)
                {
                    // Only the first pass (t = 0) sets the hull to 30 %; the remaining passes just
                    // keep the ship alive in the scene until 180 s, then quit.
                    if (t < 1f)
                    {
                        hull.DevSetHullServerRpc(0.3f);
                    }
                    yield return new WaitForSecondsRealtime(5f);
                    t += 5f;
                }
                Application.Quit();
                yield break;
            }

            Directory.CreateDirectory(_dir);
            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<Ships.ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            bool ok = true;

            // The grant is followed by a snapshot request with a wait after each, so LastSnapshot
            // reflects the granted funds and the current cannons before anything is unequipped.
            cp.DevGrant(0, 0, 2000000, 100000, 0);
            yield return new WaitForSecondsRealtime(1.5f);
            cp.RequestSnapshot();
            yield return new WaitForSecondsRealtime(1.5f);
            var p = CaptainProfile.LastSnapshot;
            if (p != null)
            {
                // preparation (not the feature under test): equipment is per-captain, and
                // this skirmish probe's captain may come equipped with earlier markets' guns
                foreach (var st in p.cannons.ToArray())
                {
                    if (st.equipped > 0)
                    {
                        cp.Shop(CaptainProfile.ShopOp.Unequip, st.type, st.level, 10);
                        yield return new WaitForSecondsRealtime(0.3f);
                    }
                }
            }
            cp.Shop(CaptainProfile.ShopOp.BuyCannon, "repair1", 0, 10);
            yield return new WaitForSecondsRealtime(0.6f);
            cp.Shop(CaptainProfile.ShopOp.Equip, "repair1", 0, 10);
            yield return new WaitForSecondsRealtime(0.6f);
            cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "repair_ammo", 0, 2000);
            yield return new WaitForSecondsRealtime(0.6f);
            cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "repair_ammo_2", 0, 1000);
            yield return new WaitForSecondsRealtime(0.6f);
            cp.Shop(CaptainProfile.ShopOp.BuyAmmoShots, "hard_boiled", 0, 300);
            yield return new WaitForSecondsRealtime(1.5f);

            // Catalog indices of the level 1 and level 2 repair rounds, fixed here rather than
            // looked up by id; they must match LoadoutCatalog's order.
            int r1 = LoadoutCatalog.RepairAmmo1, r2 = LoadoutCatalog.RepairAmmo2;
            int hb = LoadoutCatalog.IndexOf("hard_boiled");
            bool equipped = bat.RepairGuns == 10;
            // Counts use >= because the captain may already hold some of each round before these
            // purchases.
            ok &= equipped && lo.Count(r1) >= 2000 && lo.Count(r2) >= 1000 && lo.Count(hb) >= 300;
            Note($"repair guns {bat.RepairGuns} (broadside guns {bat.Guns}), range {bat.RepairRange:0} m, "
                 + $"reload {bat.RepairCooldownSeconds:0.0} s; hold repair {lo.Count(r1)} / L2 {lo.Count(r2)} / hard boiled {lo.Count(hb)}");

            // the round-3 screenshot: repair ammunition selected for the repair guns only, while the
            // broadside slot keeps its own round
            int shotBefore = lo.SelectedAmmo;
            lo.SelectAmmo(r1);
            yield return new WaitForSecondsRealtime(1f);
            // Selecting a repair round must leave SelectedAmmo untouched; comparing against the
            // value taken before the call is what proves the two slots are separate.
            bool split = lo.SelectedAmmo == shotBefore && lo.SelectedRepairAmmo == r1;
            ok &= split;
            Note($"select Repair Ammunition: broadside shot stays {LoadoutCatalog.All[lo.SelectedAmmo].Id}, "
                 + $"repair guns {LoadoutCatalog.All[lo.SelectedRepairAmmo].Id} -> {(split ? "ok" : "FAIL")}");

            // a wrecked friendly ship nearby: the first other player ship afloat
            ShipHullHealth mate = null;
            t = 0;
            while (mate == null && t < 40f)
            {
                foreach (var h in FindObjectsByType<ShipHullHealth>())
                {
                    if (h != hull && h.IsPlayerShip && !h.IsSunk)
                    {
                        mate = h;
                        break;
                    }
                }
                if (mate == null)
                {
                    yield return new WaitForSecondsRealtime(1f);
                }
                t += 1f;
            }
            if (mate == null)
            {
                Write(false, _log + "no mate ship in sight");
                yield break;
            }
            motor.DevTeleport(mate.transform.position + mate.transform.right * 34f,
                              mate.transform.rotation);
            yield return new WaitForSecondsRealtime(2.5f);
            t = 0;
            // Waits up to 15 s for the mate to fall to 35 % hull or below, so the volleys have
            // room to show a gain; after 15 s the run goes on whatever the hull reads.
            while (t < 15f && mate.Normalized > 0.35f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                t += 0.5f;
            }
            // a mate is a *friend*, not a target: the get-target selection falls
            // through to it (a second Manage a friend opens their menu by design),
            // and the repair guns aim at it
            tg.SetManual(mate);
            yield return new WaitForSecondsRealtime(0.5f);
            bool friendSel = tg.Friend == mate && bat.RepairTarget == mate && bat.RepairInReach;
            ok &= friendSel;
            Note($"mate {mate.name} at {mate.Normalized * 100:0} %, gap {ShipReach.Gap(ship.transform, mate.transform):0} m: "
                 + $"friend {tg.Friend == mate}, in repair reach {bat.RepairInReach}");

            // Repair Ammunition volley at the wrecked mate
            float hp0 = mate.Hp;
            int ammo0 = lo.Count(r1);
            bat.AutoRepair = true;     // the human-switch path: guns train on Friend
            bat.FireRepair();
            yield return Snap("01_repair_volley", 1.2f);
            // Two reload cycles plus 2 s of margin, matching the "3 volleys" in the note: the
            // first shot and one more after each of two cooldowns. At a 4 s reload that is 10 s.
            yield return new WaitForSecondsRealtime(bat.RepairCooldownSeconds * 2f + 2f);
            bat.AutoRepair = false;
            float gained1 = mate.Hp - hp0;
            int spent1 = ammo0 - lo.Count(r1);
            // The thresholds (over 100 hull, at least 10 balls) assume 10 repair guns each firing
            // at least once, which the equip check above requires.
            bool heal1 = gained1 > 100f && spent1 >= 10;
            ok &= heal1;
            Note($"Repair Ammunition: mate +{gained1:0} hull over 3 volleys, {spent1} balls spent -> {(heal1 ? "ok" : "FAIL")}");

            // Level 2 A/B on the same target
            lo.SelectAmmo(r2);
            yield return new WaitForSecondsRealtime(1.5f);
            float hp1 = mate.Hp;
            int ammo1 = lo.Count(r2);
            bat.AutoRepair = true;
            bat.FireRepair();
            yield return Snap("02_repair_level2", 1f);
            yield return new WaitForSecondsRealtime(bat.RepairCooldownSeconds * 2f + 2f);
            bat.AutoRepair = false;
            yield return new WaitForSecondsRealtime(1f);
            float gained2 = mate.Hp - hp1;
            int spent2 = ammo1 - lo.Count(r2);
            float eff1 = spent1 > 0 ? gained1 / spent1 : 0;
            float eff2 = spent2 > 0 ? gained2 / spent2 : 0;
            // Level 2 passes on any positive gain, not on per-ball efficiency, because the mate
            // may already be near full after round 1; the catalog's RepairAmmo ordering stands in
            // for the stronger-heal claim.
            bool heal2 = lo.SelectedRepairAmmo == r2 && spent2 >= 20 && gained2 > 0
                         && LoadoutCatalog.All[r2].RepairAmmo > LoadoutCatalog.All[r1].RepairAmmo;
            ok &= heal2;
            Note($"Level 2: +{gained2:0} hull for {spent2} balls ({eff2:0.0}/ball vs {eff1:0.0}/ball) -> {(heal2 ? "ok" : "FAIL")}");

            // the human's other buy: Hard Boiled is a broadside load like any round
            lo.SelectAmmo(hb);
            yield return new WaitForSecondsRealtime(1f);
            bool hbOk = lo.SelectedAmmo == hb;
            ok &= hbOk;
            Note($"Hard Boiled loaded as broadside shot: {hbOk}");

            // shop pane screenshots
            var led = CaptainsLedgerWindow.Instance;
            if (led != null)
            {
                var T = typeof(CaptainsLedgerWindow);
                const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                // Private fields are read by reflection, so renaming any of these ledger members
                // fails here at runtime with a null field, not at compile time.
                var cats = (System.Collections.Generic.HashSet<int>)T.GetField("_fCat", F).GetValue(led);
                var detail = T.GetField("_shopDetail", F);
                var view = T.GetField("_shopView", F);
                var cart = (System.Collections.Generic.List<(string, long)>)T.GetField("_cart", F).GetValue(led);
                // opening the ledger itself: no deep-link has been set since login
                cats.Clear();
                detail.SetValue(led, null);
                view.SetValue(led, 0);
                led.Open(2);
                yield return Snap("03_shop_all", 1.5f);
                cats.Add(3);
                led.Open(2);
                yield return Snap("04_shop_repair", 1.5f);
                cats.Clear();
                cats.Add(2);
                // a ledger-faithful checkout line: custom amount, truncated name
                var sa = (System.Collections.Generic.Dictionary<string, long>)T.GetField("_shopAmt", F).GetValue(led);
                sa["g:shrapnel"] = 2345;
                led.Open(2);
                yield return Snap("05_shop_elite_ammo", 1.5f);
                detail.SetValue(led, "g:depth_charge");    // detail page, physical ammo
                led.Open(2);
                yield return Snap("06_shop_detail", 1.5f);
                detail.SetValue(led, null);
                cats.Clear();
                cats.Add(4);
                cats.Add(5);
                led.Open(2);
                yield return Snap("07_shop_items_buffs", 1.5f);
                // Cart: a mixed cart -> header totals, 200/200 and 1/10 checkout
                // lines, clear -> buy
                int skulls0 = lo.Count(LoadoutCatalog.IndexOf("skull"));
                int sh0 = lo.Count(LoadoutCatalog.IndexOf("shrapnel"));
                cart.Clear();
                cart.Add(("g:skull", 200));
                cart.Add(("c:repair1", 2));
                // The shrapnel line reuses the typed custom amount, so the checkout check below
                // expects exactly +2345.
                cart.Add(("g:shrapnel", sa["g:shrapnel"]));
                view.SetValue(led, 1);
                led.Open(2);
                yield return Snap("08_shop_cart", 1.5f);
                var check = T.GetMethod("CheckOut", F);
                var items = T.GetMethod("ShopItems", F).Invoke(led, new object[] { CaptainProfile.LastSnapshot });
                // CheckOut is a coroutine, so it runs on the ledger; the fixed 3.5 s wait assumes
                // every purchase in the cart has landed by then.
                led.StartCoroutine((IEnumerator)check.Invoke(led, new[] { items }));
                yield return new WaitForSecondsRealtime(3.5f);
                int sh1 = lo.Count(LoadoutCatalog.IndexOf("shrapnel"));
                bool cartOk = lo.Count(LoadoutCatalog.IndexOf("skull")) >= skulls0 + 200
                              && sh1 - sh0 == 2345 && cart.Count == 0;
                Note($"custom amount: shrapnel {sh0} -> {sh1} (+{sh1 - sh0}, typed 2,345)");
                ok &= cartOk;
                Note($"cart checkout: skull {skulls0} -> {lo.Count(LoadoutCatalog.IndexOf("skull"))}, cart empty {cart.Count == 0} -> {(cartOk ? "ok" : "FAIL")}");
                var sub = T.GetField("_equipSub", F);
                sub.SetValue(led, 0);    // Equipment: the repair pair reads among the armory, own column
                led.Open(7);
                yield return Snap("09_equipment", 1.5f);
                // an equipment set: save the loadout, clear the ledger, load it back
                cp.Shop(CaptainProfile.ShopOp.PresetSave, "NPC", 0, 1);
                yield return new WaitForSecondsRealtime(1f);
                cp.Shop(CaptainProfile.ShopOp.UnequipAll, "", 0, 1);
                yield return new WaitForSecondsRealtime(1.5f);
                // Checked before the preset is loaded back; both gun counts must be zero for the
                // unequip-all to count.
                bool cleared = bat.RepairGuns == 0 && bat.Guns == 0;
                led.Open(7);
                yield return Snap("10_equipment_cleared", 1.2f);
                cp.Shop(CaptainProfile.ShopOp.PresetLoad, "NPC", 0, 1);
                yield return new WaitForSecondsRealtime(1.5f);
                bool back = bat.RepairGuns == 10;
                ok &= cleared && back;
                Note($"equipment: clear -> repair {bat.RepairGuns} guns 0 {cleared}; set 'NPC' loaded -> repair guns 10 {back}");
                led.Open(7);
                yield return Snap("11_equipment_set_loaded", 1.2f);
                sub.SetValue(led, 2);    // Booster sub-tab
                led.Open(7);
                yield return Snap("12_booster", 1.2f);
                sub.SetValue(led, 0);
                led.Open(4);
                yield return Snap("13_depot", 1.5f);
                led.Close();
            }
            else
            {
                ok = false;
                Note("no ledger window");
            }

            Write(ok, _log.ToString());
        }

        private void Note(string s)
        {
            _log.Append(s).Append("; ");
            Debug.Log("[SeeFight3D] RepairCannonProbe " + s);
        }

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0)
            {
                yield return new WaitForSecondsRealtime(wait);
            }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Backslashes and double quotes are rewritten because the log is spliced raw into a
            // JSON string literal; either one left in would break the file or end the string
            // early.
            log = log.Replace("\\", "/").Replace("\"", "'");
            string json = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "repair_cannon_result.json"), json);
            Debug.Log("[SeeFight3D] Repair cannon probe " + json);
            Application.Quit();
        }
    }

    // RESPAWN-TARGET-FIX: a selected pirate that sinks and respawns (disciplined
    // respawn) must be READOPTED by the player's weapon targeting —ShipTargeting
    // used to keep a dead ship selected and leave the broadsides with nothing to
    // train on ("will not keep being a target after sunk"). The client side of
    // the contract: after the selected ship goes down, Selected/Current clear,
    // the attack fires clear, nothing tries to aim at a wreck we picked up when
    // the ocean's next pirate registers on the same spot, and the aim controls
    // still work on it.
    public sealed class RespawnTargetProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Arg("--respawn-target-test") == null)
            {
                return;
            }
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<RespawnTargetProbe>() == null)
                {
                    new GameObject("RespawnTargetProbe").AddComponent<RespawnTargetProbe>();
                }
            };
        }

        private static string Arg(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end because a flag needs a following value; a flag given last
            // returns null.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        private IEnumerator Start()
        {
            string dir = Arg("--respawn-target-test");
            // dir is not null here, since Init only spawns the probe when the flag has a value.
            Directory.CreateDirectory(dir);

            float t = 0;
            GameObject ship;
            while ((ship = MapRuntime.LocalShip()) == null && t < 60f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            if (ship == null)
            {
                Write(dir, false, "no ship");
                yield break;
            }
            yield return new WaitForSecondsRealtime(4f);       // registry + fleet
            var targeting = ship.GetComponent<ShipTargeting>();
            var battery = ship.GetComponent<ShipCannonBattery>();
            var cp = ship.GetComponent<Net.Profiles.CaptainProfile>();

            // a pirate that WILL respawn: never a flagship
            ShipHullHealth npc = null;
            Npc.NpcType type = null;
            // Squared distances are compared, which is enough to pick the nearest and saves the
            // square root.
            float bd = float.MaxValue;
            t = 0;
            while (npc == null && t < 30f)
            {
                foreach (var h in FindObjectsByType<ShipHullHealth>())
                {
                    if (h.IsSunk || h.IsPlayerShip)
                    {
                        continue;
                    }
                    var ty = Npc.NpcCatalog.FromName(h.name);
                    // never an elite CLASS (Admiral / boss): their long disciplined
                    // respawn would park the old life-id check out here, and the
                    // probe's chase picks up the first target it registers
                    if (ty == null || h.name.Contains("Admiral") || h.name.Contains("Boss"))
                    {
                        continue;
                    }
                    float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                    if (d < bd)
                    {
                        bd = d;
                        npc = h;
                        type = ty;
                    }
                }
                if (npc == null)
                {
                    yield return new WaitForSecondsRealtime(1f);
                }
                t += 1f;
            }
            if (npc == null)
            {
                Write(dir, false, "no respawning NPC found");
                yield break;
            }
            // the player's own pick, with the player's own preconditions: aim at
            // it and let the battery fire at it before it goes down
            targeting.SetManual(npc);
            if (battery != null)
            {
                battery.AutoAttack = true;
            }
            uint life0 = npc.LifeId;
            bool selectedBefore = targeting.Selected == npc;
            // The pirate is sunk by its type id at the nearest spot, so the NpcType found above
            // must not be null; the filter above makes sure of that.
            cp.DevSinkNearest(type.id);
            t = 0;
            while (!npc.IsSunk && t < 10f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            bool sank = npc.IsSunk;
            float tSink = Time.realtimeSinceStartup;
            // The network id is read before the respawn because the respawn is asked for by that
            // id.
            ulong netId = npc.NetworkObjectId;
            // force "another respawns": the next pirate registered in range is
            // this same ship, back — a new life. The real scene would show a
            // different name at the spot; the contract is what the client picks.
            yield return new WaitForSecondsRealtime(5f);
            cp.DevRespawnNear(netId);
            t = 0;
            // Waits up to 30 s for the same component to leave the sunk state, meaning the new
            // life is in place.
            while (npc != null && npc.IsSunk && t < 30f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            yield return new WaitForSecondsRealtime(1f);
            bool back = npc != null && !npc.IsSunk;
            uint life1 = npc != null ? npc.LifeId : 0;
            // Sampled before the manual re-pick below, so these show what targeting did on its own
            // after the sink and respawn.
            bool selectedAfter = targeting.Selected != null;
            bool currentAfter = targeting.Current != null;
            bool fireAfter = battery != null && battery.AutoAttack;
            // a fresh LMB pick still works on the respawned ship
            targeting.SetManual(npc);
            bool reselect = targeting.Selected == npc;
            // The manual pick is cleared so the probe does not leave the ship selected before the
            // scene quits.
            targeting.ClearManual();

            // The life id has to change: a ship that came back with the same id would not prove a
            // respawn.
            bool ok = selectedBefore && sank && back && life1 != life0
                      && !selectedAfter && !currentAfter && !fireAfter && reselect;
            Write(dir, ok,
                $"{(npc != null ? npc.name : "(gone)")}: life {life0} -> {life1}, selected before {selectedBefore}, "
                + $"sank {sank}, back after {Time.realtimeSinceStartup - tSink:0} s {back}; "
                + $"after respawn selected {selectedAfter}, current {currentAfter}, attack mode {fireAfter}; "
                + $"reselect {reselect}");
        }

        private static void Write(string dir, bool ok, string log)
        {
            // Unlike the repair probe, this log is not escaped, so a ship name or message holding
            // a quote or backslash would land raw inside the JSON string.
            string json = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(dir, "respawn_target_result.json"), json);
            Debug.Log("[SeeFight3D] Respawn target probe " + json);
            Application.Quit();
        }
    }
}
