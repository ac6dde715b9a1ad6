/*
 * Exposes persisted player preferences as static properties, each read in turn from a command-line
 * override, then the in-memory cache, then SettingsStore with a built-in default. Every setter
 * writes through SettingsStore and then calls Save, which clears the cache, persists, pushes the
 * values into Unity's display, quality, shader and UI-scale state (not in batch mode) and raises
 * Changed. The key arrays group the bare ids by section so callers can reset a section and
 * DeclaredKeys can list them. ApplyUiScale rescales screen-space canvases from each scaler's
 * first-seen reference resolution, and SetDisplay picks windowed, borderless or exclusive
 * fullscreen from the requested size.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

namespace SeeFight3D.UI.Settings
{
    public static class GameSettings
    {
        /// <summary>
        /// Every id is stored under this prefix, so the id "sfxVol" is read and written as P +
        /// "sfxVol"; the key arrays and accessors use the bare ids.
        /// </summary>
        const string P = "SeeFight3D.Set.";
        /// <summary>
        /// Holds values already fetched from the store, with bools kept as 0/1 floats; it is
        /// cleared on every write, reset and reload so the next read goes back to the store.
        /// Command-line overrides never enter it.
        /// </summary>
        static readonly Dictionary<string, float> Cache = new Dictionary<string, float>();
        /// <summary>
        /// These four arrays contain the only ids that DeclaredKeys reports; displayW and displayH,
        /// written by the display properties, are in none of them.
        /// </summary>
        public static readonly string[] GraphicsKeys = { "minFx","fpsLimitOn","fpsLimit","vsync","uiScale","renderScale","smoothCam","reflections",
            "hideOwnPlate","hideOtherPlates","hideOwnShip","creatureAnim","attackFx","fog","waterAnim","trails","birds","ambient" };
        public static readonly string[] SoundKeys = { "sfxOn","musicOn","sfxVol","musicVol","ambVol","muteBg" };
        public static readonly string[] GeneralKeys = { "dmgNumbers","tooltips","hitDir","quitOnLeave","playIntro" };
        public static readonly string[] ControlKeys = { "dblAttack","edgeScroll" };

        // General
        public static bool ShowDamageNumbers { get => B("dmgNumbers", true); set => SetB("dmgNumbers", value); }
        /// <summary>
        /// Raised after each setter write, ResetAll and ReloadFromStore, and only after Apply has
        /// already run outside batch mode.
        /// </summary>
        public static event Action Changed;
        public static bool ShowTooltips { get => B("tooltips", true); set => SetB("tooltips", value); }
        public static bool ShowHitDirection { get => B("hitDir", true); set => SetB("hitDir", value); }
        public static bool QuitOnLeave { get => B("quitOnLeave", false); set => SetB("quitOnLeave", value); }
        public static bool PlayIntro { get => B("playIntro", true); set => SetB("playIntro", value); }
        // Controls
        public static bool DoubleClickAttack { get => B("dblAttack", true); set => SetB("dblAttack", value); }
        public static bool EdgeScroll { get => B("edgeScroll", false); set => SetB("edgeScroll", value); }
        // Sounds
        public static bool EffectsOn { get => B("sfxOn", true); set => SetB("sfxOn", value); }
        public static bool MusicOn { get => B("musicOn", true); set => SetB("musicOn", value); }
        public static float EffectsVolume { get => F("sfxVol", 1f); set => SetF("sfxVol", value); }
        public static float MusicVolume { get => F("musicVol", 1f); set => SetF("musicVol", value); }
        public static float AmbienceVolume { get => F("ambVol", 1f); set => SetF("ambVol", value); }
        public static bool MuteInBackground { get => B("muteBg", false); set => SetB("muteBg", value); }

        // Effective gains (0..1 each; off = 0)
        public static float AmbienceGain => EffectsGain * Mathf.Clamp01(AmbienceVolume);
        public static float EffectsGain => EffectsOn ? Mathf.Clamp01(EffectsVolume) : 0f;
        public static float MusicGain => MusicOn ? Mathf.Clamp01(MusicVolume) : 0f;
        // Graphics
        public static bool FpsLimitOn { get => B("fpsLimitOn", Phone); set => SetB("fpsLimitOn", value); }
        /// <summary>
        /// The stored float is rounded, then clamped to 30..360, so a stored 29.6 reads as 30; the
        /// setter stores whatever it is given unclamped.
        /// </summary>
        public static int FpsLimit { get => Mathf.Clamp(Mathf.RoundToInt(F("fpsLimit", Phone ? 30f : 140f)), 30, 360); set => SetF("fpsLimit", value); }
        public static bool VSync { get => B("vsync", true); set => SetB("vsync", value); }
        /// <summary>
        /// The default is 1.25 while MobileControls.Active is true, and any stored value is clamped
        /// to 0.75..1.35 on read.
        /// </summary>
        public static float UiScale { get => Mathf.Clamp(F("uiScale", MobileControls.Active ? 1.25f : 1f), 0.75f, 1.35f); set => SetF("uiScale", value); }
        public static bool Phone => Application.isMobilePlatform;
        /// <summary>
        /// Clamped to 0.5..1 on read, with 0.7 as the phone default.
        /// </summary>
        public static float RenderScale { get => Mathf.Clamp(F("renderScale", Phone ? 0.7f : 1f), 0.5f, 1f); set => SetF("renderScale", value); }
        public static bool SmoothCamera { get => B("smoothCam", true); set => SetB("smoothCam", value); }
        public static bool Reflections { get => B("reflections", !Phone); set => SetB("reflections", value); }
        public static bool HideOwnPlate { get => B("hideOwnPlate", false); set => SetB("hideOwnPlate", value); }
        public static bool HideOtherPlates { get => B("hideOtherPlates", false); set => SetB("hideOtherPlates", value); }
        public static bool HideOwnShip { get => B("hideOwnShip", false); set => SetB("hideOwnShip", value); }
        public static bool CreatureAnimation { get => B("creatureAnim", true); set => SetB("creatureAnim", value); }
        public static bool AttackEffects { get => B("attackFx", true); set => SetB("attackFx", value); }
        public static bool MinimalEffects { get => B("minFx", false); set => SetB("minFx", value); }
        // Troubleshooting switches
        public static bool FogOfWar { get => B("fog", true); set => SetB("fog", value); }
        public static bool AnimatedWater { get => B("waterAnim", true); set => SetB("waterAnim", value); }
        public static bool ShipTrails { get => B("trails", true); set => SetB("trails", value); }
        public static bool Birds { get => B("birds", true); set => SetB("birds", value); }
        public static bool AmbientEffects { get => B("ambient", true); set => SetB("ambient", value); }

        // ---- launch overrides: "--setting key=value" on the command line wins over the stored value
        static Dictionary<string, float> _overrides;
        /// <summary>
        /// Parses the command line lazily on the first lookup and keeps the result for the process.
        /// A pair such as "--setting vsync=0" is kept only if the value splits into exactly one key
        /// and one invariant-culture number; otherwise the pair is skipped. A repeated key keeps
        /// its last value.
        /// </summary>
        static bool Overridden(string k, out float v)
        {
            if (_overrides == null)
            {
                _overrides = new Dictionary<string, float>();
                var args = Environment.GetCommandLineArgs();
                // Stopping at i + 1 means a trailing "--setting" with no value after it is
                // ignored.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--setting")
                    {
                        var kv = args[i + 1].Split('=');
                        if (kv.Length == 2 && float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float f)) _overrides[kv[0]] = f;
                    }
            }
            return _overrides.TryGetValue(k, out v);
        }
        /// <summary>
        /// An override beats the store, and for bools any value above 0.5 counts as true. While an
        /// override exists, writes through the setter still reach the store but the getter keeps
        /// returning the override.
        /// </summary>
        static bool B(string k, bool d)
        {
            if (Overridden(k, out float o)) return o > 0.5f;
            if (!Cache.TryGetValue(k, out var v)) { v = SettingsStore.GetInt(P + k, d ? 1 : 0); Cache[k] = v; }
            return v > 0.5f;
        }
        static void SetB(string k, bool v) { SettingsStore.SetInt(P + k, v ? 1 : 0); Save(); }
        /// <summary>
        /// Returns the raw stored or overridden float with no range check; the clamping is done by
        /// callers such as FpsLimit and UiScale.
        /// </summary>
        static float F(string k, float d)
        {
            if (Overridden(k, out float o)) return o;
            if (!Cache.TryGetValue(k, out var v)) { v = SettingsStore.GetFloat(P + k, d); Cache[k] = v; }
            return v;
        }
        static void SetF(string k, float v) { SettingsStore.SetFloat(P + k, v); Save(); }

        /// <summary>
        /// The cache is cleared first so Apply and Changed handlers read the freshly written values
        /// instead of stale cached ones.
        /// </summary>
        static void Save()
        {
            Cache.Clear();
            SettingsStore.Save();
            if (!Application.isBatchMode) Apply();               // headless runs must not touch the display/quality
            Changed?.Invoke();
        }
        // forget the stored values of the given keys so their defaults apply again
        public static void ResetAll(IEnumerable<string> keys)
        {
            // Deleting a key makes its getter fall back to its default on the next read, because
            // Save also clears the cache.
            foreach (var k in keys) SettingsStore.DeleteKey(P + k);
            Save();
        }
        // every stored key with the type it's written as
        public static IEnumerable<(string key, char type)> DeclaredKeys()
        {
            // these ids are stored as floats, everything else is an int
            var floats = new HashSet<string>{"fpsLimit", "uiScale", "sfxVol", "musicVol", "ambVol" };
            // The type letter matches how the setters write: the listed volume, fps and scale ids
            // go through SetFloat, giving ('SeeFight3D.Set.sfxVol', 'f'), and every other id goes
            // through SetInt as 0/1.
            foreach (var arr in new[] { GeneralKeys, ControlKeys, SoundKeys, GraphicsKeys })
                foreach (var k in arr) yield return (P + k, floats.Contains(k) ? 'f' : 'i');
        }
        // the store was reloaded — re-apply the values and say so
        public static void ReloadFromStore()
        {
            Cache.Clear();
            if (!Application.isBatchMode) { Apply(); ApplyUiScale(); }
            Changed?.Invoke();
        }

        /// <summary>
        /// The guard makes calls in batch mode harmless. Otherwise it pushes vsync, the frame cap,
        /// water and foam shader globals, ocean flatness, the reflection component, the
        /// render-pipeline settings and the UI scale.
        /// </summary>
        public static void Apply()
        {
            if (Application.isBatchMode) return;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // -1 sets no explicit frame cap when the limit is switched off.
            Application.targetFrameRate = FpsLimitOn ? FpsLimit : -1;
            // still water = calm the motion waves
            Shader.SetGlobalFloat("_SF_WaterStill", AnimatedWater ? 0f : 1f);
            Shader.SetGlobalFloat("_SF_NoFoam", MinimalEffects ? 1f : 0f);     // minimal effects = no foam
            OceanWaves.Flat = MinimalEffects && !Application.isBatchMode;
            // The instance is checked because a scene may have no planar reflection component.
            if (PlanarReflections.Instance != null) PlanarReflections.Instance.enabled = Reflections;
            ApplyRendering();
            ApplyUiScale();
        }
        /// <summary>
        /// Ensures the phone summary below is logged only once per process, although ApplyRendering
        /// runs on every settings change.
        /// </summary>
        static bool _phoneLogged;
        /// Graphics that need the shared URP asset or a Unity API: phone resolution and anti-aliasing.
        public static void ApplyRendering()
        {
            if (Application.isBatchMode || Application.isEditor) return;      // tests keep full resolution; never touch the editor's own pipeline asset
            // The cast gives null when the active pipeline is not URP; the asset changes are then
            // skipped, but the phone-only block below still runs.
            var rp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (rp != null)
            {
                rp.renderScale = RenderScale;
                // Taking Mathf.Min keeps the shorter distance: 100 becomes 70, while 50 stays 50,
                // and repeated calls never shrink it further.
                if (Phone)                                  // phones: no MSAA, shorter shadow distance
                { rp.msaaSampleCount = 1; rp.shadowDistance = Mathf.Min(rp.shadowDistance, 70f); }   // don't overrule a shorter one
            }
            if (Phone)                                      // phone-only: screen kept on, lower LOD bias
            {
                Screen.sleepTimeout = SleepTimeout.NeverSleep;
                // Capped the same way, so repeated Apply calls leave a bias of 0.8 or lower
                // unchanged instead of lowering it again.
                QualitySettings.lodBias = Mathf.Min(QualitySettings.lodBias, 0.8f);
                if (!_phoneLogged) { _phoneLogged = true; Debug.Log($"[SeeFight3D] Phone: 3D at {RenderScale*100:0} % of {Screen.width}x{Screen.height}, " + (FpsLimitOn ? FpsLimit + " fps cap" : "no fps cap") + ", reflections " + (Reflections ? "on" : "off") + ", screen kept on"); }
            }
        }

        // Display mode: the stored window resolution and whether it is fullscreen.
        public static int DisplayW { get => Mathf.RoundToInt(F("displayW", 0f)); private set => SetF("displayW", value); }
        /// <summary>
        /// Stored as floats and rounded on read; 0 means use the native resolution.
        /// </summary>
        public static int DisplayH { get => Mathf.RoundToInt(F("displayH", 0f)); private set => SetF("displayH", value); }
        /// <summary>
        /// Stores the requested size, floored at 0, and then resolves it. On a 1920x1080 system,
        /// 1280x720 fullscreen gives exclusive fullscreen, 0x0 fullscreen gives 1920x1080 in a
        /// fullscreen window, and any non-fullscreen request gives a window.
        /// </summary>
        public static void SetDisplay(int w, int h, bool fullscreen)
        {
            DisplayW = Mathf.Max(0, w); DisplayH = Mathf.Max(0, h);
            // 0,0 = native; 0,0 must never reach the native call, or the window collapses
            var sys = Screen.currentResolution;
            // Takes the larger of the current resolution and the main display's system size in
            // each axis.
            int sysW = Mathf.Max(sys.width, UnityEngine.Display.main.systemWidth), sysH = Mathf.Max(sys.height, UnityEngine.Display.main.systemHeight);
            // The && binds before ||, so a size at or above the system size in both axes counts as
            // native-sized.
            bool nativeish = w <= 0 || h <= 0 || w >= sysW && h >= sysH;     // a native-sized box uses a fullscreen window, not exclusive mode
            if (w <= 0 || h <= 0) { w = sysW; h = sysH; }
            var mode = !fullscreen ? FullScreenMode.Windowed : nativeish ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen;
            Screen.SetResolution(w, h, mode);
        }
        /// <summary>
        /// If no size is stored, entering fullscreen passes 0 to get native, while leaving passes
        /// the current screen size. SetDisplay then stores that size, so later calls reuse it.
        /// </summary>
        public static void SetFullscreen(bool on) => SetDisplay(DisplayW > 0 ? DisplayW : (on ? 0 : Screen.width),
                                                               DisplayH > 0 ? DisplayH : (on ? 0 : Screen.height), on);   // keep a stored size if there is one, else native
        /// <summary>
        /// Destroyed scalers stay as keys until the pruning step in ApplyUiScale removes them.
        /// </summary>
        readonly static Dictionary<CanvasScaler, Vector2> BaseRef = new Dictionary<CanvasScaler, Vector2>();          // each scaler's own design reference, captured once: re-applying must scale from the same reference, never rescale an already scaled one
        /// <summary>
        /// Divides each scaler's base reference resolution by UiScale. With a base of 1920x1080 and
        /// a scale of 1.25 the reference becomes 1536x864, so the UI draws 1.25 times larger.
        /// </summary>
        public static void ApplyUiScale()
        {
            float s = UiScale;
            // scene changes destroy the UI, so prune refs whose scaler is gone
            if (BaseRef.Count > 64)
            {
                var dead = new List<CanvasScaler>();
                foreach (var cs in BaseRef.Keys) if (cs == null) dead.Add(cs);
                foreach (var cs in dead) BaseRef.Remove(cs);
            }
            var all = UnityEngine.Object.FindObjectsByType<CanvasScaler>(FindObjectsInactive.Include);  // inactive panels too
            foreach (var cs in all)
            {
                if (cs == null || cs.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) continue;
                // This runs before the exempt and world-space checks, so those scalers are also
                // switched to Expand.
                if (cs.screenMatchMode != CanvasScaler.ScreenMatchMode.Expand)
                    cs.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                if (cs.GetComponent<UiScaleExempt>() != null) continue;                 // exempt canvases are fixed, not scaled
                var cv = cs.GetComponent<Canvas>();
                if (cv != null && cv.renderMode == RenderMode.WorldSpace) continue;     // world-space canvases are not screen-scaled
                // The base is captured the first time a scaler is seen, so switching from 1.25
                // back to 1 restores 1920x1080 instead of compounding the change. The target is
                // assigned only when it differs by more than a tiny amount.
                if (!BaseRef.TryGetValue(cs, out var b)) { b = cs.referenceResolution; BaseRef[cs] = b; }
                // a smaller reference resolution draws the UI larger by the scale factor
                var target = b / s; if ((cs.referenceResolution - target).sqrMagnitude > 0.01f) cs.referenceResolution = target;
            }
        }
    }
}
