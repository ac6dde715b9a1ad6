/*
 * Builds the equipment part of the Captain's Ledger: slot counters, gear-set controls, the storage
 * and equipped cannon columns, a computed values panel, the running-boosters grid and the shop
 * screen with its detail overlay. Each builder reads the profile snapshot `_snap` and places
 * widgets under `_content`. Button callbacks do one of two things: change local view state
 * (sub-tab, preset index, collapsed groups, shop view, detail key) and call Rebuild to redraw, or
 * send an Order carrying a `CaptainProfile.ShopOp`. Apart from creating a missing preset list, the
 * builders only read the snapshot's cannon and preset data.
 */
using System.Collections;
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
    /// Captain's Ledger: equipment columns, gear sets, ship values, running boosters and the shop.
    /// </summary>
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Dispatches on `_equipSub`: 2 shows running boosters, 3 shows sails, and any other value
        /// falls through to the cannon layout below.
        /// </summary>
        void BuildEquipment()
        {
            ProfileData p = _snap;
            EquipTabs(_equipSub);
            if (_equipSub == 2) { BuildBoosters(); return; }
            if (_equipSub == 3) { BuildSails(); return; }
            // Only equipped counts are summed, and stacks whose type the catalog does not know are
            // skipped. For example, 5 damage and 2 repair cannons mounted give "Cannons 7 / slots"
            // and "Repair guns 2".
            int loaded = 0, repair = 0;
            foreach (CannonStack s in p.cannons)
            {
                CannonDef d = EconomyCatalog.Cannon(s.type);
                if (d != null) { if (d.Repair) repair += s.equipped; else loaded += s.equipped; }
            }
            int slots = EconomyCatalog.CannonSlots(p);
            Counter(Econ("cannon_pdr24"), $"Cannons {loaded + repair:N0} / {slots:N0}", "Cannon slots used / total", new Vector2(-245f, 256f));
            Counter(Econ("cannon_repair1"), $"Repair guns {repair:N0}", "Repair cannons mounted", new Vector2(0f, 256f));
            // Gold and elite decks are added together against a fixed limit of 8.
            Counter(Econ(EconomyCatalog.GoldDeck.Icon), $"Decks {p.goldDecks + p.eliteDecks} / 8", "Decks built (more decks = more cannon slots)", new Vector2(245f, 256f));

            RectTransform sets = Panel(_content, new Vector2(TokenW, 560f), new Vector2(-527f, ShipX));
            // Writes an empty list into the snapshot when presets is null, so the Count checks
            // below and in the callbacks never see null.
            p.presets ??= new List<EquipPreset>();
            // The clamp covers a stale `_presetIdx`, such as after a delete. With 3 sets and
            // `_presetIdx` 5, the name shown is that of set 2.
            string current = p.presets.Count > 0 ? p.presets[Mathf.Clamp(_presetIdx, 0, p.presets.Count - 1)].name : "No sets";
            Btn(sets, current + "  >", new Vector2(124f, 34f), new Vector2(-22f, 254f), () =>
            {
                if (p.presets.Count == 0) { Status("Save a set first: type a name and press +", Bad, 3f); return; }
                // Cycles with modulo, so with 3 sets index 2 wraps to 0. A stale index also wraps:
                // (5 + 1) % 3 = 0.
                _presetIdx = (_presetIdx + 1) % p.presets.Count; Click(); Rebuild();
            }, false, 15);
            Btn(sets, "+", new Vector2(34f, 34f), new Vector2(66f, 254f), () =>
            {
                // A typed name is trimmed and used as is. With the box empty, the first set is
                // called "NPC" and later ones "Set N+1", so with 2 sets saved the name is "Set 3".
                string nm = string.IsNullOrWhiteSpace(_presetName) ? (p.presets.Count == 0 ? "NPC" : $"Set {p.presets.Count + 1}") : _presetName.Trim();
                Order(CaptainProfile.ShopOp.PresetSave, nm, 0, 1);
            }, false, 18);
            // The tooltip goes on the last child of `sets`, which is the "+" button just created,
            // so it must stay directly after that Btn call.
            Tip(sets.GetChild(sets.childCount - 1) as RectTransform, "<b>Save set</b>\nSaves what is mounted now under the name below (or a new name).");
            Image nameBox = Img(sets, null, Color.white, new Vector2(160f, 32f));
            UiStyle.Button(nameBox, UiStyle.Kind.Normal, 8f);
            nameBox.raycastTarget = true;
            Pos(nameBox.rectTransform, new Vector2(0f, 216f));
            // The name box is assembled by hand: a text child, a placeholder child, then an
            // InputField that wires them together.
            Text nt = Txt(nameBox.rectTransform, "", _body, 16, Foam, TextAnchor.MiddleCenter, new Vector2(150f, 28f));
            // Rich text is off, so typed tags show literally instead of styling the name.
            nt.supportRichText = false;
            Text hint = Txt(nameBox.rectTransform, "new set name", _italic, 15, Muted, TextAnchor.MiddleCenter, new Vector2(150f, 28f));
            InputField field = nameBox.gameObject.AddComponent<InputField>();
            // The field is refilled from `_presetName` because Rebuild recreates it, and the typed
            // name would otherwise be lost on every redraw.
            field.textComponent = nt; field.placeholder = hint; field.characterLimit = 16; field.text = _presetName;
            field.onEndEdit.AddListener(v => _presetName = v ?? "");
            if (p.presets.Count > 0)
            {
                // `sel` fixes the set name at build time, so Equip and Delete act on the set shown
                // when the buttons were drawn.
                string sel = current;
                Btn(sets, "Equip set", new Vector2(100f, 32f), new Vector2(-30f, 178f), () => Order(CaptainProfile.ShopOp.PresetLoad, sel, 0, 1), false, 14);
                Tint(Btn(sets, "Delete", new Vector2(64f, 32f), new Vector2(58f, 178f), () => Order(CaptainProfile.ShopOp.PresetDelete, sel, 0, 1), false, 13), ActRed);
            }
            // With no active design, the "starter" sprite is shown.
            Image shipPic = Img(sets, DesignSprite(string.IsNullOrEmpty(p.activeDesign) ? "starter" : p.activeDesign), Color.white, new Vector2(168f, 168f));
            shipPic.preserveAspect = true;
            Pos(shipPic.rectTransform, new Vector2(0f, 40f));
            DesignDef hull = DesignCatalog.Get(p.activeDesign);
            Label(sets, hull != null ? hull.Name : "Your ship", _heading, 17, GoldHi, new Vector2(0f, -60f), 170f, TextAnchor.MiddleCenter);
            Label(sets, $"Hull {EconomyCatalog.MaxHp(p):N0}", _body, 16, Foam, new Vector2(0f, -88f), 170f, TextAnchor.MiddleCenter);

            EquipColumn("In storage", new Vector2(-232f, ShipX), p, false);
            EquipColumn("Equipped", new Vector2(150f, ShipX), p, true);
            EquipValues(p, new Vector2(482f, -10f));
            DrawMoveDialogLater();

            // Evaluated once per build: with nothing mounted, the button is tinted grey and its
            // click does nothing.
            bool anyMounted = EconomyCatalog.Equipped(p) > 0;
            Tint(Btn(_content, "Clear equipment", new Vector2(360f, 44f), new Vector2(150f, -300f), () =>
            {
                if (anyMounted) Order(CaptainProfile.ShopOp.UnequipAll, "", 0, 1); // off the ship, back into the hold
            }, false, 17), anyMounted ? ActRed : new Color(0.3f, 0.27f, 0.25f));
            Tint(Btn(_content, "Shop", new Vector2(240f, 44f), new Vector2(482f, -300f), () =>
            {
                // Switches to the Foundry tab and resets `_scrollPos` before redrawing.
                _tab = Tab.Foundry; _scrollPos = 1f; Click(); Rebuild();
            }, false, 18), ActBlue);
        }

        /// <summary>
        /// Draws a pill-shaped counter with an icon on the left, centred text and a bold tooltip.
        /// </summary>
        void Counter(Sprite icon, string text, string tip, Vector2 pos)
        {
            Image pill = Img(_content, null, Color.white, new Vector2(230f, 36f));
            UiStyle.Button(pill, UiStyle.Kind.Normal, 10f); pill.raycastTarget = true;
            Pos(pill.rectTransform, pos);
            Pos(Img(pill.rectTransform, icon, Color.white, new Vector2(30f, 30f)).rectTransform, new Vector2(-92f, 0f));
            Label(pill.rectTransform, text, _heading, 16, Foam, new Vector2(16f, 0f), 190f, TextAnchor.MiddleCenter);
            Tip(pill.rectTransform, "<b>" + tip + "</b>");
        }

        /// <summary>
        /// Builds one column in a scroll viewport. The column's frame rect is stored in
        /// `_equippedCol` or `_storageCol` so other code in the class can refer to it. Content is
        /// placed top-down from the viewport's top-left corner, and `yp` is the running offset.
        /// </summary>
        void EquipColumn(string title, Vector2 pos, ProfileData p, bool equipped)
        {
            Label(_content, title, _heading, 20, GoldHi, new Vector2(pos.x, 220f), 360f, TextAnchor.MiddleCenter);
            Image h = Img(_content, _slot, new Color(0.55f, 0.5f, 0.45f, 0.9f), new Vector2(384f, 474f));
            h.type = Image.Type.Sliced; h.pixelsPerUnitMultiplier = 1.4f;
            Pos(h.rectTransform, pos + new Vector2(0f, -20f));
            if (equipped) _equippedCol = h.rectTransform; else _storageCol = h.rectTransform;
            Image clip = Img(h.rectTransform, null, new Color(0.03f, 0.04f, 0.06f, 0.9f), new Vector2(370f, 460f));
            clip.raycastTarget = false;
            Scroll(_content, new Vector2(370f, 456f), pos + new Vector2(0f, -20f), out RectTransform viewport);
            // Storage (cannons not mounted yet) and Equipped sit in two collapsible lists,
            // grouped by sort: damage cannons first, repair cannons after.
            float yp = 4f;
            // Two passes, damage then repair. Each pass builds one group with a header, an
            // optional move-all button and a token grid.
            foreach ((string kind, string label, bool repair) in new[] { ("damage", "Damage cannons", false), ("repair", "Repair cannons", true) })
            {
                List<CannonStack> group = new List<CannonStack>();
                int n = 0;
                foreach (CannonStack s in p.cannons)
                {
                    CannonDef d = EconomyCatalog.Cannon(s.type);
                    if (d == null || d.Repair != repair) continue;
                    // The storage column shows the unmounted remainder. A stack with 10 owned and
                    // 4 equipped appears as 6 in storage and 4 in Equipped.
                    int show = equipped ? s.equipped : s.owned - s.equipped;
                    if (show > 0) { group.Add(s); n += show; }
                }
                // The "e:" or "s:" prefix lets each column's groups collapse independently.
                // `_equipClosed` holds closed keys, so groups start open.
                string key = (equipped ? "e:" : "s:") + kind;
                bool open = !_equipClosed.Contains(key);
                // The header is narrowed to 300 when the group has items, leaving room for the
                // move-all button at x 310.
                Button head = Btn(viewport, $"{(open ? "-" : "+")}  {label} ({n:N0})", new Vector2(n > 0 ? 300 : 350, 32f), Vector2.zero, () =>
                {
                    // Toggles the group: Remove returns false when the key was absent, and the key
                    // is then added to close it.
                    if (!_equipClosed.Remove(key)) _equipClosed.Add(key);
                    Click(); Rebuild();
                }, false, 16);
                RectTransform hr = (RectTransform)head.transform;
                hr.anchorMax = hr.anchorMin = new Vector2(0f, 1f); hr.pivot = new Vector2(0f, 1f); hr.anchoredPosition = new Vector2(4f, -yp);
                head.GetComponentInChildren<Text>(true).alignment = TextAnchor.MiddleLeft;
                if (n > 0)
                {
                    // Nothing of a kind means nothing to do - no button if there is nothing to move.
                    string grp = kind;
                    // Applies only to the storage column: it is full once mounted cannons reach
                    // the slot count, for example 12 of 12. The button is then dimmed and only
                    // reports a status.
                    bool full = !equipped && !(EconomyCatalog.Equipped(p) < EconomyCatalog.CannonSlots(p));
                    Button all = Btn(viewport, equipped ? "<<" : ">>", new Vector2(40f, 30f), Vector2.zero, () =>
                    {
                        if (full) { Status("All cannon slots are used: unmount some or build a deck", Bad, 3f); return; }
                        if (equipped) Order(CaptainProfile.ShopOp.UnequipAll, grp, 0, 1);
                        else StartCoroutine(MountAll(p, grp == "repair"));
                    }, false, 14);
                    if (full) all.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.35f);
                    RectTransform ar = (RectTransform)all.transform;
                    ar.anchorMax = ar.anchorMin = new Vector2(0f, 1f); ar.pivot = new Vector2(0f, 1f); ar.anchoredPosition = new Vector2(310f, -(yp + 1f));
                    Tip(ar, equipped ? $"<b>Unmount all</b>" : $"<b>Mount all that fit</b>");
                }
                // Each header takes 40 units whether or not its group is open.
                yp += 40f;
                if (!open) continue;
                int i = 0;
                foreach (CannonStack s in group)
                {
                    CannonDef d = EconomyCatalog.Cannon(s.type);
                    int show = equipped ? s.equipped : s.owned - s.equipped;
                    Image tok = Img(viewport, _slot, Color.white, new Vector2(68f, 68f));
                    tok.type = Image.Type.Sliced; tok.pixelsPerUnitMultiplier = 2f; tok.raycastTarget = true;
                    // Tokens sit four to a row at a 74-unit pitch. Token i = 5 lands in column 1,
                    // row 1, at x 82, 74 below the header.
                    Corner(tok.rectTransform, new Vector2(8f + i % 4 * 74f, -(yp + i / 4 * 74f)));
                    // `d` is not null here, because only stacks with a catalog entry were put into
                    // `group`.
                    Img(tok.rectTransform, Econ(d.Icon), Color.white, new Vector2(60f, 60f)).raycastTarget = false;
                    Shadow(Label(tok.rectTransform, Short(show), _heading, 15, Color.white, new Vector2(4f, -22f), 60f, TextAnchor.LowerRight));
                    if (s.level > 0) Shadow(Label(tok.rectTransform, $"Lv{s.level}", _heading, 13, Teal, new Vector2(-14f, 24f), 40f, TextAnchor.MiddleLeft));
                    CannonStack bag = s;
                    MakeDraggable(tok, s, show, equipped, Econ(d.Icon));
                    // A click sends Equip or Unequip for this type and level with an amount of
                    // 1000.
                    tok.gameObject.AddComponent<Button>().onClick.AddListener(() => Order(equipped ? CaptainProfile.ShopOp.Unequip : CaptainProfile.ShopOp.Equip, bag.type, bag.level, 1000));
                    Hover(tok.rectTransform, 1.06f);
                    // The repair heal is shown multiplied by 10, and the hit chance as a
                    // percentage.
                    Tip(tok.rectTransform, $"<b>{d.Name}</b>" + (s.level > 0 ? $"  ·  level {s.level}" : "") + $"\n{show:N0} {(equipped ? "mounted: click to unmount all, or drag to storage and choose how many" : "in storage: click to mount as many as fit, or drag to Equipped and choose how many")}\n"
                        + (d.Repair ? $"Repairs {d.Heal(s.level) * 10f:0} a ball" : $"Hit {d.Hit * 100f:0}%  ·  damage {d.BaseDamage:0}")
                        + $"  ·  range {d.Range(s.level):0} m  ·  reload {d.Reload(s.level):0.0} s");
                    i++;
                }
                if (i == 0)
                {
                    RectTransform none = Label(viewport, equipped ? "none mounted" : "none in storage", _italic, 15, Muted, Vector2.zero, 200f, TextAnchor.MiddleLeft).rectTransform;
                    none.anchorMax = none.anchorMin = new Vector2(0f, 1f); none.pivot = new Vector2(0f, 1f); none.anchoredPosition = new Vector2(16f, -(yp + 4f));
                    yp += 34f;
                }
                else yp += Mathf.Max(1, (i + 3) / 4) * 74f + 8f;
            }
            // The viewport is never shorter than 440, even when every group is collapsed.
            viewport.sizeDelta = new Vector2(360f, Mathf.Max(yp, 440f));
        }

        /// <summary>
        /// Mounts every stack of the chosen sort that still has unmounted cannons. It walks a copy
        /// of the list, so a change to `p.cannons` during the waits cannot break the enumeration.
        /// The 0.25 s real-time pause between orders is unaffected by time scale.
        /// </summary>
        IEnumerator MountAll(ProfileData p, bool repair)
        {
            foreach (CannonStack s in new List<CannonStack>(p.cannons))
            {
                CannonDef d = EconomyCatalog.Cannon(s.type);
                if (d == null || d.Repair != repair || s.owned - s.equipped <= 0) continue;
                Order(CaptainProfile.ShopOp.Equip, s.type, s.level, 1000);
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        /// <summary>
        /// Averages stats over mounted damage cannons, weighted by count. Three cannons with hit
        /// 0.8 and one with 0.6 give (2.4 + 0.6) / 4 = 75%.
        /// </summary>
        void EquipValues(ProfileData p, Vector2 pos)
        {
            RectTransform box = Panel(_content, new Vector2(250f, 530f), pos);
            Label(box, "Values", _heading, 22, GoldHi, new Vector2(0f, 236f), 230f, TextAnchor.MiddleCenter);
            // Reload, range and repair rows come from the local ship's ShipCannonBattery. When
            // there is none, those rows show "-".
            ShipCannonBattery bat = ShipLoadout.Local != null ? ShipLoadout.Local.GetComponent<ShipCannonBattery>() : null;
            float hit = 0f, crit = 0f, cdmg = 0f, dmg = 0f;
            int cannons = 0;
            foreach (CannonStack s in p.cannons)
            {
                CannonDef d = EconomyCatalog.Cannon(s.type);
                if (d == null || d.Repair || s.equipped <= 0) continue;
                cannons += s.equipped; hit += d.Hit * s.equipped; crit += d.Crit(s.level) * s.equipped;
                cdmg += d.CritDamage(s.level) * s.equipped; dmg += d.BaseDamage * s.equipped;
            }
            // `c` is 0 with no cannons, so the crit rows then read "+0%" while the guarded rows
            // show "-".
            float c = cannons > 0 ? 1f / cannons : 0f;
            var rows = new List<(string, string)>
            {
                ("Broadside guns", cannons.ToString("N0")),
                ("Reload time", bat != null && cannons > 0 ? $"{bat.CooldownSeconds:0.0} s" : "-"),
                ("Range", bat != null && cannons > 0 ? $"{bat.RangeMeters:0} m" : "-"),
                ("Hit probability", cannons > 0 ? $"{hit * c * 100f:0}%" : "-"),
                ("Critical hit probability", $"+{crit * c * 100f:0}%"),
                ("Critical damage", $"+{cdmg * c * 100f:0}%"),
                ("Cannon damage", cannons > 0 ? $"{dmg * c:0.#} a ball" : "-"),
                ("Repair guns", bat != null ? $"{bat.RepairGuns:N0}" : "-"),
                ("Repair range", bat != null && bat.RepairGuns > 0 ? $"{bat.RepairRange:0} m" : "-"),
                ("Harpoon range · reload", $"{30f:0} m · {6f:0} s"),
                ("Hull", $"{EconomyCatalog.MaxHp(p):N0}"),
            };
            // Rows start at y 190 and step down 40 each, with a thin rule 19 below each row, so
            // the eleventh row sits at -210.
            float y = 190f;
            foreach ((string a, string b) in rows)
            {
                Label(box, a, _body, 16, new Color(1f, 0.72f, 0.4f), new Vector2(-14f, y), 200f, TextAnchor.MiddleLeft);
                Label(box, b, _heading, 16, Foam, new Vector2(14f, y), 200f, TextAnchor.MiddleRight);
                Pos(Img(box, null, new Color(0.86f, 0.66f, 0.3f, 0.35f), new Vector2(220f, 1f)).rectTransform, new Vector2(0f, y - 19f));
                y -= 40f;
            }
        }

        /// <summary>
        /// Lists the local ship's active, non-retired loadout entries as cards, three per row at a
        /// 386 by 92 pitch. With no local ship, or nothing active, only the hint line is shown.
        /// </summary>
        void BuildBoosters()
        {
            ShipLoadout sh = ShipLoadout.Local;
            Scroll(_content, new Vector2(1180f, 520f), new Vector2(0f, ShipX), out RectTransform grid);
            int shown = 0;
            if (sh != null)
                foreach (LoadoutEntry e in LoadoutCatalog.All)
                {
                    if (e.Retired || !sh.BuffActive(e.Index)) continue;
                    Image card = Img(grid, _slot, Color.white, new Vector2(372f, 84f));
                    card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.6f;
                    Corner(card.rectTransform, new Vector2(8f + shown % 3 * 386f, -(8f + shown / 3 * 92f)));
                    // Falls back to the Bar sprite when Econ finds no icon.
                    Pos(Img(card.rectTransform, Econ(e.Icon) ?? Bar(e.Icon), Color.white, new Vector2(64f, 64f)).rectTransform, new Vector2(-140f, 0f));
                    Label(card.rectTransform, e.Name, _heading, 18, GoldHi, new Vector2(30f, 16f), 280f, TextAnchor.MiddleLeft);
                    float left = sh.BuffLeft(e.Index);
                    // Toggle boosters show their remaining charges. Timed ones round up: 61 s
                    // reads "2 min left", and 59.2 s reads "60 s left".
                    string status = e.Toggle
                        ? $"switched on  ·  {sh.Count(e.Index):N0} charges left"
                        : left >= 60f ? $"{Mathf.CeilToInt(left / 60f)} min left" : $"{Mathf.CeilToInt(left)} s left";
                    Label(card.rectTransform, status, _body, 16, Foam, new Vector2(30f, -14f), 280f, TextAnchor.MiddleLeft);
                    Tip(card.rectTransform, $"<b>{e.Name}</b>\n{e.Description}");
                    shown++;
                }
            if (shown == 0) Label(grid, "No boosters running: use items from the action bar.", _italic, 20, Muted, new Vector2(0f, ShipX), 900f, TextAnchor.MiddleCenter);
            // (shown + 2) / 3 rounds the row count up, and the height never drops below 500.
            grid.sizeDelta = new Vector2(1170f, Mathf.Max(500f, 16f + (shown + 2) / 3 * 92f));
        }

        /// <summary>
        /// `_shopView` selects the body: 0 items, 1 cart, 2 ships, 3 featured. The tab buttons set
        /// it and then redraw.
        /// </summary>
        void BuildShop()
        {
            ProfileData p = _snap;
            List<ShopItem> items = ShopItems(p);
            BuildShopScreen(p);
            Btn(_content, "Featured", new Vector2(120f, 40f), new Vector2(-552f, 298f), () => { _shopView = 3; Click(); Rebuild(); }, _shopView == 3, 16);
            Btn(_content, "Items", new Vector2(100f, 40f), new Vector2(-440f, 298f), () => { _shopView = 0; Click(); Rebuild(); }, _shopView == 0, 16);
            Btn(_content, "Ships", new Vector2(100f, 40f), new Vector2(-334f, 298f), () => { _shopView = 2; Click(); Rebuild(); }, _shopView == 2, 16);
            ShopSearchField(new Vector2(-70f, 298f));
            int cannons = EconomyCatalog.Equipped(p), slots = EconomyCatalog.CannonSlots(p);
            // When the only active filter category is 7, the header counts sail slots out of 4;
            // otherwise it counts cannon slots.
            Label(_content, _fCat.Count == 1 && _fCat.Contains(7) ? $"Sail slots {EconomyCatalog.SailsMounted(p)} / 4" : $"Cannon slots {cannons} / {slots}", _heading, 17, GoldHi, new Vector2(230f, 298f), 220f, TextAnchor.MiddleRight);
            Btn(_content, $"Cart  ({_cart.Count})", new Vector2(170f, 40f), new Vector2(520f, 298f), () => { _shopView = 1; Click(); Rebuild(); }, _shopView == 1, 17);
            ShopFilterColumn();
            if (_shopView == 1) ShopCart(items);
            else if (_shopView == 2) ShipsOverview(p);
            else if (_shopView == 3) ShopFeatured(p, items);
            else ShopOverview(items);

            // A detail key that no longer matches any item is cleared and no overlay is drawn.
            if (_shopDetail != null)
            {
                ShopItem dit = items.Find(x => x.Key == _shopDetail);
                if (dit == null) { _shopDetail = null; return; }
                // The dimming layer takes clicks, and clicking it closes the detail the same way
                // the X button does.
                Image dim = Img(_content, null, new Color(0f, 0f, 0f, 0.62f), new Vector2(1230f, ShopH));
                dim.raycastTarget = true;
                dim.gameObject.AddComponent<Button>().onClick.AddListener(() => { _shopDetail = null; Click(); Rebuild(); });
                Vector2 dpos = new Vector2(120f, -8f);
                Image card = Img(_content, _slot, new Color(0.32f, 0.3f, 0.3f, 1f), new Vector2(470f, 650f));
                card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.2f; card.raycastTarget = true;
                Pos(card.rectTransform, dpos);
                Img(card.rectTransform, null, new Color(0.04f, 0.05f, 0.07f, 0.97f), new Vector2(446f, 626f)).raycastTarget = false;
                if (dit.Cannon != null)
                {
                    // `_selectedCannon` is set before FoundryCard is called.
                    _selectedCannon = dit.Cannon.Id;
                    FoundryCard(dit.Cannon, p, dpos);
                }
                else if (dit.Sail != null) SailCard(dit, dpos);
                else
                {
                    ShipLoadout sh = ShipLoadout.Local;
                    // Passes the local ship's count (0 with no ship) and the count held in
                    // storage.
                    GoodsCard(dit.Good, sh != null ? sh.Count(dit.Good.Index) : 0, p.StorageCount(dit.Good.Id), dpos);
                }
                Btn(_content, "X", new Vector2(46f, 42f), dpos + new Vector2(200f, 296f), () => { _shopDetail = null; Click(); Rebuild(); }, false, 20);
            }
        }
    }
}
