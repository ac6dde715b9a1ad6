#if UNITY_EDITOR || DEVELOPMENT_BUILD
using System;
using System.Collections;
using System.IO;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// The SHIPYARD, behind --shipyard-test DIR: opens the ledger straight onto its Shipyard
    /// tab, walks the design lineup taking a screenshot of each, then checks that the drydock
    /// shows on the Shipyard tab and hides on the Foundry.
    public sealed class ShipyardProbe : MonoBehaviour
    {
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Arg("--shipyard-test") == null) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (Scene s, LoadSceneMode _) =>
            {
                if (s.name != "Ocean") return;
                if (FindAnyObjectByType<ShipyardProbe>() == null)
                    new GameObject("ShipyardProbe").AddComponent<ShipyardProbe>();
            };
        }

        private static string Arg(string flag)
        {
            string[] argv = Environment.GetCommandLineArgs();
            for (int i = 0; i < argv.Length - 1; i++)
                if (string.Equals(argv[i], flag, StringComparison.OrdinalIgnoreCase)) return argv[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--shipyard-test");
            Directory.CreateDirectory(_dir);
            for (float t = 0f; (MapRuntime.LocalShip() == null || CaptainsLedgerWindow.Instance == null) && t < 60f; t += Time.unscaledDeltaTime) yield return null;
            var ledger = CaptainsLedgerWindow.Instance;
            if (ledger == null) { Write(false, "no ledger"); yield break; }
            yield return new WaitForSecondsRealtime(3f);     // let the snapshot land + the ship settle
            ledger.Open(1);                                  // tab 1 IS the Shipyard now
            yield return Snap("01_sailing", 1.6f);

            // the DOCK LINE: in port, drawn ALONGSIDE at quayside height — but ONLY on the
            // Shipyard tab (the showroom). It overlapped the Foundry's ship-click sockets,
            // so the Foundry hides it. Prove both halves.
            var dock = GameObject.Find("Drydock");
            var wingProbe = ledger.transform.Find("LedgerCanvas/Window");
            bool dockOn = dock != null && dock.activeInHierarchy;
            var snap = ledger.Snapshot;

            ledger.SelectDesign("elite_22");
            yield return Snap("02_locked_elite22", 1.2f);           // shown locked
            ledger.SelectDesign("ev_reaper");                       // the EVENT design
            yield return Snap("03_event", 1.2f);
            // the ADMIN-ONLY showcase — only where it renders at all
            bool admin = AdminPanel.IAmAdmin();
            if (admin)
            {
                ledger.SelectDesign("admin_galley");  // Admin Galley
                yield return Snap("04_admin_galley", 1.4f);
            }
            // rotate the CURRENT hull and zoom it (+3), then zoom back
            DesignTurntable.Spin(120f); DesignTurntable.Zoom(3f);
            yield return Snap("05_turned_zoomed", 0.6f);
            DesignTurntable.Zoom(-3f);

            if (snap != null) ledger.SelectDesign(snap.activeDesign);          // back to the ship that's SAILING
            yield return Snap("06_back_to_sailing", 1f);
            ledger.Open(2);                                          // the FOUNDRY
            yield return new WaitForSecondsRealtime(0.8f);
            bool dockOff = dock == null || !dock.activeInHierarchy;  // …not here (it overlapped the builder's clicks)
            yield return Snap("07_foundry_window", 0.2f);
            ledger.Close(); Write(dockOn && dockOff,
                $"drydock on Shipyard {dockOn}, off on Foundry {dockOff}, admin {admin}, sailing {snap?.activeDesign}");
        }

        private IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            string r = $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "shipyard_result.json"), r);
            Debug.Log("[SeeFight3D] Shipyard probe " + r); Application.Quit();
        }
    }
}
#endif
