// Stand-in for the Unity engine: UnityEngine.Rendering and the Universal Render Pipeline's types, as data holders (no pipeline draws).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public struct ScriptableRenderContext { }

    /// Reads back what a render texture holds: nothing is drawn, so the bytes are its clear colour; the callback runs on the next frame.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            int w = Math.Max(1, src != null ? src.width : 1), h = Math.Max(1, src != null ? src.height : 1);
            Color32 fill = src is RenderTexture rt ? (Color32)rt.m_Fill : default;
            int bpp = dstFormat == TextureFormat.RGB24 ? 3 : dstFormat == TextureFormat.R8 || dstFormat == TextureFormat.Alpha8 ? 1 : 4;
            var bytes = new byte[w * h * bpp];
            for (int i = 0; i < bytes.Length; i += bpp)
                for (int k = 0; k < bpp; k++) bytes[i + k] = bpp == 1 ? (dstFormat == TextureFormat.Alpha8 ? fill.a : fill.r) : k == 0 ? fill.r : k == 1 ? fill.g : k == 2 ? fill.b : fill.a;
            var req = new AsyncGPUReadbackRequest(bytes, w, h);
            if (callback != null) UnityStandIn.Player.Post(() => callback(req));
            return req;
        }
        /// <summary>
        /// This does nothing here, while Unity blocks until every pending request completes. The
        /// callbacks still wait for the next frame.
        /// </summary>
        public static void WaitAllRequests() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;
        internal AsyncGPUReadbackRequest(byte[] data, int width, int height) { _data = data; this.width = width; this.height = height; }
        /// <summary>
        /// This is always true here, even before the callback has run, while in Unity it stays
        /// false until the GPU data is back.
        /// </summary>
        public bool done => true;
        public bool hasError => _data == null;
        public int width { get; }
        public int height { get; }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(_data).ToArray());
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub raises these events, while Unity raises them before and after each
        /// camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// No pipeline asset is loaded in the stand-in.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    /// Records nothing that can be drawn; clearing a render target gives it the clear colour, which a later ReadPixels returns.
    public sealed class CommandBuffer : IDisposable
    {
        readonly List<Action> _steps = new List<Action>();
        RenderTexture _target;
        public string name { get; set; }
        public void SetRenderTarget(RenderTexture rt) => _steps.Add(() => _target = rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
            => _steps.Add(() => { if (clearColor && _target != null) _target.m_Fill = backgroundColor; });
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        internal void Execute() { foreach (var s in _steps) s(); }
        public void Clear() => _steps.Clear();
        public void Release() => _steps.Clear();
        public void Dispose() => Release();
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored here, while in Unity it sets the overrideState of each
        /// parameter of the new component.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = ScriptableObject.CreateInstance<T>();
            c.active = true;
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public T value { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    /// <summary>
    /// Here min and max are ignored and the value is kept as given, while Unity clamps it into that
    /// range.
    /// </summary>
    public class ClampedFloatParameter : FloatParameter { public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { } }
    /// <summary>
    /// Here min is ignored, while Unity keeps the value from going below it.
    /// </summary>
    public class MinFloatParameter : FloatParameter { public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CopyDepthMode { AfterOpaques = 0, AfterTransparents = 1, ForcePrepass = 2 }
    public enum Downsampling { None = 0, _2xBilinear = 1, _4xBox = 2, _4xBilinear = 3 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
    }

    public abstract class ScriptableRendererData : ScriptableObject { }

    public class UniversalRendererData : ScriptableRendererData
    {
        public CopyDepthMode copyDepthMode { get; set; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }
}

namespace Unity.Collections
{
    /// Only what a GPU readback hands back: an array of values.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] _items;
        public NativeArray(T[] array) { _items = array; }
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        /// <summary>
        /// This frees nothing here, while a Unity NativeArray releases its native memory and can't
        /// be used afterwards.
        /// </summary>
        public void Dispose() { }
    }
}
