/*
 * Models the sea surface on the CPU as a sum of five directional sine waves, scaled by a global
 * height and by ShoreCalm.At, and sends the same tuning to shaders as global values. The static
 * tuning fields can be overwritten from a material's wave properties. SampleNormal is built on
 * SampleHeight through finite differences. Before the first scene load, StartClock creates a
 * hidden persistent object that pushes time, an on-flag and the wave parameters to shaders every
 * frame, and clears the flag when destroyed; in batch mode no such object is made.
 */
using UnityEngine;

namespace SeeFight3D.World
{
    public static class OceanWaves
    {
        public static float Height = 0.42f;
        public static float Frequency = 0.11f;
        public static float Speed = 1.05f;
        public static float Steepness = 0.4f;

        /// <summary>
        /// When set, SampleHeight returns 0 and the shaders receive a zero height, while Frequency
        /// and Speed are still sent unchanged.
        /// </summary>
        public static bool Flat;
        /// <summary>
        /// Copies only the properties the material declares, so the others keep their current
        /// values; a null material changes nothing.
        /// </summary>
        public static void ApplyFromMaterial(Material mat)
        {
            if (mat == null)
            {
                return;
            }

            if (mat.HasProperty("_WaveHeight"))
            {
                Height = mat.GetFloat("_WaveHeight");
            }

            if (mat.HasProperty("_WaveFrequency"))
            {
                Frequency = mat.GetFloat("_WaveFrequency");
            }

            if (mat.HasProperty("_WaveSpeed"))
            {
                Speed = mat.GetFloat("_WaveSpeed");
            }

            if (mat.HasProperty("_WaveSteepness"))
            {
                Steepness = mat.GetFloat("_WaveSteepness");
            }
        }

        /// <summary>
        /// Takes the sine of the position projected onto the normalized direction, so the result
        /// stays in [-1, 1]. A direction shorter than 1e-5 keeps a magnitude of 1, which avoids
        /// dividing by zero.
        /// </summary>
        private static float Wave(float x, float z, float freq, float speed, float dirX, float dirZ, float time)
        {
            float mag = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            if (mag < 1e-5f)
            {
                mag = 1f;
            }

            float nx = dirX / mag;
            float nz = dirZ / mag;
            return Mathf.Sin((x * nx + z * nz) * freq + time * speed);
        }
        public static float SampleHeight(float x, float z, float time)
        {
            if (Flat)
            {
                return 0f;
            }

            float swell = Wave(x, z, Frequency, Speed, 1f, 0.35f, time);
            float cross = Wave(x, z, Frequency * 1.7f, Speed * 1.3f, -0.4f, 1f, time);
            float chop = Wave(x, z, Frequency * 0.55f, Speed * 0.7f, 0.2f, -1f, time);
            float burst = Wave(x, z, Frequency * 3.1f, Speed * 1.9f, 0.8f, 0.6f, time);
            float cap = Wave(x, z, Frequency * 4.7f, Speed * 2.4f, -0.7f, 0.5f, time);
            // The weights sum to 1.12, so h lies within about ±1.12 before scaling. With Height
            // 0.42 and a ShoreCalm factor of 1, the peak is about ±0.47.
            float h = swell * 0.5f + cross * 0.3f + chop * 0.2f + burst * 0.07f + cap * 0.05f;
            return h * Height * ShoreCalm.At(x, z);
        }
        private static readonly int OceanTimeId = Shader.PropertyToID("_SF_OceanTime");
        private static readonly int OceanTimeOnId = Shader.PropertyToID("_SF_OceanTimeOn");
        private static readonly int OceanWaveId = Shader.PropertyToID("_SF_OceanWave");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void StartClock()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            // HideAndDontSave keeps the clock out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it alive across scene loads.
            GameObject go = new("OceanClock") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<OceanClock>();
        }
        private sealed class OceanClock : MonoBehaviour
        {
            private void Update()
            {
                Shader.SetGlobalFloat(OceanTimeId, Time.time);
                Shader.SetGlobalFloat(OceanTimeOnId, 1f);
                // Steepness is not sent to shaders, and the w component is always 1.
                Shader.SetGlobalVector(OceanWaveId, new Vector4(
                    Flat ? 0f : Height, Frequency, Speed, 1f));
            }

            private void OnDestroy()
            {
                Shader.SetGlobalFloat(OceanTimeOnId, 0f);
            }
        }
        /// <summary>
        /// Uses Time.time, the same clock OceanClock publishes, so CPU heights match what the
        /// shaders compute.
        /// </summary>
        public static float SampleHeight(Vector3 worldPos)
        {
            return SampleHeight(worldPos.x, worldPos.z, Time.time);
        }
        /// <summary>
        /// Takes forward differences along +x and +z with step eps and amplifies the slopes by (1 +
        /// Steepness) before normalizing. With Steepness 0.4 the slopes are 1.4 times the true
        /// ones. While Flat is set the result is (0, 1, 0). Each call costs three SampleHeight
        /// evaluations.
        /// </summary>
        public static Vector3 SampleNormal(float x, float z, float time, float eps = 0.35f)
        {
            float h0 = SampleHeight(x, z, time);
            float hx = SampleHeight(x + eps, z, time);
            float hz = SampleHeight(x, z + eps, time);
            float dx = -(hx - h0) / eps * (1f + Steepness);
            float dz = -(hz - h0) / eps * (1f + Steepness);
            return new Vector3(dx, 1f, dz).normalized;
        }
    }
}
