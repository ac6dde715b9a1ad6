/*
 * Builds the shop and storage pages of the captain's ledger window: foundry rows and detail cards
 * for cannons, deck purchase cards, the two-column hold and ashore lists, and the buy controls for
 * items and ammunition. The builders read a profile snapshot, create widgets through the window's
 * helpers, and wire clicks to one of two outcomes. Some clicks change window state such as
 * _shopSel, _selectedCannon, _moveAmount, _buyAmount or _tab and then call Rebuild. Others send an
 * Order with a shop operation. The item and ammo buy buttons share _buyAmount, which BuyAmountBar
 * sets; a negative value there means "as many as affordable".
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Draws one 734x84 cannon row in the foundry list at vertical offset y. Clicking the row
        /// makes it the selected cannon and redraws the page.
        /// </summary>
        void FoundryRow(RectTransform list, CannonDef def, ProfileData p, float y)
        {
            // The selection key is "c:" plus the cannon id, the same string the click handler
            // stores in _shopSel, so only the row clicked last compares equal.
            bool sel = "c:" + def.Id == _shopSel;
            // Both counts are totals over every stack of this cannon type at any level.
            int mounted = Mounted(p, def.Id), owned = Owned(p, def.Id);
            var row = Img(list, _slot, sel ? new Color(1f, 0.88f, 0.55f) : Color.white, new Vector2(734f, 84f));
            row.type = Image.Type.Sliced; row.pixelsPerUnitMultiplier = 1.6f; row.raycastTarget = true;
            // The row's offset is (8, -y), so a larger y places the row further down the list.
            Corner(row.rectTransform, new Vector2(8f, -y));
            var rt = row.rectTransform;
            Pos(Img(rt, Econ(def.Icon), Color.white, new Vector2(70f, 70f)).rectTransform, new Vector2(-320f, 0f));
            Label(rt, def.Name, _heading, 22, def.Elite ? Teal : GoldHi, new Vector2(-110f, TokenGap), 330f, TextAnchor.MiddleLeft);
            bool affordable = false;
            // Owners see the counts, e.g. "2 mounted  ·  5 owned"; the colour passed to the label
            // below follows the same choice.
            string line = owned > 0
                ? string.Format("{0} mounted  ·  {1} owned", mounted, owned)
                : (affordable ? string.Format("needs level {0}", def.MinLevel) : "not owned");
            Label(rt, line, _body, 17, owned > 0 ? Foam : (affordable ? Bad : Muted), new Vector2(-110f, -14f), 330f, TextAnchor.MiddleLeft);
            // The price icon is the pearl token only for pearl-priced guns; every other currency
            // shows the gold token.
            var priceToken = Img(rt, Econ(def.Currency == Currency.Pearls ? "cur_pearl" : "cur_gold"), Color.white, new Vector2(24f, 24f));
            Pos(priceToken.rectTransform, new Vector2(140f, TokenGap));
            // Guns that are not sold hide the price icon and show a note in the price's place
            // instead of a number.
            if (def.NotSold)
            {
                priceToken.enabled = false;
                Label(rt, "not sold", _italic, 16, Muted, new Vector2(240f, TokenGap), 180f, TextAnchor.MiddleLeft);
            }
            else
            {
                // N0 groups thousands in the current culture, so 12500 prints as "12,500" in
                // English.
                Label(rt, string.Format("{0:N0}", def.Price), _heading, 18, Foam, new Vector2(240f, TokenGap), 180f, TextAnchor.MiddleLeft);
            }
            if (mounted > 0)
            {
                var badge = Img(rt, null, new Color(0.12f, 0.45f, 0.38f, 0.95f), new Vector2(92f, 22f));
                Pos(badge.rectTransform, new Vector2(66f, TokenGap));
                Label(badge.rectTransform, "MOUNTED", _heading, 14, new Color(0.85f, 1f, 0.92f), Vector2.zero, 92f, TextAnchor.MiddleCenter);
            }
            // Repair guns show Heal0 times ten, so a Heal0 of 2.5 reads "Repair 25"; both kinds
            // show only the level 0 range.
            Label(rt, def.Repair ? string.Format("Repair {0:0}  ·  {1:0} m", def.Heal0 * 10f, def.Range0)
                                 : string.Format("Dmg {0:0}  ·  {1:0} m", def.BaseDamage, def.Range0), _body, 16, def.Repair ? Good : Muted, new Vector2(212f, -14f), 220f, TextAnchor.MiddleRight);
            // The glow is larger than the row (820x150 against 734x84). Moving it to the first
            // sibling draws it behind the row's other children, so it shows as a halo.
            if (sel)
                Img(rt, _glow, new Color(1f, 0.85f, 0.45f, 0.45f), new Vector2(820f, 150f)).transform.SetAsFirstSibling();
            Hover(rt, 1.02f);
            // The lambda captures def, so each row stores its own id in both selection fields
            // before Rebuild redraws the list with this row highlighted.
            row.gameObject.AddComponent<Button>().onClick.AddListener(() => { _selectedCannon = def.Id; _shopSel = "c:" + def.Id; Click(); Rebuild(); });
        }

        /// <summary>
        /// Builds the large detail card for one cannon: icon, text, a stats strip with a tooltip,
        /// the player's stacks with upgrade buttons, and buy buttons or a reason why the gun is not
        /// sold.
        /// </summary>
        void FoundryCard(CannonDef def, ProfileData p, Vector2 at)
        {
            var c = Panel(_content, new Vector2(446f, 630f), at);
            Pos(Img(c, _glow, def.Elite ? new Color(0.4f, 0.9f, 1f, 0.3f) : new Color(1f, 0.8f, 0.4f, 0.3f), new Vector2(380f, 260f)).rectTransform, new Vector2(0f, 210f));
            Pos(Img(c, Econ(def.Icon), Color.white, new Vector2(170f, 170f)).rectTransform, new Vector2(0f, 216f)); // the shop's item icon
            Label(c, def.Name, _heading, 30, def.Elite ? Teal : GoldHi, new Vector2(0f, 110f), 420f);
            Label(c, def.Description, _italic, 17, Foam, new Vector2(0f, 80f), 380f).horizontalOverflow = HorizontalWrapMode.Wrap;
            // Plain-language help next to the numbers: one tooltip on the parameters strip.
            var infoSpot = Img(c, null, new Color(0, 0, 0, .001f), new Vector2(400f, 90f));
            // The strip has alpha 0.001, so it is practically invisible but still a graphic
            // spanning the stats, which lets the tooltip from StatsTip cover all four cells.
            Pos(infoSpot.rectTransform, new Vector2(0f, 18f));
            Tip(infoSpot.rectTransform, StatsTip(def));
            // The four cells form a 2x2 grid at x ±100 and y 46 and 18. Range0 300 with Range1 420
            // reads "300-420 m", and equal values read "300 m".
            StatCell(c, "Hit", string.Format("{0:0}%", def.Hit * 100f), -100f, 46f);
            StatCell(c, "Range Lv0→5", Span(def.Range0, def.Range1, "0") + " m", 100f, 46f);
            StatCell(c, "Reload Lv0→5", Span(def.Reload0, def.Reload1, "0.0") + " s", -100f, 18f);
            StatCell(c, "Crit Lv0→5", Span(def.Crit0 * 100f, def.Crit1 * 100f, "0") + "%", 100f, 18f);
            // Repair guns replace the damage line with their heal per ball. Other guns add an
            // elite range only when EliteBonus1 is positive.
            if (def.Repair)
                Label(c, string.Format("Repairs {0:0} hull a ball  ·  needs Repair Ammunition", def.Heal0 * 10f), _heading, 18, Good, new Vector2(0f, -10f), 420f);
            else
                Label(c, "Damage  " + string.Format("{0:0}", def.BaseDamage)
                    + ((def.EliteBonus1 > 0f) ? "  (+" + Span(def.EliteBonus0, def.EliteBonus1, "0") + " elite)" : ""),
                    _heading, 20, Foam, new Vector2(0f, -10f), 400f);
            // Collects the player's stacks of this exact cannon type that hold at least one gun;
            // empty stacks are left out.
            var mineRows = new List<CannonStack>();
            foreach (var s in p.cannons)
                if (s.type == def.Id && s.owned > 0) mineRows.Add(s);
            // Comparing b to a sorts the stacks by level from highest to lowest, so the best stack
            // is listed first.
            mineRows.Sort((a, b) => b.level.CompareTo(a.level));
            if (mineRows.Count == 0)
                Label(c, "None in the hold yet", _italic, 18, Muted, new Vector2(0f, -150f), 420f);
            else
            {
                // _scroll is saved before Scroll and restored after it, so whatever Scroll leaves
                // in that field for this nested list does not replace the value the page had.
                var saved = _scroll;
                Scroll(c, new Vector2(420f, 196f), new Vector2(0f, -132f), out var list);
                _scroll = saved;
                // ry is the running top offset of the next stack row inside the scroll list,
                // starting 4 units from the top.
                float ry = 4f;
                foreach (var s in mineRows)
                {
                    // st is the copy the upgrade lambda reads. can is true only while the stack's
                    // level is below MaxLevel.
                    var st = s; bool can = s.level < def.MaxLevel;
                    // Upgradable rows are 84 tall to fit a button under the label; maxed rows are
                    // 44 tall with only the label.
                    float rowH = can ? 84f : 44f;
                    var row = new GameObject("Stack_Lv" + s.level, typeof(RectTransform)).GetComponent<RectTransform>();
                    row.SetParent(list, false);
                    row.sizeDelta = new Vector2(404f, rowH);
                    Corner(row, new Vector2(4f, -ry));
                    var rowBg = Img(row, null, new Color(0f, 0f, 0f, .45f), new Vector2(404f, rowH));
                    rowBg.raycastTarget = false;
                    var rowEdge = rowBg.gameObject.AddComponent<Outline>();
                    rowEdge.effectColor = new Color(.86f, .66f, .3f, .55f);
                    rowEdge.effectDistance = new Vector2(1.5f, -1.5f);
                    // rowTop puts the label 22 below the row's top edge: 20 for an 84 row, and 0
                    // for a 44 row, which centres it.
                    float rowTop = rowH * 0.5f - 22f;
                    Label(row, string.Format("Lv {0}  ·  {1} owned  ·  {2} mounted", s.level, s.owned, s.equipped),
                        _heading, 18, Foam, new Vector2(0f, rowTop), 380f);
                    // The button sits 40 below the label and names the crystal price of the next
                    // level, e.g. 3 to 4 costs UpgradeCrystals(4).
                    if (can)
                        Btn(row, string.Format("Upgrade Lv {0} to {1}  ·  {2} crystals", s.level, s.level + 1, def.UpgradeCrystals(s.level + 1)),
                            new Vector2(370f, 34f), new Vector2(0f, rowTop - 40f), () => Order(CaptainProfile.ShopOp.Upgrade, def.Id, st.level));
                    // Each row advances ry by its height plus an 8 gap. Two upgradable rows go 4,
                    // 96, 188.
                    ry += rowH + 8f;
                }
                // The list's height is set to the final ry so the scroll view can reach the last
                // stack.
                list.sizeDelta = new Vector2(412f, ry);
            }
            // A can't-have gun states WHY; it never fakes a price.
            if (def.NotSold)
            {
                // A null Source becomes an empty string before translation, so the sentence is
                // still built.
                Label(c, L10n.F("Not sold in the shop: it comes from {0}.", L10n.T(def.Source ?? "")), _italic, 18, Muted,
                    new Vector2(0f, -262f), 440f);
                // Returning here keeps unsold guns from getting buy buttons.
                return;
            }
            // Both buttons order BuyCannon for this id. Buy 10 shows ten times the unit price and
            // sends amount 10, while Buy 1 relies on the default amount.
            Btn(c, string.Format("Buy 1  ·  {0:N0} {1}", def.Price, Cur(def.Currency)), new Vector2(196f, 48f), new Vector2(-102f, -262f),
                () => Order(CaptainProfile.ShopOp.BuyCannon, def.Id));
            Btn(c, string.Format("Buy 10  ·  {0:N0} {1}", def.Price * 10, Cur(def.Currency)), new Vector2(196f, 48f), new Vector2(102f, -262f),
                () => Order(CaptainProfile.ShopOp.BuyCannon, def.Id, amount: 10));
        }

        /// <summary>
        /// Adds up the owned counts of all stacks with this type id; the result is 0 when the
        /// profile has none.
        /// </summary>
        static int Owned(ProfileData p, string id)
        {
            int n = 0;
            foreach (var s in p.cannons) if (s.type == id) n += s.owned;
            return n;
        }
        /// <summary>
        /// Same sum as Owned, but over the equipped counts, giving how many of this gun are mounted
        /// across all stacks.
        /// </summary>
        static int Mounted(ProfileData p, string id)
        {
            int n = 0;
            foreach (var s in p.cannons) if (s.type == id) n += s.equipped;
            return n;
        }
        /// <summary>Plain-language reading of the numbers on a gun tile.</summary>
        static string StatsTip(CannonDef d)
        {
            // Explains each stat in words with its value range. The elite line is added only when
            // EliteBonus1 is positive, and the level line only when MaxLevel is above zero.
            return "<b>" + d.Name + ": what the numbers mean</b>\n"
                + string.Format("Hit: chance each ball of a broadside strikes ({0:0}%).\n", d.Hit * 100f)
                + "Range: furthest distance this gun reaches, growing with its level ("
                + Span(d.Range0, d.Range1, "0") + " m).\n"
                + "Reload: seconds between broadsides (" + Span(d.Reload0, d.Reload1, "0.0") + " s).\n"
                + string.Format("Damage: per ball, before ammunition is added ({0:0}).\n", d.BaseDamage)
                + "Crit: chance a hit is critical for +"
                + Span(d.CritDmg0 * 100f, d.CritDmg1 * 100f, "0") + "% damage."
                + (d.EliteBonus1 > 0f ? "\nElite ammo: extra damage per hit with pearl ammunition." : "")
                + (d.MaxLevel > 0 ? string.Format("\nLevels: upgrade with crystals up to level {0}.", d.MaxLevel) : "");
        }

        /// <summary>
        /// A denser tooltip than StatsTip: it adds the description and, for elite-capable guns, the
        /// elite-point multiplier range.
        /// </summary>
        static string CannonTip(CannonDef d)
        {
            return "<b>" + d.Name + "</b>\n" + d.Description + "\n"
                + string.Format("Hit chance {0:0}%  ·  base damage {1:0}\n", d.Hit * 100f, d.BaseDamage)
                + "Range " + Span(d.Range0, d.Range1, "0") + " m  ·  reload " + Span(d.Reload0, d.Reload1, "0.0") + " s\n"
                + "Critical " + Span(d.Crit0 * 100f, d.Crit1 * 100f, "0") + "% for +" + Span(d.CritDmg0 * 100f, d.CritDmg1 * 100f, "0") + "% damage"
                + (d.EliteBonus1 > 0f ? "\nElite ammunition +" + Span(d.EliteBonus0, d.EliteBonus1, "0") + " per hit, elite points x" + Span(d.Elp0, d.Elp1, "0.0") : "")
                + (d.MaxLevel > 0 ? string.Format("\nUpgrades with crystals to level {0}", d.MaxLevel) : "");
        }

        /// <summary>
        /// Builds a design tooltip whose damage bonus depends on the player's current elite level.
        /// </summary>
        static string DesignTip(DesignDef d, ProfileData p)
        {
            string t = "<b>" + d.Name + "</b>\n" + d.Description;
            float bonus = d.DamageBonus(p.eliteLevel);
            // A bonus of 0.125 shows as "Damage +12.5%"; a zero or negative bonus adds no line.
            if (bonus > 0f) t += string.Format("\nDamage +{0:0.#}%", bonus * 100f);
            // A positive HullTotal is shown as an absolute hull value and takes precedence over
            // Hp, which is shown as an increase.
            if (d.HullTotal > 0f) t += string.Format("  ·  hull {0:N0}", d.HullTotal);
            else if (d.Hp > 0f) t += string.Format("  ·  hull +{0:N0}", d.Hp);
            // The unlock note appears only for ship designs whose elite level is above the
            // player's.
            if (d.Kind == DesignKind.Ship && d.EliteLevel > p.eliteLevel) t += string.Format("\nUnlocks at elite level {0}", d.EliteLevel);
            return t;
        }

        /// <summary>
        /// Collapses a level-0 to level-5 pair into one value when they differ by 0.001 or less.
        /// Span(1.5f, 1.5004f, "0.0") gives "1.5", and Span(300, 420, "0") gives "300-420".
        /// </summary>
        static string Span(float a, float b, string f)
        {
            return Mathf.Abs(b - a) > 0.001f ? a.ToString(f) + "-" + b.ToString(f) : a.ToString(f);
        }
        /// <summary>
        /// Draws the deck berth overview for eight berths, then a purchase card for each deck kind;
        /// the 8 in the summary and the loop bound match.
        /// </summary>
        void BuildDecks()
        {
            var p = _snap;
            var deckPanel = Panel(_content, new Vector2(1180f, 150f), new Vector2(0f, 236f));
            Label(deckPanel, "Deck berths", _heading, 26, GoldHi, new Vector2(-420f, 36f), 300f, TextAnchor.MiddleLeft);
            Label(deckPanel, string.Format("{0} / {1} built  ·  +{2} cannon slots  ·  {3:N0} hull",
                p.goldDecks + p.eliteDecks, 8, EconomyCatalog.CannonSlots(p), EconomyCatalog.MaxHp(p)),
                _body, 19, new Color(0.96f, 0.91f, 0.78f), new Vector2(-190f, 4f), 760f, TextAnchor.MiddleLeft);
            for (int i = 0; i < 8; i++)
            {
                // Berths fill in order, gold first and then elite. With 3 gold and 2 elite decks,
                // berths 0-2 are gold, 3-4 are elite and 5-7 are free.
                bool gold = i < p.goldDecks, elite = !gold && i < p.goldDecks + p.eliteDecks;
                // A free berth is neither gold nor elite, so it reuses the elite deck icon and
                // relies on the grey tint below to look empty.
                string icon = gold ? EconomyCatalog.GoldDeck.Icon : EconomyCatalog.EliteDeck.Icon;
                var slot = Img(deckPanel, Econ(icon), gold || elite ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.6f), new Vector2(58f, 58f));
                // Berths step 66 units from x = -520, so the eighth berth (i = 7) sits at -58.
                Pos(slot.rectTransform, new Vector2(-520f + i * 66f, -42f));
                Tip(slot.rectTransform, gold ? "<b>Gold deck</b>" : elite ? "<b>Elite deck</b>" : "<b>Free berth</b>\nBuild a deck to fill it.");
            }
            Label(deckPanel, "A new elite deck replaces a gold one when every berth is taken.", _italic, 17, Muted,
                new Vector2(300f, -42f), 520f, TextAnchor.MiddleLeft).horizontalOverflow = HorizontalWrapMode.Wrap;
            DeckCard(EconomyCatalog.GoldDeck, p.goldDecks, new Vector2(-300f, -88f));
            DeckCard(EconomyCatalog.EliteDeck, p.eliteDecks, new Vector2(300f, -88f));
        }

        /// <summary>
        /// Builds one deck kind's card. A deck priced in anything other than gold is treated as
        /// elite for colour and for the purchase check.
        /// </summary>
        void DeckCard(DeckDef d, int have, Vector2 pos)
        {
            bool elite = d.Currency != Currency.Gold;
            var c = Panel(_content, new Vector2(580f, 440f), pos);
            Pos(Img(c, _glow, elite ? new Color(0.4f, 0.9f, 1f, .3f) : new Color(1f, 0.8f, 0.4f, .3f), new Vector2(300f, 260f)).rectTransform, new Vector2(-150f, 60f));
            Pos(Img(c, Econ(d.Icon), Color.white, new Vector2(190f, 190f)).rectTransform, new Vector2(-150f, 60f));
            Label(c, d.Name, _heading, 32, elite ? Teal : GoldHi, new Vector2(110f, 130f), 320f);
            Label(c, string.Format("{0} built", have), _heading, 22, Foam, new Vector2(110f, 92f), 320f);
            Label(c, string.Format("Each deck:  +{0} cannon slots", d.Slots), _body, 19, new Color(0.96f, 0.91f, 0.78f), new Vector2(110f, 46f), 320f);
            Label(c, string.Format("+{0:N0} hull", d.Hp), _body, 19, new Color(0.96f, 0.91f, 0.78f), new Vector2(110f, 18f), 320f);
            Label(c, d.Description, _italic, 17, Muted, new Vector2(0f, -96f), 520f).horizontalOverflow = HorizontalWrapMode.Wrap;
            bool elseDeck;
            // DeckBuyCheck returns a reason string when buying is blocked, or null when it is
            // allowed, and reports through elseDeck whether the purchase replaces a gold deck.
            string why = EconomyCatalog.DeckBuyCheck(_snap, elite, out elseDeck);
            // The price is indexed by how many decks are already built: with 2 built, the button
            // shows Costs[2]. Once have reaches Costs.Length, the label shows "All decks built".
            if (why == null && d.Costs != null && have < d.Costs.Length)
                Btn(c, elseDeck ? string.Format("Replace a gold deck  ·  {0:N0} {1}", d.Costs[have], Cur(d.Currency))
                                 : string.Format("Build deck {0}  ·  {1:N0} {2}", have + 1, d.Costs[have], Cur(d.Currency)),
                    new Vector2(460f, 58f), new Vector2(0f, -164f), () => Order(CaptainProfile.ShopOp.BuyDeck, d.Id), false, 20);
            else
                Label(c, why ?? "All decks built", _heading, 20, elite ? Good : Muted, new Vector2(0f, -164f), 520f);
        }

        /// <summary>
        /// Lays out the hold (left) and ashore (right) columns, with the move-amount selector and a
        /// shortcut back to the shop above them.
        /// </summary>
        void BuildChandlery()
        {
            var loadout = ShipLoadout.Local;
            var p = _snap;
            EquipTabs(1);
            // A step of 0 is paired with the "All" caption; the chosen step is stored in
            // _moveAmount.
            int[] steps = { 1, 10, 100, 0 };
            string[] amounts = { "1", "10", "100", "All" };
            Label(_content, "Move", _heading, 20, GoldHi, new Vector2(115f, 252f), 120f);
            for (int i = 0; i < steps.Length; i++)
            {
                int s = steps[i];
                // Each preset button is passed whether its step equals the current _moveAmount,
                // and clicking it stores that step and redraws.
                Btn(_content, amounts[i], new Vector2(84f, 34f), new Vector2(215f + i * 92f, 252f),
                    () => { _moveAmount = s; Click(); Rebuild(); }, s == _moveAmount, 16);
            }
            // Switching to the shop tab also sets _scrollPos to 1 before the redraw.
            Tint(Btn(_content, "Shop  [B]", new Vector2(170f, 36f), new Vector2(-440f, 252f),
                () => { _tab = Tab.Foundry; _scrollPos = 1f; Click(); Rebuild(); }), ActBlue);
            var shipPanel = Panel(_content, new Vector2(600f, 548f), new Vector2(-306f, -26f));
            var storePanel = Panel(_content, new Vector2(600f, 548f), new Vector2(306f, -26f));
            Label(shipPanel, "Ship's hold", _heading, 28, GoldHi, new Vector2(0f, 244f), 560f);
            Label(storePanel, "Ashore", _heading, 28, GoldHi, new Vector2(0f, 244f), 560f);
            Scroll(shipPanel, new Vector2(584f, 468f), new Vector2(0f, -26f), out var left);
            Scroll(storePanel, new Vector2(584f, 468f), new Vector2(0f, -26f), out var right);
            float ly = 6f, ry = 6f;
            // Clearing the last group names makes the first row in each column get a heading.
            _lastGroupL = _lastGroupR = null;
            var inCat = new List<int>();
            // Six passes fix the order: plain cannons, elite cannons, items, buffs, materials,
            // then everything else. Cannon is Ammo, so the last pass leaves the ammo rows out.
            for (int ord = 0; ord < 6; ord++)
                for (int i = 0; i < LoadoutCatalog.All.Length; i++)
                {
                    var e = LoadoutCatalog.All[i];
                    bool match;
                    switch (ord)
                    {
                        case 0: match = e.Category == LoadoutCategory.Cannon && !e.Elite; break;
                        case 1: match = e.Category == LoadoutCategory.Cannon && e.Elite; break;
                        case 2: match = e.Category == LoadoutCategory.Item; break;
                        case 3: match = e.Category == LoadoutCategory.Buff; break;
                        case 4: match = e.Category == LoadoutCategory.Material; break;
                        default: match = e.Category != LoadoutCategory.Cannon && e.Category != LoadoutCategory.Ammo && e.Category != LoadoutCategory.Item && e.Category != LoadoutCategory.Buff && e.Category != LoadoutCategory.Material; break;
                    }
                    if (match) inCat.Add(i);
                }
            foreach (int i in inCat)
            {
                var e = LoadoutCatalog.All[i];
                // Entries that are unlimited, locked or retired are skipped, as are bonus-map and
                // harpoon entries; null slots in the catalog are skipped too.
                if (e == null || e.Unlimited || e.Locked || e.Retired || e.Category == LoadoutCategory.BonusMap || e.Category == LoadoutCategory.Harpoon) continue;
                // When there is no local loadout, the hold count is 0, so nothing is listed on the
                // left.
                long onShip = loadout ? loadout.Count(i) : 0;
                long onShore = p.StorageCount(e.Id);
                bool dock = false;
                if (onShip > 0 || dock)
                {
                    // A group heading is drawn only when the group changes from the previous row
                    // in that column, so adjacent entries of one group share a heading.
                    string g = GroupOf(e);
                    if (g != _lastGroupL) { _lastGroupL = g; GroupHeading(left, g, ref ly); }
                    StoreRow(left, e, onShip, true, dock, ref ly);
                }
                if (onShore > 0)
                {
                    string g = GroupOf(e);
                    if (g != _lastGroupR) { _lastGroupR = g; GroupHeading(right, g, ref ry); }
                    StoreRow(right, e, onShore, false, false, ref ry);
                }
            }
            // Offsets still at their starting value of 6 mean no row was added, so the column
            // shows an empty-state hint.
            if (ry <= 6f) Label(right, "Empty: move goods here with the arrows on the left.", _italic, 19, Muted, new Vector2(0f, 190f), 540f);
            if (ly <= 6f) Label(left, "The hold is empty: buy goods in the Shop.", _italic, 19, Muted, new Vector2(0f, 190f), 540f);
            // Content height is at least 460, so short lists still fill the 468-tall viewport.
            left.sizeDelta = new Vector2(570f, Mathf.Max(ly, 460f));
            right.sizeDelta = new Vector2(570f, Mathf.Max(ry, 460f));
        }

        /// <summary>
        /// Draws the shared amount selector: a numeric field plus "1,000" and "Max" presets. The
        /// "Max" preset stores -1 in _buyAmount.
        /// </summary>
        void BuyAmountBar(RectTransform parent, Vector2 c)
        {
            Label(parent, "Amount", _heading, 19, GoldHi, c + new Vector2(-150f, 0f), 100f, TextAnchor.MiddleRight);
            var box = Img(parent, _frame, Color.white, new Vector2(110f, 38f));
            box.type = Image.Type.Sliced;
            box.pixelsPerUnitMultiplier = 2f;
            box.raycastTarget = true;
            Pos(box.rectTransform, c + new Vector2(ShipX, 0f));
            var txt = Txt(box.rectTransform, "", _heading, 20, Foam, TextAnchor.MiddleCenter, new Vector2(100f, 34f));
            // Rich text is off so typed characters show literally.
            txt.supportRichText = false;
            var input = box.gameObject.AddComponent<InputField>();
            input.textComponent = txt;
            input.contentType = InputField.ContentType.IntegerNumber;
            input.characterLimit = 7;
            // A negative stored amount displays as "Max" instead of a number.
            input.text = _buyAmount < 0 ? "Max" : _buyAmount.ToString();
            input.onEndEdit.AddListener(v =>
            {
                // Only positive whole numbers are stored, capped at 1,000,000. Anything else
                // leaves _buyAmount unchanged, and Rebuild redraws the field from the stored
                // value.
                if (long.TryParse(v, out var typed) && typed > 0)
                    _buyAmount = Math.Min(typed, 1_000_000);
                Rebuild();
            });
            Btn(parent, "1,000", new Vector2(70f, 36f), c + new Vector2(60f, 0f), () => { _buyAmount = 1000; Click(); Rebuild(); }, _buyAmount == 1000, 14);
            Btn(parent, "Max", new Vector2(70f, 36f), c + new Vector2(140f, 0f), () => { _buyAmount = -1; Click(); Rebuild(); }, _buyAmount < 0, 15);
        }

        /// <summary>
        /// Shows a buy button for a per-item shop entry, sized from _buyAmount and limited to 1,000
        /// per order.
        /// </summary>
        void ItemBuyButton(RectTransform r, LoadoutEntry e, string id, Vector2 pos, float width)
        {
            // Shop prices are per item, not per 100; good to one thousand in one order.
            long purse = e.PriceCurrency == Currency.Gold ? _snap.gold : e.PriceCurrency == Currency.Pearls ? _snap.pearls : 0;
            // max is what the matching purse covers, capped at 1,000: 2,500 gold at 30 each gives
            // 83. A price of 0 gives 0.
            long max = e.PriceEach > 0 ? Math.Min(1000, purse / e.PriceEach) : 0;
            // "Max" buys max; other amounts are clamped to 1,000. 5,000 becomes 1,000 even when
            // max is lower.
            long n = _buyAmount < 0 ? max : Math.Min(_buyAmount, 1000);
            // When nothing can be bought, a red note with the unit price replaces the button.
            if (n <= 0) { Label(r, string.Format("Can't afford  ·  {0:N0} {1} each", e.PriceEach, Cur(e.PriceCurrency)), _heading, 15, Bad, pos, width); return; }
            long total = e.PriceEach * n;
            var b = Btn(r, string.Format("Buy {0:N0} · {1:N0} {2}", n, total, Cur(e.PriceCurrency)), new Vector2(width, 46f), pos,
                () =>
                {
                    // An amount above what the purse covers is refused with a status message and a
                    // shake instead of sending the order.
                    if (n > max) { Status(string.Format("You can afford at most {0:N0} {1}", max, e.Name), Bad); _shake = .35f; return; }
                    Order(CaptainProfile.ShopOp.BuyItem, id, amount: (int)n);
                }, fontSize: 14);
            // The red tint shows before the click that this amount exceeds the affordable count.
            if (n > max) Tint(b, ActRed);
            Tip((RectTransform)b.transform, string.Format("<b>{0}</b>\n{1:N0} for {2:N0} {3}\nYou can afford up to {4:N0} (1,000 per order).", e.Name, n, total, Cur(e.PriceCurrency), max));
        }

        /// <summary>
        /// The ammunition counterpart of ItemBuyButton. Prices are quoted per 100 shots, and the
        /// count comes from CaptainProfile, with no 1,000 cap on a typed amount.
        /// </summary>
        void AmmoBuyButton(RectTransform r, LoadoutEntry e, string id, Vector2 pos, float width)
        {
            long max = CaptainProfile.MaxAffordableShots(e, _snap);
            long n = _buyAmount < 0 ? max : _buyAmount;
            if (n <= 0) { Label(r, string.Format("Can't afford  ·  {0:N0} {1} / 100", e.PricePer100, Cur(e.PriceCurrency)), _heading, 15, Bad, pos, width); return; }
            // The total comes from AmmoPrice for exactly n shots, not from multiplying a unit
            // price here.
            long cost = CaptainProfile.AmmoPrice(e, n);
            bool over = n > max;
            var b = Btn(r, string.Format("Buy {0:N0} · {1:N0} {2}", n, cost, Cur(e.PriceCurrency)), new Vector2(width, 46f), pos,
                () =>
                {
                    if (n > max) { Status(string.Format("You can afford at most {0:N0} {1}", max, e.Name), Bad); _shake = .35f; return; }
                    // The order sends the shot count as an int together with the BuyAmmoShots
                    // operation.
                    Order(CaptainProfile.ShopOp.BuyAmmoShots, id, amount: (int)n);
                }, fontSize: 14);
            if (over) Tint(b, ActRed);
            Tip((RectTransform)b.transform, string.Format("<b>{0}</b>\n{1:N0} shots for {2:N0} {3}\nYou can afford up to {4:N0}.",
                e.Name, n, cost, Cur(e.PriceCurrency), max));
        }
    }
}
