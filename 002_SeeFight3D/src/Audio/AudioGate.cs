/*
 * Mutes every AudioSource it finds (inactive objects excluded) that is not already muted and not
 * in Music, but only while the effects gain is at or near zero. When the gain rises again, it
 * unmutes exactly the sources it muted. Boot creates one persistent instance after the first scene
 * loads. Update polls twice a second, and the Muted set lets the two branches undo each other.
 */
using System.Collections.Generic;
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.Audio
{
    public sealed class AudioGate : MonoBehaviour
    {
        /// <summary>Sources that are music are exempt from effects muting.</summary>
        public static readonly HashSet<AudioSource> Music = new HashSet<AudioSource>();
        /// <summary>
        /// Holds only sources the gate muted itself; sources that were already muted are skipped,
        /// so restoring never unmutes them.
        /// </summary>
        static readonly HashSet<AudioSource> Muted = new HashSet<AudioSource>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Application.isBatchMode) return;
            var go = new GameObject("AudioGate");
            DontDestroyOnLoad(go);
            go.AddComponent<AudioGate>();
        }

        float _t;

        void Update()
        {
            // Unscaled time keeps the 0.5 s poll running while the game is paused.
            if ((_t -= Time.unscaledDeltaTime) > 0f) return;
            _t = 0.5f;
            if (GameSettings.EffectsGain <= 0.001f)
            {
                foreach (var s in FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude))
                {
                    if (s == null || s.mute || Music.Contains(s)) continue;
                    s.mute = true;
                    // Logs only for a newly added source and only while the set holds at most 60,
                    // so logging stops until the next clear.
                    if (Muted.Add(s) && Muted.Count <= 60)
                        Debug.Log($"[SeeFight3D] AudioGate: muted '{s.gameObject.name}' ({(s.clip != null ? s.clip.name : "no clip")}, playing {s.isPlaying}) under '{(s.transform.root != null ? s.transform.root.name : "")}'");
                }
            }
            else if (Muted.Count > 0)
            {
                foreach (var s in Muted)
                    if (s != null) s.mute = false;
                Muted.Clear();
            }
        }
    }
}
