/*
 * Floats the ship on the ocean every late frame. It samples the wave height at the hull centre and
 * at four points along the keel and beam, turns them into a target height, pitch and roll, and
 * eases the shown values toward those targets with exponential lags. On a running network session
 * a spawned object is moved only on the server, and other peers return early. It runs at execution
 * order 50, so it acts after default-order scripts within LateUpdate.
 */
using SeeFight3D.World;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Ships
{
    [DefaultExecutionOrder(50)]
    public sealed class ShipBuoyancy : MonoBehaviour
    {
        [SerializeField] private float waterlineOffset;

        [SerializeField] private float sampleHalfLength = 8f;

        [SerializeField] private float sampleHalfBeam = 2.2f;

        [SerializeField] private float heightSmooth = 14f;

        [SerializeField] private float tiltSmooth = 10f;

        [SerializeField] private float maxPitch = 14f;

        [SerializeField] private float maxRoll = 12f;

        private float _displayY;

        private float _pitch;

        private float _roll;

        private bool _init;

        private void OnEnable()
        {
            // Clearing _init makes the first frame after enabling snap straight to the water
            // instead of easing from stale values.
            _init = false;
        }

        private void LateUpdate()
        {
            var no = GetComponent<NetworkObject>();
            var nm = NetworkManager.Singleton;
            // Offline or unspawned, every instance floats itself.
            if (nm != null && nm.IsListening && no != null && no.IsSpawned && !nm.IsServer)
            {
                return;
            }

            float t = Time.time;
            Vector3 p = transform.position;
            Vector3 f = transform.forward;
            f.y = 0f;
            // A hull pointing straight up or down flattens to a near-zero forward, which could not
            // be normalised into a usable heading.
            if (f.sqrMagnitude < 0.0001f)
            {
                f = Vector3.forward;
            }

            f.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, f).normalized;

            // Sample the four hull extremes — where a real keel and beam are.
            Vector3 bow = p + f * sampleHalfLength;
            Vector3 stern = p - f * sampleHalfLength;
            Vector3 port = p - right * sampleHalfBeam;
            Vector3 star = p + right * sampleHalfBeam;

            float hBow = OceanWaves.SampleHeight(bow.x, bow.z, t);
            float hStern = OceanWaves.SampleHeight(stern.x, stern.z, t);
            float hPort = OceanWaves.SampleHeight(port.x, port.z, t);
            float hStar = OceanWaves.SampleHeight(star.x, star.z, t);
            float hMid = OceanWaves.SampleHeight(p.x, p.z, t);

            // The centre weighs half and bow and stern a quarter each. With hMid 1, hBow 2 and
            // hStern 0 the target is 0.5 + 0.5 = 1 plus the offset. Port and starboard feed only
            // the roll.
            float targetY = hMid * 0.5f + (hBow + hStern) * 0.25f + waterlineOffset;
            float dL = Mathf.Max(sampleHalfLength * 2f, 0.5f);
            float dB = Mathf.Max(sampleHalfBeam * 2f, 0.5f);
            // This is the stern-to-bow slope over the full length, negated so that a higher bow
            // gives a negative X angle. A bow 1 above the stern over 16 gives about -3.6°. The 0.5
            // floor keeps the angle finite if a spacing is zero.
            float targetPitch = Mathf.Clamp(-Mathf.Atan2(hBow - hStern, dL) * Mathf.Rad2Deg, -maxPitch, maxPitch);
            float targetRoll = Mathf.Clamp(Mathf.Atan2(hStar - hPort, dB) * Mathf.Rad2Deg, -maxRoll, maxRoll);

            if (!_init)
            {
                _displayY = targetY;
                _pitch = targetPitch;
                _roll = targetRoll;
                _init = true;
            }
            else
            {
                // First-order lags (framerate-independent).
                float ah = 1f - Mathf.Exp(-heightSmooth * Time.deltaTime);
                // With heightSmooth 14 and a frame of 1/60 s, the height covers about 21% of the
                // gap. Two frames of 1/120 s cover the same amount.
                float at = 1f - Mathf.Exp(-tiltSmooth * Time.deltaTime);
                _displayY = Mathf.Lerp(_displayY, targetY, ah);
                _pitch = Mathf.Lerp(_pitch, targetPitch, at);
                _roll = Mathf.Lerp(_roll, targetRoll, at);
            }

            p.y = _displayY;
            transform.position = p;
            // Only the current yaw is kept; pitch and roll are rebuilt from the smoothed values
            // each frame.
            float yaw = transform.eulerAngles.y;
            transform.rotation = Quaternion.Euler(_pitch, yaw, _roll);
        }
    }
}
