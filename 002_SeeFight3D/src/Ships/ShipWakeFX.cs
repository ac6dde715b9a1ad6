/*
 * Builds and drives a ship's wake each frame: a world-space foam particle system spawned at a
 * stern anchor, and a separate unparented ribbon mesh whose vertices trail behind the stern on the
 * wave surface. Awake runs in a fixed order, since the particles are hosted under the stern anchor
 * that EnsureAnchors creates, and the ribbon needs its mesh before LateUpdate writes to it. Each
 * LateUpdate checks the game settings, re-pins the anchor to the water, estimates speed, sets
 * emission rates, ages and drops old ribbon samples, adds new ones per distance travelled, and
 * rebuilds the mesh. The sample arrays and counters are shared state between LateUpdate,
 * PushPoint, RebuildMesh and DebugSeedWake.
 */
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Wake visuals: foam particles emitted in a flat box at the stern, plus a
    /// world-space ribbon mesh laid down behind the stern on the water that
    /// widens and fades out as its samples age.
    /// </summary>
    public sealed class ShipWakeFX : MonoBehaviour
    {
        /// <summary>
        /// Height added on top of the sampled wave height wherever the anchor, new samples or
        /// ribbon vertices are placed on the water.
        /// </summary>
        [SerializeField] private float waterSurfaceY = 0.2f;
        [SerializeField] private float minSpeedForWake = 0.45f;
        [SerializeField] private float maxEmission = 22f;
        [SerializeField] private float wakeLength = 48f;
        [SerializeField] private float wakeWidth = 6.5f;
        /// <summary>
        /// Ribbon capacity; Awake raises anything below 8 to 8, and once full the oldest sample is
        /// dropped for each new one.
        /// </summary>
        [SerializeField] private int pointCount = 32;
        /// <summary>
        /// Ship travel distance, in world units, between two ribbon samples while the wake is
        /// active.
        /// </summary>
        [SerializeField] private float sampleSpacing = 1.1f;
        [Tooltip("Seconds a stretch of wake foam lives on the water before it is gone.")]
        [SerializeField] private float wakeLifetime = 5.5f;
        [SerializeField] private ShipMotor motor;
        [SerializeField] private Transform sternAnchor;
        [SerializeField] private Material foamMaterial;

        private ParticleSystem _foam;
        private ParticleSystem.EmissionModule _emission;
        private Transform _ribbonRoot;
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Mesh _mesh;
        /// <summary>
        /// Ribbon samples in world space, ordered oldest at index 0 to newest at _filled - 1; only
        /// the first _filled entries of _points and _ages are valid.
        /// </summary>
        private Vector3[] _points;
        private float[] _ages;     // 0 = freshest, 1 = about to die
        private int _filled;
        /// <summary>
        /// Ship position from the previous LateUpdate, used to measure travel per frame.
        /// </summary>
        private Vector3 _prevPos;
        /// <summary>
        /// Distance travelled since the last sample; the remainder carries over so spacing stays
        /// even across frames.
        /// </summary>
        private float _distAcc;
        private float _estimatedSpeed;
        private float _intensity;
        private ShipWakeMeshes _meshes;

        /// <summary>
        /// Smoothed 0..1 wake strength that the ribbon uses for width and opacity.
        /// </summary>
        public float Intensity => _intensity;

        private void Awake()
        {
            // Falls back to a ShipMotor on the same object; a null motor is allowed and speed then
            // comes only from position changes.
            if (motor == null)
            {
                motor = GetComponent<ShipMotor>();
            }

            SuppressLegacyVisualWakeFx();
            EnsureAnchors();
            EnsureParticles();
            EnsureRibbon();

            // Skipped in batch mode; the first PinStern call inside EnsureAnchors has already run,
            // so it uses the fixed stern offset unless ShipWakeMeshes was already on the object.
            if (!Application.isBatchMode && GetComponent<ShipWakeMeshes>() == null)
            {
                gameObject.AddComponent<ShipWakeMeshes>();
            }

            // Allocated after the setup calls; DebugSeedWake reallocates if the capacity no longer
            // matches pointCount.
            _points = new Vector3[Mathf.Max(8, pointCount)];
            _ages = new float[_points.Length];
            _prevPos = transform.position;
        }

        /// <summary>
        /// Only direct children whose names start with "Visual" are searched, including inactive
        /// descendants: their trail renderers are disabled and their particle systems stopped,
        /// cleared, kept from auto-playing and deactivated.
        /// </summary>
        private void SuppressLegacyVisualWakeFx()
        {
            foreach (Transform child in transform)
            {
                if (child == null || !child.name.StartsWith("Visual"))
                {
                    continue;
                }

                foreach (var trail in child.GetComponentsInChildren<TrailRenderer>(true))
                {
                    if (trail != null)
                    {
                        trail.enabled = false;
                    }
                }

                foreach (var system in child.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (system == null)
                    {
                        continue;
                    }
                    var main = system.main;
                    main.playOnAwake = false;
                    if (system.isPlaying)
                    {
                        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    system.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The ribbon object and the runtime mesh are not children or assets of this ship, so they
        /// have to be destroyed here or they would outlive it.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_ribbonRoot != null) Destroy(_ribbonRoot.gameObject);
        }

        /// <summary>
        /// Finds or creates a "WakeRoot" child as the stern anchor, resets its local offset to 9.4
        /// units astern, then snaps it onto the water.
        /// </summary>
        private void EnsureAnchors()
        {
            if (sternAnchor == null)
            {
                var existing = transform.Find("WakeRoot");
                if (existing == null)
                {
                    var a = new GameObject("WakeRoot");
                    a.transform.SetParent(transform, false);
                    sternAnchor = a.transform;
                }
                else
                {
                    sternAnchor = existing;
                }
            }

            sternAnchor.localPosition = new Vector3(0f, 0f, -9.4f);
            PinStern();
        }

        /// <summary>Places the stern anchor on the water just behind the measured
        /// hull's aft edge (or at the fixed stern offset before measurement).</summary>
        private void PinStern()
        {
            if (sternAnchor == null)
            {
                return;
            }

            float sternLocalZ = sternAnchor.localPosition.z;
            if (Mathf.Abs(sternLocalZ) < 0.01f)
            {
                sternLocalZ = -9.4f;
            }
            if (_meshes == null)
            {
                // Looked up lazily so a ShipWakeMeshes component added after Awake is picked up on
                // a later frame.
                _meshes = GetComponent<ShipWakeMeshes>();
            }
            if (_meshes != null && _meshes.Measured)
            {
                sternLocalZ = _meshes.SternZ + 0.6f;
            }

            Vector3 world = transform.TransformPoint(new Vector3(0f, 0f,
                sternLocalZ));
            world.y = SeeFight3D.World.OceanWaves.SampleHeight(
                world.x, world.z, Time.time) + waterSurfaceY;
            sternAnchor.position = world;
        }

        private void EnsureParticles()
        {
            // Foam spawns in a flat box at the stern anchor.
            var foamHost = sternAnchor.Find("FoamParticles");
            // Reuses an existing "FoamParticles" child so repeated calls do not stack extra
            // systems.
            var go = foamHost != null ? foamHost.gameObject : new GameObject("FoamParticles");
            if (foamHost == null)
            {
                go.transform.SetParent(sternAnchor, false);
            }
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // Any trail renderer under the anchor is removed along with its GameObject.
            foreach (var system in sternAnchor.GetComponentsInChildren<TrailRenderer>(true))
            {
                Destroy(system.gameObject);
            }

            _foam = go.GetComponent<ParticleSystem>();
            if (_foam == null)
            {
                _foam = go.AddComponent<ParticleSystem>();
            }

            var main = _foam.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 1.6f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
            main.startColor = new Color(0.93f, 0.98f, 0.97f, 0.28f);
            // World simulation leaves spawned foam where it was emitted as the ship moves on, so
            // it trails behind.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            main.maxParticles = 180;

            var shape = _foam.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 3.2 by 1.6 box with almost no height keeps spawns flat on the water plane.
            shape.scale = new Vector3(3.2f, 0.02f, 1.6f);

            _emission = _foam.emission;
            // Both rates start at zero, so nothing is emitted until LateUpdate sets them from
            // speed.
            _emission.rateOverTime = 0f;
            _emission.rateOverDistance = 0f;

            var vel = _foam.velocityOverLifetime;
            vel.enabled = false;

            var sizeOverLife = _foam.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Particles start at 0.55 of their spawn size and grow to 2.1 times by end of life.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 2.1f));

            var color = _foam.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.8f, 0.92f, 0.95f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.45f, 0.12f),
                    new GradientAlphaKey(0.18f, 0.65f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = grad;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            renderer.alignment = ParticleSystemRenderSpace.World;
            if (foamMaterial != null)
            {
                renderer.sharedMaterial = foamMaterial;
            }

            if (!_foam.isPlaying)
            {
                _foam.Play();
            }
        }

        /// <summary>
        /// Creates the ribbon object only once and reuses it, adding a MeshFilter and MeshRenderer
        /// only where they are missing.
        /// </summary>
        private void EnsureRibbon()
        {
            if (_ribbonRoot == null)
            {
                // Vertices are maintained in WORLD space, so the ribbon object is
                // not parented to the ship and keeps an identity transform.
                var go = new GameObject("WakeRibbonWorld");
                _ribbonRoot = go.transform;
                _ribbonRoot.position = Vector3.zero;
                _ribbonRoot.rotation = Quaternion.identity;
                _ribbonRoot.localScale = Vector3.one;
            }

            _meshFilter = _ribbonRoot.GetComponent<MeshFilter>();
            if (_meshFilter == null)
            {
                _meshFilter = _ribbonRoot.gameObject.AddComponent<MeshFilter>();
            }
            _meshRenderer = _ribbonRoot.GetComponent<MeshRenderer>();
            if (_meshRenderer == null)
            {
                _meshRenderer = _ribbonRoot.gameObject.AddComponent<MeshRenderer>();
            }
            _meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _meshRenderer.receiveShadows = false;
            if (foamMaterial != null)
            {
                _meshRenderer.sharedMaterial = foamMaterial;
            }

            if (_mesh == null)
            {
                _mesh = new Mesh { name = "ShipWakeRibbon" };
                // Marked dynamic because RebuildMesh replaces all of its data every frame.
                _mesh.MarkDynamic();
            }
            _meshFilter.sharedMesh = _mesh;
        }

        private void LateUpdate()
        {
            // The wake follows the ship-trail and minimal-effects settings; when
            // off, both renderers are hidden and the ribbon samples are reset.
            bool wakeOn = SeeFight3D.UI.Settings.GameSettings.ShipTrails
                          && !SeeFight3D.UI.Settings.GameSettings.MinimalEffects;
            if (_meshRenderer != null && _meshRenderer.enabled != wakeOn)
            {
                _meshRenderer.enabled = wakeOn;
            }
            if (_foam != null)
            {
                var foamRenderer = _foam.GetComponent<ParticleSystemRenderer>();
                if (foamRenderer != null && foamRenderer.enabled != wakeOn)
                {
                    foamRenderer.enabled = wakeOn;
                }
            }
            // Resetting _prevPos here keeps the distance moved while the wake was off from being
            // counted as one large step when it turns back on.
            if (!wakeOn)
            {
                _filled = 0;
                _distAcc = 0f;
                _prevPos = transform.position;
                return;
            }

            PinStern();

            // Floor keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float posDelta = Vector3.Distance(transform.position, _prevPos);
            // A jump of more than 25 units in one frame is treated as a teleport: samples and foam
            // are cleared so the ribbon is not stretched across the gap.
            if (posDelta > 25f)
            {
                _filled = 0;
                _distAcc = 0f;
                posDelta = 0f;
                if (_foam != null) _foam.Clear();
            }
            _estimatedSpeed = posDelta / dt;
            _prevPos = transform.position;

            // Takes the larger of the motor's absolute speed and the measured speed, so the wake
            // still shows if either one reads low.
            float effectiveSpeed = motor != null ? Mathf.Max(Mathf.Abs(motor.CurrentSpeed), _estimatedSpeed) : _estimatedSpeed;
            // For example, 6 units per second gives 6 / 12 = 0.5, which the motor's
            // NormalizedSpeed can only raise.
            float webuSpeed = Mathf.Clamp01(effectiveSpeed / 12f);
            if (motor != null)
                webuSpeed = Mathf.Max(webuSpeed, motor.NormalizedSpeed);

            bool active = effectiveSpeed >= minSpeedForWake;
            // At webuSpeed 0.5 this gives lerp(3, 22, 0.5) = 12.5 particles per second and
            // lerp(0.6, 2.8, 0.5) = 1.7 per unit travelled, with the default maxEmission.
            _emission.rateOverTime = active ? Mathf.Lerp(3f, maxEmission, webuSpeed) : 0f;
            _emission.rateOverDistance = active ? Mathf.Lerp(0.6f, 2.8f, webuSpeed) : 0f;

            // Age the ribbon and drop samples that have fully dissipated.
            float ageStep = dt / Mathf.Max(wakeLifetime, 0.5f);
            // With dt 0.02 and the default 5.5 s lifetime, each sample gains about 0.0036 per
            // frame and reaches 1 after 5.5 s.
            for (int i = 0; i < _filled; i++)
            {
                _ages[i] = Mathf.Min(1f, _ages[i] + ageStep);
            }
            int shift = 0;
            // Samples age in push order, so dead ones are always a leading run; the scan stops at
            // the first live sample and the rest are moved down to fill the gap.
            while (shift < _filled && _ages[shift] >= 1f)
            {
                shift++;
            }
            if (shift > 0)
            {
                for (int i = shift; i < _filled; i++)
                {
                    _points[i - shift] = _points[i];
                    _ages[i - shift] = _ages[i];
                }
                _filled -= shift;
            }

            // Lay down new ribbon samples at the stern while the ship moves.
            if (!active)
            {
                _distAcc = 0f;
            }
            if (active)
            {
                _distAcc += posDelta;
                // Several samples can be added in one frame: with a 2.5 step and 1.1 spacing, two
                // are pushed and 0.3 carries over.
                while (_distAcc >= sampleSpacing)
                {
                    _distAcc -= sampleSpacing;
                    PushPoint(SternOnWater());
                }
            }

            // Intensity moves at most 0.5 per second, so going from zero to full wake takes at
            // least two seconds.
            _intensity = Mathf.MoveTowards(_intensity, webuSpeed, dt * 0.5f);
            // With a measured hull, width is 2.4 times the half beam clamped to 2.5..wakeWidth; a
            // half beam of 2 gives 4.8.
            float width = _meshes != null && _meshes.Measured
                ? Mathf.Clamp(_meshes.HalfBeam * 2.4f, 2.5f, wakeWidth)
                : wakeWidth;
            RebuildMesh(Mathf.Lerp(width * 0.5f, width, _intensity),
                _intensity,
                _filled >= 2);
        }

        /// <summary>
        /// Uses the anchor if present, otherwise 9.4 units behind the ship's pivot, and in both
        /// cases puts y on the wave surface.
        /// </summary>
        private Vector3 SternOnWater()
        {
            var stern = sternAnchor != null
                ? sternAnchor.position
                : transform.position - transform.forward * 9.4f;
            stern.y = SeeFight3D.World.OceanWaves.SampleHeight(
                stern.x, stern.z, Time.time) + waterSurfaceY;
            return stern;
        }

        /// <summary>
        /// Appends while there is room; when full, shifts every sample down one slot, dropping
        /// index 0, the oldest.
        /// </summary>
        private void PushPoint(Vector3 p)
        {
            if (_filled < _points.Length)
            {
                _points[_filled] = p;
                _ages[_filled] = 0f;
                _filled++;
            }
            else
            {
                for (int i = 1; i < _points.Length; i++)
                {
                    _points[i - 1] = _points[i];
                    _ages[i - 1] = _ages[i];
                }
                _points[_points.Length - 1] = p;
                _ages[_points.Length - 1] = 0f;
            }
        }

        /// <summary>
        /// Writes two vertices per sample, one on each side of the sample's heading, and joins
        /// neighbouring pairs into quads; fewer than two samples or active false leaves an empty
        /// mesh.
        /// </summary>
        private void RebuildMesh(float width, float intensity, bool active)
        {
            if (_mesh == null)
            {
                return;
            }
            if (!active || _filled < 2)
            {
                _mesh.Clear();
                return;
            }

            int n = _filled;
            var verts = new Vector3[n * 2];
            var uvs = new Vector2[n * 2];
            var cols = new Color[n * 2];
            var tris = new int[(n - 1) * 6];

            // Fallback heading is the ship's flattened forward, or world forward if the ship
            // points straight up or down, used when neighbouring samples coincide.
            Vector3 fallback = transform.forward;
            fallback.y = 0f;
            if (fallback.sqrMagnitude < 1e-6f) fallback = Vector3.forward;
            fallback.Normalize();

            for (int i = 0; i < n; i++)
            {
                Vector3 fwd;
                if (i < n - 1)
                {
                    fwd = _points[i + 1] - _points[i];
                }
                else
                {
                    fwd = _points[i] - _points[i - 1];
                }
                // Interior samples use the sum of the incoming and outgoing segments; the two ends
                // use their single segment.
                if (i > 0 && i < n - 1)
                {
                    Vector3 prev = _points[i] - _points[i - 1];
                    Vector3 next = _points[i + 1] - _points[i];
                    fwd = prev + next; // shared heading for a smooth bend
                }
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 1e-6f) fwd = fallback;
                fwd.Normalize();

                // Crossing world up with the flattened heading gives a horizontal sideways vector,
                // so the ribbon lies flat regardless of wave slope.
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                // along runs from 0 at the oldest sample to 1 at the newest; n is at least 2 here.
                float along = n <= 1 ? 0f : (float)i / (n - 1);
                float age = _ages[i];
                float widenFactor = Mathf.Lerp(0.75f, 1.2f, along);
                // With width 6.5, a fresh newest sample has half = 6.5 * 0.5 * 1.2 * 1 = 3.9, and
                // full age multiplies that by 1.9 as the foam spreads.
                float half = width * 0.5f * widenFactor * Mathf.Lerp(1f, 1.9f, age);
                Vector3 c = _points[i];
                // Heights are resampled every rebuild so the whole ribbon rides the current waves,
                // not the heights stored when samples were pushed.
                c.y = SeeFight3D.World.OceanWaves.SampleHeight(
                    c.x, c.z, Time.time) + waterSurfaceY;

                verts[i * 2] = c - right * half;
                verts[i * 2 + 1] = c + right * half;

                float u = along;
                uvs[i * 2] = new Vector2(u, 0f);
                uvs[i * 2 + 1] = new Vector2(u, 1f);

                // Alpha falls with the square of age and is scaled by intensity and by
                // Mathf.SmoothStep from 0.25 at the oldest end to 1 at the newest; age 0.5,
                // intensity 0.5 and along 1 give 0.25 * 0.28 * 1 = 0.07.
                float alpha = (1f - age) * (1f - age) * Mathf.Lerp(0.14f, 0.42f, intensity) *
                              Mathf.SmoothStep(0.25f, 1f, along);
                var col = new Color(0.93f, 0.97f, 0.98f, Mathf.Clamp01(alpha));
                cols[i * 2] = col;
                cols[i * 2 + 1] = col;
            }

            int t = 0;
            for (int i = 0; i < n - 1; i++)
            {
                // Each segment joins vertices s, s+1 of sample i with s+2, s+3 of sample i+1 as
                // two triangles.
                int s = i * 2;
                tris[t++] = s;
                tris[t++] = s + 1;
                tris[t++] = s + 2;
                tris[t++] = s + 2;
                tris[t++] = s + 1;
                tris[t++] = s + 3;
            }

            // Cleared before assigning so the new vertex count never conflicts with the old
            // triangle indices.
            _mesh.Clear();
            _mesh.vertices = verts;
            _mesh.uv = uvs;
            _mesh.colors = cols;
            _mesh.triangles = tris;
            _mesh.RecalculateBounds();
        }

        /// <summary>Lays a straight, pre-aged wake line behind the ship and rebuilds the ribbon, to check that it sits on the water behind the stern.</summary>
        public void DebugSeedWake(int samples, float spacing)
        {
            EnsureAnchors();
            EnsureRibbon();
            // Setup runs again, and arrays are reallocated when missing or when pointCount has
            // changed since Awake.
            if (_points == null || _points.Length != Mathf.Max(8, pointCount))
            {
                _points = new Vector3[Mathf.Max(8, pointCount)];
                _ages = new float[_points.Length];
            }
            _filled = 0;
            _distAcc = 0f;
            var stern = SternOnWater();
            var back = -transform.forward;
            back.y = 0f;
            back.Normalize();
            // Samples are capped by capacity; zero or negative counts leave the ribbon empty and
            // the mesh cleared.
            int n = Mathf.Min(samples, _points.Length);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Mathf.Max(1, n - 1);
                // Index 0 lands farthest astern and the last index at the stern, matching the
                // oldest-first order LateUpdate keeps.
                _points[i] = stern + back * ((n - 1 - i) * spacing);
                // Set to the flat offset only; RebuildMesh replaces y with the wave height anyway.
                _points[i].y = waterSurfaceY;
                // Age runs from 1 at the far end to 0 at the stern, so the far sample is
                // transparent and is dropped on the next LateUpdate.
                _ages[i] = 1f - t;
                _filled++;
            }
            RebuildMesh(wakeWidth, 1f, true);
        }
    }
}
