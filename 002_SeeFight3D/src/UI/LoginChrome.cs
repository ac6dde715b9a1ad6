/*
 * Loads the login art config once, on first use, and serves its heading, body and italic fonts,
 * falling back one step at a time to the engine's built-in font. It also provides a cached logo
 * shine material, sprite plates loaded from Resources/Login with uniform borders, and a shared
 * three-colour palette.
 */
using SeeFight3D.UI.Login;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>Shared look for the login/register/profile/fleet/explore windows: the heading
    /// and body fonts from the art config, the border-stretch plates, and the palette.</summary>
    public static class LoginChrome
    {
        static LoginArtConfig _cfg;
        static bool _loaded;
        static Material _logoShine;

        // The builtin face stays as the fallback when the art config has no fonts.
        static LoginArtConfig Cfg
        {
            get
            {
                // _loaded records that a load was tried, so a config that comes back null is not
                // looked up again on every access.
                if (!_loaded)
                {
                    _cfg = LoginArtConfig.Load();
                    _loaded = true;
                }
                return _cfg;
            }
        }

        /// <summary>
        /// Fallback order: a missing italic font uses Body, a missing body font uses Heading, and a
        /// missing heading font uses the built-in LegacyRuntime font.
        /// </summary>
        public static Font Heading => Cfg != null && Cfg.headingFont != null ? Cfg.headingFont : Builtin;
        public static Font Body => Cfg != null && Cfg.bodyFont != null ? Cfg.bodyFont : Heading;
        public static Font Italic => Cfg != null && Cfg.bodyItalicFont != null ? Cfg.bodyItalicFont : Body;
        static Font Builtin => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static Material LogoShine()
        {
            // Only a material that was found is cached; if the load returns null, later calls try
            // again.
            if (_logoShine != null) return _logoShine;
            return _logoShine = Resources.Load<Material>("Login/M_LogoShine");
        }

        public static Sprite Sprite(string name, float border)
        {
            // A sprite asset with that name takes priority. Otherwise a plain texture is wrapped
            // into a centred, full-rect sprite at 100 pixels per unit, with the same border on all
            // four sides.
            var s = Resources.Load<Sprite>("Login/" + name);
            if (s != null) return s;
            var tex = Resources.Load<Texture2D>("Login/" + name);
            if (tex == null) return null;
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        public static bool Plate(Image img, string name, float border, float pixelsPerUnit = 1f)
        {
            var sp = Sprite(name, border);
            if (sp == null) return false;
            img.sprite = sp;
            // Sliced mode is used only when the sprite has a non-zero border. Otherwise the image
            // is stretched as a simple sprite.
            img.type = sp.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
            img.pixelsPerUnitMultiplier = pixelsPerUnit;
            // The tint is reset to white so the plate art shows in its own colours. If no sprite
            // is found, the method returns false and leaves the image unchanged.
            img.color = Color.white;
            return true;
        }

        // Palette: amber, foam, deep ink.
        public static readonly Color Gold = new Color(0.96f, 0.80f, 0.42f);
        public static readonly Color Foam = new Color(0.93f, 0.95f, 0.90f);
        public static readonly Color Ink = new Color(0.12f, 0.06f, 0.015f);
    }
}
