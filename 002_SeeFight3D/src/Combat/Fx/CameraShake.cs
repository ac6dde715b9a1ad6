using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// A trauma shake on the main camera: the offset grows with the square of the trauma,
    /// which decays linearly. Singleton-on-demand so callers do not need a scene object.
    ///
    /// Runs late (execution order 10000) and removes its own offset at the start of the next
    /// frame, which keeps the shake out of the follow camera's own state.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class CameraShake : MonoBehaviour
    {
        private static CameraShake _instance;
        private float _trauma;
        private Vector3 _applied;
        private Quaternion _appliedRot = Quaternion.identity;

        public static void Add(float amount)
        {
            if (Application.isBatchMode) return;
            var cam = Camera.main;
            if (cam == null) return;
            // The instance is rebuilt if the main camera changed, so shake always lands on the
            // current camera.
            if (_instance == null || _instance.gameObject != cam.gameObject)
            {
                _instance = cam.GetComponent<CameraShake>();
                if (_instance == null) _instance = cam.gameObject.AddComponent<CameraShake>();
            }
            // Trauma saturates at 1; a negative amount can lower it, and a result under zero is
            // clamped to zero.
            _instance._trauma = Mathf.Clamp01(_instance._trauma + amount);
        }

        /// <summary>Scaled by distance: full strength within 30 m, fading out by 150 m.</summary>
        public static void AddAt(Vector3 worldPos, float amount)
        {
            var cam = Camera.main;
            if (cam == null) return;
            float d = Vector3.Distance(cam.transform.position, worldPos);
            // Distance fades the strength: within 30 m k is 1, at 90 m it is 0.5, and from 150 m
            // on it is 0.
            float k = Mathf.Clamp01(1f - (d - 30f) / 120f);
            // Very faint hits under 2 % are dropped instead of nudging the camera.
            if (k > 0.02f) Add(amount * k);
        }

        private void Update()
        {
            // Undo last frame's offset before the follow camera reads its spot.
            transform.position -= _applied;
            // The rotation is undone by multiplying in the inverse of the same local rotation;
            // this undoes it exactly only if nothing rotated the camera in between.
            transform.rotation *= Quaternion.Inverse(_appliedRot);
            _applied = Vector3.zero;
            _appliedRot = Quaternion.identity;
        }

        private void LateUpdate()
        {
            // Below this threshold nothing is applied, so Update's undo leaves the camera
            // untouched.
            if (_trauma <= 0.001f) return;
            // Squaring the trauma makes small hits gentle: a trauma of 0.5 gives a quarter of the
            // full shake.
            float shake = _trauma * _trauma;
            float t = Time.time * 28f;
            _applied = new Vector3(Mathf.PerlinNoise(t, 0.1f) - 0.5f,
                                   Mathf.PerlinNoise(0.3f, t) - 0.5f, 0f) * (1.2f * shake);
            _appliedRot = Quaternion.Euler((Mathf.PerlinNoise(t, 3.3f) - 0.5f) * 1.6f * shake,
                                           0f,
                                           (Mathf.PerlinNoise(5.1f, t) - 0.5f) * 2.2f * shake);
            transform.position += _applied;
            transform.rotation *= _appliedRot;
            // Trauma decays by 1.6 per second, so a full shake is gone in about 0.63 s.
            _trauma = Mathf.Max(0f, _trauma - Time.deltaTime * 1.6f);
        }
    }
}
