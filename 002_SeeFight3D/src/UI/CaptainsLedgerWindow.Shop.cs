/*
 * Builds the shop screens: ship design cards, item cards with an amount picker, the cart page with
 * its gold and pearl bill, and the larger detail cards for sails and goods. Item cards keep the
 * picked amount per item key in _shopAmt, and "Add to cart" merges that amount into _cart, a list
 * of (Key, Amount) pairs. ShopCart reads _cart back against the shop item list, totals each
 * currency and starts the CheckOut coroutine. CheckOut sends the orders in chunks and then clears
 * the cart. Most click handlers change state and then call Rebuild, so each card is laid out again
 * from that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using SeeFight3D.Combat;
using ItemCategory = SeeFight3D.Combat.LoadoutCategory;
using SeeFight3D.Net.Profiles;
using Profile = SeeFight3D.Net.Profiles.CaptainProfile;

namespace SeeFight3D.UI
{
    /// <summary>The shop: ship design cards, item cards with amounts, the cart with its bill,
    /// and the detail cards for sails and goods.</summary>
    public sealed partial class CaptainsLedgerWindow
    {
        // ---------- ships ----------

        void ShipCard(RectTransform list, DesignDef d, ProfileData p, Vector2 corner, float w, float h)
        {
            // Lays out a design card from top to bottom: a stage with glow, art and an owned
            // badge, then name and stats, then exactly one closing block. Owned is checked before
            // Event, Admin and the unlock test, so an owned event design shows the sail button
            // rather than "never sold".
            var card = Img(list, _slot, Color.white, new Vector2(w, h));
            card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.6f; Corner(card.rectTransform, corner);

            var c = card.rectTransform;
            var stage = Img(c, null, new Color(0.04f, 0.06f, 0.08f, 0.92f), new Vector2(w - 18f, 178f));
            Pos(stage.rectTransform, new Vector2(0, 72f));
            // Event designs glow Purple, Admin designs Spectral and all others Teal; the same
            // colour is reused for the name label below.
            var glowC = d.Kind == DesignKind.Event ? Purple : d.Kind == DesignKind.Admin ? Spectral : Teal;
            Img(stage.rectTransform, _glow, new Color(glowC.r, glowC.g, glowC.b, 0.3f),
                new Vector2(280f, 200f)).raycastTarget = false;
            var art = Img(stage.rectTransform, DesignSprite(d.Id), Color.white, new Vector2(w - 30f, 170f));
            art.preserveAspect = true;
            art.raycastTarget = false;

            bool owned = DesignCatalog.Owned(p, d.Id);
            bool sailing = p.activeDesign == d.Id;
            bool unlocked = DesignCatalog.Unlocked(p, d);
            if (owned)
            {
                // The badge is 96 wide for "SAILING" and 76 wide for "OWNED", so each word fits.
                var badge = Img(stage.rectTransform, null, new Color(0.12f, 0.45f, 0.38f, 0.95f),
                    new Vector2(sailing ? 96f : 76f, 24f));
                // Puts the badge's left edge 6 units inside the stage's left edge: half the stage
                // width is subtracted, then half the badge width plus 6 is added (96/2+6 = 54,
                // 76/2+6 = 44).
                Pos(badge.rectTransform, new Vector2(-(w - 18f) / 2f + (sailing ? 54 : 44), 72f));
                Label(badge.rectTransform, sailing ? "SAILING" : "OWNED", _heading, 13,
                    new Color(0.85f, 1f, 0.92f), Vector2.zero, 96f, TextAnchor.MiddleCenter);
            }
            Tip(stage.rectTransform, DesignTip(d, p));

            Label(c, d.Name, _heading, d.Name.Length > 24 ? 17 : 20, glowC,
                new Vector2(0, -32f), w - 20f, TextAnchor.MiddleCenter);
            // Uses the higher of the captain's elite level and the design's own level, so a
            // captain at level 2 looking at a level 5 design sees DamageBonus(5).
            float bonus = d.DamageBonus(Math.Max(p.eliteLevel, d.EliteLevel));
            // A set HullTotal wins over Hp, and Hp is shown as a "+" gain. The damage part is
            // added only when the bonus is above zero. For example, HullTotal 0, Hp 1500 and bonus
            // 0.125 give "Hull +1,500  ·  damage +12.5%"; if both parts are empty, "Base design"
            // is shown.
            string stats = (d.HullTotal > 0f ? string.Format("Hull {0:N0}", d.HullTotal)
                            : d.Hp > 0f ? string.Format("Hull +{0:N0}", d.Hp) : "")
                           + (bonus > 0f ? string.Format("  ·  damage +{0:0.#}%", bonus * 100f) : "");
            Label(c, string.IsNullOrEmpty(stats) ? "Base design" : stats, _body, 16, Foam,
                new Vector2(0, -60f), w - 20f, TextAnchor.MiddleCenter);

            // The click handlers below capture this id string.
            string id = d.Id;
            if (owned)
            {
                if (sailing)
                {
                    Label(c, "Sailing now", _italic, 17, Good, new Vector2(0, -116f), w - 20f, TextAnchor.MiddleCenter);
                    return;
                }
                // The equip request always names one unit and passes 0 as its third argument.
                Btn(c, "Sail this design", new Vector2(220f, 40f), new Vector2(0, -116f),
                    () => Order(Profile.ShopOp.EquipDesign, id, 0, 1), fontSize: 16);
                return;
            }
            if (d.Kind == DesignKind.Event)
            {
                Label(c, "Won in events, never sold", _italic, 16, Muted, new Vector2(0, -100f), w - 20f, TextAnchor.MiddleCenter);
                return;
            }
            if (d.Kind == DesignKind.Admin)
            {
                Label(c, "Admin fleet", _italic, 16, Muted, new Vector2(0, -100f), w - 20f, TextAnchor.MiddleCenter);
                return;
            }
            if (!unlocked)
            {
                Label(c, string.Format("Unlocks at elite level {0}", d.EliteLevel), _italic, 16,
                    new Color(0.95f, 0.82f, 0.5f), new Vector2(0, -100f), w - 20f, TextAnchor.MiddleCenter);
                return;
            }

            // Only Pearls gets the pearl icon; every other currency shows the gold icon.
            Pos(Img(c, Econ(d.Currency == Currency.Pearls ? "cur_pearl" : "cur_gold"), Color.white,
                new Vector2(24f, 24f)).rectTransform, new Vector2(-46f, -88f));
            // A price of 0 reads "free" and the button reads "Take", but it sends the same
            // BuyDesign order.
            Label(c, d.Price > 0 ? string.Format("{0:N0}", d.Price) : "free", _heading, 19, Foam,
                new Vector2(52f, -88f), 160f, TextAnchor.MiddleLeft);
            Tint(Btn(c, d.Price > 0 ? "Buy" : "Take", new Vector2(160f, 38f), new Vector2(0, -130f),
                () => Order(Profile.ShopOp.BuyDesign, id, 0, 1), fontSize: 16), ActBlue);
        }

        /// <summary>
        /// The largest amount one item may be picked at: 1000 for cannons and sails, 1,000,000 for
        /// ammunition and 10,000 for other goods. Cannon and Sail are tested first; only when both
        /// are null is Good read.
        /// </summary>
        static long MaxUnits(ShopItem it) =>
            it.Cannon != null || it.Sail != null ? 1000 : it.Good.Category == ItemCategory.Ammunition ? 1000000 : 10000;

        /// <summary>
        /// A stored amount is clamped to the range 1..MaxUnits: a stored 0 becomes 1, and a stored
        /// 2,000 cannons becomes 1000. An item with no stored amount starts at its first pack size.
        /// </summary>
        long AmountOf(ShopItem it) =>
            _shopAmt.TryGetValue(it.Key, out var a) ? Math.Max(1L, Math.Min(a, MaxUnits(it))) : it.Packs[0];

        /// <summary>A click box where the captain TYPES any amount (1 to <paramref name="max"/>);
        /// the typed value is clamped on commit. <paramref name="set"/> stores it.</summary>
        void AmountField(RectTransform parent, long value, Vector2 pos, float width, long max,
            System.Action<long> set)
        {
            // The box is styled as a button and carries the InputField itself, so clicking
            // anywhere on it starts editing.
            var box = Img(parent, null, Color.white, new Vector2(width, 34f));
            UiStyle.Button(box, UiStyle.Kind.Normal, 8f);
            box.raycastTarget = true;
            Pos(box.rectTransform, pos);
            var hit = Txt(box.rectTransform, "", _heading, 18, Foam, TextAnchor.MiddleCenter, new Vector2(width - 10f, 30f));
            // Rich text is off, so the typed text is shown exactly as entered.
            hit.supportRichText = false;                       // amounts may contain '<' / '>'
            var field = box.gameObject.AddComponent<InputField>();
            field.textComponent = hit;
            // IntegerNumber allows digits and a leading minus sign; the 7-character limit caps
            // typing at 9,999,999 before the max clamp applies.
            field.contentType = InputField.ContentType.IntegerNumber;
            field.characterLimit = 7;
            field.text = value.ToString();
            field.onEndEdit.AddListener(t => {
                // Empty, unparsable, zero or negative text never reaches set. Rebuild still runs,
                // so the box shows the previous amount again.
                if (long.TryParse(t, out var n) && n > 0) set(Math.Min(n, max));
                Rebuild();                                     // re-render with the clamped value
            });
            Tip(box.rectTransform, string.Format("<b>Type any amount</b>\n1 to {0:N0}", max));
        }

        /// <summary>
        /// Lays out an item card. Its stage is a button that opens the detail view. Sold items get
        /// a price line, an amount picker and an "Add to cart" button; unsold items show where the
        /// item comes from instead.
        /// </summary>
        void ShopCard(RectTransform list, ShopItem it, Vector2 corner, float w, float h)
        {
            var card = Img(list, _slot, Color.white, new Vector2(w, h));
            card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.6f; Corner(card.rectTransform, corner);

            var c = card.rectTransform;
            var stage = Img(c, null, new Color(0.04f, 0.06f, 0.08f, 0.92f), new Vector2(w - 18f, 178f));
            Pos(stage.rectTransform, new Vector2(0, 72f));
            // Because the stage takes raycasts, clicks on the art or glow above it still reach the
            // detail button.
            stage.raycastTarget = true;     // whatever stands between can still open the detail
            // Cat 3 items glow green, gold-priced items GoldHi, and everything else Teal.
            var glowC = it.Cat == 3 ? new Color(0.5f, 1f, 0.55f) : it.Cur == Currency.Gold ? GoldHi : Teal;
            Img(stage.rectTransform, _glow, new Color(glowC.r, glowC.g, glowC.b, 0.35f),
                new Vector2(280f, 200f)).raycastTarget = false;
            Img(stage.rectTransform, it.Icon, Color.white, new Vector2(160f, 160f)).raycastTarget = false;

            if (it.Mounted > 0 || it.Owned > 0)
            {
                var badge = Img(stage.rectTransform, null, new Color(0.12f, 0.45f, 0.38f, 0.95f),
                    new Vector2(it.Mounted > 0 ? 112f : 96f, 24f));
                // Same left-edge rule as the ship badge: 112/2+6 = 62 for the mounted badge and
                // 96/2+6 = 54 for the owned badge.
                Pos(badge.rectTransform, new Vector2(-(w - 18f) / 2f + (it.Mounted > 0 ? 62 : 54), 72f));
                // A mounted count takes precedence over the owned count; sails read "HOISTED" and
                // everything else reads "MOUNTED".
                Label(badge.rectTransform, it.Mounted > 0
                        ? string.Format("{0} {1}", it.Mounted, it.Sail != null ? "HOISTED" : "MOUNTED")
                        : "OWNED " + Short(it.Owned),
                    _heading, 13, new Color(0.85f, 1f, 0.92f), Vector2.zero, 112f, TextAnchor.MiddleCenter);
            }

            string key = it.Key;
            stage.gameObject.AddComponent<Button>().onClick.AddListener(() => {
                // Stores the key in both the detail and the selection state before rebuilding.
                _shopDetail = key; _shopSel = key;
                Click(); Rebuild();
            });
            Hover(stage.rectTransform, 1.03f);
            Tip(stage.rectTransform, "<b>" + it.Name + "</b>\n" + it.Desc);

            var name = Label(c, it.Name, _heading, it.Name.Length > 24 ? 17 : 20, glowC,
                new Vector2(0, -32f), w - 20f);
            // Read once per build; the arrow buttons and "Add to cart" use this captured value
            // until the next Rebuild.
            long units = AmountOf(it);

            if (!it.Sold)
            {
                Label(c, "not sold", _italic, 17, Muted, new Vector2(0, -60f), w - 20f);
                // The source text comes from the cannon if there is one, otherwise from the good;
                // an empty source falls back to "events and chests".
                var src = it.Cannon != null ? it.Cannon.Source : it.Good.Source;
                Label(c, string.IsNullOrEmpty(src) ? "events and chests" : src, _italic, 15, Muted,
                    new Vector2(0, -88f), w - 30f).horizontalOverflow = HorizontalWrapMode.Wrap;
                return;
            }

            // What it costs for what amount is picked
            Pos(Img(c, Econ(it.Cur == Currency.Pearls ? "cur_pearl" : "cur_gold"), Color.white,
                new Vector2(24f, 24f)).rectTransform, new Vector2(-46f, -60f));
            // UnitPrice is given the whole picked amount, and the label shows the result next to
            // that amount, for example "4,000  for 100".
            Label(c, $"{it.UnitPrice(units):N0}  for {units:N0}", _heading, 19, Foam,
                new Vector2(70f, -60f), 220f, TextAnchor.MiddleLeft);

            // Amount picked in a box or with the side arrows
            long max = MaxUnits(it);
            Label(c, "Amount", _body, 16, Muted, new Vector2(-120f, -94f), 70f, TextAnchor.MiddleRight);
            // A typed amount is stored under the item key and clamped to MaxUnits by AmountField.
            AmountField(c, units, new Vector2(10f, -94f), 110f, max, n => _shopAmt[it.Key] = n);
            Btn(c, "<", new Vector2(30f, 30f), new Vector2(-70f, -94f), () => {
                // Steps down to the last pack below the current amount, and wraps to the last pack
                // when none is lower. With packs {1, 10, 100}, 10 goes to 1 and 1 wraps to 100.
                _shopAmt[it.Key] = it.Packs.Where(p => p < units).DefaultIfEmpty(it.Packs[it.Packs.Length - 1]).Last();
                Click(); Rebuild();
            }, fontSize: 15);
            Btn(c, ">", new Vector2(30f, 30f), new Vector2(88f, -94f), () => {
                // Steps up to the first pack above the current amount, and wraps to the first pack
                // when none is higher. With packs {1, 10, 100}, a typed 50 goes to 100 and 100
                // wraps to 1.
                _shopAmt[it.Key] = it.Packs.Where(p => p > units).DefaultIfEmpty(it.Packs[0]).First();
                Click(); Rebuild();
            }, fontSize: 15);

            // Adds this purchase to the shopping cart (the "Item overview" shopping list).
            Tint(Btn(c, "Add to cart", new Vector2(240f, 36f), new Vector2(0, -134f), () => AddToCart(it.Key, units, it.Name), fontSize: 16), ActBlue);
        }

        /// <summary>Adds an item to the shopping cart at the picked amount, or raises the amount of
        /// the line already there. The captain then checks everything out at once from the cart page.</summary>
        void AddToCart(string key, long units, string name)
        {
            // Keys stay unique in the cart: a repeat add sums onto the existing line instead of
            // adding a second one.
            int existing = _cart.FindIndex(c => c.Key == key);
            if (existing >= 0) _cart[existing] = (key, _cart[existing].Amount + units);
            else _cart.Add((key, units));
            Status(string.Format("Added {0:N0} × {1} to the cart", units, name), Good, 2.5f);
            // Records which tab the add came from and when, using unscaled time so a paused
            // timescale does not affect it.
            _orderTab = _tab; _orderAt = Time.unscaledTime;
            Click(); Rebuild();
        }

        /// <summary>The shop cart page: the shopping list the Item overview builds. It lists every good
        /// and ship with its amount and price, totals gold and pearls, and buys it all at once.</summary>
        void ShopCart(List<ShopItem> items)
        {
            // Draws the cart page: one row per cart line, looked up by key in items, then a bill
            // panel that compares the gold and pearl totals with the purse.
            Label(_content, "Cart", _heading, 20, GoldHi, new Vector2(0f, 254f), 400f);
            var list = Panel(_content, new Vector2(976f, 548f), new Vector2(0f, -46f));
            if (_cart.Count == 0)
            {
                // With an empty cart, only this message and a button that sets _shopView back to 0
                // are drawn.
                Label(list, "The cart is empty: add goods from the Item Overview.", _italic, 20, Muted,
                    new Vector2(0f, 60f), 800f);
                Btn(list, "Back to the shop", new Vector2(220f, 44f), new Vector2(0f, -10f), () => {
                    _shopView = 0; Click(); Rebuild();
                }, fontSize: 17);
                return;
            }

            // What is in the cart so far: each line has its own + and - amount buttons
            Label(list, "Item", _heading, 17, GoldHi, new Vector2(-300f, 244f), 300f, TextAnchor.MiddleLeft);
            Label(list, "Amount", _heading, 17, GoldHi, new Vector2(-71f, 244f), 160f, TextAnchor.MiddleCenter);
            Label(list, "Price", _heading, 17, GoldHi, new Vector2(80f, 244f), 160f, TextAnchor.MiddleCenter);
            // Rows are placed in the scroll content 76 units apart, starting 4 from the top.
            Scroll(list, new Vector2(620f, 440f), new Vector2(-170f, -6f), out var lines);
            long gold = 0, pearls = 0;
            float yy = 4f;
            for (int i = 0; i < _cart.Count; i++)
            {
                // Each cart line is resolved against the current shop items by key before it is
                // priced or drawn.
                var (key, amt) = _cart[i];
                var it = items.Find(x => x.Key == key);
                // A skipped line stays in _cart but adds nothing to the totals. The buttons still
                // use the real _cart index i, so the rows after it act on the right lines.
                if (it == null || !it.Sold) continue;            // not a shop item (can't be, defensive)
                long line = it.UnitPrice(amt);
                // Any currency other than Gold is added to the pearl total.
                if (it.Cur == Currency.Gold) gold += line; else pearls += line;
                var row = Img(lines, _slot, Color.white, new Vector2(600f, 70f));
                row.type = Image.Type.Sliced; row.pixelsPerUnitMultiplier = 1.6f;
                Corner(row.rectTransform, new Vector2(6, -yy));
                var c = row.rectTransform;
                Pos(Img(c, it.Icon, Color.white, new Vector2(54f, 54f)).rectTransform, new Vector2(-262f, 0));
                Label(c, it.Name, _heading, 17, Foam, new Vector2(-120f, 0), 220f, TextAnchor.MiddleLeft);
                // idx copies i so that each button keeps its own row index. Plus and minus move by
                // the first pack size; with step 10, amount 5 minus 10 removes the line.
                int idx = i, step = it.Packs[0];
                Btn(c, "-", new Vector2(30f, 30f), new Vector2(40f, 0), () => {
                    var (k2, a2) = _cart[idx];
                    long na = a2 - step;
                    if (na <= 0) _cart.RemoveAt(idx); else _cart[idx] = (k2, na);
                    Click(); Rebuild();
                }, fontSize: 16);
                // Every handler on this row ends by calling Rebuild, so the rows and their
                // captured indexes are made again after each change.
                AmountField(c, amt, new Vector2(98f, 0), 80f, MaxUnits(it), n => _cart[idx] = (key, n));
                Btn(c, "+", new Vector2(30f, 30f), new Vector2(156f, 0), () => {
                    var (k2, a2) = _cart[idx];
                    _cart[idx] = (k2, a2 + step);
                    Click(); Rebuild();
                }, fontSize: 16);
                // Price is the number only, with no unit word
                Pos(Img(c, Econ(it.Cur == Currency.Pearls ? "cur_pearl" : "cur_gold"), Color.white,
                    new Vector2(20f, 20f)).rectTransform, new Vector2(196f, 0));
                Label(c, line.ToString("N0"), _heading, 16, Foam,
                    new Vector2(240f, 0), 80f, TextAnchor.MiddleLeft);
                Btn(c, "x", new Vector2(30f, 30f), new Vector2(280f, 0), () => {
                    _cart.RemoveAt(idx); Click(); Rebuild();
                }, fontSize: 15);
                yy += 76f;
            }
            // The content is at least 430 tall: three lines end at yy = 4 + 3×76 = 232, which
            // gives 430, and eight lines give 612.
            lines.sizeDelta = new Vector2(610f, Mathf.Max(yy, 430f));

            // The bill against the purse
            var bill = Panel(list, new Vector2(320f, 440f), new Vector2(320f, -6f));
            Label(bill, "Total", _heading, 24, GoldHi, new Vector2(0, 190f), 300f);
            BillLine(bill, "cur_gold", "Gold", gold, _snap.gold, 120f);
            BillLine(bill, "cur_pearl", "Pearls", pearls, _snap.pearls, 20f);
            // This flag only picks the button colour; the click handler checks the purse again
            // itself.
            bool pay = gold <= _snap.gold && pearls <= _snap.pearls && !_checkingOut;
            Tint(Btn(bill, _checkingOut ? "Buying..." : "Buy now", new Vector2(260f, 56f), new Vector2(0, -130f), () => {
                if (gold > _snap.gold || pearls > _snap.pearls)
                { Status("Not enough in the purse for this cart", Bad, 3f); _shake = 0.35f; return; }
                // While a checkout is running, further clicks do not start a second coroutine.
                if (!_checkingOut) StartCoroutine(CheckOut(items));
            }, fontSize: 22), pay ? ActGreen : ActRed);
            Btn(bill, "Empty the cart", new Vector2(200f, 36f), new Vector2(0, -192f), () => {
                _cart.Clear(); Click(); Rebuild();
            }, fontSize: 15);
        }

        /// <summary>
        /// Draws one bill row: the cost turns Bad when it exceeds the purse, and the "after" figure
        /// is purse minus cost, so a purse of 500 against a cost of 800 shows -300.
        /// </summary>
        void BillLine(RectTransform bill, string icon, string label, long cost, long purse, float y)
        {
            Pos(Img(bill, Econ(icon), Color.white, new Vector2(28f, 28f)).rectTransform, new Vector2(-128f, y));
            Label(bill, label, _heading, 19, Foam, new Vector2(-60f, y), 100f, TextAnchor.MiddleLeft);
            Label(bill, cost.ToString("N0"), _heading, 20, cost > purse ? Bad : Foam,
                new Vector2(80f, y), 140f, TextAnchor.MiddleRight);
            Label(bill, string.Format("in purse {0:N0}  ·  after {1:N0}", purse, purse - cost), _body, 15,
                cost > purse ? Bad : Muted, new Vector2(0f, y - 30f), 300f);
        }

        /// <summary>Buys every cart line as separate orders: ammo in chunks of up to a million shots,
        /// cannons, sails and other goods in chunks of up to 1000, a quarter second apart. Then the
        /// cart is emptied and the shop shown again.</summary>
        IEnumerator CheckOut(List<ShopItem> items)
        {
            // Set first so that a rebuilt Buy button reads "Buying..." and ignores clicks until
            // the run ends.
            _checkingOut = true;
            // Iterates over a copy, so changes to _cart during the waits do not break the foreach.
            var list = new List<(string Key, long Amount)>(_cart);
            foreach (var (key, total) in list)
            {
                var it = items.Find(x => x.Key == key);
                if (it == null || !it.Sold) continue;
                long left = total;
                // Splits each line into orders of at most 1,000,000 shots for ammunition and 1000
                // for other items. For example, 2,500,000 shots go out as 1,000,000, 1,000,000 and
                // 500,000, and 2,500 cannons as 1000, 1000 and 500. The int cast is within range
                // because every chunk is at most 1,000,000.
                while (left > 0)
                {
                    if (it.Cannon != null)
                    { int n = (int)Math.Min(left, 1000); Order(Profile.ShopOp.BuyCannon, it.Cannon.Id, 0, n); left -= n; }
                    else if (it.Sail != null)
                    { int n = (int)Math.Min(left, 1000); Order(Profile.ShopOp.BuySail, it.Sail.Id, 0, n); left -= n; }
                    else if (it.Good.Category == ItemCategory.Ammunition)
                    { int n = (int)Math.Min(left, 1000000); Order(Profile.ShopOp.BuyAmmoShots, it.Good.Id, 0, n); left -= n; }
                    else
                    { int n = (int)Math.Min(left, 1000); Order(Profile.ShopOp.BuyItem, it.Good.Id, 0, n); left -= n; }
                    // Every order, including the last, is followed by a quarter-second real-time
                    // wait that does not depend on the timescale.
                    yield return new WaitForSecondsRealtime(0.25f);
                }
            }
            // Once every chunk has been sent, the cart is emptied, the flag is released and view 0
            // is shown again.
            _cart.Clear();
            _checkingOut = false;
            _shopView = 0;
            Rebuild();
        }

        /// <summary>
        /// Ammunition is priced per 100 shots and everything else per piece; a price of 0 or less
        /// reads "not sold".
        /// </summary>
        static string PriceText(LoadoutEntry e) =>
            e.Category == ItemCategory.Ammunition
                ? e.PricePer100 > 0 ? string.Format("{0:N0} / 100", e.PricePer100) : "not sold"
                : e.PriceEach > 0 ? string.Format("{0:N0} each", e.PriceEach) : "not sold";

        /// <summary>
        /// Draws the sail detail card: art, description, speed, owned and hoisted counts, and a
        /// button that adds a set of four sails.
        /// </summary>
        void SailCard(ShopItem it, Vector2 at)
        {
            var sd = it.Sail;
            var card = Panel(_content, new Vector2(446f, 630f), at);
            Pos(Img(card, _glow, new Color(1f, 0.9f, 0.7f, 0.3f), new Vector2(380f, 260f)).rectTransform, new Vector2(0, 210f));
            Pos(Img(card, it.Icon, Color.white, new Vector2(170f, 170f)).rectTransform, new Vector2(0, 216f));
            Label(card, sd.Name, _heading, 30, sd.Currency == Currency.Pearls ? Teal : GoldHi,
                new Vector2(0, 110f), 430f, TextAnchor.MiddleCenter);
            Label(card, sd.Description, _italic, 17, Foam, new Vector2(0, 66f), 400f, TextAnchor.MiddleCenter)
                .horizontalOverflow = HorizontalWrapMode.Wrap;
            // The slot count is the literal 4, matching the four sails the button below adds.
            Label(card, string.Format("Speed +{0} a sail  ·  {1} sail slots", sd.Speed, 4),
                _heading, 18, Foam, new Vector2(0, 10f), 430f, TextAnchor.MiddleCenter);
            Label(card, string.Format("Owned {0}  ·  hoisted {1}", it.Owned, it.Mounted), _heading, 19,
                it.Owned > 0 ? Good : Muted, new Vector2(0, -30f), 430f, TextAnchor.MiddleCenter);
            var how = Label(card, "Sunk ships lose their sails; a Sailmaker in the crew mends them. Hoist sails in Ship Equipment › Sails.",
                _italic, 16, Muted, new Vector2(0, -80f), 400f, TextAnchor.MiddleCenter);
            how.horizontalOverflow = HorizontalWrapMode.Wrap;
            how.rectTransform.sizeDelta = new Vector2(400f, 60f);
            string key = it.Key;
            // Adds a four-sail set to the cart like everything else in the shop
            Tint(Btn(card, string.Format("Add 4 to cart  ·  {0:N0} {1}", sd.Price * 4, Cur(sd.Currency)),
                new Vector2(320f, 48f), new Vector2(0, -190f), () => {
                    // _shopDetail is cleared first, so the Rebuild inside AddToCart runs with no
                    // detail key set.
                    _shopDetail = null; AddToCart(key, 4, sd.Name);
                }, fontSize: 17), ActBlue);
        }

        /// <summary>
        /// Draws the goods detail card. ship and inv are the counts shown as in the hold and
        /// ashore.
        /// </summary>
        void GoodsCard(LoadoutEntry e, long ship, long inv, Vector2 at)
        {
            bool pearls = e.PriceCurrency == Currency.Pearls;
            var card = Panel(_content, new Vector2(446f, 630f), at);
            // Repair ammunition glows green, then pearl goods teal, then everything else gold; the
            // name colour follows the same order.
            Pos(Img(card, _glow, e.RepairAmmo > 0 ? new Color(0.5f, 1f, 0.55f, 0.3f) : pearls
                ? new Color(0.4f, 0.9f, 1f, 0.3f) : new Color(1f, 0.8f, 0.4f, 0.3f),
                new Vector2(380f, 260f)).rectTransform, new Vector2(0, 210f));
            // If Econ returns null for this icon, Bar is tried with the same name.
            Pos(Img(card, Econ(e.Icon) ?? Bar(e.Icon), Color.white, new Vector2(170f, 170f)).rectTransform, new Vector2(0, 216f));
            Label(card, e.Name, _heading, e.Name.Length > 26 ? 24 : 30, e.RepairAmmo > 0 ? Good : pearls ? Teal : GoldHi,
                new Vector2(0, 110f), 430f, TextAnchor.MiddleCenter);
            var def = Label(card, e.Description, _italic, 17, Foam, new Vector2(0, 62f), 400f, TextAnchor.MiddleCenter);
            def.horizontalOverflow = HorizontalWrapMode.Wrap;
            def.rectTransform.sizeDelta = new Vector2(400f, 76f);

            // Chooses one facts line in this order: repair ammo, then ammunition damage, then
            // cooldown with an optional duration. For example, Cooldown 30 and Duration 10 give
            // "Cooldown 30 s  ·  lasts 10 s"; anything else gets an empty line.
            string facts = e.RepairAmmo > 0
                ? string.Format("Repair cannons only  ·  hull mended x{0:0.#} per ball", e.RepairAmmo)
                : e.Category == ItemCategory.Ammunition
                    ? string.Format("Damage {0:0} per ball", e.Damage) + (e.Elite ? "  ·  elite points +100 %" : "")
                    : e.Cooldown > 0
                        ? string.Format("Cooldown {0:0} s", e.Cooldown) + (e.Duration > 0 ? string.Format("  ·  lasts {0:0} s", e.Duration) : "")
                        : "";
            Label(card, facts, _heading, 18, Foam, new Vector2(0, -2f), 430f, TextAnchor.MiddleCenter);
            Label(card, string.Format("In the hold  {0:N0}     Ashore  {1:N0}", ship, inv), _heading, 19,
                ship > 0 ? Good : Muted, new Vector2(0, -40f), 430f, TextAnchor.MiddleCenter);

            // Items not for sale show where they come from and return before the price and buy
            // controls are drawn.
            if (!ForSale(e))
            {
                // A set Source wins, then "rare drops" for rare items, then "events and chests";
                // the result is passed through L10n.T before it is formatted.
                var got = !string.IsNullOrEmpty(e.Source) ? e.Source
                          : e.Rare ? "rare drops" : "events and chests";
                Label(card, L10n.F("Not sold in the shop: it comes from {0}.", L10n.T(got)), _italic, 18,
                    Muted, new Vector2(0, -200f), 420f, TextAnchor.MiddleCenter).horizontalOverflow = HorizontalWrapMode.Wrap;
                return;
            }

            // Same per-100 and per-piece rule as PriceText, but this line also names the currency.
            Label(card, e.Category == ItemCategory.Ammunition
                ? $"{e.PricePer100:N0} {Cur(e.PriceCurrency)} per 100 shots"
                : $"{e.PriceEach:N0} {Cur(e.PriceCurrency)} each", _heading, 18, GoldHi,
                new Vector2(0, -90f), 430f, TextAnchor.MiddleCenter);

            // Price, then the amount, then the buy button, stacked in that order
            BuyAmountBar(card, new Vector2(0, -160f));
            // Ammunition gets its own buy button; every other category uses ItemBuyButton. Both
            // sit at the same place below the amount bar.
            if (e.Category == ItemCategory.Ammunition)
                AmmoBuyButton(card, e, e.Id, new Vector2(0, -232f), 300f);
            else ItemBuyButton(card, e, e.Id, new Vector2(0, -232f), 300f);
        }
    }
}
