/*
 * Holds the Captain's Ledger window's shared declarations: the tab and sub-page enums, fixed
 * tables of titles, crew and shop names, the colour palette, and the per-window fields that
 * remember selections, filters, animation values, cart contents and scroll positions. Nested
 * helpers carry input from page widgets back to the window. EquipDragCell floats a ghost icon
 * under the pointer and, on release, calls the window's EquipDropped with the item and drop point,
 * unless a scroller claimed the drag. DockSpin turns pointer drags and wheel steps into turntable
 * spin and zoom. ShopItem describes one shop listing and prices a quantity of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using SeeFight3D.Ships;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The Captain's Ledger: a window with a tab rail and pages for the captain, shipyard, shop,
    /// decks, ship equipment, crew and rank.
    /// </summary>
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Eight values in the same order as the eight PageTitles entries, so Foundry lines up with
        /// "Shop" and both Chandlery and Equipment line up with "Ship Equipment".
        /// </summary>
        enum Tab { Captain, Ships, Foundry, Decks, Chandlery, Crew, Rank, Equipment }
        public enum EquipSub { Items, Depot, Booster, Sails }

        enum CrewGroup { Serving, Ashore, ForHire, Later }

        // Order of the crew cards.
        static readonly string[] CrewOrder =
            { "master_gunner", "powder_boys", "deck_hands", "carpenter", "bosun",
              "crown_warden", "crown_mercenary", "helmsman", "lookout", "rocketeer", "sailmaker", "quartermaster", "treasure_seeker", "hexwright", "seasoned_buccaneer", "deckhand_buccaneer", "tale_spinner",
              "fury_handler", "swift_handler", "discipline_handler", "endurance_handler" };

        public static bool StripVisible = false;
        // Single pages: only one page open at a time.
        public static bool SinglePages = true;
        static readonly string[] PageTitles = { "Captain", "Shipyard", "Shop", "Decks", "Ship Equipment", "Crew", "Rank", "Ship Equipment" };

        // ---- The Hall of Fame tab ---------------------------------------------------------------
        static readonly (string mode, string name)[] HallPeriods = {
            ("day", "Day"), ("week", "Week"), ("month", "Month"), ("all", "All time") };
        /// <summary>
        /// Hall of Fame filter state: the category starts at "xp", the period at "all" (the mode of
        /// the last HallPeriods entry), and the search is empty.
        /// </summary>
        string _hallCat = "xp";
        string _hallPeriod = "all";
        string _hallSearch = "";

        // ---- Brand palette ---------------------------------------------------------------------
        static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        static readonly Color GoldHi = new Color(1.00f, 0.91f, 0.63f);
        static readonly Color Foam = new Color(0.91f, 0.96f, 0.94f);
        static readonly Color Muted = new Color(0.66f, 0.76f, 0.76f);
        static readonly Color Teal = new Color(0.49f, 0.88f, 0.94f);
        static readonly Color Purple = new Color(0.80f, 0.60f, 1.00f);
        static readonly Color Bad = new Color(1.0f, 0.52f, 0.44f);
        static readonly Color Good = new Color(0.6f, 1f, 0.62f);
        static readonly Color PanelTint = new Color(0.55f, 0.62f, 0.68f, 0.95f);
        static readonly Color XpGreen = new Color(0.55f, 0.86f, 0.42f);
        static readonly Color Spectral = new Color(0.55f, 0.95f, 1.00f);
        static readonly Color ActBlue = new Color(0.16f, 0.34f, 0.62f);
        static readonly Color ActRed = new Color(0.6f, 0.17f, 0.14f);
        static readonly Color ActGreen = new Color(0.17f, 0.5f, 0.22f);

        readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        readonly Dictionary<Tab, (Image frame, Text label)> _tabs = new Dictionary<Tab, (Image, Text)>();
        float _rebuildAt = -1f;
        string _selectedDesign = "elite_1";
        float _dockRailX = -1f;
        bool _dockScrollToSelected = true;
        bool _crewCardTop = true;
        float _contentAnim = 1f;
        /// <summary>
        /// A cast of -1 matches none of Tab's named values, so this differs from every real tab
        /// until one is assigned.
        /// </summary>
        Tab _builtTab = (Tab)(-1);
        double _gShown = -1, _pShown = -1, _cShown = -1;
        /// <summary>
        /// Nine shop categories; ShopItem.Cat and the entries of _fCat are indexes 0 to 8 into this
        /// array.
        /// </summary>
        static readonly string[] ShopCatNames = { "Cannons", "Gold ammunition", "Elite ammunition", "Repair", "Items", "Buffs", "Materials", "Sails", "Harpoons" };
        static readonly string[] ShopSorts = { "Popularity", "Price", "Name" };
        float _scrollPos = 1f;
        float _resultAt = -10f;
        // ---- Rank animation ------------------------------------------------------------------
        float _rankShown = -1f;
        float _xpShown = -1f, _elpShown = -1f;
        readonly HashSet<int> _fCat = new HashSet<int>();   // empty = every category
        bool _fGold = true, _fPearls = true;
        string _shopSearch = "";
        int _shopView = 3;   // 0 big, 1 small, 2 list, 3 condensed
        readonly List<(string Key, long Amount)> _cart = new List<(string, long)>();
        // ---- Ship Equipment: drag-to-move with a quantity dialog ------------------------------
        float _orderAt = -100f;
        readonly HashSet<string> _equipClosed = new HashSet<string>();
        string _presetName = "";
        // The shop input dialog's amount per item, kept per item so scrolling doesn't reset it.
        readonly Dictionary<string, long> _shopAmt = new Dictionary<string, long>();
        int _moveAmount = 100;
        long _buyAmount = 100;
        readonly Queue<Action> _celebrations = new Queue<Action>();
        readonly List<(string key, ScrollRect rect)> _scrolls = new List<(string, ScrollRect)>();
        readonly Dictionary<string, float> _savedScroll = new Dictionary<string, float>();

        sealed class MoveDialog
        {
            public string type; public int level; public bool mount; public int amount; public int max;
            public string name; public Sprite icon;
        }

        // Brings its object to the front of its siblings once it starts.
        sealed class FrontOnStart : MonoBehaviour
        {
            /// <summary>
            /// UGUI draws and hit-tests siblings in hierarchy order, so moving to the last slot
            /// puts this object above its siblings once its Start runs.
            /// </summary>
            void Start() { transform.SetAsLastSibling(); }
        }

        /// <summary>
        /// Drag handle for a Ship Equipment icon: shows a ghost of the icon under the pointer and
        /// hands the drop to the ledger. A drag claimed by a scroller scrolls it instead.
        /// </summary>
        public sealed class EquipDragCell : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler,
            UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
        {
            CaptainsLedgerWindow _w;
            string _type;
            int _level;
            int _count;
            bool _equipped;
            Sprite _icon;
            RectTransform _ghost;
            ScrollRect _scroll;   // The scroller that claimed this drag, if any.
            /// <summary>
            /// Must run before any drag: without a window reference, OnBeginDrag makes no ghost and
            /// OnEndDrag's drop call is skipped.
            /// </summary>
            public void Init(CaptainsLedgerWindow w, string type, int level, int count, bool equipped, Sprite icon) =>
                (_w, _type, _level, _count, _equipped, _icon) = (w, type, level, count, equipped, icon);
            public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                // A drag claimed by a scroller moves the page, not this icon.
                _scroll = TouchScroll.Claim(this, e);
                // With a claiming scroller, no window or no root, no ghost is made and Move then
                // does nothing; OnEndDrag still reports the drop whenever no scroller claimed the
                // drag and the window exists.
                if (_scroll != null || _w == null || _w._root == null) return;
                // A nested Canvas with overrideSorting at order 126 draws the ghost over canvases
                // with a lower order, and the image and CanvasGroup ignore raycasts so the pointer
                // still reaches the controls under it at the drop.
                var go = new GameObject("DragGhost", typeof(RectTransform), typeof(Image), typeof(Canvas), typeof(CanvasGroup));
                go.transform.SetParent(_w._root, false);
                var c = go.GetComponent<Canvas>(); c.overrideSorting = true; c.sortingOrder = 126;
                var img = go.GetComponent<Image>(); img.sprite = _icon;
                img.color = new Color(1, 1, 1, 0.85f); img.raycastTarget = false;
                go.GetComponent<CanvasGroup>().blocksRaycasts = false;
                _ghost = (RectTransform)go.transform; _ghost.sizeDelta = new Vector2(64, 64);
                // A new RectTransform's default centre pivot centres the 64 by 64 icon on the
                // point that Move writes into anchoredPosition.
                _ghost.anchorMin = _ghost.anchorMax = new Vector2(0.5f, 0.5f);
                Move(e.position);
            }
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                // A claimed drag is passed on to the scroller on each drag event, so the page
                // moves instead of the icon.
                if (_scroll != null) { _scroll.OnDrag(e); return; }
                Move(e.position);
            }
            void Move(Vector2 screen)
            {
                if (_ghost == null) return;
                // A null camera is what Unity expects for a screen-space overlay canvas; the point
                // comes out in the root's local space.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_w._root, screen, null, out var p);
                _ghost.anchoredPosition = p;
            }
            public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                // Hands the end of the drag to the scroller and clears the claim so the next drag
                // starts fresh; no drop is reported.
                if (_scroll != null) { _scroll.OnEndDrag(e); _scroll = null; return; }
                // The ghost is removed before the window handles the drop, which receives the
                // screen position where the pointer was released.
                if (_ghost != null) Destroy(_ghost.gameObject);
                _ghost = null;
                _w?.EquipDropped(_type, _level, _count, _equipped, e.position, _icon);
            }
            void OnDestroy()
            {
                // The ghost is parented under the window root rather than under the cell, so if
                // the cell is destroyed mid-drag the ghost would otherwise stay on screen.
                if (_ghost != null) Destroy(_ghost.gameObject);
            }
        }

        /// <summary>Turns and zooms the design turntable by dragging and scrolling over the model.</summary>
        sealed class DockSpin : MonoBehaviour, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IScrollHandler
        {
            /// <summary>
            /// Only horizontal motion turns the model, scaled by -0.35: dragging 20 pixels to the
            /// right spins by -7.
            /// </summary>
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e) => DesignTurntable.Spin(-e.delta.x * 0.35f);
            /// <summary>
            /// Only the sign of the wheel delta is used, so each scroll event zooms one step in or
            /// out, whatever its size.
            /// </summary>
            public void OnScroll(UnityEngine.EventSystems.PointerEventData e) => DesignTurntable.Zoom(e.scrollDelta.y > 0 ? 1f : -1f);
        }

        sealed class ShopItem
        {
            public string Key, Name, Desc;
            public Sprite Icon;
            public int Cat;                                       // index into ShopCatNames
            public Currency Cur;
            public bool Sold;
            public long Owned;
            public int Mounted;
            public CannonDef Cannon;
            public SailDef Sail;
            public LoadoutEntry Good;
            public int[] Packs;
            public int Order;                                     // shop listing order (popularity)
            /// <summary>
            /// Gives the total for the given units. A cannon or sail multiplies its Price, with
            /// Cannon checked first; otherwise ammunition goes through CaptainProfile.AmmoPrice,
            /// and any other good multiplies PriceEach. For example, a cannon priced 40 costs 120
            /// for 3 units.
            /// </summary>
            public long UnitPrice(long units) => Cannon != null ? Cannon.Price * units
                                               : Sail != null ? Sail.Price * units
                                               : Good.Category == LoadoutCategory.Ammo
                                                   ? CaptainProfile.AmmoPrice(Good, units)
                                                   : Good.PriceEach * units;
        }
    }
}
