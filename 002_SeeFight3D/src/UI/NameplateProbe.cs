/*
 * Runs an opt-in visual check of ship nameplates in the Ocean scene. A static hook adds one probe
 * per Ocean load when the plate-test argument gives an output folder, and the probe's Start
 * coroutine moves the local ship through fixed positions. It parks near the closest living NPC
 * hull and, for two UI scales and four offsets, logs whether that hull's plate child is active and
 * where the NPC sits on screen, saving a screenshot each time. It then moves to the densest NPC
 * cluster, steps the camera through six zooms counting visible NPCs against active NPC plates,
 * writes the log as JSON and quits.
 */
using System;
using System.IO;
using System.Collections;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Debug probe (opt-in via --plate-test): checks the nearest NPC's nameplate at several UiScale values and from
    /// several bearings, and dumps per-zoom plate state. Waits for the local ship, then approaches the nearest NPC first.
    /// </summary>
    public sealed class NameplateProbe : MonoBehaviour
    {
        /// <summary>
        /// Output folder from the plate-test argument; Init sets it right after AddComponent, so it
        /// is in place before Start runs.
        /// </summary>
        string _dir;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the handler is subscribed in
        /// time to see the Ocean load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            if (Application.isBatchMode) return;
            if (ProfileArgs.Get("--plate-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean") return;
                // The handler fires on every Ocean load; this check keeps it from adding a second
                // probe while one exists.
                if (UnityEngine.Object.FindAnyObjectByType<NameplateProbe>() != null) return;
                var go = new GameObject("NameplateProbe");
                go.AddComponent<NameplateProbe>()._dir = ProfileArgs.Get("--plate-test");
            };
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            float w = 0f;
            // Polls each frame for up to 90 s of unscaled time, so a changed timescale does not
            // stretch or shrink the wait.
            while (MapRuntime.LocalShip() == null && w < 90f) { yield return null; w += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            yield return new WaitForSecondsRealtime(3f);
            // Keeps the living NPC hull with the smallest squared distance to the ship; squared
            // distances give the same order without a square root.
            ShipHullHealth near = null; float best = float.MaxValue;
            foreach (var h in UnityEngine.Object.FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.IsSunk) continue; var npc = h.GetComponent<NpcIdentity>(); if (npc == null) continue;
                var d = (h.transform.position - ship.transform.position).sqrMagnitude;
                if (d < best) { best = d; near = h; }
            }
            if (near != null)
            {
                // Parks 45 m on the NPC's negative-z side, then calls Stop once the 3 s settle
                // wait ends.
                ship.GetComponent<ShipMotor>().DevTeleport(near.transform.position + new Vector3(0f, 0f, -45f), Quaternion.identity);
                yield return new WaitForSecondsRealtime(3f);
                ship.GetComponent<ShipMotor>().Stop();
            }

            string log = "";
            var motor = ship.GetComponent<ShipMotor>();
            var layer = UnityEngine.Object.FindAnyObjectByType<ShipNameplates>();
            foreach (var scale in new[] { 1.0f, 1.35f })
            {
                GameSettings.UiScale = scale; GameSettings.ApplyUiScale();
                // The label is the NPC's expected side relative to the ship, and the offset is
                // where the ship goes relative to the NPC, e.g. 'left' puts the ship 45 m on the
                // NPC's +x side.
                foreach (var (dir, off) in new[] { ("above", new Vector3(0f, 0f, -40f)), ("below", new Vector3(0f, 0f, 40f)), ("left", new Vector3(45f, 0f, 0f)), ("right", new Vector3(-45f, 0f, 0f)) })
                {
                    // With no NPC found, every bearing is skipped, but each scale is still
                    // applied.
                    if (near == null) break;
                    motor.DevTeleport(near.transform.position + off, Quaternion.identity);
                    yield return new WaitForSecondsRealtime(1.6f);
                    motor.Stop(); yield return new WaitForSecondsRealtime(0.6f);
                    Transform plate = null;
                    // A plate is matched by the name 'Plate_' plus the hull's GameObject name; if
                    // several match, the last one wins.
                    if (layer != null) foreach (Transform ch in layer.transform) if (ch.name == "Plate_" + near.name) plate = ch;
                    // Viewport coordinates run 0 to 1 across the screen, so (0.50, 0.70) is
                    // centred and in the upper half; with no main camera, zero is logged.
                    var toNpc = Camera.main != null ? Camera.main.WorldToViewportPoint(near.transform.position) : Vector3.zero;
                    bool shown = plate != null && plate.gameObject.activeSelf;
                    log += $"scale {scale} NPC {dir} (screen {toNpc.x:0.00},{toNpc.y:0.00}): plate {(shown ? "shown" : "HIDDEN")}; ";
                    // Waiting for end of frame makes the capture include the fully rendered UI at
                    // the new position.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(_dir, $"scale_{scale:0.00}_{dir}.png"));
                    yield return null;
                }
            }
            // Restores scale 1.0 so the zoom pass is measured at the default UI size.
            GameSettings.UiScale = 1f; GameSettings.ApplyUiScale();

            // the densest NPC cluster (most NPCs within 150 m of one hull), 30 m off that hull
            var here = ship.transform.position;
            // Each living NPC hull counts every living NPC hull within 150 m, itself included,
            // with 150² = 22500 compared against squared distance. On a tie the earlier hull
            // stays; with no NPCs, bestCount stays 0 and here remains the ship's own position.
            int bestCount = 0;
            var hullsH = UnityEngine.Object.FindObjectsByType<ShipHullHealth>();
            foreach (var h in hullsH)
            {
                if (h == null || h.IsSunk || h.GetComponent<NpcIdentity>() == null) continue;
                int n = 0;
                foreach (var g in hullsH)
                    if (g != null && !g.IsSunk && g.GetComponent<NpcIdentity>() != null && (g.transform.position - h.transform.position).sqrMagnitude < 150f * 150f) n++;
                if (n > bestCount) { bestCount = n; here = h.transform.position; }
            }
            motor.DevTeleport(here + new Vector3(0f, 0f, -30f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(2f); motor.Stop();
            var camF = ShipCameraFollow.Instance;
            // Zooms 0 through 5; the loop is skipped entirely when no ShipCameraFollow instance
            // exists.
            for (int zoom = 0; zoom < 6 && camF != null; zoom++)
            {
                camF.SetZoom(zoom);
                yield return new WaitForSecondsRealtime(1.2f);
                int onScreen = 0, named = 0;
                foreach (var h in UnityEngine.Object.FindObjectsByType<ShipHullHealth>())
                {
                    if (h == null || h.IsSunk || h.GetComponent<NpcIdentity>() == null) continue;
                    var v = Camera.main.WorldToViewportPoint(h.transform.position);
                    // An NPC counts as on screen only if it is in front of the camera (z > 0), at
                    // least 3% in from every edge, and visible through FogOfWar.
                    if (v.z > 0f && v.x > 0.03f && v.x < 0.97f && v.y > 0.03f && v.y < 0.97f && FogOfWar.CanSee(h)) onScreen++;
                }
                // Counts active plates whose names start with 'Plate_Npc', separately from the
                // on-screen test, so the two totals can be compared in the log.
                if (layer != null) foreach (Transform ch in layer.transform) if (ch.name.StartsWith("Plate_Npc") && ch.gameObject.activeSelf) named++;
                log += $"zoom {zoom}: {onScreen} NPCs on screen, {named} named; ";
                // at zoom 4: dump the text state of every shown plate
                if (zoom == 4 && layer != null)
                    foreach (Transform ch in layer.transform)
                        if (ch.name.StartsWith("Plate_") && ch.gameObject.activeSelf)
                        {
                            var txt = ch.Find("Name")?.GetComponent<Text>();
                            if (txt == null) { log += "[" + ch.name + ": no Name] "; continue; }
                            // Substring(6, …) drops the six-character 'Plate_' prefix and keeps at
                            // most 24 characters, so a 40-character name yields 24; vis is the
                            // visible character count from the text's cached generator.
                            log += $"[{ch.name.Substring(6, Mathf.Min(24, ch.name.Length - 6))}: text='{txt.text}' col={txt.color.a:0.00}/{txt.color.r:0.0},{txt.color.g:0.0},{txt.color.b:0.0} en={txt.enabled} act={txt.gameObject.activeInHierarchy} font={(txt.font != null ? txt.font.name : "NULL")} fs={txt.fontSize} vis={txt.cachedTextGenerator.characterCountVisible} scale={ch.localScale.x:0.00} pos={((RectTransform)ch).anchoredPosition}] ";
                        }
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, $"zoom_{zoom}.png"));
                yield return null;
            }

            // Writes a single JSON object with a UTC timestamp and the full log, then quits.
            File.WriteAllText(Path.Combine(_dir, "plate_result.json"),
                $"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"log\":\"{log}\"}}");
            Application.Quit();
        }
    }
}
