/*
 * Builds a square, flat grid mesh for the ocean and puts it on this object's MeshFilter and
 * MeshRenderer, and on a MeshCollider if one exists. The water material's wave settings are handed
 * to OceanWaves on enable, on start and after each ConfigureMesh. ConfigureMesh is the runtime
 * entry point: it settles resolution, size and grading, then rebuilds. With gradedFollow on in
 * Play Mode, LateUpdate moves the sheet each frame to where the camera's forward ray meets the
 * water plane, so the dense middle of a graded grid stays under the view.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SeeFight3D.World {
    [ExecuteAlways]
    public sealed class OceanWaterSetup : MonoBehaviour {
        /// <summary>
        /// Cells per side, clamped to 8..256 by both ConfigureMesh and BuildGrid.
        /// </summary>
        [SerializeField] private int segments = 160;
        [SerializeField] private float size = 1000f;
        [SerializeField] private Material waterMaterial;

        /// <summary>Play Mode: dense vertices near the middle, sparse at the rim; the sheet
        /// follows the camera's view centre.</summary>
        [Tooltip("Play Mode: dense vertices near the middle, sparse at the rim; the sheet follows the camera's view centre.")]
        [SerializeField] private bool gradedFollow;
        /// <summary>
        /// Chooses the graded layout for RebuildMesh. Only ConfigureMesh changes it, while
        /// gradedFollow on its own controls only the following.
        /// </summary>
        private bool _graded;

        public int Segments => segments;
        /// <summary>
        /// Falls back to the renderer's shared material when none is assigned.
        /// </summary>
        public Material WaterMaterial => waterMaterial != null
            ? waterMaterial
            : GetComponent<MeshRenderer>()?.sharedMaterial;

        private void OnEnable() {
            SyncWaveParams();
        }

        private void Start() {
            SyncWaveParams();
        }

        /// <summary>Rebuilds the grid with a new resolution and size. While the grid is graded,
        /// a call that does not set the grading cannot lower the resolution.</summary>
        public void ConfigureMesh(int newSegments, float newSize = -1f, bool? graded = null) {
            // Example: while graded at 200 segments, ConfigureMesh(64) keeps 200, but
            // ConfigureMesh(64, graded: false) drops to 64.
            if (_graded && !graded.HasValue) newSegments = Mathf.Max(newSegments, segments);
            segments = Mathf.Clamp(newSegments, 8, 256);
            // A size of 1 or less, including the default of -1, keeps the current size.
            if (newSize > 1f) size = newSize;
            if (graded.HasValue) { _graded = graded.Value; gradedFollow = graded.Value; }
            RebuildMesh();
            SyncWaveParams();
        }

        private void LateUpdate() {
            if (!Application.isPlaying || !gradedFollow) return;
            var cam = Camera.main;
            if (cam == null) return;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            float planeY = transform.position.y;
            Vector3 center = cam.transform.position;
            // A nearly horizontal view never meets the plane, so the camera's own position is used
            // instead.
            if (Mathf.Abs(ray.direction.y) > 0.001f) {
                // Example: a camera 50 m above the plane looking 45 degrees down has a direction y
                // of about -0.707. That gives t of about 70.7 and a centre about 50 m ahead.
                float t = (planeY - ray.origin.y) / ray.direction.y;
                if (t > 0f && t < 4000f) center = ray.origin + ray.direction * t;
            }
            // Only x and z follow the camera, and the sheet keeps its height.
            transform.position = new Vector3(center.x, planeY, center.z);
        }

        public void SyncWaveParams() {
            OceanWaves.ApplyFromMaterial(WaterMaterial);
        }

        [ContextMenu("Rebuild Mesh")]
        public void RebuildMesh() {
            var mf = GetComponent<MeshFilter>();
            if (mf == null) mf = gameObject.AddComponent<MeshFilter>();
            var mr = GetComponent<MeshRenderer>();
            if (mr == null) mr = gameObject.AddComponent<MeshRenderer>();

            mf.sharedMesh = BuildGrid(segments, size, _graded);
            if (waterMaterial != null) mr.sharedMaterial = waterMaterial;
            var mc = GetComponent<MeshCollider>();
            // An existing collider gets the same mesh, but no collider is added.
            if (mc != null) mc.sharedMesh = mf.sharedMesh;
        }

        public static Mesh BuildGrid(int segments, float size) => BuildGrid(segments, size, false);

        public static Mesh BuildGrid(int segments, float size, bool graded) {
            segments = Mathf.Clamp(segments, 8, 256);
            // Example: 160 segments give 161 x 161 = 25,921 vertices and 160 x 160 x 6 = 153,600
            // indices.
            int side = segments + 1;
            var verts = new Vector3[side * side];
            var uvs = new Vector2[verts.Length];
            var normals = new Vector3[verts.Length];
            var tris = new int[segments * segments * 6];

            float half = size * 0.5f;
            float step = size / segments;
            int v = 0;
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++) {
                    // Both layouts span -half to +half. The graded layout packs points toward the
                    // middle through Grade.
                    verts[v] = graded
                        ? new Vector3(Grade(x / (float)segments) * half, 0f, Grade(z / (float)segments) * half)
                        : new Vector3(-half + x * step, 0f, -half + z * step);
                    // UVs stay evenly spaced over 0..1 in both layouts, so texture mapping follows
                    // the grid index, not the position.
                    uvs[v] = new Vector2(x / (float)segments, z / (float)segments);
                    normals[v] = Vector3.up;
                    v++;
                }

            int ti = 0;
            for (int z = 0; z < segments; z++)
                for (int x = 0; x < segments; x++) {
                    // Two triangles per cell, wound so they face +y under Unity's clockwise
                    // front-face rule.
                    int i = z * side + x;
                    tris[ti++] = i;
                    tris[ti++] = i + side;
                    tris[ti++] = i + 1;
                    tris[ti++] = i + 1;
                    tris[ti++] = i + side;
                    tris[ti++] = i + side + 1;
                }

            var mesh = new Mesh { name = $"OceanGrid_{segments}" };
            // 16-bit indices cover only 65,535 vertices. At 256 segments, 257 x 257 = 66,049
            // vertices need 32-bit indices, while 160 segments fit in 16-bit.
            mesh.indexFormat = verts.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var b = mesh.bounds;
            // A flat grid's bounds have no height. Expand grows the size, adding 10 m past each
            // side and 6 m above and below.
            b.Expand(new Vector3(20f, 12f, 20f));
            mesh.bounds = b;
            return mesh;
        }

        /// <summary>Maps 0..1 to -1..1 as 0.2*a + 0.8*a^3, packing vertices toward the
        /// middle of the sheet.</summary>
        private static float Grade(float t01) {
            // Example: t01 of 0.5 maps to 0, 0.75 maps to 0.1 + 0.1 = 0.2, and 1 maps to 1. So the
            // middle half of the indices covers only the middle fifth of the width, and spacing at
            // the rim is 13 times wider than at the centre.
            float a = t01 * 2f - 1f;
            return 0.2f * a + 0.8f * a * a * a;
        }
    }
}
