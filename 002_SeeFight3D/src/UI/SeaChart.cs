/*
 * Builds one hidden screen-space overlay holding a grid of region cells laid out from
 * SeaWorld.Regions coordinates, a legend, a footer and hint pair, and a column of bonus-map cards;
 * only Toggle shows or hides it. Opening runs Refresh, which recolours the cells, moves the ship
 * token into the current region's cell, lists guild isles and updates the bonus buttons. Update
 * re-runs Refresh whenever the ship's region changes while the chart is open. A pick request
 * stores a callback in _pick, which fires once: with the clicked cell's index from OnCell, or with
 * -1 when Toggle closes the chart first. IsOpen is static, so every caller sees one shared open
 * flag.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The captain's sea chart: a drawn grid of the world's maps, the
    /// status of every map (PvP or PvE waters) and a token showing where
    /// your ship is. Two modes: read-only, a captain's map (``M``); and
    /// pick, the Compass teleport - the same drawing with every map
    /// clickable, closing on a pick. Closing the chart without a pick
    /// reports -1 to the pick request.
    /// </summary>
    public sealed class SeaChart : MonoBehaviour
    {
        /// <summary>
        /// Ink fills the cell squares, which show as a border around each inset paper tile, and
        /// colours the text drawn on the parchment.
        /// </summary>
        static readonly Color Ink = new(0.24f, 0.15f, 0.08f);
        static readonly Color PveTint = new(0.78f, 0.85f, 0.68f, 0.9f);
        static readonly Color PvpTint = new(0.88f, 0.7f, 0.58f, 0.9f);
        /// <summary>
        /// Refresh gives this tint to the cell holding the local ship, in place of its PvE or PvP
        /// tint.
        /// </summary>
        static readonly Color HereTint = new(0.98f, 0.74f, 0.32f, 0.95f);
        static readonly Color Gold = new(0.98f, 0.86f, 0.5f);

        // Cell pitch on the drawn chart.
        const float CellW = 190f;
        /// <summary>
        /// CellH is also reused as the width of each bonus card's Enter button.
        /// </summary>
        const float CellH = 120f;
        // The parchment canvas the grid, legend and bonus column sit on.
        const float ChartW = 1160f;
        /// <summary>
        /// These sizes set the parchment, the frame (plus margins) and the footer width; ChartH / 2
        /// places the title bar and close button along the top edge.
        /// </summary>
        const float ChartH = 580f;
        Canvas _canvas;
        RectTransform _panel;
        RectTransform _token;
        Font _font;
        Text _footer;
        Text _pickHint;
        /// <summary>
        /// Cells are added in SeaWorld.Regions order, so a cell's list index equals the index
        /// OnCell hands to the pick callback.
        /// </summary>
        readonly List<Cell> _cells = new();
        /// <summary>
        /// One row per BonusMaps.All entry, in that order; RefreshBonus rewrites them each time the
        /// chart opens.
        /// </summary>
        readonly List<BonusRow> _bonusRows = new();
        sealed class BonusRow { public BonusMaps.Def Def; public Text Info; public Image Btn; public Text BtnText; }
        sealed class Cell
        {
            public SeaWorld.Region Region;
            public Image Bg;
            public Button Btn;
            public Text Isles;
        }
        /// <summary>
        /// Region found at the ship's position during the last Refresh, or null when there is no
        /// local ship or no zone there; Update compares against it to decide whether to redraw.
        /// </summary>
        SeaWorld.Region _here;
        /// <summary>
        /// Non-null only in pick mode; OnCell and Toggle both clear it before invoking it, so a
        /// callback cannot run twice.
        /// </summary>
        Action<int> _pick;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Does nothing when no chart exists, for example when Create returned null.
        /// </summary>
        public static void ToggleChart()
        {
            var chart = FindAnyObjectByType<SeaChart>();
            if (chart != null) chart.Toggle();
        }

        /// <summary>
        /// With no chart, the callback gets -1 at once, the same as a cancel. A chart already open
        /// for browsing stays open and switches to pick mode, with the hint replacing the footer.
        /// </summary>
        public static void PickDestination(Action<int> onPick)
        {
            var chart = FindAnyObjectByType<SeaChart>();
            if (chart == null) { onPick?.Invoke(-1); return; }
            chart._pick = onPick;
            if (!IsOpen) chart.Toggle();
            chart._pickHint.gameObject.SetActive(true);
            chart._footer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns null in batch mode or when SeaWorld is inactive; otherwise repeated calls return
        /// the existing chart instead of building a second one.
        /// </summary>
        public static SeaChart Create()
        {
            if (Application.isBatchMode || !SeaWorld.Active) return null;
            var existing = FindAnyObjectByType<SeaChart>();
            if (existing != null) return existing;
            var go = new GameObject("SeaChart");
            var c = go.AddComponent<SeaChart>();
            c.Build();
            return c;
        }

        void Build()
        {
            // The font must be loaded first, because every Label call uses _font.
            _font = ZoneBanner.HeadingFont();

            var cgo = new GameObject("SeaChartCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cgo.transform.SetParent(transform, false);
            _canvas = cgo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The sorting order draws this overlay above overlay canvases with a lower order.
            _canvas.sortingOrder = 110;
            var scaler = cgo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // The scaler works against a 1920x1080 reference and weighs width and height equally,
            // so the fixed positions below are in reference units.
            scaler.matchWidthOrHeight = 0.5f;

            // One dark frame in the game's window style, parchment within.
            var frame = Img(cgo.transform, "Frame", null, new Color(0.13f, 0.08f, 0.05f, 0.94f),
                new Vector2(ChartW + 26, ChartH + 96));
            frame.rectTransform.anchoredPosition = new Vector2(0f, 20f);
            HudArt.Get("menu_window", 40f);
            UiStyle.Window(frame, 20f);
            _panel = frame.rectTransform;

            // The drawn chart: one parchment stretched edge to edge,
            // under everything.
            var paper = Img(_panel, "Parchment", HudArt.Get("chart_parchment", 0f), new Color(1f, 0.97f, 0.9f),
                new Vector2(ChartW, ChartH));
            paper.rectTransform.anchoredPosition = new Vector2(0f, -22f);

            // Title bar: the title-frame art, or a plain dark red bar.
            var titleSprite = HudArt.Get("menu_titlebar", 30f);
            var titleBar = Img(_panel, "TitleBar", titleSprite,
                titleSprite != null ? Color.white : new Color(0.35f, 0.1f, 0.08f), new Vector2(940f, 56f));
            // Only the title art is nine-sliced; the plain fallback bar stays a flat colour.
            if (titleSprite != null)
            {
                titleBar.type = Image.Type.Sliced;
                HudArt.FitSliced(titleBar, 56f);
            }
            // ChartH / 2 + 20 = 310, which puts the title bar above the parchment's top edge.
            titleBar.rectTransform.anchoredPosition = new Vector2(0f, ChartH / 2 + 20f);
            Label(_panel, "SEA CHART", 30, Gold, new Vector2(0f, ChartH / 2 + 20f), new Vector2(600, 44)).fontStyle = FontStyle.Bold;

            var close = Img(_panel, "Close", HudArt.Get("menu_close", 0f), Color.white, new Vector2(46, 46));
            close.rectTransform.anchoredPosition = new Vector2(ChartW / 2 - 12, ChartH / 2 + 20f);
            close.raycastTarget = true;
            // The listener closes the chart only while it is open; in pick mode that close goes
            // through Toggle and reports -1.
            close.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (IsOpen) Toggle(); });
            TouchPad.Add(close.rectTransform, 100f, 100f);

            var layout = SeaWorld.Regions;

            // Column/row offsets to centre the grid; rows grow upward so
            // the northmost row sits at the top.
            float minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (var r in layout)
            {
                minX = Mathf.Min(minX, r.coord.x); maxX = Mathf.Max(maxX, r.coord.x);
                minY = Mathf.Min(minY, r.coord.y); maxY = Mathf.Max(maxY, r.coord.y);
            }
            int cols = (int)(maxX - minX + 1), rows = (int)(maxY - minY + 1);
            // The grid's right edge stays at x = 520 whatever the column count; with 3 columns the
            // left edge is 520 - 570 = -50. Because rows grow upward, top.y is really the grid's
            // bottom edge.
            var top = new Vector2(520 - cols * CellW, -192f);
            // The top of the grid must stay below the header area.
            float gridH = rows * CellH;
            // The grid's upper edge is top.y + gridH, and this keeps it at or below 198. Three
            // rows: -192 + 360 = 168, so top.y is unchanged. Four rows: 198 - 480 = -282 replaces
            // -192.
            top.y = Mathf.Min(top.y, 198f - gridH);
            for (int i = 0; i < layout.Count; i++)
            {
                var r = layout[i];
                // The half-cell offset centres each cell. Example: with top = (-50, -192), the
                // region at (minX + 1, minY) centres at (235, -132).
                var pos = top + new Vector2((r.coord.x - minX + 0.5f) * CellW,
                    (r.coord.y - minY + 0.5f) * CellH);
                // MakeCell captures i in the cell's click listener.
                _cells.Add(MakeCell(r, i, pos));
            }

            // Your ship's token - the game's ship icon.
            var tok = Img(_panel, "You", HudArt.Get("chart_ship", 0f), Color.white, new Vector2(34, 34));
            tok.preserveAspect = true;
            _token = tok.rectTransform;

            // Legend under the grid: who owns the waters here.
            var leg = top + new Vector2(0, -26);
            float lx = 0;
            // An empty word draws a plain swatch with no badge on it.
            foreach (var (col, word, badgeCol, meaning) in new[]
            {
                (PveTint, "", Color.clear, "PvE waters"),
                (PvpTint, "PvP", new Color(0.72f, 0.12f, 0.08f), "Captains can fight"),
                (PveTint, "H", new Color(0.12f, 0.3f, 0.75f), "Home harbour"),
                (HereTint, "", Color.clear, "You are here"),
            })
            {
                var sw = Img(_panel, "LegendSwatch", null, col, new Vector2(26f, 18f));
                sw.rectTransform.anchoredPosition = leg + new Vector2(lx + 13, 0);
                if (word.Length > 0)
                {
                    var badge = Img(sw.rectTransform, "B", null, badgeCol, new Vector2(26f, 18f));
                    var bl = Label(badge.rectTransform, word, 11, Color.white, Vector2.zero, new Vector2(26f, 18f));
                    bl.fontStyle = FontStyle.Bold;
                }
                // The label is centred at lx + 114 and is 160 wide, so its left-aligned text
                // starts at lx + 34, just right of the swatch.
                var tl = Label(_panel, meaning, 16, Ink, leg + new Vector2(lx + 34 + 80, 0), new Vector2(160, 22));
                tl.alignment = TextAnchor.MiddleLeft;
                tl.GetComponent<Shadow>().enabled = false;
                // Each entry advances 194 units, so the four entries span 776.
                lx += 194;
            }

            // The mobile text leaves out the key hint. Footer and pick hint share the same
            // position and only one is active at a time.
            _footer = Label(_panel, MobileControls.Active
                ? "Sail off any edge of a map into the next"
                : "Sail off any edge of a map into the next   ·   M to close",
                18, new Color(0.3f, 0.2f, 0.1f), new Vector2(0, -282), new Vector2(ChartW, 26));
            _footer.GetComponent<Shadow>().enabled = false;
            // Pick mode (Teleport Compass) replaces the legend footer with
            // its own hint while the chart is open.
            _pickHint = Label(_panel, "Teleport Compass: click the map to sail to   ·   M to cancel",
                22, new Color(0.1f, 0.25f, 0.45f), new Vector2(0, -282), new Vector2(ChartW, 30));
            _pickHint.GetComponent<Shadow>().enabled = false;
            _pickHint.gameObject.SetActive(false);

            BuildBonusColumn();

            // The chart is built hidden, matching IsOpen starting false.
            _canvas.enabled = false;
        }

        // The bonus panel beside the chart: each bonus map's container
        // and its Enter button.
        void BuildBonusColumn()
        {
            // Left of the map grid, on the parchment.
            var head = Label(_panel, "BONUS MAPS", 22, Ink, new Vector2(-405, 198), new Vector2(300, 30));
            head.GetComponent<Shadow>().enabled = false;
            float y = 140f;
            foreach (var def in BonusMaps.All)
            {
                // The catalog is indexed by the bonus def's item to find the container's icon.
                var entry = LoadoutCatalog.All[def.Item];
                var card = Img(_panel, "Bonus_" + def.Id, null, new Color(0.95f, 0.89f, 0.74f, 0.92f),
                    new Vector2(300, 92));
                card.rectTransform.anchoredPosition = new Vector2(-405, y);
                // The bonus-map container's own icon.
                var icon = Img(card.rectTransform, "Icon", HudArt.Legacy("HudV2/Bar/" + entry.Icon, 0f),
                    Color.white, new Vector2(64, 64));
                icon.preserveAspect = true;
                icon.rectTransform.anchoredPosition = new Vector2(-112, 0);
                var nameT = Label(card.rectTransform, def.Name, 19, Ink,
                    new Vector2(22, 26), new Vector2(200, 26));
                nameT.alignment = TextAnchor.MiddleLeft;
                nameT.GetComponent<Shadow>().enabled = false;
                // Starts empty; RefreshBonus fills it on every open.
                var infoT = Label(card.rectTransform, "", 14, new Color(0.32f, 0.22f, 0.12f),
                    new Vector2(22, 2), new Vector2(200, 22));
                infoT.alignment = TextAnchor.MiddleLeft;
                infoT.GetComponent<Shadow>().enabled = false;
                var btn = Img(card.rectTransform, "Enter", null, Color.white, new Vector2(CellH, 30));
                btn.rectTransform.anchoredPosition = new Vector2(-18, -28);
                btn.raycastTarget = true;
                var b = btn.gameObject.AddComponent<Button>();
                UiStyle.Button(btn, UiStyle.Kind.Primary, 8f);
                var bt = Label(btn.rectTransform, "Enter", 16, UiStyle.ButtonText, Vector2.zero, new Vector2(116, 28));
                // Each Enter listener captures its own row's def.
                var bonusDef = def;
                b.onClick.AddListener(() => EnterBonus(bonusDef));
                _bonusRows.Add(new BonusRow
                {
                    Def = def,
                    Info = infoT,
                    Btn = btn,
                    BtnText = bt,
                });
                // Cards step down by 104 units, a 92-unit card plus a 12-unit gap, starting at y =
                // 140.
                y -= 104f;
            }
        }

        /// <summary>
        /// Does nothing without a local loadout. Otherwise it uses the container item and closes
        /// the chart; in pick mode that close reports -1 to the pending pick.
        /// </summary>
        void EnterBonus(BonusMaps.Def d)
        {
            var loadout = ShipLoadout.Local;
            if (loadout == null) return;
            loadout.Use(d.Item);
            Toggle();
        }

        // Buttons follow the world: holding the container, or a run
        // saved on the profile, both offer Enter (a saved run is
        // resumed).
        void RefreshBonus()
        {
            var loadout = ShipLoadout.Local;
            // The snapshot may be null; PiecesHeld receives it as it is.
            var profile = Net.Profiles.CaptainProfile.LastSnapshot;
            foreach (var row in _bonusRows)
            {
                int held = loadout != null ? loadout.Count(row.Def.Item) : 0;
                int pieces = BonusMaps.PiecesHeld(profile, row.Def);
                bool runSaved = false;
                // A run counts as saved when any bonus entry on the profile carries this def's id.
                if (profile?.bonus != null)
                    foreach (var c in profile.bonus)
                        if (c.id == row.Def.Id) runSaved = true;
                // With no loadout the row counts as free, but held is then 0, so the button
                // enables only when a saved run exists.
                bool free = loadout == null
                    || (loadout.BonusMapItem == 0 && loadout.BonusCountdownKind == 0);
                bool can = free && (held > 0 || runSaved);
                // Example text: "2 in the hold · pieces 3 / 5 · run saved".
                row.Info.text = $"{held} in the hold  ·  pieces {pieces} / {row.Def.Pieces}{(runSaved ? "  ·  run saved" : "")}";
                row.Btn.color = UiStyle.Fill(can ? UiStyle.Kind.Primary : UiStyle.Kind.Secondary);
                // The label reads Resume whenever a run is saved, even while the button is
                // disabled.
                row.BtnText.text = runSaved ? "Resume" : "Enter";
                row.BtnText.color = can ? UiStyle.ButtonText : new Color(0.6f, 0.56f, 0.48f);
                row.Btn.GetComponent<Button>().interactable = can;
            }
        }

        Cell MakeCell(SeaWorld.Region r, int index, Vector2 pos)
        {
            var c = new Cell { Region = r };
            // The cell's dark ink square; the paper tile is inset on it.
            var sq = Img(_panel, "Cell_" + r.code, null, Ink, new Vector2(CellW, CellH));
            sq.rectTransform.anchoredPosition = pos;
            // The drawn cell: a parchment-toned tile (tinted green where
            // the map is PvE waters, red where you can be shot at), the
            // map's code big in the middle, its name and its guild
            // islands under it, and a word badge in the corner.
            c.Bg = Img(sq.rectTransform, "Paper", null, r.pve ? PveTint : PvpTint, new Vector2(CellW - 4, CellH - 4));
            // Unlike most images here, the tile is a raycast target, so the whole cell is
            // clickable.
            c.Bg.raycastTarget = true;
            c.Btn = c.Bg.gameObject.AddComponent<Button>();
            c.Btn.targetGraphic = c.Bg;
            var colors = c.Btn.colors;
            // These tints multiply the tile colour: hovering brightens it slightly and pressing
            // darkens it.
            colors.highlightedColor = new Color(1.1f, 1.1f, 1.1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            c.Btn.colors = colors;
            // In browse mode a click reaches OnCell and does nothing.
            c.Btn.onClick.AddListener(() => OnCell(index));

            var code = Label(c.Bg.rectTransform, r.code, 38, Ink, new Vector2(0, 14), new Vector2(CellW, 44));
            code.fontStyle = FontStyle.Bold;
            code.GetComponent<Shadow>().enabled = false;
            var nameL = Label(c.Bg.rectTransform, r.def.displayName, 17, new Color(0.3f, 0.2f, 0.12f),
                new Vector2(0, -28), new Vector2(CellW - 8, 24));
            nameL.GetComponent<Shadow>().enabled = false;
            c.Isles = Label(c.Bg.rectTransform, "", 12, new Color(0.55f, 0.18f, 0.08f),
                new Vector2(0, -48), new Vector2(CellW - 8, 16));
            c.Isles.GetComponent<Shadow>().enabled = false;
            c.Isles.fontStyle = FontStyle.Bold;

            // The home harbour is identified only by code "1-1". A PvP harbour still gets the blue
            // H badge.
            bool harbour = r.code == "1-1";
            if (!r.pve || harbour)
            {
                // Word badge on the parchment: red PvP where you can be
                // fought, blue H by the home harbour.
                var badge = Img(c.Bg.rectTransform, "Badge", null,
                    harbour ? new Color(0.12f, 0.3f, 0.75f) : new Color(0.72f, 0.12f, 0.08f),
                    new Vector2(harbour ? 22f : 36f, 18f));
                // Both badges sit 2 units in from the tile's right edge. Example: H at x = 95 - 2
                // - 11 = 82, PvP at 75, both with y = 60 - 11 = 49.
                badge.rectTransform.anchoredPosition = new Vector2(CellW / 2 - 2 - (harbour ? 11 : 18), CellH / 2 - 11);
                var word = Label(badge.rectTransform, harbour ? "H" : "PvP", 13, Color.white,
                    Vector2.zero, badge.rectTransform.sizeDelta);
                word.fontStyle = FontStyle.Bold;
            }
            return c;
        }

        void OnCell(int i)
        {
            // Clearing _pick before Toggle keeps Toggle from also reporting -1, and closing before
            // the call lets the callback find the chart already shut.
            if (_pick == null) return;                      // browsing only
            var pick = _pick;
            _pick = null;                                   // fire once
            Toggle();                                       // close the chart...
            pick(i);                                        // ...then sail
        }

        /// <summary>
        /// Flips the shared open flag. Opening redraws; closing restores the footer, hides the pick
        /// hint and reports -1 to any pending pick.
        /// </summary>
        public void Toggle()
        {
            IsOpen = !IsOpen;
            _canvas.enabled = IsOpen;
            if (!IsOpen)
            {
                if (_pickHint != null) _pickHint.gameObject.SetActive(false);
                if (_footer != null) _footer.gameObject.SetActive(true);
                if (_pick != null)                          // closed without a pick
                {
                    var pick = _pick;
                    _pick = null;
                    pick(-1);
                }
            }
            else Refresh();
        }

        void Refresh()
        {
            // With no local ship, _here becomes null and the token is hidden below.
            var ship = MapRuntime.LocalShip();
            _here = ship != null ? SeaWorld.ZoneAt(ship.transform.position) : null;
            foreach (var c in _cells)
            {
                // Regions are matched by reference against the zone SeaWorld returned.
                bool here = c.Region == _here;
                // Guild isles on this map, listed by owner tag.
                if (c.Isles != null)
                {
                    // The tag list is rebuilt on every refresh. An isle with an empty owner tag
                    // shows the localised "unclaimed"; owner tag ABC shows as "[ABC]".
                    var tags = new System.Collections.Generic.List<string>();
                    var live = Events.GuildIslands.Live;
                    if (live?.islands != null)
                        foreach (var isle in live.islands)
                            if (isle.map == c.Region.code)
                                tags.Add(isle.ownerTag.Length > 0 ? "[" + isle.ownerTag + "]" : L10n.T("unclaimed"));
                    c.Isles.text = tags.Count == 0 ? ""
                        : L10n.T("Guild isle") + " " + string.Join(" ", tags);
                }
                c.Bg.color = here ? HereTint : (c.Region.pve ? PveTint : PvpTint);
                if (here)
                {
                    // The token moves into the current cell, 20 units in from its top-left corner,
                    // so it follows that cell's layout.
                    _token.SetParent(c.Bg.rectTransform, false);
                    _token.anchoredPosition = new Vector2(-CellW / 2 + 20, CellH / 2 - 20);
                }
            }
            _token.gameObject.SetActive(_here != null);
            // Bonus buttons are refreshed on every redraw, including region changes seen by
            // Update.
            RefreshBonus();
        }

        /// <summary>
        /// Every image starts as a non-raycast target; the close button, cells and Enter buttons
        /// turn it on themselves.
        /// </summary>
        Image Img(Transform parent, string name, Sprite s, Color c, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var img = go.GetComponent<Image>();
            go.transform.SetParent(parent, false);
            img.rectTransform.sizeDelta = size;
            img.sprite = s;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        Text Label(RectTransform parent, string text, int size, Color c, Vector2 pos, Vector2 box)
        {
            // Every string passed in is localised, including region codes and badge words.
            text = L10n.T(text);
            var t = ZoneBanner.MakeText(parent, text, _font, size, c, pos);
            t.rectTransform.sizeDelta = box;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            // Every label gets a dark drop shadow; text drawn on the parchment turns it off again.
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        /// <summary>
        /// Update runs while the chart is closed as well, so the chart key can open it.
        /// </summary>
        void Update()
        {
            var kb = Keyboard.current;
            // While an InputField is selected, neither key toggles the chart, so typing an M into
            // a text box does not open it.
            bool editing = EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != null
                && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;
            if (kb != null && !editing)
            {
                // In pick mode Escape cancels the pick.
                if (KeyBindings.Pressed(Bind.SeaChart) || (IsOpen && kb.escapeKey.wasPressedThisFrame))
                    Toggle();
            }
            if (!IsOpen) return;
            // Keep "you are here" honest while the chart is open.
            var ship = MapRuntime.LocalShip();
            // The zone is looked up every frame, but a full Refresh runs only when it differs from
            // _here.
            var here = ship != null ? SeaWorld.ZoneAt(ship.transform.position) : null;
            if (here != _here) Refresh();
        }

        /// <summary>
        /// Resets the shared flag so a destroyed chart does not leave IsOpen true.
        /// </summary>
        void OnDestroy() { IsOpen = false; }
    }
}
