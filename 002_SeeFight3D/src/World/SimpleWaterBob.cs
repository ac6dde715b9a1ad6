using UnityEngine;

namespace SeeFight3D.World
{
    /// <summary>The lightest way to put a static body on the shared ocean: sample <see cref="OceanWaves"/> under it, set its height, and lean it gently with the local slope.</summary>
    public sealed class SimpleWaterBob : MonoBehaviour
    {
        [SerializeField] private float pitchRoll = 4f;

        private float _baseY;
        private Quaternion _baseRot;

        private void OnEnable() { _baseY = transform.position.y; _baseRot = transform.rotation; }

        private void LateUpdate()
        {
            var p = transform.position;
            // Heights one and a half units along +X and +Z give forward differences for the local
            // slope.
            float h = OceanWaves.SampleHeight(p.x, p.z, Time.time);
            float hx = OceanWaves.SampleHeight(p.x + 1.5f, p.z, Time.time);
            float hz = OceanWaves.SampleHeight(p.x, p.z + 1.5f, Time.time);
            // The height found on enable is kept as the rest offset, so the wave adds to it
            // instead of replacing it.
            p.y = _baseY + h;
            transform.position = p;
            // Slope angle in degrees scaled by pitchRoll times 0.15; with the default 4 that is
            // 0.6 of the true slope.
            float pitch = Mathf.Atan2(hz - h, 1.5f) * Mathf.Rad2Deg * pitchRoll * 0.15f;
            float roll = -Mathf.Atan2(hx - h, 1.5f) * Mathf.Rad2Deg * pitchRoll * 0.15f;
            transform.rotation = _baseRot * Quaternion.Euler(pitch, 0f, roll);
        }
    }
}
