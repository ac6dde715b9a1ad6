/*
 * Runs a scripted check of four consumable cards on the local ship when the game is started
 * outside batch mode with --items-test. Init attaches one probe once the Ocean scene loads and
 * hands it the argument as its output folder. Start buys the cards through the shop with dev gold,
 * then checks three of them in turn: Skyfire damage on the nearest NPC, the change in the
 * Windstorm range multiplier, and the size of the Triton's Blessing heal after the hull is set
 * through a dev RPC. Each check is logged by Note and folded into one pass flag. Start then opens
 * ledger views by writing private fields through reflection and takes screenshots, and Write
 * stores items_result.json and quits.
 */
using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// --items-test [snapDir]: per-card behaviour + loadout-UI sweep. Buys
    /// Skyfire, Windstorm, Super Armor Plates and Triton's Blessing, then
    /// verifies on the water: Skyfire damage on an NPC, the Windstorm range
    /// multiplier, and Triton's roughly +2500 self heal. Screenshots the shop
    /// views and the booster card.
    /// </summary>
    public sealed class ItemsReworkProbe : MonoBehaviour
    {
        /// <summary>
        /// Output folder from the --items-test argument. It is assigned right after AddComponent
        /// and read by Start, Snap and Write.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Holds every Note as "text; " for the single log string that Write stores.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Batch mode or a null argument lookup keeps the scene hook from being registered.
            if (Application.isBatchMode || ProfileArgs.Get("--items-test") == null) return;
            SceneManager.sceneLoaded += (scene, _) =>
            {
                // Guards against a second probe when Ocean is loaded again.
                if (scene.name == "Ocean" && FindAnyObjectByType<ItemsReworkProbe>() == null)
                    new GameObject("ItemsReworkProbe").AddComponent<ItemsReworkProbe>()._dir =
                        ProfileArgs.Get("--items-test");
            };
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;
            GameObject ship;
            // Waits for the local ship for up to 90 s of unscaled time, checking once per frame.
            while ((ship = MapRuntime.LocalShip()) == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var cp = ship.GetComponent<CaptainProfile>();
            var lo = ship.GetComponent<ShipLoadout>();
            var hull = ship.GetComponent<ShipHullHealth>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            bool ok = true;

            // Indices are resolved once and used for both counts and Use calls. The ids passed to
            // Shop below are the same ids looked up here.
            int sky = LoadoutCatalog.IndexOf("thunder_rocket"); // Skyfire
            int wind = LoadoutCatalog.IndexOf("windstorm");
            int plates = LoadoutCatalog.IndexOf("super_plates");
            int triton = LoadoutCatalog.IndexOf("menders_draught"); // Triton's Blessing

            // Buy each card with dev gold through the regular shop path.
            cp.DevGrant(0, 0, 0, 50000, 0);
            yield return new WaitForSecondsRealtime(1.5f);
            // Counts read before buying are the baseline, so cards already owned do not matter:
            // buying 5 Skyfire when holding 3 must leave exactly 8.
            int s0 = lo.Count(sky), w0 = lo.Count(wind), p0 = lo.Count(plates), t0 = lo.Count(triton);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "thunder_rocket", 0, 5);
            yield return new WaitForSecondsRealtime(0.4f);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "windstorm", 0, 20);
            yield return new WaitForSecondsRealtime(0.4f);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "super_plates", 0, 5);
            yield return new WaitForSecondsRealtime(0.4f);
            cp.Shop(CaptainProfile.ShopOp.BuyItem, "menders_draught", 0, 2);
            yield return new WaitForSecondsRealtime(1.5f);
            // Uses exact equality, so a purchase that delivers more or fewer cards than asked
            // fails the check.
            bool bought = lo.Count(sky) == s0 + 5 && lo.Count(wind) == w0 + 20
                          && lo.Count(plates) == p0 + 5 && lo.Count(triton) == t0 + 2;
            ok &= bought;
            Note($"bought: Skyfire {s0}->{lo.Count(sky)}, Windstorm {w0}->{lo.Count(wind)}, "
                 + $"Super Armor Plates {p0}->{lo.Count(plates)}, Triton's Blessing {t0}->{lo.Count(triton)} -> {bought}");

            // water: the nearest NPC in the Emerald Sea. Close to 70 m, one Skyfire.
            Vector3 home = Vector3.zero;
            // The Emerald Sea offset is used only when SeaWorld is active and the region exists.
            // Otherwise home stays at the origin.
            if (SeaWorld.Active)
            {
                var reg = SeaWorld.Get("emerald");
                if (reg != null) home = reg.offset;
            }
            // Moves to a fixed spot relative to home and waits 4 s before searching for targets.
            motor.DevTeleport(home + new Vector3(200f, 0f, 120f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(4f);
            ShipHullHealth npc = null;
            float best = float.MaxValue;
            foreach (var s in FindObjectsByType<ShipHullHealth>())
                if (s != hull && !s.IsSunk && !s.IsPlayerShip && !s.name.StartsWith("Npc_Merchant"))
                {
                    float d = (s.transform.position - ship.transform.position).sqrMagnitude;
                    if (d < best) { best = d; npc = s; }
                }
            // When no NPC is found, the run is marked failed and the Skyfire part is skipped, but
            // the Windstorm and Triton checks still run.
            if (npc != null)
            {
                // Places the ship 70 units behind the NPC along its forward axis, with the same
                // heading.
                motor.DevTeleport(npc.transform.position - npc.transform.forward * 70f, npc.transform.rotation);
                yield return new WaitForSecondsRealtime(2.5f);
                tg.SetManual(npc);
                yield return new WaitForSecondsRealtime(0.5f);
                float h0 = npc.Hp;
                lo.Use(sky);
                yield return new WaitForSecondsRealtime(3f);
                float dealt = h0 - npc.Hp;
                // Needs at least 400 damage, or h0 - 1 against a weaker target; for example h0 =
                // 250 gives a bar of 249.
                bool sk = dealt >= Mathf.Min(400f, h0 - 1f);
                ok &= sk;
                Note($"Skyfire on {npc.name}: hull {h0:0} -> {npc.Hp:0} ({dealt:0}) -> {sk}");
                yield return Snap("01_skyfire", 0.2f);
            }
            else { ok = false; Note("no NPC in sight"); }

            // Windstorm: +33% range.
            if (lo.ToggleOn(wind)) { lo.Use(wind); yield return new WaitForSecondsRealtime(1.5f); }
            // If Windstorm was already on, the Use above switched it off first. So r0 is read with
            // it off, and the next Use turns it on.
            float r0 = lo.RangeMultiplier;
            lo.Use(wind);
            yield return new WaitForSecondsRealtime(1.5f);
            float r1 = lo.RangeMultiplier;
            // Compares the ratio r1 / r0 with 1.33 within 0.02: going from 1.00 to 1.33 passes,
            // and 1.00 to 1.30 fails. Max keeps the division off zero.
            bool ws = Mathf.Abs(r1 / Mathf.Max(0.01f, r0) - 1.33f) < 0.02f;
            ok &= ws;
            Note($"Windstorm on: range multiplier {r0:0.00} -> {r1:0.00} -> {ws}");

            // Triton's Blessing: about +2500 self heal.
            motor.DevTeleport(new Vector3(0, 0, -300f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(8f); // out of combat
            // Sets the hull through the dev RPC after the out-of-combat wait, then pauses 1 s so
            // hp0 is read after the change.
            hull.DevSetHullServerRpc(0.5f);
            yield return new WaitForSecondsRealtime(1f);
            float hp0 = hull.Hp;
            lo.Use(triton);
            yield return new WaitForSecondsRealtime(1.5f);
            float healed = hull.Hp - hp0;
            // Passes only for a gain strictly between 2400 and 2600.
            bool tr = healed > 2400f && healed < 2600f;
            ok &= tr;
            Note($"Triton's Blessing: hull {hp0:0} -> {hull.Hp:0} (+{healed:0}) -> {tr}");

            // ledger: shop views and the booster card
            var led = CaptainsLedgerWindow.Instance;
            // The whole ledger part is skipped when no window instance exists; ok then depends
            // only on the checks above.
            if (led != null)
            {
                // _fCat is fetched by reflection, and that same HashSet is then changed in place,
                // so Clear and Add alter the window's live category filter.
                var catsF = typeof(CaptainsLedgerWindow).GetField("_fCat",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var cats = (System.Collections.Generic.HashSet<int>)catsF.GetValue(led);
                // Each private view field is set by reflection before Open, so the window opens on
                // the chosen view.
                typeof(CaptainsLedgerWindow).GetField("_shopView",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, 3); // featured bundles
                led.Open(2);
                yield return Snap("00_shop_featured", 1.5f);
                typeof(CaptainsLedgerWindow).GetField("_shopView",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, 0);
                // The filter is cleared and given categories 4 and 5 for the items view, then
                // cleared again after the screenshot.
                cats.Clear();
                cats.Add(4);
                cats.Add(5); // Items & Buffs
                led.Open(2);
                yield return Snap("02_shop_items_buffs", 1.5f);
                cats.Clear();
                // equip booster card
                typeof(CaptainsLedgerWindow).GetField("_equipSub",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, CaptainsLedgerWindow.EquipSub.Booster);
                led.Open(7);
                yield return Snap("03_booster", 1.5f);
                // Sets the equip sub-view back to Items once the booster screenshot is taken.
                typeof(CaptainsLedgerWindow).GetField("_equipSub",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, CaptainsLedgerWindow.EquipSub.Items);
                // ships view
                typeof(CaptainsLedgerWindow).GetField("_shopView",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, 2);
                led.Open(2);
                yield return Snap("04_shop_ships", 1.5f);
                // Sets _shopView back to 0 before the window is closed.
                typeof(CaptainsLedgerWindow).GetField("_shopView",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(led, 0);
                led.Close();
            }

            // Write runs even when the ledger part was skipped.
            Write(ok, _log.ToString());
        }

        /// <summary>
        /// Appends to the result log and echoes the line to the Unity console.
        /// </summary>
        private void Note(string s) { _log.Append(s).Append("; "); Debug.Log("[SeeFight3D] ItemsReworkProbe " + s); }

        private IEnumerator Snap(string name, float wait)
        {
            // The real-time wait comes first, then the end-of-frame wait, so the capture shows a
            // fully rendered frame.
            if (wait > 0) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            // Replaces backslashes and double quotes so the log fits inside the hand-built JSON
            // string literal.
            log = log.Replace("\\", "/").Replace("\"", "'");
            // Writes utc, ok and log fields, overwriting any earlier items_result.json.
            File.WriteAllText(Path.Combine(_dir, "items_result.json"),
                              $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log($"[SeeFight3D] Items probe ok={ok} {log}");
            Application.Quit();
        }
    }
}
