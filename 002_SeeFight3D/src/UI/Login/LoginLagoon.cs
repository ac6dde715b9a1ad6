/*
 * Builds a decorative lagoon from a cloned kit prefab and animates it each frame. Create clones
 * the prefab and calls Build, which sets the sun, sky, ambient light and fog, changes a few URP
 * asset settings through reflection, and then generates the water and seabed meshes, the island
 * placement, the fish schools, the wanderers and the starfish. Update then reads the pointer,
 * steers every swimmer, runs the dolphin leaps and sends an eight-slot ring of ripples and the
 * current time to shader globals. Pointer must run before Swim in a frame, because Swim reads the
 * cursor state Pointer sets. OnDestroy puts the pipeline settings back and clears the ripple
 * globals.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// The login scenery: the lagoon kit staged as a little world around the hero.
    /// An opaque tinted water surface, a seabed with reefs, the placed island,
    /// schools of fish, wanderers, leaping dolphins and sea-birds.  The pointer
    /// makes ripples on the water, and a click splashes and scatters the fish.
    /// </summary>
    public sealed class LoginLagoon : MonoBehaviour
    {
        /// <summary>
        /// One creature moved by Swim. With school set it is a fish that follows its school's
        /// centre plus its own offset; with no school it is a wanderer tracing a sine path around
        /// its own home, radius and freq. pos and vel are in the x-z plane, so their y component is
        /// world z.
        /// </summary>
        private sealed class Swimmer
        {
            public Transform t;
            public Vector2 pos, vel;
            public Vector2 offset;          // school mode - offset from the school axis
            /// <summary>
            /// depth is a positive distance below the surface, and phase staggers the sine motions
            /// between creatures. bottom makes the creature hug the seabed instead of holding a
            /// depth.
            /// </summary>
            public float depth, maxSpeed, phase;
            public bool bottom;
            public School school;
            public Vector2 home, radius, freq; // wanderer mode
        }

        /// <summary>
        /// An invisible leader. Its centre follows two sine waves around home, and vel is the
        /// centre's last frame displacement divided by dt, which gives its fish a heading.
        /// </summary>
        private sealed class School
        {
            public Vector2 home, radius, freq; public float phase;
            public Vector2 center, vel;
        }

        /// <summary>
        /// One dolphin's jump. start can lie in the future to stagger a group, and the two flags
        /// make the entry and exit splashes fire once each.
        /// </summary>
        private sealed class Leap
        {
            public Transform t;
            public Vector3 from, dir;
            public float start, dur, len, height, size;
            public bool splashedIn, splashedOut;
        }

        private readonly List<Swimmer> _swimmers = new List<Swimmer>();   // the fish and the wanderers
        private readonly List<School> _schools = new List<School>();      // leaders of schools
        private readonly List<Leap> _leaps = new List<Leap>();

        private LagoonKit _kit;
        private Camera _cam;
        /// <summary>
        /// Ring buffer of (x, z, start time, strength), sent whole to the shaders every frame; a
        /// ninth ripple overwrites the oldest.
        /// </summary>
        private readonly Vector4[] _ripples = new Vector4[8];
        private int _nextRipple;
        private float _nextLeap;
        private float _nextAmbient;
        /// <summary>
        /// _lastTrail and _lastCursor throttle the cursor trail ripples by time and distance.
        /// </summary>
        private float _lastTrail;
        private Vector3 _lastCursor;
        private bool _cursorOnWater;
        /// <summary>
        /// Keeps the last water hit even after the cursor leaves the water; Swim only reacts to it
        /// while _cursorOnWater is set.
        /// </summary>
        private Vector3 _cursorHit;
        private Vector2 _parallax;          //! Mouse parallax -1..1
        private Vector2 _parallaxGoal;
        private Mesh _flatQuad;             //! For horizontal creatures - normal up
        private Mesh _upQuad;               //! For the leaping dolphins facing the camera - normal back
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Stays -1 when no URP asset was found, which tells RestoreRendering to leave the shadow
        /// distance alone.
        /// </summary>
        private float _prevShadow = -1f;
        /// <summary>
        /// Boxed value of the private downsampling field, null when the field could not be read.
        /// </summary>
        private object _prevDownsampling;
        private System.Reflection.FieldInfo _downField;
        /// <summary>
        /// First renderer data of the pipeline, whose depth copy mode is switched while the lagoon
        /// lives.
        /// </summary>
        private UniversalRendererData _renderer;
        private CopyDepthMode _prevCopyDepth;
        private bool _restored;

        public Vector2 Parallax => _parallax;

        public static readonly Vector3 CamBase = new Vector3(0f, 14f, -40f);
        public static readonly Vector3 LookBase = new Vector3(-6f, 0f, 22f);

        private const float IslandSize = 84f;   //! The island is scaled to this longest side
        private static readonly Vector3 IslandPos = new Vector3(-90f, 0f, 40f);
        /// <summary>The hero's placement in the lagoon.</summary>
        public const float HeroYaw = 214f;
        public const float HeroScale = 0.88f;
        public static readonly Vector3 HeroPos = new Vector3(0.5f, 0f, 9f);
        /// <summary>
        /// The hero's x-z centre; starfish are skipped and swimmers pushed out within HeroRadius of
        /// it.
        /// </summary>
        private static readonly Vector2 Hero = new Vector2(HeroPos.x, HeroPos.z); //! Hero keep-out
        private const float HeroRadius = 13f;
        /// <summary>
        /// Each entry packs x, z and radius into a Vector3, so ReefMask reads r.y as z and r.z as
        /// radius.
        /// </summary>
        private static readonly Vector3[] Reefs =// x, z, radius
        {
            new Vector3(-17f, -12f, 8f), new Vector3(11f, -15f, 6f), new Vector3(25f, 6f, 9f),
            new Vector3(-31f, 17f, 10f), new Vector3(6f, 34f, 8f), new Vector3(-48f, 30f, 12f),
            new Vector3(-52f, 82f, 14f), new Vector3(38f, 40f, 12f), new Vector3(-20f, 60f, 10f)
        };

        /// <summary>
        /// Returns null without a prefab. GetComponent on the clone returns the clone's kit, so
        /// Build changes the copy and not the prefab.
        /// </summary>
        public static LoginLagoon Create(Transform parent, LagoonKit kitPrefab, Camera cam, Light sun)
        {
            if (kitPrefab == null) return null;
            var root = Instantiate(kitPrefab.gameObject, parent) as GameObject;
            root.name = "Lagoon";
            var lagoon = root.AddComponent<LoginLagoon>();
            lagoon.Build(root.GetComponent<LagoonKit>(), cam, sun);
            return lagoon;
        }

        /// <summary>
        /// _mpb and both quads are made before anything is built, because Creature and SetSwim use
        /// them.
        /// </summary>
        private void Build(LagoonKit kit, Camera cam, Light sun)
        {
            _kit = kit;
            _cam = cam;
            _mpb = new MaterialPropertyBlock();
            _flatQuad = Quad(false);
            _upQuad = Quad(true);

            // Sun: warm and high, with soft shadows
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(47f, 158f, 0f);
                sun.color = new Color(1.0f, 0.95f, 0.86f);
                sun.intensity = 1.45f;
                sun.shadows = LightShadows.Soft;
                sun.shadowStrength = 0.75f;
            }

            // Sky and ambient light
            if (kit.sky != null) RenderSettings.skybox = kit.sky;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.58f, 0.72f, 0.88f);
            RenderSettings.ambientEquatorColor = new Color(0.62f, 0.76f, 0.80f);
            RenderSettings.ambientGroundColor = new Color(0.22f, 0.36f, 0.38f);
            // Fog far out, so the horizon stays clear
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.80f, 0.87f, 0.93f);
            RenderSettings.fogStartDistance = 380f;
            RenderSettings.fogEndDistance = 2600f;
            // Refreshes the ambient lighting after the skybox and ambient colours were changed
            // above.
            DynamicGI.UpdateEnvironment();
            // The cast is null when the active pipeline is not URP; then no pipeline setting is
            // touched here or in RestoreRendering.
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline != null)
            {
                // A longer shadow distance for the scene; put back in RestoreRendering
                _prevShadow = pipeline.shadowDistance;
                // Only ever lengthens: a distance of 50 becomes 150, one of 200 stays 200.
                pipeline.shadowDistance = Mathf.Max(pipeline.shadowDistance, 150f);
                // No opaque downsampling and depth copy after the opaques while the lagoon is shown
                _downField = typeof(UniversalRenderPipelineAsset).GetField("m_OpaqueDownsampling",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // A null field means the private name was not found, and downsampling is then left
                // as it is.
                if (_downField != null)
                {
                    _prevDownsampling = _downField.GetValue(pipeline);
                    _downField.SetValue(pipeline, Downsampling.None);
                }
                // A missing field gives null through the ?. and as chain, which leaves _renderer
                // null.
                var list = typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(pipeline) as ScriptableRendererData[];
                _renderer = list is { Length: > 0 } ? list[0] as UniversalRendererData : null;
                if (_renderer != null)
                {
                    // The old mode is stored before changing it, so RestoreRendering can compare
                    // and put it back.
                    _prevCopyDepth = _renderer.copyDepthMode;
                    if (_prevCopyDepth != CopyDepthMode.AfterOpaques)
                        _renderer.copyDepthMode = CopyDepthMode.AfterOpaques;
                }
            }

            // Water settings from the kit
            if (kit.water != null) kit.water.SetFloat("_WaveHeight", 0.30f);
            // Global tint and caustics texture for the lagoon shaders; the caustics come from the
            // seabed material's _CausticsTex.
            Shader.SetGlobalColor("_LagoonTint", new Color(0.16f, 0.62f, 0.62f, 1f));
            if (kit.seabed != null)
                Shader.SetGlobalTexture("_LagoonCaustics", kit.seabed.GetTexture("_CausticsTex"));

            // Water first, then the seabed with its starfish, the island and the swimmers; the
            // swimmer code reads the seabed height function, not the mesh.
            Surface();
            Seabed();
            PlaceIsland();
            Life();

            // Sea-birds circling over the lagoon
            var flock = SeeFight3D.World.SeaBirds.CreateFlock(new Vector3(-12f, 0f, 20f), 20f, 5, 15f);
            // worldPositionStays keeps the flock's placement, and parenting destroys it with the
            // lagoon.
            if (flock != null) flock.transform.SetParent(transform, true);

            // The first dolphin leap comes 3 s after building, the first ambient ripple after 1 s.
            _nextLeap = Time.time + 3f;
            _nextAmbient = Time.time + 1f;
        }

        private void Surface()
        {
            var plane = new GameObject("LagoonWater", typeof(MeshFilter), typeof(MeshRenderer));
            plane.transform.SetParent(transform, false);
            // A wide plane, so the surface reaches the horizon
            plane.GetComponent<MeshFilter>().sharedMesh = Grid(-4000f, 4000f, -200f, 6000f, 240, 220, (_, _) => 0f, null);
            var renderer = (Renderer)plane.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _kit.water;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        private void Seabed()
        {
            var floor = new GameObject("LagoonSeabed", typeof(MeshFilter), typeof(MeshRenderer));
            floor.transform.SetParent(transform, false);
            // 560 by 630 units in 186 by 210 cells, about 3 units per cell, 39457 vertices; the
            // reef mask goes into the vertex red channel.
            floor.GetComponent<MeshFilter>().sharedMesh =
                Grid(-280f, 280f, -70f, 560f, 186, 210, SeabedY, ReefMask);
            var renderer = (Renderer)floor.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _kit.seabed;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;

            // Starfish on the seabed, kept clear of the hero
            var rng = new System.Random(7);
            for (int i = 0; i < 9; i++)
            {
                var p = new Vector2(-26f + (float)rng.NextDouble() * 52f, -22f + (float)rng.NextDouble() * 30f);
                if ((p - Hero).magnitude < HeroRadius) continue;
                var t = Creature("Starfish", _kit.starfish, _flatQuad, 1.1f + (float)rng.NextDouble() * 0.6f);
                // Lifted 0.06 so the flat quad sits just above the seabed.
                t.position = new Vector3(p.x, SeabedY(p.x, p.y) + 0.06f, p.y);
                t.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            }
        }

        /// <summary>
        /// Bottom height: shallow near the camera, descending towards the open sea (larger z)
        /// and the far sides, with gentle waves, a beach ramp to the island, kept deep around
        /// the hero and always below the surface; the reefs rise from it.
        /// </summary>
        private static float SeabedY(float x, float z)
        {
            // Deepens from -4.6 at z = -30 to -10 at z = 150; for example z = 60 gives InverseLerp
            // 0.5 and h = -7.3. Past z = 150 it heads to -28 by z = 460, and for |x| from 170 to
            // 270 it heads to -30.
            float h = Mathf.Lerp(-4.6f, -10f, Mathf.InverseLerp(-30f, 150f, z));
            h = Mathf.Lerp(h, -28f, Mathf.InverseLerp(150f, 460f, z));
            h = Mathf.Lerp(h, -30f, Mathf.InverseLerp(170f, 270f, Mathf.Abs(x)));
            // Three crossing sine waves add at most 0.93 units up or down.
            h += 0.45f * Mathf.Sin(x * 0.09f + z * 0.05f) + 0.30f * Mathf.Sin(x * 0.21f - z * 0.17f + 1.3f)
                 + 0.18f * Mathf.Sin(z * 0.33f + x * 0.05f);
            // the beach ramp to the island foot (still in the surface band)
            float r = new Vector2(x - IslandPos.x, z - IslandPos.z).magnitude / 42f;
            h = Mathf.Lerp(-0.5f, h, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 2.3f, r)));
            // kept deep around the hero
            float hd = new Vector2(x - HeroPos.x, z - HeroPos.z).magnitude;
            // Within 10 units of the hero the bottom is at most -11, from 30 units on it is
            // unchanged; Min keeps any deeper value.
            h = Mathf.Lerp(Mathf.Min(h, -11f), h, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 30f, hd)));
            // Reefs raise the bottom by up to 0.7, and the clamp at -0.45 keeps every point below
            // the water plane at y = 0, even on the island ramp.
            return Mathf.Min(h + ReefMask(x, z) * 0.7f, -0.45f);
        }

        private static float ReefMask(float x, float z)
        {
            // The mask is the largest coverage of any reef, 0 in open water and 1 inside a reef
            // core.
            float m = 0f;
            foreach (var r in Reefs)
            {
                // Distance in reef radii. The sine terms shift it by up to 0.30 so the edges are
                // ragged; d at most 0.55 gives 1, d of 1.05 or more gives 0.
                float d = new Vector2(x - r.x, z - r.y).magnitude / r.z;
                d += 0.18f * Mathf.Sin(x * 0.7f + z * 0.4f) + 0.12f * Mathf.Sin(z * 1.1f - x * 0.3f);
                m = Mathf.Max(m, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.05f, d)));
            }
            return m;
        }

        private void PlaceIsland()
        {
            if (_kit.island == null) return;
            // Includes inactive children, so hidden parts are also set up.
            var lines = _kit.island.GetComponentsInChildren<Renderer>(true);
            // islandRadius * 2 is taken as the longest side: a radius of 21 gives 84 / 42 = 2.
            // Max(1, ...) keeps a radius below 0.5 from dividing by zero or blowing up the scale.
            float scale = IslandSize / Mathf.Max(1f, _kit.islandRadius * 2f);
            // Multiplies the prefab's own scale instead of replacing it.
            _kit.island.localScale *= scale;
            _kit.island.position = IslandPos;
            // Turned 205 degrees about the vertical
            _kit.island.rotation = Quaternion.Euler(0f, 205f, 0f) * _kit.island.rotation;
            foreach (var r in lines)
            {
                r.shadowCastingMode = ShadowCastingMode.On;
                // The coast pieces are hidden
                if (r.name.ToLowerInvariant().Contains("coast")) r.enabled = false;
            }
        }

        private void Life()
        {
            var fish = _kit.fish;
            // Without fish materials nothing is spawned, wanderers included.
            if (fish == null || fish.Length == 0) return;
            // Schools of fish
            AddSchool(fish[0], 22, new Vector2(-14f, -7f), new Vector2(7f, 4f), new Vector2(0.11f, 0.17f), 1.55f, 1.4f, 3.4f, 1);
            AddSchool(fish[1 % fish.Length], 12, new Vector2(16f, -3f), new Vector2(6f, 5f), new Vector2(0.09f, 0.13f), 1.7f, 1.7f, 3.2f, 2);
            // A handful of fish in a tight, quick circle
            AddSchool(fish[2 % fish.Length], 4, new Vector2(11f, -15f), new Vector2(2.2f, 1.4f), new Vector2(0.30f, 0.37f), 1.3f, 1.2f, 2.4f, 3);
            AddSchool(fish[3 % fish.Length], 34, new Vector2(20f, 30f), new Vector2(12f, 8f), new Vector2(0.07f, 0.10f), 1.25f, 1.5f, 5.0f, 4);
            AddSchool(fish[0], 14, new Vector2(-36f, 36f), new Vector2(8f, 6f), new Vector2(0.10f, 0.08f), 1.5f, 1.3f, 3.0f, 5);

            // Wanderers: a turtle, and a ray along the bottom
            Wanderer(_kit.turtle, 3.4f, new Vector2(-6f, -4f), new Vector2(16f, 7f), new Vector2(0.035f, 0.05f), 2.4f, 1.6f, false);
            Wanderer(_kit.ray, 5.4f, new Vector2(-12f, 26f), new Vector2(22f, 11f), new Vector2(0.028f, 0.041f), 0f, 2f, true);
        }

        private void AddSchool(Material mat, int n, Vector2 home, Vector2 radius, Vector2 freq,
            float size, float depth, float speed, int seed)
        {
            // A null material adds neither the school nor its fish.
            if (mat == null) return;
            // Seeded per school, so each school's shape is the same every run.
            var rng = new System.Random(seed * 97);
            var school = new School { home = home, radius = radius, freq = freq, phase = seed * 1.7f };
            school.center = home;
            _schools.Add(school);
            for (int i = 0; i < n; i++)
            {
                // A loose ball around the school's centre
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The square root spreads fish evenly over the disc area; the radius grows with
                // count, for example n = 22 and size 1.55 give (1.2 + 2.64) * 1.1625, about 4.46.
                float r = Mathf.Sqrt((float)rng.NextDouble()) * (1.2f + n * 0.12f) * size * 0.75f;
                var off = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                // Each fish is 0.8 to 1.2 times the school size; depth adds 0 to 0.9 and speed is
                // 0.9 to 1.15 times the base.
                var s = size * (0.8f + (float)rng.NextDouble() * 0.4f);
                var t = Creature("Fish", mat, _flatQuad, s);
                SetSwim(t, (float)rng.NextDouble() * 10f);
                _swimmers.Add(new Swimmer
                {
                    t = t, school = school, offset = off, pos = home + off,
                    depth = depth + (float)rng.NextDouble() * 0.9f,
                    maxSpeed = speed * (0.9f + (float)rng.NextDouble() * 0.25f),
                    phase = (float)rng.NextDouble() * 6f
                });
            }
        }

        private void Wanderer(Material mat, float size, Vector2 home, Vector2 radius, Vector2 freq,
            float depth, float speed, bool bottom)
        {
            if (mat == null) return;
            // Named after its material; unlike the schools it uses UnityEngine.Random, so its
            // phases change between runs.
            var t = Creature(mat.name, mat, _flatQuad, size);
            SetSwim(t, Random.value * 10f);
            _swimmers.Add(new Swimmer
            {
                t = t, home = home, radius = radius, freq = freq, pos = home,
                depth = depth, maxSpeed = speed, bottom = bottom, phase = Random.value * 6f
            });
        }

        private Transform Creature(string name, Material mat, Mesh mesh, float size)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) as GameObject;
            // Parented to the lagoon, so it is destroyed along with it.
            go.transform.SetParent(transform, false);
            // Shared mesh for all creatures of a kind
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = (Renderer)go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.On;
            // The y scale stays 1 because the flat quad has no height; Dolphins overwrites this
            // scale for its upright quads.
            go.transform.localScale = new Vector3(size, 1f, size);
            return go.transform;
        }

        private void SetSwim(Transform t, float phase)
        {
            // The block is read first so any other per-renderer properties survive; _mpb is a
            // shared scratch block.
            var r = (Renderer)t.GetComponent<MeshRenderer>();
            r.GetPropertyBlock(_mpb);
            _mpb.SetFloat("_Phase", phase);
            r.SetPropertyBlock(_mpb);
        }

        private void Update()
        {
            float now = Time.time;
            // Capping dt at 50 ms keeps a long frame hitch from throwing swimmers far off their
            // paths.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            Pointer(now);
            Swim(now, dt);
            Dolphins(now);

            // Occasional ambient ripples
            if (now >= _nextAmbient)
            {
                _nextAmbient = now + Random.Range(0.8f, 2.2f);
                AddRipple(new Vector3(Random.Range(-40f, 40f), 0f, Random.Range(-15f, 90f)), Random.Range(0.15f, 0.35f));
            }

            // Sent after every AddRipple of this frame, so new ripples show at once.
            Shader.SetGlobalVectorArray("_LagoonRipples", _ripples);
            Shader.SetGlobalFloat("_LagoonTime", now);
            // Frame-rate independent easing: at dt = 0.016 each frame moves about 3.9 % of the way
            // to the goal.
            _parallax = Vector2.Lerp(_parallax, _parallaxGoal, 1f - Mathf.Exp(-dt * 2.5f));
        }

        private void Pointer(float now)
        {
            _cursorOnWater = false;
            var pointer = UnityEngine.InputSystem.Pointer.current;
            if (pointer == null || _cam == null) return;
            Vector2 mp = pointer.position.ReadValue();

            if (Screen.width > 0 && Screen.height > 0)
                _parallaxGoal = new Vector2(mp.x / Screen.width * 2f - 1f, mp.y / Screen.height * 2f - 1f);

            var ray = _cam.ScreenPointToRay(mp);
            // Rays near or above the horizon would hit y = 0 very far away or never, so they are
            // ignored.
            if (ray.direction.y >= -0.01f) return; // Above the horizon: no water hit
            // Intersects the ray with the plane y = 0; for origin y = 14 and direction y = -0.5, t
            // = 28.
            float t = -ray.origin.y / ray.direction.y;
            var hit = ray.origin + ray.direction * t;

            // No ripples or splashes under the UI
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

            _cursorOnWater = true;
            // A trail ripple needs more than about 1.58 units of travel and 0.18 s since the last
            // one; _lastCursor only moves when one is added.
            if ((hit - _lastCursor).sqrMagnitude > 2.5f && now - _lastTrail > 0.18f)
            {
                AddRipple(hit, 0.22f);
                _lastTrail = now;
                _lastCursor = hit;
            }
            _cursorHit = hit;

            // A press adds a full-strength ripple, a splash, and scatters swimmers within 15
            // units.
            if (pointer.press.wasPressedThisFrame)
            {
                AddRipple(hit, 1f);
                Splash(hit, 0.55f);
                Scatter(new Vector2(hit.x, hit.z), 15f, 10f);
            }
        }

        private void Scatter(Vector2 at, float radius, float strength)
        {
            foreach (var s in _swimmers)
            {
                Vector2 d = s.pos - at;
                float m = d.magnitude;
                if (m > radius) continue;
                // The push falls off linearly: strength 10 at the centre, 5 at 7.5 units, 0 at 15,
                // plus up to 1.5 of random jitter; a swimmer right at the point gets a random
                // direction. Swim then eases the extra velocity away.
                s.vel += (m > 0.01f ? d / m : Random.insideUnitCircle.normalized) * strength * (1f - m / radius)
                         + Random.insideUnitCircle * 1.5f;
            }
        }

        private void Swim(float now, float dt)
        {
            // First the schools: each centre drifts along two sine waves
            foreach (var s in _schools)
            {
                var c = s.home + new Vector2(
                    s.radius.x * Mathf.Sin(now * s.freq.x + s.phase),
                    s.radius.y * Mathf.Sin(now * s.freq.y + s.phase * 1.7f));
                // Guards dt = 0, which happens while time is paused.
                s.vel = dt > 0f ? (c - s.center) / dt : Vector2.zero;
                s.center = c;
            }

            var pip = new Vector2(_cursorHit.x, _cursorHit.z);
            foreach (var s in _swimmers)
            {
                if (s.t == null) continue;
                Vector2 want;
                if (s.school != null)
                {
                    // A still school falls back to heading +z. right is the heading turned
                    // clockwise, for example (0, 1) gives (1, 0).
                    var heading = s.school.vel.sqrMagnitude > 0.0001f ? s.school.vel.normalized : Vector2.up;
                    var right = new Vector2(heading.y, -heading.x);
                    // The offset breathes and wobbles around the school's centre
                    Vector2 m = right * s.offset.x + heading * s.offset.y;
                    // The offset scales between 0.45 and 1.15, and the wobble adds up to 1.4 on
                    // each axis.
                    m *= 0.8f + 0.35f * Mathf.Sin(now * 0.23f + s.phase * 2.1f);
                    m += new Vector2(Mathf.Sin(now * (0.5f + s.phase * 0.07f) + s.phase),
                                     Mathf.Cos(now * (0.37f + s.phase * 0.05f) + s.phase * 1.3f)) * 1.4f;
                    // A spring towards the fish's slot with gain 1.6, plus the school's own
                    // velocity so fish keep up instead of lagging.
                    want = (s.school.center + m - s.pos) * 1.6f + s.school.vel;
                }
                else
                {
                    // The wanderer's target runs its own sine path around its home, followed with
                    // a weaker gain of 0.5.
                    want = (s.home + new Vector2(
                        s.radius.x * Mathf.Sin(now * s.freq.x + s.phase),
                        s.radius.y * Mathf.Sin(now * s.freq.y + s.phase * 1.3f)) - s.pos) * 0.5f;
                }

                // The hero is an obstacle: swimmers are pushed out of its radius
                Vector2 away = s.pos - Hero;
                // The push is twice the depth inside the radius: 3 units from the hero (10 inside)
                // adds 20 before the speed cap.
                if (away.magnitude < HeroRadius)
                    want += away.normalized * (HeroRadius - away.magnitude) * 2f;

                if (_cursorOnWater)
                {
                    Vector2 away2 = s.pos - pip;
                    float m2 = away2.magnitude;
                    // Within 5 units of the cursor: at 2 units the push is 3 * 2.2 = 6.6.
                    if (m2 < 5f && m2 > 0.01f) want += away2 / m2 * (5f - m2) * 2.2f;
                }

                // The cap covers the pushes too, so no steering exceeds maxSpeed; only a scatter
                // impulse can.
                if (want.magnitude > s.maxSpeed) want = want.normalized * s.maxSpeed;
                // Schools follow more tightly than wanderers
                float lerp = s.school != null ? 3f : 1.2f;
                // Eases the velocity towards the wish rather than setting it, which is why scatter
                // impulses fade over time.
                s.vel = Vector2.Lerp(s.vel, want, 1f - Mathf.Exp(-dt * lerp));
                s.pos += s.vel * dt;
                float sea = SeabedY(s.pos.x, s.pos.y);
                // Bottom creatures ride 0.9 above the seabed; the others bob 0.25 around -depth
                // but never come closer than 0.6 to the seabed. For depth 1.4 over a bottom at
                // -1.5 the result is -0.9.
                float y = s.bottom ? sea + 0.9f : Mathf.Max(-s.depth - 0.25f * Mathf.Sin(now * 0.8f + s.phase), sea + 0.6f);
                s.t.position = new Vector3(s.pos.x, y, s.pos.y);
                // Only turns above a speed of about 0.14, so nearly still creatures keep their
                // facing instead of spinning on tiny velocities.
                if (s.vel.sqrMagnitude > 0.02f)
                {
                    var target = Quaternion.LookRotation(new Vector3(s.vel.x, 0f, s.vel.y));
                    s.t.rotation = Quaternion.Slerp(s.t.rotation, target, 1f - Mathf.Exp(-dt * 6f));
                }
            }
        }

        private void Dolphins(float now)
        {
            if (_kit.dolphin != null && now >= _nextLeap)
            {
                // A new group every 7 to 12 s, starting somewhere in x -35..35 and z 70..130,
                // heading left or right within 20 degrees.
                _nextLeap = now + Random.Range(7f, 12f);
                // Far out behind the hero, crossing sideways
                var from = new Vector3(Random.Range(-35f, 35f), 0f, Random.Range(70f, 130f));
                var dir = Random.value < 0.5f ? Vector3.right : Vector3.left;
                dir = Quaternion.Euler(0f, Random.Range(-20f, 20f), 0f) * dir;
                int n = Random.value < 0.6f ? 2 : 3; // a pair or a trio
                for (int i = 0; i < n; i++)
                {
                    var t = Creature("Dolphin", _kit.dolphin, _upQuad, 1f);
                    ((Renderer)t.GetComponent<MeshRenderer>()).shadowCastingMode = ShadowCastingMode.Off;
                    // Inactive until its start time, so it is not seen frozen at the origin.
                    t.gameObject.SetActive(false); // Until the launch
                    _leaps.Add(new Leap
                    {
                        t = t, from = from - dir * (i * 2.6f) + Vector3.forward * (i % 2 == 0 ? 0f : 2.2f), dir = dir,
                        start = now + i * 0.38f, dur = 1.45f, len = 11f, height = 4.2f,
                        size = 5.2f - i * 0.4f
                    });
                }
            }

            // Backwards so RemoveAt does not skip the next leap.
            for (int i = _leaps.Count - 1; i >= 0; i--)
            {
                var L = _leaps[i];
                // p runs from 0 at launch to 1 at re-entry.
                float p = (now - L.start) / L.dur;
                if (p < 0f) continue;
                if (p > 1f)
                {
                    // The exit splash marks the end of the arc; a leap past its end is then
                    // destroyed and removed.
                    if (!L.splashedOut) { L.splashedOut = true; var at = L.from + L.dir * L.len; Splash(at, 0.6f); AddRipple(at, 0.8f); }
                    if (L.t != null) Destroy(L.t.gameObject);
                    _leaps.RemoveAt(i);
                    continue;
                }
                if (!L.splashedIn) { L.splashedIn = true; Splash(L.from, 0.45f); AddRipple(L.from, 0.6f); }
                L.t.gameObject.SetActive(true);
                Vector3 pos = L.from + L.dir * (L.len * p);
                // The parabola is 0 at both ends and 4.2 at p = 0.5. The size term sinks the quad:
                // size 5.2 puts its centre 1.3 below water at the ends and 2.9 above at the top.
                pos.y = L.height * 4f * p * (1f - p) - L.size * 0.25f;
                // Velocity along the arc, for the body's pitch
                float vy = L.height * 4f * (1f - 2f * p) / L.dur, vx = L.len / L.dur;
                L.t.position = pos;
                if (_cam != null)
                {
                    Vector3 away = _cam.transform.position - pos;
                    away.y = 0f;
                    // Yaw only: the quad's +z points away from the camera, so its back-facing
                    // normal faces the camera.
                    var face = Quaternion.LookRotation(-away.normalized);
                    // When the dolphin moves left on screen the negative x scale mirrors the image
                    // and the pitch sign flips to match.
                    float sideSign = Vector3.Dot(L.dir, _cam.transform.right) >= 0f ? 1f : -1f;
                    float pitch = Mathf.Atan2(vy, vx) * Mathf.Rad2Deg * 0.85f - 12f;
                    L.t.rotation = face * Quaternion.Euler(0f, 0f, pitch * sideSign);
                    L.t.localScale = new Vector3(L.size * sideSign, L.size, 1f);
                }
            }
        }

        private void AddRipple(Vector3 at, float strength)
        {
            // The world y is dropped; the shaders get x, z, the start time and the strength.
            _ripples[_nextRipple] = new Vector4(at.x, at.z, Time.time, strength);
            _nextRipple = (_nextRipple + 1) % _ripples.Length;
        }

        private static void Splash(Vector3 at, float scale)
        {
            // Does nothing when the effect system is not available; the splash is forced to y = 0,
            // on the surface.
            if (SeeFight3D.Combat.Fx.NavalFx.Available)
                SeeFight3D.Combat.Fx.NavalFx.Ensure().SplashAt(new Vector3(at.x, 0f, at.z), scale);
        }

        /// <summary>
        /// Puts back the pipeline settings changed in Build: shadow distance, opaque
        /// downsampling and the depth copy mode.  Runs only once.
        /// </summary>
        private void RestoreRendering()
        {
            // Both OnDestroy and any other caller share this guard, so settings are put back once.
            if (_restored) return;
            _restored = true;
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline != null)
            {
                // Skipped when the shadow distance was never recorded.
                if (_prevShadow >= 0f) pipeline.shadowDistance = _prevShadow;
                if (_downField != null && _prevDownsampling != null) _downField.SetValue(pipeline, _prevDownsampling);
            }
            // Uses the stored renderer data, so it does not depend on finding the pipeline again.
            if (_renderer != null && _renderer.copyDepthMode != _prevCopyDepth)
                _renderer.copyDepthMode = _prevCopyDepth;
        }

        private void OnDestroy()
        {
            RestoreRendering();
            // Clear the global ripples, so they don't linger in other scenes
            for (int i = 0; i < _ripples.Length; i++) _ripples[i] = Vector4.zero;
            Shader.SetGlobalVectorArray("_LagoonRipples", _ripples);
        }

        /// <summary>A single quad: flat with its normal up, or upright with its normal back.</summary>
        private static Mesh Quad(bool upright)
        {
            var m = new Mesh { name = upright ? "LagoonQuadUp" : "LagoonQuadFlat" };
            if (upright)
            {
                // Upright quad in the x-y plane, for camera-facing billboards.
                m.vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f) };
                m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            }
            else
            {
                // Flat quad in the x-z plane, for creatures seen from above.
                m.vertices = new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(.5f, 0f, -.5f), new Vector3(.5f, 0f, .5f), new Vector3(-.5f, 0f, .5f) };
                m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            }
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // Both triangles wind clockwise as seen from the normal's side, which Unity treats as
            // the front.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 1.5f); // Padded bounds: the shader moves vertices
            return m;
        }

        /// <summary>
        /// Grid mesh over x0..x1, z0..z1 with the given height; vertex colour R holds the
        /// reef mask when one is given.
        /// </summary>
        private static Mesh Grid(float x0, float x1, float z0, float z1, int nx, int nz,
            System.Func<float, float, float> height, System.Func<float, float, float> red)
        {
            // Vertices are stored row by row along z, with x varying fastest, and k is their
            // running index.
            var verts = new Vector3[(nx + 1) * (nz + 1)];
            var cols = red != null ? new Color[verts.Length] : null;
            for (int j = 0, k = 0; j <= nz; j++)
                for (int i = 0; i <= nx; i++, k++)
                {
                    float x = Mathf.Lerp(x0, x1, i / (float)nx), z = Mathf.Lerp(z0, z1, j / (float)nz);
                    verts[k] = new Vector3(x, height(x, z), z);
                    // Only red carries data; alpha is kept at 1.
                    if (cols != null) cols[k] = new Color(red(x, z), 0f, 0f, 1f);
                }
            var tris = new int[nx * nz * 6];
            for (int j = 0, k = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    // a is a cell's near-left corner and b the corner one row up; with nx = 2, a =
                    // 0 and b = 3 give triangles (0, 3, 1) and (1, 3, 4).
                    int a = j * (nx + 1) + i, b = a + nx + 1;
                    tris[k++] = a; tris[k++] = b; tris[k++] = a + 1;
                    tris[k++] = a + 1; tris[k++] = b; tris[k++] = b + 1;
                }
            // 16-bit indices reach only 65535, so larger grids switch to 32-bit; both grids built
            // here stay below the threshold.
            var mesh = new Mesh { indexFormat = verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.vertices = verts;
            if (cols != null) mesh.colors = cols;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Flat surface: pad the bounds vertically for the waves
            if (height(0f, 0f) == 0f && red == null) mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.up * 4f);
            return mesh;
        }
    }
}
