/*
 * Outside batch mode, when --map-capture or --travel-test is given, this adds a component to each
 * loaded "Ocean" scene; its coroutine waits for the local ship, takes screenshots, optionally
 * measures frame times, optionally sails the ship off a map edge, and then quits. Init subscribes
 * to scene loads at startup, and Start drives the sequence. Start calls Snap for every PNG,
 * FpsProbe for --fps-probe (which first calls PerfOff to switch chosen costs off), and
 * CaptureCamera for a temporary camera used in the overview shots. The static flags _started and
 * _traveled survive scene reloads, so after a travel test a later load runs the tour again but
 * skips the voyage.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat;
using SeeFight3D.Ships;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// Dev tool: outside batchmode, with --map-capture <dir>, once the scene has settled,
    /// photographs the current map (overview / harbour / first gate), saves PNGs under
    /// <dir> and quits. Keeps render proof with the harbour + edges work (owner 2026-11-24).
    /// </summary>
    public sealed class MapCaptureTour : MonoBehaviour
    {
        /// <summary>
        /// Runs once per process at startup, so no object has to be placed in a scene for the tool
        /// to work.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
            // Arg returns the value after a flag, so a flag passed as the last argument with no
            // value counts as absent here.
            if (Application.isBatchMode || (Arg("--map-capture") == null && Arg("--travel-test") == null)) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // A fresh host object is created on every Ocean load; Start decides whether it
                // does anything.
                if (s.name == "Ocean") new GameObject("MapCaptureTour").AddComponent<MapCaptureTour>();
            };
        }

        // One boundary→boundary voyage per process (the Ocean scene reload would
        // otherwise re-fire it and bounce you twice).
        static bool _traveled;
        /// <summary>
        /// Set by the first Start. While _traveled is false, it makes every later Start exit at
        /// once.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Returns the argument after the first case-insensitive match of flag, or null. The loop
        /// stops one short of the end, so "--map-capture out" gives "out" but a trailing
        /// "--map-capture" gives null.
        /// </summary>
        static string Arg(string flag)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            // One tour per process; a later Ocean load only runs again after a travel test.
            if (_started && !_traveled) yield break;
            _started = true;
            string dir = Arg("--map-capture");
            string travelGate = Arg("--travel-test");
            float t = 0f;
            // Waits up to 45 s of unscaled time for the local ship. If none appears, the tour
            // still runs and the steps that need the ship skip themselves or use null.
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            // With no current runtime or definition, id becomes "unknown" and both the travel
            // block and the overview block are skipped.
            MapDefinition def = MapRuntime.Current ? MapRuntime.Current.Definition : null;
            string id = def ? def.id : "unknown";
            Debug.Log($"[SeeFight3D] MapCaptureTour on '{id}' ship={MapRuntime.LocalShip() != null} traveled={_traveled}");
            // Realtime waits keep working even if timeScale is zero.
            yield return new WaitForSecondsRealtime(4.5f);

            // With no camera argument, Snap records whatever the game cameras currently show.
            if (dir != null) yield return Snap(dir, $"{id}_ship");

            // --fps-probe <seconds>: average FPS with the camera parked on the spawn.
            if (float.TryParse(Arg("--fps-probe"), NumberStyles.Float, CultureInfo.InvariantCulture, out float probeSec) && probeSec > 0f)
                yield return FpsProbe(id, probeSec, dir ?? "Docs/progress/perf");

            // Field-of-interest culling (owner 2026-11-24): a client holds ships only within the
            // fog aura, so on a map with ~20 NPCs out on patrol there are few to hold. Printed per
            // map so you can see which maps actually are expensive and which are not.
            int held = 0; float farthest = 0f;
            GameObject me = MapRuntime.LocalShip();
            // Counts every ShipHullHealth in the loaded scenes except the local ship's own.
            // Without a local ship, all of them are counted and farthest stays 0.
            foreach (ShipHullHealth h in UnityEngine.Object.FindObjectsByType<ShipHullHealth>())
            {
                if (me != null && h.gameObject == me.gameObject) continue;
                held++;
                if (me != null) farthest = Mathf.Max(farthest, Vector3.Distance(h.transform.position, me.transform.position));
            }
            Debug.Log($"[SeeFight3D] Interest: client holds {held} other ships, farthest {farthest:F0} m");

            // Fog screenshot from the long camera: the aura is where other ships are revealed.
            // At the close camera there is no room for the difference (owner 2026-11-24).
            ShipCameraFollow follow = ShipCameraFollow.Instance;
            if (dir != null && follow != null && FogOfWar.Instance != null)
            {
                // ZoomSteps - 1 is the highest zoom step index.
                follow.SetZoom(follow.ZoomSteps - 1);
                yield return new WaitForSecondsRealtime(1.5f);
                yield return Snap(dir, $"{id}_fog");
                // Returns to step 2, not to the step that was in use before the fog shot.
                follow.SetZoom(2);
            }

            // --travel-test <edge> (north|northeast|east|southeast|south|southwest|west|northwest):
            // park at the map's boundary on that side, screenshot, then sail off the edge toward
            // the neighbouring map.
            if (travelGate != null && !_traveled && def != null)
            {
                GameObject ship = MapRuntime.LocalShip();
                ShipMotor motor = ship ? ship.GetComponent<ShipMotor>() : null;
                // Needs a parseable edge name, a neighbouring map on that side, and a ShipMotor.
                // Otherwise the tour falls through to the normal shots and _traveled stays false.
                if (MapGrid.TryParse(travelGate, out EdgeDir edge)
                    && MapGrid.Neighbour(def.id, edge) != null && motor != null)
                {
                    // Set before any wait, so a scene reload triggered during the voyage cannot
                    // start a second one.
                    _traveled = true;
                    yield return new WaitForSecondsRealtime(1.5f);
                    Vector3 outward = MapGrid.Outward(edge);
                    // The start point sits 70 m back from MapGrid.EdgePoint along the inward
                    // direction, and the ship is turned to face outward.
                    Vector3 start = MapGrid.EdgePoint(edge, ship.transform.position) - outward * 70f;
                    motor.DevTeleport(start, Quaternion.LookRotation(outward));
                    yield return new WaitForSecondsRealtime(1.2f);
                    yield return Snap(dir ?? "Docs/progress/maps", $"{id}_edge_{edge}_approach");
                    // The target is start + 140 m outward, which is 70 m past the edge point, so
                    // the ship keeps sailing across the boundary.
                    motor.SailTo(start + outward * 140f);
                    Debug.Log($"[SeeFight3D] Travel test: sailing off the {edge} edge of {id} toward {MapGrid.Neighbour(def.id, edge).id}");
                    yield break;   // the migration cuts this scene off wherever the ship ends up
                }
            }

            // Only runs when there is a capture directory and a definition, and only when the
            // travel branch did not exit first.
            if (dir != null && def != null)
            {
                // Fog is suspended for the overview shots and restored afterwards.
                FogOfWar.Suspended = true;
                // Yields one frame after suspending fog and before the capture camera is built.
                yield return null;
                // The capture camera has depth 50, so it draws after cameras of lower depth and
                // its image is the one saved.
                Camera cam = CaptureCamera();
                // The framing is fixed for every map: 430 m up and 560 m south of the origin,
                // looking at (0, 0, -40).
                cam.transform.position = new Vector3(0, 430f, -560f);
                cam.transform.LookAt(new Vector3(0, 0, -40));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Snap(dir, $"{id}_overview", cam);

                // Scene-content maps use the fixed point (0, 0, -300). Other maps ask
                // MapRuntime.HarbourCentre, passing the spawn point flattened to y = 0.
                Vector3 h = def.useSceneContent ? new Vector3(0, 0, -300f) : MapRuntime.HarbourCentre(new Vector3(def.playerSpawn.x, 0, def.playerSpawn.z));
                // The camera sits 300 m south and 80 m above the harbour point and looks north at
                // a spot 95 m south of it.
                cam.transform.position = h + new Vector3(20, 80f, -300f);
                cam.transform.LookAt(h + new Vector3(20, 0, -95f));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Snap(dir, $"{id}_harbour", cam);

                if (def.gates != null && def.gates.Length > 0)
                {
                    SeaGateDef g = def.gates[0];
                    // yaw is the direction a ship leaves in, so adding 180 points back into the
                    // map. For example, yaw 90 (leaving toward +X) gives outward = (-1, 0, 0), and
                    // the camera stands 190 m inside the gate and 120 m up, looking at a point 40
                    // m inside.
                    Vector3 outward = Quaternion.Euler(0, g.yaw + 180, 0) * Vector3.forward;
                    cam.transform.position = g.position + outward * 190f + Vector3.up * 120f;
                    cam.transform.LookAt(g.position + outward * 40f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return Snap(dir, $"{id}_gate_{g.id}", cam);
                }
                // Fog is restored only on this path. The travel path has already left the
                // coroutine before fog was touched.
                Destroy(cam.gameObject);
                FogOfWar.Suspended = false;
            }

            Debug.Log($"[SeeFight3D] MapCaptureTour done on '{id}'");
            yield return new WaitForSecondsRealtime(0.5f);
            // Application.Quit has no effect in the Unity editor, only in a player build.
            Application.Quit();
        }

        /// <summary>
        /// Runs for the given number of real seconds with vsync and the frame cap removed. It
        /// records every frame time, averages the profiler recorders, logs frames slower than 50
        /// ms, and writes one JSON line of results (plus a stalls text file if there were any) into
        /// dir.
        /// </summary>
        static IEnumerator FpsProbe(string id, float seconds, string dir)
        {
            // Saved so both settings can be restored once sampling ends.
            int oldVsync = QualitySettings.vSyncCount, oldTarget = Application.targetFrameRate;
            QualitySettings.vSyncCount = 0;                 // unlock, as on a device
            // With vsync off, -1 removes the explicit frame-rate cap.
            Application.targetFrameRate = -1;
            // Whatever PerfOff switches off stays off; only vsync and the target frame rate are
            // restored later.
            string off = PerfOff();
            yield return new WaitForSecondsRealtime(1.5f);   // let load spikes pass

            // Frame-time distribution is the point of the hitch work, and an average hides it: a map
            // can average 56 fps and still halve for a minute every half hour (owner 2026-11-24).
            var dts = new List<float>(4096);
            // Per-cost recorders, so a probe names what a map spends its ms on instead of guessing.
            var rec = new (string, ProfilerRecorder, double)[]
            {   // ns per sample
                ("main_ms",         ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread", 1, ProfilerRecorderOptions.Default), 1e6),
                ("render_thread_ms",ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Render Thread", 1, ProfilerRecorderOptions.Default), 1e6),
                ("scripts_update_ms",  ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "BehaviourUpdate", 1, ProfilerRecorderOptions.Default), 1e6),
                ("scripts_late_ms",    ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "LateBehaviourUpdate", 1, ProfilerRecorderOptions.Default), 1e6),
                ("coroutines_ms",      ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "CoroutinesDelayedCalls", 1, ProfilerRecorderOptions.Default), 1e6),
                ("physics_ms",      ProfilerRecorder.StartNew(ProfilerCategory.Physics, "Physics.Simulate", 1, ProfilerRecorderOptions.Default), 1e6),
                ("ui_canvas_ms",    ProfilerRecorder.StartNew(ProfilerCategory.Gui, "Canvas.SendWillRenderCanvases", 1, ProfilerRecorderOptions.Default), 1e6),
                ("ui_batches_ms",   ProfilerRecorder.StartNew(ProfilerCategory.Gui, "Canvas.BuildBatch", 1, ProfilerRecorderOptions.Default), 1e6),
                ("render_ms",       ProfilerRecorder.StartNew(ProfilerCategory.Render, "PostLateUpdate.FinishFrameRendering", 1, ProfilerRecorderOptions.Default), 1e6),
                ("cull_ms",         ProfilerRecorder.StartNew(ProfilerCategory.Render, "CullScriptable", 1, ProfilerRecorderOptions.Default), 1e6),
                ("shadows_ms",      ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadows.RenderShadowMap", 1, ProfilerRecorderOptions.Default), 1e6),
                ("particles_ms",    ProfilerRecorder.StartNew(ProfilerCategory.Particles, "ParticleSystem.Update", 1, ProfilerRecorderOptions.Default), 1e6),
                ("gc_alloc_kb",     ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default), 1024f),
                ("batches",         ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default), 1),
                ("setpass",         ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default), 1),
                ("draw_calls",      ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default), 1),
                ("tris_k",          ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default), 1000),
                ("shadow_casters",  ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count", 1, ProfilerRecorderOptions.Default), 1),
            };
            // One running total per recorder, already converted to the unit in its name; each is
            // divided by samples when the JSON is built.
            var sums = new double[rec.Length];
            int samples = 0;
            var stalls = new StringBuilder();             // where the big frames sit and what they cost
            float t0 = Time.realtimeSinceStartup;
            int gc = GC.CollectionCount(0);

            // gcPrev moves forward every frame, so a stall line shows only the gen-0 collections
            // that happened since the previous frame.
            int gcPrev = gc;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                yield return null;
                float dt = Time.unscaledDeltaTime;
                dts.Add(dt);
                for (int k = 0; k < rec.Length; k++)
                    if (rec[k].Item2.Valid) sums[k] += rec[k].Item2.LastValue / rec[k].Item3;
                samples++;
                int gcNow = GC.CollectionCount(0);
                // 1/20 s is a 50 ms threshold, so any frame slower than 20 fps counts as a stall.
                if (dt > 1f / 20f)
                {
                    string s = $"t={Time.realtimeSinceStartup - t0:0.00}s frame={Time.frameCount} dt={dt * 1000:0}ms gc0+{gcNow - gcPrev} heap={GC.GetTotalMemory(false) / 1048576f:0}MB";
                    stalls.AppendLine(s);
                    Debug.Log("[SeeFight3D] FPS stall " + s);
                }
                gcPrev = gcNow;
            }
            // The stalls file is written only when at least one stall happened.
            if (stalls.Length > 0)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_fps_stalls_{id}.txt"), stalls.ToString());
            }
            QualitySettings.vSyncCount = oldVsync;
            Application.targetFrameRate = oldTarget;

            // After an ascending sort, the last entry is the longest frame.
            dts.Sort();
            float sum = 0;
            foreach (float v in dts) sum += v;
            // The frame count divided by the total frame time; for example, 600 frames over 10 s
            // gives 60. The Max guards against dividing by zero.
            float avgFps = dts.Count / Mathf.Max(sum, 0.0001f);
            // Takes the frame time at the 99th percentile as a rate. With 1000 frames, the index
            // is 990, and the clamp keeps the index inside the list.
            float fps1pct = 1f / dts[Mathf.Clamp((int)(dts.Count * 0.99f), 0, dts.Count - 1)];
            float worstFps = 1f / dts[dts.Count - 1];
            bool reflections = PlanarReflections.Instance != null && PlanarReflections.Instance.isActiveAndEnabled;
            Directory.CreateDirectory(dir);
            // The invariant formatting keeps '.' as the decimal separator whatever the machine's
            // locale is.
            string json =
                FormattableString.Invariant($"{{\"utc\":\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"map\":\"{id}\",\"frames\":{dts.Count},\"seconds\":{seconds:0.0},") +
                FormattableString.Invariant($"\"fps_avg\":{avgFps:0.0},\"fps_1pct_low\":{fps1pct:0.0},\"fps_worst\":{worstFps:0.0},\"reflections\":{(reflections ? "true" : "false")},") +
                $"\"resolution\":\"{Screen.width}x{Screen.height}\",\"gpu\":\"{SystemInfo.graphicsDeviceName}\"}}";
            var costs = new StringBuilder();
            for (int k = 0; k < rec.Length; k++)
            {
                if (rec[k].Item2.Valid) costs.Append($",\"{rec[k].Item1}\":{(sums[k] / Mathf.Max(1, samples)).ToString("0.###", CultureInfo.InvariantCulture)}");
                // Every recorder is disposed, whether or not it was valid.
                rec[k].Item2.Dispose();
            }
            costs.Append($",\"cameras\":{Camera.allCamerasCount},\"renderers\":{UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude).Length}" +
                $",\"particle_systems\":{UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude).Length}");
            if (!string.IsNullOrEmpty(off)) costs.Append($",\"off\":\"{off}\"");
            // What the particle systems ARE: count and max particles per (root/system).
            var psMap = new Dictionary<string, int>();
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude))
            {
                string key = ps.transform.root.name + "/" + ps.name;
                // Counts systems by the name of their root object plus their own name.
                psMap[key] = psMap.TryGetValue(key, out int c) ? c + 1 : 1;
            }
            var psL = new List<string>();
            // Double quotes are stripped so a name cannot end the JSON string early.
            foreach (var kv in psMap) psL.Add($"{kv.Key.Replace("\"", "")}={kv.Value}");
            psL.Sort();
            costs.Append($",\"ps\":\"{string.Join("; ", psL)}\"");
            // Drops the closing brace of json, appends the extra fields, and closes the object
            // again.
            json = json.Substring(0, json.Length - 1) + costs + "}";
            // The file name gets "_norefl" when planar reflections are off. It also gets the
            // perf-off list with ',' turned into '-' and ':' into '_', so "hud,obj:VFX" becomes
            // "_off-hud-obj_VFX".
            File.WriteAllText(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_fps_{id}{(reflections ? "" : "_norefl")}{(string.IsNullOrEmpty(off) ? "" : "_off-" + off.Replace(',', '-').Replace(':', '_'))}.json"), json);
            Debug.Log("[SeeFight3D] FPS probe " + json);
        }

        /// <summary>--perf-off hud,shadows,particles,obj:NAME (comma list).
        /// Switches a cost off so the probe can attribute it.</summary>
        static string PerfOff()
        {
            string[] a = Environment.GetCommandLineArgs();
            // Array.IndexOf matches exactly and is case-sensitive, unlike Arg.
            int i = Array.IndexOf(a, "--perf-off");
            // Returns an empty string when the flag is missing or has no value; callers treat that
            // as nothing switched off.
            if (i < 0 || i + 1 >= a.Length) return "";
            foreach (string key in a[i + 1].Split(','))
            {
                // Keys it does not recognise are ignored without any message.
                if (key == "hud")
                {
                    foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude))
                        if (c.renderMode != RenderMode.WorldSpace) c.enabled = false;
                }
                else if (key == "shadows") QualitySettings.shadows = ShadowQuality.Disable;
                else if (key == "particles") foreach (ParticleSystem p in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude)) p.gameObject.SetActive(false);
                else if (key.StartsWith("obj:"))
                {   // obj:VFX (comma list) — any root whose name starts with the token
                    // Searches the root objects of every loaded scene and turns off each one whose
                    // name starts with the token, ignoring case.
                    string tok = key.Substring(4);
                    for (int si = 0; si < SceneManager.sceneCount; si++)
                        foreach (GameObject r in SceneManager.GetSceneAt(si).GetRootGameObjects())
                            if (r.name.StartsWith(tok, StringComparison.OrdinalIgnoreCase)) r.SetActive(false);
                }
            }
            Debug.Log("[SeeFight3D] perf-off " + a[i + 1]);
            // Returns the raw comma list, which goes into the JSON and the file name.
            return a[i + 1];
        }

        /// <summary>
        /// Copies the main camera's settings when there is one, then sets a 55° field of view, a
        /// 3000 m far plane and depth 50, so the overview framing is the same whatever the main
        /// camera has.
        /// </summary>
        static Camera CaptureCamera()
        {
            var go = new GameObject("CaptureCam", typeof(Camera));
            Camera c = go.GetComponent<Camera>();
            Camera main = Camera.main;
            if (main != null) c.CopyFrom(main);
            c.fieldOfView = 55f;
            c.farClipPlane = 3000f;
            c.depth = 50f;
            return c;
        }

        static IEnumerator Snap(string dir, string name, Camera cam = null)
        {
            Directory.CreateDirectory(dir);
            // Captures only after rendering has finished for the current frame.
            yield return new WaitForEndOfFrame();
            // The timestamp has one-second resolution, so two shots with the same name in the same
            // second would share one path.
            string path = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            // Waits two more frames before logging the path.
            yield return null;
            yield return null;
            Debug.Log($"[SeeFight3D] Captured {path}");
        }
    }
}
