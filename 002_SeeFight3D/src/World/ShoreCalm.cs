/*
 * Bakes a shoreline calm field from enabled mesh renderers that use the IslandFoam shader and
 * shares it two ways: as a global R8 texture with a world-to-UV scale and offset for shaders, and
 * as a byte grid that At samples on the CPU. A bake draws the foam materials top-down into a
 * render target, reads it back, runs a two-pass distance transform from the foam edge and maps
 * distance over Ramp through a smoothstep. A hidden Baker rescans every 3 s and rebakes only when
 * its renderer signature changes; BakeNow scans once for tests. Clear switches the shader flag off
 * and makes At return 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeeFight3D.World
{
    /// <summary>The ways power is allowed back inside a disk's zone of calm. The coastline is
    /// rock, and rock does not spin — every velocity a wind raises has to be standing down
    /// inside <see cref="Ramp"/> units of it. Callers ask a point, they never carry their own
    /// copy of the answer.</summary>
    public static class ShoreCalm
    {
        /// <summary>
        /// World-unit distance from the foam edge at which calm reaches 1.
        /// </summary>
        public const float Ramp = 40f;

        /// <summary>Red-channel threshold in the bake: texels below it count as the shoreline,
        /// from which the calm ramp is measured.</summary>
        private const float FoamEdge = 0.5f;

        private static readonly int TexId = Shader.PropertyToID("_SF_ShoreCalm");
        private static readonly int StId  = Shader.PropertyToID("_SF_ShoreCalmST");
        private static readonly int OnId  = Shader.PropertyToID("_SF_ShoreCalmOn");

        private const int MaxRes = 2048;
        private static byte[] _calm;
        private static int _nx, _nz;
        private static float _minX, _minZ, _cell;
        private static Material _bakeMat;
        private static Texture2D _tex;

        /// <summary>Calm at a world point: 0 at the island's break line, 1 once <see cref="Ramp"/>
        /// of sea separates them. Points outside the baked window or with no foam are 1.</summary>
        public static float At(float x, float z)
        {
            byte[] c = _calm;
            // Null means no bake yet or a cleared one, so every point counts as fully calm.
            if (c == null) return 1f;
            // Texel centres sit at minX + (i + 0.5) * cell, so subtracting 0.5 puts the left
            // sample at the integer part; with minX 0, cell 2 and x 3, fx is 1.0, which reads
            // texel 1 with zero weight on texel 2.
            float fx = (x - _minX) / _cell - 0.5f;
            float fz = (z - _minZ) / _cell - 0.5f;
            // Points more than half a texel outside the grid return 1; inside that margin the
            // indices clamp to the edge texels.
            if (fx < -0.5f || fz < -0.5f || fx > _nx - 0.5f || fz > _nz - 0.5f) return 1f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, _nx - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, _nz - 1);
            int x1 = Mathf.Min(x0 + 1, _nx - 1), z1 = Mathf.Min(z0 + 1, _nz - 1);
            float tx = Mathf.Clamp01(fx - x0), tz = Mathf.Clamp01(fz - z0);
            // Bilinear blend of the four neighbouring bytes, then scaled from 0..255 to 0..1.
            float a = Mathf.Lerp(c[z0 * _nx + x0], c[z0 * _nx + x1], tx);
            float b = Mathf.Lerp(c[z1 * _nx + x0], c[z1 * _nx + x1], tx);
            return Mathf.Lerp(a, b, tz) / 255f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            // No baker in batch mode; the hidden object survives scene loads, so one baker
            // persists.
            if (Application.isBatchMode) return;
            var go = new GameObject("ShoreCalm") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Baker>();
        }

        /// <summary>Bakes right now and returns the texel count (0 when nothing was baked) — the direct entry for tests.</summary>
        public static int BakeNow()
        {
            var foamShader = Shader.Find("SeeFight/IslandFoam");
            var list = new List<(Renderer r, int mat)>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
            {
                if (!r.enabled) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].shader == foamShader) list.Add((r, i));
            }
            Bake(list);
            return _calm != null ? _calm.Length : 0;
        }

        private static void Clear()
        {
            _calm = null;
            Shader.SetGlobalFloat(OnId, 0f);
        }

        private static void Bake(List<(Renderer r, int mat)> foam)
        {
            // An empty foam list or a missing bake material clears the field instead of keeping
            // the previous bake.
            if (foam.Count == 0) { Clear(); return; }
            if (_bakeMat == null)
            {
                _bakeMat = Resources.Load<Material>("Fx/M_ShoreCalmBake");
                if (_bakeMat == null)
                {
                    var sh = Shader.Find("Hidden/SeeFight/ShoreCalmBake");
                    if (sh != null) _bakeMat = new Material(sh);
                }
                if (_bakeMat == null) { Clear(); return; }
            }
            var b = foam[0].r.bounds;
            foreach (var fr in foam) b.Encapsulate(fr.r.bounds);
            float pad = 60f;
            float minX = b.min.x - pad, minZ = b.min.z - pad;
            float maxX = b.max.x + pad, maxZ = b.max.z + pad;
            // Cell size grows so the longer side fits in MaxRes texels but never drops below 2
            // units; foam bounds 1000 wide plus 60 padding per side give 1120 / 2048 ≈ 0.55, so
            // the cell is 2 and nx is 560.
            float cell = Mathf.Max(2f, Mathf.Max(maxX - minX, maxZ - minZ) / MaxRes);
            int nx = Mathf.CeilToInt((maxX - minX) / cell), nz = Mathf.CeilToInt((maxZ - minZ) / cell);
            // The max edges move out to whole cells so the projection and the ST vector cover
            // exactly nx by nz texels.
            maxX = minX + nx * cell; maxZ = minZ + nz * cell;
            var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(nx, nz, RenderTextureFormat.ARGB32, 0) { sRGB = false });
            var cmd = new CommandBuffer { name = "ShoreCalmBake" };
            cmd.SetRenderTarget(rt);
            // Cleared to white, so texels where no foam is drawn read red 1 and are not shoreline.
            cmd.ClearRenderTarget(false, true, Color.white);
            // Column-major view: world x stays x, world z becomes view y and view z is world y
            // minus 2000, giving a top-down camera; with near 0.1 and far 4000 it keeps heights
            // from about -2000 to 2000.
            var view = new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, -2000f, 1));
            var proj = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(minX, maxX, minZ, maxZ, 0.1f, 4000f), true);
            cmd.SetViewProjectionMatrices(view, proj);
            foreach (var fr in foam) cmd.DrawRenderer(fr.r, _bakeMat, fr.mat, 0);
            Graphics.ExecuteCommandBuffer(cmd);
            cmd.Release();
            var small = new Texture2D(nx, nz, TextureFormat.RGBA32, false, true);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            small.ReadPixels(new Rect(0, 0, nx, nz), 0, 0, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // GetPixels32 returns rows bottom-up, so index j * nx + i is texel i of row j, the
            // layout At reads.
            var px = small.GetPixels32();
            UnityEngine.Object.Destroy(small);
            int n = nx * nz;
            var d = new float[n];
            // Seeds the transform: shoreline texels start at 0 and all others at 1e9, meaning not
            // yet reached.
            for (int i = 0; i < n; i++) d[i] = px[i].r / 255f < FoamEdge ? 0f : 1e9f;
            // Forward pass relaxes each texel from its left neighbour and its three previous-row
            // neighbours, with chamfer costs of 1 and 1.4142 texels.
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    int k = j * nx + i;
                    float v = d[k];
                    if (i > 0) v = Mathf.Min(v, d[k - 1] + 1f);
                    if (j > 0) { v = Mathf.Min(v, d[k - nx] + 1f); if (i > 0) v = Mathf.Min(v, d[k - nx - 1] + 1.4142f); if (i < nx - 1) v = Mathf.Min(v, d[k - nx + 1] + 1.4142f); }
                    d[k] = v;
                }
            // Backward pass does the same from the right and next row; together the passes
            // approximate the Euclidean distance in texels to the nearest shoreline texel.
            for (int j = nz - 1; j >= 0; j--)
                for (int i = nx - 1; i >= 0; i--)
                {
                    int k = j * nx + i;
                    float v = d[k];
                    if (i < nx - 1) v = Mathf.Min(v, d[k + 1] + 1f);
                    if (j < nz - 1) { v = Mathf.Min(v, d[k + nx] + 1f); if (i < nx - 1) v = Mathf.Min(v, d[k + nx + 1] + 1.4142f); if (i > 0) v = Mathf.Min(v, d[k + nx - 1] + 1.4142f); }
                    d[k] = v;
                }
            var calm = new byte[n];
            for (int i = 0; i < n; i++)
            {
                // Texel distance times cell gives world units, which are divided by Ramp and
                // smoothstepped: 10 texels at cell 2 is 20 units, so t is 0.5, smoothstep gives
                // 0.5 and the byte is 128. With no shoreline at all, 1e9 clamps to 255.
                float t = Mathf.Clamp01(d[i] * cell / Ramp);
                calm[i] = (byte)Mathf.RoundToInt(t * t * (3f - 2f * t) * 255f);
            }
            // The texture is recreated only when the grid size changes; otherwise it is rewritten
            // in place.
            if (_tex == null || _tex.width != nx || _tex.height != nz)
            {
                if (_tex != null) UnityEngine.Object.Destroy(_tex);
                _tex = new Texture2D(nx, nz, TextureFormat.R8, false, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ShoreCalm" };
            }
            _tex.SetPixelData(calm, 0);
            _tex.Apply(false);
            float W = nx * cell, Wz = nz * cell;
            Shader.SetGlobalTexture(TexId, _tex);
            // Scale and offset map world x and z to UV, for example u = (x - minX) / W.
            Shader.SetGlobalVector(StId, new Vector4(1f / W, 1f / Wz, -minX / W, -minZ / Wz));
            Shader.SetGlobalFloat(OnId, 1f);
            _minX = minX; _minZ = minZ; _cell = cell; _nx = nx; _nz = nz;
            _calm = calm;
        }

        private sealed class Baker : MonoBehaviour
        {
            private float _next;
            private long _sig = -1;
            private Shader _foam;

            private void Update()
            {
                // Rescans at most every 3 s of unscaled time; the shader lookup is retried until
                // IslandFoam is found.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 3f;
                if (_foam == null) _foam = Shader.Find("SeeFight/IslandFoam");
                if (_foam == null) return;
                var foam = new List<(Renderer r, int mat)>();
                long sig = 17;
                foreach (var r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
                {
                    if (!r.enabled) continue;
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null || mats[i].shader != _foam) continue;
                        foam.Add((r, i));
                        var c = r.bounds.center;
                        // The signature mixes each foam slot's renderer hash with its rounded
                        // bounds-centre x and z, so adding or removing renderers, or moving one
                        // about a unit, changes it. _sig starts at -1 so the first scan bakes,
                        // even an empty one that only clears.
                        sig = sig * 31 + r.GetHashCode() * 7 + Mathf.RoundToInt(c.x) * 13 + Mathf.RoundToInt(c.z);
                    }
                }
                // An unchanged signature skips the readback and the distance transform.
                if (sig == _sig) return;
                _sig = sig;
                Bake(foam);
            }
        }
    }
}
