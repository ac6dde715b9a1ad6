/*
 * Runs only when the game is launched with a --npc-gallery directory argument and the Ocean scene
 * loads: a component is added that steers the local ship by teleporting it through the sea regions
 * and saves screenshots into that directory. The Start coroutine does everything in order. It
 * captures the Fog Bank from outside and inside, then photographs the nearest afloat NPC of each
 * catalog type in its home region, then finds four fixed one-off NPC types across all regions. It
 * then writes a JSON result and quits the application. Snap handles every capture, and Write
 * records the outcome and also quits when nothing was looked for.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Ships;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Npc
{
    /// dev proof for the world NPCs: visits each sea region, finds every NPC type and captures it,
    /// then writes a result file. Shipped, but inert unless --npc-gallery <dir> is on the command line.
    public sealed class NpcGalleryProbe : MonoBehaviour
    {
        /// <summary>
        /// Output directory taken from the command line; Write and Snap put their files here.
        /// </summary>
        private string _dir;

        /// <summary>
        /// Runs once at startup and subscribes to scene loads, so the probe can appear whenever the
        /// Ocean scene loads, not only for the first scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Arg("--npc-gallery") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                // The existing-instance check keeps a reloaded Ocean scene from creating a second
                // probe.
                if (s.name == "Ocean" && Object.FindAnyObjectByType<NpcGalleryProbe>() == null)
                    new GameObject("NpcGalleryProbe").AddComponent<NpcGalleryProbe>();
            };
        }

        /// <summary>
        /// Returns the argument that follows the flag, ignoring case; for "game --npc-gallery out"
        /// it yields "out". A flag given as the last argument has no value and yields null.
        /// </summary>
        private static string Arg(string flag)
        {
            string[] a = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, System.StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }

        private IEnumerator Start()
        {
            _dir = Arg("--npc-gallery");
            Directory.CreateDirectory(_dir);
            float t = 0f;
            // Waits up to 45 seconds of unscaled time for the local ship, so the wait still
            // advances if the time scale is zero.
            while (MapRuntime.LocalShip() == null && t < 45f) { t += Time.unscaledDeltaTime; yield return null; }
            GameObject ship = MapRuntime.LocalShip();
            // Reporting 0 of 0 makes the result "ok": false, and Write quits because nothing was
            // wanted.
            if (ship == null || !SeaWorld.Active) { Write("no ship or sea not active", 0, 0); yield break; }

            // Gives the world a few seconds to settle before the first teleport.
            yield return new WaitForSecondsRealtime(4f);
            ShipMotor motor = ship.GetComponent<ShipMotor>();

            // a free camera for the shots, enabled only while capturing
            var camGo = new GameObject("NpcGalleryCamera");
            Camera cam = camGo.AddComponent<Camera>();
            // The high depth makes this camera draw over the game's cameras whenever it is
            // enabled; while it is disabled, shots show the normal game view.
            cam.depth = 50f;
            cam.fieldOfView = 34f;
            cam.farClipPlane = 1500f;
            cam.enabled = false;

            var log = new StringBuilder();

            // 1) the Fog Bank: first the approach from open sea, then inside
            Vector3 outside = FogBank.Center + new Vector3(330f, 0.3f, -200f);
            motor.DevTeleport(outside, Quaternion.LookRotation((FogBank.Center - outside).normalized));
            yield return new WaitForSecondsRealtime(3f);
            // Places the camera 18 units up and 20 units behind the ship on the line away from the
            // bank, so both the ship and the fog are in frame.
            cam.transform.position = outside + Vector3.up * 18f - (FogBank.Center - outside).normalized * 20f;
            cam.transform.LookAt(FogBank.Center + Vector3.up * 15f);
            cam.enabled = true;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Snap("fogbank_outside");
            cam.enabled = false;
            // The inside shot uses the game's own view, since the gallery camera is disabled
            // again.
            motor.DevTeleport(FogBank.Center + new Vector3(40f, 0.3f, -30f), Quaternion.LookRotation(Vector3.forward));
            yield return new WaitForSecondsRealtime(4f);
            yield return Snap("fogbank_inside");
            log.Append($"fog bank intensity inside={FogBank.Intensity:0.00}; ");

            // 2) each NPC breed in its home region
            var done = new HashSet<string>();
            // wanted counts each distinct type once; found counts only types whose replacement
            // visual is present, so it can be lower than the number of captures.
            int found = 0, wanted = 0;
            NpcIdentity hit;
            foreach (KeyValuePair<string, NpcSpawn[]> kv in NpcCatalog.Sea1)
            {
                SeaWorld.Region region = Find(kv.Key);
                if (region == null) continue;
                foreach (NpcSpawn spawn in kv.Value)
                {
                    // A type already handled, whether found or not, is skipped in later regions
                    // and is never retried.
                    if (done.Contains(spawn.type)) continue;
                    wanted++;
                    // Reuses outside as the NPC's anchor; the comparison below uses it to give the
                    // anchor a longer wait.
                    outside = region.offset + spawn.center;     // the NPC's own anchor, in world terms
                    hit = null;
                    // its anchor first, then the region's nine cells
                    var stops = new List<Vector3> { outside };
                    // Adds the nine cell centres at offsets of -330, 0 and 330 on each axis,
                    // making ten stops in all.
                    for (int gz = -1; gz <= 1; gz++)
                        for (int gx = -1; gx <= 1; gx++) stops.Add(region.offset + new Vector3(gx * 330f, 0f, gz * 330f));
                    foreach (Vector3 stop in stops)
                    {
                        if (hit != null) break;
                        motor.DevTeleport(stop + new Vector3(0f, 0.3f, 0f), Quaternion.identity);
                        float w = 0f;
                        // Polls every half second: up to 12 polls at the anchor (6 s) and 6 at
                        // each cell (3 s).
                        while (w < (stop == outside ? 6f : 3f) && hit == null)
                        {
                            yield return new WaitForSecondsRealtime(0.5f);
                            // the nearest afloat NPC of this type
                            float best = float.MaxValue;
                            foreach (NpcIdentity id in Object.FindObjectsByType<NpcIdentity>())
                            {
                                if (id.Type == null || id.Type.id != spawn.type) continue;
                                ShipHullHealth health = id.GetComponent<ShipHullHealth>();
                                if (health != null && health.IsSunk) continue;
                                // Squared distance is enough for picking the nearest and avoids a
                                // square root.
                                float d = (id.transform.position - ship.transform.position).sqrMagnitude;
                                if (d < best) { best = d; hit = id; }
                            }
                            w += 0.5f;
                        }
                    }
                    // A missing type still counts as wanted, so the result cannot be ok.
                    if (hit == null) { log.Append($"{spawn.type}: not found near {kv.Key}; "); done.Add(spawn.type); continue; }

                    // stand off the NPC at a three-quarter angle, facing it, just above the water
                    Vector3 p = hit.transform.position;
                    // Parks the ship 70 units off the NPC's left side, on the same heading, so it
                    // stays clear of the shot.
                    motor.DevTeleport(p - hit.transform.right * 70f + new Vector3(0f, 0.3f, 0f), Quaternion.LookRotation(hit.transform.forward));
                    yield return new WaitForSecondsRealtime(2.5f);
                    // Re-reads the position after the wait, because the NPC may have moved.
                    p = hit.transform.position;
                    float len = 20f;
                    foreach (Renderer r in hit.GetComponentsInChildren<Renderer>())
                        if (r.gameObject.activeInHierarchy && r.name.EndsWith("_Hull")) { len = Mathf.Max(r.bounds.size.x, r.bounds.size.z); break; }
                    // Turns the NPC's left direction by 35 degrees about the vertical to get a
                    // three-quarter view.
                    Vector3 dir = Quaternion.AngleAxis(-35f, Vector3.up) * -hit.transform.right;
                    // With len 20 the camera sits 38 units out and 8.4 up, aimed 4.4 units above
                    // the NPC's origin.
                    cam.transform.position = p + dir * len * 1.9f + Vector3.up * len * 0.42f;
                    cam.transform.LookAt(p + Vector3.up * len * 0.22f);
                    cam.enabled = true;
                    yield return new WaitForSecondsRealtime(0.4f);
                    yield return Snap($"npc_{spawn.type}_{kv.Key}");
                    cam.enabled = false;
                    // NpcIdentity names its instantiated replacement "Visual_Npc_" plus the
                    // visual, so this tells whether the swap took place.
                    bool swapped = hit.transform.Find("Visual_Npc_" + hit.Type.visual) != null;
                    ShipHullHealth hull = hit.GetComponent<ShipHullHealth>();
                    log.Append($"{spawn.type} in {kv.Key}: {hit.name}, visual swapped={swapped}, hp={(hull != null ? hull.MaxHp : 0f):0}; ");
                    if (swapped) found++;
                    done.Add(spawn.type);
                    hit = null;
                }
            }

            // 3) the one-off world NPCs: search every region's nine cells
            foreach (string extra in new[] { "duskwing", "raider_commodore", "drowned_commodore", "clawling" })
            {
                hit = null;
                foreach (SeaWorld.Region r in SeaWorld.Regions)
                {
                    if (hit != null) break;
                    for (int gz = -1; gz <= 1 && hit == null; gz++)
                        for (int gx = -1; gx <= 1 && hit == null; gx++)
                        {
                            motor.DevTeleport(r.offset + new Vector3(gx * 330f, 0.3f, gz * 330f), Quaternion.identity);
                            yield return new WaitForSecondsRealtime(1.5f);
                            foreach (NpcIdentity id in Object.FindObjectsByType<NpcIdentity>())
                                if (id.Type != null && id.Type.id == extra && !(id.GetComponent<ShipHullHealth>()?.IsSunk ?? true))
                                { hit = id; break; }
                        }
                }
                if (hit == null) { log.Append($"{extra}: not afloat; "); continue; }
                motor.DevTeleport(hit.transform.position - hit.transform.right * 80f + new Vector3(0f, 0.3f, 0f), Quaternion.LookRotation(hit.transform.forward));
                yield return new WaitForSecondsRealtime(2.5f);
                outside = hit.transform.position;
                // These ships have no measured hull length, so a fixed size is used: 8 for the
                // clawling, 26 for the rest.
                float at = extra == "clawling" ? 8f : 26f;
                Vector3 bearing = Quaternion.AngleAxis(-35f, Vector3.up) * -hit.transform.right;
                cam.transform.position = outside + bearing * at * 1.9f + Vector3.up * at * 0.42f;
                cam.transform.LookAt(outside + Vector3.up * at * 0.2f);
                cam.enabled = true;
                yield return new WaitForSecondsRealtime(0.4f);
                SeaWorld.Region zone = SeaWorld.ZoneAt(outside);
                // If no region contains the NPC, "sea" stands in for the region code in the file
                // name.
                yield return Snap($"npc_{extra}_" + (zone != null ? zone.code : "sea"));
                cam.enabled = false;
                log.Append($"{extra} (one-off) in {zone?.code}: {hit.name}, visual swapped={hit.transform.Find("Visual_Npc_" + hit.Type.visual) != null}; ");
                hit = null;
            }

            Object.Destroy(camGo);
            Write(log.ToString(), found, wanted);
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private static SeaWorld.Region Find(string code)
        {
            foreach (SeaWorld.Region r in SeaWorld.Regions) if (r.code == code) return r;
            return null;
        }

        private void Write(string log, int found, int wanted)
        {
            // ok is true only when every wanted type showed its swapped visual and at least one
            // was wanted; 0 of 0 is not ok.
            string json = $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{(found == wanted && wanted > 0 ? "true" : "false")},\"found\":{found},\"wanted\":{wanted},\"log\":\"{log}\"}}";
            File.WriteAllText(Path.Combine(_dir, "npc_gallery_result.json"), json);
            Debug.Log("[SeeFight3D] NpcGallery result " + json);
            // Covers the early exit in Start; after a full run with at least one wanted type,
            // Start quits instead.
            if (wanted == 0) Application.Quit();
        }

        private IEnumerator Snap(string name)
        {
            // Waits until rendering of the frame has finished, so the capture shows the camera set
            // up just before.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(_dir, $"{System.DateTime.UtcNow:yyyyMMdd_HHmmss}_{name}.png");
            ScreenCapture.CaptureScreenshot(path);
            // Waits two more frames before logging, so the capture can complete before the caller
            // moves the camera or ship again.
            yield return null; yield return null;
            Debug.Log($"[SeeFight3D] Captured {path}");
        }
    }
}
