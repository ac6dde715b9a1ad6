using UnityEngine;

namespace SeeFight3D.UI
{
    /// The game's type, in one place: Inter in three weights, loaded from Resources.
    public static class UiFonts
    {
        static Font _regular, _semi, _bold;

        /// <summary>
        /// Loaded once and cached; the null check also reloads after Unity destroys the asset.
        /// </summary>
        public static Font Regular => _regular != null ? _regular : _regular = Load("Fonts/Inter-Regular");
        public static Font SemiBold => _semi != null ? _semi : _semi = Load("Fonts/Inter-SemiBold");
        public static Font Bold => _bold != null ? _bold : _bold = Load("Fonts/Inter-Bold");

        /// For Greek, Crimson Text faces are swapped for Inter: italics to Regular, the rest
        /// to SemiBold. Every other font and language passes through unchanged.
        public static Font For(Font f)
        {
            // Only Greek remaps; null passes through unchanged.
            if (f == null || L10n.Code != "el") return f;
            if (!f.name.StartsWith("CrimsonText")) return f;
            // Any non-italic Crimson weight maps to SemiBold.
            if (!f.name.Contains("Italic")) return SemiBold;
            return Regular;
        }

        static Font Load(string path)
        {
            var f = Resources.Load<Font>(path);
            if (f != null) return f;
            // Fall through to the engine default rather than render nothing.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
    }
}
