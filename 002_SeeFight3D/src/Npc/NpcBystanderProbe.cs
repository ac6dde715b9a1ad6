/*
 * Tests that a barnacle_lugger damaged by no named shooter leaves the player's ship alone, then
 * fires back once the player's own guns hit it. Init creates one probe when the Ocean scene loads
 * with --npc-bystander-test given outside batch mode. Start waits for the local ship and parks it
 * broadside to the nearest healthy Lugger. It applies anonymous damage, resets the ship's hull and
 * watches 10 s for incoming damage. It then fires the battery and watches for return fire. Write
 * stores the verdict as JSON and quits.
 */
using System;
using System.Collections;
using System.IO;

using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// A Lugger hurt by someone else leaves the player's ship alone; once the player's own fire hits it,
    /// it fires back. CI-only: `--npc-bystander-test <dir>`.
    /// </summary>
    public sealed class NpcBystanderProbe : MonoBehaviour
    {
        /// <summary>
        /// Set by the sceneLoaded handler right after AddComponent, before Start runs.
        /// </summary>
        string _dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Returns early in batch mode or without the flag, so normal play never gets a probe.
            if (Application.isBatchMode || ProfileArgs.Get("--npc-bystander-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean" || FindAnyObjectByType<NpcBystanderProbe>() != null) return;
                new GameObject("NpcBystanderProbe").AddComponent<NpcBystanderProbe>()._dir =
                    ProfileArgs.Get("--npc-bystander-test");
            };
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Waits up to 90 s. On timeout, Write records a failure and quits.
            while (MapRuntime.LocalShip() == null && t < 90f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            var cp = ship.GetComponent<CaptainProfile>();
            var bat = ship.GetComponent<ShipCannonBattery>();
            var motor = ship.GetComponent<ShipMotor>();
            var tg = ship.GetComponent<ShipTargeting>();
            var hull = ship.GetComponent<ShipHullHealth>();
            // Start away from the scatter.
            var sea1 = SeaWorld.Get("emerald");
            // Falls back to the world origin when the region lookup returns null. (200, 0, 120)
            // matches a 1-1 barnacle_lugger spawn centre in NpcCatalog.Sea1.
            motor.DevTeleport((sea1 != null ? sea1.offset : Vector3.zero) + new Vector3(200f, 0f, 120f),
                Quaternion.identity);
            yield return new WaitForSecondsRealtime(4f);
            var npc = FindLugger(ship);
            if (npc == null) { Write(false, "no Lugger"); yield break; }
            // Park inside both the NPC's fire range and our own guns' range.
            float reach = Mathf.Min(GameBalanceManager.Settings.npcFireRange, bat.RangeMeters) * 0.6f;
            Park(ship, motor, npc, reach);
            yield return new WaitForSecondsRealtime(1.2f);
            motor.Stop();
            // Hurt it without a shooter, then reset our own hull.
            cp.DevHurtNearestAnonymous("barnacle_lugger", npc.MaxHp * 0.3f);
            yield return new WaitForSecondsRealtime(0.8f);
            hull.DevSetHullServerRpc(1f);
            yield return new WaitForSecondsRealtime(0.8f);
            float hp0 = hull.Hp;
            // Watch for 10 s, holding station.
            t = 0f;
            while (t < 10f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                // Re-parks whenever the Lugger drifts more than 15 m past reach, so it stays in
                // range for the full 10 s.
                if (npc != null && Vector3.Distance(npc.transform.position, ship.transform.position) > reach + 15f)
                {
                    Park(ship, motor, npc, reach);
                    motor.Stop();
                }
                t += 0.5f;
            }
            // Counts as calm if the hull lost no more than 0.5 HP.
            bool calm = hull.Hp >= hp0 - 0.5f;
            string log = $"Lugger hurt by nobody ({(npc != null ? npc.Normalized * 100f : 0f):0} % hull), " +
                         $"captain {reach:0} m away for 10 s: shot at {!calm} -> {calm}; ";

            // Now shoot it ourselves.
            tg.SetManual(npc);
            float t0 = npc.Hp;
            // Fires up to six volleys 2.5 s apart. It stops early once the Lugger has lost more
            // than 0.5 HP, sinks or is destroyed.
            for (int i = 0; i < 6 && npc != null && !npc.IsSunk && npc.Hp >= t0 - 0.5f; i++)
            {
                bat.Fire();
                yield return new WaitForSecondsRealtime(2.5f); // load + a shell's flight
            }
            float hp1 = hull.Hp;
            t = 0f;
            // Waits up to 10 s for the ship's hull to drop by more than 0.5 HP.
            while (t < 10f && hull.Hp >= hp1 - 0.5f) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            // Passes only if our fire hurt the Lugger and our hull then took damage.
            bool fires = npc != null && npc.Hp < t0 - 0.5f && hull.Hp < hp1 - 0.5f;
            log += $"after our hit: it fired back {fires}";
            Write(calm && fires, log);
        }

        /// <summary>
        /// Teleports the ship dist metres from target along the flat line from target to ship,
        /// heading perpendicular to that line. When they are under 1 m apart horizontally,
        /// Vector3.back is used as the direction.
        /// </summary>
        static void Park(GameObject ship, ShipMotor motor, ShipHullHealth target, float dist)
        {
            var sp = ship.transform.position;
            var flat = sp - target.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1f) flat = Vector3.back;
            motor.DevTeleport(target.transform.position + flat.normalized * dist,
                Quaternion.LookRotation(Vector3.Cross(Vector3.up, flat.normalized)));
        }

        /// <summary>
        /// Finds the nearest barnacle_lugger that is not sunk and has at least 300 HP, by squared
        /// distance. Returns null if there is none.
        /// </summary>
        static ShipHullHealth FindLugger(GameObject ship)
        {
            ShipHullHealth best = null;
            float bestD = float.MaxValue;
            foreach (var h in FindObjectsByType<ShipHullHealth>())
            {
                var id = h != null ? h.GetComponent<NpcIdentity>() : null;
                if (h == null || h.IsSunk || id == null || id.Type == null
                    || id.Type.id != "barnacle_lugger" || h.Hp < 300f) continue;
                float d = (h.transform.position - ship.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = h; }
            }
            return best;
        }

        void Write(bool ok, string log)
        {
            // Backslashes and double quotes are replaced so the log can sit inside the hand-built
            // JSON string.
            log = log.Replace("\\", "/").Replace("\"", "'");
            File.WriteAllText(Path.Combine(_dir, "npc_bystander_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log}\"}}");
            Debug.Log($"[SeeFight3D] NPC bystander probe ok={ok} {log}");
            Application.Quit();
        }
    }
}
