using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Wind playing in the sails and pennants. The painted model is one mesh, so the air
    /// cannot live there — and a bone pinned to a canvas just stretches it. The cut lines
    /// built into the mesh ride along instead: each panel carries a normalised “flex” set
    /// in its second UV channel (1 = free hem, 0 = glued on), and this script
    /// deforms the copied mesh every frame in its own space.
    ///
    /// Two motions, both small and slow:
    ///  - fill: billow and draw in step with the hull's speed — taut in a blast, all but
    ///    empty when lying to — with a long swell so a still ship's sails breathe;
    ///  - ripple: the cloth never sits dead even at full draw, phase-offset per part.
    ///
    /// The copy of each mesh exists because the asset is shared: editing the instance mesh
    /// would bend every boat in the world at once.
    /// </summary>
    public sealed class SailWind : MonoBehaviour
    {
        /// <summary>
        /// Breathing billow is scaled by the flex value, so a glued-on vertex (flex 0) never moves
        /// whatever this is set to.
        /// </summary>
        [Tooltip("Billow added / removed by the breathing, in mesh units (metres before the visual's scale).")]
        public float breathe = 0.9f;
        public float ripple = 0.15f;
        public float pennantWave = 0.45f;

        [Tooltip("Speed (m/s) at which the sails are fully filled.")]
        public float fullSpeed = 9f;

        private sealed class Animated
        {
            public Renderer renderer;
            public Mesh mesh;
            public Vector3[] baseVerts;
            public Vector3[] verts;
            public Vector2[] flex;
            public Vector3 forward;
            public Vector3 side;
            public Vector3 up;
            public bool pennant;
            public float phase;
        }

        private readonly List<Animated> _parts = new List<Animated>();
        private Vector3 _lastPos;
        private float _speed;
        private float _fill = 0.7f;
        private bool _initForTest;

        private void Start()
        {
            if (Application.isBatchMode && !_initForTest) { enabled = false; return; }

            // Counts only parts that get animated, so each one gets its own phase, 1.7 radians
            // apart, and neighbouring sails never move in lockstep.
            int n = 0;
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
            {
                string nm = mf.name;
                bool sail = nm.EndsWith("_Sails");
                bool pennant = nm.EndsWith("_Pennants");
                if (!sail && !pennant) continue;
                var src = mf.sharedMesh;
                if (src == null) continue;
                // Vertex data of a non-readable mesh cannot be read on the CPU, so such a part is
                // skipped rather than animated.
                if (!src.isReadable)
                {
                    Debug.LogWarning("[SeeFight3D] SailWind: " + nm + " mesh is not readable (enable Read/Write on its model)");
                    continue;
                }
                var list = new List<Vector2>();
                src.GetUVs(1, list);
                // Flex must cover every vertex one to one; a partial or empty UV2 channel would
                // index past its end in Animate.
                if (list.Count != src.vertexCount)
                {
                    Debug.LogWarning("[SeeFight3D] SailWind: " + nm + " has no Flex UV2");
                    continue;
                }

                // Working on a private copy keeps the shared asset untouched; OnDestroy releases
                // the copy again.
                var copy = Instantiate(src);
                copy.name = src.name + "_wind";
                copy.MarkDynamic();
                mf.sharedMesh = copy;

                var t = mf.transform;
                // baseVerts and verts are two separate arrays, because the rest pose is read every
                // frame while verts is overwritten.
                _parts.Add(new Animated
                {
                    renderer = mf.GetComponent<Renderer>(),
                    mesh = copy,
                    baseVerts = src.vertices,
                    verts = src.vertices,
                    flex = list.ToArray(),
                    forward = t.InverseTransformDirection(transform.forward).normalized,
                    side = t.InverseTransformDirection(transform.right).normalized,
                    up = t.InverseTransformDirection(transform.up).normalized,
                    pennant = pennant,
                    phase = n++ * 1.7f
                });
            }

            _lastPos = transform.position;
            // With nothing to animate, disabling the script stops LateUpdate from running at all.
            if (_parts.Count == 0) enabled = false;
        }

        private void LateUpdate()
        {
            Animate(Time.time, Time.deltaTime, false);
        }

        /// <summary>
        /// Everything that gives the rig its motion, factored out so it runs under test
        /// too: the world's ships are culled when the editor camera looks away and the
        /// batch runner has no camera, so a render-based test would find nothing to draw.
        /// Sampling this at several times in one frame is what turns "the mesh moves" into
        /// "the cloth is alive".
        /// </summary>
        public float Animate(float time, float deltaTime, bool force)
        {
            float moved = 0f;
            {
                // Guards the speed division below; a zero delta (paused or a test call) would
                // otherwise give infinity.
                deltaTime = Mathf.Max(deltaTime, 0.0001f);
                // How full the sails are: the hull's own speed, eased so speed-up fills fast
                // and drifting off lets the cloth fall slack.
                Vector3 p = transform.position;
                // Exponential easing with rate 2/s: at 60 fps each frame moves about 3% of the way
                // to the measured speed, whatever the frame rate.
                _speed = Mathf.Lerp(_speed, (p - _lastPos).magnitude / deltaTime, 1f - Mathf.Exp(-deltaTime * 2f));
                _lastPos = p;
                // Fill runs from 0.55 when still to 1.15 at fullSpeed; for example 4.5 m/s with
                // fullSpeed 9 gives 0.85.
                var target = Mathf.Lerp(0.55f, 1.15f, Mathf.Clamp01(_speed / fullSpeed));
                _fill = Mathf.Lerp(_fill, target, 1f - Mathf.Exp(-deltaTime * 1.5f));

                foreach (var part in _parts)
                {
                    // Cloth nobody sees is skipped unless the caller forces it.
                    if (!force && part.renderer != null && !part.renderer.isVisible) continue;

                    var bv = part.baseVerts;
                    var vv = part.verts;
                    var fx = part.flex;

                    if (part.pennant)
                    {
                        // Flags whip from the mast end outward and shudder as they go.
                        for (int i = 0; i < bv.Length; i++)
                        {
                            // Pennants use only the x flex; amplitude grows linearly from 0 at the
                            // mast to full at the free end.
                            float f = fx[i].x;
                            float whip = Mathf.Sin(time * 6.5f - f * 5.5f + part.phase) * pennantWave * f;
                            float shake = Mathf.Sin(time * 4.1f - f * 4f + part.phase) * pennantWave * 0.25f * f;
                            vv[i] = bv[i] + part.side * whip + part.up * shake;
                        }
                    }
                    else
                    {
                        // A slow swell on top of the fill, so even a ship standing still seems
                        // to feel the air. Amplitude grows to the hem: the foot is clamped.
                        float swell = 0.5f + 0.5f * Mathf.Sin(time * 0.37f + part.phase)
                                           * Mathf.Sin(time * 0.23f + 1.3f);
                        for (int i = 0; i < bv.Length; i++)
                        {
                            float foot = fx[i].x;
                            float vert = fx[i].y;
                            Vector3 rest = bv[i];

                            // Belly is zero at a fill of 0.85 with no swell, so slow sails draw in
                            // and fast ones push out; e.g. fill 1.15, swell 0.5 gives (0.475)·0.9
                            // ≈ 0.43 at the hem.
                            float belly = (_fill - 0.85f + 0.35f * swell) * breathe * foot;
                            float flutter = Mathf.Sin(time * 2.6f + rest.x * 0.9f + vert * 5f + part.phase)
                                           * ripple * foot * (0.4f + vert);

                            vv[i] = rest + part.forward * (belly + flutter);
                        }
                    }

                    // Samples every seventh vertex only, enough to report the largest displacement
                    // for tests without a full pass.
                    for (int i = 0; i < bv.Length; i += 7) moved = Mathf.Max(moved, (vv[i] - bv[i]).magnitude);

                    part.mesh.vertices = vv;
                    // Normals and bounds must follow the moved vertices, or lighting stays flat
                    // and culling uses the rest-pose box.
                    part.mesh.RecalculateNormals();
                    part.mesh.RecalculateBounds();
                }

            }
            return moved;
        }

        // Headless determinism checks: "the mesh moved" proves nothing about *how* it
        // moved. InitForTest picks up the _Sails/_Pennants copies without waiting a frame.
        public void InitForTest()
        {
            // Calling Start directly would add the parts a second time if Unity also runs Start
            // later, so this suits a one-off headless setup.
            _initForTest = true;
            Start();
            _initForTest = false;
        }

        private void OnDestroy()
        {
            foreach (var part in _parts)
            {
                if (part.mesh != null) Destroy(part.mesh);
            }
        }
    }
}
