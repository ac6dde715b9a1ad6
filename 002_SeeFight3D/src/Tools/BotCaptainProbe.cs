/*
 * Drives the local ship as an unattended captain for a set time, then writes join time, distance
 * sailed, attack engagements, distinct targets followed and own sinkings to a JSON file and quits.
 * FromCommandLine creates one persistent instance only when the flag has both its values. Start
 * waits for the ship, then loops every frame, measuring each frame but steering only every 6 s.
 * Every exit path goes through Write, which ends the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SeeFight3D.Combat;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Tools
{
    /// <summary>
    /// Client build only: `--bot-probe <seconds> <outDir>` replaces the human captain with an
    /// autopilot once the local ship has joined. Every 6 s it keeps or cycles a hostile target;
    /// within 260 m it sets the cannons to auto and follows the target at ~85% of cannon range.
    /// Otherwise it sails to a random point around its zone. Writes bot_result.json and quits itself.
    /// </summary>
    public sealed class BotCaptainProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--bot-probe");
            // Needs both the seconds and the directory values after the flag, and skips if a probe
            // already exists.
            if (i < 0 || i + 2 >= args.Length || FindAnyObjectByType<BotCaptainProbe>() != null) return;
            var go = new GameObject("BotCaptainProbe");
            DontDestroyOnLoad(go);
            var p = go.AddComponent<BotCaptainProbe>();
            // Invariant culture makes "90.5" parse the same on any locale; an unparseable value
            // falls back to 120 s.
            p._seconds = float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 120f;
            p._dir = args[i + 2];
            Application.targetFrameRate = 20;
        }

        float _seconds;
        string _dir;

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float t0 = Time.realtimeSinceStartup;
            // Polls every frame against real time, so the 90 s timeout holds even if the time
            // scale is zero.
            while (MapRuntime.LocalShip() == null && Time.realtimeSinceStartup - t0 < 90f)
                yield return null;
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Write(false, "no ship after 90 s", 0, 0, 0, 0, 0); yield break; }
            float joinSeconds = Time.realtimeSinceStartup - t0;
            yield return new WaitForSeconds(2.0f);

            float sailed = 0f;
            int attacks = 0, sinks = 0, targetsHit = 0;
            Vector3 last = ship.transform.position;
            var seen = new HashSet<ulong>();
            float end = Time.realtimeSinceStartup + _seconds;
            float nextDecision = 0f;
            bool wasSunk = false;

            while (Time.realtimeSinceStartup < end)
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsConnectedClient) { Write(false, "connection lost", sailed, attacks, targetsHit, sinks, joinSeconds); yield break; }
                ship = MapRuntime.LocalShip();
                // A missing ship only skips the frame; the deadline keeps running.
                if (ship == null) { yield return null; continue; }

                Vector3 now = ship.transform.position;
                // Distance is taken on the XZ plane so vertical motion doesn't add to it; a jump
                // of 60 m or more in one frame is treated as a relocation and not counted.
                float step = Vector3.Distance(new Vector3(now.x, 0f, now.z), new Vector3(last.x, 0f, last.z));
                if (step < 60f) sailed += step;
                last = now;

                var hull = ship.GetComponent<ShipHullHealth>();
                bool sunk = hull != null && hull.IsSunk;
                // Counts a sinking only on the frame IsSunk turns true, not on every frame the
                // hull stays sunk.
                if (sunk && !wasSunk) sinks++;
                wasSunk = sunk;

                if (!sunk && Time.realtimeSinceStartup >= nextDecision)
                {
                    nextDecision = Time.realtimeSinceStartup + 6f;
                    var targeting = ship.GetComponent<ShipTargeting>();
                    var battery = ship.GetComponent<ShipCannonBattery>();
                    var motor = ship.GetComponent<ShipMotor>();
                    ShipHullHealth target = null;
                    if (targeting != null)
                        target = targeting.Current != null && !targeting.Current.IsSunk ? targeting.Current : targeting.CycleHostile();
                    if (target != null && battery != null && motor != null && Vector3.Distance(target.transform.position, now) < 260f)
                    {
                        // attacks counts only off-to-on switches of auto-attack, so staying
                        // engaged across several decisions counts once.
                        if (!battery.AutoAttack) { battery.AutoAttack = true; attacks++; }
                        var no = target.GetComponent<NetworkObject>();
                        if (no != null)
                        {
                            // Trails at 85% of cannon range; for example, a 75 m battery range
                            // gives a 63.75 m follow distance.
                            motor.Follow(no, battery.RangeMeters * 0.85f);
                            // targetsHit grows once per distinct NetworkObjectId, however often
                            // that target is picked again.
                            if (seen.Add(no.NetworkObjectId)) targetsHit++;
                        }
                    }
                    else if (motor != null)
                    {
                        if (battery != null) battery.AutoAttack = false;
                        // Patrol: sail to a random point around the zone's offset.
                        var z = SeaWorld.ZoneAt(now);
                        Vector3 c = z != null ? z.offset : Vector3.zero;
                        // Random offset of up to 450 m on each horizontal axis around the zone
                        // offset, or around the origin when no zone is found, then clamped by
                        // SeaWorld.
                        motor.SailTo(SeaWorld.Clamp(c + new Vector3(UnityEngine.Random.Range(-450f, 450f), 0f, UnityEngine.Random.Range(-450f, 450f))));
                    }
                }
                yield return null;
            }
            Write(true, "", sailed, attacks, targetsHit, sinks, joinSeconds);
        }

        void Write(bool ok, string error, float sailed, int attacks, int targets, int sinks, float join)
        {
            // error is placed between quotes as is, so it must not contain quotes or backslashes,
            // which holds for the fixed messages passed here. Invariant formatting keeps the
            // decimal point a dot; seconds are rounded to whole numbers and joinSeconds to one
            // decimal.
            string json = FormattableString.Invariant($"{{\"utc\":\"{DateTime.UtcNow:o}\",\"ok\":{(ok ? "true" : "false")},\"error\":\"{error}\",\"seconds\":{_seconds:0},") +
                          FormattableString.Invariant($"\"joinSeconds\":{join:0.0},\"sailedMetres\":{sailed:0},\"attacks\":{attacks},\"targets\":{targets},\"ownSinks\":{sinks}}}");
            File.WriteAllText(Path.Combine(_dir, "bot_result.json"), json);
            Debug.Log("[SeeFight3D] Bot probe: " + json);
            // Quits on success and failure alike, so every run ends with the process exiting after
            // the file is written.
            Application.Quit();
        }
    }
}
