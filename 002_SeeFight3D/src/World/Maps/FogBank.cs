/*
 * Two scene components build fog visuals. FogBank.Create places a GameObject at Center holding two
 * looping circular smoke rings and an optional looping ambience. Each frame its Update eases the
 * shared static Intensity toward a target set by the local ship's horizontal distance and drives
 * the sound from it; OnDestroy resets Intensity. HorizonHaze.Create sets up a renderer with a
 * loaded material. Its LateUpdate builds the ring mesh on the first frame and rebuilds it when the
 * camera's far clip moves, keeps it under the camera, and tints it with the fog colour.
 */
using SeeFight3D.Combat.Fx;
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// A fog bank over the open water: a ring-shaped wall of drifting smoke, a second
    /// smaller ring inside it, and a looping ambience that fades in as the local ship
    /// approaches. Only created on clients while SeaWorld is active.
    /// </summary>
    public sealed class FogBank : MonoBehaviour
    {
        /// <summary>Centre of the fog bank.</summary>
        public static readonly Vector3 Center = new Vector3(-440, 0, 200);

        /// <summary>
        /// Sets the outer ring's size, the inner ring's size (0.85 times this) and the distance
        /// band used for Intensity.
        /// </summary>
        public const float Radius = 160;

        /// <summary>The grey-sea fog colour.</summary>
        public static readonly Color FogColor = new Color(0.56f, 0.63f, 0.62f);

        /// <summary>0 outside, 1 deep inside the outer wall.</summary>
        public static float Intensity { get; private set; }

        /// <summary>
        /// Stays null when the ambience clip is missing; Update checks for that before touching it.
        /// </summary>
        private AudioSource _audio;
        private ParticleSystem _wall, _inner;

        public static FogBank Create()
        {
            // Callers must handle null, which is returned in batch mode or while SeaWorld is not
            // active.
            if (Application.isBatchMode || !SeaWorld.Active)
                return null;
            var go = new GameObject("FogBank") { transform = { position = Center } };
            var bank = go.AddComponent<FogBank>();
            bank.Build();
            return bank;
        }

        private void Build()
        {
            var lib = FxLibrary.Load();
            // Two rings of smoke: the outer wall and a smaller inner ring.
            if (lib != null && lib.smoke != null)
            {
                // Skipped entirely when the library or its smoke asset is missing, leaving both
                // ring fields null.
                _wall = FxBuilder.Looping(transform, "FogWall", lib.smoke,
                    (14, 22), (0.3f, 1.2f), (45, 80), new Color(0.78f, 0.84f, 0.83f, 0.5f));
                var m = _wall.main; m.maxParticles = 260;
                var em = _wall.emission; em.rateOverTime = 14;
                var sh = _wall.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = Radius;
                // Emits only from the outer 15% of the circle, a band of about 136 to 160 units
                // from Center.
                sh.radiusThickness = 0.15f;
                // Turning the circle 90 degrees about X lays it flat, so the ring lies
                // horizontally around Center.
                sh.rotation = new Vector3(90, 0, 0);
                _wall.transform.localPosition = new Vector3(0, 12, 0);
                FxBuilder.Sheet(_wall);
                FxBuilder.FadeOut(_wall, new Color(0.78f, 0.84f, 0.83f, 0.5f), new Color(0.78f, 0.84f, 0.83f, 0), 0.25f);
                // Advances 20 seconds at once so the ring is already full when first seen.
                _wall.Simulate(20, true, true);
                _wall.Play();

                _inner = FxBuilder.Looping(transform, "FogInner", lib.smoke,
                    (10, 16), (0.2f, 0.8f), (24, 40), new Color(0.72f, 0.8f, 0.78f, 0.3f));
                var im = _inner.main; im.maxParticles = 160;
                var em2 = _inner.emission; em2.rateOverTime = 9;
                var sh2 = _inner.shape;
                sh2.enabled = true;
                sh2.shapeType = ParticleSystemShapeType.Circle;
                sh2.radius = Radius * 0.85f;
                sh2.rotation = new Vector3(90, 0, 0);
                _inner.transform.localPosition = new Vector3(0, 4, 0);
                FxBuilder.Sheet(_inner);
                FxBuilder.FadeOut(_inner, new Color(0.72f, 0.8f, 0.78f, 0.3f), new Color(0.72f, 0.8f, 0.78f, 0), 0.25f);
                _inner.Simulate(15, true, true);
                _inner.Play();
            }
            // Non-spatial looping ambience; its volume follows Intensity.
            var clip = Resources.Load<AudioClip>("Audio/fogbank_ambience");
            if (clip != null)
            {
                _audio = gameObject.AddComponent<AudioSource>();
                // Starts silent and not playing; Update raises the volume and starts playback.
                _audio.clip = clip; _audio.loop = true; _audio.spatialBlend = 0; _audio.volume = 0;
                _audio.playOnAwake = false;
            }
        }

        private void Update()
        {
            var ship = MapRuntime.LocalShip();
            float target = 0;
            if (ship != null)
            {
                var d = ship.transform.position - Center; d.y = 0;
                // InverseLerp(112, 200, distance) makes the target 1 within 112 units and 0 beyond
                // 200. At 156 units the target is 0.5. With no local ship the target stays 0.
                target = 1 - Mathf.InverseLerp(Radius * 0.7f, Radius * 1.25f, d.magnitude);
            }
            // Moves at most 0.6 per second, so a full fade from 0 to 1 takes about 1.7 seconds.
            Intensity = Mathf.MoveTowards(Intensity, target, Time.deltaTime * 0.6f);
            if (_audio != null)
            {
                _audio.volume = Intensity * 0.7f * GameSettings.AmbienceGain;
                // Below 0.01 the clip is stopped rather than left playing almost silently.
                if (Intensity > 0.01f && !_audio.isPlaying) _audio.Play();
                else if (Intensity <= 0.01f && _audio.isPlaying) _audio.Stop();
            }
        }

        private void OnDestroy()
        {
            // Intensity is static, so it is zeroed here to keep readers from seeing the last value
            // after the bank is gone.
            Intensity = 0;
        }
    }

    /// <summary>
    /// A wide, shallow ring at the horizon tinted with the current fog colour, fading
    /// upwards. The mesh is rebuilt to the camera's far clip whenever it changes enough
    /// to notice; the ring follows the main camera and only shows while fog is on.
    /// </summary>
    public sealed class HorizonHaze : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private const int Segments = 96;
        private const int Rows = 8;
        private const float RiseDegrees = 10f;

        private MeshRenderer _mr;
        private MaterialPropertyBlock _mpb;
        private float _radius;

        public static HorizonHaze Create()
        {
            if (Application.isBatchMode)
                return null;
            var mat = Resources.Load<Material>("Fx/M_HorizonHaze");
            // Without the material no haze object is created.
            if (mat == null)
                return null;
            var go = new GameObject("HorizonHaze");
            var haze = go.AddComponent<HorizonHaze>();
            go.AddComponent<MeshFilter>();
            haze._mr = go.AddComponent<MeshRenderer>();
            haze._mr.sharedMaterial = mat;
            haze._mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            haze._mr.receiveShadows = false;
            // Lets the colour be set on this renderer without editing the shared material.
            haze._mpb = new MaterialPropertyBlock();
            return haze;
        }

        private void Build(float radius)
        {
            _radius = radius;
            // The ring rises 10 degrees as seen from its centre, about 0.176 times the radius. A
            // radius of 850 gives a height of about 150.
            float height = radius * Mathf.Tan(RiseDegrees * Mathf.Deg2Rad);
            // Holds Rows+1 rows of Segments+1 vertices, 9 × 97 = 873. The extra vertex per row
            // repeats angle 0 at 2π so the ring closes.
            var verts = new Vector3[Rows * (Segments + 1) + (Segments + 1)];
            var colors = new Color[verts.Length];
            var tris = new int[Rows * Segments * 6];
            int t = 0;
            for (int r = 0; r <= Rows; r++)
            {
                float f = r / (float)Rows;
                // Alpha is 1 on the bottom row and 0 on the top. Raising it to the power 1.6 makes
                // it fall off faster; the middle row gets about 0.33.
                float alpha = Mathf.Pow(1f - f, 1.6f);
                for (int s = 0; s <= Segments; s++)
                {
                    float ang = s * Mathf.PI * 2f / Segments;
                    int vi = r * (Segments + 1) + s;
                    verts[vi] = new Vector3(Mathf.Cos(ang) * radius, f * height, Mathf.Sin(ang) * radius);
                    colors[vi] = new Color(1f, 1f, 1f, alpha);
                }
            }
            for (int r = 0; r < Rows; r++)
                for (int s = 0; s < Segments; s++)
                {
                    // Vertex b sits directly above a in the next row. The two triangles fill the
                    // quad between a, a+1, b and b+1.
                    int a = r * (Segments + 1) + s, b = a + Segments + 1;
                    tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1;
                }
            var mesh = new Mesh { name = "HorizonHaze" };
            mesh.vertices = verts; mesh.colors = colors; mesh.triangles = tris;
            mesh.bounds = new Bounds(new Vector3(0, height * 0.5f, 0), new Vector3(radius * 2, height, radius * 2));
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null || _mr == null) return;
            float far = cam.farClipPlane * 0.85f;
            // _radius starts at 0, so the first frame always builds the mesh. With a far clip of
            // 1000 the radius is 850; later changes of 1 unit or less are ignored.
            if (Mathf.Abs(far - _radius) > 1f)
                Build(far);
            var cp = cam.transform.position;
            // Follows the camera in X and Z only, so the ring stays at sea level.
            transform.position = new Vector3(cp.x, 0, cp.z);
            _mr.enabled = RenderSettings.fog;
            // Takes the current fog colour with alpha forced to 1.
            var col = RenderSettings.fogColor; col.a = 1f;
            _mpb.SetColor(ColorId, col);
            _mr.SetPropertyBlock(_mpb);
        }
    }
}
