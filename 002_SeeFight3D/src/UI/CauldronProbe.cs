/*
 * Runs a scripted check of the caldron once the Ocean scene loads with the flag set, then writes a
 * pass or fail verdict and quits. Init attaches a single probe object. Start, a coroutine, waits
 * for the local ship and grants Mojo, then drives CauldronWindow through debug throws. It then
 * teleports the ship and throws again, feeds in map pieces and counts maps, photographing each
 * stage with Snap. Every observation goes into _log, and Done turns the combined checks and the
 * log into cauldron_result.json in the directory given after the flag.
 */
using System;
using System.Collections;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Windowed check of the Dark Caldron loop: spawn in the haven, gain Pirate's Mojo, open the
    /// caldron, throw flasks (1, then 100), and confirm Mojo went down and loot came back; then sail
    /// outside the haven and confirm throwing is refused, and check that bonus map pieces add up to
    /// a map. Runs only outside batch mode, when launched with --cauldron-test "&lt;out dir&gt;";
    /// screenshots and cauldron_result.json are written to that directory.
    /// </summary>
    public sealed class CauldronProbe : MonoBehaviour
    {
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || Arg("--cauldron-test") == null) return;
            SceneManager.sceneLoaded += (s, _) => {
                // Runs on every scene load; only the Ocean scene gets a probe, and an existing
                // probe blocks a second one if Ocean loads again.
                if (s.name != "Ocean" || UnityEngine.Object.FindAnyObjectByType<CauldronProbe>() != null) return;
                new GameObject("CauldronProbe").AddComponent<CauldronProbe>();
            };
        }

        static string Arg(string flag)
        {
            var a = Environment.GetCommandLineArgs();
            // Stops one short of the end so a[i + 1] stays in range; a flag given last, with no
            // value after it, counts as absent.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--cauldron-test");
            System.IO.Directory.CreateDirectory(_dir);
            float t = 0f;
            // Polls each frame for up to 60 seconds of unscaled time; if the ship is still
            // missing, the run ends as failed with "no ship".
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            var cp = CaptainProfile.Local;
            if (ship == null || cp == null) { Done(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var lo = ship.GetComponent<ShipLoadout>();
            var region = World.Maps.SeaWorld.ZoneAt(ship.transform.position);
            bool haven = CauldronCatalog.InHaven(ship.transform.position, region != null ? region.code : null);
            _log.Append($"spawn in haven={haven}; ");

            cp.DevGrantMojo(200);
            t = 0f;
            // Waits up to 5 seconds for the granted Mojo to show in cp.Mojo before taking the
            // baseline; the baseline is taken even if Mojo never reaches 200.
            while (cp.Mojo < 200 && t < 5f) { yield return null; t += Time.unscaledDeltaTime; }
            long mojo0 = cp.Mojo;
            long items0 = Items(lo);
            _log.Append($"mojo {mojo0}; ");

            CauldronWindow.Open();
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("01_open");
            var w = CauldronWindow.Instance;
            w.DebugThrow(1);
            yield return WaitStatus(w);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Snap("02_throw_1");
            int kinds1 = w.LootKinds;

            w.DebugThrow(100);
            yield return WaitStatus(w);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Snap("03_throw_100");
            long mojo1 = cp.Mojo, items1 = Items(lo);
            int kindsAfter = w.LootKinds;
            _log.Append($"after 1: {kinds1} kind; after 101 flasks: {kindsAfter} kinds, loot total {w.LootTotal}, " +
                $"mojo {mojo0} -> {mojo1}, item stock {items0} -> {items1}; ");
            // Counts as spent when Mojo ended below its starting value after 101 flasks, with
            // mojo1 also bounded by mojo0 - 101 + 303 to allow for refunds.
            bool spent = mojo1 <= mojo0 - 101L + 303L && mojo1 < mojo0;      // refunds may return some
            // Loot counts if the stock of limited catalog items rose or the window lists any loot
            // kind.
            bool got = items1 > items0 || kindsAfter > 0;

            w.DebugSaba(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Snap("04_saba_tab");
            w.DebugSaba(false);

            // Outside Nassau: teleport well east, then throwing must refuse.
            ship.GetComponent<Ships.ShipMotor>().DevTeleport(new Vector3(300f, 0.3f, 250f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(2.5f);
            long mojo2 = cp.Mojo;
            w.DebugThrow(1);
            yield return WaitStatus(w);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Snap("05_outside_haven");
            // Refusal is judged only by Mojo: any change after the teleport counts as a throw that
            // went through.
            bool refused = cp.Mojo == mojo2;
            _log.Append($"outside haven: refused={refused} ('{w.StatusText}'); ");

            // Bonus map pieces: top up to four pieces and check no map appeared yet, then add three
            // more and check that one map was made, open the bonus menu, and photograph it.
            var kd = BonusMaps.ByItem(11);
            int maps0 = lo.Count(11);
            int pc0 = BonusMaps.PiecesHeld(CaptainProfile.LastSnapshot, kd);
            // Tops the held pieces up to exactly four; if four or more are already held, nothing
            // is given.
            if (pc0 < 4) cp.DevGiveMapPieces(11, 4 - pc0);
            yield return new WaitForSecondsRealtime(1.5f);
            int pc1 = BonusMaps.PiecesHeld(CaptainProfile.LastSnapshot, kd);
            int maps1 = lo.Count(11);
            bool partial = pc1 == 4 && maps1 == maps0;
            cp.DevGiveMapPieces(11, 3);                // the 5th piece: the map
            yield return new WaitForSecondsRealtime(1.5f);
            int pc2 = BonusMaps.PiecesHeld(CaptainProfile.LastSnapshot, kd);
            int maps2 = lo.Count(11);
            // Four pieces plus three makes seven; one five-piece map should use five, leaving two
            // pieces and one more map.
            bool completed = pc2 == 2 && maps2 == maps1 + 1;
            _log.Append($"map pieces: {pc0} -> {pc1}/5 (maps {maps0} -> {maps1}) -> +3 -> " +
                        $"{pc2}/5, maps {maps2} (partial {partial}, completed {completed}); ");
            ActionBarHud.DebugOpenMenu(SeeFight3D.Combat.LoadoutCategory.BonusMap);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Snap("06_bonus_menu_pieces");

            // Passes only if all seven checks hold together; the log is written either way.
            Done(haven && spent && got && kinds1 >= 1 && refused && partial && completed, _log.ToString());
        }

        /// <summary>
        /// Sums the stock of every catalog entry that is not Unlimited, using the entry's index as
        /// the loadout slot; a null loadout gives 0.
        /// </summary>
        static long Items(ShipLoadout lo)
        {
            long sum = 0;
            if (lo == null) return 0;
            for (int i = 0; i < LoadoutCatalog.All.Length; i++)
                if (LoadoutCatalog.All[i] != null && !LoadoutCatalog.All[i].Unlimited) sum += lo.Count(i);
            return sum;
        }

        static IEnumerator WaitStatus(CauldronWindow w)
        {
            // Yields frames while the status is empty or still starts with "The brew stirs",
            // giving up after 6 seconds of unscaled time.
            for (float t = 0; t < 6f && (w.StatusText == "" || w.StatusText.StartsWith("The brew stirs")); t += Time.unscaledDeltaTime) yield return null;
        }

        IEnumerator Snap(string name)
        {
            // Waits for the end of the frame so the capture includes the fully rendered frame, UI
            // included.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir,
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_cauldron_{name}.png"), tex.EncodeToPNG());
            // The captured texture is a new object, so it is destroyed once encoded to keep each
            // shot from leaving one behind.
            Destroy(tex);
        }

        void Done(bool ok, string log)
        {
            // Builds the JSON by hand; double quotes in the log become single quotes so the log
            // string does not end early.
            string json = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}";
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "cauldron_result.json"), json);
            Debug.Log("[SeeFight3D] Cauldron probe " + json);
            // Quits after writing, so Done has to be the last step of every run path.
            Application.Quit();
        }

        readonly StringBuilder _log = new StringBuilder();
    }
}
