/*
 * Builds the shop side of the ledger window: a search box, a filter column, checkbox and
 * currency-chip widgets, grid views of goods and ship designs, and a featured page. The controls
 * share state through the fields _shopSearch, _shopSort, _shopView, _fGold, _fPearls, _fOwned,
 * _fSale, _fNotSold and _fCat. Each handler changes those fields and then calls Rebuild, so the
 * whole view is redrawn from the new values rather than patched in place. Both grid views place
 * cards three per row at a 322 by 352 pitch and size the scroll content to the row count. The
 * featured page reads the local ship loadout and the profile to pick low-stock goods and
 * recommendations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Combat;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        void ShopSearchField(Vector2 pos)
        {
            // The box carries the InputField, and the text and placeholder are its children,
            // offset 10 units left inside the 420-wide frame.
            var box = Img(_content, null, Color.white, new Vector2(420, 40));
            UiStyle.Button(box, UiStyle.Kind.Normal, 10);
            box.raycastTarget = true;
            Pos(box.rectTransform, pos);
            var txt = Txt(box.rectTransform, "", _body, 19, Foam, TextAnchor.MiddleLeft, new Vector2(360, 34));
            // Rich text is off, so typed angle brackets show as plain characters instead of being
            // parsed as markup.
            txt.supportRichText = false;
            Pos(txt.rectTransform, new Vector2(-10, 0));
            var ph = Txt(box.rectTransform, "Search the shop...", _italic, 18, Muted, TextAnchor.MiddleLeft, new Vector2(360, 34));
            Pos(ph.rectTransform, new Vector2(-10, 0));
            var input = box.gameObject.AddComponent<InputField>();
            input.textComponent = txt;
            input.placeholder = ph;
            input.characterLimit = 32;
            // The field is seeded from _shopSearch because every Rebuild recreates it; without
            // this the typed query would vanish from the box after each redraw.
            input.text = _shopSearch;
            // A null or blank entry becomes an empty search. Any view other than 2 is forced to
            // view 0, so searching from a curated page jumps to the filtered listing.
            input.onEndEdit.AddListener(v => { _shopSearch = (v ?? "").Trim(); if (_shopView != 2) _shopView = 0; Rebuild(); });
            // The clear button appears only while a search is active and sits at x 188, at the
            // right edge of the 420-wide box.
            if (!string.IsNullOrEmpty(_shopSearch))
                Btn(box.rectTransform, "x", new Vector2(32, 30), new Vector2(188, 0), () => { _shopSearch = ""; Click(); Rebuild(); }, false, 16);
        }
        /// <summary>Left-hand filter column for the item overview: refine the shelves.</summary>
        void ShopFilterColumn()
        {
            // View 1 and view 3 get no filter column at all.
            if (_shopView == 1 || _shopView == 3) return;   // curated page: no filters
            var col = Panel(_content, new Vector2(240, 600), new Vector2(-495, -30));
            Label(col, "Filter", _heading, 22, GoldHi, new Vector2(0, 278), 220);
            // y is a running cursor that starts near the top of the 600-high panel and moves down
            // by a fixed step after each row.
            float y = 246f;
            Label(col, "Sort", _heading, 18, GoldHi, new Vector2(-6, y), 210, TextAnchor.MiddleLeft);
            y -= 30f;
            // Each press advances to the next sort mode and wraps after the last. With three
            // modes, sort 2 goes back to 0.
            Btn(col, ShopSorts[_shopSort] + "  >", new Vector2(206, 32), new Vector2(0, y),
                () => { _shopSort = (_shopSort + 1) % ShopSorts.Length; Click(); Rebuild(); }, false, 16);
            y -= 36f;
            // Currency: one toggle each, no select-all.
            Label(col, "Currency", _heading, 18, GoldHi, new Vector2(-6, y), 210, TextAnchor.MiddleLeft);
            y -= 32f;
            // Each chip flips only its own currency, so both can be switched off, and then every
            // priced entry is filtered out.
            CurToggle(col, "cur_gold", "Gold", _fGold, new Vector2(-56, y), () => _fGold = !_fGold);
            CurToggle(col, "cur_pearl", "Pearls", _fPearls, new Vector2(52, y), () => _fPearls = !_fPearls);
            y -= 34f;
            Label(col, "Specials", _heading, 18, GoldHi, new Vector2(-6, y), 210, TextAnchor.MiddleLeft);
            y -= 26f;
            Check(col, "Owned", _fOwned, new Vector2(-92, y), () => _fOwned = !_fOwned);
            y -= 25f;
            // For sale and Not sold exclude each other: turning one on clears the other. Turning
            // one off leaves the other unchanged.
            Check(col, "For sale", _fSale, new Vector2(-92, y), () => { _fSale = !_fSale; if (_fSale) _fNotSold = false; });
            y -= 25f;
            Check(col, "Not sold", _fNotSold, new Vector2(-92, y), () => { _fNotSold = !_fNotSold; if (_fNotSold) _fSale = false; });
            y -= 32f;
            // The category section is left out in view 2.
            if (_shopView != 2)
            {
                Label(col, "Category", _heading, 18, GoldHi, new Vector2(-6, y), 210, TextAnchor.MiddleLeft);
                y -= 26f;
                for (int c = 0; c < ShopCatNames.Length; c++)
                {
                    // cc gives each closure its own copy of the index; the lambda would otherwise
                    // capture the loop variable c.
                    int cc = c;
                    // Remove returns false when the index is absent, and then Add runs, so a
                    // single call toggles membership.
                    Check(col, ShopCatNames[c], _fCat.Contains(c), new Vector2(-92, y), () => { if (!_fCat.Remove(cc)) _fCat.Add(cc); });
                    y -= 25f;
                }
            }
            // The reset button appears only when some setting differs from its default: no
            // categories, both currencies on, no specials, empty search and sort 0. Its y stays at
            // or above -280 so it remains inside the panel even when many categories push the
            // cursor lower.
            if (_fCat.Count > 0 || !_fGold || !_fPearls || _fOwned || _fSale || _fNotSold || _shopSearch.Length > 0 || _shopSort != 0)
                Tint(Btn(col, "Remove filter", new Vector2(170, 30), new Vector2(0, Mathf.Max(y - 6f, -280f)),
                    () => { _fCat.Clear(); _fGold = _fPearls = true; _fOwned = _fSale = _fNotSold = false; _shopSearch = ""; _shopSort = 0; Click(); Rebuild(); }, false, 15), ActRed);
        }
        /// <summary>A small clickable checkbox: gold ring, tick when on.</summary>
        void Check(RectTransform parent, string label, bool on, Vector2 pos, System.Action toggle)
        {
            // The dark square is the box itself; the Outline component draws the gold ring around
            // it.
            var box = Img(parent, null, new Color(0.06f, 0.05f, 0.04f, 0.95f), new Vector2(20, 20));
            Pos(box.rectTransform, pos);
            var ring = box.gameObject.AddComponent<Outline>();
            ring.effectColor = new Color(0.92f, 0.72f, 0.34f, 0.95f);
            ring.effectDistance = new Vector2(1.5f, -1.5f);
            // The inner tick ignores raycasts so clicks pass through to the hit area below.
            if (on) Img(box.rectTransform, null, new Color(1f, 0.82f, 0.3f), new Vector2(12, 12)).raycastTarget = false;
            Label(parent, label, _body, 17, on ? Foam : Muted, pos + new Vector2(110f, 0), 186, TextAnchor.MiddleLeft);
            // An almost transparent strip, 214 wide and centred 94 units right of the box, turns
            // the box and its label into one click target. It spans about 13 units left of the box
            // centre to 201 units right of it.
            var hit = Img(parent, null, new Color(0, 0, 0, 0.001f), new Vector2(214, 24));
            Pos(hit.rectTransform, pos + new Vector2(94f, 0)); hit.raycastTarget = true;
            // The click runs the caller's toggle before Rebuild, so the redrawn column already
            // shows the new state.
            hit.gameObject.AddComponent<Button>().onClick.AddListener(() => { toggle(); Click(); Rebuild(); });
        }
        /// <summary>An optional facet: a framed box with a gold tick when on.</summary>
        void CheckOld(RectTransform parent, string label, bool on, Vector2 pos, System.Action toggle)
        {
            // This variant uses a sliced frame sprite in place of the outlined dark box and
            // brightens the frame tint when on. Its label and hit strip are laid out like Check's.
            var box = Img(parent, _frame, Color.white, new Vector2(22, 22));
            box.type = Image.Type.Sliced; box.pixelsPerUnitMultiplier = 3f;
            Pos(box.rectTransform, pos);
            if (on)
            {
                Img(box.rectTransform, null, new Color(1f, 0.85f, 0.3f), new Vector2(16, 16)).raycastTarget = false;
                box.color = new Color(1f, 0.95f, 0.7f);
            }
            Label(parent, label, _body, 17, on ? Foam : Muted, pos + new Vector2(110f, 0), 186, TextAnchor.MiddleLeft);
            var hit = Img(parent, null, new Color(0, 0, 0, 0.001f), new Vector2(214, 26));
            Pos(hit.rectTransform, pos + new Vector2(94f, 0)); hit.raycastTarget = true;
            hit.gameObject.AddComponent<Button>().onClick.AddListener(() => { toggle(); Click(); Rebuild(); });
        }
        /// <summary>A currency chip that filters: on = framed and bright.</summary>
        void CurToggle(RectTransform parent, string icon, string label, bool on, Vector2 pos, Action toggle)
        {
            var chip = Img(parent, null, Color.white, new Vector2(100, 32));
            chip.raycastTarget = true; Pos(chip.rectTransform, pos);
            var b = chip.gameObject.AddComponent<Button>();
            // The Primary style marks the active state. An inactive chip also dims its icon to 45
            // % alpha and greys its label.
            UiStyle.Button(chip, on ? UiStyle.Kind.Primary : UiStyle.Kind.Normal, 10);
            var em = Img(chip.rectTransform, Econ(icon), on ? Color.white : new Color(1, 1, 1, 0.45f), new Vector2(26, 26));
            Pos(em.rectTransform, new Vector2(-30, 0));
            Label(chip.rectTransform, label, _body, 15, on ? UiStyle.ButtonText : Muted, new Vector2(TokenGap, 0), 64, TextAnchor.MiddleCenter);
            b.onClick.AddListener(() => { toggle(); Click(); Rebuild(); });
            // The tooltip text is built from the label, lowercased in the sentence, for example
            // "Show goods priced in pearls."
            Tip(chip.rectTransform, "<b>" + label + "</b>\nShow goods priced in " + label.ToLowerInvariant() + ".");
        }
        /// <summary>Item Overview: every real good as a card with an Add button.</summary>
        void ShopOverview(List<ShopItem> items)
        {
            Label(_content, "Item Overview", _heading, 20, GoldHi, new Vector2(125, 254), 400);
            // ShopShown decides which items pass the current filters; sorting then works on this
            // copy and leaves the caller's list in its order.
            var shown = items.FindAll(ShopShown);
            if (_shopSort == 1)
                shown.Sort((x, z) => x.Cur == z.Cur ? x.UnitPrice(x.Packs[0]).CompareTo(z.UnitPrice(z.Packs[0])) : x.Cur.CompareTo(z.Cur));
            else if (_shopSort == 2)
                shown.Sort((x, z) => string.Compare(x.Name, z.Name, StringComparison.OrdinalIgnoreCase));
            else
                shown.Sort((x, z) => (x.Mounted > 0) != (z.Mounted > 0) ? (x.Mounted > 0 ? -1 : 1) : x.Order - z.Order);
            Scroll(_content, new Vector2(976, 548), new Vector2(125, -46), out var viewport);
            if (shown.Count == 0) Label(viewport, "Nothing matches these filters.", _italic, 20, Muted, new Vector2(0, -80), 900);
            for (int i = 0; i < shown.Count; i++)
                ShopCard(viewport, shown[i], new Vector2(6f + (i % 3) * 322f, -(6f + (i / 3) * 352f)), 314f, 344f);
            // (count + 2) / 3 is the row count rounded up: 7 cards give 3 rows and a height of 12
            // + 3 × 352 = 1068. With no cards the height falls back to 200.
            viewport.sizeDelta = new Vector2(960f, Mathf.Max(200f, 12f + ((shown.Count + 2) / 3) * 352f));
        }

        /// <summary>Plan your trip: this season's event ammunition, what may be running low in the hold, and recommendations for your ship.</summary>
        void ShopFeatured(ProfileData p, List<ShopItem> items)
        {
            // ByKey returns null for a key not in the list, and every caller skips null results.
            ShopItem ByKey(string key) => items.Find(x => x.Key == key);
            var lo = ShipLoadout.Local;
            var left = Panel(_content, new Vector2(560, 560), new Vector2(-295, ShipX));
            Label(left, "This season", _heading, 22, GoldHi, new Vector2(0, 256), 440);
            var cur = LootTables.SeasonAmmo(DateTime.UtcNow);
            // done drops repeated ammo keys so each event good is listed once.
            var done = new System.Collections.Generic.HashSet<string>();
            float wy = 192f;
            foreach (var k in cur)
            {
                if (!done.Add(k)) continue;
                var it = ByKey("g:" + k);
                // Rows are 78 apart starting at 192, and any row below 100 is skipped. That leaves
                // room for at most two event rows, at 192 and 114.
                if (it == null || wy < 100f) continue;
                FeatureRow(left, it, "Event ammunition: drops from event ships this season", wy);
                wy -= 78f;
            }
            // Low stock follows in the left column.
            Label(left, "Running low", _heading, 22, GoldHi, new Vector2(0, wy + 18), 440);
            wy -= 46f;
            var lowList = new List<ShopItem>();
            if (lo != null)
            {
                foreach (var it in items)
                {
                    // Goods with no Good, goods not sold, and unlimited goods are never counted as
                    // running low.
                    if (it.Good == null || !it.Sold || lo.IsUnlimited(it.Good.Index)) continue;
                    long have = lo.Count(it.Good.Index);
                    // Category 0 counts as low below 500 units, any other category below 3. An
                    // empty hold (0) is not listed; 420 of a category-0 good is.
                    long low = it.Good.Category == 0 ? 500L : 3L;
                    if (have > 0 && have < low) lowList.Add(it);
                }
            }
            // The scarcest goods come first. When lo is null the list is empty and the comparer is
            // never called.
            lowList.Sort((x, z) => lo.Count(x.Good.Index).CompareTo(lo.Count(z.Good.Index)));

            int lowShown = 0;
            foreach (var low in lowList)
            {
                // Rows stop at -230, which caps how many low-stock rows fit under the event rows.
                if (wy < -230f) break;
                FeatureRow(left, low, string.Format("{0:N0} left in the hold", lo.Count(low.Good.Index)), wy);
                wy -= 78f;
                lowShown++;
            }
            if (lowShown == 0) Label(left, "Nothing you use is running low.", _italic, 17, Muted, new Vector2(0, wy + 10), 440);

            // Right column: recommendations for your ship from current stock.
            var right = Panel(_content, new Vector2(560, 560), new Vector2(295, ShipX));
            Label(right, "Recommended for your ship", _heading, 22, GoldHi, new Vector2(0, 256), 440);
            var added = new List<(string key, string why)>();
            int sails = EconomyCatalog.SailsMounted(p);
            // With fewer than 4 sails mounted, one sail key is recommended; which one depends on
            // holding at least 1600 pearls. Three sails give the text "1 sail slot empty".
            if (sails < 4)
                added.Add(((p.pearls >= 1600 ? "s:bermuda" : "s:spirit"), $"{4 - sails} sail slot{(4 - sails == 1 ? "" : "s")} empty: sails make you faster"));
            var bat = lo != null ? lo.GetComponent<ShipCannonBattery>() : null;
            // Repair ammo is suggested only when the battery has repair guns and goods 86 and 87
            // together number under 100.
            if (bat != null && bat.RepairGuns > 0 && lo.Count(86) + lo.Count(87) < 100)
                added.Add(("g:repair_ammo", "Your repair cannons need Repair Ammunition"));
            var hull = lo != null ? lo.GetComponent<ShipHullHealth>() : null;
            // Agwe amulets are suggested only for a hull with a positive VpMax when neither amulet
            // is held.
            if (hull != null && hull.VpMax > 0f && lo.Count(LoadoutCatalog.IndexOf("ogoun_amulet")) + lo.Count(LoadoutCatalog.IndexOf("agwe_amulet")) == 0)
                added.Add(("g:agwe_amulet", "Your Hexwright's shield: amulets refill it in a fight"));
            // Open cannon slots are the profile's slot count minus its equipped cannons.
            int openSlots = EconomyCatalog.CannonSlots(p) - EconomyCatalog.Equipped(p);
            if (openSlots > 0)
            {
                CannonDef best = null;
                foreach (var d in EconomyCatalog.Cannons)
                    if (!d.NotSold && !d.Repair && d.Currency == Currency.Gold && d.Price * openSlots <= p.gold
                        && (best == null || d.Price > best.Price)) best = d;
                if (best != null)
                    added.Add(("c:" + best.Id, $"{openSlots} cannon slot{(openSlots == 1 ? "" : "s")} free: the best gold gun you can fill them with"));
            }
            // Plates are suggested only when the hold has neither super nor bronze plates.
            if (lo != null && lo.Count(LoadoutCatalog.IndexOf("super_plates")) + lo.Count(LoadoutCatalog.IndexOf("bronze_plates")) == 0)
                added.Add(("g:super_plates", "Armour plates: 10 % less damage while switched on"));
            if (lo != null)
            {
                bool anyElite = false;
                foreach (var it in items)
                    if (it.Good != null && it.Cat == 2 && lo.Count(it.Good.Index) > 0) { anyElite = true; break; }
                if (!anyElite) added.Add(("g:explosive", "Elite ammunition: big hits and double elite points"));
            }
            // The rocket is added last, after every conditional entry, and like the others it is
            // shown only if it is found and sold.
            added.Add(("g:thunder_rocket", "Skyfire: 575 damage when an NPC slips away"));
            float ry = 192f;
            int rightShown = 0;
            foreach (var (key, why) in added)
            {
                var it = ByKey(key);
                // Rows begin at 192 and step down 78, and any row below -250 is skipped, so at
                // most six recommendations are drawn.
                if (it == null || !it.Sold || ry < -250f) continue;
                FeatureRow(right, it, why, ry);
                ry -= 78f;
                rightShown++;
            }
        }
        void FeatureRow(RectTransform parent, ShopItem it, string why, float y)
        {
            var card = Img(parent, _slot, Color.white, new Vector2(456, 72));
            card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.6f;
            card.raycastTarget = true;
            Pos(card.rectTransform, new Vector2(0, y));
            var r = card.rectTransform;
            var em = Img(r, it.Icon, Color.white, new Vector2(58, 58));
            Pos(em.rectTransform, new Vector2(-190, 0));
            // Category 3 names are green; other names are gold for gold-priced goods and teal for
            // pearl-priced ones.
            var tint = it.Cat == 3 ? new Color(0.5f, 1f, 0.55f) : (it.Cur == Currency.Gold ? GoldHi : Teal);
            Label(r, it.Name, _heading, 18, tint, new Vector2(-40, 14), 240, TextAnchor.MiddleLeft);
            Label(r, why, _italic, 14, Muted, new Vector2(-40, -14), 250, TextAnchor.MiddleLeft).horizontalOverflow = HorizontalWrapMode.Wrap;
            // Copying the key into a local keeps it stable inside the button closure.
            string key = it.Key;
            Tip(r, "<b>" + it.Name + "</b>\n" + it.Desc);
            // An unsold good shows a note and gets no price or buy button.
            if (!it.Sold) { Label(r, "not sold", _italic, 15, Muted, new Vector2(170, 0), 120); return; }
            // One press adds the first pack size, multiplied by 4 for sails. A first pack of 1 on
            // a sail adds 4 units, priced through UnitPrice.
            long units = it.Packs[0] * (it.Sail != null ? 4 : 1);
            long price = it.UnitPrice(units);
            var coin = Img(r, Econ(it.Cur == Currency.Pearls ? "cur_pearl" : "cur_gold"), Color.white, new Vector2(20, 20));
            Pos(coin.rectTransform, new Vector2(128, 16));
            Label(r, $"{price:N0}", _heading, 15, Foam, new Vector2(186, 16), 100, TextAnchor.MiddleLeft);
            var addBtn = Btn(r, $"Add {units:N0}", new Vector2(110, 30), new Vector2(170, -16), () => AddToCart(key, units, it.Name), false, 14);
            Tip(addBtn.transform as RectTransform, $"<b>{it.Name}</b>\n{units:N0} for {price:N0}");
            Tint(addBtn, ActBlue);
        }
        // ---------------------------------------------------------------- Ships

        /// <summary>The Ships view: every ship design as a card, filtered and sorted like the item overview.</summary>
        void ShipsOverview(ProfileData p)
        {
            Label(_content, "Ships", _heading, 20, GoldHi, new Vector2(125, 254), 400);
            var list = new List<DesignDef>();
            foreach (var d in DesignCatalog.All)
            {
                // Admin designs are listed only for an admin.
                if (d.Kind == DesignKind.Admin && !AdminPanel.IAmAdmin()) continue;
                // Ship names are matched as a case-insensitive substring of the search text.
                if (!string.IsNullOrEmpty(_shopSearch)
                    && d.Name.IndexOf(_shopSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool owned = DesignCatalog.Owned(p, d.Id);
                if (_fOwned && !owned) continue;
                // Only Named designs with a positive price count as on sale; every other design
                // falls under Not sold.
                bool sale = d.Kind == DesignKind.Named && d.Price > 0;
                if (_fSale && !sale) continue;
                if (_fNotSold && sale) continue;
                // Free designs skip the currency filter; priced ones need their currency chip
                // switched on.
                if (d.Price > 0 && (d.Currency == Currency.Gold ? !_fGold : !_fPearls)) continue;
                list.Add(d);
            }
            if (_shopSort == 1) list.Sort((x, z) => x.Price.CompareTo(z.Price));
            else if (_shopSort == 2) list.Sort((x, z) => string.Compare(x.Name, z.Name, StringComparison.OrdinalIgnoreCase));
            else list.Sort((x, z) => x.Kind != z.Kind ? x.Kind.CompareTo(z.Kind) : x.EliteLevel.CompareTo(z.EliteLevel));
            Scroll(_content, new Vector2(976, 548), new Vector2(125, -46), out var viewport);
            if (list.Count == 0) Label(viewport, "No ships match these filters.", _italic, 20, Muted, new Vector2(0, -80), 900);
            for (int i = 0; i < list.Count; i++)
                ShipCard(viewport, list[i], p, new Vector2(6f + (i % 3) * 322f, -(6f + (i / 3) * 352f)), 314f, 344f);
            // The viewport height follows the same three-per-row formula as the item overview.
            viewport.sizeDelta = new Vector2(960f, Mathf.Max(200f, 12f + ((list.Count + 2) / 3) * 352f));
        }
    }
}
