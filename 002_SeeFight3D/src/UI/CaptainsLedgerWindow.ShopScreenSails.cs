/*
 * Builds the full-screen shop view and the Sails page of the Captain's Ledger. BuildShopScreen
 * fills the dock layer with a backdrop, a title, currency pills, a close button and a hidden
 * notice strip. It then recreates _shopBody on the separate shop canvas, moves the shared _content
 * container into it and calls FitShopBody, which scales that canvas to fit between the top chrome
 * and the bottom margin. EquipTabs and BuildSails lay out controls inside _content from the _snap
 * profile. Their clicks either switch _tab and call Rebuild, or send sail orders through Order,
 * with StrikeAll spacing those orders out over real time.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.UI
{
    /// <summary>Captain's Ledger: equipment, crew, and shop, as a dark VK header plus a golden
    /// parchment scroll.</summary>
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        private void BuildShopScreen(ProfileData p)
        {
            EnsureDock();
            ClearDock();

            // Backdrop: cover the game with a dark raster ship-market scene (detail in the shadows)
            // so the previous view never shows through.
            var cover = new GameObject("Backdrop", typeof(RectTransform)).GetComponent<RectTransform>();
            cover.SetParent(_dock, false);
            Stretch(cover);
            var shade = Img(cover, null, new Color(0.02f, 0.03f, 0.04f), Vector2.zero);
            Stretch(shade.rectTransform);
            // Making the shade a raycast target lets it catch clicks, so the view behind the
            // opaque cover cannot be clicked.
            shade.raycastTarget = true;
            var market = HudArt.Get("shop_market");
            if (market != null)
            {
                // The grey tint darkens the market art, so the text laid over it stays readable.
                var made = Img(cover, market, new Color(0.62f, 0.60f, 0.58f), Vector2.zero);
                made.rectTransform.anchorMin = made.rectTransform.anchorMax = made.rectTransform.pivot =
                    new Vector2(0.5f, 0.5f);
                // EnvelopeParent fills the whole cover while keeping the sprite's width/height
                // ratio and cropping any overflow; a 1920x1080 sprite gives a ratio of about 1.78.
                var fit = made.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fit.aspectRatio = market.rect.width / market.rect.height;
            }
            DockBand(new Vector2(0f, 1f), new Vector2(1f, 1f), 170f, new Color(0.02f, 0.02f, 0.03f, 0.6f), true);

            // ---- captain + currencies ----
            var captain = new GameObject("Title", typeof(RectTransform)).GetComponent<RectTransform>();
            captain.SetParent(_dock, false);
            captain.anchorMin = captain.anchorMax = captain.pivot = new Vector2(0f, 1f);
            captain.anchoredPosition = new Vector2(56f, -34f);
            captain.sizeDelta = new Vector2(720f, 110f);
            var crest = Img(captain, _crest, Color.white, new Vector2(84f, 84f));
            Corner(crest.rectTransform, new Vector2(0f, 0f));
            var who = Txt(captain, "Shop", _heading, 54, GoldHi, TextAnchor.MiddleLeft, new Vector2(500f, 60f));
            Corner(who.rectTransform, new Vector2(100f, -2f));
            Shadow(who);
            var area = Txt(captain, L10n.T(TabLine(Tab.Foundry)), _italic, 21,
                new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleLeft, new Vector2(900f, 30f));
            Corner(area.rectTransform, new Vector2(104f, -58f));
            Shadow(area);

            // Currencies pinned along the top right, to the left of the close button.
            float mx = -130f;
            foreach (var (icon, amount) in new[] { ("cur_crystal", p.crystals), ("cur_pearl", p.pearls), ("cur_gold", p.gold) })
            {
                var pill = Img(_dock, null, Color.white, new Vector2(210f, 48f));
                UiStyle.Button(pill, UiStyle.Kind.Normal, 12f);
                pill.rectTransform.anchorMin = pill.rectTransform.anchorMax = pill.rectTransform.pivot =
                    new Vector2(1f, 1f);
                pill.rectTransform.anchoredPosition = new Vector2(mx, -48f);
                var art = Img(pill.rectTransform, Econ(icon), Color.white, new Vector2(34f, 34f));
                Pos(art.rectTransform, new Vector2(-76f, 0f));
                // "N0" adds group separators and no decimals, using the current culture, e.g.
                // 12500 becomes "12,500".
                var amt = Txt(pill.rectTransform, amount.ToString("N0"), _heading, 22, Foam,
                    TextAnchor.MiddleRight, new Vector2(150f, 40f));
                Pos(amt.rectTransform, new Vector2(18f, 0f));
                Shadow(amt);
                mx -= 222f;
            }

            // close button
            var closeTex = HudArt.Get("menu_close");
            // When the close art is missing, a plain red square takes its place so the button
            // stays visible and clickable.
            var x = Img(_dock, closeTex, closeTex != null ? Color.white : new Color(0.7f, 0.1f, 0.08f),
                new Vector2(56f, 56f));
            x.raycastTarget = true;
            x.rectTransform.anchorMin = x.rectTransform.anchorMax = x.rectTransform.pivot =
                new Vector2(1f, 1f);
            x.rectTransform.anchoredPosition = new Vector2(-48f, -44f);
            // Plays the click feedback first, then closes the window.
            x.gameObject.AddComponent<Button>().onClick.AddListener(() => { Click(); Close(); });
            Hover(x.rectTransform, 1.08f);
            TouchPad.Add(x.rectTransform, 100f, 100f);
            Tip(x.rectTransform, "Leave the shop  (Esc)");

            // A fresh body each build.
            if (_shopBody != null)
            {
                // Detach the shared content first; destroying the body with it still attached
                // would also destroy every live Ledger page component.
                if (_content != null && _content.parent == _shopBody)
                    _content.SetParent(_win, false);
                // Destroy is deferred to the end of the frame, so the field is nulled right away
                // and only the new body is referenced from here on.
                Destroy(_shopBody.gameObject);
                _shopBody = null;
            }
            _shopBody = new GameObject("ShopBody", typeof(RectTransform)).GetComponent<RectTransform>();
            // The body lives on the shop canvas rather than the dock, so FitShopBody can scale
            // that canvas independently of the root UI.
            _shopBody.SetParent(EnsureShopCanvas(), false);
            _shopBody.anchorMin = _shopBody.anchorMax = new Vector2(0.5f, 0.5f);
            _shopBody.pivot = new Vector2(0.5f, 0.5f);
            _shopBody.sizeDelta = new Vector2(ShopW, ShopH);

            // Every build reparents the shared content into the fresh body, then resets its scale
            // and centres it, so pages are laid out in reference ShopW x ShopH units.
            _content.SetParent(_shopBody, false);
            _content.localScale = Vector3.one;
            Pos(_content, Vector2.zero);
            // Fitting runs only after the body and content are in place, because it sizes against
            // the dock rect and moves _shopBody.
            FitShopBody();

            // notice bar just under the close button, above the panel
            var strip = Img(_dock, null, new Color(0.07f, 0.045f, 0.03f, 0.92f), new Vector2(620f, 40f));
            strip.rectTransform.anchorMin = strip.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            strip.rectTransform.pivot = new Vector2(0.5f, 1f);
            strip.rectTransform.anchoredPosition = new Vector2(0f, -112f);
            var stripOutline = strip.gameObject.AddComponent<Outline>();
            stripOutline.effectColor = new Color(0.86f, 0.66f, 0.30f, 0.7f);
            stripOutline.effectDistance = new Vector2(1.5f, -1.5f);
            // With alpha 0 and raycast blocking off, the strip is invisible and lets clicks
            // through until its group is changed.
            _dockNotice = strip.gameObject.AddComponent<CanvasGroup>();
            _dockNotice.alpha = 0f;
            _dockNotice.blocksRaycasts = false;
            _dockNoticeText = Txt(strip.rectTransform, "", _heading, 19, Good, TextAnchor.MiddleCenter,
                new Vector2(600f, 34f));
            Shadow(_dockNoticeText);
        }

        /// <summary>Keeps the reference-sized shop fully visible between the top chrome and the
        /// action bar. Scaling the backing Canvas (rather than the container) preserves the RT/UI
        /// camera projection, so texture detail remains sharp on every resize.</summary>
        private void FitShopBody()
        {
            // Without the dock, body or shop canvas there is nothing to fit, so the method returns
            // and the current scale stays as it is.
            if (_shopBody == null || _dock == null || _shopCanvas == null)
                return;
            var usable = _dock.rect;
            // A near-zero dock rect would give a tiny or negative scale, so fitting is skipped.
            if (usable.width < 10f || usable.height < 10f)
                return;

            const float topSafe = 150f;
            const float bottomSafe = 24f;
            const float sideMargin = 30f;
            // Uses the smaller of the width and height ratios so the body fits both ways. A
            // 1920x1080 dock allows 1860/ShopW across and 906/ShopH down (1080 minus 150 and 24).
            float scale = Mathf.Min((usable.width - sideMargin * 2f) / ShopW,
                                    (usable.height - topSafe - bottomSafe) / ShopH);
            // The scale never goes below 0.5. On very small docks the body may then overflow
            // rather than shrink further.
            scale = Mathf.Max(0.5f, scale);

            var rootCanvas = _root != null ? _root.GetComponent<Canvas>() : null;
            // Multiplying by the root canvas factor keeps the shop canvas in step with the main
            // UI's own screen scaling; without a root canvas a factor of 1 is used.
            float desiredFactor = (rootCanvas != null ? rootCanvas.scaleFactor : 1f) * scale;
            // The small tolerance keeps float noise from rewriting the scaler on every call when
            // nothing has really changed.
            if (Mathf.Abs(_shopScaler.scaleFactor - desiredFactor) > 0.0005f)
                _shopScaler.scaleFactor = desiredFactor;
            _shopBody.localScale = Vector3.one;
            // The offset centres the body between the top and bottom safe areas. (24 - 150) * 0.5
            // = -63 screen units, divided by scale because the body sits in scaled canvas units;
            // at scale 0.9 that is -70.
            _shopBody.anchoredPosition = new Vector2(0f, (bottomSafe - topSafe) * 0.5f / scale);

            // Copying the window group's alpha and raycast blocking makes the separate shop canvas
            // fade and block input together with the main window.
            if (_shopGroup != null && _winGroup != null)
            {
                _shopGroup.alpha = _winGroup.alpha;
                _shopGroup.blocksRaycasts = _winGroup.blocksRaycasts;
            }
        }

        // ==================================================================== EQUIPMENT
        private void EquipTabs(int current)
        {
            // Labels and ids are parallel arrays. On-screen order is 0, 3, 1, 2, so the second
            // button ("Sails") sets sub-page 3.
            string[] labels = { "Ship equipment", "Sails", "Depot", "Booster" };
            int[] ids = { 0, 3, 1, 2 };
            for (int i = 0; i < labels.Length; i++)
            {
                // The id is copied into a local so each click handler keeps its own value.
                int id = ids[i];
                Btn(_content, labels[i], new Vector2(180f, 38f),
                    new Vector2(-285 + i * 190, 300), () =>
                    {
                        // Id 1 ("Depot") switches to the Chandlery tab instead of an equipment
                        // sub-page. Every other id stays on Equipment and stores the id in
                        // _equipSub.
                        if (id == 1) _tab = Tab.Chandlery;
                        else { _tab = Tab.Equipment; _equipSub = id; }
                        // Resets the stored scroll position to 1 before rebuilding, so the new
                        // page does not keep the old offset.
                        _scrollPos = 1f;
                        Click();
                        Rebuild();
                    }, current == id, 17);
            }
        }

        // ==================================================================== SAILS
        private void BuildSails()
        {
            ProfileData p = _snap;
            // Assigning an empty list on the snapshot lets every later loop, including those in
            // SailColumn and StrikeAll, iterate without a null check.
            p.sails ??= new List<CannonStack>();
            int mounted = EconomyCatalog.SailsMounted(p);
            int points = EconomyCatalog.SailPoints(p);

            // The slot total is 4, the same limit SailColumn checks before it allows hoisting.
            Counter(Econ("sail_square"), $"Sail slots {mounted} / {4}", "Sail slots used / total", new Vector2(0f, 256f));

            // Ship and sail values at the same token scale as the shared shop.
            var preview = Panel(_content, new Vector2(TokenW, 560f), new Vector2(-527f, ShipX));

            // A profile with no active design shows the "starter" ship sprite.
            var ship = Img(preview, DesignSprite(string.IsNullOrEmpty(p.activeDesign) ? "starter" : p.activeDesign),
                Color.white, new Vector2(168f, 168f));
            ship.preserveAspect = true;
            Pos(ship.rectTransform, new Vector2(0f, 120f));
            // If the design lookup fails, the label falls back to "Your ship".
            var design = DesignCatalog.Get(p.activeDesign);
            Label(preview, design != null ? design.Name : "Your ship", _heading, 17, GoldHi,
                new Vector2(0f, 20f), 170f, TextAnchor.MiddleCenter);
            Label(preview, $"Hull {EconomyCatalog.MaxHp(p):N0}", _body, 16, Foam, new Vector2(0f, -8f), 170f,
                TextAnchor.MiddleCenter);
            var rule = Label(preview, "Sunk ships lose their sails. A Sailmaker in the crew mends them.", _italic, 15,
                Muted, new Vector2(0f, -80f), TokenW - 16f, TextAnchor.MiddleCenter);
            rule.horizontalOverflow = HorizontalWrapMode.Wrap;
            rule.rectTransform.sizeDelta = new Vector2(TokenW - 16f, 120f);

            // Storage and rigging use the same nested, scrolling booth treatment as the equipment
            // pages instead of a duplicate page-level scroll list.
            SailColumn("In storage", new Vector2(-232f, ShipX), p, hoisted: false);
            // Both columns share the same rows (ShipX) and differ only in x and in whether they
            // count hoisted or stored sails.
            SailColumn("Hoisted", new Vector2(150f, ShipX), p, hoisted: true);

            // value readout ("what you gain")
            var gain = Panel(_content, new Vector2(250f, 530f), new Vector2(482f, -10f));
            Label(gain, "Values", _heading, 22, GoldHi, new Vector2(0f, 236f), 230f, TextAnchor.MiddleCenter);
            float ly = 190f;
            // Only known sail types with at least one hoisted sail get a row. Each row shows Speed
            // times the hoisted count and moves 44 px down.
            foreach (CannonStack s in p.sails)
            {
                SailDef def = EconomyCatalog.Sail(s.type);
                if (def == null || s.equipped <= 0) continue;
                Label(gain, $"{def.Name} x{s.equipped}", _body, 16, new Color(1f, 0.72f, 0.4f), new Vector2(-14f, ly), 200f, TextAnchor.MiddleLeft);
                Label(gain, $"+{def.Speed * s.equipped}", _heading, 16, Foam, new Vector2(14f, ly), 200f, TextAnchor.MiddleRight);
                ly -= 44f;
            }
            Label(gain, "Total sail speed", _body, 16, new Color(1f, 0.72f, 0.4f), new Vector2(-14f, ly), 200f, TextAnchor.MiddleLeft);
            Label(gain, $"{points}", _heading, 16, Foam, new Vector2(14f, ly), 200f, TextAnchor.MiddleRight);
            ly -= 44f;
            Label(gain, "Ship speed", _body, 16, new Color(1f, 0.72f, 0.4f), new Vector2(-14f, ly), 200f, TextAnchor.MiddleLeft);
            // points * 0.001 * 100 is points / 10 as a percentage, so 35 sail points reads "+3.5
            // %".
            Label(gain, $"+{points * 0.001f * 100f:0.#} %", _heading, 16, Good, new Vector2(14f, ly), 200f, TextAnchor.MiddleRight);

            Tint(Btn(_content, "Strike all sails", new Vector2(360f, 44f), new Vector2(150, -300), () =>
            {
                StartCoroutine(StrikeAll(p));
            }, false, 17), ActRed);
            Tint(Btn(_content, "Shop", new Vector2(240f, 44f), new Vector2(482, -300), () =>
            {
                // Opening the shop filters it to category 7 alone, on the Foundry tab with view 0
                // and the scroll reset.
                _fCat.Clear();
                _fCat.Add(7);
                _tab = Tab.Foundry;
                _shopView = 0;
                _scrollPos = 1f;
                Click();
                Rebuild();
            }, false, 18), ActBlue);
        }

        private IEnumerator StrikeAll(ProfileData p)
        {
            // Iterates over a copy, so the loop still works if p.sails is replaced or changed
            // during the waits.
            foreach (CannonStack s in new List<CannonStack>(p.sails))
                if (s.equipped > 0)
                {
                    // Each stack is struck in full with a single order for its entire hoisted
                    // count.
                    Order(CaptainProfile.ShopOp.UnequipSail, s.type, 0, s.equipped);
                    // Realtime waits keep the 0.25 s spacing even when Time.timeScale is changed.
                    yield return new WaitForSecondsRealtime(0.25f);
                }
        }

        private void SailColumn(string title, Vector2 pos, ProfileData p, bool hoisted)
        {
            Label(_content, title, _heading, 20, GoldHi, new Vector2(pos.x, 220f), 360f, TextAnchor.MiddleCenter);
            var slot = Img(_content, _slot, new Color(0.55f, 0.5f, 0.45f, 0.9f), new Vector2(384f, 474f));
            slot.type = Image.Type.Sliced;
            slot.pixelsPerUnitMultiplier = 1.4f;
            Pos(slot.rectTransform, pos + new Vector2(0f, -20f));
            Img(slot.rectTransform, null, new Color(0.03f, 0.04f, 0.06f, 0.9f), new Vector2(370f, 460f)).raycastTarget = false;
            // The nested scroll view returns its content rect in sc, and all cells and the header
            // are placed inside it.
            Scroll(_content, new Vector2(370f, 456f), pos + new Vector2(0f, -20f), out RectTransform sc);

            int total = 0;
            // The hoisted column counts equipped sails; storage counts owned minus equipped.
            foreach (CannonStack s in p.sails) total += hoisted ? s.equipped : s.owned - s.equipped;
            var storageHeader = Img(sc, null, new Color(0f, 0f, 0f, 0.5f), new Vector2(350f, 32f));
            Corner(storageHeader.rectTransform, new Vector2(4f, -4f));
            Label(storageHeader.rectTransform, $"-  Sails ({total})", _heading, 16, Foam,
                new Vector2(-30f, 0f), 280f, TextAnchor.MiddleLeft);

            // Storage can hoist only while fewer than 4 sails are mounted; the hoisted column can
            // always strike if it has any.
            bool canMove = hoisted ? total > 0
                                   : total > 0 && EconomyCatalog.SailsMounted(p) < 4;
            if (total > 0)
            {
                var one = Btn(storageHeader.rectTransform, hoisted ? "<<" : ">>",
                              new Vector2(40f, 28f), new Vector2(150, 0), () =>
                {
                    // canMove is captured when the page is built. A blocked button stays inert
                    // until the next rebuild recomputes it.
                    if (!canMove) return;
                    if (hoisted) { StartCoroutine(StrikeAll(p)); return; }
                    // Hoists from the first stack that has sails in storage, asking for 4 ("as
                    // many as fit"), and then stops after that one order.
                    foreach (CannonStack s in p.sails)
                        if (s.owned - s.equipped > 0)
                        {
                            Order(CaptainProfile.ShopOp.EquipSail, s.type, 0, 4);
                            break;
                        }
                }, false, 14);
                // A blocked button is dimmed to 35% opacity but is not disabled; the guard inside
                // the handler is what blocks it.
                if (!canMove) one.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.35f);
                Tip((RectTransform)one.transform, hoisted
                    ? "<b>Strike all</b>"
                    : (canMove ? "<b>Hoist as many as fit</b>"
                              : "<b>All sail slots are taken</b>"));
            }

            int n = 0;
            foreach (CannonStack s in p.sails)
            {
                SailDef def = EconomyCatalog.Sail(s.type);
                // The same per-column count as the header total. Stacks with zero in this column,
                // or with an unknown type, get no cell.
                int count = hoisted ? s.equipped : s.owned - s.equipped;
                if (def == null || count <= 0) continue;
                var cell = Img(sc, _slot, Color.white, new Vector2(68f, 68f));
                cell.type = Image.Type.Sliced;
                cell.pixelsPerUnitMultiplier = 2f;
                cell.raycastTarget = true;
                // Cells form a grid four wide on a 74 px pitch below the 44 px header. For
                // example, n = 5 falls in column 1, row 1, at (82, -118).
                Corner(cell.rectTransform, new Vector2(8f + n % 4 * 74f, -(44f + n / 4 * 74f)));
                Img(cell.rectTransform, Econ(def.Icon), Color.white, new Vector2(60f, 60f)).raycastTarget = false;
                Shadow(Label(cell.rectTransform, count.ToString(), _heading, 15, Color.white,
                    new Vector2(4f, -22f), 60f, TextAnchor.MiddleRight));
                // Captures this iteration's stack for the click handler.
                var s0 = s;
                cell.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                    Order(hoisted ? CaptainProfile.ShopOp.UnequipSail : CaptainProfile.ShopOp.EquipSail, s0.type, 0, hoisted ? 1 : 4));
                Hover(cell.rectTransform, 1.06f);
                Tip(cell.rectTransform, string.Format("<b>{0}</b>\n+{1} speed (+{2:0.#} %) per sail\n{3} {4}", def.Name, def.Speed,
                    def.Speed * 0.001f * 100f, count,
                    hoisted ? "hoisted: click to strike one" : "in storage: click to hoist (as many as fit)"));
                n++;
            }
            // The placeholder shows only when no cell was drawn, pinned at the top left under the
            // header.
            if (n == 0)
            {
                var none = Label(sc, hoisted ? "no sails hoisted" : "none in storage: buy sails in the Shop", _italic, 15, Muted,
                                 Vector2.zero, 330f, TextAnchor.MiddleLeft).rectTransform;
                none.anchorMin = none.anchorMax = new Vector2(0f, 1f);
                none.pivot = new Vector2(0f, 1f);
                none.anchoredPosition = new Vector2(16f, -48f);
            }

            // (n + 3) / 4 rounds the row count up. With 25 cells there are 7 rows, so 60 + 7 * 74
            // = 578; the height never drops below 440, so a short list still fills the booth.
            sc.sizeDelta = new Vector2(360f, Mathf.Max(440f, 60f + (n + 3) / 4 * 74f));
        }
    }
}
