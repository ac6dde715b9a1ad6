/*
 * A single overlay menu of tappable tiles, one per Entry, created through Create, which destroys
 * any earlier instance. Build makes the canvas, a full-screen dim, the panel, the title, a close
 * button and one tile per entry, so _tiles and _entries share indices. Layout hides tiles whose
 * show check fails and centres the rest in rows of Cols, resizing the panel to fit. Toggle re-runs
 * Layout just before showing the menu. A tile tap, the close button, a tap on the dim or the
 * Escape key all close it.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// Central navigator for touch play: a 4-column grid of labelled tiles that closes the
    /// instant an action is chosen. Built in code. Which tiles show is decided each time the
    /// menu opens, from each entry's own show check.
    public sealed class TouchMenu : MonoBehaviour
    {
        /// <summary>
        /// A null show means the tile is always visible; special selects the Danger button fill.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string icon;        // HudArt sprite name
            public readonly string label;
            public readonly Action click;
            public readonly Func<bool> show;
            public readonly bool special;       // draw in the highlighted style

            public Entry(string icon, string label, Action click, Func<bool> show = null, bool special = false)
            {
                this.icon = icon;
                this.label = label;
                this.click = click;
                this.show = show;
                this.special = special;
            }
        }

        const int Cols = 4;
        /// <summary>
        /// Sizes in the 1920×1080 reference units set on the CanvasScaler.
        /// </summary>
        const float TileW = 250f, TileH = 190f, Gap = 22f;

        public static TouchMenu Instance { get; private set; }
        /// <summary>
        /// False before Build has made the canvas, or when there is no instance.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._canvas != null && Instance._canvas.activeSelf;
        /// <summary>
        /// Parallel to the entry list and includes tiles that Layout currently hides.
        /// </summary>
        public IReadOnlyList<RectTransform> Tiles => _tiles;

        GameObject _canvas;
        RectTransform _panel;
        List<Entry> _entries;
        readonly List<RectTransform> _tiles = new List<RectTransform>();

        public static TouchMenu Create(List<Entry> entries)
        {
            // Destroy runs at end of frame, after the new instance's Awake has already taken
            // Instance, so the old one's OnDestroy leaves Instance alone (see its equality check).
            if (Instance != null) Destroy(Instance.gameObject);
            var m = new GameObject("TouchMenu").AddComponent<TouchMenu>();
            m._entries = entries;
            m.Build();
            return m;
        }

        void Awake() => Instance = this;
        /// <summary>
        /// Only clears Instance if it still points here, so a replaced menu being destroyed late
        /// does not wipe the new one.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Toggle()
        {
            // Closing skips Layout; show checks are evaluated only at the moment of opening.
            if (!_canvas.activeSelf) Layout();   // recompute on open: state may have changed since build
            _canvas.SetActive(!_canvas.activeSelf);
        }
        public void Close() => _canvas.SetActive(false);

        /// Tap the entry at index i, exactly as pressing its button would.
        public void DebugTap(int i)
        {
            // Ignores the show check, so a currently hidden entry can still be tapped this way.
            if (i < 0 || i >= _entries.Count) return;
            Tap(_entries[i]);
        }

        void Tap(Entry e)
        {
            Close();                                   // close first so the action is never trapped under the dim
            // If the action throws, the tap sound below is not played.
            e.click?.Invoke();
            CombatAudio.Ensure().PlayImpact(2.4f, 0.1f);
        }

        void Build()
        {
            _canvas = new GameObject("TouchMenuCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            _canvas.transform.SetParent(transform, false);
            var cv = _canvas.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 118;
            var scaler = _canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when scaling to screens of other aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            var dim = Img(_canvas.transform, new Color(0, 0, 0, 0.55f), Vector2.zero);   // tap outside to close
            dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
            dim.raycastTarget = true;
            dim.gameObject.AddComponent<HudPointer>().Click = Close;

            var panel = Img(_canvas.transform, Color.white, new Vector2(1060, 600));
            UiStyle.Window(panel, 26);
            // The panel takes raycasts so taps on its empty area stop here instead of reaching the
            // dim behind it and closing the menu.
            panel.raycastTarget = true;
            // Placeholder size; Layout overwrites sizeDelta to fit the visible tiles.
            _panel = panel.rectTransform; _panel.anchoredPosition = new Vector2(0, -20);

            // Translated here because the local Txt helper, unlike HudArt.Txt, does not call
            // L10n.T; entry labels are passed through as given.
            var title = Txt(_panel, L10n.T("Menu"), LoginChrome.Heading, 40, new Color(1f, 0.88f, 0.58f), new Vector2(400, 50));
            title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            title.rectTransform.anchoredPosition = new Vector2(0, -40);

            // Close button in the top-right of the panel.
            var close = Img(_panel, Color.white, new Vector2(64, 64));
            close.sprite = HudArt.Get("menu_close", 0f);
            close.raycastTarget = true;
            // Pivot and anchors both at the top-right corner, so the negative offset moves the
            // button inward from that corner.
            close.rectTransform.pivot = close.rectTransform.anchorMax = close.rectTransform.anchorMin = new Vector2(1, 1);
            close.rectTransform.anchoredPosition = new Vector2(-16, -12);
            close.gameObject.AddComponent<HudPointer>().Click = Close;
            // Grows the 64×64 button's tap area to 100×100 only when mobile controls are active.
            TouchPad.Add(close.rectTransform, 100, 100);

            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                var tile = new GameObject("Tile_" + e.icon,
                    typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Image>();
                tile.transform.SetParent(_panel, false);
                tile.rectTransform.sizeDelta = new Vector2(TileW, TileH);
                tile.rectTransform.anchorMin = tile.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                UiStyle.Button(tile, e.special ? UiStyle.Kind.Danger : UiStyle.Kind.Normal, 18);

                var icon = Img(tile.rectTransform, Color.white, new Vector2(104, 104));
                // Only the menu_decks icon has a legacy fallback; any other missing icon leaves
                // the sprite null.
                icon.sprite = HudArt.Get(e.icon, 0f) ?? (e.icon == "menu_decks" ? HudArt.Legacy("HudV2/Econ/deck_gold", 0f) : null);
                icon.preserveAspect = true;
                icon.rectTransform.anchoredPosition = new Vector2(0, 24);
                if (icon.sprite == null) icon.enabled = false;

                var label = Txt(tile.rectTransform, e.label, UiFonts.SemiBold, 24,
                    UiStyle.ButtonText, new Vector2(234, 40));
                // Without an icon the label moves to the tile centre and is drawn larger.
                label.rectTransform.anchoredPosition = new Vector2(0, icon.enabled ? -62f : 0f);
                if (!icon.enabled) label.fontSize = 30;

                var entry = e;
                tile.GetComponent<Button>().onClick.AddListener(() => Tap(entry));
                _tiles.Add(tile.rectTransform);
            }
            Layout();
            // Built hidden; the first Toggle shows it.
            _canvas.SetActive(false);
        }

        void Layout()
        {
            var visible = new List<int>();
            for (int i = 0; i < _entries.Count; i++)
            {
                bool show = _entries[i].show == null || _entries[i].show();
                _tiles[i].gameObject.SetActive(show);
                if (show) visible.Add(i);
            }
            // At least one row, so a menu with nothing visible still gets a panel of one tile
            // row's height. Example: 6 visible gives 2 rows, a panel of 4·250+3·22+60 = 1126 wide
            // and 2·190+22+120 = 522 tall.
            int rows = Mathf.Max(1, Mathf.CeilToInt(visible.Count / (float)Cols));
            _panel.sizeDelta = new Vector2(Cols * TileW + (Cols - 1) * Gap + 60, rows * TileH + (rows - 1) * Gap + 120);
            for (int p = 0; p < visible.Count; p++)
            {
                int row = p / Cols, col = p % Cols;
                // A short last row is centred on its own count. Example: 6 visible, p = 5 gives
                // row 1, col 1, inRow 2, so x = (1−0.5)·272 = 136 and y = −96−212−95 = −403 from
                // the panel's top centre.
                int inRow = Mathf.Min(Cols, visible.Count - row * Cols);
                _tiles[visible[p]].anchoredPosition = new Vector2(
                    (col - (inRow - 1) / 2f) * (TileW + Gap), -96f - row * (TileH + Gap) - TileH / 2f);
            }
        }

        void Update()
        {
            // Keyboard.current is null on devices with no keyboard, so Escape is checked only when
            // one exists.
            if (IsOpen && UnityEngine.InputSystem.Keyboard.current != null
                && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame) Close();
        }

        static Image Img(Transform p, Color c, Vector2 size)
        {
            var i = new GameObject("Img", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            i.transform.SetParent(p, false);
            i.color = c;
            i.raycastTarget = false;
            i.rectTransform.sizeDelta = size;
            return i;
        }
        /// <summary>
        /// Unlike HudArt.Txt, wraps horizontally, always centres, and does not translate the text.
        /// </summary>
        static Text Txt(Transform p, string v, Font f, int size, Color c, Vector2 box)
        {
            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(p, false);
            t.font = UiFonts.For(f); t.fontSize = size; t.color = c;
            t.alignment = TextAnchor.MiddleCenter; t.text = v;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false; t.rectTransform.sizeDelta = box;
            return t;
        }
    }
}
