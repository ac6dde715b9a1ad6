/*
 * Draws a cannonball splash in the world using two textures generated in code and pooled groups of
 * sprites. Ensure creates one persistent host object, builds the soft-disc and ring sprites and
 * pre-builds twelve hidden splash roots. Spawn takes a root from the queue, or builds a new one
 * when the queue is empty, fills it with 54 sprite parts and starts Animate as a coroutine on this
 * component. Animate moves, scales, tints and turns every part each frame for 1.25 seconds, then
 * destroys the parts, hides the root and puts it back in the queue, so the queue grows to the peak
 * number of splashes alive at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat
{
    public sealed class CannonSplashFx : MonoBehaviour
    {
        /// <summary>
        /// One splash: a root object under the host, hidden while idle, plus the list of parts
        /// whose objects live beneath it; Parts and the root's children are filled and emptied
        /// together.
        /// </summary>
        private sealed class SplashInstance
        {
            public GameObject Root;
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Per-sprite state that Animate advances; Life is the part's own fade time in seconds, Age
        /// counts up from zero, and each Start/End pair is blended as Age approaches Life.
        /// </summary>
        private sealed class Part
        {
            public Transform Xf;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Life;
            public float Age;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
            /// <summary>
            /// Turned toward the camera every frame; the rings leave this false and stay flat.
            /// </summary>
            public bool FaceCamera;
            /// <summary>
            /// Laid flat in the horizontal plane; Animate keeps its local z scale at 1 while x and
            /// y grow.
            /// </summary>
            public bool FlatRing;
            /// <summary>
            /// Multiplier on Physics.gravity; a negative value, as the mist puffs use, makes the
            /// part drift upward.
            /// </summary>
            public float GravityScale;
        }

        /// <summary>
        /// Idle splash roots waiting for reuse; Animate enqueues each finished one, Spawn dequeues,
        /// and nothing else removes them.
        /// </summary>
        private readonly Queue<SplashInstance> _pool = new Queue<SplashInstance>();
        private static CannonSplashFx _instance;
        private Sprite _softSprite;
        private Sprite _ringSprite;

        /// <summary>
        /// Returns the single instance, creating it on first call; the host survives scene loads,
        /// so later calls reuse the same pool and sprites. Spawn relies on this path because Warm
        /// is what builds the two sprites.
        /// </summary>
        public static CannonSplashFx Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("CannonSplashFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CannonSplashFx>();
            _instance.Warm(12);
            return _instance;
        }

        private void Warm(int count)
        {
            // At 32 pixels per unit a 128-pixel texture becomes a sprite 4 world units across at
            // scale 1, pivoted at its centre.
            _softSprite = Sprite.Create(MakeSoft(128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 32f);
            _ringSprite = Sprite.Create(MakeRing(128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 32f);
            for (int i = 0; i < count; i++) _pool.Enqueue(MakeOne());
        }

        /// <summary>
        /// Builds a white disc whose alpha falls from about 1 at the centre to 0 at the edge; dist
        /// is the distance from the centre divided by half the size, so 1 marks the edge.
        /// </summary>
        private static Texture2D MakeSoft(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float centre = (size - 1) * 0.5f;
            float radius = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre)) / radius;
                    // The 1.55 power makes the falloff steeper than linear: at dist 0.5 alpha is
                    // about 0.34 rather than 0.5, and corners beyond dist 1 are fully clear.
                    float alpha = dist >= 1f ? 0f : Mathf.Pow(1f - dist, 1.55f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Apply uploads the pixels set above to the GPU; until then the texture would not show
            // them.
            tex.Apply(false, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Builds a white ring: alpha is zero within 20% of the radius and at the edge, with a
        /// sine-shaped hump between.
        /// </summary>
        private static Texture2D MakeRing(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float centre = (size - 1) * 0.5f;
            float radius = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre)) / radius;
                    float alpha = 0f;
                    // The hump maps dist 0.2..1 onto 0..π, so alpha peaks at 1 where dist is 0.6,
                    // the middle of the band.
                    if (dist > 0.20f && dist < 1f) alpha = Mathf.Pow(Mathf.Sin((dist - 0.20f) / 0.8f * Mathf.PI), 1.2f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply(false, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Creates an empty, inactive root under the host, keeping its local transform; Spawn adds
        /// the parts later.
        /// </summary>
        private SplashInstance MakeOne()
        {
            var inst = new SplashInstance();
            inst.Root = new GameObject("Splash");
            inst.Root.transform.SetParent(transform, false);
            inst.Root.SetActive(false);
            return inst;
        }

        /// <summary>
        /// Creates one child sprite under the splash root, sets its starting colour, sort order and
        /// scale, and records the state Animate will advance. Higher order values draw over lower
        /// ones on the same sorting layer.
        /// </summary>
        private Part AddPart(SplashInstance inst, Sprite sprite, Vector3 localPos, Vector3 vel,
            float life, float startScale, float endScale, Color start, Color end,
            bool faceCamera, bool flatRing, float gravity, int order)
        {
            var go = new GameObject("p");
            go.transform.SetParent(inst.Root.transform, false);
            go.transform.localPosition = localPos;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = start;
            sr.sortingOrder = order;
            // Flat rings are tipped 90 degrees about X so the sprite lies on the water instead of
            // standing upright.
            if (flatRing) go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            var p = new Part
            {
                Xf = go.transform,
                Sr = sr,
                Vel = vel,
                Life = life,
                Age = 0f,
                StartScale = startScale,
                EndScale = endScale,
                StartCol = start,
                EndCol = end,
                FaceCamera = faceCamera,
                FlatRing = flatRing,
                GravityScale = gravity,
            };
            go.transform.localScale = Vector3.one * startScale;
            inst.Parts.Add(p);
            return p;
        }

        /// <summary>
        /// Starts one splash at worldPos; scale multiplies every part size and is clamped to
        /// 0.7..2.8, so a request of 4 is drawn at 2.8.
        /// </summary>
        public void Spawn(Vector3 worldPos, float scale = 1f)
        {
            scale = Mathf.Clamp(scale, 0.7f, 2.8f);

            SplashInstance inst = _pool.Count > 0 ? _pool.Dequeue() : MakeOne();
            // Clears any leftover parts so the root holds only the parts added below, whether it
            // came from the queue or was just made.
            for (int i = inst.Root.transform.childCount - 1; i >= 0; i--) Destroy(inst.Root.transform.GetChild(i).gameObject);
            inst.Parts.Clear();
            // The root sits half a unit above the hit point; each part adds its own offset on top.
            inst.Root.transform.position = worldPos + Vector3.up * 0.5f;
            inst.Root.SetActive(true);

            // Two expanding flat rings, orange growing from 1.6 to 9 and blue from 1.2 to 11
            // (times scale), both fading to transparent.
            AddPart(inst, _ringSprite, Vector3.up * 0.10f, Vector3.zero, 0.55f, 1.6f * scale, 9f * scale,
                new Color(1f, 0.7f, 0.15f, 1f), new Color(1f, 0.2f, 0.02f, 0f), false, true, 0f, 25);
            AddPart(inst, _ringSprite, Vector3.up * 0.05f, Vector3.zero, 0.75f, 1.2f * scale, 11f * scale,
                new Color(0.5f, 0.85f, 1f, 0.75f), new Color(0.4f, 0.7f, 1f, 0f), false, true, 0f, 24);

            // The seed mixes position and frame count so splashes differ: at x 2, z 3 on frame 100
            // it is 34 + 93 + 100 = 227.
            var rng = new System.Random(Mathf.RoundToInt(worldPos.x * 17f + worldPos.z * 31f + Time.frameCount));

            // Two camera-facing fireball cores that rise slowly with almost no gravity.
            AddPart(inst, _softSprite, Vector3.up * 0.7f, Vector3.up * 1.8f, 0.42f, 1.6f * scale, 2.8f * scale,
                new Color(1f, 0.5f, 0.05f, 1f), new Color(1f, 0.1f, 0.02f, 0f), true, false, 0.05f, 30);
            AddPart(inst, _softSprite, Vector3.up * 0.85f, Vector3.up * 1.2f, 0.28f, 0.9f * scale, 1.4f * scale,
                new Color(1f, 0.95f, 0.55f, 1f), new Color(1f, 0.4f, 0.05f, 0f), true, false, 0.05f, 31);

            // 18 embers thrown outward and upward that shrink to 15% of their start size while
            // turning from orange to dark red.
            for (int i = 0; i < 18; i++)
            {
                float yaw = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                float speed = 4f + (float)rng.NextDouble() * 8f;
                var vel = new Vector3(Mathf.Cos(yaw) * speed * 0.55f, 4.5f + (float)rng.NextDouble() * 7f, Mathf.Sin(yaw) * speed * 0.55f);
                float startSize = (0.45f + (float)rng.NextDouble() * 0.7f) * scale;
                AddPart(inst, _softSprite, Vector3.up * 0.55f, vel, 0.32f + (float)rng.NextDouble() * 0.22f,
                    startSize, startSize * 0.15f,
                    new Color(1f, 0.7f, 0.12f, 1f), new Color(0.9f, 0.08f, 0.02f, 0f), true, false, 0.35f, 28);
            }

            // 28 water droplets, the largest and fastest group, with gravity scale 1.05 so they
            // arc back down; their start offsets come from UnityEngine.Random rather than the
            // seeded generator.
            for (int i = 0; i < 28; i++)
            {
                float yaw = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                float speed = 7f + (float)rng.NextDouble() * 12f;
                var vel = new Vector3(Mathf.Cos(yaw) * speed * 0.7f, 10f + (float)rng.NextDouble() * 12f, Mathf.Sin(yaw) * speed * 0.7f);
                float startSize = (0.55f + (float)rng.NextDouble() * 0.85f) * scale;
                AddPart(inst, _softSprite, Random.insideUnitSphere * 0.4f, vel, 0.65f + (float)rng.NextDouble() * 0.4f,
                    startSize, startSize * 1.5f,
                    new Color(0.45f, 0.8f, 1f, 0.95f), new Color(0.75f, 0.92f, 1f, 0f), true, false, 1.05f, 22);
            }

            // 4 large, faint mist puffs; their negative gravity scale makes them drift upward as
            // they spread to 2.2 times their size.
            for (int i = 0; i < 4; i++)
            {
                float yaw = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                var vel = new Vector3(Mathf.Cos(yaw) * 1.2f, 1.5f + (float)rng.NextDouble() * 1.8f, Mathf.Sin(yaw) * 1.2f);
                float startSize = (1.4f + (float)rng.NextDouble() * 1.0f) * scale;
                AddPart(inst, _softSprite, Vector3.up * 0.9f, vel, 0.8f + (float)rng.NextDouble() * 0.3f,
                    startSize, startSize * 2.2f,
                    new Color(0.85f, 0.93f, 1f, 0.28f), new Color(0.8f, 0.9f, 1f, 0f), true, false, -0.08f, 20);
            }

            // The coroutine runs on the persistent host, not on the object that called Spawn, so
            // the splash finishes even if that object is destroyed.
            StartCoroutine(Animate(inst));
        }

        /// <summary>
        /// Advances every part each frame until 1.25 seconds pass, longer than the longest part
        /// life (mist, under 1.1 seconds), so every part has faded to its transparent end colour
        /// before cleanup.
        /// </summary>
        private IEnumerator Animate(SplashInstance inst)
        {
            const float maxLife = 1.25f;
            float t = 0f;
            Camera cam = Camera.main;
            while (t < maxLife)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Camera.main is looked up again while it is missing, so parts start facing the
                // camera once a main camera appears.
                if (cam == null) cam = Camera.main;

                for (int i = 0; i < inst.Parts.Count; i++)
                {
                    Part p = inst.Parts[i];
                    p.Age += dt;
                    // f is the part's progress, 0 at birth and held at 1 after Life; the 0.01
                    // floor avoids dividing by zero for a zero life.
                    float f = Mathf.Clamp01(p.Age / Mathf.Max(0.01f, p.Life));
                    // Scale follows sqrt(f) and colour follows f squared, so a part grows early
                    // and fades late: at f 0.25 scale is halfway to its end value while colour has
                    // moved only 6.25%.
                    float tCol = f * f;
                    // Velocity is updated before position, so this frame's gravity already affects
                    // this frame's movement.
                    p.Vel += Physics.gravity * p.GravityScale * dt;
                    p.Xf.position += p.Vel * dt;

                    float s = Mathf.Lerp(p.StartScale, p.EndScale, Mathf.Sqrt(f));
                    // Flat rings keep z at 1 because their sprite plane uses only x and y.
                    p.Xf.localScale = p.FlatRing ? new Vector3(s, s, 1f) : Vector3.one * s;
                    p.Sr.color = Color.Lerp(p.StartCol, p.EndCol, tCol);

                    if (p.FaceCamera && cam != null)
                    {
                        Vector3 toCam = p.Xf.position - cam.transform.position;
                        // The length check avoids LookRotation on a zero vector when the camera
                        // sits on the part.
                        if (toCam.sqrMagnitude > 0.0001f) p.Xf.rotation = Quaternion.LookRotation(toCam, Vector3.up);
                    }
                }
                yield return null;
            }
            // Cleanup mirrors Spawn's: children destroyed, Parts emptied, root hidden, then the
            // root is returned to the queue for the next Spawn.
            for (int i = inst.Root.transform.childCount - 1; i >= 0; i--) Destroy(inst.Root.transform.GetChild(i).gameObject);
            inst.Parts.Clear();
            inst.Root.SetActive(false);
            _pool.Enqueue(inst);
        }
    }
}
