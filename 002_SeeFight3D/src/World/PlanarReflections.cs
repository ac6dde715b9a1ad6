/*
 * Renders a mirrored copy of the current view camera into an offscreen texture and publishes that
 * texture, an on-flag and a strength as global shader values. Boot creates one persistent instance
 * after the first scene load, unless the game runs in batch mode or gets "--no-reflections". Each
 * LateUpdate picks the view camera and turns the pass off when that camera is too low or looks
 * down too steeply. It then occasionally rescans renderers onto the water layer and calls Ensure
 * to sync the texture and the reflection camera. Only after that does it set the mirror view,
 * projection and culling matrices.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace SeeFight3D.World
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order, so it
    /// sees camera poses they have already moved.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class PlanarReflections : MonoBehaviour
    {
        public static PlanarReflections Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.isBatchMode || Instance != null)
            {
                return;
            }

            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--no-reflections") >= 0)
            {
                return; // escape hatch: skip the offscreen pass
            }

            var go = new GameObject("PlanarReflections");
            DontDestroyOnLoad(go);
            var pr = go.AddComponent<PlanarReflections>();
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--reflections-all") >= 0)
            {
                // With 1, forward.y can never drop below -1, so pitch never turns reflections off.
                pr.maxDownDot = 1f; // reflect from any angle (debug / proof shots)
            }
        }

        private void Awake()
        {
            Instance = this;
            // Each scene load resets the budget to three layer scans, with the first one half a
            // second later in unscaled time.
            SceneManager.sceneLoaded += (_, _) =>
            {
                _scansLeft = 3;
                _layerScan = Time.unscaledTime + 0.5f;
            };
        }

        /// <summary>
        /// Fraction of the view camera's pixel size used for the texture; Ensure clamps each side
        /// to at least 64 pixels.
        /// </summary>
        [Range(0.25f, 1f)]
        public float resolutionScale = 0.5f;

        /// <summary>
        /// The clip plane sits at waterY + clipOffset, so the default of -0.1 places it just below
        /// waterY.
        /// </summary>
        [Tooltip("Lifts the clip plane so the swell does not cut the hulls' reflections.")]
        public float clipOffset = -0.1f;

        [Range(0f, 1.5f)]
        public float strength = 0.85f;

        /// <summary>
        /// Compared against -forward.y: with 0.6, reflections turn off once forward.y falls below
        /// -0.6.
        /// </summary>
        [Tooltip("Reflections only while the camera looks down less steeply than this (sin of pitch; 0.6 = 37 deg).")]
        [Range(0f, 1f)]
        public float maxDownDot = 0.6f;

        private const string WaterShader = "SeeFight3D/Stylized Water";
        private const int WaterLayer = 4; // reserved "Water": excluded from the reflection
        /// <summary>
        /// Remaining layer rescans. Because _layerScan starts at 0, the first scan runs on the
        /// first active frame.
        /// </summary>
        private int _scansLeft = 3;

        private Camera _cam;
        private RenderTexture _rt;
        private float _layerScan;
        private bool _logged;
        private static readonly int TexId = Shader.PropertyToID("_PlanarReflectionTex");
        private static readonly int OnId = Shader.PropertyToID("_PlanarReflectionOn");
        private static readonly int StrengthId = Shader.PropertyToID("_PlanarReflectionStrength");

        /// <summary>
        /// World height of the mirror plane. It defaults to 0 and nothing in this class assigns it.
        /// </summary>
        public float waterY;

        /// <summary>
        /// Clears the flag so shaders treat reflections as off, and stops the reflection camera
        /// from rendering.
        /// </summary>
        private void OnDisable()
        {
            Shader.SetGlobalFloat(OnId, 0f);
            if (_cam != null)
            {
                _cam.enabled = false;
            }
        }

        /// <summary>
        /// Frees the texture and the reflection camera's object, which Ensure created as a child of
        /// this object.
        /// </summary>
        private void OnDestroy()
        {
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }

            if (_cam != null)
            {
                Destroy(_cam.gameObject);
            }
        }

        private void LateUpdate()
        {
            Camera main = ViewCamera();
            // With no usable view camera, the flag is cleared and the reflection camera is stopped
            // so it renders nothing.
            if (main == null || !main.isActiveAndEnabled)
            {
                Shader.SetGlobalFloat(OnId, 0f);
                if (_cam != null)
                {
                    _cam.enabled = false;
                }

                return;
            }

            // Reflections only while the camera is above the water and not looking
            // down too steeply.
            if (main.transform.position.y < waterY + 0.75f || main.transform.forward.y < -maxDownDot)
            {
                // This branch is taken, for example, with waterY 0 and the camera at y 0.5, or
                // with maxDownDot 0.6 and forward.y at -0.7.
                Shader.SetGlobalFloat(OnId, 0f);
                if (_cam != null)
                {
                    _cam.enabled = false;
                }

                return;
            }

            // Scans run at most three times per budget, at least 3 seconds of unscaled time apart.
            // They run only on frames that get this far.
            if (_scansLeft > 0 && Time.unscaledTime >= _layerScan)
            {
                _scansLeft--;
                _layerScan = Time.unscaledTime + 3f; // rescan for renderers that appear later
                WaterToWaterLayer();
            }

            Ensure(main);
            // The plane (0, 1, 0, -waterY) is y = waterY. With waterY 0, a camera at y 10 maps to
            // y -10.
            Matrix4x4 refl = ReflectionMatrix(new Vector4(0f, 1f, 0f, -waterY));
            _cam.worldToCameraMatrix = main.worldToCameraMatrix * refl;
            // The transform gets the mirrored position and the unmirrored rotation. The view
            // actually used comes from the worldToCameraMatrix set explicitly above.
            Vector3 pos = refl.MultiplyPoint(main.transform.position);
            _cam.transform.position = pos;
            _cam.transform.rotation = main.transform.rotation;
            // The water plane, moved by clipOffset and expressed in reflection-camera space, is
            // the form CalculateObliqueMatrix expects for its near plane.
            Vector4 clip = CameraSpacePlane(_cam.worldToCameraMatrix, new Vector3(0f, waterY + clipOffset, 0f), Vector3.up);
            // Oblique clipping only when the view looks down far enough.
            Matrix4x4 proj = main.transform.forward.y < -0.12f
                ? main.CalculateObliqueMatrix(clip)
                : main.projectionMatrix;
            // With forward.y at -0.12 or above, the ordinary projection is used, so nothing below
            // the clip plane is cut at near-level views.
            _cam.projectionMatrix = proj;
            // Culling uses the main camera's non-oblique projection, so the oblique near plane
            // does not change which objects are culled.
            _cam.cullingMatrix = main.projectionMatrix * _cam.worldToCameraMatrix;
            _cam.enabled = true;
            if (!_logged)
            {
                _logged = true;
                // Printed once per instance, on the first frame that reaches this point.
                Debug.Log(string.Format("[SeeFight3D] PlanarReflections on: {0}x{1}, mask {2}", _rt.width, _rt.height, _cam.cullingMask));
            }

            Shader.SetGlobalTexture(TexId, _rt);
            Shader.SetGlobalFloat(OnId, 1f);
            Shader.SetGlobalFloat(StrengthId, strength);
        }

        // The active on-screen camera with the highest depth (cameras rendering into a
        // texture are skipped); falls back to Camera.main.
        private Camera ViewCamera()
        {
            Camera found = null;
            for (int i = 0; i < Camera.allCamerasCount; i++)
            {
                Camera c = Camera.allCameras[i];
                // Skips the reflection camera itself, any camera rendering to a texture and
                // inactive cameras. On equal depth, the earlier camera in the list wins.
                if (c == _cam || c.targetTexture != null || !c.isActiveAndEnabled)
                {
                    continue;
                }

                if (found == null || c.depth > found.depth)
                {
                    found = c;
                }
            }

            // Camera.main may also be null; LateUpdate handles that case.
            return found != null ? found : Camera.main;
        }

        private void Ensure(Camera main)
        {
            // For example, 1920x1080 at scale 0.5 gives 960x540, while a 100-pixel-wide view at
            // 0.5 is raised to 64.
            int w = Mathf.Max(64, (int)(main.pixelWidth * resolutionScale));
            int h = Mathf.Max(64, (int)(main.pixelHeight * resolutionScale));
            // The texture is recreated only when the size changes. The old one is released and
            // destroyed first, and an existing camera is pointed at the new one.
            if (_rt == null || _rt.width != w || _rt.height != h)
            {
                if (_rt != null)
                {
                    _rt.Release();
                    Destroy(_rt);
                }

                // 24-bit depth buffer, no mipmaps and no MSAA.
                _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "PlanarReflection", useMipMap = false, antiAliasing = 1 };
                _rt.Create();
                if (_cam != null)
                {
                    _cam.targetTexture = _rt;
                }
            }

            if (_cam == null)
            {
                var go = new GameObject("ReflectionCamera") { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(transform, false);
                _cam = go.AddComponent<Camera>();
                _cam.targetTexture = _rt;
                // Disables shadows, post-processing, the color and depth texture requests, and
                // anti-aliasing for this camera only.
                UniversalAdditionalCameraData u = _cam.GetUniversalAdditionalCameraData();
                u.renderShadows = false;
                u.renderPostProcessing = false;
                u.requiresColorOption = CameraOverrideOption.Off;
                u.requiresDepthOption = CameraOverrideOption.Off;
                u.antialiasing = AntialiasingMode.None;
            }

            // Copying every frame picks up changes to the main camera's field of view, clip
            // distances and similar settings before the overrides below.
            _cam.CopyFrom(main);
            _cam.targetTexture = _rt; // CopyFrom overwrites the target: keep our own buffer
            // Placed 10 below the main camera's depth so it is ordered ahead of the main camera.
            _cam.depth = main.depth - 10f;
            _cam.clearFlags = CameraClearFlags.Color;
            // Clears to transparent black, so pixels with nothing reflected have alpha 0.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.useOcclusionCulling = false;
            _cam.cullingMask = main.cullingMask & ~((1 << 30) | (1 << 5) | (1 << WaterLayer) | (1 << 1)); // no layer 30, UI, water or TransparentFX
        }

        // Move every renderer of our own water shader to the water layer.
        private static void WaterToWaterLayer()
        {
            // Checks only each renderer's sharedMaterial, so a water material in any later
            // material slot is not detected.
            Renderer[] all = FindObjectsByType<Renderer>();
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r.gameObject.layer == WaterLayer)
                {
                    continue;
                }

                Material m = r.sharedMaterial;
                if (m != null && m.shader != null && m.shader.name == WaterShader)
                {
                    r.gameObject.layer = WaterLayer; // protected from now on
                }
            }
        }

        /// <summary>
        /// Builds the reflection across the plane n·x + w = 0, mapping x to x - 2(n·x + w)n. This
        /// assumes the normal (x, y, z) has unit length.
        /// </summary>
        private static Matrix4x4 ReflectionMatrix(Vector4 p)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = 1f - 2f * p.x * p.x; m.m01 = -2f * p.x * p.y; m.m02 = -2f * p.x * p.z; m.m03 = -2f * p.w * p.x;
            m.m10 = -2f * p.y * p.x; m.m11 = 1f - 2f * p.y * p.y; m.m12 = -2f * p.y * p.z; m.m13 = -2f * p.w * p.y;
            m.m20 = -2f * p.z * p.x; m.m21 = -2f * p.z * p.y; m.m22 = 1f - 2f * p.z * p.z; m.m23 = -2f * p.w * p.z;
            return m;
        }

        /// <summary>
        /// Returns the plane as (normal, -dot(point, normal)) in camera space. The normal is
        /// renormalized after the transform.
        /// </summary>
        private static Vector4 CameraSpacePlane(Matrix4x4 worldToCamera, Vector3 pos, Vector3 normal)
        {
            Vector3 cp = worldToCamera.MultiplyPoint(pos);
            Vector3 cn = worldToCamera.MultiplyVector(normal).normalized;
            return new Vector4(cn.x, cn.y, cn.z, -Vector3.Dot(cp, cn));
        }
    }
}
