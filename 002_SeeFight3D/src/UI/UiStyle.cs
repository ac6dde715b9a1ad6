using SeeFight3D.Combat;
using SeeFight3D.Net;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// Design tokens, one place. Chrome is drawn as flat tinted fills with rounded corners
    /// through RoundedBar.
    public static class UiStyle
    {
        public enum Kind { Normal, Primary, Danger, Selected, Ok, Join, Reward = Ok, Secondary = Normal, Neutral = Normal, Active = Selected, Highlight = Selected, Bronze = Primary, SetSail = Primary }

        public static readonly Color ButtonText = new Color(1.00f, 0.88f, 0.58f);
        public static readonly Color WindowFill = new Color(0.075f, 0.09f, 0.105f, 0.96f);
        public static readonly Color CardFill = new Color(0f, 0f, 0f, 0.42f);

        public static Color Fill(Kind k)
        {
            switch (k)
            {
                case Kind.Primary: return new Color(0.42f, 0.29f, 0.08f, 0.88f);
                case Kind.Danger:  return new Color(0.38f, 0.06f, 0.05f, 0.86f);
                case Kind.Selected: return new Color(0.55f, 0.38f, 0.1f, 0.9f);
                case Kind.Ok:       return new Color(0.12f, 0.34f, 0.14f, 0.88f);
                case Kind.Join:     return new Color(0.05f, 0.32f, 0.34f, 0.88f);
                default:            return new Color(0f, 0f, 0f, 0.66f);
            }
        }

        /// Button face: a rounded fill, plus a light wash that lifts on hover. Keeps the
        /// widget's own text child.
        public static void Button(Image img, Kind kind = Kind.Normal, float radius = 12f)
        {
            if (img == null) return;
            // The sprite is cleared so RoundedBar draws the shape; any sprite set before is lost.
            img.sprite = null;
            img.type = Image.Type.Simple;
            img.color = Fill(kind);
            RoundedBar.Apply(img, radius);
            var b = img.GetComponent<Button>();
            if (b != null)
            {
                var c = b.colors;
                c.normalColor = Color.white;
                // Adds to white, giving channels above 1 so the multiplied fill brightens warmly
                // on hover.
                c.highlightedColor = new Color(1f, 1f, 1f, 1f) * 1.0f + new Color(0.6f, 0.5f, 0.3f, 0); // warm lift
                c.pressedColor = new Color(0.8f, 0.78f, 0.75f, 1f);
                // Selected stays plain white so a tapped button does not look stuck highlighted.
                c.selectedColor = Color.white;
                c.colorMultiplier = 1f;
                c.fadeDuration = 0.06f;
                b.colors = c;
            }
            // Strip any Outline left on the image: it would draw a sharp border around the
            // rounded face.
            foreach (var o in img.GetComponents<Outline>()) Object.Destroy(o);
        }

        /// Panel chrome: flat tinted fill with rounded corners.
        public static void Window(Image img, float radius = 18f)
        {
            if (img == null) return;
            // Same steps as Button but with no colour transitions, since panels are not
            // interactive.
            img.sprite = null;
            img.type = Image.Type.Simple;
            img.color = WindowFill;
            RoundedBar.Apply(img, radius);
        }

        /// A card tile's recess: a flat translucent fill with rounded corners.
        public static void Card(Image img, float radius = 12f)
        {
            if (img == null) return;
            img.sprite = null;
            img.type = Image.Type.Simple;
            img.color = CardFill;
            RoundedBar.Apply(img, radius);
        }
    }
}
