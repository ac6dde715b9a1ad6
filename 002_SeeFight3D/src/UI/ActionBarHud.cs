/*
 * Builds and runs the bottom command HUD: a row of ten command slots, a three-page row of ten item
 * slots, four stat bars with a rank medal, a status line, a buff tray, stacked notices, a tooltip,
 * and pop-up selection menus. Create builds every object once through Build. After that, Update
 * runs each frame: it rebinds to the local ship's components, reads keys, then refreshes slots,
 * bars, menu rows, tooltip, buff tray and notices in that order. The item bar layout is a 30-entry
 * array of catalog ids, saved per ship name through SettingsStore. The drag fields, popup fields
 * and hover fields tie the pointer callbacks to these per-frame updates.
 */
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.UI;
using SeeFight3D.UI.Login;
using SeeFight3D.UI.Settings;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Outline = UnityEngine.UI.Outline;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The bottom action bar: one row of ten command slots (attack, cancel, board,
    /// six pop-up menus and repair), a paged row of ten item slots bound to F1-F10,
    /// and above them four stat bars around the rank medal plus a ship identity line.
    /// </summary>
    public sealed class ActionBarHud : MonoBehaviour
    {
        /// <summary>
        /// Set true by OpenMenu and false by CloseMenu and OnDestroy, so other code can read
        /// whether a selection pop-up is up without holding a reference to this HUD.
        /// </summary>
        public static bool MenuOpen { get; private set; }
        /// <summary>The background of the whole command panel at the bottom centre.
        /// Set this to <c>true</c> to see the parchment band underneath again.</summary>
        public static bool ShowPanelBackground = false;
        /// <summary>Root of the bottom panel (portal anchor for the captain menu).</summary>
        public static RectTransform Panel { get; private set; }

        /// <summary>
        /// Shared palette: Gold fills the fallback page button, GoldHi colours key caps and
        /// headings, Foam and Muted colour body text, and Bad marks an entry count of zero in the
        /// menus.
        /// </summary>
        private static readonly Color Gold = new(0.91f, 0.72f, 0.29f);
        private static readonly Color GoldHi = new(1f, 0.91f, 0.63f);
        private static readonly Color Foam = new(0.91f, 0.96f, 0.94f);
        private static readonly Color Muted = new(0.66f, 0.7f, 0.68f);
        private static readonly Color Bad = new(1f, 0.5f, 0.4f);
        private static readonly Color XpC = new(0.6f, 0.36f, 0.92f); // Marchen-Violett
        private static readonly Color HullC = new(0.34f, 0.80f, 0.30f); // Seltene-Gruen
        /// <summary>Legacy combined-grade button colour.</summary>
        private static readonly Color RenownC = new(0.92f, 0.62f, 0.24f);
        /// <summary>
        /// Fill colour of the bar stored in _renownBar, which UpdateBars uses to show the voodoo
        /// shield.
        /// </summary>
        private static readonly Color VoodooC = new(0.62f, 0.40f, 0.95f);
        /// <summary>Elite bar colour.</summary>
        private static readonly Color EliteC = new(0.30f, 0.56f, 0.98f);

        /// <summary>
        /// Rarity colours picked by TierColor for entry names in the pop-up menus; StatC is the
        /// colour of the stat and count lines under each name.
        /// </summary>
        private static readonly Color TierGold = new(1f, 0.82f, 0.36f);
        private static readonly Color TierPurple = new(0.80f, 0.55f, 1f);
        private static readonly Color TierCyan = new(0.45f, 0.9f, 1f);
        private static readonly Color TierGreen = new(0.55f, 0.95f, 0.45f);
        private static readonly Color StatC = new(0.86f, 0.80f, 0.68f);

        /// <summary>
        /// Index i of this array pairs with _slots[i]. Both follow the order of the defs table in
        /// Build, and HandleKeys and RefreshKeyLabels depend on that pairing, so reordering one
        /// without the other sends a key to the wrong slot.
        /// </summary>
        private static readonly Bind[] SlotBinds =
        {
            SeeFight3D.UI.Settings.Bind.Attack, SeeFight3D.UI.Settings.Bind.CancelAttack,
            SeeFight3D.UI.Settings.Bind.Board, SeeFight3D.UI.Settings.Bind.AmmoMenu,
            SeeFight3D.UI.Settings.Bind.HarpoonMenu, SeeFight3D.UI.Settings.Bind.ItemMenu,
            SeeFight3D.UI.Settings.Bind.BonusMapMenu, SeeFight3D.UI.Settings.Bind.BuffMenu,
            SeeFight3D.UI.Settings.Bind.MaterialMenu, SeeFight3D.UI.Settings.Bind.Repair
        };

        /// <summary>
        /// Per-slot state for the command row: UI handles, the tooltip text, and the menu category
        /// the slot opens, if any.
        /// </summary>
        private sealed class Slot
        {
            public SlotKind Kind;
            public RectTransform Rt;
            public Image Frame, Icon, Sweep, Glow, Active;
            public Text Count, Key, Center;
            public string Title, Body;
            /// <summary>
            /// Non-null only for the six menu slots. OpenMenu filters the catalog by this category,
            /// and DebugOpenMenu finds a slot through it.
            /// </summary>
            public LoadoutCategory? Menu;
            /// <summary>
            /// Flash is the seconds left of the pop animation run by Animate. LastReady holds the
            /// previous frame's readiness so UpdateSlot can spot the moment a cooldown finishes; it
            /// starts at 1 so a slot that is already ready does not flash on its first frame.
            /// </summary>
            public float Flash, LastReady = 1f;
        }

        private sealed class ItemSlot
        {
            /// <summary>
            /// The absolute position in _itemIds is _page * 10 + Index, so the same ten slot
            /// objects show whichever page is selected.
            /// </summary>
            public int Index;  // 0..9 on the current page
            public RectTransform Rt;
            public Image Icon, Sweep, Glow, Active;
            public Text Count, Key, Center;
            public float Flash;
        }

        /// <summary>
        /// Hover data for one cell of an open menu: the catalog index, plus the title and body
        /// UpdateTooltip shows while the cell is hovered.
        /// </summary>
        private sealed class PopupRow
        {
            public int Entry;
            public string Title, Body;
        }

        /// <summary>
        /// State of one animated bar. Shown is the displayed fill and starts at -1, meaning no
        /// reading yet. TrailV is the cream marker level. Hold is how many seconds the marker stays
        /// frozen after a drop.
        /// </summary>
        private sealed class StatBar
        {
            public RectTransform Rt;
            public Image Fill, Trail;
            public Text Label;
            public Color Color;
            public float Hold, Shown = -1f, TrailV = 1f;
            public bool PulseLow;
        }

        /// <summary>
        /// Declared in bar order. This matches both the defs table and SlotBinds, so the enum
        /// order, the slot list and the key bindings stay aligned.
        /// </summary>
        private enum SlotKind
        {
            Attack,     // 1 - mouse-click combat: shots at the enemy, repair shots on an ally
            Cancel,     // 2 - cease fire
            Board,      // 3 - board the sunk target, take its prize
            Ammo,       // 4 - cannon selection
            Harpoon,    // 5 - harpoon selection
            Items,      // 6 - items
            Maps,       // 7 - bonus maps
            Buffs,      // 8 - buffs
            Materials,  // 9 - materials in the hold
            Repair,     // 0 - patch your own ship (works without a target)
        }

        // Geometry: a 58 px slot on 4 px gaps, bars lifted 174 px so they can never
        // overlap the action row.
        private const float Size = 58f, Gap = 4f, Pad = 16f, Side = 46f;
        /// <summary>
        /// The slots themselves are placed on a 62 px pitch (Size + Gap). Ten slots reach 308 px
        /// either side of centre, which is half of this width.
        /// </summary>
        private const float RowW = Size * 10 + Gap * 9; // 616
        private const float PanelW = RowW + 2 * (Pad + Side); // 740
        /// <summary>
        /// Vertical offsets of the two slot rows above the panel's bottom edge. BarsY only feeds
        /// the pop-up's horizontal clamp in OpenMenu. PanelH drops by 30 on phones.
        /// </summary>
        private const float ActionY = 45f, ItemY = 109f, BarsY = 150f, PanelH = 212f;
        /// <summary>
        /// Sets the length of _itemIds (3 × 10 = 30 ids). Page wraps around modulo this count.
        /// </summary>
        public const int ItemPages = 3;

        /// <summary>
        /// Two 300 px cells plus the 8 px gap make 608 px. This is the column span OpenMenu centres
        /// inside its 648 px window, leaving 20 px each side.
        /// </summary>
        private const float CellW = 300f, CellH = 84f, CellGap = 8f, MenuPad = 20f, MenuHead = 66f;

        // Notices rise out of the open top band.
        private const float NoticeTop = -120f;

        /// <summary>
        /// Icon cache keyed by sprite name. A failed lookup is stored as null too, so a missing
        /// sprite is looked up only once.
        /// </summary>
        private readonly Dictionary<string, Sprite> _icons = new();
        private Font _heading, _body, _italic;
        private Sprite _panel, _frame, _slotSprite, _glow, _cmdPanel,
                       _barFrame, _barFill, _menuWin, _menuTitle, _menuCell,
                       _menuCellHi, _menuClose;
        private RectTransform _root, _panelRt, _bar, _itemRow, _popup, _tooltip,
                              _buffTray, _toastRoot, _ghost;
        private readonly List<Slot> _slots = new();
        private readonly List<ItemSlot> _items = new();
        /// <summary>
        /// Pool of buff tray icons. UpdateBuffTray grows it when more powers run at once and hides
        /// the extra entries instead of destroying them.
        /// </summary>
        private readonly List<(Image icon, Text secs, Image ring)> _buffIcons = new();
        /// <summary>
        /// Newest notice first. The float is the notice's age in seconds, advanced by UpdateToasts.
        /// </summary>
        private readonly List<(Text text, float life)> _toasts = new();
        private Image _panelImg, _ghostIcon;
        private Text _tipTitle, _tipBody, _nameLine, _pageText;
        /// <summary>
        /// Kind of the slot whose menu is open, or null. Activate compares against it to toggle the
        /// menu, and UpdateSlot uses it to light the open slot's ring.
        /// </summary>
        private SlotKind? _openMenu;
        private Slot _hover;
        private ItemSlot _hoverItem;
        /// <summary>
        /// -1 until the first hull reading, so the HUD does not shake on the frame it first binds
        /// to a ship.
        /// </summary>
        private float _lastHp = -1f;

        private StatBar _xpBar, _hullBar, _renownBar, _eliteBar;
        private Image _medal;
        /// <summary>
        /// Catalog ids for all three pages, page-major: page p, slot s is at p * 10 + s. A null or
        /// empty id means an empty slot.
        /// </summary>
        private readonly string[] _itemIds = new string[ItemPages * 10];
        /// <summary>
        /// Seconds left of the panel shake started by a hull hit. It decays in UpdateBars.
        /// </summary>
        private float _shake;
        private int _page;
        /// <summary>
        /// Ship name whose item layout is loaded. Bind compares it every call and reloads when it
        /// changes, and it is part of PrefsKey.
        /// </summary>
        private string _prefsCaptain;

        // Drag & drop of consumables onto the item bar.
        private int _dragEntry = -1, _dragFromSlot = -1;
        /// <summary>
        /// Set by DropOnItemSlot during a drag. EndDrag reads it to decide whether a drag from a
        /// slot ended off the bar, which clears that slot.
        /// </summary>
        private bool _dropped;
        /// <summary>
        /// One tuple per cell in the open menu, filled by OpenMenu, refreshed every frame by
        /// UpdateRows, and cleared by CloseMenu.
        /// </summary>
        private readonly List<(LoadoutEntry entry, Text count, Text state, Image cell)> _rows = new();
        private PopupRow _hoverRow;

        // References
        private ShipLoadout _lo;
        private ShipCannonBattery _battery;
        private global::SeeFight3D.Combat.ShipTargeting _targeting;
        private ShipHullHealth _hull;
        private global::SeeFight3D.Ships.ShipMotor _motor;

        /// <summary>
        /// A single sprite over Unity's white texture, shared by every sweep and buff ring. It is
        /// created lazily on first use.
        /// </summary>
        private static Sprite _white;

        private Text _lvText;
        // Measured repair rate (HP/s): appears as you heal. Smoothed so a single
        // arriving hit can't spike it. _repLastHp tracks the last sampled HP.
        private float _repRate, _repLastHp = -1f;
        /// <summary>
        /// Sink state of the previous frame. UpdateToasts uses it to react only on the frames the
        /// ship sinks or comes back.
        /// </summary>
        private bool _wasSunk;

        /// <summary>
        /// Stretches a full-canvas RectTransform and assigns _root before calling Build, because
        /// Build parents every object under _root and measures it.
        /// </summary>
        public static ActionBarHud Create(RectTransform canvasRoot)
        {
            var go = new GameObject("ActionBar", typeof(RectTransform));
            go.transform.SetParent(canvasRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var hud = go.AddComponent<ActionBarHud>();
            hud._root = rt;
            hud.Build();
            return hud;
        }

        /// <summary>
        /// Each sprite tries the newer HudArt.Get art first and falls back to a legacy texture, so
        /// the bar still draws with only the legacy set present.
        /// </summary>
        private void LoadArt()
        {
            // The bar and its pop-up menus are drawn entirely from the pirate-HUD
            // sprite sheets. No Unity Skin/GUIStyle panel is used anywhere in this HUD.
            var art = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            // Fonts fall back in a chain: heading falls back to the built-in runtime font, body to
            // heading, and italic to body, so every text ends up with a font even without the
            // config asset.
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _italic = art != null && art.bodyItalicFont != null ? art.bodyItalicFont : _body;
            _panel = HudArt.Get("hud3_cmd_panel", 50f) ?? HudArt.Legacy("Login/T_LoginPanel", 96f);
            _cmdPanel = _panel;
            // Can be null. Backlight checks for that and skips its plate; the glow images are then
            // created with a null sprite.
            _glow = HudArt.Legacy("Login/T_LoginGlow", 0f);
            _frame = HudArt.Legacy("HudV2/T_HudBarFrame", 24f);
            _barFrame = _frame;
            _barFill = HudArt.Legacy("HudV2/T_HudBarFill", 0f);
            _slotSprite = HudArt.Get("hud3_slot", 60f) ?? HudArt.Legacy("HudV2/T_HudSlotBar", 24f);
            _menuWin = HudArt.Get("menu_window", 40f) ?? HudArt.Legacy("Login/T_LoginPanel", 96f);
            _menuTitle = HudArt.Get("menu_titlebar", 34f) ?? _frame;
            _menuCell = HudArt.Get("menu_cell", 40f) ?? _frame;
            _menuCellHi = HudArt.Get("menu_cell_hi", 40f) ?? _menuCell;
            _menuClose = HudArt.Get("menu_close", 0f);
        }

        /// <summary>
        /// Sprites load from the HudV2/Bar folder. Null or empty names return null without touching
        /// the cache.
        /// </summary>
        private Sprite Icon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_icons.TryGetValue(name, out var s)) return s;
            s = HudArt.Legacy("HudV2/Bar/" + name, 0f);
            _icons[name] = s;
            return s;
        }

        /// <summary>
        /// Sprite.Create runs only once per process because the result is kept in the static field.
        /// </summary>
        private static Sprite WhiteSprite()
        {
            if (_white == null)
            {
                var tex = Texture2D.whiteTexture;
                _white = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return _white;
        }

        /// <summary>
        /// LoadArt must run first because every image and text below reads the sprites and fonts it
        /// sets. EnsureEventSystem makes sure the pointer callbacks have an input module to drive
        /// them.
        /// </summary>
        private void Build()
        {
            LoadArt();
            EnsureEventSystem();

            // The whole command board is ONE object: its two rows of icons, the bars
            // and the identity line all sit on top of it.
            _panelImg = Img(_root, "CommandPanel", _cmdPanel, Color.white, new Vector2(PanelW, PanelH));
            _panelImg.type = Image.Type.Sliced;
            // The slice scale depends on which panel art LoadArt found, so the border thickness
            // looks the same with either sprite.
            _panelImg.pixelsPerUnitMultiplier = HudArt.Has("hud3_cmd_panel") ? 3.4f : 2.4f;
            _panelImg.raycastTarget = true;
            // The panel's alpha drops to zero but raycastTarget stays on, so the invisible board
            // still catches pointer events over its area.
            if (!ShowPanelBackground)
                _panelImg.color = new Color(1, 1, 1, 0f);
            _panelRt = _panelImg.rectTransform;
            // Published statically before the panel is positioned. UpdateBars rewrites
            // anchoredPosition every frame to (0, 4) plus any shake offset.
            Panel = _panelRt;
            _panelRt.anchorMin = _panelRt.anchorMax = new Vector2(0.5f, 0f);
            _panelRt.pivot = new Vector2(0.5f, 0f);
            _panelRt.anchoredPosition = new Vector2(0, 4f);

            // The action strip is 10 slots, with the little page arrows floating
            // just outside the ends of the item row.
            _bar = Holder(_panelRt, "ActionRow", ActionY);

            // Each tuple holds: kind, default key text, icon name, tooltip title, tooltip body,
            // and the menu category (null for slots that act directly). RefreshKeyLabels later
            // replaces the key text with the bound key.
            var defs = new[]
            {
                (SlotKind.Attack, "1", "bar_attack", "Attack",
                    "Keep firing broadsides at your target whenever the guns are reloaded. " +
                    "Space fires a single broadside. With a fellow captain selected and repair " +
                    "cannons mounted, it fires Repair Ammunition at her hull instead.", (LoadoutCategory?)null),
                (SlotKind.Cancel, "2", "bar_cancel", "Cancel Attack", "Cease fire and stop the attack.", (LoadoutCategory?)null),
                (SlotKind.Board, "3", "bar_board", "Board Ship",
                    "Send your crew across: within 26 m and below " +
                    "40% hull (a Bosun raises that). No damage: " +
                    "a crew fight your Buccaneers can win. Win and you carry off her gold, with " +
                    "luck pearls or materials; a captain loses 2% of his gold. Uses 1 Hemp Rope.",
                    (LoadoutCategory?)null),
                (SlotKind.Ammo, "4", "ammo_chain", "Ammunition", "Choose what the guns are loaded with. Drag a shot onto the item bar.", LoadoutCategory.Ammo),
                (SlotKind.Harpoon, "5", "bar_harpoon", "Harpoons", "Harpoons for sea monsters.", LoadoutCategory.Harpoon),
                (SlotKind.Items, "6", "bar_items", "Items", "Repair kits and war rockets. Drag one onto the item bar.", LoadoutCategory.Item),
                (SlotKind.Maps, "7", "bar_maps", "Bonus Maps", "Charts to special waters.", LoadoutCategory.BonusMap),
                (SlotKind.Buffs, "8", "bar_buffs", "Buffs", "Grog, plating and fair winds: timed boons for battle. Drag one onto the item bar.", LoadoutCategory.Buff),
                (SlotKind.Materials, "9", "bar_materials", "Materials", "Timber, canvas, iron, powder and rope in your hold. Salvaged from every ship you sink.", LoadoutCategory.Material),
                (SlotKind.Repair, "0", "bar_repair", "Repair",
                    "The crew mends the hull by itself, sailing or not, whenever nobody has hit you for " +
                    "6 s: +1.5 % of max hull per second. " +
                    "Click for a quick patch: +8 % over 6 s, free.", (LoadoutCategory?)null),
            };
            // first = -310 + 31 = -279, so slot i is centred at -279 + 62i: slot 0 at -279, slot 9
            // at +279. The outer edges land at ±308.
            var first = -10 * 62f / 2f + 31f;
            for (int i = 0; i < defs.Length; i++)
            {
                var d = defs[i];
                AddSlot(_bar, d.Item1, new Vector2(first + i * 62f, 0f), d.Item2, d.Item3, d.Item4, d.Item5, d.Item6);
            }

            // The item row reuses the same x positions, so the F-key slots line up under the
            // command slots.
            _itemRow = Holder(_panelRt, "ItemRow", ItemY);
            for (int i = 0; i < 10; i++) AddItemSlot(i, new Vector2(first + i * 62f, 0f));

            // At ±333 the arrows sit just outside the ±308 row edges. Both move the page by one
            // and wrap around.
            var prev = PageButton(new Vector2(-333, 0), false);
            var next = PageButton(new Vector2(333, 0), true);
            prev.Click = () => Page(-1);
            next.Click = () => Page(1);
            _pageText = Txt(_itemRow, "1", _heading, 15, GoldHi, TextAnchor.MiddleCenter, new Vector2(40, 20));
            _pageText.rectTransform.anchoredPosition = new Vector2(333, -24);
            Outline(_pageText, 1.2f);

            // An empty muted label at the left end of the action row. MobileLayout hides it on
            // phones.
            var lbl = Txt(_bar, "", _heading, 13, Muted, TextAnchor.MiddleCenter, new Vector2(40, 18));
            lbl.rectTransform.anchoredPosition = new Vector2(-333, 0);

            // Must run after both rows exist, because MobileLayout reparents the slots built
            // above.
            if (MobileControls.Active)
                MobileLayout(prev, next, lbl);

            var bars = new GameObject("Bars", typeof(RectTransform)).GetComponent<RectTransform>();
            bars.SetParent(_panelRt, false);
            bars.anchorMin = bars.anchorMax = new Vector2(0.5f, 0f);
            bars.anchoredPosition = new Vector2(0, 174f);
            // col = 45 + 131.5 + 23 = 199.5, and each bar is 309 px wide. Their inner edges
            // therefore sit at ±45, leaving a 90 px gap for the 64 px medal at centre.
            float halfWidth = 263f;
            float col = 45f + halfWidth * 0.5f + 23f;
            // XP + hull on the left of the medal, voodoo + elite on the right.
            _xpBar = MakeBar(bars, XpC, new Vector2(-col, 12f), new Vector2(halfWidth + Side, 20f), false);
            _hullBar = MakeBar(bars, HullC, new Vector2(-col, -12f), new Vector2(halfWidth + Side, 20f), true);
            // Level badge sits OVER the bar so the XP text keeps its full width.
            var badge = Img(_xpBar.Rt, "LevelBadge", null, new Color(0.09f, 0.055f, 0.035f, 0.92f), new Vector2(50, 18));
            badge.raycastTarget = false;
            badge.rectTransform.anchoredPosition = new Vector2(-(halfWidth + Side) * 0.5f + 27, 0);
            _lvText = Txt(badge.rectTransform, "Lv 1", _heading, 15, GoldHi, TextAnchor.MiddleCenter, new Vector2(50, 18));
            Outline(_lvText, 1.2f);
            // Moved 24 px right so the XP caption clears the level badge.
            _xpBar.Label.rectTransform.anchoredPosition = new Vector2(24, 0);
            _renownBar = MakeBar(bars, VoodooC, new Vector2(col, 12f), new Vector2(halfWidth + Side, 20f), false);
            _eliteBar = MakeBar(bars, EliteC, new Vector2(col, -12f), new Vector2(halfWidth + Side, 20f), false);
            // Starts on the rank-1 medal. UpdateBars swaps the sprite to the profile's rank each
            // frame.
            _medal = Img(bars, "RankMedal", RankMedal.Get(1), Color.white, new Vector2(64, 64));
            _medal.rectTransform.anchoredPosition = new Vector2(0, 2);

            if (MobileControls.Active)
            {
                // On phones the bar island drops lower and keeps only XP and hull.
                bars.anchoredPosition += new Vector2(0, -30f);
                _panelRt.sizeDelta = new Vector2(PanelW, PanelH - 30);
                _renownBar.Rt.gameObject.SetActive(false);
                _eliteBar.Rt.gameObject.SetActive(false);
                // A width-to-height ratio under 1.9 counts as narrow. Mathf.Max(1, ...) keeps a
                // zero height from dividing by zero.
                bool narrowPhone = (float)Screen.width / Mathf.Max(1, Screen.height) < 1.9f;
                float phoneScale = narrowPhone ? 1.12f : 1.4f;
                bars.localScale = new Vector3(phoneScale, phoneScale, 1);
                if (narrowPhone)
                    bars.anchoredPosition += new Vector2(-70f, 0f);

                // col2 = 154.5 + 4 = 158.5, which puts XP at -132.5, hull at 184.5 and the medal
                // at -327. The two bars then sit side by side with an 8 px gap and the medal to
                // their left.
                float col2 = (halfWidth + Side) * 0.5f + 4f;
                _xpBar.Rt.anchoredPosition = new Vector2(-col2 + 26f, 0f);
                _hullBar.Rt.anchoredPosition = new Vector2(col2 + 26f, 0f);
                _medal.rectTransform.anchoredPosition = new Vector2(-2 * col2 - 10f, 0);
                _medal.rectTransform.sizeDelta = new Vector2(52, 52);
                _xpBar.Label.fontSize = _hullBar.Label.fontSize = 14;
            }

            // Status strip pressed into the panel's own top edge.
            var plate = Img(_panelRt, "StatusPlate", _glow, new Color(0, 0.03f, 0.05f, 0.7f), new Vector2(PanelW * 0.78f, 40));
            plate.rectTransform.anchorMin = plate.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            plate.rectTransform.anchoredPosition = new Vector2(0, 14);
            _nameLine = Txt(_panelRt, "", _italic, 18, Foam, TextAnchor.MiddleCenter, new Vector2(PanelW, 24));
            _nameLine.rectTransform.anchorMin = _nameLine.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _nameLine.rectTransform.anchoredPosition = new Vector2(0, 14);
            Outline(_nameLine, 1.5f);

            // Active powers live OUTSIDE the command panel, in the top-left corner.
            _buffTray = new GameObject("BuffTray", typeof(RectTransform)).GetComponent<RectTransform>();
            _buffTray.SetParent(_root, false);
            _buffTray.anchorMin = _buffTray.anchorMax = new Vector2(0f, 1f);
            _buffTray.pivot = new Vector2(0f, 0.5f);
            _buffTray.anchoredPosition = new Vector2(40f, -100f);
            _buffTray.sizeDelta = new Vector2(400f, 50f);
            HudLayout.Register("buffs_tl", "Buff tray", _buffTray, new Vector2(400f, 60f),
                               false, default(Vector2));

            // Notices anchored in the open top middle band.
            _toastRoot = new GameObject("Toasts", typeof(RectTransform)).GetComponent<RectTransform>();
            _toastRoot.SetParent(_root, false);
            _toastRoot.anchorMin = _toastRoot.anchorMax = new Vector2(0.5f, 1f);
            _toastRoot.anchoredPosition = new Vector2(0, NoticeTop);
            // Moving each to the panel's current sibling index leaves the order buff tray,
            // notices, panel. Later siblings draw on top, so both end up behind the panel.
            _buffTray.SetSiblingIndex(_panelRt.GetSiblingIndex());
            _toastRoot.SetSiblingIndex(_panelRt.GetSiblingIndex());

            // A single shared drag ghost, hidden until StartDrag. MoveGhost positions it in
            // _root's centre-anchored space.
            _ghostIcon = Img(_root, "DragGhost", null, new Color(1, 1, 1, 0.85f), new Vector2(52, 52));
            _ghost = _ghostIcon.rectTransform;
            _ghost.anchorMin = _ghost.anchorMax = new Vector2(0.5f, 0.5f);
            _ghost.gameObject.SetActive(false);

            // The pivot sits at the bottom centre, so UpdateTooltip's y value is the tooltip's
            // bottom edge. The height is set per frame from the body text.
            var tt = Img(_root, "Tooltip", HudArt.Legacy("Login/T_LoginPanel", 96f), Color.white, new Vector2(420, 130));
            tt.type = Image.Type.Sliced;
            tt.pixelsPerUnitMultiplier = 2.6f;
            _tooltip = tt.rectTransform;
            _tooltip.anchorMin = _tooltip.anchorMax = new Vector2(0.5f, 0.5f);
            _tooltip.pivot = new Vector2(0.5f, 0f);
            _tipTitle = Txt(_tooltip, "", _heading, 24, GoldHi, TextAnchor.UpperLeft, new Vector2(356, 30));
            _tipTitle.rectTransform.anchorMin = _tipTitle.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _tipTitle.rectTransform.pivot = new Vector2(0.5f, 1f);
            _tipTitle.rectTransform.anchoredPosition = new Vector2(0, -18);
            Outline(_tipTitle, 1.5f);
            _tipBody = Txt(_tooltip, "", _italic, 18, Foam, TextAnchor.UpperLeft, new Vector2(380, 70));
            _tipBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tipBody.rectTransform.anchorMin = _tipBody.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _tipBody.rectTransform.pivot = new Vector2(0.5f, 1f);
            _tipBody.rectTransform.anchoredPosition = new Vector2(0, -52);
            _tooltip.gameObject.SetActive(false);

            // Both events are static. OnDestroy removes these handlers again, so a destroyed HUD
            // is no longer called. The first RefreshKeyLabels call replaces the default key text
            // with the current bindings.
            ShipLoadout.LocalNotice += OnNotice;
            RefreshKeyLabels();
            KeyBindings.Changed += RefreshKeyLabels;
        }

        /// <summary>
        /// Clears the static MenuOpen as well, since CloseMenu might never run once the HUD is
        /// gone.
        /// </summary>
        private void OnDestroy()
        {
            ShipLoadout.LocalNotice -= OnNotice;
            KeyBindings.Changed -= RefreshKeyLabels;
            MenuOpen = false;
        }

        /// <summary>
        /// Creates a bottom-centre anchored strip the size of one row (RowW × Size), raised y px
        /// above the panel's bottom edge.
        /// </summary>
        private RectTransform Holder(RectTransform parent, string name, float y)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(RowW, Size);
            rt.anchoredPosition = new Vector2(0, y);
            return rt;
        }

        /// <summary>
        /// Both arrows share one sprite. The next arrow is mirrored through an x scale of -1, and
        /// MobileLayout keeps that mirror when it rescales.
        /// </summary>
        private HudPointer PageButton(Vector2 pos, bool right)
        {
            // Proper art instead of a text "<"/">" stand-in.
            var b = Img(_itemRow, right ? "PageNext" : "PagePrev",
                        HudArt.Get("hud3_arrow", 0f), Color.white, new Vector2(34, 34));
            b.raycastTarget = true;
            b.rectTransform.anchoredPosition = pos + new Vector2(0, 6);
            if (right) b.rectTransform.localScale = new Vector3(-1, 1, 1);
            // With no arrow sprite, the image becomes a gold square carrying a text glyph, so the
            // control is still visible and clickable.
            if (b.sprite == null)
            {
                // No art found: a gold disc with a legible dark glyph.
                b.color = Gold;
                Txt(b.rectTransform, right ? ">" : "<", _heading, 22, Color.black, TextAnchor.MiddleCenter, new Vector2(34, 34));
            }
            return b.gameObject.AddComponent<HudPointer>();
        }

        /// <summary>Phone layout: the bar becomes a fan of round glass buttons in the
        /// lower right, thumb reach next to the touch controls. The page arrow and
        /// page number move inside the cluster.</summary>
        private void MobileLayout(HudPointer prev, HudPointer next, Text lbl)
        {
            // May be null. Round then only moves the slots and skips the disc restyling.
            var round = HudArt.Get("Mobile/ui_round_slot", 0f);

            var cluster = new GameObject("MobileCluster", typeof(RectTransform)).GetComponent<RectTransform>();
            cluster.SetParent(_root, false);
            cluster.anchorMin = cluster.anchorMax = new Vector2(1, 0);
            cluster.sizeDelta = Vector2.zero;
            // The cluster is a zero-size object anchored to the screen's bottom-right corner, so
            // every position below is an offset from that corner around the attack point.
            var c = MobileControls.AttackCentre;            // attack centre, screen px
            for (int i = 0; i < _items.Count; i++)          // items: an arc near attack
            {
                // Slots 0-3 sit on an inner arc of radius 182 at 98°, 128°, 158° and 188°. Slots
                // 4-9 sit on an outer arc of radius 290, from 92° to 187° in 19° steps. All of
                // them fan up and to the left of the attack point.
                bool inner = i < 4;
                float ang = (inner ? 98f + i * 30f : 92f + (i - 4) * 19f) * Mathf.Deg2Rad;
                float rad = inner ? 182f : 290f;
                var s = _items[i];
                Round(s.Rt, s.Sweep, s.Active, s.Key, round, cluster,
                      c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rad, 1.45f);
            }
            // Attack and Cancel are hidden on phones; Repair and Board join the orbit.
            var secondary = new List<Slot>();
            // Repair and Board get fixed spots 96 px apart above the cluster corner. Every menu
            // slot is collected for the row below.
            foreach (var s in _slots)
            {
                switch (s.Kind)
                {
                    case SlotKind.Repair:
                        Round(s.Rt, s.Sweep, s.Active, s.Key, round, cluster,
                              new Vector2(-50f, 316f), 1.45f);
                        MobileControls.Caption(s.Rt, "Repair", 66f, 1.45f, true);
                        break;
                    case SlotKind.Board:
                        Round(s.Rt, s.Sweep, s.Active, s.Key, round, cluster,
                              new Vector2(-50f, 412f), 1.45f);
                        MobileControls.Caption(s.Rt, "Board", 66f, 1.45f, true);
                        break;
                    case SlotKind.Attack:
                    case SlotKind.Cancel:
                        s.Rt.gameObject.SetActive(false);
                        break;
                    default: secondary.Add(s); break;
                }
            }

            // The menu buttons stay in the bar as a row of round buttons. Their
            // count chips move to the top-right corner.
            float dx = 97.4f;
            // With six menu slots, x0 = -(5 × 97.4 × 0.5) - 110 = -353.5, so the buttons run from
            // -353.5 to 133.5 across the action row.
            float x0 = -(secondary.Count - 1) * dx * 0.5f - 110f;
            // These captions follow the order the secondary list was collected in, which is _slots
            // order: Ammo, Harpoon, Items, Maps, Buffs, Materials.
            string[] captions = { "Ammo", "Harpoons", "Items", "Maps", "Buffs", "Materials" };
            for (int i = 0; i < secondary.Count; i++)
            {
                Round(secondary[i].Rt, secondary[i].Sweep, secondary[i].Active, secondary[i].Key,
                      round, _bar, new Vector2(x0 + i * dx, 22f), 1.3f);
                if (i < captions.Length)
                    MobileControls.Caption(secondary[i].Rt, captions[i], 66f, 1.3f, true);
                var count = secondary[i].Count;
                if (count != null)
                {
                    // The count chip moves to the button's top-right corner and is right-aligned,
                    // so larger numbers grow leftward across the disc.
                    var r = count.rectTransform;
                    r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
                    r.pivot = new Vector2(1f, 1f);
                    r.anchoredPosition = new Vector2(10f, 8f);
                    r.sizeDelta = new Vector2(52f, 20f);
                    count.alignment = TextAnchor.MiddleRight;
                }
            }

            // Only the next arrow is kept. Page wraps modulo ItemPages, so repeated forward taps
            // still reach every page.
            prev.gameObject.SetActive(false);
            lbl.gameObject.SetActive(false);
            // One page control: a single chevron on its own socket in the cluster.
            var nextRt = (RectTransform)next.transform;
            nextRt.SetParent(cluster, false);
            Vector2 ap = c + new Vector2(-362f, -82f);
            var pageSocket = Img(cluster, "PageSocket", round, Color.white, new Vector2(64, 64));
            pageSocket.preserveAspect = true;
            pageSocket.rectTransform.anchorMin = pageSocket.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            pageSocket.rectTransform.anchoredPosition = ap;
            nextRt.anchorMin = nextRt.anchorMax = new Vector2(0.5f, 0.5f);
            nextRt.anchoredPosition = ap + new Vector2(0, -6f);
            // The negative x scale keeps the mirroring PageButton gave the next arrow, now
            // enlarged by 5 %.
            nextRt.localScale = new Vector3(-1.05f, 1.05f, 1);
            // Moved to the end of the cluster's children so it draws over the socket disc created
            // just before it.
            nextRt.SetAsLastSibling();

            // The page number follows the chevron out of the old item strip.
            _pageText.rectTransform.SetParent(cluster, false);
            _pageText.rectTransform.anchorMin = _pageText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _pageText.rectTransform.anchoredPosition = ap + new Vector2(0, -40f);
            _pageText.fontSize = 18;
        }

        /// <summary>Re-pack an existing square slot into a round thumb button without
        /// reallocating its sweep/count/key/icon references.</summary>
        private void Round(RectTransform rt, Image sweep, Image active, Text key,
                           Sprite round, RectTransform parent, Vector2 pos, float k)
        {
            // A zero-size holder carries the position and the scale k. The slot itself stays at
            // its own size and gets centred on the holder.
            var holder = new GameObject(rt.name + "_Holder", typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(parent, false);
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            holder.sizeDelta = Vector2.zero;
            holder.anchoredPosition = pos;
            holder.localScale = new Vector3(k, k, 1);

            rt.SetParent(holder, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            // Key caps are hidden on phones.
            if (key != null) key.gameObject.SetActive(false);

            // Without a round sprite the slot has only been moved and scaled. Its square art and
            // sizes are left as they were.
            if (round == null) return;
            var img = rt.GetComponent<Image>();
            img.sprite = round;
            img.type = Image.Type.Simple;   // the disc itself is the slot; no nine-slice
            img.preserveAspect = true;
            rt.sizeDelta = new Vector2(66f, 66f);
            if (sweep != null)
            {
                // The sweep and the active ring take the disc shape too, so the cooldown scrim and
                // the lit ring follow the round outline instead of the square one.
                sweep.sprite = round;
                sweep.rectTransform.sizeDelta = new Vector2(Size - 6, Size - 6);
            }
            if (active != null)
            {
                active.sprite = round;
                active.type = Image.Type.Simple;
                active.rectTransform.sizeDelta = new Vector2(Size + 14, Size + 14);
            }
        }

        /// <summary>A rounded gold-rimmed socket, the shape used for every slot.</summary>
        private Image SlotFrame(RectTransform parent, string name, Vector2 pos)
        {
            // Slot frames: the command-slot plate, nine-sliced so the gold rim
            // stays crisp at any size.
            var img = Img(parent, name, _slotSprite, Color.white, new Vector2(Size, Size));
            img.type = Image.Type.Sliced;
            // The slice scale depends on which slot sprite LoadArt found, keeping the rim the same
            // thickness on a 58 px slot.
            img.pixelsPerUnitMultiplier = HudArt.Has("hud3_slot") ? 8f : 1.7103449f;
            img.raycastTarget = true;
            img.rectTransform.anchoredPosition = pos;
            return img;
        }

        /// <summary>A warm amber glow behind the slot's icon that lifts it off the
        /// dark interior.</summary>
        private void Backlight(RectTransform slot)
        {
            // Skipped entirely when LoadArt found no glow texture.
            if (_glow == null) return;
            const float plateMult = 0.92f;
            var plate = Img(slot, "Backlight", _glow, new Color(1f, 0.86f, 0.6f, 0.30f),
                            new Vector2(Size * plateMult, Size * plateMult));
            plate.raycastTarget = false;
        }

        private void AddSlot(RectTransform parent, SlotKind kind, Vector2 pos,
                             string key, string icon, string title, string body,
                             LoadoutCategory? menu)
        {
            // Menu is kept so OpenMenu knows which catalog category to list. A null Menu marks a
            // slot that acts directly.
            var s = new Slot { Kind = kind, Title = title, Body = body, Menu = menu };

            var frame = SlotFrame(parent, "Slot_" + kind, pos);
            s.Frame = frame;
            s.Rt = frame.rectTransform;

            // Created fully transparent and moved to the first child so it draws behind the icon.
            // Animate raises its alpha for flashes and active slots.
            s.Glow = Img(s.Rt, "Glow", _glow, new Color(1, 0.8f, 0.35f, 0), new Vector2(Size * 1.9f, Size * 1.9f));
            s.Glow.transform.SetAsFirstSibling();
            Backlight(s.Rt);

            s.Icon = Img(s.Rt, "Icon", Icon(icon), Color.white, new Vector2(44, 44));
            s.Sweep = Sweep(s.Rt);
            // The lit ring around the cell.
            s.Active = Img(s.Rt, "Active", _frame, new Color(1, 0.82f, 0.35f, 0), new Vector2(Size + 4, Size + 4));
            s.Active.type = Image.Type.Sliced;
            s.Active.pixelsPerUnitMultiplier = 3f;

            // Shows the cooldown seconds in the middle of the slot, at 23 px (58 × 0.4 rounded).
            s.Center = Txt(s.Rt, "", _heading, Mathf.RoundToInt(Size * 0.4f), Foam, TextAnchor.MiddleCenter, new Vector2(Size, Size));
            Outline(s.Center, 2f);
            s.Count = Txt(s.Rt, "", _heading, 15, Color.white, TextAnchor.LowerRight, new Vector2(50, 50));
            Outline(s.Count, 1.6f);
            // The key passed in is only the initial text. RefreshKeyLabels overwrites it with the
            // bound key at the end of Build and whenever bindings change.
            s.Key = Txt(s.Rt, key, _heading, 13, GoldHi, TextAnchor.UpperLeft, new Vector2(50, 52));
            Outline(s.Key, 1.4f);

            // Only menu slots get the small gold diamond, rotated 45° in the top-right corner.
            if (menu != null)
            {
                // Badge tucked in the corner: this slot opens a menu.
                var m = Img(s.Rt, "MenuMark", null, Gold, new Vector2(8, 8));
                m.rectTransform.anchorMin = m.rectTransform.anchorMax = new Vector2(1, 1);
                m.rectTransform.anchoredPosition = new Vector2(-10, -10);
                m.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                var o = m.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0.02f, 0.05f, 0.07f, 0.95f);
                o.effectDistance = new Vector2(1.2f, -1.2f);
            }

            // Exit clears _hover only if it still points at this slot, so entering a neighbour
            // before the old slot's exit fires keeps the new hover.
            var ptr = frame.gameObject.AddComponent<HudPointer>();
            ptr.Enter = () => _hover = s;
            ptr.Exit = () => { if (_hover == s) _hover = null; };
            ptr.Click = () => Activate(s);
            _slots.Add(s);
        }

        private void AddItemSlot(int i, Vector2 pos)
        {
            var s = new ItemSlot { Index = i };
            var frame = SlotFrame(_itemRow, "Item_" + (i + 1), pos);
            s.Rt = frame.rectTransform;
            s.Glow = Img(s.Rt, "Glow", _glow, new Color(1, 0.8f, 0.35f, 0), new Vector2(Size * 1.9f, Size * 1.9f));
            s.Glow.transform.SetAsFirstSibling();
            Backlight(s.Rt);
            s.Icon = Img(s.Rt, "Icon", null, Color.white, new Vector2(44, 44));
            s.Sweep = Sweep(s.Rt);
            s.Active = Img(s.Rt, "Active", _frame, new Color(1, 0.82f, 0.35f, 0), new Vector2(Size + 4, Size + 4));
            s.Active.type = Image.Type.Sliced;
            s.Active.pixelsPerUnitMultiplier = 3f;
            s.Center = Txt(s.Rt, "", _heading, Mathf.RoundToInt(Size * 0.4f), Foam, TextAnchor.MiddleCenter, new Vector2(Size, Size));
            Outline(s.Center, 2f);
            s.Count = Txt(s.Rt, "", _heading, 15, Color.white, TextAnchor.LowerRight, new Vector2(50, 50));
            Outline(s.Count, 1.6f);
            // The F1-F10 captions are fixed text, matching the F keys HandleKeys reads for slots
            // 0-9 of the current page.
            s.Key = Txt(s.Rt, "F" + (i + 1), _heading, 13, GoldHi, TextAnchor.UpperLeft, new Vector2(50, 52));
            Outline(s.Key, 1.4f);

            // Everything an item slot does runs through its main GRAPHIC: click
            // to use, drag onto another slot to move it, drag off the bar to empty.
            var ptr = frame.gameObject.AddComponent<HudPointer>();
            ptr.Enter = () => _hoverItem = s;
            ptr.Exit = () => { if (_hoverItem == s) _hoverItem = null; };
            ptr.Click = () => UseItemSlot(s);
            var drag = frame.gameObject.AddComponent<HudDrag>();
            // Begin returns false for an empty slot, so no drag starts there. Otherwise it records
            // the page-relative slot index as the drag source.
            drag.Begin = e => { int en = EntryAt(s.Index); if (en < 0) return false; StartDrag(en, s.Index, e); return true; };
            drag.Move = MoveGhost;
            drag.End = _ => EndDrag();
            // Dropping on any item slot targets that slot on the current page. EndDrag relies on
            // this setting _dropped before it runs.
            drag.Drop = _ => DropOnItemSlot(s.Index);
            _items.Add(s);
        }

        private Image Sweep(RectTransform parent)
        {
            // A dark glass scrim inset just inside the frame that unwinds as the
            // cooldown clears.
            var sweep = Img(parent, "Sweep", WhiteSprite(), new Color(0.01f, 0.02f, 0.03f, 0.72f), new Vector2(Size - 14, Size - 14));
            // A radial fill from the top, unwinding counter-clockwise. UpdateSlot and
            // UpdateItemSlot set fillAmount to the share of cooldown still left, and it starts
            // empty.
            sweep.type = Image.Type.Filled; sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = (int)Image.Origin360.Top; sweep.fillClockwise = false; sweep.fillAmount = 0;
            return sweep;
        }

        // ----------------------------------------------------------------- bars

        private StatBar MakeBar(RectTransform parent, Color c, Vector2 pos, Vector2 size, bool pulseLow)
        {
            var b = new StatBar { Color = c, PulseLow = pulseLow };
            // Gold casing with the colour drawn as a separate fill on top.
            var frame = Img(parent, "Bar", _barFrame, Color.white, size);
            frame.type = Image.Type.Sliced;
            // For the 20 px bars this is 64 / 20 = 3.2, scaling the frame's slice borders to the
            // bar height.
            frame.pixelsPerUnitMultiplier = 64f / size.y;
            RoundedBar.ApplyFrame(frame, size.y);
            b.Rt = frame.rectTransform; b.Rt.anchoredPosition = pos;
            // For a 309 × 20 bar the fill area is 297 × 12, inset inside the casing.
            var inner = size - new Vector2(12, 8);
            // A cream marker holds at the old value while the colour steps down,
            // so the bar shows what it just lost.
            b.Trail = Img(b.Rt, "Trail", _barFill, new Color(1f, 0.92f, 0.62f, 0.90f), inner);
            b.Trail.type = Image.Type.Filled;
            b.Trail.fillMethod = Image.FillMethod.Horizontal;
            // Created after the trail, so it draws over it. The cream trail shows only in the part
            // beyond the fill.
            b.Fill = Img(b.Rt, "Fill", _barFill, c, inner);
            b.Fill.type = Image.Type.Filled;
            b.Fill.fillMethod = Image.FillMethod.Horizontal;
            RoundedBar.Apply(b.Trail, 999f);
            RoundedBar.Apply(b.Fill, 999f);
            b.Label = Txt(b.Rt, "", _heading, 15, new Color(1f, 0.96f, 0.86f), TextAnchor.MiddleCenter, size);
            Outline(b.Label, 1.6f);
            return b;
        }

        private void SetBar(StatBar b, float v, string label, float dt)
        {
            // Runs every frame per bar. Example: hull drops from 0.8 to 0.5. While Shown is still
            // above v, Hold is reset to 0.45 each frame, and Shown slides down at 2.2 per second
            // (about 0.14 s for 0.3). The trail then waits 0.45 s before sliding down at max(0.55,
            // 0.3 × 1.7 + 0.2 = 0.71) per second.
            if (b.Shown < 0f) b.Shown = b.TrailV = v; // the first reading lands, not animates
            if (v < b.Shown - 0.001f) b.Hold = 0.45f; // downward change = a blow: hold the mark
            b.Shown = Mathf.MoveTowards(b.Shown, v, dt * 2.2f);
            if (v > b.TrailV) b.TrailV = v; // healing pulls the mark straight up so damage is never invisible
            // The trail's catch-up speed grows with the gap, so a large loss drains faster than a
            // small one, but never slower than 0.55 per second.
            if (b.Hold > 0f) b.Hold -= dt;
            else b.TrailV = Mathf.MoveTowards(b.TrailV, b.Shown, dt * Mathf.Max(0.55f, (b.TrailV - b.Shown) * 1.7f + 0.2f));
            if (v <= 0.0001f) { b.Shown = 0; b.TrailV = 0; b.Hold = 0; } // empty stays empty, never ghosts
            b.Fill.fillAmount = b.Shown;
            // The trail is drawn at least as long as the fill, so no gap opens when the fill rises
            // past a marker that has not caught up yet.
            b.Trail.fillAmount = Mathf.Max(b.TrailV, b.Shown);
            var c = b.Color;
            // Only bars built with pulseLow (the hull bar) pulse below 30 %. The blend factor (0.5
            // + 0.5 sin(7t)) × 0.7 swings between 0 and 0.7 toward red.
            if (b.PulseLow && v < 0.3f)
                c = Color.Lerp(c, new Color(1f, 0.45f, 0.3f), (0.5f + 0.5f * Mathf.Sin(Time.time * 7f)) * 0.7f);
            b.Fill.color = c;
            b.Label.text = label;
        }

        // ------------------------------------------------------------ activation

        private void Activate(Slot s)
        {
            // Without a bound loadout only Attack and Cancel go ahead, because those two check
            // _battery themselves. Every other slot needs _lo.
            if (_lo == null && s.Kind != SlotKind.Attack && s.Kind != SlotKind.Cancel)
            { Toast("Not at sea", false); return; }
            // The pop animation starts even when the action then ends in a refusal notice, so
            // every click gets visible feedback.
            s.Flash = 0.25f;
            switch (s.Kind)
            {
                case SlotKind.Attack:
                    // No enemy target but an ally to repair: fire repair shots instead.
                    if (_battery == null) break;
                    // Refreshed before reading Current, so the branches below see this frame's
                    // target instead of a stale one.
                    _targeting?.Refresh();
                    // The repair branch runs only when there is no enemy target and the battery
                    // has an ally selected for repair. An enemy target always takes priority.
                    if (_targeting != null && _targeting.Current == null && _battery.RepairTarget != null)
                    {
                        if (!_battery.RepairInReach)
                        { Toast($"Out of repair range ({_battery.RepairRange:0} m)", false); break; }
                        _battery.AutoRepair = true;            // fire & forget, like combat AutoAttack
                        _battery.FireRepair();
                        Toast("Repair cannons firing", true);
                        break;
                    }
                    if (_targeting != null && _targeting.Current == null)
                    { Toast("No target in range", false); break; }   // never arm a fire volley with nobody to fire at
                    _battery.AutoAttack = true;                       // stays armed while broadsides are in range
                    _battery.Fire();
                    break;
                case SlotKind.Cancel:
                    // Also stops a fire-and-forget repair stance, not only fire.
                    if (_battery != null && (_battery.AutoAttack || _battery.AutoRepair))
                        Toast("Cease fire", true);
                    // Both auto flags are cleared whether or not the notice fired, so Cancel
                    // always leaves the battery disarmed.
                    if (_battery != null) { _battery.AutoAttack = false; _battery.AutoRepair = false; }
                    // Cancel also shuts any open pop-up menu, in the same step that stops the
                    // guns.
                    CloseMenu();
                    break;
                case SlotKind.Board:
                    _lo.Board();
                    break;
                case SlotKind.Repair:
                    _lo.Repair();
                    break;
                case SlotKind.Ammo:
                case SlotKind.Harpoon:
                case SlotKind.Items:
                case SlotKind.Maps:
                case SlotKind.Buffs:
                case SlotKind.Materials:
                    // Pressing the slot of the open menu closes it. Any other menu slot replaces
                    // the open menu, because OpenMenu calls CloseMenu first.
                    if (_openMenu == s.Kind) CloseMenu(); else OpenMenu(s);
                    break;
            }
        }

        /// <summary>
        /// Non-menu kinds fall through to their upper-cased enum name, for example "REPAIR".
        /// </summary>
        private static string MenuTitle(SlotKind k)
            => k switch
            {
                SlotKind.Ammo => "AMMO SELECTION",
                SlotKind.Harpoon => "HARPOON SELECTION",
                SlotKind.Items => "ITEM SELECTION",
                SlotKind.Maps => "BONUS MAP SELECTION",
                SlotKind.Buffs => "BUFF SELECTION",
                SlotKind.Materials => "MATERIALS IN THE HOLD",
                _ => k.ToString().ToUpperInvariant()
            };

        /// <summary>
        /// A locked entry is always muted, whatever its tier. Otherwise the tier name picks cyan,
        /// purple, green or gold.
        /// </summary>
        private static Color TierColor(LoadoutEntry e)
            => e.Locked ? Muted : Tier(e) switch
            {
                "Rare" => TierCyan, "Elite" => TierPurple, "Event" => TierGreen, _ => TierGold
            };

        /// <summary>
        /// Checks run in order: Rare wins, then the Elite flag or a pearl price, then an event
        /// price, else Standard. A rare entry priced in pearls is therefore "Rare".
        /// </summary>
        private static string Tier(LoadoutEntry e)
            => e.Rare ? "Rare" : e.Elite || e.PriceCurrency == Currency.Pearls ? "Elite"
             : e.PriceCurrency == Currency.Event ? "Event" : "Standard";

        // Number of pieces of a bonus map held.
        private static string MapPieces(LoadoutEntry e)
        {
            // An entry with no bonus map linked to its index reads "SEA CHART". Otherwise it shows
            // the pieces held in the last profile snapshot against the map's total.
            var map = BonusMaps.ByItem(e.Index);
            return map == null ? "SEA CHART"
                : $"PIECES {BonusMaps.PiecesHeld(CaptainProfile.LastSnapshot, map)} / {map.Pieces}";
        }

        /// <summary>
        /// Under 120 s it shows whole seconds ("119 S"); from 120 s on it shows minutes (120 → "2
        /// MIN", 300 → "5 MIN").
        /// </summary>
        private static string Secs(float t) => t >= 120f ? $"{t / 60f:0} MIN" : $"{t:0} S";

        /// <summary>
        /// The first matching field wins, so the order of these checks sets which stat an entry
        /// with several effects shows. RepairAmmo 1.25 reads "REPAIR +25 %", and anything up to 1
        /// reads "REPAIR CANNONS".
        /// </summary>
        private static string StatLine(LoadoutEntry e)
        {
            if (e.RepairAmmo > 0f)
                return e.RepairAmmo <= 1f ? "REPAIR CANNONS" : $"REPAIR +{(e.RepairAmmo - 1f) * 100f:0} %";
            if (e.HarpoonDamage > 0f) return $"MONSTER DAMAGE {e.HarpoonDamage:N0}";
            if (e.Category == LoadoutCategory.Ammo) return $"DAMAGE {e.Damage:0}";
            if (e.RocketDamage > 0f) return $"DAMAGE {e.RocketDamage:N0}";
            if (e.MineDamage > 0f) return $"DAMAGE {e.MineDamage:N0}";
            if (e.FullRepair) return "REPAIR 100 %";
            if (e.HealFraction > 0f) return $"REPAIR {e.HealFraction * 100f:0} %";
            if (e.Toggle) return e.OnVolley ? "1 PER BROADSIDE" : "1 PER HIT TAKEN";
            if (e.Duration > 0f) return "DURATION " + Secs(e.Duration);
            if (e.Cooldown > 0f) return "COOLDOWN " + Secs(e.Cooldown);
            // Reached only when no stat field is set. Categories without their own wording show an
            // empty line.
            return e.Category switch
            {
                LoadoutCategory.Material => "SHIP MATERIAL",
                LoadoutCategory.BonusMap => MapPieces(e),
                LoadoutCategory.Harpoon => "FOR SEA MONSTERS",
                _ => ""
            };
        }

        /// <summary>QA hook: open a bar's menu without clicking the bar.</summary>
        public static void DebugOpenMenu(LoadoutCategory cat)
        {
            // Does nothing when no HUD exists. It opens the first slot whose Menu matches the
            // category, the same way a click would.
            var hud = FindAnyObjectByType<ActionBarHud>();
            if (hud == null) return;
            foreach (var s in hud._slots)
                if (s.Menu == cat) { hud.OpenMenu(s); break; }
        }

        // Whether this profile has a saved run for a given bonus map.
        private static bool BonusRunSaved(int item)
        {
            // True only when the last snapshot's bonus list has an entry with the map's Id. A
            // missing map or missing snapshot data gives false.
            var map = BonusMaps.ByItem(item);
            var data = CaptainProfile.LastSnapshot;
            if (map == null || data?.bonus == null) return false;
            foreach (var p in data.bonus)
                if (p.id == map.Id) return true;
            return false;
        }

        private void OpenMenu(Slot s)
        {
            // Always closes first, so at most one pop-up exists. Calling it for a slot with no
            // menu just leaves everything closed.
            CloseMenu();
            if (s.Menu == null) return;
            _openMenu = s.Kind;
            MenuOpen = true;
            var cat = s.Menu.Value;
            var rows = new List<LoadoutEntry>();
            // Skips other categories, retired entries, and admin-only entries for non-admins. It
            // then lists an entry if it is unlimited, owned by the loadout, or a bonus map with a
            // saved run.
            foreach (var e in LoadoutCatalog.All)
            {
                if (e.Category != cat || e.Retired || (e.AdminOnly && !AdminPanel.IAmAdmin())) continue;
                if (e.Unlimited || (_lo != null && _lo.Has(e.Index))
                    || (cat == LoadoutCategory.BonusMap && BonusRunSaved(e.Index))) rows.Add(e);
            }
            // --- geometry ---------------------------------------------------
            int cols = 2;
            // With two columns, seven rows need ceil(7 / 2) = 4 lines. Zero rows still count as
            // one line, so the empty window keeps room for its message.
            int lines = Mathf.CeilToInt(Mathf.Max(1, rows.Count) / (float)cols);
            // Entries the window cannot show get a scroll, not pixels off the screen.
            int maxRows = MobileControls.Active ? 4 : 6;
            // Only up to four lines on phones, or six elsewhere, are shown. More lines switch on
            // the scroll viewport further down.
            int shown = Mathf.Min(lines, maxRows);
            // Materials, bonus maps and harpoons get no hint footer and no drag support, and their
            // footer shrinks from 42 to 28 px.
            bool plain = cat != LoadoutCategory.Material && cat != LoadoutCategory.BonusMap
                      && cat != LoadoutCategory.Harpoon;
            float footer = plain ? 42f : 28f;
            float W = 648f;
            // Example: three shown lines in a plain menu give 66 + 3 × 84 + 2 × 8 + 42 = 376 px.
            float H = MenuHead + shown * CellH + (shown - 1) * CellGap + footer;

            var win = Img(_panelRt, "Menu_" + cat, null, Color.white, new Vector2(W, H));
            bool empty = rows.Count == 0;
            UiStyle.Window(win, 18f);
            win.raycastTarget = true;
            _popup = win.rectTransform;
            _popup.anchorMin = _popup.anchorMax = new Vector2(0.5f, 1f);
            _popup.pivot = new Vector2(0.5f, 0f);
            // The window is a child of the panel, anchored to its top centre. With a 1920 px wide
            // root: max(-960 + 324 + 12, -(324 + 150)) = -474, so the window centres 474 px left
            // of the panel. At 1280 px wide the screen clamp gives -304 instead.
            float pos = Mathf.Max(-_root.rect.width * 0.5f + W * 0.5f + 12f,
                                  -(W * 0.5f + BarsY));
            if (MobileControls.Active)
                pos = Mathf.Max(pos, -_root.rect.width * 0.5f + W * 0.5f + 340f);
            // Raised 30 px above the panel's top edge, which the pivot at the bottom centre makes
            // the window's bottom edge.
            _popup.anchoredPosition = new Vector2(pos, 30f);

            // --- titlebar ---------------------------------------------------
            var band = Img(_popup, "TitleBar", _menuTitle, Color.white, new Vector2(W - 22f, 48f));
            band.type = Image.Type.Sliced;
            band.pixelsPerUnitMultiplier = 2.2f;
            band.rectTransform.anchorMin = band.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            band.rectTransform.anchoredPosition = new Vector2(0f, -33f);
            Outline(Txt(band.rectTransform, MenuTitle(s.Kind), _heading, 24, GoldHi, TextAnchor.MiddleCenter, new Vector2(W - 120, 32)), 1.5f);

            if (empty)
            {
                // The empty text names where that kind of entry comes from. Materials and bonus
                // maps get their own wording; every other category points to the shop.
                string why = cat == LoadoutCategory.Material ? "Materials come from sunk ships and events."
                           : cat == LoadoutCategory.BonusMap ? "Bonus maps come from Cauldron map pieces."
                           : "The Shop (B) sells them.";
                var t = Txt(_popup, $"Nothing in the hold yet.\n{why}", _italic, 19,
                            new Color(0.96f, 0.9f, 0.78f), TextAnchor.MiddleCenter, new Vector2(W - 40, 60));
                t.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            }

            // Gold X at the right end of the title bar.
            var close = Img(band.rectTransform, "Close", _menuClose, Color.white, new Vector2(34, 34));
            close.preserveAspect = true; close.raycastTarget = true;
            close.rectTransform.anchorMin = close.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            close.rectTransform.anchoredPosition = new Vector2(-30, 0);
            var cp = close.gameObject.AddComponent<HudPointer>();
            cp.Enter = () => close.color = new Color(1f, 0.85f, 0.85f);
            cp.Exit = () => close.color = Color.white;
            TouchPad.Add(close.rectTransform, 100f, 100f);
            // Plays the same click sound as the page arrows after closing.
            cp.Click = () => { CloseMenu(); CombatAudio.Ensure().PlayImpact(2.6f, 0.08f); };

            if (plain)
            {
                // The hint has four versions: touch or pointer wording, each with or without the
                // scroll cue. The cue appears only when there are more lines than maxRows.
                var hint = Txt(_popup, MobileControls.Active
                        ? (lines > maxRows
                           ? "Swipe for more  ·  tap to use  ·  drag sideways onto the item bar"
                           : "Tap to use  ·  drag sideways onto the item bar")
                        : (lines > maxRows
                           ? "Scroll for more  ·  click to use  ·  drag onto the item bar"
                           : "Click to use  ·  drag onto the item bar"),
                              _italic, 19, new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleCenter, new Vector2(W - 40, 20));
                hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                hint.rectTransform.anchoredPosition = new Vector2(0, 23);
            }

            // --- entry cells --------------------------------------------------
            float colX = W - 40f;
            RectTransform content = _popup;
            float contentTop = MenuHead;
            // Only overflowing menus get the masked viewport. Otherwise cells are placed straight
            // on the window.
            if (lines > maxRows)
            {
                // The alpha of 0.001 keeps the viewport invisible while letting it receive scroll
                // and drag events in the gaps between cells. RectMask2D clips the cells with a 16
                // px soft vertical edge.
                var port = Img(_popup, "Viewport", null, new Color(0f, 0f, 0f, 0.001f),
                               new Vector2(colX + Pad, shown * CellH + (shown - 1) * CellGap + 4f));
                port.raycastTarget = true;
                port.rectTransform.anchorMin = port.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                port.rectTransform.pivot = new Vector2(0.5f, 1f);
                port.rectTransform.anchoredPosition = new Vector2(0, -64f);
                port.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 16);

                var cont = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
                cont.SetParent(port.rectTransform, false);
                cont.anchorMin = cont.anchorMax = new Vector2(0.5f, 1f);
                cont.pivot = new Vector2(0.5f, 1f);
                // Content covers every line, so the ScrollRect can travel from the first line to
                // the last. Clamped movement stops it at both ends.
                cont.sizeDelta = new Vector2(colX + Pad, lines * CellH + (lines - 1) * CellGap + 4f);

                var sr = port.gameObject.AddComponent<ScrollRect>();
                sr.viewport = port.rectTransform;
                sr.content = cont;
                sr.horizontal = false;
                sr.movementType = ScrollRect.MovementType.Clamped;
                sr.scrollSensitivity = 36f;

                // A real thumb on a slim track against this parchment window.
                var bar = Img(_popup, "Scrollbar", null, new Color(0f, 0f, 0f, 0.35f), new Vector2(10, port.rectTransform.sizeDelta.y - 8));
                bar.raycastTarget = true;
                bar.rectTransform.anchorMin = bar.rectTransform.anchorMax = new Vector2(1, 1);
                bar.rectTransform.pivot = new Vector2(1, 1);
                bar.rectTransform.anchoredPosition = new Vector2(-8, -68f);

                // Sliding area + gold thumb (drag the thumb either way).
                var sliding = new GameObject("Sliding", typeof(RectTransform)).GetComponent<RectTransform>();
                sliding.SetParent(bar.rectTransform, false);
                sliding.anchorMin = Vector2.zero; sliding.anchorMax = Vector2.one;
                sliding.offsetMin = sliding.offsetMax = Vector2.zero;
                var thumb = Img(sliding, "Thumb", null, new Color(1f, 0.82f, 0.42f, 0.95f), Vector2.zero);
                thumb.raycastTarget = true;
                thumb.rectTransform.anchorMin = Vector2.zero;
                thumb.rectTransform.anchorMax = Vector2.one;
                thumb.rectTransform.offsetMin = thumb.rectTransform.offsetMax = Vector2.zero;
                var sb = bar.gameObject.AddComponent<Scrollbar>();
                sb.handleRect = thumb.rectTransform;
                sb.targetGraphic = thumb;
                // With BottomToTop, a scrollbar value of 1 is the top of the list, which is where
                // ScrollRect starts the content.
                sb.direction = Scrollbar.Direction.BottomToTop;
                sr.verticalScrollbar = sb;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

                content = cont;
                contentTop = 2f; // the viewport's own inset already insets the cells
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var e = rows[i];
                int col = i % cols, line = i / cols;

                var cell = Img(content, "Cell_" + e.Id, _menuCell, Color.white, new Vector2(CellW, CellH));
                cell.type = Image.Type.Sliced;
                cell.pixelsPerUnitMultiplier = 2.8f;
                cell.raycastTarget = true;
                var cr = cell.rectTransform;
                cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1f);
                // The cells centre at x = -154 and +154. Each line sits 92 px (84 + 8) below the
                // previous, starting under contentTop.
                cr.anchoredPosition = new Vector2(-colX * 0.5f + CellW * 0.5f + col * (CellW + CellGap),
                                                  -contentTop - CellH * 0.5f - line * (CellH + CellGap));

                var ico = Img(cr, "Icon", Icon(e.Icon),
                    e.Locked ? new Color(0.45f, 0.50f, 0.55f) : Color.white, new Vector2(62, 62));
                ico.preserveAspect = true;
                var ir = ico.rectTransform;
                ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f);
                ir.anchoredPosition = new Vector2(44f, 0f);

                // Text block right of the icon.
                float textX = 84f;
                float textW = 192f;

                string dname = e.Name;
                // Only in the ammo menu, a trailing " Ammunition" is stripped so the name fits the
                // cell.
                if (s.Kind == SlotKind.Ammo && dname.EndsWith(" Ammunition")) dname = dname.Substring(0, dname.Length - " Ammunition".Length);

                // Colours the name by rarity: gold / purple / cyan / green.
                var name = Txt(cr, dname.ToUpperInvariant(), _heading, 18, TierColor(e),
                               TextAnchor.MiddleLeft, new Vector2(textW, 24));
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.verticalOverflow = VerticalWrapMode.Truncate;
                // Best fit shrinks long names from 17 px down to 14 px before truncating them.
                name.resizeTextForBestFit = true;
                name.resizeTextMinSize = 14;
                name.resizeTextMaxSize = 17;
                Anchor(name, textX, 20f);
                Outline(name, 1.2f);

                // Stat on the second line.
                var stat = Txt(cr, StatLine(e), _body, 15, StatC, TextAnchor.MiddleLeft, new Vector2(textW, 20));
                Anchor(stat, textX, -2f);
                Outline(stat, 1f);

                // Third line: how many are owned.
                var count = Txt(cr, "", _body, 15, StatC, TextAnchor.MiddleLeft, new Vector2(textW, 20));
                Anchor(count, textX, -22f);
                Outline(count, 1f);

                // Right side: state such as LOADED, ON or a running timer.
                var state = Txt(cr, "", _heading, 15, GoldHi, TextAnchor.MiddleRight, new Vector2(120, 20));
                state.rectTransform.anchorMin = state.rectTransform.anchorMax = new Vector2(1, 0.5f);
                state.rectTransform.pivot = new Vector2(1, 0.5f);
                state.rectTransform.anchoredPosition = new Vector2(-22f, -22f);
                Outline(state, 1.2f);

                // The body ends with the tier name in italics using rich text, shown by
                // UpdateTooltip while the cell is hovered.
                var row = new PopupRow { Entry = e.Index, Title = e.Name, Body = e.Description + "\n<i>" + Tier(e) + " tier</i>" };
                var ptr = cell.gameObject.AddComponent<HudPointer>();
                ptr.Enter = () => { _hoverRow = row; cell.color = new Color(1f, 0.93f, 0.78f, 1f); };
                ptr.Exit = () => { if (_hoverRow == row) _hoverRow = null; cell.color = Color.white; };
                ptr.Click = () => UseEntry(e);
                // Only unlocked cells in plain menus can be dragged. Their drags pass -1 as the
                // source slot, and the cells have no drop handler, so menus only feed the item
                // bar.
                if (plain && !e.Locked)
                {
                    var drag = cell.gameObject.AddComponent<HudDrag>();
                    drag.Begin = ev => { StartDrag(e.Index, -1, ev); return true; };
                    drag.Move = MoveGhost;
                    drag.End = _ => EndDrag();
                }

                // Each cell's count and state texts are kept here so UpdateRows can rewrite them
                // every frame without rebuilding the menu.
                _rows.Add((e, count, state, cell));
            }

            // Filled right away so the first frame of the menu already shows counts and states.
            UpdateRows();
            CombatAudio.Ensure().PlayImpact(2.2f, 0.12f);
        }

        /// <summary>
        /// Anchors the text to the left-middle of its cell, so x is measured from the cell's left
        /// edge and y from its centre.
        /// </summary>
        private static void Anchor(Text t, float x, float y)
        {
            var r = t.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Ignored without a loadout. Locked entries only give a notice, and materials show their
        /// hold count and leave the menu open. Ammo becomes the selected shot, every other entry is
        /// used, and the menu then closes.
        /// </summary>
        private void UseEntry(LoadoutEntry e)
        {
            if (_lo == null) return;
            if (e.Locked) { Toast(e.Name + ": coming soon", false); return; }
            if (e.Category == LoadoutCategory.Material) { Toast($"{e.Name}: {_lo.Count(e.Index)} in the hold", true); return; }
            if (e.Category == LoadoutCategory.Ammo) _lo.SelectAmmo(e.Index);
            else _lo.Use(e.Index);
            CloseMenu();
        }

        /// <summary>
        /// Works when nothing is open, since it only destroys the window if one exists and resets
        /// the shared fields. Clearing _rows stops UpdateRows from touching destroyed cells.
        /// </summary>
        private void CloseMenu()
        {
            if (_popup != null) Destroy(_popup.gameObject);
            _popup = null;
            _openMenu = null;
            MenuOpen = false;
            _rows.Clear();
            _hoverRow = null;
        }

        /// <summary>
        /// Handler for loadout notices; it drops them while the Ledger window is open.
        /// </summary>
        private void OnNotice(string msg, bool good)
        {
            // While the Ledger is open, its own notices take over.
            if (CaptainsLedgerWindow.Instance != null && CaptainsLedgerWindow.Instance.IsOpen) return;
            Toast(msg, good);
        }

        /// <summary>
        /// Each notice is a frame holding wrapped text, inserted at the front of _toasts. A fourth
        /// notice destroys the oldest, so at most three show at once.
        /// </summary>
        private void Toast(string msg, bool good)
        {
            // A transparent frame holds the text; the stack below is packed by its height.
            var frame = Img(_toastRoot, "Notice", null, new Color(0, 0, 0, 0), new Vector2(640f, 24f));
            frame.raycastTarget = false;
            frame.rectTransform.pivot = new Vector2(0.5f, 1f);
            var t = Txt(frame.rectTransform, msg, _heading, 18, Color.white, TextAnchor.MiddleCenter, new Vector2(600f, 24f));
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // preferredHeight wraps against the text's 600 px width, so a two-line message yields
            // about twice the height. The frame follows with 2 px extra.
            float th = Mathf.Max(24f, t.preferredHeight);
            t.rectTransform.sizeDelta = new Vector2(600f, th);
            frame.rectTransform.sizeDelta = new Vector2(600f, th + 2f);
            // Legibility comes from a dark OUTLINE + shadow instead of a filled box.
            Outline(t, 2f);
            var notice = t.gameObject.AddComponent<Shadow>();
            notice.effectColor = new Color(0f, 0f, 0f, 0.55f);
            notice.effectDistance = new Vector2(2f, -2f);
            _toasts.Insert(0, (t, 0f));
            while (_toasts.Count > 3)
            {
                // ToastHost resolves to the frame, so the whole notice is removed and not just its
                // text.
                Destroy(ToastHost(_toasts[_toasts.Count - 1].text).gameObject);
                _toasts.RemoveAt(_toasts.Count - 1);
            }
        }

        // ----------------------------------------------------------------- input

        private int EntryAt(int visibleIndex)
        {
            // Example: page 2, slot 3 reads _itemIds[23]. The catalog is scanned by id, so a saved
            // id whose entry is retired or hidden from this player resolves to -1 and the slot
            // counts as empty.
            string id = _itemIds[_page * 10 + visibleIndex];
            if (string.IsNullOrEmpty(id)) return -1;
            foreach (var e in LoadoutCatalog.All)
                if (e.Id == id && !e.Retired && (!e.AdminOnly || AdminPanel.IAmAdmin())) return e.Index;
            return -1; // stale id: the item was retired or is admin-only
        }

        private void Page(int d)
        {
            // Adding ItemPages keeps the sum positive before the modulo: from page 0, d = -1 gives
            // (0 - 1 + 3) % 3 = 2, the last page.
            _page = (_page + d + ItemPages) % ItemPages;
            _pageText.text = (_page + 1).ToString();
            CombatAudio.Ensure().PlayImpact(2.6f, 0.08f);
        }

        /// <summary>Pick an entry up and carry it. <c>fromSlot</c> is -1 when it
        /// came from a menu rather than a slot.</summary>
        private void StartDrag(int entry, int fromSlot, PointerEventData e)
        {
            _dragEntry = entry;
            _dragFromSlot = fromSlot;
            _dropped = false;
            _ghostIcon.sprite = Icon(LoadoutCatalog.All[entry].Icon);
            _ghost.gameObject.SetActive(true);
            // Also needed because menus are created later than the ghost and would otherwise draw
            // over it.
            _ghost.SetAsLastSibling();          // above the menu being dragged out of
            MoveGhost(e);
        }

        private void MoveGhost(PointerEventData e)
        {
            if (_dragEntry < 0) return;
            // A null camera treats the position as screen space for an overlay canvas. The ghost
            // is anchored to _root's centre, so the local point can be used as its anchored
            // position directly.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, e.position, null, out var p))
                _ghost.anchoredPosition = p;
        }

        /// <summary>
        /// Does nothing unless a drag is in progress. Both ends of the move use the current page.
        /// </summary>
        private void DropOnItemSlot(int target)
        {
            if (_dragEntry < 0) return;
            int to = _page * 10 + target;
            string id = LoadoutCatalog.All[_dragEntry].Id;
            // Moving between slots swaps the two ids: dragging slot 2 onto slot 5 exchanges them,
            // and a drop on its own slot leaves the bar unchanged.
            if (_dragFromSlot >= 0)
            {
                // Swap the two slots so the bar stays packed; nothing is lost.
                int from = _page * 10 + _dragFromSlot;
                (_itemIds[to], _itemIds[from]) = (_itemIds[from], _itemIds[to]);
            }
            else
            {
                // From a menu: clear any other copy on this page, then place it.
                for (int i = 0; i < 10; i++)
                    if (_itemIds[_page * 10 + i] == id) _itemIds[_page * 10 + i] = null;
                _itemIds[to] = id;
            }
            // The change is written to SettingsStore right away, and the target slot gets a 0.4 s
            // pop.
            _dropped = true;
            _items[target].Flash = 0.4f;
            SaveItems();
            CombatAudio.Ensure().PlayImpact(2.4f, 0.12f);
        }

        private void EndDrag()
        {
            // A drag from a slot that no slot received empties its source slot. A drag from a menu
            // that lands nowhere changes nothing.
            if (!_dropped && _dragFromSlot >= 0)
            {
                // Dragged off the bar: that's how entries leave it.
                _itemIds[_page * 10 + _dragFromSlot] = null;
                SaveItems();
                Toast("Removed from the item bar", true);
            }
            // Reset last, so UpdateItemSlot stops fading the source icon and MoveGhost ignores
            // stray moves.
            _dragEntry = _dragFromSlot = -1;
            _ghost.gameObject.SetActive(false);
        }

        /// <summary>Use the item in a slot, or say plainly that the slot is empty so
        /// the click is never dead silence.</summary>
        private void UseItemSlot(ItemSlot s)
        {
            // The empty-slot notice comes before the loadout check, so it also shows on shore.
            int entry = EntryAt(s.Index);
            if (entry < 0)
            {
                Toast("Empty slot: drag ammo, items or buffs here from the bar menus (4, 6, 8)", false);
                return;
            }
            if (_lo == null) { Toast("Not at sea", false); return; }
            s.Flash = 0.25f;
            var e = LoadoutCatalog.All[entry];
            // Ammo becomes the loaded shot, materials only report their hold count, and everything
            // else goes through the loadout's Use.
            if (e.Category == LoadoutCategory.Ammo) _lo.SelectAmmo(entry);
            else if (e.Category == LoadoutCategory.Material) Toast($"{e.Name}: {_lo.Count(entry)} in the hold", true);
            else _lo.Use(entry);
        }

        /// <summary>
        /// One saved layout per ship name. It uses "default" while no name has been seen.
        /// </summary>
        private string PrefsKey => "SeeFight3D.ItemBar." + (_prefsCaptain ?? "default");

        private void LoadItems()
        {
            // Cleared first so no id from the previous ship's layout survives the reload.
            for (int i = 0; i < _itemIds.Length; i++) _itemIds[i] = null;
            // No saved layout: seed a working first page so the bar isn't empty on
            // first launch.
            string raw = SettingsStore.HasKey(PrefsKey) ? SettingsStore.GetString(PrefsKey, "") : null;
            if (string.IsNullOrEmpty(raw))
            {
                // The seed fills only the first page, partly from fixed catalog indexes and partly
                // from id lookups. The other two pages stay empty.
                int[] def = { 0, 1, 2, 3, 17, LoadoutCatalog.IndexOf("thunder_rocket"),
                              LoadoutCatalog.IndexOf("gale_stone"), 14, 15, 16 };
                for (int i = 0; i < def.Length && i < _itemIds.Length; i++)
                    _itemIds[i] = LoadoutCatalog.All[def[i]].Id;
                return;
            }
            // Fixed-size row: trailing/inner blanks stay empty so slots don't shift.
            var parts = raw.Split(',');
            for (int i = 0; i < parts.Length && i < _itemIds.Length; i++)
                _itemIds[i] = string.IsNullOrEmpty(parts[i]) ? null : parts[i];
        }

        private void SaveItems()
        {
            // Nulls are written as empty strings, so the saved text always has 30 comma-separated
            // fields and LoadItems reads them back into the same slots.
            SettingsStore.SetString(PrefsKey, string.Join(",", System.Array.ConvertAll(_itemIds, x => x ?? "")));
            SettingsStore.Save();
        }

        private void Bind()
        {
            // The item bar is per captain: swap it when a different character is sailing.
            string ship = global::SeeFight3D.Ships.PlayerShipChoice.ShipName;
            // Runs on every call, even when the components are already bound, so switching
            // characters swaps the item layout before anything else.
            if (ship != _prefsCaptain) { _prefsCaptain = ship; LoadItems(); }

            // Stops early once an enabled loadout and a hull are bound. Otherwise it looks for the
            // local ship, falling back to the object that holds the static local loadout.
            if (_lo != null && _lo.isActiveAndEnabled && _hull != null) return;
            var ship2 = MapRuntime.LocalShip();
            _lo = ShipLoadout.Local;
            if (ship2 == null && _lo != null) ship2 = _lo.gameObject;
            if (ship2 == null) return;
            if (_lo == null) _lo = ship2.GetComponent<ShipLoadout>();
            _battery = ship2.GetComponent<ShipCannonBattery>();
            _targeting = ship2.GetComponent<global::SeeFight3D.Combat.ShipTargeting>();
            _hull = ship2.GetComponent<ShipHullHealth>();
            _motor = ship2.GetComponent<global::SeeFight3D.Ships.ShipMotor>();
        }

        private void Update()
        {
            // The player's ship can appear after the HUD (late join); rebind every
            // 20 frames or while nothing is bound yet.
            if (Time.frameCount % 20 == 0 || _battery == null) Bind();
            // Unscaled time keeps the bars, sweeps and notices moving while the game's time scale
            // is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            HandleKeys();

            // Everything below reads the references Bind may just have set. UpdateRows and
            // UpdateTooltip only act while a menu or hover exists.
            foreach (var s in _slots) UpdateSlot(s, dt);
            foreach (var s in _items) UpdateItemSlot(s, dt);
            UpdateBars(dt);
            UpdateRows();
            UpdateTooltip();
            UpdateBuffTray();
            UpdateToasts(dt);
        }

        /// <summary>Live bar caption, or "" until the bar is built.</summary>
        public string SlotKeyCaption(int i)
            => i >= 0 && i < _slots.Count && _slots[i].Key != null ? _slots[i].Key.text : "";

        /// <summary>Show the key the player actually bound, so the bar agrees with
        /// the key registry.</summary>
        private void RefreshKeyLabels()
        {
            // Pairs SlotBinds[i] with _slots[i]. The bounds check covers the case of fewer built
            // slots than bindings.
            for (int i = 0; i < SlotBinds.Length && i < _slots.Count; i++)
                if (_slots[i].Key != null) _slots[i].Key.text = KeyBindings.Label(SlotBinds[i]);
        }

        private void HandleKeys()
        {
            var kb = Keyboard.current;
            // While a text field has focus, nothing here runs, not even Escape.
            if (kb == null || KeyBindings.Typing) return;
            if (kb.escapeKey.wasPressedThisFrame) CloseMenu();

            // Rebindable, and ignored while typing into a text field.
            for (int i = 0; i < SlotBinds.Length && i < _slots.Count; i++)
                if (KeyBindings.Pressed(SlotBinds[i])) Activate(_slots[i]);

            // F1-F10 map to item slots 0-9 of whichever page is showing.
            var f = new Key[] { Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10 };
            for (int i = 0; i < f.Length && i < _items.Count; i++)
                if (kb[f[i]].wasPressedThisFrame) UseItemSlot(_items[i]);
        }

        private void UpdateBars(float dt)
        {
            // XP
            var prof = CaptainProfile.Local;
            if (prof != null)
            {
                var gq = prof.QuestStateNow;
                // Quests are counted for the player's level, capped at 5. Example: seven non-test
                // quests done gives a 0.7 bar and "Quests 7/10". Above level 5 the bar is full.
                int tier = Mathf.Min(prof.Level, 5);
                int donePt = 0;
                if (gq.done != null)
                    foreach (var q in QuestCatalog.ForLevel(tier))
                        if (!q.test && System.Array.IndexOf(gq.done, q.id) >= 0) donePt++;
                if (prof.Level > 5)
                    SetBar(_xpBar, 1f, "XP " + Short(prof.Xp) + "  ·  every sea open", dt);
                else
                    SetBar(_xpBar, donePt / 10f,
                           donePt >= 10
                               ? "Pirate Test ready  ·  XP " + Short(prof.Xp)
                               : $"Quests {donePt}/{10}  ·  XP {Short(prof.Xp)}", dt);
                if (_lvText != null) _lvText.text = $"Lv {prof.Level}";

                // Elite bar: progress between the current and the next elite level.
                long eliteFrom = EconomyCatalog.ElpFor(prof.EliteLevel);
                long eliteTo = EconomyCatalog.ElpFor(prof.EliteLevel + 1);
                bool eliteMax = prof.EliteLevel >= 30;
                SetBar(_eliteBar,
                       eliteMax ? 1f : Mathf.Clamp01(Mathf.InverseLerp(eliteFrom, eliteTo, prof.ElitePoints)),
                       eliteMax ? $"Elite {prof.EliteLevel}  (max)   {Short(prof.ElitePoints)}"
                                : $"Elite {prof.EliteLevel}   {Short(prof.ElitePoints)} / {Short(eliteTo)}",
                       dt);
                int rank = prof.Rank;
                _medal.sprite = RankMedal.Get(rank);
            }

            // Hull
            if (_hull != null)
            {
                // Any drop of more than 0.01 HP since last frame restarts the 0.35 s shake. The -1
                // sentinel skips the first reading.
                if (_lastHp >= 0 && _hull.Hp < _lastHp - 0.01f)
                    _shake = 0.35f; // a hit always shudders the band, even a glancing one
                _lastHp = _hull.Hp;
                // Repair-rate readout: appears as you mend. Measured from the real
                // HP delta, smoothed so one arriving hit doesn't spike the number.
                bool mending = _lo != null && _lo.Repairing;
                // Samples HP gained per second while mending. Negative samples (a hit landing
                // mid-repair) are skipped. The blend weight 1 - e^(-1.5 dt) is about 0.024 per
                // frame at 60 fps, a time constant of roughly 0.67 s.
                if (mending && _repLastHp >= 0f && dt > 0f)
                {
                    float r = (_hull.Hp - _repLastHp) / dt;
                    if (r >= 0f) _repRate = Mathf.Lerp(_repRate, r, 1f - Mathf.Exp(-dt * 1.5f));
                }
                // Reset when mending stops, so the next repair's readout starts from zero and not
                // from the old rate.
                if (!mending) _repRate = 0f;
                _repLastHp = _hull.Hp;
                // Rounded up, so a ship on 0.2 HP still reads 1 until it is truly at 0.
                string hpTxt = Short((long)Mathf.Ceil(_hull.Hp)) + " / " + Short((long)Mathf.Ceil(_hull.MaxHp));
                bool hasV = _hull.VpMax > 0f;
                // When the voodoo bar is hidden, as in the phone layout, the shield value joins
                // the hull text instead.
                if (hasV && !_renownBar.Rt.gameObject.activeSelf)
                    hpTxt += "   ·   Voodoo " + Short((long)Mathf.Ceil(_hull.Vp));
                // With no shield maximum the voodoo bar empties and its label dims to 45 % alpha.
                SetBar(_renownBar, hasV ? Mathf.Clamp01(_hull.Vp / _hull.VpMax) : 0f,
                       hasV ? "Voodoo  " + Short((long)Mathf.Ceil(_hull.Vp)) + " / " + Short((long)Mathf.Ceil(_hull.VpMax))
                            : "No voodoo shield",
                       dt);
                // Dim the label font (not just the bar fill) when the shield is empty.
                if (_renownBar.Label != null)
                    _renownBar.Label.color = hasV ? new Color(1f, 0.96f, 0.86f) : new Color(1f, 0.96f, 0.86f, 0.45f);
                // The rate appears only once it reaches 1 HP/s, so the first moments of a repair
                // show a plain "Repairing".
                SetBar(_hullBar, _hull.Normalized,
                       mending
                        ? (_repRate >= 1f ? $"Repairing +{_repRate:N0}/s   {hpTxt}" : "Repairing   " + hpTxt)
                        : "Hull  " + hpTxt,
                       dt);

                var region = SeaZoneTracker.Current;
                string place = region != null ? region.Label + (region.pve ? "  ·  PvE" : "") : "";
                // Speed is scaled by 1.94 for the knots figure. The heading comes from the hull's
                // yaw wrapped to 0-359 and zero-padded, so a yaw of 5 reads "005°".
                string nav = _motor != null
                    ? $"{Mathf.Abs(_motor.CurrentSpeed) * 1.94f:0} kn  ·  " +
                      $"{Mathf.RoundToInt((_hull.transform.eulerAngles.y + 360f) % 360f):000}°"
                    : "";
                _nameLine.text = global::SeeFight3D.Ships.PlayerShipChoice.ShipName + "  ·  The Elite  ·  " + place
                    + (MapRulers.Coords.Length > 0 ? "  ·  " + MapRulers.Coords : "") + "  ·  " + nav;
            }

            // The offset radius is 5 px × k, with k falling from 1 to 0 over the 0.35 s shake. The
            // red tint only applies while the panel background is visible.
            var offset = Vector2.zero;
            if (_shake > 0f)
            {
                _shake -= dt;
                float k = Mathf.Clamp01(_shake / 0.35f);
                offset = Random.insideUnitCircle * 5f * k;
                if (ShowPanelBackground)
                    _panelImg.color = Color.Lerp(Color.white, new Color(1f, 0.6f, 0.55f), k);
            }
            else if (ShowPanelBackground)
                _panelImg.color = Color.white;
            // Rewritten every frame, so the panel snaps back to (0, 4) once the shake ends.
            _panelRt.anchoredPosition = new Vector2(0, 4f) + offset;
        }

        private static string Short(long v) => CaptainsLedgerWindow.Short(v);

        private void UpdateSlot(Slot s, float dt)
        {
            // Each case fills in the cooldown left, its full length, the count text and the active
            // and dim flags. Shared code after the switch turns them into sweep, text and ring.
            float cd = 0f, total = 1f;
            string num = "";
            bool active = false, dim = false;

            switch (s.Kind)
            {
                case SlotKind.Attack:
                    // Lit while either auto stance is armed. The dial tracks the repair reload
                    // while repairing and the broadside reload otherwise.
                    active = _battery != null && (_battery.AutoAttack || _battery.AutoRepair);
                    // Dimmed unless a shot can actually come out of the guns: an enemy in
                    // reach, or an ally in repair reach.
                    dim = _battery == null || (!_battery.TargetInReach && !_battery.RepairInReach);
                    if (_battery != null && _battery.AutoRepair)   // fixing a fellow: the repair round gates it
                    { cd = _battery.RepairCooldownRemaining; total = Mathf.Max(0.01f, _battery.RepairCooldownSeconds); }
                    else if (_battery != null)
                    { cd = _battery.CooldownRemaining; total = Mathf.Max(0.01f, _battery.CooldownSeconds); }
                    break;
                case SlotKind.Board:
                    if (_lo != null)
                    {
                        cd = _lo.BoardCooldownLeft;
                        // A fixed 15 s is used as the boarding cooldown length for the sweep. The
                        // slot is dim without a target or while the target's hull is above 40 %,
                        // and lit once in reach within 26 m, the same limits the tooltip names.
                        total = 15f;
                        num = _lo.IsUnlimited(22) ? "∞" : _lo.Count(22).ToString();
                        var target = _targeting != null ? _targeting.Current : null;
                        dim = target == null || target.Normalized > 0.4f;
                        active = !dim && Vector3.Distance(target.transform.position, _lo.transform.position) <= 26f;
                    }
                    break;
                case SlotKind.Ammo:
                    if (_lo != null)
                    {
                        // The slot shows the icon and shot count of the currently selected ammo,
                        // not a fixed picture.
                        var e = LoadoutCatalog.All[_lo.SelectedAmmo];
                        s.Icon.sprite = Icon(e.Icon);
                        num = _lo.IsUnlimited(e.Index) ? "∞" : _lo.Count(e.Index).ToString();
                    }
                    break;
                case SlotKind.Harpoon:
                    // Harpoons and bonus maps are always drawn dimmed, though their menus still
                    // open.
                    dim = true;
                    break;
                case SlotKind.Maps:
                    dim = true;
                    break;
                case SlotKind.Items:
                    // AdminStock shows ∞. Otherwise the count is the total held across the whole
                    // category.
                    if (_lo != null) num = _lo.AdminStock ? "∞" : Sum(LoadoutCategory.Item).ToString();
                    break;
                case SlotKind.Buffs:
                    if (_lo != null)
                    {
                        num = _lo.AdminStock ? "∞" : Sum(LoadoutCategory.Buff).ToString();
                        // The Buffs slot lights up while any buff in the catalog is running.
                        for (int i = 0; i < LoadoutCatalog.All.Length; i++)
                            if (LoadoutCatalog.All[i].Category == LoadoutCategory.Buff && _lo.BuffActive(i)) active = true;
                    }
                    break;
                case SlotKind.Materials:
                    if (_lo != null) num = _lo.AdminStock ? "∞" : Sum(LoadoutCategory.Material).ToString();
                    break;
                case SlotKind.Repair:
                    if (_lo != null)
                    {
                        // The dial reads your hull, not its own timer: it sweeps with
                        // the health bar while mending.
                        active = _lo.Repairing;
                        // Repair has no timer of its own. Its dial is driven from hull health
                        // further down.
                        cd = 0f; total = 1f;
                        num = "";
                    }
                    break;
            }

            // Example: 3 s left of a 6 s reload gives ready 0.5, a half-wound sweep, and "3" in
            // the centre. Under 1 s it shows one decimal ("0.4"), and under 0.05 s the text
            // clears.
            float ready = 1f - Mathf.Clamp01(cd / Mathf.Max(0.01f, total));
            s.Sweep.fillAmount = cd > 0.02f ? (1f - ready) : 0f;
            if (s.Kind == SlotKind.Repair && active)          // complete your health, not the cooldown
                s.Sweep.fillAmount = _hull != null ? (1f - _hull.Normalized) : 0f;
            s.Center.text = cd > 0.05f && !(s.Kind == SlotKind.Repair && active)
                ? (cd >= 1f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0")) : "";
            s.Count.text = num;
            s.Icon.color = dim ? new Color(0.5f, 0.55f, 0.62f, 0.9f) : Color.white;

            // A 0.5 s pop fires on the frame readiness returns to full from below with the
            // cooldown at exactly zero, announcing a reload without any input.
            if (ready >= 0.999f && s.LastReady < 0.999f && cd <= 0f) s.Flash = 0.5f;
            s.LastReady = ready;
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            bool open = _openMenu == s.Kind;
            // Ring alpha priority: active pulses between 0.55 and 0.95, an open menu holds 0.9,
            // hover shows 0.55, otherwise it is off.
            s.Active.color = new Color(1f, 0.82f, 0.35f, active ? 0.55f + 0.4f * pulse : open ? 0.9f : _hover == s ? 0.55f : 0f);
            Animate(s.Rt, s.Glow, ref s.Flash, _hover == s, active, pulse, dt);
        }

        private void UpdateItemSlot(ItemSlot s, float dt)
        {
            int entry = EntryAt(s.Index);
            float cd = 0f, total = 1f;
            bool active = false, empty = false;

            if (entry < 0)
            {
                s.Icon.enabled = false;
                s.Count.text = "";
            }
            else
            {
                var e = LoadoutCatalog.All[entry];
                s.Icon.enabled = true;
                s.Icon.sprite = Icon(e.Icon);
                if (_lo != null)
                {
                    s.Count.text = _lo.IsUnlimited(entry) ? "∞" : _lo.Count(entry).ToString();
                    // An entry with zero left that is not unlimited shows a dimmed icon but stays
                    // on the bar.
                    empty = !_lo.IsUnlimited(entry) && _lo.Count(entry) <= 0;
                    cd = _lo.CooldownLeft(entry);
                    // The entry's own cooldown sets the sweep scale. Max(0.01) keeps entries
                    // without a cooldown from dividing by zero.
                    total = Mathf.Max(0.01f, e.Cooldown);
                    if (e.Category == LoadoutCategory.Buff && _lo.BuffActive(entry)) active = true;
                    if (e.Category == LoadoutCategory.Ammo && _lo.SelectedAmmo == entry) active = true;
                }
            }

            // The source slot of a drag shows its icon at 25 % alpha, so the player sees what is
            // being carried away.
            bool dragged = _dragEntry >= 0 && _dragFromSlot == s.Index;
            s.Icon.color = dragged ? new Color(1, 1, 1, 0.25f)
                         : empty ? new Color(0.5f, 0.55f, 0.62f, 0.9f) : Color.white;
            s.Sweep.fillAmount = cd > 0.02f ? Mathf.Clamp01(cd / total) : 0f;
            s.Center.text = cd > 0.05f ? (cd >= 1f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0")) : "";

            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            // The slot under the pointer during a drag shows its ring at 0.95, marking where the
            // drop will land.
            bool dropTarget = _dragEntry >= 0 && _hoverItem == s;
            s.Active.color = new Color(1f, 0.82f, 0.35f, dropTarget ? 0.95f
                : active ? 0.45f + 0.3f * pulse : _hoverItem == s ? 0.55f : 0f);
            Animate(s.Rt, s.Glow, ref s.Flash, _hoverItem == s, active, pulse, dt);
        }

        // An instant pop that then relaxes: the feedback that says "it fired".
        private static void Animate(RectTransform rt, Image glow, ref float flash,
                                    bool hover, bool active, float pulse, float dt)
        {
            // Example: Activate sets 0.25, so k starts at 0.5, the slot starts at its 1.10 peak
            // with glow 0.43, and both shrink to rest over 0.25 s. A ready flash of 0.5 starts at
            // k = 1, so the slot swells and settles.
            if (flash > 0f)
            {
                flash -= dt;
                float k = Mathf.Clamp01(flash / 0.5f);
                rt.localScale = Vector3.one * (1f + 0.10f * Mathf.Sin(k * Mathf.PI));
                glow.color = new Color(1f, 0.8f, 0.35f, k * 0.85f);
            }
            else
            {
                // At rest the scale is 1.06 on hover. Active slots keep a glow pulsing between 0.2
                // and 0.35.
                rt.localScale = Vector3.one * (hover ? 1.06f : 1f);
                glow.color = new Color(1f, 0.8f, 0.35f, active ? 0.2f + 0.15f * pulse : 0f);
            }
        }

        private int Sum(LoadoutCategory c)
        {
            // Needs a bound _lo; every caller checks it first. Locked entries are left out of the
            // totals too.
            int s = 0;
            foreach (var e in LoadoutCatalog.All)
                // Retired entries still occupy their index (saves address by it) but are
                // no longer effects, so they leave every bar.
                if (e.Category == c && !e.Locked && !e.Retired) s += _lo.Count(e.Index);
            return s;
        }

        private void UpdateRows()
        {
            // With no loadout the cells keep their last text.
            if (_lo == null) return;
            foreach (var (e, count, state, cell) in _rows)
            {
                if (count == null) continue;
                int n = _lo.Count(e.Index);
                bool unlimited = _lo.IsUnlimited(e.Index);
                // The count word depends on the category: ammo and harpoons count SHOTS, materials
                // IN HOLD, everything else OWNED. A zero count turns red unless the entry is
                // locked or unlimited.
                string word = e.Category == LoadoutCategory.Ammo || e.Category == LoadoutCategory.Harpoon ? "SHOTS"
                    : e.Category == LoadoutCategory.Material ? "IN HOLD" : "OWNED";
                count.text = e.Locked ? "COMING SOON" : unlimited ? $"{word} ∞" : $"{word} {n:N0}";
                count.color = !e.Locked && !unlimited && n <= 0 ? Bad : StatC;

                string latch = "";
                var latchColor = GoldHi;
                bool chosen = false;
                // The first matching case sets the state text: the loaded repair shot, harpoon or
                // ammo, a toggle that is on, the time left on a running self-buff, a cooldown,
                // then the ENEMY or ALLY target hint for entries the player holds.
                if (!e.Locked)
                {
                    if (e.RepairAmmo > 0f)
                    { chosen = _lo.SelectedRepairAmmo == e.Index; latch = chosen ? "IN REPAIR GUNS" : ""; }
                    else if (e.HarpoonDamage > 0f)
                    { chosen = _lo.SelectedHarpoon == e.Index; latch = chosen ? "LOADED" : ""; }
                    else if (e.Category == LoadoutCategory.Ammo)
                    { chosen = _lo.SelectedAmmo == e.Index; latch = chosen ? "LOADED" : ""; }
                    else if (e.Toggle)
                    {
                        chosen = _lo.ToggleOn(e.Index);
                        latch = chosen ? "ON" : "";
                    }
                    else if (e.Duration > 0f && e.Target == ActionTarget.Self && _lo.BuffActive(e.Index))
                    { chosen = true; latch = Secs(_lo.BuffLeft(e.Index)); }
                    else if (_lo.CooldownLeft(e.Index) > 0.05f)
                    { latch = Secs(_lo.CooldownLeft(e.Index)); latchColor = Muted; }
                    else if ((n > 0 || unlimited) && e.Target == ActionTarget.Enemy)
                    { latch = "ENEMY"; latchColor = Muted; }
                    else if ((n > 0 || unlimited) && e.Target == ActionTarget.Ally)
                    { latch = "ALLY"; latchColor = Muted; }
                }
                state.text = latch;
                state.color = latchColor;

                // A chosen entry (loaded, on or running) uses the highlighted cell sprite. The
                // sprite is only reassigned when it differs.
                var want = chosen ? _menuCellHi : _menuCell;
                if (cell.sprite != want) cell.sprite = want;
                // The fallback adds a CanvasGroup the first time a cell is
                // updated; later frames reuse it.
                var cg = cell.GetComponent<CanvasGroup>();
                if (cg == null) cg = cell.gameObject.AddComponent<CanvasGroup>();
                // Locked entries and entries with none left fade to half alpha through the group,
                // so the icon and all texts dim together.
                float wantA = e.Locked || (!unlimited && n <= 0) ? 0.5f : 1f;
                if (!Mathf.Approximately(cg.alpha, wantA)) cg.alpha = wantA;
            }
        }

        /// <summary>
        /// The tooltip source is chosen in priority order: a hovered menu cell, then a hovered
        /// command slot whose menu is not open, then a hovered item slot.
        /// </summary>
        private void UpdateTooltip()
        {
            // While dragging an entry, no tooltip covers the slot meant to receive it.
            string title = null, body = null;
            RectTransform target = null;
            if (_dragEntry >= 0)
            {
                _tooltip.gameObject.SetActive(false);
                return;
            }
            if (_hoverRow != null && _popup != null)
            {
                title = _hoverRow.Title; body = _hoverRow.Body; target = _popup;
            }
            else if (_hover != null && _openMenu != _hover.Kind)
            {
                title = _hover.Title + "  [" + _hover.Key.text + "]";
                body = _hover.Body;
                target = _hover.Rt;
            }
            else if (_hoverItem != null)
            {
                int entry = EntryAt(_hoverItem.Index);
                if (entry >= 0)
                {
                    var e = LoadoutCatalog.All[entry];
                    title = e.Name + "  [" + _hoverItem.Key.text + "]";
                    body = e.Description + "\nDrag to move; drag off the bar to remove.";
                }
                else
                {
                    title = "Empty slot  [" + _hoverItem.Key.text + "]";
                    body = "Drag ammo, items or buffs here from the menus on 4, 6 and 8.";
                }
                target = _hoverItem.Rt;
            }

            // The tooltip hides when nothing is hovered, when the setting is off, or while
            // HudLayout is in editing mode.
            bool show = title != null && GameSettings.ShowTooltips && !HudLayout.Editing;
            if (_tooltip.gameObject.activeSelf != show) _tooltip.gameObject.SetActive(show);
            if (!show) return;

            _tipTitle.text = title;
            _tipBody.text = body;
            // The body is measured after the text is set, so the box is 52 px of heading, the
            // body's height, and 34 px of padding.
            float bodyH = Mathf.Max(24f, _tipBody.preferredHeight);
            _tipBody.rectTransform.sizeDelta = new Vector2(380f, bodyH);
            _tooltip.sizeDelta = new Vector2(420f, 52f + bodyH + 34f);

            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // Float the tooltip clear of the TOP edge of whatever it belongs to; for
            // anything on the panel, clear of the panel's top edge.
            var up = _root.InverseTransformPoint((corners[1] + corners[2]) * 0.5f);
            if (target.IsChildOf(_panelRt))
            {
                _panelRt.GetWorldCorners(corners);
                float strip = _root.InverseTransformPoint(corners[1]).y + 34f;
                up.y = Mathf.Max(up.y, strip);
            }
            // The 420 px tooltip is kept 10 px inside each screen side by clamping its centre to
            // ±(half width - 220).
            float hw = _root.rect.width * 0.5f - 220f;
            // Flip it below the target when it cannot rise without leaving the screen.
            float maxY = _root.rect.height * 0.5f - 110f;
            float y = up.y + 12f;
            // If the tooltip would reach within 110 px of the screen top, it flips below the
            // target, its top edge 12 px under the target's bottom.
            if (y + _tooltip.sizeDelta.y > maxY)
            {
                target.GetWorldCorners(corners);
                y = _root.InverseTransformPoint(corners[0]).y - 12f - _tooltip.sizeDelta.y;
            }
            _tooltip.anchoredPosition = new Vector2(Mathf.Clamp(up.x, -hw, hw), y);
            // Moved to the last child so it draws over menus and slots created after it.
            _tooltip.SetAsLastSibling();
        }

        private void UpdateBuffTray()
        {
            int n = 0;
            if (_lo != null)
            {
                // Timed powers are not shown on a wreck.
                bool sunk = _hull != null && _hull.IsSunk;
                if (!sunk)
                foreach (var e in LoadoutCatalog.All)
                {
                    // Candidates are buff-category entries, anything with a duration, and toggles.
                    // Any of them appears only while BuffLeft is above zero.
                    if (e.Category != LoadoutCategory.Buff && !(e.Duration > 0f) && !e.Toggle) continue;
                    float left = _lo.BuffLeft(e.Index);
                    if (left <= 0f) continue;          // an entry shows only while running
                    string bTime;
                    // Toggles show how many charges are left instead of time. Timed entries round
                    // up: 125 s left reads "3m" and 45.2 s reads "46s".
                    if (e.Toggle)
                        bTime = _lo.IsUnlimited(e.Index) ? "∞" : Mathf.Max(0, _lo.Count(e.Index)).ToString("N0");
                    else
                        bTime = left >= 60f ? $"{Mathf.CeilToInt(left / 60f)}m" : $"{Mathf.CeilToInt(left)}s";
                    // A new tray slot is built only when more powers run than slots exist.
                    if (_buffIcons.Count <= n)
                    {
                        var back = Img(_buffTray, "Buff", null, Color.white, new Vector2(42, 42));
                        back.rectTransform.anchorMin = back.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                        var ring = Img(back.rectTransform, "Ring", WhiteSprite(), new Color(0f, 0f, 0f, 0.55f), new Vector2(42, 42));
                        ring.type = Image.Type.Filled; ring.fillMethod = Image.FillMethod.Radial360;
                        ring.fillOrigin = (int)Image.Origin360.Top; ring.fillClockwise = true;
                        var secs = Txt(back.rectTransform, "", _heading, 15, Foam, TextAnchor.LowerCenter, new Vector2(60, 20));
                        secs.rectTransform.anchoredPosition = new Vector2(0, -30);
                        Outline(secs, 1.4f);
                        _buffIcons.Add((back, secs, ring));
                    }
                    var slot = _buffIcons[n];
                    slot.icon.gameObject.SetActive(true);
                    slot.icon.sprite = Icon(e.Icon);
                    // Icons sit 50 px apart, the first centred 21 px from the tray's left edge.
                    slot.icon.rectTransform.anchoredPosition = new Vector2(21 + n * 50, 0);
                    // Example: 30 s left of a 120 s buff gives a ring fill of 0.75. Max(1) guards
                    // entries with no duration.
                    slot.ring.fillAmount = 1f - left / Mathf.Max(1f, e.Duration);
                    slot.secs.text = bTime;
                    // A power running low blinks, so its end is announced
                    // rather than discovered.
                    float flash = left < 6f ? 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 10f) : 1f;
                    slot.icon.color = new Color(1f, 1f, 1f, flash);
                    n++;
                }
            }
            // Slots beyond the running count are hidden, not destroyed, so they can be reused next
            // frame.
            for (int i = n; i < _buffIcons.Count; i++) _buffIcons[i].icon.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the text's parent when the text sits inside its own frame, and the text itself
        /// when it hangs directly under the notice root, so moving and destroying always act on the
        /// whole notice.
        /// </summary>
        private RectTransform ToastHost(Text t)
            => t.transform.parent is RectTransform p && p != _toastRoot
                ? p : t.rectTransform;

        private void UpdateToasts(float dt)
        {
            // Sinking clears every notice that was on screen.
            bool sunk = _hull != null && _hull.IsSunk;
            // On the frame the ship sinks, every notice is destroyed at once. The frame it comes
            // back adds a "Back at sea" notice.
            if (sunk && !_wasSunk)
            {
                foreach (var (t0, _) in _toasts)
                    if (t0 != null) Destroy(ToastHost(t0).gameObject);
                _toasts.Clear();
            }
            if (!sunk && _wasSunk) Toast("Back at sea", true);
            _wasSunk = sunk;
            // A broadside fired in the last half second removes any "No target in range" notice
            // still showing, because a target evidently was found.
            var batt = _hull != null ? _hull.GetComponent<ShipCannonBattery>() : null;
            if (batt != null && Time.time - batt.LastFiredAt < 0.5f)
                for (int ti = _toasts.Count - 1; ti >= 0; ti--)
                    if (_toasts[ti].text != null && _toasts[ti].text.text == "No target in range")
                    {
                        Destroy(ToastHost(_toasts[ti].text).gameObject);
                        _toasts.RemoveAt(ti);
                    }
            // Walks backwards so RemoveAt does not skip the next entry. Notices older than 4 s or
            // already destroyed are dropped.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                var (t, age) = _toasts[i];
                age += dt;
                if (t == null || age > 4f)
                {
                    if (t != null) Destroy(ToastHost(t).gameObject);
                    _toasts.RemoveAt(i);
                    continue;
                }
                // Cubic ease-out over 0.25 s: at age 0.125 s, k = 1 - 0.5³ = 0.875. The notice
                // slides up the last 10 px as k reaches 1.
                float k = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.25f), 3f); // ease-out enter
                // Stack by each notice's real height, so a notice that wraps across
                // two lines pushes the next one down.
                float y = 0f;
                // Every newer notice above pushes this one down by its own height plus 2 px.
                for (int j = 0; j < i; j++)
                    if (_toasts[j].text != null)
                        y -= ToastHost(_toasts[j].text).sizeDelta.y + 2f;
                var tHost = ToastHost(t);
                tHost.anchoredPosition = new Vector2(0, y + (1f - k) * 10f);
                // Fades in with k, holds, then fades from 3.2 s to 4 s: at 3.6 s alpha is 0.5.
                float a = age < 3.2f ? k : 1f - (age - 3.2f) / 0.8f;
                var c = t.color;
                c.a = a;
                t.color = c;
                // A frame Image with a sprite fades together with the text.
                var backdrop = tHost.GetComponent<Image>();
                // Notices from Toast have no frame sprite, so only a framed notice with a sprite
                // has its backdrop faded along with the text.
                if (backdrop != null && backdrop.gameObject != t.gameObject && backdrop.sprite != null)
                {
                    var bc = backdrop.color;
                    bc.a = (backdrop.sprite == _glow ? 0.85f : 0.92f) * a;   // keep its own base alpha fading out
                    backdrop.color = bc;
                }
                // The list stores value tuples, so the advanced age must be written back.
                _toasts[i] = (t, age);
            }
        }

        // -------------------------------------------------------- generic helpers

        /// <summary>Creates an EventSystem with the Input System UI module when the
        /// scene has none, so the bar receives pointer events.</summary>
        private static void EnsureEventSystem()
        {
            if (FindAnyObjectByType<EventSystem>() != null) return;
            // DontDestroyOnLoad keeps the new EventSystem through scene loads.
            DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)));
        }

        /// <summary>
        /// Thin forwards to HudArt, keeping the build code above short.
        /// </summary>
        private Image Img(Transform parent, string name, Sprite s, Color c, Vector2 size)
            => HudArt.Img(parent, name, s, c, size);

        private Text Txt(Transform parent, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
            => HudArt.Txt(parent, v, f, size, c, a, box);

        private static void Outline(Text t, float d) => HudArt.Outline(t, d);

        /// <summary>QA entry point: fire the same code path a key press takes, so the
        /// harness can verify the bar reaches its handlers without synthesizing input.</summary>
        public void DebugActivate(int slotIndex)
        {
            // Out-of-range indexes are ignored. Valid ones go through Activate exactly like a key
            // press.
            if (slotIndex >= 0 && slotIndex < _slots.Count) Activate(_slots[slotIndex]);
        }

        public void DebugHover(int slotIndex)
        {
            // Any out-of-range index clears the hover, which hides the slot tooltip on the next
            // frame.
            _hover = slotIndex >= 0 && slotIndex < _slots.Count ? _slots[slotIndex] : null;
        }

        public void DebugPlaceItem(int entry, int slot)
        {
            // Acts like a drop from a menu onto slot on the current page, including the save, the
            // flash and the sound. The drag entry is then cleared again.
            _dragEntry = entry;
            _dragFromSlot = -1;     // as if dragged from a menu
            DropOnItemSlot(slot);
            _dragEntry = -1;
        }

        public void DebugHoverItem(int slot)
        {
            // Sets item-slot hover the same way the pointer callback does. Out-of-range indexes
            // clear it.
            _hoverItem = slot >= 0 && slot < _items.Count ? _items[slot] : null;
        }
    }
}
