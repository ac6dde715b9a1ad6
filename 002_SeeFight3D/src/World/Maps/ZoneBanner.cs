/*
 * Shows one transient banner at a time. Show destroys any banner still playing, then creates a new
 * object whose Play coroutine builds an overlay canvas with a title, optional subtitle and
 * decorations. The coroutine fades the banner in, holds it, fades it out and destroys the object.
 * Nothing is shown in batch mode. All timing uses unscaled time, so a paused or slowed game does
 * not stall the banner. HeadingFont and MakeText are public helpers with the same font fallback
 * and label settings.
 */
using System.Collections;
using SeeFight3D.UI.Login;
using SeeFight3D.UI;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.World.Maps
{
    /// <summary>Transient zone / arena / respawn announcement. Renders over the
    /// world scene in Screen Space without joining the gameplay UI controller.</summary>
    public sealed class ZoneBanner : MonoBehaviour
    {
        /// <summary>
        /// The banner currently playing; after it destroys itself, Unity's equality check treats
        /// this reference as null.
        /// </summary>
        static ZoneBanner _current;

        public static void Show(string title, string subtitle, bool compact = false)
        {
            if (Application.isBatchMode) return;
            // Destroying the old object also stops its coroutine and removes its canvas, so
            // banners never stack.
            if (_current != null) Destroy(_current.gameObject);
            var go = new GameObject("ZoneBanner");
            _current = go.AddComponent<ZoneBanner>();
            _current.StartCoroutine(_current.Play(title, subtitle, compact));
        }

        public static Font HeadingFont()
        {
            // Fallback order: the configured heading font, then the built-in legacy runtime font.
            var cfg = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            if (cfg != null && cfg.headingFont != null) return cfg.headingFont;
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        static Font ItalicFont()
        {
            // When the configured italic font is missing, the heading font chain is used instead.
            var cfg = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            if (cfg != null && cfg.bodyItalicFont != null) return cfg.bodyItalicFont;
            return HeadingFont();
        }

        // A localised, centred, non-wrapping label placed under the parent.
        public static Text MakeText(Transform parent, string value, Font font, int size,
            Color color, Vector2 pos)
        {
            // The text is localised before it is assigned; the rect is a fixed 1600 wide and 1.4
            // times the font size tall, and overflow lets long text extend past it.
            value = L10n.T(value);
            var g = new GameObject("Text");
            g.transform.SetParent(parent, false);
            var t = g.AddComponent<Text>();
            t.font = font; t.text = value; t.fontSize = size; t.color = color;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = new Vector2(1600f, size * 1.4f);
            t.rectTransform.anchoredPosition = pos;
            return t;
        }

        IEnumerator Play(string title, string subtitle, bool compact)
        {
            var canvasGo = new GameObject("ZoneCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            // Sorting order 117 draws this canvas above overlay canvases with a lower order, such
            // as the storm flash at 1.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 117;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Positions and sizes below are in 1920x1080 reference pixels and scale with the
            // screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            var group = canvasGo.GetComponent<CanvasGroup>();
            group.alpha = 0f; group.blocksRaycasts = false;

            var root = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(canvasGo.transform, false);
            // Compact banners sit higher (y 360 instead of 235) and smaller (scale 0.42 instead of
            // 0.72).
            root.anchoredPosition = compact ? new Vector2(0f, 360f) : new Vector2(0f, 235f);
            float scale = compact ? 0.42f : 0.72f;
            root.localScale = Vector3.one * scale;

            // If a sprite is missing, its decoration is skipped and the text still shows.
            var glow = Resources.Load<Sprite>("Login/T_LoginGlow");
            if (glow != null)
            {
                var shade = new GameObject("Shade", typeof(RectTransform)).AddComponent<Image>();
                shade.transform.SetParent(root, false);
                shade.sprite = glow; shade.color = new Color(0.010f, 0.040f, 0.060f, 0.78f);
                shade.rectTransform.sizeDelta = new Vector2(1500f, 380f);
                shade.raycastTarget = false;
            }

            var accent = new Color(1f, 0.86f, 0.5f);
            var title_text = MakeText(root, title, HeadingFont(), 104, accent, new Vector2(0f, 20f));
            var outline = title_text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.130f, 0.086f, 0.040f, 0.95f);
            outline.effectDistance = new Vector2(3f, -3f);
            var shadow = title_text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.60f); shadow.effectDistance = new Vector2(0f, -6f);

            var divider = Resources.Load<Sprite>("Login/T_LoginDivider");
            if (divider != null)
            {
                var div = new GameObject("Divider", typeof(RectTransform)).AddComponent<Image>();
                div.transform.SetParent(root, false);
                div.sprite = divider; div.rectTransform.sizeDelta = new Vector2(760f, 34f);
                div.rectTransform.anchoredPosition = new Vector2(0f, -52f);
                div.raycastTarget = false;
            }
            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = MakeText(root, subtitle, ItalicFont(), 40, new Color(0.97f, 0.92f, 0.80f, 1f), new Vector2(0f, -98f));
                var so = sub.gameObject.AddComponent<Outline>();
                so.effectColor = new Color(0f, 0f, 0f, 0.90f); so.effectDistance = new Vector2(2f, -2f);
            }
            float t = 0f;
            while (t < 1f)
            {
                // Ease-out cubic curve: for example, t = 0.5 gives e = 0.875; the scale shrinks
                // from 1.08 to 1 times, and the fade-in lasts 1.1 s.
                float e = 1f - Mathf.Pow(1f - t, 3f);
                group.alpha = e;
                root.localScale = Vector3.one * scale * Mathf.Lerp(1.08f, 1f, e);
                yield return null;
                t += Time.unscaledDeltaTime / 1.1f;
            }
            // Snaps to the exact end values, because the loop exits before t reaches 1.
            group.alpha = 1f; root.localScale = Vector3.one * scale;
            // The banner holds for 1.8 s if compact and 2.8 s otherwise, then fades out linearly
            // over 1.3 s.
            yield return new WaitForSecondsRealtime(compact ? 1.8f : 2.8f);
            t = 0f;
            while (t < 1f) { group.alpha = 1f - t; yield return null; t += Time.unscaledDeltaTime / 1.3f; }
            // Destroying the object also removes the canvas it built.
            Destroy(gameObject);
        }
    }

}
