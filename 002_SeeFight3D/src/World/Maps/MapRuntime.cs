/*
 * Builds each "Ocean" gameplay scene from the map definition chosen in MapSession, and also holds
 * two command-line test probes. A scene-load hook creates one MapRuntime per Ocean scene. Its
 * Build either keeps the authored content or instantiates the map's content prefab, or, when
 * SeaWorld is active, BuildSea lays every region's content out at its offset as one sea. Both
 * paths then resize the water, apply lighting and water colours, and create chat, HUD and effect
 * objects, with the local-player ones only outside batch mode. Static helpers read
 * MapRuntime.Current to turn scene-default spawn poses into map poses. ResumeProbe and
 * NorthRowProbe wait for the ship via LocalShip, move it, write result files and quit.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using SeeFight3D.Combat;
using SeeFight3D.CameraFx;
using SeeFight3D.Events;
using SeeFight3D.Net;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.UI;

namespace SeeFight3D.World.Maps
{
    /// <summary>Runs in each gameplay scene. Emerald (the authored scene)
    /// is left untouched. Every other map is built from its prefab: a
    /// scene-wide sky, sun and water plus themed coasts and props.</summary>
    public sealed class MapRuntime : MonoBehaviour
    {
        /// <summary>The map being played, so other systems can read its
        /// definition.</summary>
        public static MapRuntime Current { get; private set; }

        /// <summary>
        /// Stays null when MapSession had no definition. Build then returns early, and the static
        /// spawn helpers fall back to their scene defaults.
        /// </summary>
        public MapDefinition Definition { get; private set; }
        /// <summary>
        /// Time.time at the moment Build ran, so it counts scaled seconds since startup rather than
        /// since the scene loaded.
        /// </summary>
        public float LoadedAt { get; private set; }

        /// <summary>
        /// Runs after the first scene has loaded, which means sceneLoaded has already fired for it.
        /// That scene is therefore handled directly when it is Ocean. Removing the handler before
        /// adding it keeps it registered only once if Init runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // The builder attaches itself to whichever gameplay scene comes up.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            var active = SceneManager.GetActiveScene();
            if (active.name == "Ocean" && Current == null)
                OnSceneLoaded(active, LoadSceneMode.Single);
        }

        /// <summary>
        /// These are looked up by name and deactivated whenever built content replaces the authored
        /// scene, so they do not overlap the new coasts.
        /// </summary>
        static readonly string[] EmeraldOnlyObjects =
        {
            "OA_Island01", "OA_Island02", "CovePier_Greybox"
        };

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only Ocean scenes get a builder, and the Current check blocks a second one.
            // OnDestroy clears Current, so the next Ocean load builds again.
            if (scene.name != "Ocean" || Current != null) return;
            var go = new GameObject("MapRuntime");
            // Moving the builder into the loaded scene ties its lifetime to that scene. Unloading
            // the scene destroys it and everything parented under it.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<MapRuntime>().Build();
        }

        void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        void Build()
        {
            // Current is set before anything else, so SpawnPosition, HarbourCentre and the systems
            // created below already see this map. It stays set even when the definition turns out
            // to be null.
            Current = this;
            LoadedAt = Time.time;
            Definition = MapSession.Current;
            var def = Definition;
            if (def == null)
            {
                Debug.LogWarning("[SeeFight3D] No map definition for '" + MapSession.CurrentMapId
                    + "' — Resources/Maps/MapCatalog missing? Keeping scene as-is.");
                return;
            }
            Debug.Log($"[SeeFight3D] Map '{def.id}' ({def.displayName}) port={def.port} batch={Application.isBatchMode}");

            // The whole sea in one server: Emerald already stands in the scene, so the
            // other regions are built next to it.
            if (SeaWorld.Active) { BuildSea(def); return; }

            // With useSceneContent the authored objects stay and no prefab is created. Otherwise
            // the authored objects are hidden and the map's content prefab takes their place.
            if (!def.useSceneContent)
            {
                foreach (var n in EmeraldOnlyObjects)
                {
                    var stale = GameObject.Find(n);
                    if (stale != null) stale.SetActive(false);
                }
                if (def.Content != null)
                    Instantiate(def.Content).name = "MapContent_" + def.id;
            }

            // The water mesh is rebuilt before ApplyWater sets its colours.
            WidenOcean();
            // A full lighting override also sets the skybox when there is one. Without the
            // override, only the skybox is swapped.
            if (def.overrideLighting)
                ApplyLighting(def);
            else if (def.skybox != null)
                RenderSettings.skybox = def.skybox;
            if (def.overrideWater)
                ApplyWater(def);
            // The edges are parented under this object, so they go away with the scene.
            MapEdges.Create(def).transform.SetParent(transform, false);
            ChatService.Create();
            // ChatService exists on servers too, while its HUD and the windows are only for
            // clients that render.
            if (!Application.isBatchMode)
            {
                ChatHud.Create();
                GuildWindow.Ensure();
                LogbookWindow.Ensure();
            }

            // Effects, banner and HUD belong to the local player, so
            // batchmode servers stop here.
            if (!Application.isBatchMode)
            {
                var cat = MapCatalog.Load();
                // Embers get the catalog's ember material and every other effect gets the general
                // particle material. A missing catalog passes null.
                if (def.ambientFx != MapAmbientFx.None)
                    MapAmbientFxEmitter.Create(def.ambientFx, def.ambientFx == MapAmbientFx.Embers ? cat?.emberMaterial : cat?.particleMaterial);
                StartCoroutine(ShowBannerSoon(def));
                var fog = FogOfWar.Create();
                if (fog != null) fog.transform.SetParent(transform, false);
                var panel = SeaCommandPanel.Create();
                if (panel != null) panel.transform.SetParent(transform, false);
                var plates = ShipNameplates.Create();
                if (plates != null) plates.transform.SetParent(transform, false);
                // Sea birds circle the harbour's own centre rather than the player.
                var harbourCentre = HarbourCentre(SpawnPosition(new Vector3(0f, 0f, -300f)));
                var birds = SeaBirds.Create(harbourCentre);
                if (birds != null) birds.transform.SetParent(transform, false);
                // This only happens after arriving through a gate. The coroutine moves the ship
                // once it exists.
                if (!string.IsNullOrEmpty(MapSession.ArrivalGateId))
                    StartCoroutine(PlaceAtArrival(def, MapSession.ArrivalGateId));
            }
        }

        /// <summary>
        /// The seamless-sea counterpart of Build. All regions share one scene, and only the start
        /// map supplies lighting, water and the seabed. Unlike Build, the chat, event and window
        /// objects are created in batch mode as well.
        /// </summary>
        void BuildSea(MapDefinition start)
        {
            foreach (var n in EmeraldOnlyObjects)
                { var stale = GameObject.Find(n); if (stale != null) stale.SetActive(false); }

            var bounds = SeaWorld.Bounds;
            var placed = new StringBuilder();
            foreach (var reg in SeaWorld.Regions)
            {
                // Regions without a content prefab are skipped, which leaves the authored scene as
                // their content.
                if (reg.def.Content == null) continue; // Emerald is the authored scene
                var go = Instantiate(reg.def.Content, reg.offset, Quaternion.identity);
                go.name = "MapContent_" + reg.def.id;

                // Only the starting map keeps its seabed, stretched over the whole sea
                // so it reads as one water mass.
                var floor = go.transform.Find("Shallows/Seafloor");
                // Worked example: a sea 3000 m wide and a seafloor renderer 1000 m wide multiply
                // the x scale by (3000+800)/1000 = 3.8, which leaves a 400 m margin on each side.
                // Mathf.Max avoids dividing by a zero size. Bounds is a 2D rect, so its y is used
                // as world z.
                if (floor != null)
                {
                    if (reg.def.id == start.id)
                    {
                        var sz = floor.GetComponent<Renderer>().bounds.size;
                        floor.position = new Vector3(bounds.center.x, floor.position.y, bounds.center.y);
                        floor.localScale = Vector3.Scale(floor.localScale,
                            new Vector3((bounds.width + 800f) / Mathf.Max(1f, sz.x), 1f,
                                        (bounds.height + 800f) / Mathf.Max(1f, sz.z)));
                    }
                    else floor.gameObject.SetActive(false);
                }
                // Builds a log entry such as "3-1 Name @1200,-400  " for each placed region.
                placed.Append(reg.code).Append(' ').Append(reg.def.displayName)
                      .Append(" @").Append(reg.offset.x.ToString("0"))
                      .Append(',').Append(reg.offset.z.ToString("0")).Append("  ");
                // Each ShoalSpray region gets its own flock, placed 330 m east and 300 m north of
                // the region's origin.
                if (!Application.isBatchMode && reg.def.ambientFx == MapAmbientFx.ShoalSpray)
                {
                    var south = SeaBirds.Create(reg.offset + new Vector3(330f, 0f, 300f));
                    if (south != null) south.transform.SetParent(transform, false);
                }
            }
            Debug.Log($"[SeeFight3D] Seamless sea: {SeaWorld.Regions.Count} maps in one server: {placed}");

            // Lighting and water are sea-wide now, so they belong to the server's
            // starting map.
            WidenOcean();
            if (start.overrideLighting)
                ApplyLighting(start);
            else if (start.skybox != null)
                RenderSettings.skybox = start.skybox;
            if (start.overrideWater)
                ApplyWater(start);
            // Unlike Build, the edges here cover the whole sea and no per-map edge is created.
            SeaEdges.Create().transform.SetParent(transform, false);
            EventManager.Create();
            ChatService.Create();
            ChatHud.Create();
            GuildWindow.Ensure();
            LogbookWindow.Ensure();
            EventHud.Create();
            SeaGlitters.Create();

            if (!Application.isBatchMode)
            {
                var fog = FogOfWar.Create();
                if (fog != null) fog.transform.SetParent(transform, false);
                var panel = SeaCommandPanel.Create();
                if (panel != null) panel.transform.SetParent(transform, false);
                var plates = ShipNameplates.Create();
                if (plates != null) plates.transform.SetParent(transform, false);
                var birds = SeaBirds.Create(HarbourCentre(SpawnPosition(new Vector3(0f, 0f, -300f))));
                if (birds != null) birds.transform.SetParent(transform, false);
                // The zone tracker lives on this object, so it is removed together with the sea.
                gameObject.AddComponent<SeaZoneTracker>();
                var chart = SeaChart.Create();
                if (chart != null) chart.transform.SetParent(transform, false);
                var quests = QuestUi.Create();
                if (quests != null) quests.transform.SetParent(transform, false);
                var haze = HorizonHaze.Create();
                // The haze and fog bank keep their world pose when parented. The other objects
                // keep their local values.
                if (haze != null) haze.transform.SetParent(transform, true);
                var fogBank = FogBank.Create();
                if (fogBank != null) fogBank.transform.SetParent(transform, true);
                var tavern = TavernUi.Create();
                if (tavern != null) tavern.transform.SetParent(transform, false);
            }
        }

        // --- helpers for the gameplay scripts that assume a world origin ---

        public static Vector3 SpawnPosition(Vector3 sceneDefault)
        {
            // A scene-content map, or no map at all, keeps the caller's default. A built map
            // always uses its own playerSpawn.
            var def = Current != null ? Current.Definition : null;
            return def != null && !def.useSceneContent ? def.playerSpawn : sceneDefault;
        }

        /// <summary>The map's own harbour centre where a built map defines one,
        /// otherwise the given spawn.</summary>
        public static Vector3 HarbourCentre(Vector3 spawn)
        {
            var def = Current != null ? Current.Definition : null;
            if (def == null || def.useSceneContent) return spawn;
            // hasHarbourCentre decides whether harbourCentre is used, so a built map without one
            // still answers with the spawn.
            return def.hasHarbourCentre ? def.harbourCentre : spawn;
        }

        /// <summary>
        /// Only the yaw comes from the map, so a built map's spawn is always upright.
        /// </summary>
        public static Quaternion SpawnRotation(Quaternion sceneDefault)
        {
            var def = Current != null ? Current.Definition : null;
            return def != null && !def.useSceneContent
                ? Quaternion.Euler(0f, def.playerSpawnYaw, 0f)
                : sceneDefault;
        }

        /// <summary>
        /// Places the ship 95 m behind the gate along its facing, at waterline height, turned to
        /// face away from it. Example: a gate at (500,0,200) with yaw 90 gives dir (1,0,0), pos
        /// (405,0.3,200) and a rotation with yaw 270.
        /// </summary>
        public static void ArrivalPose(SeaGateDef g, out Vector3 pos, out Quaternion rot)
        {
            var dir = Quaternion.Euler(0f, g.yaw, 0f) * Vector3.forward;
            pos = g.position - dir * 95f;
            pos.y = 0.3f;
            rot = Quaternion.Euler(0f, g.yaw + 180f, 0f);
        }

        IEnumerator PlaceAtArrival(MapDefinition def, string gateId)
        {
            var gate = def.FindGate(gateId);
            // An unknown gate id clears the arrival so it is not tried again.
            if (gate == null) { MapSession.ClearArrival(); yield break; }

            ArrivalPose(gate, out var pos, out var rot);

            // The local ship may not exist yet, so keep waiting for it for a while.
            float t = 0f;
            // The wait runs for up to 20 s of unscaled time, so a paused timescale does not stall
            // it. After a timeout the arrival is still cleared.
            while (t < 20f)
            {
                var ship = LocalShip();
                if (ship != null)
                {
                    var nt = ship.GetComponent<NetworkTransform>();
                    // The ship is moved through NetworkTransform only when it is spawned and this
                    // peer may commit its transform. Otherwise the transform is set directly.
                    if (nt != null && nt.IsSpawned && nt.CanCommitToTransform)
                        nt.Teleport(pos, rot, ship.transform.localScale);
                    else
                        ship.transform.SetPositionAndRotation(pos, rot);
                    Debug.Log($"[SeeFight3D] Arrived in {def.displayName} at gate '{gateId}' {pos}");
                    MapSession.ClearArrival();
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            MapSession.ClearArrival();
        }

        /// <summary>
        /// Returns the networked player object while networking is listening. Otherwise it finds
        /// the object by name, and it may return null.
        /// </summary>
        public static GameObject LocalShip()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening && nm.LocalClient != null
                && nm.LocalClient.PlayerObject != null)
                return nm.LocalClient.PlayerObject.gameObject;
            return GameObject.Find("PlayerShip_Local");
        }

        /// <summary>
        /// Falls back to the first directional light found and records it as RenderSettings.sun.
        /// The sun's roll is always zero.
        /// </summary>
        internal static void ApplyLighting(MapDefinition def)
        {
            var sun = RenderSettings.sun;
            if (sun == null)
            {
                foreach (var l in FindObjectsByType<Light>())
                    if (l.type == LightType.Directional) { sun = l; break; }
            }
            if (sun != null)
            {
                sun.color = def.sunColor;
                sun.intensity = def.sunIntensity;
                sun.transform.rotation = Quaternion.Euler(def.sunAngles.x, def.sunAngles.y, 0f);
                RenderSettings.sun = sun;
            }
            if (def.skybox != null) RenderSettings.skybox = def.skybox;
            // Ambient light is switched to trilight from the map's three colours, and fog is
            // forced on in linear mode between fogStart and fogEnd.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = def.ambientSky;
            RenderSettings.ambientEquatorColor = def.ambientEquator;
            RenderSettings.ambientGroundColor = def.ambientGround;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = def.fogColor;
            RenderSettings.fogStartDistance = def.fogStart;
            RenderSettings.fogEndDistance = def.fogEnd;
            // Refreshes the environment lighting after the skybox and ambient changes above.
            DynamicGI.UpdateEnvironment();
        }

        static void WidenOcean()
        {
            // Rebuilding the water mesh rather than scaling the transform keeps
            // the waves from stretching.
            var water = FindAnyObjectByType<OceanWaterSetup>();
            if (water != null)
                water.ConfigureMesh(Application.isBatchMode ? 64 : 256, 3200f,
                    graded: !Application.isBatchMode);
        }

        /// <summary>
        /// The colours go into a property block, so the shared material asset itself is not
        /// changed. Each colour is set only if the material's shader has that property.
        /// </summary>
        internal static void ApplyWater(MapDefinition def)
        {
            var water = FindAnyObjectByType<OceanWaterSetup>();
            if (water == null) return;
            var r = water.GetComponent<MeshRenderer>();
            if (r == null || r.sharedMaterial == null) return;
            var block = new MaterialPropertyBlock();
            // Reading the existing block first keeps any other overrides already on this renderer.
            r.GetPropertyBlock(block);
            var mat = r.sharedMaterial;
            if (mat.HasProperty("_DeepColor")) block.SetColor("_DeepColor", def.deepColor);
            if (mat.HasProperty("_ShallowColor")) block.SetColor("_ShallowColor", def.shallowColor);
            if (mat.HasProperty("_HorizonColor")) block.SetColor("_HorizonColor", def.horizonColor);
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Creates one gate object per non-null entry, from the catalog prefab or as an empty
        /// object. SeaGate is added when the prefab lacks one, then set up with the target map's
        /// definition from the catalog.
        /// </summary>
        static void BuildGates(MapDefinition def)
        {
            var cat = MapCatalog.Load();
            if (def.gates == null || cat == null) return;
            foreach (var gd in def.gates)
            {
                if (gd == null) continue;
                var target = cat.Get(gd.targetMap);
                var go = cat.gatePrefab != null ? Instantiate(cat.gatePrefab) : new GameObject();
                go.name = "SeaGate_" + gd.id + "_to_" + gd.targetMap;
                go.transform.SetPositionAndRotation(gd.position, Quaternion.Euler(0f, gd.yaw, 0f));
                var gate = go.GetComponent<SeaGate>();
                if (gate == null) gate = go.AddComponent<SeaGate>();
                gate.Setup(gd, target);
            }
        }

        IEnumerator ShowBannerSoon(MapDefinition def)
        {
            // Waits 1.2 s of real time before showing the map's name banner.
            yield return new WaitForSecondsRealtime(1.2f);
            ZoneBanner.Show(def.displayName, def.subtitle, false);
        }
    }

    /// <summary>Test probe run with --resume-test &lt;dir&gt;: the first run moves the
    /// ship into open water and notes where it ends up, the second run checks the
    /// ship came back there.</summary>
    public sealed class ResumeProbe : MonoBehaviour
    {
        /// <summary>
        /// Only non-batch runs that pass --resume-test set this up. Each later Ocean load then adds
        /// a probe unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (Application.isBatchMode || Arg("--resume-test") == null) return;
            SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name == "Ocean" && FindAnyObjectByType<ResumeProbe>() == null)
                    new GameObject("ResumeProbe").AddComponent<ResumeProbe>();
            };
        }

        /// <summary>
        /// Returns the argument after the flag, matched without regard to case. A flag given as the
        /// last argument returns null, because the loop stops one entry early.
        /// </summary>
        static string Arg(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        // Run 1 records position and zone in a note file; run 2 compares the
        // restored ship against it and writes the result.
        IEnumerator Start()
        {
            var dir = Arg("--resume-test");
            Directory.CreateDirectory(dir);
            var note = Path.Combine(dir, "resume_target.txt");

            float t = 0f;
            // Waits up to 45 s of unscaled time for the ship. Without one it quits at once.
            while (MapRuntime.LocalShip() == null && t < 45f)
            { t += Time.unscaledDeltaTime; yield return null; }
            var ship = MapRuntime.LocalShip();
            if (ship == null) { Application.Quit(); yield break; }

            var inv = CultureInfo.InvariantCulture;
            // A missing note file marks the first run, and an existing one marks the second.
            if (!File.Exists(note))
            {
                yield return new WaitForSecondsRealtime(3f);
                SeaWorld.Region south = null;
                // The last region with code 3-1 wins. Without one the target is measured from the
                // world origin.
                foreach (var r in SeaWorld.Regions) if (r.code == "3-1") south = r;
                var midSea = (south != null ? south.offset : Vector3.zero)
                             + new Vector3(140f, 0.3f, -170f);
                ship.GetComponent<ShipMotor>().DevTeleport(midSea,
                    Quaternion.Euler(0f, 37f, 0f));
                yield return new WaitForSecondsRealtime(19f);
                var p1 = ship.transform.position;
                // Writes the note as "x z code" in invariant culture so run 2 parses it the same
                // way. A null zone leaves the third field empty.
                File.WriteAllText(note, p1.x.ToString(inv) + " " + p1.z.ToString(inv)
                                  + " " + SeaWorld.ZoneAt(p1)?.code);
                Debug.Log($"[SeeFight3D] Resume run 1: left the sea at {p1} ({SeaWorld.ZoneAt(p1)?.code})");
            }
            else
            {
                yield return new WaitForSecondsRealtime(2f);
                var parts = File.ReadAllText(note).Split(' ');
                // The comparison ignores height, so both positions are flattened to y = 0.
                var prev = new Vector3(float.Parse(parts[0], inv), 0f, float.Parse(parts[1], inv));
                var p2 = ship.transform.position;
                float dist = Vector3.Distance(new Vector3(p2.x, 0f, p2.z), prev);
                var zone = SeaWorld.ZoneAt(p2)?.code;
                // Both checks must pass. Example: a note of "100 200 3-1" and a ship at
                // (108,_,206) in zone 3-1 give distance 10, so ok is true.
                bool ok = dist < 15f && zone == parts[2];
                // The doubled braces emit literal JSON braces from the format string.
                var json = string.Format(inv,
                    "{{\"utc\":\"{0:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":{1},\"distance\":{2:0.0},\"zone\":\"{3}\",\"expected_zone\":\"{4}\"}}",
                    System.DateTime.UtcNow, ok ? "true" : "false", dist, zone, parts[2]);
                File.WriteAllText(Path.Combine(dir, "resume_result.json"), json);
                // Deleting the note makes the next run start again as run 1.
                File.Delete(note);
                Debug.Log("[SeeFight3D] Resume run 2: " + json);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }

    /// <summary>Visual probe run with --north-probe &lt;dir&gt;: sails the local ship
    /// through a row of regions, takes screenshots along the way and writes a
    /// result file.</summary>
    public sealed class NorthRowProbe : MonoBehaviour
    {
        /// <summary>
        /// Requires --north-probe followed by a directory. DontDestroyOnLoad keeps the probe across
        /// scene loads, and _dir is set before Start runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromCommandLine()
        {
            if (Application.isBatchMode) return;
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "--north-probe");
            if (i < 0 || i + 1 >= args.Length) return;
            if (FindAnyObjectByType<NorthRowProbe>() != null) return;
            var go = new GameObject("NorthRowProbe");
            DontDestroyOnLoad(go);
            go.AddComponent<NorthRowProbe>()._dir = args[i + 1];
        }

        string _dir;

        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            var log = new StringBuilder();

            float t = 0f;
            // Waits up to 60 s of unscaled time for the ship. The later waits use scaled time.
            while (MapRuntime.LocalShip() == null && t < 60f) { t += Time.unscaledDeltaTime; yield return null; }
            GameObject ship = MapRuntime.LocalShip();
            if (ship == null) { Finish(false, "no ship"); yield break; }
            yield return new WaitForSeconds(3f);

            var motor = ship.GetComponent<SeeFight3D.Ships.ShipMotor>();
            var cam = ShipCameraFollow.Instance;
            // The tour starts from a fixed point, (-150, 0.3, 520).
            motor.DevTeleport(new Vector3(-150f, 0.3f, 520f), Quaternion.identity);
            yield return new WaitForSeconds(2f);
            log.Append($"start {SeaWorld.ZoneAt(ship.transform.position)?.code} at {ship.transform.position:F0}; ");

            var lo0 = ship.GetComponent<ShipLoadout>();
            if (lo0 != null) // 53: Tortuga stealth
            {
                lo0.Use(53); yield return new WaitForSeconds(1.5f);
                log.Append($"tortuga={lo0.Stealthed}; ");
            }

            bool ok = true;
            // Each waypoint carries the zone code the ship must reach. The ship sails to it, and
            // the loop waits up to 150 s of real time for that zone.
            foreach (var (pos, want) in new[] { (new Vector3(-150f, 0, 1000), "5-1"),
                                                (new Vector3(1100f, 0, 1000), "5-2"),
                                                (new Vector3(1100f, 0, 300), "2-1") })
            {
            // Sail there rather than teleport, so the route has to be workable.
            motor.SailTo(pos);
            t = Time.realtimeSinceStartup;
            while (SeaWorld.ZoneAt(ship.transform.position)?.code != want
                   && Time.realtimeSinceStartup - t < 150f) yield return null;
            var reached = SeaWorld.ZoneAt(ship.transform.position)?.code;
            log.Append($"→ {want}: {reached} after {Time.realtimeSinceStartup - t:0}s; ");
            // ok stays true only if all three zones were reached.
            ok &= reached == want;

            yield return new WaitForSeconds(4f);
            if (cam != null) cam.SnapToShip();
            yield return Shot("in_" + want);
            // Only regions whose code starts with "5-" get an NPC shot.
            if (!want.StartsWith("5-")) continue;

            // Frame one NPC in the freshly reached region.
            yield return ShipsFrame(motor, ship, cam, want, log);
            }

            // Finish on the open sea chart.
            SeeFight3D.UI.SeaChart.ToggleChart();
            // Gives the chart time to open before the final screenshot.
            yield return new WaitForSeconds(2.5f);
            yield return Shot("sea_chart");
            Finish(ok, log.ToString());
        }

        /// <summary>
        /// Picks the NPC nearest the ship by squared distance among those in the given zone. n
        /// counts all of them. Without a zone the ship is not moved first.
        /// </summary>
        IEnumerator ShipsFrame(ShipMotor motor, GameObject ship, ShipCameraFollow cam, string map, StringBuilder log)
        {
            // Jump to the region's centre, then frame the nearest NPC in it from
            // 55 m at a 35-degree angle.
            var southZone = SeaWorld.ZoneAt(ship.transform.position);
            if (southZone != null)
            {
                motor.DevTeleport(southZone.offset + new Vector3(0f, 0.3f, 0f), ship.transform.rotation);
                yield return new WaitForSeconds(4f);
            }
            GameObject best = null;
            float bd = float.MaxValue;
            int n = 0;
            foreach (var id in FindObjectsByType<SeeFight3D.Npc.NpcIdentity>())
            {
                if (SeaWorld.ZoneAt(id.transform.position)?.code != map) continue;
                n++;
                float d = (id.transform.position - ship.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = id.gameObject; }
            }
            log.Append($"{map} NPCs seen {n}; ");
            if (best != null)
            {
                // The NPC point is flattened to waterline height, so the ship stays level. It is
                // then placed 55 m out along the NPC's forward turned 35 degrees and faces back at
                // it.
                var npc = best.transform.position; npc.y = 0.3f;
                var pos = npc + Quaternion.Euler(0f, 35f, 0f) * best.transform.forward * 55f;
                motor.DevTeleport(pos, Quaternion.LookRotation(npc - pos));
                yield return new WaitForSeconds(3f);
                if (cam != null) cam.SnapToShip();
                yield return Shot("ships_" + map);
                log.Append($"framed {best.GetComponent<SeeFight3D.Npc.NpcIdentity>().Type?.id}; ");
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the capture holds the fully rendered image. The file
        /// name starts with the UTC time of day, and the texture is destroyed after encoding.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_dir, $"{System.DateTime.UtcNow:HHmmss}_{name}.png"), tex.EncodeToPNG());
            Destroy(tex);
        }

        void Finish(bool ok, string log)
        {
            // Double quotes in the log become single quotes, so the log stays one JSON string.
            // Success and failure both write this file and quit.
            File.WriteAllText(Path.Combine(_dir, "north_result.json"), "{\"ok\":" + (ok ? "true" : "false") + ",\"log\":\"" + log.Replace("\"", "'") + "\"}");
            Debug.Log("[SeeFight3D] North probe: " + log);
            Application.Quit();
        }
    }
}
