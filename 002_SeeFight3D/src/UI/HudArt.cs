/*
 * Loads HUD textures by resource path and turns them into sprites, caching them by path plus
 * border. If a path is missing from Resources, it looks the file name up under "UI/" through
 * GameContent, and failing that loads a prebaked Sprite. The sprite's 9-slice borders and
 * pixels-per-unit are scaled by how the texture's width compares with its RefWidth entry. The
 * remaining helpers build raycast-free Image and Text objects and add text outlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// HUD chrome sprites, built from textures on demand and cached per path and border.
    public static class HudArt
    {
        /// <summary>
        /// Keyed by "path|border", so one texture asked for with two border values yields two
        /// separate sprites.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        // Source widths the 9-slice border values are measured against; a texture of another
        // width gets its pixels-per-unit and borders scaled to match.
        static readonly Dictionary<string, float> RefWidth = new Dictionary<string, float>
        {
            { "HudV3/hud3_bar_panel",      454 }, { "HudV3/hud3_cmd_panel", 445 },
            { "HudV3/hud3_slot",           455 }, { "HudV3/hud3_minimap_frame", 454 },
            { "HudV3/hud3_medallion",      458 }, { "HudV3/hud3_arrow", 430 },
            { "HudV3/ledger_window",       512 }, { "HudV3/ledger_card", 512 },
            { "HudV3/ledger_card_warm",    512 }, { "HudV3/ledger_row", 512 },
            { "HudV3/ledger_button",       512 }, { "HudV3/ledger_button_teal", 512 },
            { "HudV3/ledger_plate",        512 }, { "HudV3/menu_window", 512 },
            { "HudV3/menu_titlebar",       512 }, { "HudV3/menu_cell", 512 },
            { "HudV3/menu_cell_hi",        512 }, { "HudV3/menu_close", 512 },
        };

        // Sprites under HudV3/.
        public static bool Has(string name) => Resources.Load<Texture2D>("HudV3/" + name) != null;

        public static Sprite Get(string name, float border = 0f)
            => Load("HudV3/" + name, border);

        public static Sprite Legacy(string path, float border = 0f)
            => Load(path, border);

        static Sprite Load(string path, float border)
        {
            string key = path + "|" + border;
            // The `s != null` test means a cached null (nothing found) or a destroyed sprite is
            // not a hit, so the load is retried on the next call.
            if (Cache.TryGetValue(key, out var s) && s != null) return s;
            var tex = Resources.Load<Texture2D>(path)
                      ?? GameContent.Load<Texture2D>("UI/" + Path.GetFileName(path));
            // The prebaked sprite is cached as found, with no rescaling and no border applied.
            if (tex == null) { Cache[key] = Resources.Load<Sprite>(path); return Cache[key]; }  // maybe prebaked
            // Example: ledger_window has a reference width of 512; a 1024-wide texture gives scale
            // 2, so 200 pixels per unit and a border of 16 becomes 32 pixels. Paths with no
            // RefWidth entry, such as most Legacy paths, keep scale 1.
            float scale = RefWidth.TryGetValue(path, out var w) && w > 0 ? tex.width / w : 1f;
            s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                              100f * scale, 0, SpriteMeshType.FullRect, Vector4.one * border * scale);
            Cache[key] = s;
            return s;
        }

        /// Makes an Image sliced and sets its pixels-per-unit multiplier from the sprite's height
        /// and `height`, so the borders keep their proportion at that size.
        public static void FitSliced(Image img, float height)
        {
            if (img == null || img.sprite == null || height <= 0f) return;
            img.type = Image.Type.Sliced;
            // Sprite height in units at the 100-per-unit reference. Example: a 200 px tall rect at
            // 200 ppu gives 100, and a height of 50 gives a multiplier of 2; the result never
            // drops below 0.1.
            float spriteH = img.sprite.rect.height * 100f / Mathf.Max(1, img.sprite.pixelsPerUnit);
            img.pixelsPerUnitMultiplier = Mathf.Max(0.1f, spriteH / height);
        }

        public static Image Img(Transform parent, string name, Sprite s, Color c, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            // Not a raycast target, so decorative images never swallow taps meant for controls
            // underneath.
            img.sprite = s; img.color = c; img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        public static Text Txt(Transform parent, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
        {
            // The font goes through the Greek swap and the text through L10n.T before either is
            // assigned, so callers pass the untranslated key.
            f = UiFonts.For(f);
            v = L10n.T(v);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = f; t.text = v; t.fontSize = size; t.color = c; t.alignment = a;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false; t.rectTransform.sizeDelta = box;
            return t;
        }

        public static void Outline(Text t, float d)
        {
            // Each call adds another Outline component; the offset (d, -d) shifts the shadow right
            // and down.
            var o = t.gameObject.AddComponent<UnityEngine.UI.Outline>();
            o.effectColor = new Color(0.03f, 0.02f, 0.02f, 0.95f);
            o.effectDistance = new Vector2(d, -d);
        }
    }
}
