/*
 * Plays combat sound effects through one persistent host created by Ensure, which loads three
 * clips from Resources and adds nine non-spatial AudioSources. The methods that take a pitch
 * rotate through eight voices, while the parameterless ones share a single source whose pitch is
 * never changed here; every volume is scaled by GameSettings.EffectsGain.
 */
using UnityEngine;
using SeeFight3D.UI.Settings;

namespace SeeFight3D.Combat
{
    public sealed class CombatAudio : MonoBehaviour
    {
        private static CombatAudio _instance;
        private AudioSource _src;
        private AudioSource[] _voices;
        private int _next;
        private AudioClip _shot, _impact, _sink;

        public static CombatAudio Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("CombatAudio");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CombatAudio>();
            _instance.Boot();
            return _instance;
        }

        private void Boot()
        {
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.spatialBlend = 0f; // 2D: heard from wherever the camera is
            _shot = Resources.Load<AudioClip>("Audio/AutocannonShot");
            _impact = Resources.Load<AudioClip>("Audio/CannonImpact");
            _sink = Resources.Load<AudioClip>("Audio/ShipSinking");
            _voices = new AudioSource[8];
            for (int i = 0; i < _voices.Length; i++)
            {
                var v = gameObject.AddComponent<AudioSource>();
                v.playOnAwake = false;
                v.spatialBlend = 0f;
                _voices[i] = v;
            }
        }

        /// <summary>
        /// A source's pitch applies to every one-shot playing on it, so rotating through eight
        /// sources lets eight overlapping sounds keep their own pitch; the ninth reuses the first
        /// and retunes anything still sounding there. Returns early if the clip failed to load or
        /// Boot has not run.
        /// </summary>
        private void Voice(AudioClip clip, float pitch, float volume)
        {
            if (clip == null || _voices == null) return;
            var v = _voices[_next];
            _next = (_next + 1) % _voices.Length;
            v.pitch = pitch;
            v.PlayOneShot(clip, volume * GameSettings.EffectsGain);
        }

        /// Varied one-shots; pitch jitter stops the ocean of cannon fire sounding like a loop.
        public void PlayShot(float pitch, float volume) { Voice(_shot, pitch, volume); }
        public void PlayImpact(float pitch, float volume) { Voice(_impact, pitch, volume); }
        /// <summary>
        /// Splashes reuse the impact clip, pitched down to between 0.5 and 0.62.
        /// </summary>
        public void PlaySplash(float volume) { Voice(_impact, Random.Range(0.5f, 0.62f), volume); }

        public void PlayShot()
        {
            if (_shot != null) _src.PlayOneShot(_shot, 0.7f * GameSettings.EffectsGain);
        }

        public void PlayImpact()
        {
            if (_impact != null) _src.PlayOneShot(_impact, 0.85f * GameSettings.EffectsGain);
        }

        public void PlaySink()
        {
            if (_sink != null) _src.PlayOneShot(_sink, GameSettings.EffectsGain);
        }
    }
}
