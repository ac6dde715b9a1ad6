using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.UI {
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour {
        private void BuildStrip() {
            // The captain strip: your level, elite level and pirate rank, always on screen.
            _strip = new GameObject("CaptainStrip", typeof(RectTransform), typeof(CanvasGroup))
                .GetComponent<RectTransform>();
            _strip.SetParent(_root, false);
            _strip.anchorMin = _strip.anchorMax = _strip.pivot = new Vector2(0f, 1f);
            _strip.anchoredPosition = new Vector2(18f, -14f);
            _strip.sizeDelta = new Vector2(470f, 150f);
            _stripGroup = _strip.GetComponent<CanvasGroup>();
            // The strip starts invisible. Code outside this method is expected to raise the alpha.
            _stripGroup.alpha = 0f;

            // One frame wraps all three bars, the number badges, the cash counters and the
            // buttons, so they read as a single HUD plate.
            Image plate = Img(_strip, _frame, PanelTint, new Vector2(470f, 196f));
            plate.type = Image.Type.Sliced;
            plate.pixelsPerUnitMultiplier = 1.2f;
            Pos(plate.rectTransform, new Vector2(0f, -23f)); // covers the button column too

            Image lvl = Img(_strip, Econ("badge_level"), Color.white, new Vector2(70f, 70f));
            Pos(lvl.rectTransform, new Vector2(-190f, 30f));
            _sLevel = Txt(lvl.rectTransform, "1", _heading, 26, Foam, TextAnchor.MiddleCenter, new Vector2(70f, 40f));
            Shadow(_sLevel);
            Image eli = Img(_strip, Econ("badge_elite"), Color.white, new Vector2(70f, 70f));
            Pos(eli.rectTransform, new Vector2(-190f, -34f));
            _sElite = Txt(eli.rectTransform, "0", _heading, 26, Foam, TextAnchor.MiddleCenter, new Vector2(70f, 40f));
            Shadow(_sElite);

            _sXpFill = StripBar(new Vector2(-12f, 40f), XpGreen, out _sXp);
            _sElpFill = StripBar(new Vector2(-12f, -24f), Teal, out _sElp);
            // The pirate rank is a bar you fill with renown like the others, topped by the
            // rank's own medal.
            _sRankMedal = Img(_strip, RankMedal.Get(1), Color.white, new Vector2(40f, 40f));
            Pos(_sRankMedal.rectTransform, new Vector2(-190f, -88f));
            _sRankFill = StripBar(new Vector2(-12f, -88f), new Color(CelebScale, 0.62f, 0.28f), out _sRank);
            Tip(_sRankMedal.rectTransform,
                "<b>Pirate rank</b>\nRenown comes from ships you sink (heavies 3, others 1; boarding doubles " +
                "it). Every 5th rank pays a purse of gold and pearls.");
            Tip(lvl.rectTransform,
                "<b>Captain level</b>\nXP comes from ships you sink and from quests; firing does not give XP.");
            Tip(eli.rectTransform,
                "<b>Elite level</b>\nElite points come from every elite ball that hits. Elite levels unlock elite ship designs in the shipyard (H).");

            Pos(Img(_strip, Econ("cur_gold"), Color.white, new Vector2(30f, 30f)).rectTransform,
                new Vector2(-130f, 4f));
            _sGold = Txt(_strip, "0", _heading, 18, GoldHi, TextAnchor.MiddleLeft, new Vector2(110f, 26f));
            Pos(_sGold.rectTransform, new Vector2(-55f, 4f));
            Pos(Img(_strip, Econ("cur_pearl"), Color.white, new Vector2(30f, 30f)).rectTransform,
                new Vector2(10f, 4f));
            _sPearls = Txt(_strip, "0", _heading, 18, Foam, TextAnchor.MiddleLeft, new Vector2(100f, 26f));
            Pos(_sPearls.rectTransform, new Vector2(80f, 4f));

            Btn(_strip, "P", new Vector2(46f, 38f), new Vector2(200f, 46f), () => Toggle(Tab.Captain), false, 18);
            Btn(_strip, "H", new Vector2(46f, 38f), new Vector2(200f, 2f), () => Toggle(Tab.Ships), false, 18);
            Btn(_strip, "B", new Vector2(46f, 38f), new Vector2(200f, -42f), () => Toggle(Tab.Foundry), false, 18);

            // The result overlay sits above the strip.
            _fx = new GameObject("LedgerFx", typeof(RectTransform)).GetComponent<RectTransform>();
            _fx.SetParent(_root, false);
            Stretch(_fx);
            Canvas c = _fx.gameObject.AddComponent<Canvas>();
            // A separate canvas with override sorting lets the overlay draw above the strip
            // whatever the sibling order. The tooltip uses the same sorting order of 125.
            c.overrideSorting = true;
            c.sortingOrder = 125;
        }

        private Image StripBar(Vector2 pos, Color c, out Text label) {
            Image frame = Img(_strip, _frame, Color.white, new Vector2(256f, 26f));
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 2.4f; // the bar's own native scale
            RoundedBar.ApplyFrame(frame, 26f);
            Pos(frame.rectTransform, pos);
            // Inset so the rounded cap wraps the same end on both sides.
            Image fill = Img(frame.rectTransform, _fill, c, new Vector2(242f, TokenGap));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            // The corner radius far exceeds the bar height, so the ends stay fully round at any
            // fill fraction.
            RoundedBar.Apply(fill, 999f); // 999 px corner caps the fill into a pill at any fraction
            label = Txt(frame.rectTransform, "", _heading, 15, Foam, TextAnchor.MiddleCenter, new Vector2(256f, 22f));
            Shadow(label);
            return fill;
        }

        private void RefreshStrip(CaptainProfile cp) {
            _sLevel.text = cp.Level.ToString();
            _sElite.text = cp.EliteLevel.ToString();
            long xpCurve = EconomyCatalog.XpFor(cp.Level);
            long xpNext = EconomyCatalog.XpFor(cp.Level + 1);
            long elpCurve = EconomyCatalog.ElpFor(cp.EliteLevel);
            long elpNext = EconomyCatalog.ElpFor(cp.EliteLevel + 1);
            // Progress within the current level, clamped to 0..1. With XpFor(5)=1000,
            // XpFor(6)=2000 and Xp=1500 the target is 0.5. If both thresholds are equal,
            // InverseLerp returns 0, so the bar shows empty rather than dividing by zero.
            float xpTarget = Mathf.Clamp01(Mathf.InverseLerp(xpCurve, xpNext, cp.Xp));
            float elpTarget = Mathf.Clamp01(Mathf.InverseLerp(elpCurve, elpNext, cp.ElitePoints));
            // Each shown value eases toward its target at 0.6 of the bar per unscaled second, so a
            // gain fills visibly even while the game is paused. A negative value means no frame
            // has been shown yet and snaps straight to the target. A drop of more than 0.001 also
            // snaps, because a level-up resets the target near zero and sliding backwards would
            // read as lost progress.
            _xpShown = _xpShown < 0f || xpTarget < _xpShown - 0.001f
                ? xpTarget : Mathf.MoveTowards(_xpShown, xpTarget, Time.unscaledDeltaTime * 0.6f);
            _elpShown = _elpShown < 0f || elpTarget < _elpShown - 0.001f
                ? elpTarget : Mathf.MoveTowards(_elpShown, elpTarget, Time.unscaledDeltaTime * 0.6f);
            _sXpFill.fillAmount = _xpShown;
            _sElpFill.fillAmount = _elpShown;
            _sXp.text = $"XP  {cp.Xp:N0} / {xpNext:N0}";
            _sElp.text = $"Elite  {cp.ElitePoints:N0} / {elpNext:N0}";
            // The renown bar runs from one rank's threshold to the next. Past the last rank
            // there is nothing left to climb, so it sits full.
            int rank = cp.Rank;
            // The bar and thresholds follow RenownGrade, while the medal and name follow Rank.
            // Keep the two reads separate.
            int grade = cp.RenownGrade;
            long rankFrom = RankCatalog.Threshold(grade);
            // At the top rank there is no next threshold to look up, so the upper bound repeats
            // the current one. The label below then drops the "/ next" part.
            long rankNext = grade < RankCatalog.MaxRank ? RankCatalog.Threshold(grade + 1) : rankFrom;
            // The top rank forces a full bar. InverseLerp over an equal range would give 0.
            float rankTarget = grade >= RankCatalog.MaxRank ? 1f
                : Mathf.Clamp01(Mathf.InverseLerp(rankFrom, rankNext, cp.Renown));
            _rankShown = _rankShown < 0f || rankTarget < _rankShown - 0.001f
                ? rankTarget : Mathf.MoveTowards(_rankShown, rankTarget, Time.unscaledDeltaTime * 0.6f);
            _sRankFill.fillAmount = _rankShown;
            _sRankMedal.sprite = RankMedal.Get(rank);
            _sRank.text = grade >= RankCatalog.MaxRank
                ? $"{RankCatalog.Name(rank)}  ·  {cp.Renown:N0}"
                : $"{RankCatalog.Name(rank)}  {cp.Renown:N0} / {rankNext:N0}";
            _sGold.text = Short(cp.Gold);
            _sPearls.text = Short(cp.Pearls);
        }

        private void BuildWindow() {
            RectTransform area = new GameObject("Window", typeof(RectTransform), typeof(CanvasGroup))
                .GetComponent<RectTransform>();
            area.SetParent(_root, false);
            Stretch(area);
            _winGroup = area.GetComponent<CanvasGroup>();
            _winGroup.alpha = 0f;
            // The ocean dimmer stays dark so it carries the light type over whatever the
            // screen happens to show, and it stops clicks leaking through to the game.
            Image dimmer = Img(area, null, new Color(0f, 0.02f, 0.04f, 0.5f), Vector2.zero);
            Stretch(dimmer.rectTransform);
            // The dimmer blocks clicks even though the window itself starts hidden at alpha 0.
            dimmer.raycastTarget = true;

            Image surround = Img(area, null, new Color(0f, 0f, 0f, 0f), new Vector2(1230f, 776f - Band));
            surround.raycastTarget = false;
            _back = surround.rectTransform;

            Image win = Img(area, null, Color.white, new Vector2(1320f, 840f - Band));
            UiStyle.Window(win, 22f);
            win.raycastTarget = true;
            _win = win.rectTransform;
            _win.anchoredPosition = Vector2.zero;
            Pos(surround.rectTransform, Vector2.zero);
            area.gameObject.SetActive(true);
            // The window panel starts inactive while the full-screen area stays active.
            _win.gameObject.SetActive(false);

            Image crest = Img(_win, _crest, Color.white, new Vector2(96f, 96f));
            Pos(crest.rectTransform, new Vector2(-590f, HeadY(360f)));
            Text title = Txt(_win, "Captain's Ledger", _heading, 40, GoldHi, TextAnchor.MiddleLeft,
                new Vector2(520f, 52f));
            // Clears the crest's right edge so the two never read as colliding.
            Pos(title.rectTransform, new Vector2(-268f, HeadY(370f)));
            Shadow(title);
            _title = title;
            Image div = Img(_win, S("Login/T_LoginDivider", 0f), new Color(1f, 1f, 1f, 0.85f), new Vector2(440f, 16f));
            Pos(div.rectTransform, new Vector2(-312f, HeadY(343f)));
            _status = Txt(_win, "", _italic, 21, new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleLeft,
                new Vector2(720f, 26f));
            Pos(_status.rectTransform, new Vector2(-170f, HeadY(320f)));

            BuildResultPlate();

            // One chip per wallet, packed into the head's right-hand corner.
            _gold = WalletChip(new Vector2(272f, HeadY(366f)), "cur_gold", 150f, "Gold: buys ammunition, items and ships");
            _pearls = WalletChip(new Vector2(430f, HeadY(366f)), "cur_pearl", 150f, "Pearls: buy premium ammunition and designs");
            _crystals = WalletChip(new Vector2(568f, HeadY(366f)), "cur_crystal", 112f, "Crystals: upgrade cannons and equipment");
            // The board's coiled-rope frame is the natural close target and reads at a glance
            // as a dismiss control; a flat X is the fallback only if the frame is missing.
            Sprite closeFrame = HudArt.Get("menu_close", 0f);
            if (closeFrame != null) {
                Image ring = Img(_win, closeFrame, Color.white, new Vector2(44f, 44f));
                ring.raycastTarget = true;
                Pos(ring.rectTransform, new Vector2(604f, HeadY(322f)));
                Button bb = ring.gameObject.AddComponent<Button>();
                ColorBlock rb = bb.colors;
                rb.highlightedColor = new Color(1f, 0.9f, 0.85f);
                rb.pressedColor = new Color(0.75f, 0.65f, 0.6f);
                rb.fadeDuration = 0.06f;
                bb.colors = rb;
                Hover(ring.rectTransform, 1.08f);
                bb.onClick.AddListener(() => Close());
                TouchPad.Add(ring.rectTransform, 100f, 100f);
            }
            else Btn(_win, "X", new Vector2(50f, 44f), new Vector2(598f, HeadY(322f)), Close, false, 22);

            // Sub-tabs live on their own thin row, part of the header.
            RectTransform tabRow = new GameObject("Tabs", typeof(RectTransform)).GetComponent<RectTransform>();
            tabRow.SetParent(_win, false);
            Pos(tabRow, new Vector2(0f, 276f));
            _tabRow = tabRow;
            // Hidden in single-page mode — the host chrome owns the tabs then.
            tabRow.gameObject.SetActive(!SinglePages);
            string[] labels = {
                "Captain  [P]", "Elite Ships  [H]", "Shop  [B]", "Decks", "Chandlery"
            };
            string[] icons = { "badge_level", "badge_elite", "cannon_pdr24", "deck_gold", "ammo_chain" };
            for (int i = 0; i < labels.Length; i++) {
                Tab tab = (Tab)i;
                Image frame = Img(tabRow, _frame, Color.white, new Vector2(236f, 52f));
                frame.type = Image.Type.Sliced;
                frame.pixelsPerUnitMultiplier = 1.4f;
                frame.raycastTarget = true;
                // Tabs are spaced 248 px apart, centred on the row: five tabs sit at -496, -248,
                // 0, 248 and 496.
                Pos(frame.rectTransform, new Vector2(-496 + i * 248, 0f));
                Pos(Img(frame.rectTransform, Econ(icons[i]), Color.white, new Vector2(38f, 38f))
                    .rectTransform, new Vector2(-88f, 0f));
                Text tl = Txt(frame.rectTransform, labels[i], _heading, 20, Muted,
                    TextAnchor.MiddleCenter, new Vector2(180f, 46f));
                Pos(tl.rectTransform, new Vector2(22f, 0f));
                Hover(frame.rectTransform, 1.04f);
                Button b = frame.gameObject.AddComponent<Button>();
                // The tab is captured per iteration into a local, so each closure keeps its own
                // value rather than the loop counter's final value.
                b.onClick.AddListener(() => {
                    _tab = tab;
                    // 1 is the top in Unity's normalized vertical scroll. Setting it here only
                    // takes effect because the tab change makes Rebuild skip reading the old
                    // position back.
                    _scrollPos = 1f; // tabs change height, so a tab opens at its top
                    Click();
                    Rebuild();
                });
                _tabs[tab] = (frame, tl);
            }

            _content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(_win, false);
            _content.sizeDelta = new Vector2(1230f, 650f);
            Pos(_content, new Vector2(0f, ContentY));
            _contentGroup = _content.gameObject.AddComponent<CanvasGroup>();
            // The casino's result line must read above the board it names.
            if (_resultGroup != null) _resultGroup.transform.SetAsLastSibling();
            BuildTooltip();
        }

        private void BuildTooltip() {
            // Its own canvas with override sorting, so the controls it hovers over do not
            // paint across it.
            Image box = Img(_root, null, new Color(0.11f, 0.07f, 0.05f, 0.97f), new Vector2(360f, 80f));
            _tip = box.rectTransform;
            // The frame stretched over the dark plate.
            Image frame = Img(_tip, _frame, new Color(0.9f, 0.92f, 0.95f, 1f), Vector2.zero);
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 1.4f;
            frame.raycastTarget = false;
            frame.rectTransform.anchorMin = Vector2.zero;
            frame.rectTransform.anchorMax = Vector2.one;
            frame.rectTransform.offsetMin = frame.rectTransform.offsetMax = Vector2.zero;
            _tip.anchorMin = _tip.anchorMax = Vector2.zero;
            _tip.pivot = new Vector2(0f, 1f);
            Canvas c = box.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = 125;
            _tipGroup = box.gameObject.AddComponent<CanvasGroup>();
            // The tooltip must never catch the pointer, or it would fire exit on its owner and
            // flicker.
            _tipGroup.blocksRaycasts = false;
            _tipGroup.alpha = 0f;
            _tipText = Txt(_tip, "", _body, 17, Foam, TextAnchor.UpperLeft, new Vector2(316f, 60f));
            _tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tipText.rectTransform.anchorMin = _tipText.rectTransform.anchorMax
                = _tipText.rectTransform.pivot = new Vector2(0f, 1f);
            _tipText.rectTransform.anchoredPosition = new Vector2(22f, -22f);
            _tipText.supportRichText = true;
        }

        private void UpdateTooltip() {
            if (_tip == null) return;
            // The tip only follows the pointer while it is genuinely over its owner. A
            // button re-laying itself out, or a press anywhere, sends no matching event,
            // so a tip left behind would float on until the mouse happened to move.
            if (!String.IsNullOrEmpty(_tipWant)) {
                Vector2 pointer = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
                bool pressed = Mouse.current != null && (Mouse.current.leftButton.wasPressedThisFrame
                    || Mouse.current.rightButton.wasPressedThisFrame);
                // The tip is dropped if the owner is gone, was hidden, or no longer contains the
                // pointer. The null camera assumes a screen-space overlay canvas.
                bool off = _tipOwner == null || !_tipOwner.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(_tipOwner, pointer, null);
                if (pressed || off) { _tipWant = null; _tipOwner = null; }
            }
            bool wantOn = !String.IsNullOrEmpty(_tipWant);
            // Fades at 8 alpha per unscaled second, so about 0.125 s for a full fade in or out,
            // and it still fades while the game is paused.
            _tipGroup.alpha = Mathf.MoveTowards(_tipGroup.alpha, wantOn ? 1f : 0f,
                Time.unscaledDeltaTime * 8f);
            if (!wantOn) return;
            // The box is resized only when the text changes, because preferredHeight forces a text
            // layout. The plate gets 46 px added to the text height for its padding.
            if (_tipText.text != _tipWant) {
                _tipText.text = _tipWant;
                float h = _tipText.preferredHeight;
                _tip.sizeDelta = new Vector2(360f, h + 46f);
                _tipText.rectTransform.sizeDelta = new Vector2(316f, h + 4f);
            }
            Vector2 pointer2 = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, pointer2, null, out Vector2 local);
            Vector2 size = _root.rect.size;
            // The root's local point is centre-origin, while the tip anchors bottom-left, so half
            // the root size is added. The offset places the tip 18 px right of and below the
            // pointer.
            Vector2 target = local + size * 0.5f + new Vector2(18f, -18f);

            // A thin tall target makes the pointer-chase tooltip read as belonging to the
            // wrong control, so the tooltip anchors to the owner's top edge instead, running
            // outward past whichever side it fits on.
            if (_tipOwner != null) {
                Vector3[] corners = new Vector3[4];
                _tipOwner.GetWorldCorners(corners);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, corners[0], null, out Vector2 bl);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, corners[2], null, out Vector2 tr);
                bl += size * 0.5f; tr += size * 0.5f;
                // A target counts as thin when it is under 40% of the root's width, and tall when
                // it is over 60 px. Both must hold before the tip switches to edge anchoring.
                bool thin = tr.x - bl.x < size.x * 0.4f;
                if (thin && tr.y - bl.y > 60f) {
                    float x = tr.x + 12f;
                    // The tip goes to the right of the owner unless it would pass within 8 px of
                    // the root's right edge. In that case it flips to the owner's left.
                    if (x + _tip.sizeDelta.x > size.x - 8f) x = bl.x - 12f - _tip.sizeDelta.x;
                    target = new Vector2(x, tr.y);
                    // The pivot is the top-left corner, so y must be at least the tip's height
                    // plus 8 px, or the box's bottom would fall below the screen.
                    target.y = Mathf.Max(target.y, _tip.sizeDelta.y + 8f);
                    target.x = Mathf.Clamp(target.x, 8f, size.x - _tip.sizeDelta.x - 8f);
                    _tip.anchoredPosition = target;
                    _tip.SetAsLastSibling();
                    return;
                }
            }

            // Otherwise the chase target is kept clear of the right edge, which the tooltip
            // would otherwise run off.
            if (target.x + _tip.sizeDelta.x > size.x * 0.6f && target.x > size.x * 0.35f)
                target.x = target.x - 36f - _tip.sizeDelta.x;
            target.x = Mathf.Clamp(target.x, 8f, size.x - _tip.sizeDelta.x - 8f);
            target.y = Mathf.Max(target.y, _tip.sizeDelta.y + 8f);
            _tip.anchoredPosition = target;
            // A tooltip opened mid-frame can be parented before controls that sort after it,
            // and the buttons then paint across it. Take the top slot each frame it shows.
            _tip.SetAsLastSibling();
        }

        private void Tip(RectTransform target, string text) {
            // Translated before the null check, so the stored text matches whatever the hover
            // callbacks compare against.
            text = L10n.T(text);
            if (target == null) return;
            Graphic g = target.GetComponent<Graphic>();
            // Without a raycast target, the graphic never receives the pointer events LedgerHover
            // listens for.
            if (g != null) g.raycastTarget = true;
            LedgerHover h = target.gameObject.AddComponent<LedgerHover>();
            h.OnEnter = () => { _tipWant = text; _tipOwner = target; };
            h.OnExit = () => {
                // Only clear if this owner still owns the tip — a tooltip switching straight
                // to another must not be blanked by the previous control's exit.
                if (_tipWant == text) { _tipWant = null; _tipOwner = null; }
            };
        }

        // Tiny scale-up on pointer hover.
        private static void Hover(RectTransform target, float scale = 1.05f) {
            var hover = target.gameObject.GetComponent<LedgerHover>();
            if (hover == null) hover = target.gameObject.AddComponent<LedgerHover>();
            hover.Scale = scale;
        }

        private Text WalletChip(Vector2 pos, string icon, float w, string tip) {
            // A plate with a rounded outline instead of a bare icon and number, so the
            // wallets read as instruments set into the head rather than loose glyphs.
            Image plate = Img(_win, _frame, Color.white, new Vector2(w, 44f));
            plate.type = Image.Type.Sliced;
            plate.pixelsPerUnitMultiplier = 1.6f;
            Pos(plate.rectTransform, pos);
            Pos(Img(plate.rectTransform, Econ(icon), Color.white, new Vector2(36f, 36f)).rectTransform,
                new Vector2(-w / 2f + 24f, 0f));
            Text t = Txt(plate.rectTransform, "0", _heading, 20, Foam, TextAnchor.MiddleRight,
                new Vector2(w - 56f, 36f));
            Pos(t.rectTransform, new Vector2(16f, 0f));
            Tip(plate.rectTransform, tip);
            return t;
        }

        private void Rebuild() {
            // Scroll positions are only carried over when the same tab is rebuilt. Switching tabs
            // leaves the saved values alone, and each new page's scroll regions then look up their
            // own keys.
            bool keepScroll = _builtTab == _tab;
            // Rebuilding the same tab keeps each scroll region where it was.
            if (keepScroll) {
                foreach (var sv in _scrolls) {
                    string key = sv.key;
                    ScrollRect rect = sv.rect;
                    // A scroll region destroyed since the last build drops every saved position,
                    // so no stale value is restored onto a new layout.
                    if (rect != null) _savedScroll[key] = rect.verticalNormalizedPosition;
                    else _savedScroll.Clear();
                }
            }
            _scrolls.Clear();
            // A forced position set by the caller, such as a tab click, must survive this rebuild,
            // so it is read back from the live scroll only when nothing forced it. The flag is
            // then cleared so it applies once.
            if (_scroll != null && keepScroll && !_scrollPosForced)
                _scrollPos = _scroll.verticalNormalizedPosition;
            _scrollPosForced = false;
            _scroll = null;
            _tipWant = null; // the row being described is about to be replaced
            // A new page restarts its content animation and drops any status line left over from
            // the previous page.
            if (_builtTab != _tab) { _contentAnim = 0f; _builtTab = _tab; _statusUntil = 0f; }
            if (_title != null) _title.text = L10n.T(SinglePages ? PageTitles[(int)_tab] : "Captain's Ledger");
            // The host flips the tab rows on and off as part of controlling the tabs, so
            // check the active state rather than the flag.
            if (_tabRow != null && _tabRow.gameObject.activeSelf == SinglePages)
                _tabRow.gameObject.SetActive(!SinglePages);
            foreach (var kv in _tabs) {
                bool on = kv.Key == _tab;
                kv.Value.frame.color = on ? new Color(1f, 0.9f, 0.62f) : new Color(0.62f, 0.68f, 0.74f, 0.9f);
                kv.Value.label.color = on ? GoldHi : Muted;
            }
            ReturnContentToWindow();
            if (_tab != Tab.Ships) ClearDock();
            // Children are deactivated before Destroy because Destroy takes effect at the end of
            // the frame. Without this, the old page would still draw and still take clicks during
            // the layout pass below. The loop runs backwards so removal never shifts the indices
            // still to visit.
            for (int i = _content.childCount - 1; i >= 0; i--) {
                GameObject g = _content.GetChild(i).gameObject;
                g.SetActive(false);
                Destroy(g);
            }
            // Until a snapshot has arrived, the page builders have nothing to read, so only a
            // placeholder is shown.
            if (_snap == null) {
                Label(_content, "Opening the ledger...", _italic, 26, Muted, Vector2.zero, 800f, TextAnchor.MiddleCenter);
                return;
            }
            switch (_tab) {
                case Tab.Captain: BuildCaptain(); break;
                case Tab.Crew: BuildCrew(); break;
                case Tab.Rank: BuildRank(); break;
                case Tab.Ships: BuildShips(); break;
                case Tab.Foundry: BuildFoundry(); break;
                case Tab.Decks: BuildDecks(); break;
                case Tab.Chandlery: BuildChandlery(); break;
                case Tab.Equipment: BuildEquipment(); break;
            }
            // Force a layout pass now so a scroll region restores against its real content
            // height rather than the previous page's.
            Canvas.ForceUpdateCanvases();
            // Saved positions are restored only after the forced layout pass. Before it, the
            // normalized value would map onto the old content height.
            foreach (var sv in _scrolls) {
                string key = sv.key;
                ScrollRect rect = sv.rect;
                if (rect != null && _savedScroll.TryGetValue(key, out float saved))
                    rect.verticalNormalizedPosition = saved;
            }
            // The main scroll is set last, so it wins over any keyed restore on the same
            // ScrollRect.
            if (_scroll != null)
                _scroll.verticalNormalizedPosition = _scrollPos;
        }
    }
}
