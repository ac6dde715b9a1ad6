/*
 * Builds a logbook window entirely from code and shows the local captain's entries one page at a
 * time, filtered by category. Ensure creates a single instance, which builds a hidden canvas and
 * subscribes to CaptainProfile.LogbookArrived. Opening the window, choosing a category or paging
 * sets _cat and _page and calls Ask, which calls RequestLogbook. Results come back through OnPage,
 * which ignores pages for any other category and writes the entries into sixteen prebuilt rows.
 * While page 1 is showing, Ask runs again every ten seconds.
 */
using System.Collections.Generic;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>The captain's logbook: a category dropdown over a paged two-column table
    /// (Date, Event), with each entry tinted by its category.</summary>
    public sealed class LogbookWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// second instance's teardown cannot null out the live one.
        /// </summary>
        public static LogbookWindow Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance._open;

        /// <summary>
        /// Sizes in reference pixels; the CaptainProfile scaler in Build maps a 1920x1080 reference
        /// onto the real screen.
        /// </summary>
        const float W = 980f, H = 672;
        const float RowH = 26f;

        /// <summary>
        /// _win's parent is the canvas, so Open and Close toggle the whole window through
        /// _win.parent rather than through _win itself.
        /// </summary>
        RectTransform _win, _table, _menu;
        Text _catLabel, _pageLabel, _empty;
        /// <summary>
        /// Sixteen fixed row slots are created once in Build and refilled in place by OnPage; no
        /// row is ever added or removed afterwards.
        /// </summary>
        readonly List<(Image img, Text date, Text at)> _rows = new();
        bool _open;
        /// <summary>
        /// An empty category means every category; it is also what "Select all" passes to Show.
        /// </summary>
        string _cat = "";
        /// <summary>
        /// One-based page number. OnPage overwrites it with the page number that arrives.
        /// </summary>
        int _page = 1;
        /// <summary>
        /// Unscaled-time deadline for the next automatic refresh. Each call to Ask pushes it ten
        /// seconds ahead.
        /// </summary>
        float _refreshAt;
        /// <summary>
        /// The last page OnPage accepted. The » and › buttons read its page count; before any page
        /// arrives they fall back to page 1.
        /// </summary>
        LogbookPage _last;

        public LogbookPage Last => _last;

        /// <summary>
        /// Returns the existing instance, or creates one and builds its UI. Returns null in batch
        /// mode, so every caller has to handle null.
        /// </summary>
        public static LogbookWindow Ensure()
        {
            if (Application.isBatchMode) return null;
            if (Instance != null) return Instance;
            var go = new GameObject("LogbookWindow");
            var w = go.AddComponent<LogbookWindow>();
            w.Build();
            return w;
        }

        public static void Toggle()
        {
            var w = Ensure();
            if (w == null) return;
            if (w._open) w.Close(); else w.Open();
        }

        /// <summary>
        /// Awake runs inside AddComponent in Ensure, so Instance is set and the event handler
        /// attached before Build runs.
        /// </summary>
        void Awake()
        {
            Instance = this;
            CaptainProfile.LogbookArrived += OnPage;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            CaptainProfile.LogbookArrived -= OnPage;
        }

        public void Open()
        {
            _open = true;
            // Showing the canvas, closing the category list and requesting a page keeps the open
            // window in step with the current _cat and _page.
            _win.parent.gameObject.SetActive(true);
            _menu.gameObject.SetActive(false);
            Ask();
        }

        public void Close()
        {
            _open = false;
            _win.parent.gameObject.SetActive(false);
        }

        /// <summary>
        /// Changing category always starts again at page 1 and updates the picker label before the
        /// request goes out.
        /// </summary>
        public void Show(string cat)
        {
            _cat = cat ?? "";
            _page = 1;
            _catLabel.text = L10n.T(LogbookCatalog.Label(_cat));
            _menu.gameObject.SetActive(false);
            Ask();
        }

        /// <summary>
        /// The refresh deadline is set even when no profile exists, so a disconnected window
        /// retries every ten seconds while page 1 is showing.
        /// </summary>
        void Ask()
        {
            _refreshAt = Time.unscaledTime + 10f;
            var p = CaptainProfile.Local;
            // Only the empty-state text changes here; rows from an earlier page stay on screen.
            if (p == null) { _empty.text = L10n.T("Not connected."); return; }
            p.RequestLogbook(_cat, _page);
        }

        /// <summary>
        /// The component's own GameObject stays active while only the canvas is hidden, so Update
        /// keeps running and the logbook key can open a closed window.
        /// </summary>
        void Update()
        {
            if (KeyBindings.Pressed(Bind.Logbook)) Toggle();
            if (!_open) return;
            // Escape closes the open category list first and only closes the window on a later
            // press. It is ignored while KeyBindings reports typing.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !KeyBindings.Typing)
            {
                if (_menu.gameObject.activeSelf) _menu.gameObject.SetActive(false);
                else Close();
            }

            // Only page 1 refreshes by itself. For example, Ask at time 100 sets the deadline to
            // 110, and the first frame after 110 asks again.
            if (_page == 1 && Time.unscaledTime > _refreshAt) Ask();
        }

        void OnPage(LogbookPage pg)
        {
            // Pages for another category are dropped, so a late reply that arrives after switching
            // from "battles" to "guild" cannot overwrite the guild view.
            if (pg == null || (pg.cat ?? "") != _cat) return;
            _last = pg;
            // Taking the page number from the reply keeps _page in line with what is shown, even
            // when it differs from what was requested.
            _page = pg.page;
            _pageLabel.text = L10n.F("Page {0} of {1}", pg.page, pg.pages) + "   ·   " + L10n.F("{0} entries", pg.total);
            // A null row array is treated as empty, so every slot is cleared and the empty message
            // appears.
            var rows = pg.rows ?? System.Array.Empty<LogbookEntry>();
            // Slots past the number of entries are blanked and reset to white; entries beyond the
            // sixteenth are not shown.
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                bool on = i < rows.Length;
                // t is read as Unix seconds and shown in the player's local time zone with a fixed
                // 24-hour format.
                r.date.text = on ? System.DateTimeOffset.FromUnixTimeSeconds(rows[i].t).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
                r.at.text = on ? rows[i].text : "";
                r.at.color = on ? Tint(rows[i].c) : Color.white;
            }

            _empty.text = rows.Length == 0 ? L10n.T("Nothing in the logbook here yet. Entries are kept for 7 days.") : "";
        }

        /// <summary>
        /// Maps an entry's category key to a text colour. Keys that are not listed, including null,
        /// fall through to an off-white.
        /// </summary>
        static Color Tint(string c) => c switch
        {
            "paid" or "used" => new Color(1f, 0.74f, 0.58f),
            "received" or "cauldron" or "treasures" => new Color(0.98f, 0.88f, 0.55f),
            "battles" => new Color(1f, 0.6f, 0.55f),
            "guild" => new Color(0.78f, 0.7f, 1f),
            "rank" or "events" or "quests" => new Color(0.65f, 0.92f, 0.7f),
            _ => new Color(0.93f, 0.9f, 0.84f)
        };

        /// <summary>
        /// Everything is built once, with hard-coded offsets relative to the W by H frame. The
        /// canvas is deactivated at the end, so the window starts closed.
        /// </summary>
        void Build()
        {
            var canvasGO = new GameObject("LogbookCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGO.transform.SetParent(transform, false);
            var canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 122;
            var scaler = canvasGO.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 blends width and height matching, so the window scales evenly on
            // screens wider or taller than 16:9.
            scaler.matchWidthOrHeight = 0.5f;

            var frame = Img(canvasGO.transform, Color.white, new Vector2(W, H));
            UiStyle.Window(frame, 22f);
            frame.raycastTarget = true;
            _win = frame.rectTransform;
            _win.anchoredPosition = new Vector2(0, -40);

            var icon = Img(_win, Color.white, new Vector2(64, 64));
            icon.sprite = HudArt.Get("menu_logbook");
            icon.preserveAspect = true;
            Place(icon.rectTransform, new Vector2(62, -52));
            var title = Txt(_win, L10n.T("Logbook"), LoginChrome.Heading, 40, new Color(1f, 0.88f, 0.58f), TextAnchor.MiddleLeft, new Vector2(400, 52));
            Place(title.rectTransform, new Vector2(310, -52));

            var close = Img(_win, Color.white, new Vector2(44, 44));
            close.sprite = HudArt.Get("menu_close");
            close.raycastTarget = true;
            Place(close.rectTransform, new Vector2(-22, -22), new Vector2(1, 1), new Vector2(1, 1));
            // The close icon uses HudPointer for clicks, and TouchPad.Add gives it a 100 by 100
            // touch area.
            close.gameObject.AddComponent<HudPointer>().Click = Close;
            TouchPad.Add(close.rectTransform, 100, 100);

            // The category picker.
            var drop = Button(_win, "", new Vector2(-84, -52), new Vector2(300, 42), UiStyle.Kind.Normal,
                () => _menu.gameObject.SetActive(!_menu.gameObject.activeSelf), new Vector2(1, 1), new Vector2(1, 0.5f));
            // The label created by Button is reused as the picker's caption. It is left-aligned
            // and inset 16 pixels to leave room for the caret on the right.
            _catLabel = drop.GetComponentInChildren<Text>();
            _catLabel.alignment = TextAnchor.MiddleLeft;
            _catLabel.rectTransform.offsetMin = new Vector2(16, 0);
            _catLabel.text = L10n.T("Select all");
            var caret = Txt(drop.rectTransform, "▼", UiFonts.Regular, 16, UiStyle.ButtonText, TextAnchor.MiddleRight, new Vector2(40, 30));
            Place(caret.rectTransform, new Vector2(-14, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));

            // Paging row.
            Pad(Button(_win, "«", new Vector2(40, -112), new Vector2(46, 36), UiStyle.Kind.Normal, () => { _page = 1; Ask(); }, new Vector2(0, 1), new Vector2(0, 0.5f)));
            // "‹" never goes below page 1. "«", just above, jumps straight to page 1.
            Pad(Button(_win, "‹", new Vector2(92, -112), new Vector2(46, 36), UiStyle.Kind.Normal, () => { _page = Mathf.Max(1, _page - 1); Ask(); }, new Vector2(0, 1), new Vector2(0, 0.5f)));
            // "»" jumps to the last page reported by the most recent accepted reply.
            Pad(Button(_win, "»", new Vector2(-40, -112), new Vector2(46, 36), UiStyle.Kind.Normal, () => { _page = _last != null ? _last.pages : 1; Ask(); }, new Vector2(1, 1), new Vector2(1, 0.5f)));
            // "›" stops at the last page, so on page 3 of 3 it requests page 3 again.
            Pad(Button(_win, "›", new Vector2(-92, -112), new Vector2(46, 36), UiStyle.Kind.Normal, () => { _page = _last != null ? Mathf.Min(_last.pages, _page + 1) : 1; Ask(); }, new Vector2(1, 1), new Vector2(1, 0.5f)));
            _pageLabel = Txt(_win, "", UiFonts.Regular, 16, new Color(0.8f, 0.84f, 0.9f), TextAnchor.MiddleCenter, new Vector2(500, 30));
            Place(_pageLabel.rectTransform, new Vector2(0, -112), new Vector2(0.5f, 1));

            // The table: a two-column ledger with ruled rows.
            var tableImg = Img(_win, Color.white, Vector2.zero);
            UiStyle.Card(tableImg, 14f);
            _table = tableImg.rectTransform;
            _table.anchorMin = Vector2.zero; _table.anchorMax = Vector2.one;
            // The table is inset 34 pixels on each side, 56 from the bottom and 140 from the top.
            // With H = 672 that leaves 476 pixels of height for the header and rows.
            _table.offsetMin = new Vector2(34, 56);
            _table.offsetMax = new Vector2(-34, -140);

            var head = Img(_table, new Color(0, 0, 0, 0.45f), Vector2.zero);
            head.rectTransform.anchorMin = new Vector2(0, 1);
            head.rectTransform.anchorMax = new Vector2(1, 1);
            head.rectTransform.pivot = new Vector2(0.5f, 1);
            head.rectTransform.offsetMin = new Vector2(6, -40);
            head.rectTransform.offsetMax = new Vector2(-6, -6);
            var hd = Txt(head.rectTransform, L10n.T("Date"), UiFonts.SemiBold, 17, new Color(1f, 0.88f, 0.58f), TextAnchor.MiddleLeft, new Vector2(200, 30));
            Place(hd.rectTransform, new Vector2(14, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f));
            var ha = Txt(head.rectTransform, L10n.T("Event"), UiFonts.SemiBold, 17, new Color(1f, 0.88f, 0.58f), TextAnchor.MiddleLeft, new Vector2(500, 30));
            Place(ha.rectTransform, new Vector2(214, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f));

            // Rows alternate faint light and dark fills to rule the ledger.
            for (int i = 0; i < 16; i++)
            {
                var row = Img(_table, i % 2 == 0 ? new Color(1, 1, 1, 0.035f) : new Color(0, 0, 0, 0.12f), Vector2.zero);
                var rt = row.rectTransform;
                rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(0.5f, 1);
                // Each row sits 46 pixels below the top, past the header. Row 0 spans -46 to -72,
                // and row 15 spans -436 to -462, which still fits inside the 476-pixel table.
                float y = -46f - i * RowH;
                rt.offsetMin = new Vector2(6, y - RowH);
                rt.offsetMax = new Vector2(-6, y);
                var d = Txt(rt, "", UiFonts.Regular, 15, new Color(0.72f, 0.78f, 0.86f), TextAnchor.MiddleLeft, new Vector2(196, RowH));
                Place(d.rectTransform, new Vector2(14, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f));
                var a = Txt(rt, "", UiFonts.Regular, 16, Color.white, TextAnchor.MiddleLeft, new Vector2(682, RowH));
                // Event text overflows sideways instead of wrapping, so each entry stays on its
                // 26-pixel line. With rich text off, any markup in an entry is shown exactly as
                // typed.
                a.horizontalOverflow = HorizontalWrapMode.Overflow;
                a.supportRichText = false;
                Place(a.rectTransform, new Vector2(214, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f));
                _rows.Add((row, d, a));
            }

            // The ruled column edge.
            var edge = Img(_table, new Color(1f, 0.88f, 0.58f, 0.18f), new Vector2(2, 10));
            // A 2-pixel vertical line at x 205–207 that separates the Date column from the Event
            // column (which starts at 214).
            edge.rectTransform.anchorMin = new Vector2(0, 0); edge.rectTransform.anchorMax = new Vector2(0, 1);
            edge.rectTransform.offsetMin = new Vector2(205, 8); edge.rectTransform.offsetMax = new Vector2(207, -8);

            // Centred over the table. OnPage and Ask use it for the "nothing here" and "not
            // connected" messages.
            _empty = Txt(_table, "", UiFonts.Regular, 18, new Color(0.8f, 0.84f, 0.9f), TextAnchor.MiddleCenter, new Vector2(700, 40));
            Place(_empty.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f));
            _empty.fontStyle = FontStyle.Italic;

            var note = Txt(_win, L10n.T("Entries are kept for 7 days."), UiFonts.Regular, 14, new Color(1, 1, 1, 0.45f), TextAnchor.MiddleCenter, new Vector2(600, 24));
            Place(note.rectTransform, new Vector2(0, 28), new Vector2(0.5f, 0));

            // The dropdown list itself: one line per category, then "Select all",
            // sitting directly under the picker.
            var itemH = 34f;
            // The height holds one line per category plus "Select all", with 40 pixels of padding.
            // For example, 5 categories give 40 + 6 × 34 = 244.
            var menuH = 40f + (LogbookCatalog.Categories.Length + 1) * itemH;
            var menuImg = Img(_win, new Color(0.05f, 0.06f, 0.07f, 0.97f), new Vector2(300, menuH));
            UiStyle.Card(menuImg, 12f);
            // The dark fill is set again after UiStyle.Card, so the menu ends up with this colour
            // whatever Card assigned.
            menuImg.color = new Color(0.05f, 0.06f, 0.07f, 0.97f);
            menuImg.raycastTarget = true;
            _menu = menuImg.rectTransform;
            // Uses the same right-anchored x as the picker and sits just below it, so the list
            // drops down from the button.
            Place(_menu, new Vector2(-84, -76), new Vector2(1, 1), new Vector2(1, 1));
            float yy = -20f;
            foreach (var key in LogbookCatalog.Categories)
            {
                // Each lambda binds its own category key.
                var k = key;
                MenuItem(L10n.T(LogbookCatalog.Label(k)), yy, () => Show(k));
                yy -= itemH;
            }
            MenuItem(L10n.T("Select all"), yy, () => Show(""), true);
            _menu.gameObject.SetActive(false);

            // Hiding the canvas rather than this GameObject keeps Update running while the window
            // is closed.
            canvasGO.SetActive(false);
        }

        // One dropdown line: gold text with a gold highlight on hover.
        void MenuItem(string label, float y, System.Action click, bool bold = false)
        {
            var img = Img(_menu, new Color(1, 1, 1, 0f), new Vector2(280, 32));
            img.raycastTarget = true;
            // Lines are 32 pixels tall with their centres 16 pixels below y, so the first line
            // spans -20 to -52 and each later line sits 34 pixels lower.
            Place(img.rectTransform, new Vector2(0, y - 16f), new Vector2(0.5f, 1));
            var t = Txt(img.rectTransform, label, bold ? UiFonts.SemiBold : UiFonts.Regular, 17, new Color(1f, 0.88f, 0.58f), TextAnchor.MiddleLeft, Vector2.zero);
            t.rectTransform.anchorMin = Vector2.zero; t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = new Vector2(14, 0); t.rectTransform.offsetMax = Vector2.zero;
            var p = img.gameObject.AddComponent<HudPointer>();
            p.Click = click;
            p.Enter = () => img.color = new Color(1f, 0.88f, 0.58f, 0.14f);
            p.Exit = () => img.color = new Color(1f, 1f, 1f, 0f);
        }

        static void Pad(Image b)
        {
            // Enlarges the touch area of the small paging buttons to 52 by 84.
            TouchPad.Add(b.rectTransform, 52f, 84f);
        }

        /// <summary>
        /// Builds a styled UI button whose label fills the button. The anchor defaults to the
        /// parent's top centre, and the pivot is handed on to Place.
        /// </summary>
        Image Button(RectTransform p, string label, Vector2 pos, Vector2 size, UiStyle.Kind kind, System.Action click,
            Vector2? anchor = null, Vector2? pivot = null)
        {
            var go = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            var img = go.GetComponent<Image>();
            img.transform.SetParent(p, false);
            img.rectTransform.sizeDelta = size;
            Place(img.rectTransform, pos, anchor ?? new Vector2(0.5f, 1), pivot);
            UiStyle.Button(img, kind);
            var t = Txt(img.rectTransform, label, UiFonts.SemiBold, 20, UiStyle.ButtonText, TextAnchor.MiddleCenter, Vector2.zero);
            t.rectTransform.anchorMin = Vector2.zero; t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
            // The action is wrapped so it is called through the Button's onClick event.
            go.GetComponent<Button>().onClick.AddListener(() => click());
            return img;
        }

        /// <summary>
        /// Sets anchorMin and anchorMax to the same point, so the element keeps its own size. The
        /// anchor defaults to top-left and the pivot to the centre.
        /// </summary>
        static void Place(RectTransform rt, Vector2 pos, Vector2? anchor = null, Vector2? pivot = null)
        {
            var a = anchor ?? new Vector2(0, 1);
            rt.anchorMin = rt.anchorMax = a;
            rt.pivot = pivot ?? new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Images ignore raycasts by default; interactive ones turn raycastTarget back on after
        /// creation.
        /// </summary>
        static Image Img(Transform p, Color c, Vector2 size)
        {
            var go = new GameObject("Img", typeof(RectTransform), typeof(Image));
            var img = go.GetComponent<Image>();
            img.transform.SetParent(p, false);
            img.color = c;
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        /// <summary>
        /// Text wraps horizontally and overflows vertically by default. Callers change these where
        /// they need to, as the event cells do.
        /// </summary>
        static Text Txt(Transform p, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var t = go.GetComponent<Text>();
            t.transform.SetParent(p, false);
            t.font = UiFonts.For(f);
            t.fontSize = size;
            t.color = c;
            t.alignment = a;
            t.text = v;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.supportRichText = true;
            t.rectTransform.sizeDelta = box;
            return t;
        }
    }
}
