#if UNITY_EDITOR || DEVELOPMENT_BUILD
using System;
using System.Collections;
using System.IO;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.UI
{
    /// Behind --snapshot-test DIR: fill the local captain's logbook from the server (no
    /// bypass — the /dev command awards the REAL totals), wait for the snapshot, then
    /// capture the Shop and Decks tabs AFTER it lands.
    public sealed class SnapshotProbe : MonoBehaviour
    {
        private string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || ProfileArgs.Get("--snapshot-test") == null) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (Scene s, LoadSceneMode _) =>
            {
                if (s.name != "Ocean") return;
                if (FindAnyObjectByType<SnapshotProbe>() == null)
                    new GameObject("SnapshotProbe").AddComponent<SnapshotProbe>()._dir = ProfileArgs.Get("--snapshot-test");
            };
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            for (float t = 0f; MapRuntime.LocalShip() == null && t < 90f; t += Time.unscaledDeltaTime) yield return null;
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);     // let the first snapshot land
            var prof = ship.GetComponent<CaptainProfile>();
            prof.DevFillLogbook();                           // the REAL server path (SLASH_COMMAND)
            yield return new WaitForSecondsRealtime(2f);
            var before = CaptainProfile.LastSnapshot;

            ProfileData got = null;
            Action<ProfileData> on = (ProfileData p) => got = p;
            CaptainProfile.SnapshotReceived += on;
            var ledger = CaptainsLedgerWindow.Instance;
            if (ledger == null) { Write(false, "no ledger"); yield break; }
            ledger.Open(2);                                  // SHOP
            float w = 0f;
            while (w < 10f && got == null) { yield return new WaitForSecondsRealtime(0.25f); w += 0.25f; }
            yield return new WaitForSecondsRealtime(1f);     // one more beat so the requipped ship + canvas repaint
            yield return Snap("01_shop_full_logbook");
            ledger.Open(3);                                  // DECKS
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Snap("02_decks_full_logbook");
            ledger.Close();
            CaptainProfile.SnapshotReceived -= on;

            bool ok = got != null && got.gold > 0;
            Write(ok, "logbook filled to " + 1500 + "; snapshot after the fill: "
                      + (got != null ? "received (gold " + got.gold.ToString("N0") + ", " + (got.cannons?.Count ?? 0) + " cannon stacks)" : "NOT received")
                      + " -> " + ok);
        }

        private IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        private void Write(bool ok, string log)
        {
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "snapshot_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log("[SeeFight3D] Snapshot probe ok=" + ok + " " + log); Application.Quit();
        }
    }
}
#endif
