// Stand-in for the Unity engine: uGUI graphics (Graphic, Image, RawImage, Text, effects, masks), CanvasScaler and GraphicRaycaster.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>Counts of the last text laid out (visible characters: the text without rich-text tags).</summary>
    public sealed class TextGenerator
    {
        internal string m_Text = "";
        public int characterCountVisible => m_Text.Length;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// An unset material stays null in this stub, where Unity's getter falls back to the
        /// default material. materialForRendering likewise skips the material modifiers, such as
        /// Mask, that Unity applies.
        /// </summary>
        public virtual Material material { get; set; }
        public virtual Material materialForRendering => material;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        float m_FillAmount = 1;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>Keeps its text and settings; preferred sizes are estimates (half an em a character, 1.15 em a line).</summary>
    public class Text : Graphic
    {
        string m_Text = "";
        readonly TextGenerator m_Generator = new TextGenerator();
        static readonly Regex s_Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1;

        internal string Plain => supportRichText ? s_Tags.Replace(m_Text, "") : m_Text;
        public TextGenerator cachedTextGenerator { get { m_Generator.m_Text = Plain; return m_Generator; } }

        float CharWidth => fontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f);
        float LineHeight => fontSize * 1.15f * lineSpacing;

        public float preferredWidth
        {
            get { float w = 0; foreach (var line in Plain.Split('\n')) w = Mathf.Max(w, line.Length * CharWidth); return w; }
        }

        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0;
                int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0 ? Mathf.Max(1, (int)(width / CharWidth)) : int.MaxValue;
                int lines = 0;
                foreach (var line in Plain.Split('\n')) lines += Mathf.Max(1, (line.Length + perLine - 1) / perLine);
                return lines * LineHeight;
            }
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>Clips raycasts (and the player's screen print) to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector2Int softness { get; set; }
    }

    /// <summary>Gives the canvas its scale factor (read by Canvas.scaleFactor).</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        internal float Factor()
        {
            // This stub also returns scaleFactor for ConstantPhysicalSize. Unity derives that
            // mode's factor from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var r = referenceResolution;
            if (r.x <= 0 || r.y <= 0) return 1;
            float sx = Screen.width / r.x, sy = Screen.height / r.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(sx, sy);
                case ScreenMatchMode.Shrink: return Mathf.Max(sx, sy);
                default:
                    float log = Mathf.Lerp(Mathf.Log(sx, 2), Mathf.Log(sy, 2), matchWidthOrHeight);
                    return Mathf.Pow(2, log);
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
