/*
 * Plays explosions from a lazily created, persistent singleton. It keeps one prefab per Kind,
 * loaded from Resources, and a queue of idle instances for each Kind. Play takes an instance
 * through Take, either from the queue or newly instantiated, then places, scales and starts it. It
 * also schedules Return, which after Life seconds stops and clears the instance, hides it and
 * queues it again. When more explosions of one kind overlap than there are idle instances, the
 * pool grows. The effect is skipped in batch mode and under minimal effects.
 */
using System.Collections;
using System.Collections.Generic;
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // Pooled burst effects: a small burst and a big blast.
    public sealed class ExplosionFx : MonoBehaviour
    {
        public enum Kind { Burst, Blast }

        /// <summary>
        /// Every instance goes back to the pool this long after it starts. Any particles still
        /// alive are cleared at that point.
        /// </summary>
        private const float Life = 1.15f;
        private static ExplosionFx _instance;

        private static ExplosionFx Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("ExplosionFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ExplosionFx>();
            _instance._prefab[Kind.Burst] = Resources.Load<GameObject>("FxExplosions/Explosion01");
            _instance._prefab[Kind.Blast] = Resources.Load<GameObject>("FxExplosions/Explosion02");
            return _instance;
        }

        public static void Play(Kind kind, Vector3 pos, float scale = 1f)
        {
            if (Application.isBatchMode || GameSettings.MinimalEffects) return;
            var fx = Ensure();
            var ps = fx.Take(kind);
            // Null when that Kind's prefab failed to load.
            if (ps == null) return;

            // A detonation is always in the air next to the hull it came from: nudge it toward the
            // camera so the player no longer sees the model being cut in half.
            var cam = Camera.main;
            if (cam != null)
            {
                var toCam = cam.transform.position - pos;
                // The nudge is skipped when the camera is within 1 unit. Example: a scale of 1
                // moves the blast 1.2 units toward the camera, and a scale of 3 gives 3.6, which
                // is capped at 2.5.
                if (toCam.sqrMagnitude > 1f)
                    pos += toCam.normalized * Mathf.Min(2.5f, 1.2f * scale);
            }

            ps.transform.SetPositionAndRotation(pos, Quaternion.identity);
            // The floor of 0.05 keeps a zero or negative scale positive.
            ps.transform.localScale = Vector3.one * Mathf.Max(0.05f, scale);
            ps.gameObject.SetActive(true);
            // Clearing first removes any particles left over from the instance's previous use.
            ps.Clear(true);
            ps.Play(true);
            fx.StartCoroutine(fx.Return(kind, ps));
        }

        private readonly Dictionary<Kind, Queue<ParticleSystem>> _pool = new Dictionary<Kind, Queue<ParticleSystem>>();
        private readonly Dictionary<Kind, GameObject> _prefab = new Dictionary<Kind, GameObject>();

        private ParticleSystem Take(Kind kind)
        {
            // Each Kind's queue is created on first use, so Return can always find it later.
            if (!_pool.TryGetValue(kind, out var q)) _pool[kind] = q = new Queue<ParticleSystem>();
            if (q.Count > 0) return q.Dequeue();
            if (!_prefab.TryGetValue(kind, out var res) || res == null) return null;
            var go = Instantiate(res, transform);
            go.name = "Explosion_" + kind;
            // Scale the whole emitter, so the same burst reads small at long range and fills
            // the screen up close.
            foreach (var core in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = core.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                m.playOnAwake = false;
                // New copies stay idle until Play starts them. With no stop action, stopping never
                // disables or destroys them, which leaves the pool in control.
                m.stopAction = ParticleSystemStopAction.None;
            }
            // Returns the root's ParticleSystem. The child systems follow it through Play and Stop
            // called with true.
            return go.GetComponent<ParticleSystem>();
        }

        private IEnumerator Return(Kind kind, ParticleSystem ps)
        {
            yield return new WaitForSeconds(Life);
            // An instance destroyed in the meantime is not queued again.
            if (ps == null) yield break;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.gameObject.SetActive(false);
            _pool[kind].Enqueue(ps);
        }
    }
}
