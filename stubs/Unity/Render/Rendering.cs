// Stand-in for the Unity engine: Camera (with the projection maths callers read), Light and the render settings, as data holders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Camera, light and settings types keep their values and draw nothing; the camera works out
    /// its matrices and point conversions from its own fields and transform rather than from a
    /// renderer, and the calls that would act on GPU data are empty.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(rect.width * (targetTexture != null ? targetTexture.width : Screen.width)));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(rect.height * (targetTexture != null ? targetTexture.height : Screen.height)));
        public Rect pixelRect => new Rect(rect.x * (targetTexture != null ? targetTexture.width : Screen.width), rect.y * (targetTexture != null ? targetTexture.height : Screen.height), pixelWidth, pixelHeight);
        float _aspect = -1f;
        public float aspect { get => _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight; set => _aspect = value; }

        /// <summary>
        /// Once a view, projection or culling matrix is assigned, it stays in use for the rest of
        /// the camera's life, because this stub offers no way back to the computed one; Unity
        /// offers ResetWorldToCameraMatrix, ResetProjectionMatrix and ResetCullingMatrix for that.
        /// </summary>
        bool _customView, _customProj, _customCull;
        Matrix4x4 _view, _proj, _cull;
        /// Unity's view matrix: the camera's inverse transform without scale, with z flipped (view space looks down -z).
        public Matrix4x4 worldToCameraMatrix
        {
            get => _customView ? _view : Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set { _view = value; _customView = true; }
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_customProj) return _proj;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set { _proj = value; _customProj = true; }
        }
        public Matrix4x4 cullingMatrix { get => _customCull ? _cull : projectionMatrix * worldToCameraMatrix; set { _cull = value; _customCull = true; } }

        /// The projection with its near plane replaced by the given camera-space plane (Lengyel's oblique clipping).
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            var p = projectionMatrix;
            var q = p.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            var c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            p[2] = c.x - p[3]; p[6] = c.y - p[7]; p[10] = c.z - p[11]; p[14] = c.w - p[15];
            return p;
        }

        // ---- points: the camera looks down its transform's +z; viewport (0,0) is bottom left ----
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x, y;
            if (orthographic) { x = local.x / (orthographicSize * aspect); y = local.y / orthographicSize; }
            else { float d = local.z * TanHalf; x = local.x / (d * aspect); y = local.y / d; }
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f, z = position.z;
            Vector3 local = orthographic
                ? new Vector3(x * orthographicSize * aspect, y * orthographicSize, z)
                : new Vector3(x * TanHalf * aspect * z, y * TanHalf * z, z);
            return transform.position + transform.rotation * local;
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : (origin - transform.position).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// Copies the settings and, as Unity does, the transform's position and rotation.
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; rect = other.rect; _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// Nothing is drawn in the stand-in.
        public void Render() { }

        public static Camera main
        {
            get
            {
                foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count;
        public static int GetAllCameras(Camera[] cameras)
        {
            var l = Live();
            int n = Math.Min(l.Count, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = l[i];
            return n;
        }
        static List<Camera> Live()
        {
            var l = new List<Camera>();
            foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c != null && c.isActiveAndEnabled) l.Add(c);
            return l;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Unity recomputes ambient probe and reflection data from the current environment settings
        /// here; this stub does nothing, so changed RenderSettings have no derived lighting to
        /// refresh.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Unity copies source into dest on the GPU; this stub leaves dest untouched.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) => buffer?.Execute();
    }

    public static class GL
    {
        /// The stand-in keeps OpenGL conventions, where the GPU matrix is the projection as given.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
