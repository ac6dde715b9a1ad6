// Stand-in for the Unity engine: audio sources, clips and the listener hold their values; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples * channels)] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null) return false;
            int at = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - at);
            if (n > 0) Array.Copy(data, 0, _data, at, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null) return false;
            int at = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - at);
            if (n > 0) Array.Copy(_data, at, data, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _endsAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        /// <summary>
        /// Here time stays where it was set and does not move while playing, whereas Unity's time
        /// follows the playback position.
        /// </summary>
        public float time { get; set; }
        /// Plays for the clip's length (for ever when looping), though nothing is heard.
        public bool isPlaying => _playing && clip != null && isActiveAndEnabled && (loop || Time.time < _endsAt);
        public void Play() { _playing = true; time = 0f; _endsAt = clip != null ? Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) : 0f; }
        public void Stop() { _playing = false; }
        /// <summary>
        /// Pause here just stops, like Stop, and this stub has no UnPause; in Unity, Pause keeps
        /// the position so UnPause can carry on from it.
        /// </summary>
        public void Pause() { _playing = false; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
