using System;
using System.IO;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Drives the live local ship and measures how long it takes to safely stop at a click.
    /// --move-test DIR. Two orders: one 90 m ahead (gets to speed), then one 11 m behind (forces the
    /// overshoot-then-correct case). Runs once the Ocean scene loads.
    /// </summary>
    public sealed class MoveProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Runs only outside batch mode and only when --move-test is followed by a directory.
            if (Application.isBatchMode || Arg("--move-test") == null) { return; }
            // Only the Ocean scene runs the probe.
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") { return; }
                if (UnityEngine.Object.FindAnyObjectByType<MoveProbe>() == null) { new GameObject("MoveProbe").AddComponent<MoveProbe>(); }
            };
        }

        private static string Arg(string flag)
        {
            string[] a = Environment.GetCommandLineArgs();
            // The last argument is never matched because a flag needs a value after it.
            for (int i = 0; i < a.Length - 1; i++) { if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) { return a[i + 1]; } }
            return null;
        }

        private System.Collections.IEnumerator Start()
        {
            string dir = Arg("--move-test");
            Directory.CreateDirectory(dir);

            float t = 0f;
            GameObject ship = MapRuntime.LocalShip();
            // Wait up to 60 s for the ship to appear; if it never does, a failure is written and
            // the app quits.
            while (ship == null && t < 60f)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
                ship = MapRuntime.LocalShip();
            }
            if (ship == null) { Write(dir, false, "no ship"); yield break; }
            // Let the dock hop finish first.
            yield return new WaitForSecondsRealtime(3f);
            ShipMotor m = ship.GetComponent<ShipMotor>();
            StringBuilder log = new StringBuilder();

            // Optional design override: --move-design K equips that catalog design, and the pass then also checks
            // the hull max and the top speed against the design.
            float wantKn = 0f;
            string did = Arg("--move-design");
            if (!string.IsNullOrEmpty(did))
            {
                var cp = SeeFight3D.Net.Profiles.CaptainProfile.Local;
                if (cp != null) { cp.Shop(SeeFight3D.Net.Profiles.CaptainProfile.ShopOp.EquipDesign, did, 0, 1); }
                t = 0f;
                // The equip request goes to the server, so this waits up to 8 s for Design to
                // update.
                while ((cp == null || cp.Design != did) && t < 8f) { yield return null; t += Time.unscaledDeltaTime; }
                wantKn = DesignCatalog.Get(did).SpeedKn;
                // 1.94 converts m/s to knots; for example, 5 m/s is about 9.7 kn.
                log.Append($"design {cp?.Design} (want {did}, {wantKn:0} kn), base {m.BaseSpeed * 1.94f:0.0} kn; ");
                yield return new WaitForSecondsRealtime(1f);
            }

            Vector3 t0 = Flat(ship.transform.position) + Flat(ship.transform.forward).normalized * 90f;
            m.SailTo(t0);
            // Speed is sampled 0.35 s after the order to measure how fast the ship picks up speed.
            yield return new WaitForSecondsRealtime(0.35f);
            float v0 = m.CurrentSpeed; float tStart = Time.realtimeSinceStartup; float vMax = 0f; float nextLog = 0f;
            while (m.Sailing && Time.realtimeSinceStartup - tStart < 20f)
            {
                vMax = Mathf.Max(vMax, m.CurrentSpeed);
                if (Time.realtimeSinceStartup - tStart >= nextLog)
                {
                    nextLog += 0.5f;
                    Debug.Log($"[SeeFight3D] MoveProbe t={Time.realtimeSinceStartup - tStart:0.0} pos={Flat(ship.transform.position)} dest={m.Destination} target={t0} v={m.CurrentSpeed:0.0} sailing={m.Sailing}");
                }
                yield return null;
            }
            // The 0.6 s wait lets any drift after arrival show up in the stop error.
            yield return new WaitForSecondsRealtime(0.6f); // still for a beat
            float err1 = Vector3.Distance(Flat(ship.transform.position), t0);
            float vEnd = m.CurrentSpeed;
            log.Append($"ahead 90 m: speed 0.35 s after the order {v0:0.0} (max {vMax:0.0}), took {Time.realtimeSinceStartup - tStart:0.0} s, stop error {err1:0.00} m, speed after stop {vEnd:0.0}; ");

            // Second order: a point about 11 m behind and slightly to the side, so the ship has to swing round.
            Vector3 t1 = Flat(ship.transform.position) - Flat(ship.transform.forward).normalized * 10f + Flat(ship.transform.right).normalized * 4f;
            m.SailTo(t1);
            tStart = Time.realtimeSinceStartup;
            yield return new WaitForSecondsRealtime(0.35f);
            while (m.Sailing && Time.realtimeSinceStartup - tStart < 12f) { yield return null; }
            yield return new WaitForSecondsRealtime(0.6f);
            float td = Time.realtimeSinceStartup - tStart; float err2 = Vector3.Distance(Flat(ship.transform.position), t1);
            log.Append($"hop 11 m behind: took {td:0.0} s, stop error {err2:0.00} m; ");

            // Pass: quick acquisition, stop to nothing, both points reached, hop under 8 s.
            bool ok = (v0 >= vMax * 0.95f) && vMax > 5f && err1 < 1f && vEnd < 0.1f && err2 < 1f && td < 8f;
            if (wantKn > 0f)
            {
                float kn = vMax * 1.94f; log.Append($"top speed {kn:0.0} kn; ");
                // Top speed in knots must lie within 2 kn of the design's rated speed.
                ok &= Mathf.Abs(kn - wantKn) < 2f;
            }
            DesignDef dd = string.IsNullOrEmpty(did) ? null : DesignCatalog.Get(did);
            if (dd != null && dd.HullTotal > 0f)
            {
                ShipHullHealth h = ship.GetComponent<ShipHullHealth>(); float mx = h != null ? h.MaxHp : 0f;
                log.Append($"hull max {mx:N0} (want {dd.HullTotal:N0}), now {(h != null ? h.Hp : 0f):N0}; ");
                ok &= Mathf.Abs(mx - dd.HullTotal) < 1f;
            }
            Write(dir, ok, log.ToString());
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        private static void Write(string dir, bool ok, string log)
        {
            // log is inserted without JSON escaping, so any quote in it would break the file.
            string j = "{" + $"\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"" + "}";
            File.WriteAllText(Path.Combine(dir, "move_result.json"), j);
            Debug.Log("[SeeFight3D] Move probe " + j);
            // Writing the result always ends the run.
            Application.Quit();
        }
    }
}
