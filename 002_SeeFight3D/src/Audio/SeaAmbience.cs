/*
 * Plays a looping, non-spatial sea ambience clip loaded from Resources. Its volume is the
 * serialized base times the ambience gain setting, re-read every frame so settings changes apply
 * live.
 */
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.Audio
{
    public sealed class SeaAmbience : MonoBehaviour
    {
        [SerializeField] float volume = 0.35f;

        AudioSource _src;

        void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            var clip = Resources.Load<AudioClip>("Audio/SeaAmbience");
            // With the clip missing, _src stays null and Update does nothing.
            if (clip == null) { Debug.LogWarning("[SeeFight3D] Sea ambience clip missing (Resources/Audio/SeaAmbience)."); return; }
            _src = gameObject.AddComponent<AudioSource>();
            _src.clip = clip;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 0f;
            _src.volume = volume * GameSettings.AmbienceGain;
            _src.Play();
        }

        void Update()
        {
            if (_src != null) _src.volume = volume * GameSettings.AmbienceGain;
        }
    }
}
