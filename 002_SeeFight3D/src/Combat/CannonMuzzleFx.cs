/*
 * Plays a cannon shot as one orange flash plus twelve rising grey smoke puffs, drawn with a soft
 * round sprite. Ensure creates a single persistent instance, builds that sprite and pre-fills a
 * pool of inactive root objects. Spawn takes a root from the pool, attaches new particle children
 * to it and starts an Animate coroutine. That coroutine moves, grows, fades and camera-faces the
 * particles for a fixed time, then destroys them and returns the root to the pool. Spawn relies on
 * the sprite built during Ensure, so the instance must come from Ensure.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat {
    // v20: Efeito de disparo de canhao — FUMACA + FOGO SOLTO
    // v26: cada Spawn e uma rajada independente (IEnumerator + lista local), em pool, e termina sozinha.
    public sealed class CannonMuzzleFx : MonoBehaviour
    {
        static CannonMuzzleFx _instance;
        /// <summary>
        /// Holds inactive burst roots; it grows when Spawn finds it empty and is never trimmed.
        /// </summary>
        readonly Queue<GameObject> _pool = new Queue<GameObject>();
        /// <summary>
        /// One sprite shared by every particle, built once in Warm.
        /// </summary>
        Sprite _soft;

        /// <summary>
        /// Lazily creates the persistent instance and warms 10 roots; later calls return the same
        /// instance.
        /// </summary>
        public static CannonMuzzleFx Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("CannonMuzzleFx"); DontDestroyOnLoad(go);
            _instance = go.AddComponent<CannonMuzzleFx>(); _instance.Warm(10);
            return _instance;
        }
        void Warm(int n)
        {
            // 96 px at 28 pixels per unit makes the sprite about 3.4 units wide at scale 1, with a
            // centred pivot.
            _soft = Sprite.Create(MakeSoft(96), new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 28f);
            for (int i = 0; i < n; i++) _pool.Enqueue(MakeOne());
        }
        static Texture2D MakeSoft(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // c is the pixel centre and m the half size, so d below is 0 at the centre and 1 at
            // the edge.
            float c = (size - 1) * 0.5f, m = size * 0.5f;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / m;
                // Alpha falls from 1 at the centre to about 0.31 halfway out, and is 0 at the
                // radius and in the corners.
                float a = d >= 1f ? 0f : Mathf.Pow(1f - d, 1.7f);
                t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            // Clamp wrap keeps edge samples from pulling in pixels from the opposite side.
            t.Apply(false, false); t.wrapMode = TextureWrapMode.Clamp; return t;
        }
        GameObject MakeOne()
        {
            // Roots start inactive under the manager so pooled ones are hidden.
            var g = new GameObject("MuzzleBurst"); g.transform.SetParent(transform, false); g.SetActive(false); return g;
        }
        public void Spawn(Vector3 worldPos, Vector3 towardTarget, float scale = 1f, Transform followShip = null)
        {
            // Keeps extreme scale requests within 0.7 to 2 times the base size.
            scale = Mathf.Clamp(scale, 0.7f, 2f);
            // v30: UMA rajada por tiro, mesmo com varias espocas na munição multipla.
            var root = _pool.Count > 0 ? _pool.Dequeue() : MakeOne();
            // v30: limpa os filhos deste root no MESMO quadro antes de reusar.
            for (int c = root.transform.childCount - 1; c >= 0; c--)
                Destroy(root.transform.GetChild(c).gameObject);
            // With a ship, the root is reparented keeping its world position so the burst travels
            // with the ship; otherwise it returns under the manager.
            if (followShip != null)
            {
                root.transform.SetParent(followShip, true);
                root.transform.position = worldPos;
            }
            else
            {
                root.transform.SetParent(transform, false);
                root.transform.position = worldPos;
            }
            root.SetActive(true);
            // The direction is flattened to the horizontal plane; a near-zero result falls back to
            // world forward before normalising.
            var fwd = towardTarget;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // v30: UMA rajada por tiro com lista LOCAL — mesmo dono do Animate() de
            // baixo — em vez de corrotinas/GameObjects independentes.
            var parts = new List<(Transform t, SpriteRenderer r, Vector3 vel, float life, float s0, float s1, Color c0, Color c1)>();
            // A local helper that creates one sprite child under root and records its motion, size
            // and colour ranges in the parts list.
            void Make(Vector3 local, Vector3 vel, float life, float s0, float s1, Color c0, Color c1, int order)
            {
                var go = new GameObject("p"); go.transform.SetParent(root.transform, false); go.transform.localPosition = local;
                var sr = go.AddComponent<SpriteRenderer>(); sr.sprite = _soft; sr.color = c0; sr.sortingOrder = order;
                go.transform.localScale = Vector3.one * s0;
                parts.Add((go.transform, sr, vel, life, s0, s1, c0, c1));
            }
            // The flash lasts 0.28 s, goes from orange to transparent brown, and sorts above the
            // smoke (order 45 vs 40).
            Make(Vector3.zero, fwd * 2f + Vector3.up * 0.6f, 0.28f, 2f * scale, 3.4f * scale, new Color(1f, 0.8f, 0.3f, 1f), new Color(0.55f, 0.3f, 0.08f, 0f), 45);
            // The seed mixes frame count and x position, so two bursts in the same frame at
            // different x get different smoke.
            var rng = new System.Random(Time.frameCount + Mathf.RoundToInt(worldPos.x * 10f));
            for (int i = 0; i < 12; i++)
            {
                float side = (float)(rng.NextDouble() * 2 - 1);
                // Each puff moves forward, upward and randomly to either side along the horizontal
                // perpendicular.
                var vel = fwd * (0.8f + (float)rng.NextDouble() * 2.2f) + Vector3.up * (2f + (float)rng.NextDouble() * 3f) + Vector3.Cross(fwd, Vector3.up) * side * 1.4f;
                float s = (1.6f + (float)rng.NextDouble() * 1.6f) * scale;
                Make(fwd * 0.35f + Vector3.up * 0.15f, vel, 0.9f + (float)rng.NextDouble() * 0.7f, s, s * 2.8f, new Color(0.5f, 0.5f, 0.5f, 0.85f), new Color(0.62f, 0.62f, 0.62f, 0f), 40);
            }
            // Runs on this component, so disabling the manager would stop every burst in progress.
            StartCoroutine(Animate(root, parts));
        }
        IEnumerator Animate(GameObject root, List<(Transform t, SpriteRenderer r, Vector3 vel, float life, float s0, float s1, Color c0, Color c1)> parts)
        {
            // Animation stops at 1.2 s. Puffs can live up to 1.6 s, so a 1.6 s puff reaches only k
            // = 0.75 before it is destroyed.
            float t = 0f, max = 1.2f;
            var cam = Camera.main;
            while (t < max)
            {
                float dt = Time.deltaTime; t += dt;
                if (cam == null) cam = Camera.main;
                for (int i = 0; i < parts.Count; i++)
                {
                    var p = parts[i];
                    // k is each particle's own progress from 0 to 1 over its life.
                    float k = Mathf.Clamp01(t / Mathf.Max(0.01f, p.life));
                    // A small upward acceleration makes smoke drift more the longer it lives.
                    p.vel += Vector3.up * 0.6f * dt;
                    p.t.position += p.vel * dt;
                    // Square-root easing makes particles grow fast early, while the k² colour
                    // blend keeps them opaque early and fades them late.
                    float sc = Mathf.Lerp(p.s0, p.s1, Mathf.Sqrt(k));
                    p.t.localScale = Vector3.one * sc;
                    p.r.color = Color.Lerp(p.c0, p.c1, k * k);
                    if (cam != null)
                    {
                        // Turns each sprite to face away from the camera so it reads as a
                        // billboard.
                        var fwd = p.t.position - cam.transform.position;
                        if (fwd.sqrMagnitude > 0.0001f) p.t.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                    }
                    // The tuple is a copy, so it is written back, or the velocity change would be
                    // lost next frame.
                    parts[i] = p;
                }
                yield return null;
            }
            // Clears the children, reparents the root from any ship back to the manager, hides it
            // and returns it to the pool.
            for (int c = root.transform.childCount - 1; c >= 0; c--)
                Destroy(root.transform.GetChild(c).gameObject);
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            _pool.Enqueue(root);
        }
    }
}
