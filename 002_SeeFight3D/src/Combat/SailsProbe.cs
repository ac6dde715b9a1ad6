using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Sails item type, end to end: slots, the summed sail bonus, the propulsion
    /// and the loss of hoisted canvas when the hull sinks.
    /// Started with --sails-test next to the Ocean.
    /// </summary>
    public sealed class SailsProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
#if !UNITY_SERVER
            if (Application.isBatchMode || Net.Profiles.ProfileArgs.Get("--sails-test") == null) return;
            SceneManager.sceneLoaded += delegate (Scene s, LoadSceneMode _)
            { if (s.name == "Ocean" && FindAnyObjectByType<SailsProbe>() == null) new GameObject("SailsProbe").AddComponent<SailsProbe>()._dir = Net.Profiles.ProfileArgs.Get("--sails-test"); };
#endif
        }

        string _dir;
        readonly StringBuilder _log = new StringBuilder();

        IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(_dir);
            float t = 0f;
            GameObject ship;
            while ((ship = World.Maps.MapRuntime.LocalShip()) == null && t < 90f)
            { yield return null; t += Time.unscaledDeltaTime; }
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            CaptainProfile cp = ship.GetComponent<CaptainProfile>();
            ShipLoadout lo = ship.GetComponent<ShipLoadout>();
            ShipHullHealth hull = ship.GetComponent<ShipHullHealth>();
            var motor = ship.GetComponent<Ships.ShipMotor>();
            bool ok = true;

            hull.DevSetHullServerRpc(1f);
            cp.DevGrant(0, 0, 200000, 5000, 0);
            yield return new WaitForSecondsRealtime(1.5f);

            // 1) the propulsion, before Bermuda is hoisted
            float v0 = 0f;
            yield return Sail(ship, motor, v => v0 = v);
            motor.Stop();
            yield return new WaitForSecondsRealtime(3f);

            // 2) hoist four Bermuda: the slot count refuses the Spirit
            cp.Shop(CaptainProfile.ShopOp.BuySail, "bermuda", 0, 4);
            yield return new WaitForSecondsRealtime(0.5f);
            cp.Shop(CaptainProfile.ShopOp.BuySail, "spirit", 0, 2);
            yield return new WaitForSecondsRealtime(0.5f);
            cp.Shop(CaptainProfile.ShopOp.EquipSail, "bermuda", 0, 4);
            yield return new WaitForSecondsRealtime(0.5f);
            cp.Shop(CaptainProfile.ShopOp.EquipSail, "spirit", 0, 2);   // must bounce: no slot left
            yield return new WaitForSecondsRealtime(1.5f);
            float bonus = lo.SailBonus;
            bool okSum = Mathf.Abs(bonus - 0.212f) < 0.001f;            // 4 x 0.053
            ok &= okSum;
            Note($"hoisted 4 Bermuda (+ 2 Spirit refused): sail bonus {bonus:0.000} (expect 0.212) -> {okSum}");

            // 3) the same run, now faster for it
            float v1 = 0f;
            yield return Sail(ship, motor, v => v1 = v);
            motor.Stop();
            float mult = v0 > 0.1f ? v1 / v0 : 0f;
            bool okRun = mult > 1.17f && mult < 1.25f;
            ok &= okRun;
            Note($"top speed {v0:0.00} -> {v1:0.00} m/s, x{mult:0.000} (expect ~1.212) -> {okRun}");

            // 4) the sails pane, then the shop's sails view of this one window
            CaptainsLedgerWindow led = CaptainsLedgerWindow.Instance;
            if (led != null)
            {
                var T = typeof(CaptainsLedgerWindow);
                cp.RequestSnapshot(); yield return new WaitForSecondsRealtime(1f);
                T.GetField("_equipSub", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(led, 3);   // sails
                led.Open(7);
                yield return Snap("01_sails_tab", 1.5f);
                var cats = (System.Collections.Generic.HashSet<int>)T.GetField("_fCat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(led);
                cats.Clear(); cats.Add(7);
                led.Open(2);
                yield return Snap("02_shop_sails", 1.5f);
                cats.Clear();
                T.GetField("_equipSub", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(led, 0);
                led.Close();
            }

            // 5) sink the hull: every hoisted Bermuda is lost, the stored Spirits
            // survive in the storage count, and the sail bonus drops to zero
            hull.DevSetHullServerRpc(0.01f);
            yield return new WaitForSecondsRealtime(0.5f);
            hull.DevSinkSelfServerRpc();
            t = 0f;
            while (t < 6f && !hull.IsSunk) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            yield return new WaitForSecondsRealtime(2f);

            cp.RequestSnapshot(); yield return new WaitForSecondsRealtime(1.5f);
            ProfileData snap = CaptainProfile.LastSnapshot;
            int leftB = 0, stockS = 0;
            if (snap?.sails != null)
                foreach (var k in snap.sails)
                { if (k.type == "bermuda") leftB += k.owned; if (k.type == "spirit") stockS += k.owned; }
            bool okSink = hull.IsSunk && leftB == 0 && stockS >= 2 && lo.SailBonus < 0.001f;
            ok &= okSink;
            Note($"sunk {hull.IsSunk}: Bermuda left {leftB} (expect 0), Spirit in storage {stockS} (expect 2), sail bonus {lo.SailBonus:0.000} -> {okSink}");

            Write(ok, _log.ToString());
        }

        /// Drives the helm for 12 s towards a far ahead point; reports the best speed.
        IEnumerator Sail(GameObject ship, Ships.ShipMotor motor, Action<float> top)
        {
            motor.SailTo(ship.transform.position + ship.transform.forward * 400f);
            float best = 0f;
            for (float t = 0f; t < 12f; t += Time.deltaTime)
            { best = Mathf.Max(best, Mathf.Abs(motor.CurrentSpeed)); yield return null; }
            top(best);
        }

        void Note(string s)
        {
            _log.Append(s).Append("; ");
            UnityEngine.Debug.Log($"[SeeFight3D] SailsProbe {s}");
        }

        IEnumerator Snap(string name, float wait)
        {
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_dir, name + ".png"));
            yield return null;
        }

        void Write(bool ok, string log)
        {
            log = log.Replace("\\", "/").Replace("\"", "'");
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "sails_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            UnityEngine.Debug.Log($"[SeeFight3D] Sails probe ok={ok} {log}");
            Application.Quit();
        }
    }
}
