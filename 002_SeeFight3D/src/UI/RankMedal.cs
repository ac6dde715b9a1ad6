using System.Collections.Generic;
using SeeFight3D.Combat;
using UnityEngine;

namespace SeeFight3D.UI
{
    /// <summary>Procedurally-drawn, Clash-Royale-style rank medal sprite (64x64).</summary>
    /// <remarks>
    /// Authored art under Resources/HudV2/Ranks/ wins when present; otherwise the medal is painted
    /// from the ribbon tier (metal colour, laurel, star, crown) and the star count (stripes).
    /// </remarks>
    public static class RankMedal
    {
        const int N = 64;

        /// <summary>Metal-ish hues, dim → resplendent. Index = ribbon.</summary>
        static readonly Color[] Metal =
        {
            new Color(0.72f, 0.45f, 0.22f), // bronze
            new Color(0.80f, 0.83f, 0.88f), // silver
            new Color(0.96f, 0.77f, 0.30f), // gold
            new Color(0.98f, 0.80f, 0.34f),
            new Color(0.96f, 0.77f, 0.30f),
            new Color(0.98f, 0.82f, 0.36f),
        };

        static readonly Dictionary<int, Sprite> Cache = new Dictionary<int, Sprite>();

        public static Sprite Get(int rank)
        {
            // Clamping before the lookup means out-of-range ranks share the sprite of the nearest
            // valid rank, so the cache never grows past MaxRank entries.
            rank = Mathf.Clamp(rank, 1, RankCatalog.MaxRank);
            // A cached sprite whose texture was destroyed compares equal to null in Unity, so it
            // falls through and is rebuilt.
            if (Cache.TryGetValue(rank, out var hit) && hit != null) return hit;

            // Prefer an authored rank_NN.png when the user has dropped one into
            // Resources/HudV2/Ranks/. Falls through to the procedural medal
            // below if missing, so the pipeline degrades gracefully.
            Texture2D artTex = Resources.Load<Texture2D>($"HudV2/Ranks/rank_{rank:00}");
            if (artTex != null)
            {
                // Authored art keeps its own size; the 100 pixels-per-unit and centred pivot match
                // the procedural medal below.
                var sprite = Sprite.Create(artTex,
                    new Rect(0f, 0f, artTex.width, artTex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                Cache[rank] = sprite;
                return sprite;
            }

            var (ribbon, stars) = RankCatalog.Medal(rank);

            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode   = TextureWrapMode.Clamp,
                name       = $"Medal_{rank}",
            };

            var px   = new Color[N * N];
            // Ribbons beyond the table reuse the last hue rather than indexing out of range.
            var metal = Metal[Mathf.Clamp(ribbon, 0, Metal.Length - 1)];
            var rim   = new Color(metal.r * 0.45f, metal.g * 0.45f, metal.b * 0.45f, 1f);
            var ink   = new Color(0.07f, 0.12f, 0.16f, 1f);

            // Round medal: dark outline, darker rim, then a vignetted metal face.
            float cx   = (N - 1) / 2f;
            float rad  = 22f;
            // The medal centre sits below the texture centre (about 28.5 against 31.5) to leave
            // headroom for the crown drawn near row 56.
            float ty   = cx * 0.92f;

            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float dx = x - cx, dy = y - ty;
                float d  = Mathf.Sqrt(dx * dx + dy * dy);

                Color c = Color.clear;

                // Laurel ring for Master and above (procedural swag of dashes).
                if (ribbon >= 4 && d > rad + 1.5f && d < rad + 6.5f && dy < 6f)
                {
                    float ang = Mathf.Atan2(dy, dx);
                    float leaf = Mathf.Abs(Mathf.Sin(ang * 9f));
                    if (leaf > 0.35f) c = new Color(0.35f, 0.55f, 0.22f) * (0.8f + 0.2f * leaf);
                }

                // Later bands overwrite the laurel colour, so the ring only shows outside radius
                // 24.
                if (d <= rad + 2f)
                {
                    if (d > rad)
                    {
                        // Dark outline just outside the rim.
                        c = new Color(0.04f, 0.07f, 0.09f);
                    }
                    else if (d > rad - 3.0f)
                    {
                        c = rim;
                    }
                    else
                    {
                        // Gentle radial vignette so the medal reads as a single lit object.
                        float vig = 0.82f + 0.25f * (1f - Mathf.Clamp01((dx + dy) / (2f * rad) + 0.5f));
                        // The top tier swaps the metal face for deep red so the metal stripes and
                        // crown stand out against it.
                        c = ribbon >= 5 ? new Color(0.55f, 0.08f, 0.10f) * vig : metal * vig;
                    }
                }

                // Alpha is forced to fully opaque or fully clear; the tinted colours above would
                // otherwise carry scaled alpha from the multiply.
                c.a = c.a > 0f ? 1f : 0f;
                px[y * N + x] = c;
            }

            // Ribbon tails (dark strips, or metal ribs for the top tier).
            for (int t = 0; t < stars; t++)
            {
                // Each stripe is a shallow V, 5.2 pixels below the previous one, so for example
                // three stars give stripes starting 12, 6.8 and 1.6 pixels below the centre.
                float ty2 = ty - 12f + t * 5.2f;
                // Half-pixel steps along the V leave no gaps after rounding; each stripe is four
                // rows thick.
                for (float v = -11f; v <= 11f; v += 0.5f)
                for (int w = 0; w < 4; w++)
                {
                    int x = Mathf.RoundToInt(cx + v);
                    int y = Mathf.RoundToInt(ty2 + Mathf.Abs(v) * 0.55f + w * 0.8f);
                    if (x >= 0 && x < N && y >= 0 && y < N) px[y * N + x] = ribbon >= 5 ? metal : ink;
                }
            }

            // Star on the medal for higher tiers, crown for the top tier (the visual premium cue).
            if (ribbon >= 3)  StarGlyph(px, cx, ty + 13f, 4.2f, ribbon >= 5 ? new Color(1f, 0.92f, 0.55f) : ink);
            if (ribbon >= 5)  CrownGlyph(px, cx, 56f, metal);

            tex.SetPixels(px);
            tex.Apply();

            var sp = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            Cache[rank] = sp;
            return sp;
        }

