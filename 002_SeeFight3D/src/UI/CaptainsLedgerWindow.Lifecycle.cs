/*
 * Builds and runs a captain's ledger overlay that starts itself once after the first scene loads
 * and persists across scenes. Awake loads fonts and sprites with fallback chains, builds the
 * canvas, strip and window, then subscribes to static profile and loadout events. Open and Toggle
 * set the tab and scroll flags, ask the local profile for a fresh snapshot and rebuild; a snapshot
 * arriving while open rebuilds again. Update drives hotkeys, fade, fit-to-screen scaling, shake,
 * currency counters, the result plate and one deferred rebuild. The dock rail lays every catalog
 * design out as a horizontal scroll of clickable bays, grouped by kind, with an elite progress
 * underline.
 */
using System;
using System.Text;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI.Login;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still points at this component,
        /// so a later instance is not wiped by an older one being destroyed.
        /// </summary>
        public static CaptainsLedgerWindow Instance { get; private set; }

        /// <summary>
        /// Example: with SinglePages on, Band is 50, so HeadY(322) gives 297 and ContentY gives -78
        /// + 25 = -53; with it off both are unchanged.
        /// </summary>
        static float Band => SinglePages ? 50f : 0f;   // single pages = wider content
        static float HeadY(float y) => y - Band * 0.5f;   // shift page headers/tabs up
        static float ContentY => -78f + Band * 0.5f;       // widen the body up into the top band

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Skips headless runs and guards against a second ledger when one already exists.
            if (Application.isBatchMode || Instance != null) return;
            var go = new GameObject("CaptainsLedger");
            DontDestroyOnLoad(go);
            go.AddComponent<CaptainsLedgerWindow>();
        }

        public ProfileData Snapshot => _snap;
        public bool IsOpen => _open;

        void Awake()
        {
            Instance = this;
            // Font fallbacks cascade: heading falls back to the built-in font, body to heading,
            // italic to body, so every text field gets a font even with no art config.
            var art = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _italic = art != null && art.bodyItalicFont != null ? art.bodyItalicFont : _body;
            // Each sprite tries the HudArt entry first and falls back to a Resources sprite
            // through S when that returns null.
            _panel = HudArt.Get("ledger_window", 100f) ?? S("Login/T_LoginPanel", 96f);
            _button = HudArt.Get("ledger_button", 56f) ?? S("Login/T_LoginButton", 44f);
            _frame = HudArt.Get("ledger_plate", 24f) ?? S("HudV2/T_HudBarFrame", 24f);
            _slot = HudArt.Get("ledger_card_warm", 40f) ?? HudArt.Get("ledger_card", 40f) ?? S("HudV2/T_HudSlot", 40f);
            _fill = S("HudV2/T_HudBarFill", 0f);
            _disc = S("HudV2/T_HudDisc", 0f);
            _glow = S("Login/T_LoginGlow", 0f);
            _spark = S("Login/T_LoginSpark", 0f);
            _crest = S("Login/T_LoginCrest", 0f);
            // BuildCanvas must run first because it assigns _root, which Update reads every frame
            // for layout.
            BuildCanvas();
            BuildStrip();
            BuildWindow();
            // These are static events, so each subscription is removed in OnDestroy; without that
            // the events would keep calling a destroyed component.
            CaptainProfile.SnapshotReceived += OnSnapshot;
            CaptainProfile.LevelUp += QueueLevelUp;
            CaptainProfile.RankUp += QueueRankUp;
            ShipLoadout.LocalNotice += OnNotice;
        }

        void OnDestroy()
        {
            CaptainProfile.SnapshotReceived -= OnSnapshot;
            CaptainProfile.LevelUp -= QueueLevelUp;
            CaptainProfile.RankUp -= QueueRankUp;
            ShipLoadout.LocalNotice -= OnNotice;
            if (Instance == this) Instance = null;
        }

        void OnSnapshot(ProfileData p)
        {
            // The snapshot is stored even while closed, so the next Open builds from the latest
            // data.
            _snap = p;
            if (_open) Rebuild();
        }

        void OnNotice(string msg, bool good)
        {
            if (!_open || string.IsNullOrEmpty(msg)) return;
            // A notice is only shown if an order was placed under 5 seconds ago on the tab still
            // showing; other notices are dropped.
            if (Time.unscaledTime - _orderAt >= 5f || _orderTab != _tab) return;
            Status(msg, good ? Good : Bad, 3f);
            // Success bursts from the last clicked control, or the window itself; failure starts a
            // 0.35 s shake that Update decays.
            if (good) Burst(_lastClicked != null ? _lastClicked : _win, GoldHi, 18);
            else _shake = 0.35f;
            // Arms a rebuild 0.4 s from now, which Update performs once and then disarms.
            _rebuildAt = Time.unscaledTime + 0.4f;
        }

        public void Toggle(int tab)
        {
            // Out-of-range tabs are clamped, e.g. Toggle(9) opens tab 7; pressing the key of the
            // tab already open closes the window instead of reopening it.
            var t = (Tab)Mathf.Clamp(tab, 0, 7);
            if (_open && _tab == t) { _open = false; return; }
            Open(t);
        }

        void Toggle(Tab t) => Toggle((int)t);

        public void Open(int tab) => Open((Tab)Mathf.Clamp(tab, 0, 7));

        public void Close() => _open = false;

        public void SelectDesign(string id)
        {
            // Both scroll flags are set so the Ships list and the dock rail each scroll to this
            // design on the next rebuild.
            _selectedDesign = id;
            _scrollToDesign = true;
            _dockScrollToSelected = true;
            if (_open) Rebuild();
        }

        public void SelectCannon(string id)
        {
            _selectedCannon = id;
            if (_open) Rebuild();
        }

        public void DebugScrollAll(float v)
        {
            // Sets every registered scroll view to the same normalized position; null entries are
            // skipped.
            foreach (var (_, sr) in _scrolls)
                if (sr != null) sr.verticalNormalizedPosition = v;
        }

        public string DebugScrollPositions()
        {
            var sb = new StringBuilder();
            foreach (var (key, sr) in _scrolls)
                if (sr != null) sb.Append($"{key}={sr.verticalNormalizedPosition:0.00} ");
            return sb.ToString();
        }

        void Open(Tab t)
        {
            if (t == Tab.Crew) { _crewCardTop = true; _crewScrollTo = true; }
            // Entering Ships from another tab preselects the active design, unless a SelectDesign
            // request is already pending, in which case that selection is kept.
            if (t == Tab.Ships && _tab != Tab.Ships && _snap != null && !string.IsNullOrEmpty(_snap.activeDesign) && !_scrollToDesign)
            {
                _selectedDesign = _snap.activeDesign;
                _scrollToDesign = true;
            }
            if (t == Tab.Ships) _dockScrollToSelected = true;
            _tab = t;
            // A vertical normalized position of 1 is the top of a ScrollRect.
            _scrollPos = 1f;
            _open = true;
            // Rebuilds at once with the current snapshot; when the requested snapshot arrives,
            // OnSnapshot rebuilds again.
            CaptainProfile.Local?.RequestSnapshot();
            Rebuild();
        }

        void Update()
        {
            var cp = CaptainProfile.Local;
            var kb = Keyboard.current;
            var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // Hotkeys are ignored while an InputField has focus, so typing a bound letter does not
            // toggle tabs.
            bool typing = focused != null && focused.GetComponent<InputField>() != null;
            if (kb != null && !typing && cp != null)
            {
                if (KeyBindings.Pressed(Bind.Captain)) Toggle(0);
                if (KeyBindings.Pressed(Bind.Shipyard)) Toggle(1);
                if (KeyBindings.Pressed(Bind.Foundry)) Toggle(2);
                if (KeyBindings.Pressed(Bind.Equipment)) Toggle(7);
                if (KeyBindings.Pressed(Bind.Crew)) Toggle(5);
                if (KeyBindings.Pressed(Bind.Rank)) Toggle(6);
                if (kb.escapeKey.wasPressedThisFrame && _open) Close();
            }
            // Losing the local profile closes the window, which also means the open-only block
            // below runs only with cp set.
            if (cp == null && _open) _open = false;

            // _anim moves linearly over 0.18 s and e eases it out cubically; at _anim 0.5, e is 1
            // - 0.125 = 0.875.
            _anim = Mathf.MoveTowards(_anim, _open ? 1f : 0f, Time.unscaledDeltaTime / 0.18f);
            float e = 1f - Mathf.Pow(1f - _anim, 3f);
            _winGroup.alpha = e;
            // Raycasts and interactivity follow _open directly rather than the fade, so a closing
            // window stops taking clicks immediately.
            _winGroup.blocksRaycasts = _open;
            _winGroup.interactable = _open;
            TickDock();

            float shakeX = 0f;
            if (_shake > 0f)
            {
                _shake -= Time.unscaledDeltaTime;
                // Oscillates at 70 rad/s with a 9 px amplitude that shrinks linearly as _shake
                // runs from 0.35 s to zero.
                shakeX = Mathf.Sin(Time.unscaledTime * 70f) * 9f * (_shake / 0.35f);
            }
            float top = 116f, bottom = 12f;
            float availH = _root.rect.height - top - bottom;
            float availW = _root.rect.width - 92f;
            // Fits the window to the space left after reserving 116 px top, 12 px bottom and 92 px
            // of width. Example at 1920x1080: 952/840 = 1.13 and 1828/1320 = 1.38, so scale is
            // 1.13, clamped into 0.8 to 1.25.
            float scale = Mathf.Clamp(Mathf.Min(availH / (840f - Band), availW / 1320f), 0.8f, 1.25f);
            // (12 - 116) / 2 = -52 centres the window between the reserved top and bottom bands.
            float centerY = (bottom - top) * 0.5f;
            _win.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, e) * scale;
            _win.anchoredPosition = new Vector2(shakeX, centerY + Mathf.Lerp(-14f, 0f, e));
            if (_back != null)
            {
                // The backing element copies the window's scale and position every frame so it
                // stays behind it through fades and shakes.
                _back.localScale = _win.localScale;
                _back.anchoredPosition = _win.anchoredPosition;
            }

            // The strip fades at 3 alpha per second, so a full fade takes about 0.33 s.
            _stripGroup.alpha = Mathf.MoveTowards(_stripGroup.alpha, cp != null && StripVisible ? 1f : 0f, Time.unscaledDeltaTime * 3f);
            _stripGroup.blocksRaycasts = cp != null && StripVisible;
            if (cp != null) RefreshStrip(cp);
            UpdateTooltip();

            if (_open)
            {
                Count(_gold, ref _gShown, cp.Gold);
                Count(_pearls, ref _pShown, cp.Pearls);
                Count(_crystals, ref _cShown, cp.Crystals);
                _contentAnim = Mathf.MoveTowards(_contentAnim, 1f, Time.unscaledDeltaTime / 0.22f);
                float ce = 1f - Mathf.Pow(1f - _contentAnim, 3f);
                _contentGroup.alpha = ce;
                // Content slides in from 26 px right over 0.22 s; its y is 0 when a shop body
                // exists, otherwise ContentY.
                _content.anchoredPosition = new Vector2(Mathf.Lerp(26f, 0f, ce), _shopBody != null ? 0f : ContentY);
                // The header line is rewritten every frame, so it always shows the current tab's
                // hint; result messages go to the separate result plate.
                _status.text = L10n.T(TabLine(_tab));
                _status.color = new Color(0.96f, 0.91f, 0.78f);
                TickResultPlate();
                if (_tab == Tab.Rank) TickRank();
                if (_rebuildAt > 0f && Time.unscaledTime > _rebuildAt)
                {
                    _rebuildAt = -1f;
                    Rebuild();
                }
            }
        }

        string TabLine(Tab t)
        {
            switch (t)
            {
                case Tab.Captain: return "Your captain's record: levels, ranks and the purse";
                case Tab.Ships: return "Elite designs come with your elite level · open anywhere at sea, not in combat";
                case Tab.Foundry: return "Cannons, sails, ammunition, items and materials · open anywhere at sea, not in combat";
                case Tab.Decks: return "More decks: more cannon slots and hull";
                case Tab.Chandlery: return "Depot: the ship's hold and your storage ashore";
                case Tab.Crew: return "Hired crew serve at once · Crown officers are brought aboard and take a berth";
                case Tab.Rank: return "Your pirate rank among all captains, and the Hall of Fame";
                case Tab.Equipment:
                    // The Equipment hint depends on the sub-page: 3 for sails, 2 for boosters,
                    // anything else for cannon mounting.
                    return _equipSub == 3 ? "Hoist sails for speed · sunk ships lose them · not in combat"
                         : _equipSub == 2 ? "Boosters running on your ship"
                         : "Mount cannons from storage · save equipment sets · not in combat";
                default: return "";
            }
        }

        static void Count(Text t, ref double shown, long value)
        {
            // A negative shown value marks an uninitialised counter, which snaps straight to the
            // value with no animation.
            if (shown < 0) shown = value;
            // Approaches the target exponentially at rate 7 per second and snaps once within 1.
            // Example: 0 toward 1000 at 60 fps moves about 110 in the first frame; text turns Good
            // while rising and Bad while falling.
            shown = Math.Abs(value - shown) < 1 ? value : shown + (value - shown) * (1 - Math.Exp(-Time.unscaledDeltaTime * 7.0));
            t.text = Short((long)Math.Round(shown));
            t.color = shown < value - 0.5 ? Good : shown > value + 0.5 ? Bad : Foam;
        }

        void Status(string msg, Color c, float secs = 3f)
        {
            // Does nothing until BuildResultPlate has created the text.
            if (_resultText == null) return;
            _resultText.text = msg;
            _resultText.color = c;
            _statusUntil = Time.unscaledTime + secs;
            _resultAt = Time.unscaledTime;
            // Recording the tab lets TickResultPlate cut the message short if the player switches
            // tabs.
            _resultTab = _tab;
        }

        void BuildResultPlate()
        {
            var plate = Img(_win, null, new Color(0.07f, 0.045f, 0.03f, 0.94f), new Vector2(470, 34));
            plate.raycastTarget = false;
            Pos(plate.rectTransform, new Vector2(325, HeadY(322)));
            var o = plate.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0.86f, 0.66f, 0.3f, 0.7f);
            o.effectDistance = new Vector2(1.5f, -1.5f);
            _resultGroup = plate.gameObject.AddComponent<CanvasGroup>();
            _resultGroup.alpha = 0f;
            _resultGroup.blocksRaycasts = false;
            // Best fit shrinks long messages from 17 down to 13 points, then truncates anything
            // still too tall.
            _resultText = Txt(plate.rectTransform, "", _heading, 17, Good, TextAnchor.MiddleCenter, new Vector2(456, 30));
            _resultText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _resultText.resizeTextForBestFit = true;
            _resultText.resizeTextMinSize = 13;
            _resultText.resizeTextMaxSize = 17;
            _resultText.verticalOverflow = VerticalWrapMode.Truncate;
            Shadow(_resultText);
        }

        void TickResultPlate()
        {
            if (_resultGroup == null) return;
            float now = Time.unscaledTime;
            // Moving the expiry 1 s into the past makes the fade-out term (now - _statusUntil) /
            // 0.35 exceed 1, so alpha is 0 at once.
            if (_tab != _resultTab && now < _statusUntil) _statusUntil = now - 1f;
            // Fades in over 0.12 s after a message is posted and out over 0.35 s after it expires.
            float a = now < _statusUntil
                ? Mathf.Clamp01((now - _resultAt) / 0.12f)
                : Mathf.Clamp01(1f - (now - _statusUntil) / 0.35f);
            _resultGroup.alpha = a;
            // The plate pops to 1.06 scale when a message appears and settles back to 1 over 0.2
            // s.
            float pop = (1f - Mathf.Clamp01((now - _resultAt) / 0.2f)) * 6f;
            _resultGroup.transform.localScale = Vector3.one * (1f + pop * 0.01f);
        }

        void BuildCanvas()
        {
            var go = new GameObject("LedgerCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // ScreenSpaceOverlay with a 1920x1080 reference and 0.5 match blends width and height
            // equally when scaling to other screens.
            canvas.sortingOrder = 120;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            _root = (RectTransform)go.transform;
        }

        // --- Dock rail: every design across the bottom, green-highlighted and read off. ---

        void BuildDockRail(ProfileData p)
        {
            // The viewport is nearly transparent rather than fully clear so it still registers as
            // a raycast target.
            var vp = Img(_dock, null, new Color(0, 0, 0, 0.01f), Vector2.zero);
            vp.raycastTarget = true;   // swallows input over the dock (no click-through to the Ships tab)
            var vr = vp.rectTransform; vr.anchorMin = new Vector2(0, 0); vr.anchorMax = new Vector2(1, 0);
            // Stretches across the dock with a 40 px inset on each side, 290 px tall, standing 28
            // px above the bottom edge.
            vr.pivot = new Vector2(.5f, 0f); vr.sizeDelta = new Vector2(-80, 290); vr.anchoredPosition = new Vector2(0, 28);
            // The soft mask fades bays over 40 px at the left and right edges instead of cutting
            // them off.
            vp.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(40, 0);
            var content = new GameObject("Rail", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(vr, false);
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0, .5f);
            var sr = vp.gameObject.AddComponent<ScrollRect>();
            sr.content = content; sr.viewport = vr; sr.horizontal = true; sr.vertical = false;
            sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 60;
            _dockRail = sr;
            // x is the layout cursor: each bay advances it by TokenW + TokenGap, and each kind
            // group by an extra GroupGap.
            float x = 30;
            // goldL and goldHeader start at -1 as "not found" markers; selX stays 0 if the
            // selected design is not on the rail.
            float selX = 0, goldL = -1, goldR = 0, goldHeader = -1;
            foreach (var kind in ShipyardKinds(p))
            {
                string title = kind == DesignKind.Admin ? "ADMIN FLEET" :
                               kind == DesignKind.Elite ? $"ELITE  1 - 26   ·   YOU: ELITE {p.eliteLevel}" : "EVENT DESIGNS";
                var cap = Txt(content, title, _heading, 18,
                    kind == DesignKind.Admin ? Spectral : kind == DesignKind.Elite ? GoldHi : Purple,
                    TextAnchor.MiddleLeft, new Vector2(420, 26));
                cap.rectTransform.anchorMin = cap.rectTransform.anchorMax = cap.rectTransform.pivot = new Vector2(0, .5f);
                cap.rectTransform.anchoredPosition = new Vector2(x, 20 + 104);
                Shadow(cap);
                foreach (var d in DesignCatalog.All)
                {
                    if (d.Kind != kind) continue;
                    Token(content, d, p, x);
                    if (d.Id == _selectedDesign) selX = x;
                    // the elite range underline; the ELITE marker rides on the reached end
                    if (kind == DesignKind.Elite)
                    {
                        if (goldL < 0) goldL = x;
                        goldR = x + TokenW;
                        // goldHeader ends at 88 px into the last elite bay, in catalog order,
                        // whose level the player has reached.
                        if (d.EliteLevel <= p.eliteLevel) goldHeader = x + 88;
                    }
                    x += TokenW + TokenGap;
                }
                x += GroupGap;
            }
            // The content width is the final cursor, so the scroll range covers every bay plus
            // trailing gaps.
            content.sizeDelta = new Vector2(x, 280);
            content.anchoredPosition = Vector2.zero;
            if (goldL >= 0)
            {
                // A grey bar spans the full elite range; when a level has been reached, a gold bar
                // covers it up to goldHeader and the elite badge marks that end.
                float uy = 84;
                var u = Img(content, _fill, new Color(0.3f, 0.32f, 0.34f, 0.9f), new Vector2(goldR - goldL, 6));
                u.rectTransform.anchorMin = u.rectTransform.anchorMax = u.rectTransform.pivot = new Vector2(0, 0.5f);
                u.rectTransform.anchoredPosition = new Vector2(goldL, uy);
                if (goldHeader > 0)
                {
                    var u2 = Img(content, _fill, Gold, new Vector2(goldHeader - goldL, 6));
                    u2.rectTransform.anchorMin = u2.rectTransform.anchorMax = u2.rectTransform.pivot = new Vector2(0, 0.5f);
                    u2.rectTransform.anchoredPosition = new Vector2(goldL, uy);
                    var star = Img(content, Econ("badge_elite"), Color.white, new Vector2(34, 34));
                    star.rectTransform.anchorMin = star.rectTransform.anchorMax = new Vector2(0, 0.5f);
                    star.rectTransform.anchoredPosition = new Vector2(goldHeader, uy);
                }
            }
            // Forces layout so vr.rect.width is current before the scroll maths below.
            Canvas.ForceUpdateCanvases();
            // The floor of 1 avoids dividing by zero when the content is narrower than the
            // viewport.
            float maxScroll = Mathf.Max(1, content.sizeDelta.x - vr.rect.width);
            if (_dockScrollToSelected || _dockRailX < 0f)
                sr.horizontalNormalizedPosition = Mathf.Clamp01((selX + TokenW * 0.5f - vr.rect.width * 0.5f) / maxScroll);
            else sr.horizontalNormalizedPosition = _dockRailX;
            // A one-shot request, cleared so later rebuilds keep the user's scroll position.
            _dockScrollToSelected = false;
        }

        void Token(RectTransform content, DesignDef d, ProfileData p, float x)
        {
            bool owned = DesignCatalog.Owned(p, d.Id), active = p.activeDesign == d.Id, sel = d.Id == _selectedDesign;
            bool unlocked = DesignCatalog.Unlocked(p, d);
            var t = Img(content, _slot, sel ? new Color(1f, .9f, .6f)
                                 : active ? new Color(.75f, 1f, .8f) : Color.white, new Vector2(TokenW, 150));
            t.type = Image.Type.Sliced; t.pixelsPerUnitMultiplier = 1.8f;   // ornate corners keep their size
            t.raycastTarget = true;   // whole bay is the click target
            var rt = t.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0, .5f);
            // The selected bay sits 12 px higher than the rest (-18 against -30).
            rt.pivot = new Vector2(0, .5f); rt.anchoredPosition = new Vector2(x, sel ? -18 : -30);
            if (sel)
            {
                var g = Img(rt, _glow, new Color(1f, .85f, .45f, .6f), new Vector2(266, 230));
                // The glow is moved to the first sibling so it draws behind the ship and labels.
                Pos(g.rectTransform, Vector2.zero); g.transform.SetAsFirstSibling();
                var o = t.gameObject.AddComponent<Outline>(); o.effectColor = new Color(1f, .84f, .36f); o.effectDistance = new Vector2(2.5f, -2.5f);
            }
            var ship = Img(rt, DesignSprite(d.Id), owned ? Color.white : new Color(.55f, .55f, .6f), new Vector2(160, 90));
            Pos(ship.rectTransform, new Vector2(0, 16));
            var nm = Txt(rt, d.Name, _heading, 16, d.Kind == DesignKind.Event ? Purple
                : d.Kind == DesignKind.Admin ? Spectral : Teal, TextAnchor.MiddleCenter, new Vector2(166, 22));
            nm.resizeTextForBestFit = true; nm.resizeTextMinSize = 15; nm.resizeTextMaxSize = 16;
            nm.horizontalOverflow = HorizontalWrapMode.Wrap;
            Pos(nm.rectTransform, new Vector2(0, -52));
            Shadow(nm);
            // The label picks the first match in order: sailing, admin, ready, elite level, event.
            // Its colour runs Good for active, GoldHi for owned, Foam for unlocked and Bad
            // otherwise.
            var state = Txt(rt, active ? "SAILING" : d.Kind == DesignKind.Admin ? "ADMIN" : owned ? "READY" : d.Kind == DesignKind.Elite ? $"ELITE {d.EliteLevel}" : "EVENT",
                _heading, 15, active ? Good : owned ? GoldHi : unlocked ? Foam : Bad,
                TextAnchor.MiddleRight, new Vector2(120, 20));
            state.rectTransform.anchorMin = state.rectTransform.anchorMax = state.rectTransform.pivot = new Vector2(1, 1);
            state.rectTransform.anchoredPosition = new Vector2(-12, -8); // 176-wide slot: pull the corner text inside the bezel
            Shadow(state);
            Hover(rt, 1.05f);
            Tip(rt, DesignTip(d, p));
            // Clicking selects the design captured by the lambda and rebuilds the whole window,
            // which recreates this rail.
            t.gameObject.AddComponent<Button>().onClick.AddListener(() => { _selectedDesign = d.Id; Click(); Rebuild(); });
        }
    }
}
