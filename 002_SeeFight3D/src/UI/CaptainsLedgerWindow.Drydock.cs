/*
 * Builds and runs the drydock view of the ledger window: one hull shown large on a turntable, a
 * title with elite progress, a stat plate comparing the viewed hull against the one being sailed,
 * a rail of fleet tokens and a result notice. BuildShips clears the dock and rebuilds it from the
 * profile snapshot `_snap` and the selected design id `_selectedDesign`. TickDock runs each tick
 * and switches between the dock and the ledger window using `Dock` and `_anim`. It also copies the
 * ledger's result line into the dock notice, and its arrow keys change `_selectedDesign` and then
 * call Rebuild. The notice fields are created by BuildShips and read by TickDock, so their null
 * checks cover ticks before the first build.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The Drydock, as an HD turntable on the navigator's drawing table.
    /// The chosen hull fills the table in 3D. Drag it to turn, wheel to
    /// zoom, and the rail beside it is the rest of the fleet for a quick
    /// switch. The ship plate on the right shows what launching the chosen
    /// hull does for your fleet.
    /// </summary>
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Docked Drydock: the turntable hull fills the table in place of the
        /// ledger window, and the arrow keys step to the next hull on the rail.
        /// </summary>
        private void TickDock()
        {
            // EnsureDock runs before anything else here, because the next lines dereference
            // `_dock` without a null check.
            EnsureDock();
            // The dock is visible only in dock mode and while `_anim` is above zero, so at `_anim`
            // 0 both the dock and the ledger window are hidden.
            bool showDock = Dock && _anim > 0f;
            // SetActive is only called when the state actually differs, so a steady frame toggles
            // nothing.
            if (_dock.gameObject.activeSelf != showDock) _dock.gameObject.SetActive(showDock);
            if (_shopCanvas != null)
            {
                // The shop canvas shows only while the foundry tab is open
                // in the dock.
                bool showShop = showDock && _tab == Tab.Foundry && _shopBody != null;
                if (_shopCanvas.gameObject.activeSelf != showShop) _shopCanvas.gameObject.SetActive(showShop);
            }
            // The ledger window and its backdrop are the other half of the switch: they show while
            // `_anim` is above zero but dock mode is off, and they are set every tick without a
            // comparison.
            _win.gameObject.SetActive(_anim > 0f && !Dock);
            if (_back != null) _back.gameObject.SetActive(_anim > 0f && !Dock);
            // While `_open` is false the dock can still be drawn, but shop fitting, notice
            // mirroring and key handling are all skipped.
            if (!showDock || !_open) return;
            FitShopBody();
            // The notice takes the ledger result group's alpha each tick, so it fades in and out
            // in step with that line instead of running its own animation.
            if (_dockNotice != null && _resultGroup != null)
                _dockNotice.alpha = _resultGroup.alpha;
            if (_dockNoticeText != null && _resultText != null)
            {
                _dockNoticeText.text = _resultText.text;
                _dockNoticeText.color = _resultText.color;
            }
            // Arrow keys sweep the rail while the turntable is open.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && _snap != null)
            {
                // When both arrows are pressed in the same frame, right wins. wasPressedThisFrame
                // gives one step per press, not a repeat while the key is held.
                int step = kb.rightArrowKey.wasPressedThisFrame ? 1
                    : kb.leftArrowKey.wasPressedThisFrame ? -1 : 0;
                if (step != 0)
                {
                    // Step along the rail's order, not catalog order.
                    var rail = RailOrder(_snap);
                    // If the selected design is not on the rail, FindIndex gives -1 and Max turns
                    // it into 0. A right arrow then picks rail[1]. Clamp stops at both ends, so
                    // the rail never wraps around.
                    int i = Mathf.Max(0, rail.FindIndex(d => d.Id == _selectedDesign));
                    _selectedDesign = rail[Mathf.Clamp(i + step, 0, rail.Count - 1)].Id;
                    _dockScrollToSelected = true;    // keep the picked token visible
                    // The feedback click and the rebuild come only after `_selectedDesign` has
                    // changed, so the rebuilt dock shows the new hull.
                    Click();
                    Rebuild();
                }
            }
        }

        /// <summary>
        /// The rail in drydock order: every design of each shipyard kind in
        /// turn. The arrow keys step along this order.
        /// </summary>
        private List<DesignDef> RailOrder(ProfileData p)
        {
            // The outer loop runs over kinds and the inner loop over the catalog. Designs are
            // therefore grouped by kind in ShipyardKinds order and keep catalog order within a
            // kind. A design whose kind is not listed never appears, and a kind listed twice
            // appears twice.
            var kinds = ShipyardKinds(p);
            var list = new List<DesignDef>();
            foreach (var kind in kinds)
            {
                foreach (var d in DesignCatalog.All)
                    if (d.Kind == kind) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// The 3D drydock: ONE ship dominates the table, turnable, with a
        /// rail of fleet tokens beside it.
        /// </summary>
        private void BuildShips()
        {
            EnsureDock();
            ClearDock();
            _scrollToDesign = false;  // the dock never scrolls to a design
            var p = _snap;
            // `viewed` and `now` may be the same design; the plate then shows no comparison
            // deltas.
            var viewed = DesignCatalog.Get(_selectedDesign);          // being looked at
            var now = DesignCatalog.Get(p.activeDesign);          // being sailed
            var backdrop = new GameObject("Backdrop", typeof(RectTransform)).GetComponent<RectTransform>();
            backdrop.SetParent(_dock, false);
            Stretch(backdrop);
            // A plain dark veil, with the artist's drydock picture cover-fitted
            // over it.
            var veil = Img(backdrop, null, new Color(0.02f, 0.03f, 0.04f, 1f), Vector2.zero);
            Stretch(veil.rectTransform); veil.raycastTarget = true;
            var backdropImg = HudArt.Get("shipyard_drydock");
            var bg = Img(backdrop, backdropImg,
                backdropImg != null ? Color.white : new Color(0.1f, 0.12f, 0.14f), Vector2.zero);
            // The anchors are centred so the AspectRatioFitter can size the picture freely.
            // EnvelopeParent covers the whole parent and crops the overflow. For example, a
            // 1920x1080 parent with the 7:3 fallback gives a 2520x1080 image, which crops 300 on
            // each side.
            bg.rectTransform.pivot = bg.rectTransform.anchorMin = bg.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            var fit = bg.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = backdropImg != null ? backdropImg.rect.width / backdropImg.rect.height : 7f / 3f;
            // The top band is 230 high and the bottom band 300; the bottom one is more opaque so
            // the rail and notice read over it.
            DockBand(new Vector2(0f, 1f), new Vector2(1f, 1f), 230f, new Color(0.02f, 0.02f, 0.03f, 0.55f), top: true);
            DockBand(new Vector2(0f, 0f), new Vector2(1f, 0f), 300f, new Color(0.02f, 0.02f, 0.03f, 0.78f), top: false);

            // Build order is draw order: later siblings render over earlier ones. The backdrop
            // therefore comes first and the notice last, so the notice sits above the ship, plate
            // and rail.
            BuildDockTitle(p, now);
            BuildDockShip(viewed);
            BuildDockPlate(p, viewed, now);

            // The rail of fleet tokens.
            BuildDockRail(p);

            // Result notice - TickDock mirrors the ledger's result line into it.
            {
                var notice = Img(_dock, null, new Color(0.07f, 0.045f, 0.03f, 0.9f), new Vector2(560f, 40f));
                notice.rectTransform.anchorMin = notice.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                notice.rectTransform.pivot = new Vector2(0.5f, 0f);
                // ShipX is the same horizontal offset used by the podium and hull, so the notice
                // lines up under the ship, 330 up from the bottom edge.
                notice.rectTransform.anchoredPosition = new Vector2(ShipX, 330f);
                var outline = notice.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.86f, 0.66f, 0.3f, 0.7f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                _dockNotice = notice.gameObject.AddComponent<CanvasGroup>();
                // The notice starts invisible and never blocks raycasts, so it cannot swallow
                // clicks on the rail or plate; TickDock alone drives its alpha.
                _dockNotice.alpha = 0f;
                _dockNotice.blocksRaycasts = false;
                _dockNoticeText = Txt(notice.rectTransform, "", _heading, 19, Good,
                    TextAnchor.MiddleCenter, new Vector2(540f, 34f));
                Shadow(_dockNoticeText);
            }
        }

        /// <summary>Slim cinematic band over the artist's photo, clear of the ship.</summary>
        private void DockBand(Vector2 aMin, Vector2 aMax, float h, Color c, bool top)
        {
            // Each band is two images. The first is a soft glow whose anchors span the full width,
            // so its sizeDelta x of 400 makes it the parent width plus 400. It is 2.2h tall and
            // pushed 0.9h past the edge. For the top band (h 230) that means 506 tall with 299 of
            // it on screen. The second is a flat strip 0.55h tall that sits right on the edge.
            var g = Img(_dock, _glow, c, Vector2.zero);
            g.type = Image.Type.Simple;
            var r = g.rectTransform;
            r.anchorMin = aMin; r.anchorMax = aMax; r.pivot = new Vector2(0.5f, top ? 1f : 0f);
            r.sizeDelta = new Vector2(400f, h * 2.2f); r.anchoredPosition = new Vector2(0f, top ? h * 0.9f : -h * 0.9f);
            var f = Img(_dock, null, c, Vector2.zero);
            var rf = f.rectTransform;
            rf.anchorMin = aMin; rf.anchorMax = aMax; rf.pivot = new Vector2(0.5f, top ? 1f : 0f);
            rf.sizeDelta = new Vector2(0f, h * 0.55f); rf.anchoredPosition = Vector2.zero;
        }

        /// <summary>"Shipyard" + the ship being sailed with its level bar, top-left.</summary>
        private void BuildDockTitle(ProfileData p, DesignDef now)
        {
            var head = new GameObject("Title", typeof(RectTransform)).GetComponent<RectTransform>();
            head.SetParent(_dock, false);
            head.anchorMin = head.anchorMax = new Vector2(0f, 1f); head.pivot = new Vector2(0f, 1f);
            head.anchoredPosition = new Vector2(56f, ShipX);
            head.sizeDelta = new Vector2(720f, 200f);
            var crownDock = Img(head, _crest, Color.white, new Vector2(92f, 92f));
            Corner(crownDock.rectTransform, new Vector2(0f, 0f));
            var titleDock = Txt(head, "Shipyard", _heading, 56, GoldHi, TextAnchor.MiddleLeft, new Vector2(500f, 64f));
            Corner(titleDock.rectTransform, new Vector2(106f, -2f));
            Shadow(titleDock);
            var tagDock = Txt(head, "The drydock  ·  choose the hull you sail", _italic, 22,
                new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleLeft, new Vector2(560f, 30f));
            Corner(tagDock.rectTransform, new Vector2(110f, -62f));
            Shadow(tagDock);

            // The ship you sail, and its level bar up to your next hull.
            var bar = Img(head, _frame, Color.white, new Vector2(520f, 92f));
            bar.type = Image.Type.Sliced; bar.pixelsPerUnitMultiplier = 1.5f;
            Corner(bar.rectTransform, new Vector2(4f, -104f));
            var sailing = Txt(bar.rectTransform,
                $"Sailing  <color=#9DE8F0>{now.Name}</color>   ·   elite {p.eliteLevel}", _heading,
                20, Foam, TextAnchor.MiddleLeft, new Vector2(480f, 28f));
            sailing.supportRichText = true;
            Corner(sailing.rectTransform, new Vector2(20f, -10f));
            Shadow(sailing);

            // This looks for the elite design with the lowest EliteLevel above the player's level.
            // The strict less-than keeps the first one in catalog order on a tie, and finding none
            // leads to the "every elite hull" line.
            DesignDef need = null;
            foreach (var d in DesignCatalog.All)
                if (d.Kind == DesignKind.Elite && d.EliteLevel > p.eliteLevel)
                    if (need == null || d.EliteLevel < need.EliteLevel) need = d;
            if (need != null)
            {
                // Math.Max keeps the divisor at least 1, and Clamp01 bounds the ratio. For
                // example, 1500 points against a bank of 6000 gives 0.25, which is written as
                // "25%" and fills a quarter of the bar.
                long bank = EconomyCatalog.ElpFor(need.EliteLevel);
                float frac = Mathf.Clamp01((float)p.elitePoints / Math.Max(1L, bank));
                var to = Txt(bar.rectTransform,
                    $"Next hull: {need.Name}  ·  {frac * 100f:0}% of elite {need.EliteLevel}", _body,
                    17, new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleLeft, new Vector2(480f, 24f));
                Corner(to.rectTransform, new Vector2(20f, -38f));
                RoundBar(bar.rectTransform, new Vector2(20f, -66f), 480f, frac, Teal);
                Tip(bar.rectTransform, $"{p.elitePoints:N0} / {bank:N0} elite points to elite {need.EliteLevel}");
            }
            else
            {
                var all = Txt(bar.rectTransform, "Every elite hull is open to you", _italic,
                    18, Good, TextAnchor.MiddleLeft, new Vector2(480f, 24f));
                Corner(all.rectTransform, new Vector2(20f, -46f));
            }

            // Close.
            var close = HudArt.Get("menu_close");
            // When the close art is missing, a plain red square stands in so the button is still
            // there.
            var cx = Img(_dock, close, close != null ? Color.white : new Color(0.7f, 0.1f, 0.08f), new Vector2(56f, 56f));
            cx.raycastTarget = true;
            cx.rectTransform.anchorMin = cx.rectTransform.anchorMax = new Vector2(1f, 1f);
            cx.rectTransform.pivot = new Vector2(1f, 1f);
            cx.rectTransform.anchoredPosition = new Vector2(-48f, -44f);
            var cb = cx.gameObject.AddComponent<Button>();
            Hover(cx.rectTransform);
            // The button plays the click before closing the window.
            cb.onClick.AddListener(() => { Click(); Close(); });
            TouchPad.Add(cx.rectTransform, 100f);
            Tip(cx.rectTransform, "Leave the drydock  (Esc)");
        }

        /// <summary>One slim rounded bar with a level fill.</summary>
        private void RoundBar(RectTransform parent, Vector2 corner, float w, float k, Color c)
        {
            // The background is w by 18 and the fill is 10 narrower and 9 tall. k becomes the
            // horizontal fillAmount, and both callers clamp it to 0–1 first.
            var barBg = Img(parent, _frame, Color.white, new Vector2(w, 18f));
            barBg.type = Image.Type.Sliced; barBg.pixelsPerUnitMultiplier = 2.4f;
            RoundedBar.ApplyFrame(barBg, 18f);
            Corner(barBg.rectTransform, corner);
            var fill = Img(barBg.rectTransform, _fill, c, new Vector2(w - 10f, 9f));
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal;
            RoundedBar.Apply(fill, 999f);
            fill.fillAmount = k;
        }

        /// <summary>The ship being looked at, dominant and turnable.</summary>
        private void BuildDockShip(DesignDef viewed)
        {
            var podium = Img(_dock, _glow, new Color(0f, 0f, 0f, 0.55f), new Vector2(820f, 120f));
            podium.rectTransform.anchorMin = podium.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            podium.rectTransform.anchoredPosition = new Vector2(ShipX, -118f);
            var holder = new GameObject("Hull", typeof(RectTransform), typeof(RawImage));
            holder.transform.SetParent(_dock, false);
            var hull = holder.GetComponent<RawImage>();
            hull.raycastTarget = true;
            var hr = hull.rectTransform;
            hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 0.5f);
            hr.sizeDelta = new Vector2(980f, 551f); hr.anchoredPosition = new Vector2(ShipX, 70f);
            Image flat;
            // Show reports whether a turntable render was set on the RawImage. Only in that case
            // does the holder get DockSpin and the control hint; otherwise the flat sprite is
            // used.
            if (DesignTurntable.Show(hull, viewed.Id))
            {
                holder.AddComponent<DockSpin>();
                var hint = Txt(_dock, "drag to turn  ·  wheel to zoom  ·  ← → next hull", _italic, 17,
                    new Color(0.96f, 0.91f, 0.78f, 0.85f), TextAnchor.MiddleCenter, new Vector2(600f, 24f));
                hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                hint.rectTransform.anchoredPosition = new Vector2(ShipX, -36f);
                Shadow(hint);
            }
            else
            {
                // The unused RawImage holder is removed, and a flat sprite, slightly smaller and a
                // little lower, takes its place.
                Destroy(holder);
                flat = Img(_dock, DesignSprite(viewed.Id), Color.white, new Vector2(860f, 484f));
                var fr = flat.rectTransform;
                fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0.5f);
                flat.rectTransform.anchoredPosition = new Vector2(ShipX, 60f);
            }
        }

        /// <summary>Ship plate: what launching this hull does for the fleet.</summary>
        private void BuildDockPlate(ProfileData p, DesignDef viewed, DesignDef now)
        {
            var plate = Img(_dock, _slot, PanelTint, new Vector2(500f, 640f));
            plate.type = Image.Type.Sliced; plate.pixelsPerUnitMultiplier = 1.3f;
            plate.raycastTarget = true;
            var prt = plate.rectTransform;
            prt.anchorMin = prt.anchorMax = new Vector2(1f, 0.5f); prt.pivot = new Vector2(1f, 0.5f);
            prt.anchoredPosition = new Vector2(-48f, 70f);
            // Event hulls use purple and admin hulls Spectral; every other kind, elite included,
            // uses teal.
            var tone = viewed.Kind == DesignKind.Event ? Purple : viewed.Kind == DesignKind.Admin ? Spectral : Teal;
            // Any kind that is neither elite nor admin falls through to the event label. An elite
            // level of 0 or below is labelled as the first hull.
            var kindLabel = viewed.Kind == DesignKind.Elite
                ? (viewed.EliteLevel <= 0 ? "ELITE DESIGN  ·  YOUR FIRST HULL" : $"ELITE DESIGN  ·  ELITE {viewed.EliteLevel}")
                : viewed.Kind == DesignKind.Admin ? "ADMIN FLAGSHIP  ·  KEEPERS ONLY" : "EVENT DESIGN  ·  WON, NEVER SOLD";
            var kind = Txt(prt, kindLabel, _heading, 16, Gold,
                TextAnchor.MiddleCenter, new Vector2(440f, 24f));
            Pos(kind.rectTransform, new Vector2(0f, 278f));
            var name = Txt(prt, viewed.Name, _heading, 40, tone, TextAnchor.MiddleCenter, new Vector2(460f, 52f));
            Pos(name.rectTransform, new Vector2(0f, 240f));
            Shadow(name);
            var lore = Txt(prt, viewed.Description, _body, 18, Foam,
                TextAnchor.UpperCenter, new Vector2(420f, 80f));
            lore.horizontalOverflow = HorizontalWrapMode.Wrap;
            Pos(lore.rectTransform, new Vector2(0f, 166f));
            var loreDivider = Img(prt, S("Login/T_LoginDivider"), new Color(1f, 1f, 1f, 0.8f), new Vector2(400f, TokenGap));
            Pos(loreDivider.rectTransform, new Vector2(0f, 112f));

            // `mine` is passed to Row as noCompare, so when the sailed hull is viewed no row shows
            // a delta.
            bool mine = now.Id == viewed.Id;
            var vsNow = Txt(prt, mine ? "The ship you sail now" : $"Against your {now.Name}", _italic,
                17, Muted, TextAnchor.MiddleCenter, new Vector2(440f, 24f));
            Pos(vsNow.rectTransform, new Vector2(0f, 86f));

            // Both bonuses are taken at the player's elite level, and the delta is in percentage
            // points. For example, 0.12 against 0.08 shows "+12%" with a "+4%" change.
            float dmg = viewed.DamageBonus(p.eliteLevel), dmgNow = now.DamageBonus(p.eliteLevel);
            float y = 48f;
            Row(prt, "Damage", dmg > 0 ? $"+{dmg * 100f:0.#}%" : "-", (dmg - dmgNow) * 100f, "%", mine, ref y);
            float hp = HullWith(p, viewed), hpNow = HullWith(p, now);
            Row(prt, "Hull", $"{hp:N0}", hp - hpNow, "", mine, ref y);
            Row(prt, "Vs event ships", viewed.VsEvent > 0 ? $"+{viewed.VsEvent * 100f:0}%" : "-",
                (viewed.VsEvent - now.VsEvent) * 100f, "%", mine, ref y);
            float kn = DesignKn(viewed);
            Row(prt, "Top speed", $"{kn:0} kn", kn - DesignKn(now), " kn", mine, ref y);
            // -1 marks no affinity. The IndexOf result is also only used when it is 0 or more, and
            // this row always passes noCompare, so it never shows a delta.
            int bestAmmo = string.IsNullOrEmpty(viewed.AmmoAffinity) ? -1
                : LoadoutCatalog.IndexOf(viewed.AmmoAffinity);
            Row(prt, "Ammo affinity",
                bestAmmo >= 0 ? $"+{viewed.AmmoBonus * 100f:0}% {LoadoutCatalog.All[bestAmmo].Name}" : "-",
                0f, "", true, ref y);

            // The branches are checked in order: the sailed hull first, then owned, then locked
            // elite, then the event or admin source text. An owned hull that is also active
            // therefore gets no launch button.
            bool owned = DesignCatalog.Owned(p, viewed.Id);
            if (p.activeDesign == viewed.Id)
            {
                var sunkThis = Txt(prt, "You are sailing this hull", _heading, 24, Good,
                    TextAnchor.MiddleCenter, new Vector2(440f, 34f));
                Pos(sunkThis.rectTransform, new Vector2(0f, -250f));
                Shadow(sunkThis);
            }
            else if (owned)
            {
                Btn(prt, "Launch this hull", new Vector2(340f, 62f), new Vector2(0f, -250f), () =>
                {
                    // Only the equip request is sent here with a burst effect; the plate itself
                    // does not change in this handler.
                    Order(CaptainProfile.ShopOp.EquipDesign, viewed.Id);
                    Burst(prt, GoldHi);
                });
            }
            else if (viewed.Kind == DesignKind.Elite)
            {
                long need = EconomyCatalog.ElpFor(viewed.EliteLevel);
                var nlab = Txt(prt, $"On the stocks  ·  reach elite {viewed.EliteLevel}", _heading,
                    21, Bad, TextAnchor.MiddleCenter, new Vector2(440f, 30f));
                Pos(nlab.rectTransform, new Vector2(0f, -228f));
                // Corner places the bar from the plate's top-left. At x 60 a bar 380 wide leaves
                // 60 on each side of the 500-wide plate.
                RoundBar(prt, new Vector2(60f, -576f), 380f, Mathf.Clamp01((float)p.elitePoints / Math.Max(1L, need)), Teal);
                var bar = Txt(prt, $"{p.elitePoints:N0} / {need:N0} elite points", _body, 18,
                    new Color(0.96f, 0.91f, 0.78f), TextAnchor.MiddleCenter, new Vector2(440f, 26f));
                Pos(bar.rectTransform, new Vector2(0f, -290f));
            }
            else
            {
                var source = viewed.Kind == DesignKind.Admin ? "For the realm's keepers only"
                    : "Won in events and rankings";
                var nlab = Txt(prt, source, _italic, 20, tone, TextAnchor.MiddleCenter,
                    new Vector2(440f, 30f));
                Pos(nlab.rectTransform, new Vector2(0f, -250f));
            }
        }

        /// <summary>The profile's maximum hull points if it sailed the given design.</summary>
        private static float HullWith(ProfileData p, DesignDef d)
        {
            // MaxHp works from the profile's active design, so the method swaps in the given
            // design, asks for the value and puts the saved id back. The caller's profile ends
            // with the same active design it started with.
            string saved = p.activeDesign;
            p.activeDesign = d.Id;
            float hp = EconomyCatalog.MaxHp(p);
            p.activeDesign = saved;
            return hp;
        }

        /// <summary>One plate row: value + the change versus the ship you sail.</summary>
        private void Row(RectTransform prt, string key, string value, float delta, string unit,
            bool noCompare, ref float y)
        {
            // `y` is the centre of each row and drops by 46 for each one, so 40-high rows leave a
            // 6 gap. Starting from 48, the rows sit at 48, 2, -44, -90 and -136.
            var row = Img(prt, null, new Color(0, 0, 0, 0.18f), new Vector2(420f, 40f));
            Pos(row.rectTransform, new Vector2(0f, y));
            var k = Txt(row.rectTransform, key, _body, 19, new Color(0.79f, 0.84f, 0.85f),
                TextAnchor.MiddleLeft, new Vector2(190f, 32f));
            Pos(k.rectTransform, new Vector2(-104f, 0f));
            var v = Txt(row.rectTransform, value, _heading, 20, Foam,
                TextAnchor.MiddleRight, new Vector2(210f, 32f));
            // A change smaller than 0.05 counts as none. The value then moves right to 95 and no
            // delta label is drawn, which matches the condition on the next line.
            Pos(v.rectTransform, noCompare || Mathf.Abs(delta) < 0.05f ? new Vector2(95f, 0f) : new Vector2(40f, 0f));
            if (!noCompare && Mathf.Abs(delta) >= 0.05f)
            {
                // The sign comes from delta and the magnitude is formatted by unit: "" uses N0
                // with thousands separators, "%" keeps one decimal, and any other unit is rounded
                // to whole numbers. For example, -3.4 with " kn" becomes "-3 kn" in the Bad
                // colour.
                string d = (delta > 0 ? "+" : "-")
                    + (unit == "" ? $"{Mathf.Abs(delta):N0}" : unit == "%" ? $"{Mathf.Abs(delta):0.#}%" : $"{Mathf.Abs(delta):0}{unit}");
                var c = Txt(row.rectTransform, d, _heading, 17, delta > 0 ? Good : Bad,
                    TextAnchor.MiddleRight, new Vector2(90f, 30f));
                Pos(c.rectTransform, new Vector2(160f, 0f));
                Shadow(c);
            }
            y -= 46f;
        }
    }
}
