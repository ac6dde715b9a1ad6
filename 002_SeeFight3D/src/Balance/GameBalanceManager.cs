/*
 * Pushes the ocean values of a GameBalanceSettings asset into the ocean material and OceanWaves,
 * and is the static access point for balance settings. Awake registers the instance, fills a
 * missing asset from Resources and applies once; OnValidate reapplies in play mode so inspector
 * edits show live. ApplyOcean picks a material and writes its shader properties, then passes it to
 * OceanWaves, or writes four wave values directly when no material exists; finally it resizes the
 * ocean mesh.
 */
using SeeFight3D.World;
using UnityEngine;

namespace SeeFight3D.Balance
{
    /// <summary>
    /// One knob for the ocean surface. Drop an instance in a scene and every value below
    /// writes straight into the ocean material and the matching wave globals, so gameplay
    /// and visuals read the same numbers.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class GameBalanceManager : MonoBehaviour
    {
        static GameBalanceSettings _runtimeFallback;
        public static GameBalanceManager Instance { get; private set; }
        /// <summary>
        /// Never returns null: it uses the live instance's asset, else the GameBalance asset from
        /// Resources, else a fresh instance holding the field defaults. The fallback is cached in a
        /// static, so it is looked up only once.
        /// </summary>
        public static GameBalanceSettings Settings
        {
            get
            {
                if (Instance != null && Instance.settings != null) return Instance.settings;
                if (_runtimeFallback == null) _runtimeFallback = Resources.Load<GameBalanceSettings>("GameBalance");
                if (_runtimeFallback == null) _runtimeFallback = ScriptableObject.CreateInstance<GameBalanceSettings>();
                return _runtimeFallback;
            }
        }

        [SerializeField] GameBalanceSettings settings;
        [SerializeField] Material oceanMaterial;
        [SerializeField] OceanWaterSetup oceanSetup;

        void Awake()
        {
            // The last manager to wake wins; OnDestroy clears Instance only while it still points
            // here, so destroying an older manager leaves the live one registered.
            Instance = this;
            if (settings == null) settings = Resources.Load<GameBalanceSettings>("GameBalance");
            ApplyAll();
        }

        void OnValidate()
        {
            if (Application.isPlaying && settings != null) ApplyOcean();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        [ContextMenu("Apply Balance Now")]
        public void ApplyAll()
        {
            ApplyOcean();
        }

        public void ApplyOcean()
        {
            // Falls back to the static Settings chain when this component has no asset assigned.
            GameBalanceSettings s = settings != null ? settings : Settings;
            if (s == null) return;

            // Material search order: the serialized material, then the setup's water material,
            // then M_Ocean_Stylized from Resources.
            if (oceanSetup == null) oceanSetup = FindAnyObjectByType<OceanWaterSetup>();
            Material m = oceanMaterial;
            if (m == null && oceanSetup != null) m = oceanSetup.WaterMaterial;
            if (m == null) m = Resources.Load<Material>("M_Ocean_Stylized");

            if (m != null)
            {
                m.SetFloat("_WaveHeight", s.waveHeight);
                m.SetFloat("_WaveFrequency", s.waveFrequency);
                m.SetFloat("_WaveSpeed", s.waveSpeed);
                m.SetFloat("_WaveSteepness", s.waveSteepness);
                m.SetFloat("_BumpScale", s.bumpScale);
                m.SetFloat("_FoamAmount", s.foamAmount);
                m.SetFloat("_FoamScale", s.foamScale);
                m.SetFloat("_GlintStrength", s.glintStrength);
                m.SetFloat("_Smoothness", s.smoothness);
                m.SetFloat("_RefractionStrength", s.refraction);
                m.SetFloat("_Opacity", s.opacity);
                if (m.HasProperty("_PaintBand")) m.SetFloat("_PaintBand", s.paintBand);
                m.SetColor("_DeepColor", s.deepColor);
                m.SetColor("_ShallowColor", s.shallowColor);
                m.SetColor("_HorizonColor", s.horizonColor);
                m.SetVector("_BumpSpeed", s.bumpScroll);
                // These two are fixed values, not taken from the settings asset, and like
                // _PaintBand they are written only when the shader has them.
                if (m.HasProperty("_BumpWorldScale")) m.SetFloat("_BumpWorldScale", 0.012f);
                if (m.HasProperty("_FresnelPower")) m.SetFloat("_FresnelPower", 2.6f);

                // Called after all the writes above, so OceanWaves reads the updated material.
                OceanWaves.ApplyFromMaterial(m);
            }
            else
            {
                // No material found: still push the raw values globally.
                OceanWaves.Height = s.waveHeight;
                OceanWaves.Frequency = s.waveFrequency;
                OceanWaves.Speed = s.waveSpeed;
                OceanWaves.Steepness = s.waveSteepness;
            }

            if (oceanSetup != null)
            {
                // Runs in both branches, so mesh density follows oceanMeshSegments even without a
                // material.
                oceanSetup.ConfigureMesh(s.oceanMeshSegments, -1f);
            }
        }
    }
}
