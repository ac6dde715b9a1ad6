using System.Collections;
using System.IO;
using System.Text;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Combat.Fx
{
    // An Ocean-scene harness that (a) teaches a ship design, (b) sails it into each region with the game's own
    // autopilot, (c) frames a set of shots for EVERY biome, and (d) runs the real broadside path against a live
    // enemy and photographs the battle twice per framing (world-space canvases and the glitter are hidden for
    // those frames so they don't land in the render).
    // A capture run rather than a probe - it changes progression (the design) and sails the captain's own ship, which
    // is why it is opt-in and never part of the probe battery.
    public sealed class IntroShotsProbe : MonoBehaviour
    {
        string _dir, _design;
        Camera _cam;
        int _shots;
        RenderTexture _rt;
        Volume _grade;
        Light _sun;
        bool _gold;
        Vector3 _goldDir;
        Quaternion _sunRot;
        Color _sunCol;
        float _sunInt;
        const int W = 3840, H = 2160;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Runs only in a player, never in batch mode, and only when the flag is given; the
            // flag's value is the output folder.
            if (Application.isBatchMode || Arg("--intro-shots") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // sceneLoaded fires on every load, so this keeps the harness to the Ocean scene
                // and to a single instance.
                if (s.name != "Ocean" || FindAnyObjectByType<IntroShotsProbe>() != null) return;
                new GameObject("IntroShotsProbe").AddComponent<IntroShotsProbe>();
            };
        }

        static string Arg(string flag)
        {
            var a = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end because every flag needs a value after it; a
            // flag given as the last argument reads as absent.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, System.StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        IEnumerator Start()
        {
            _dir = Arg("--intro-shots");
            _design = Arg("--intro-design") ?? "elite_1";
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Waits up to 60 unscaled seconds for the local ship, so a zero time scale can't stall
            // it; after that the run ends with a failure note.
            while (MapRuntime.LocalShip() == null && t < 60f) { yield return null; t += Time.unscaledDeltaTime; }
            var ship = MapRuntime.LocalShip();
            if (ship == null || !SeaWorld.Active) { Done("no ship or sea not active"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            // >>> The design this run draws the hull with: buy it, equip it, and wait briefly for it to take.
            var cp = Net.Profiles.CaptainProfile.Local;
            if (cp != null && cp.Design != _design)
            {
                // Buy first, then wait 1.5 s so the purchase can settle before the equip is sent.
                cp.Shop(Net.Profiles.CaptainProfile.ShopOp.BuyDesign, _design, 0, 1);
                yield return new WaitForSecondsRealtime(1.5f);
                cp.Shop(Net.Profiles.CaptainProfile.ShopOp.EquipDesign, _design, 0, 1);
            }
            t = 0f;
            // Waits up to 6 s for the design to take, then carries on either way; the log records
            // whatever design is actually set.
            while (cp != null && cp.Design != _design && t < 6f) { yield return null; t += Time.unscaledDeltaTime; }
            var log = new StringBuilder("design " + cp?.Design + "; ");

            // >>> Rig: a camera we render ourselves into a spare RT, graded by its own global Volume profile.
            // Gold hour re-aims the sun in a beginCameraRendering pre-pass and restores it at end-camera.
            var motor = ship.GetComponent<ShipMotor>();
            // Depth 50 puts it after the other cameras; it starts disabled so it only renders
            // while View holds it on.
            _cam = new GameObject("IntroShotCam").AddComponent<Camera>();
            _cam.depth = 50f;
            _cam.nearClipPlane = 0.3f;
            _cam.farClipPlane = 3000f;
            _cam.allowHDR = true;
            _cam.enabled = false;
            var cd = _cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            cd.renderPostProcessing = true;
            cd.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            cd.antialiasingQuality = AntialiasingQuality.High;
            cd.renderShadows = true;
            // Same W x H (3840x2160) as the Texture2D in View, so ReadPixels copies the full
            // frame.
            _rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            _cam.targetTexture = _rt;
            var gradeGo = new GameObject("IntroShotGrade");
            _grade = gradeGo.AddComponent<Volume>();
            _grade.isGlobal = true;
            // A global volume with priority 100 outranks the scene's lower-priority volumes, and
            // it also grades every other camera while it exists.
            _grade.priority = 100f;
            var prof = ScriptableObject.CreateInstance<VolumeProfile>();
            var bloom = prof.Add<Bloom>(true);
            bloom.intensity.Override(0.55f); bloom.threshold.Override(0.95f); bloom.scatter.Override(0.65f);
            var ca = prof.Add<ColorAdjustments>(true);
            ca.contrast.Override(14f); ca.saturation.Override(16f); ca.postExposure.Override(0.05f);
            var tone = prof.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.Neutral);
            var vig = prof.Add<Vignette>(true);
            vig.intensity.Override(0.22f); vig.smoothness.Override(0.45f);
            _grade.sharedProfile = prof;
            _sun = RenderSettings.sun;
            RenderPipelineManager.beginCameraRendering += BeginCam;
            RenderPipelineManager.endCameraRendering += EndCam;

            // (c) — the hero set for every biome, sailing the way the real approach goes.
            foreach (var r in SeaWorld.Regions)
            {
                // Starts 60 units left of and 120 behind the region offset, then sails 600 units
                // forward so the ship is under way when the shots are taken.
                var start = r.offset + new Vector3(-60f, 0.3f, -120f);
                motor.DevTeleport(start, Quaternion.LookRotation(Vector3.forward));
                yield return new WaitForSecondsRealtime(1f);
                motor.SailTo(start + Vector3.forward * 600f);
                yield return new WaitForSecondsRealtime(6f);
                // >>> Only the day pass is taken here; the gold direction is still aimed off the ship's stern
                // quarter for the pre-pass.
                var be = ship.transform;
                // Stern direction turned -55° about the vertical and tipped down by 0.2 before it
                // is normalised.
                var high = Quaternion.AngleAxis(-55f, Vector3.up) * (-be.forward) + Vector3.down * 0.2f;
                _goldDir = high.normalized;
                foreach (bool gold in new[] { false })
                {
                    _gold = gold;
                    string tag = gold ? "gold" : "day";
                    var a = ship.transform;
                    // Positions are read as each View starts, so every framing follows the ship as
                    // it keeps sailing.
                    yield return View(r.code + "_" + tag + "_hero", a.position + a.forward * 33f + a.right * 24f + Vector3.up * 5f,
                        a.position + Vector3.up * 7f + a.forward * 2f, 46f);
                    a = ship.transform;
                    yield return View(r.code + "_" + tag + "_low", a.position - a.right * 36f + a.forward * 8f + Vector3.up * 1.4f,
                        a.position + Vector3.up * 8f + a.forward * 3f, 32f);
                    a = ship.transform;
                    yield return View(r.code + "_" + tag + "_bow", a.position + a.forward * 44f + a.right * 5f + Vector3.up * 2f,
                        a.position + Vector3.up * 8.5f, 34f);
                    a = ship.transform;
                    yield return View(r.code + "_" + tag + "_aerial", a.position - a.forward * 45f + a.right * 28f + Vector3.up * 30f,
                        a.position + a.forward * 30f, 46f);
                }
                _gold = false;
                log.Append(r.code + " ok; ");
            }

            // >>> (d): the BATTLE frames with the real fire path (FireBroadside). The foe is the nearest NPC that is
            // neither sunk nor a clawling, searched over a 3x3 grid of cells per region; View drops the world-space
            // canvases plus the ship glitter for the frame grab.
            NpcIdentity foe = null;
            foreach (var r in SeaWorld.Regions)
            {
                if (foe != null) break;
                // Cells lie 300 units apart, at -300, 0 and +300 on each axis around the region
                // offset; both loops stop at the first cell that yields a foe.
                for (int pz = -1; pz <= 1 && foe == null; pz++) for (int px = -1; px <= 1 && foe == null; px++)
                {
                    motor.DevTeleport(r.offset + new Vector3(px * 300f, 0.3f, pz * 300f), Quaternion.identity);
                    yield return new WaitForSecondsRealtime(1.5f);
                    // Reset for each cell, so the foe is the nearest match found from that cell's
                    // position.
                    float best = float.MaxValue;
                    foreach (var n in FindObjectsByType<NpcIdentity>())
                    {
                        var hull = n.GetComponent<ShipHullHealth>();
                        // An NPC with no Type is skipped, and one with no hull component counts as
                        // afloat.
                        if (n.Type == null || (hull != null && hull.IsSunk) || n.Type.id == "clawling") continue;
                        float d2 = (n.transform.position - ship.transform.position).sqrMagnitude;
                        if (d2 < best) { best = d2; foe = n; }
                    }
                }
            }
            if (foe != null && NavalFx.Available)
            {
                var fx = NavalFx.Ensure();
                for (int fi = 0; fi < 3; fi++)
                {
                    // >>> The ship is set 55 units off the foe's left side on the foe's own heading and stopped, so
                    // the two lie broadside to broadside.
                    var ft = foe.transform;
                    // Minus the foe's right axis is its left side; facing the same way as the foe,
                    // the two ships sit beam to beam.
                    motor.DevTeleport(ft.position - ft.right * 55f + new Vector3(0, 0.3f, 0), Quaternion.LookRotation(ft.forward));
                    motor.Stop();
                    yield return new WaitForSecondsRealtime(2.5f);
                    var st = ship.transform;
                    var mid = (st.position + ft.position) * 0.5f + Vector3.up * 4f;
                    var toward = ft.position - st.position; toward.y = 0f;
                    // If the ships are within 1 unit of each other horizontally, the ship's right
                    // axis stands in as the outward direction.
                    var outward = toward.sqrMagnitude > 1f ? toward.normalized : st.right;
                    // >>> Three framings: wide from the side of the gap, behind the ship looking onto the foe, and
                    // high above the exchange.
                    var port = Vector3.Cross(Vector3.up, outward);
                    var start = fi == 0 ? mid - port * 75f + Vector3.up * 9f
                              : fi == 1 ? st.position - outward * 30f + port * 14f + Vector3.up * 10f
                              : mid - port * 55f - outward * 20f + Vector3.up * 38f;
                    var lookAt = fi == 1 ? ft.position + Vector3.up * 5f : mid;
                    // Only read by the gold pre-pass, which stays off here because _gold is false.
                    var bev = Quaternion.AngleAxis(-40f, Vector3.up) * port + Vector3.down * 0.22f;
                    _goldDir = bev.normalized;
                    _gold = false;
                    // >>> Both volleys, the way a trade looks: the foe answers a beat behind.
                    fx.FireBroadside(st, ft, 0f, true, -1f);
                    yield return new WaitForSecondsRealtime(0.25f);
                    fx.FireBroadside(ft, st, 0f, true, -1f);
                    yield return new WaitForSecondsRealtime(0.35f);
                    // Two grabs 0.5 s apart catch the same volleys at different stages.
                    yield return View($"battle_{fi}_a", start, lookAt, 44f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return View($"battle_{fi}_b", start, lookAt, 44f);
                }
                log.Append("battle with " + foe.Type.id + "; ");
            }
            else log.Append("no NPC for the battle; ");

            Destroy(_cam.gameObject);
            if (_grade != null) Destroy(_grade.gameObject);
            Done(log.ToString());
        }

        /// <summary>
        /// Only root canvases that are enabled and world-space are hidden, and only the ones
        /// switched off here are switched back on.
        /// </summary>
        IEnumerator View(string name, Vector3 from, Vector3 look, float fov)
        {
            _cam.transform.position = from;
            _cam.transform.LookAt(look);
            _cam.fieldOfView = fov;
            var hidden = new System.Collections.Generic.List<Canvas>();
            foreach (var cv in FindObjectsByType<Canvas>())
                if (cv.enabled && cv.isRootCanvas && cv.renderMode == RenderMode.WorldSpace) { cv.enabled = false; hidden.Add(cv); }
            var off = new System.Collections.Generic.List<Renderer>();
            foreach (var rdr in FindObjectsByType<Renderer>())
                if (rdr.enabled && InGlitter(rdr.transform)) { rdr.enabled = false; off.Add(rdr); }
            _cam.enabled = true;
            // The 0.3 s wait lets the camera render a few frames first; end-of-frame makes sure
            // the target has been drawn before it is read.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return new WaitForEndOfFrame();
            // ReadPixels reads from the active target, so it is swapped to _rt and then put back.
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            // The counter goes up before it is used, so files are named 01_, 02_ ... in the order
            // they were shot.
            File.WriteAllBytes(Path.Combine(_dir, $"{++_shots:00}_{name}.png"), tex.EncodeToPNG());
            Destroy(tex);
            // Null checks cover objects destroyed during the waits.
            foreach (var cv in hidden) if (cv != null) cv.enabled = true;
            foreach (var rdr in off) if (rdr != null) rdr.enabled = true;
            _cam.enabled = false;
        }

        static bool InGlitter(Transform t)
        {
            // Walks up the parents, so anything under a "Glitter..." object is hidden.
            while (t != null) { if (t.name.StartsWith("Glitter")) return true; t = t.parent; }
            return false;
        }

        void BeginCam(ScriptableRenderContext ctx, Camera c)
        {
            // Acts only on this rig's camera during a gold pass, and only if the scene has a sun.
            if (c != _cam || !_gold || _sun == null) return;
            // The sun's state is saved before the override so EndCam can put it back for the other
            // cameras; intensity is raised to at least 1.25 and never lowered.
            _sunRot = _sun.transform.rotation; _sunCol = _sun.color; _sunInt = _sun.intensity;
            _sun.transform.rotation = Quaternion.LookRotation(_goldDir);
            _sun.color = new Color(1f, 0.74f, 0.5f);
            _sun.intensity = Mathf.Max(_sunInt, 1.25f);
        }

        void EndCam(ScriptableRenderContext ctx, Camera c)
        {
            if (c != _cam || !_gold || _sun == null) return;
            _sun.transform.rotation = _sunRot; _sun.color = _sunCol; _sun.intensity = _sunInt;
        }

        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCam;
            RenderPipelineManager.endCameraRendering -= EndCam;
            // Frees the render texture's GPU memory.
            if (_rt != null) _rt.Release();
        }

        void Done(string log)
        {
            // "ok" is true when at least one image was written; the log text goes into the JSON as
            // it is.
            string r = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(_shots > 0 ? "true" : "false")}," +
                       $"\"shots\":{_shots},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "intro_shots_result.json"), r);
            Debug.Log("[SeeFight3D] IntroShots " + r);
            // Quits after the summary is written, so the result file exists before the process
            // ends.
            Application.Quit();
        }
    }
}