        static void StarGlyph(Color[] px, float cx, float cy, float rad, Color col)
        {
            for (int y = -6; y <= 6; y++)
            for (int x = -6; x <= 6; x++)
            {
                float ang = Mathf.Atan2(y, x);
                float r   = Mathf.Sqrt(x * x + y * y);
                // The radius swings between 0.55 and 1.0 of rad, and the factor 2.5 on the angle
                // gives five prongs.
                float prong = rad * (0.55f + 0.45f * Mathf.Abs(Mathf.Cos(ang * 2.5f)));
                if (r > prong) continue;
                int px0 = Mathf.RoundToInt(cx + x), py0 = Mathf.RoundToInt(cy + y);
                // Bounds checks let glyphs sit near the edge without writing outside the pixel
                // array.
                if (px0 >= 0 && px0 < N && py0 >= 0 && py0 < N) px[py0 * N + px0] = col;
            }
        }

        static void CrownGlyph(Color[] px, float cx, float baseY, Color col)
        {
            for (int x = -10; x <= 10; x++)
            {
                // Every fifth column, at x = -10, -5, 0, 5 and 10, rises seven pixels instead of
                // three, which gives the crown its points.
                int cols = 3 + ((x + 10) % 5 == 0 ? 4 : 0);
                for (int y = 0; y < cols; y++)
                {
                    int px0 = Mathf.RoundToInt(cx + x), py = Mathf.RoundToInt(baseY + y - 3f);
                    if (px0 >= 0 && px0 < N && py >= 0 && py < N) px[py * N + px0] = col;
                }
            }
        }
    }
}
