/*
 * Draws the crew level cards with their terms, state, effects and hire, extend or aboard controls,
 * and turns crew effects, prices and remaining time into text. It also asks the profile service
 * for the captain's rank and a Hall of Fame page. The background replies only write _rankArrived,
 * _hallArrived or _hallError, and TickRank later moves them into the shown fields and rebuilds.
 * Dropping a dragged cannon stack on the opposite column opens _moveDlg, which DrawMoveDialog
 * renders on each Rebuild until it is confirmed through Order or cancelled. Public Debug members
 * let tests read this state or drive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>One level of a crew member: terms, state, effects and the
        /// hire or aboard buttons. Returns the card's height.</summary>
        private float CrewLevelRow(RectTransform box, CrewDef d, ProfileData p, long now, float y)
        {
            // Null when the captain holds no entry for this crew id, which the checks below read
            // as not hired.
            var owned = OwnedCrew(p, d.id);
            bool active = owned != null && CrewEffects.Active(owned, now);
            var working = new List<string>();
            var later = new List<string>();
            // A null effects array counts as empty. Supported effects are listed normally and the
            // rest go under a "Later:" heading.
            foreach (var eff in d.effects ?? Array.Empty<CrewEffect>())
                (eff.supported ? working : later).Add(EffectText(eff));

            // The "Later:" heading appears only on an available level that has unsupported
            // effects, and it takes up a line of its own.
            bool laterHead = d.available && later.Count > 0;
            int lines = working.Count + later.Count + (laterHead ? 1 : 0);
            bool showState = owned != null && d.available;
            bool stackNote = d.available && d.Timed;
            bool hasAction = d.available && (owned == null || !active || d.Timed || CrewCatalog.Movable(d));
            // Height is built from the same parts drawn below. For example, an available timed
            // level that is owned and active with 2 working and 1 later effect gives lines = 4, so
            // 40 + 22 + 92 + 48 + 18 = 220.
            float h = 40f + (showState ? 22f : 0f) + 23f * lines + (hasAction ? 48f : 4f) + (stackNote ? 18f : 0f);

            // Tinted pale green only while the contract is active and the crew member is actually
            // serving.
            var card = Img(box, _slot, active && CrewEffects.Serving(p, owned, now)
                    ? new Color(0.8f, 1f, 0.85f) : Color.white, new Vector2(396f, h));
            card.type = Image.Type.Sliced; card.pixelsPerUnitMultiplier = 1.6f;
            Corner(card.rectTransform, new Vector2(4f, -y));
            var c = card.rectTransform;
            // Coordinates are relative to the card's centre, so h/2 is the top edge and the first
            // row sits 24 below it. Each later row moves line down by its own row height.
            float line = h / 2f - 24f;

            // A key with several levels shows "Level n". A key with a single level shows "Terms".
            string title = Levels(d.key).Count > 1 ? $"Level {d.level}" : "Terms";
            Label(c, title, _heading, 20, d.available ? GoldHi : Muted, new Vector2(-75f, line), 200f, TextAnchor.MiddleLeft);
            string terms = d.Timed
                ? $"Contract · {d.daysPerUnit} day{(d.daysPerUnit == 1 ? "" : "s")} per hire" : "Permanent";
            Label(c, terms, _body, 15, Muted, new Vector2(80f, line), 190f, TextAnchor.MiddleRight);
            line -= 24f;

            // The state line appears only when the captain owns this level and it is still on
            // sale.
            if (showState) {
                bool serving = CrewEffects.Serving(p, owned, now);
                string where = CrewCatalog.Movable(d)
                    ? (serving ? "Aboard" : "Ashore")
                    : (serving ? "Serving" : "Not serving: a higher level serves");
                // An expired contract asks for a rehire. Otherwise the place is shown, and timed
                // levels add the time left and the end date.
                string state = !active ? "Contract ran out · hire again"
                    : where + (d.Timed ? " · " + TimeLeft(owned, now) + Until(owned) : "");
                // Red for expired, green for serving, and the foam colour when the level is active
                // but not serving.
                Label(c, state, _heading, 16, !active ? Bad : serving ? Good : Foam,
                    new Vector2(0f, line), 340f, TextAnchor.MiddleLeft);
                line -= 22f;
            }
            foreach (var text in working) {
                Label(c, "· " + text, _body, 16, Foam, new Vector2(0f, line), 340f, TextAnchor.MiddleLeft);
                line -= 23f;
            }
            if (laterHead) {
                Label(c, "Later:", _italic, 15, Muted, new Vector2(0f, line), 340f, TextAnchor.MiddleLeft);
                line -= 23f;
            }
            foreach (var text in later) {
                Label(c, "– " + text, _body, 15, Muted, new Vector2(0f, line), 340f, TextAnchor.MiddleLeft);
                line -= 23f;
            }
            // An unavailable level stops after its effects, which matches the 4-unit action
            // allowance in h.
            if (!d.available) return h;

            // by is the vertical position of the action row, 10 units below the last text line.
            float by = line - 10f;
            bool movable = owned != null && active && CrewCatalog.Movable(d);
            string refusal = null;
            // Only a movable, active level that is ashore is checked for a reason it cannot come
            // aboard, because only that case offers "Bring aboard".
            if (movable && !owned.equipped) refusal = CrewEffects.EquipRefusal(p, owned, now);

            // A buy button is offered when the level is not owned, has expired, or is timed, so a
            // running contract can be extended.
            if (owned == null || !active || d.Timed) {
                string price = Price(d, 1);
                string days = $"{d.daysPerUnit} day{(d.daysPerUnit == 1 ? "" : "s")}";
                string caption = owned == null
                    ? (d.Timed ? "Hire " + days + " · " + price : "Hire · " + price)
                    : !active ? "Rehire " + days + " · " + price : "Extend +" + days + " · " + price;
                // maxStackDays of zero or less means no limit. Example: 5 days left, 3 days per
                // hire and a 7-day limit gives 8 > 7, so the contract is full.
                bool fits = !d.Timed || owned == null || !active || d.maxStackDays <= 0
                    || owned.expiresUnix - now + d.daysPerUnit * 86400L <= d.maxStackDays * 86400L;
                // A movable level shares the row, with the buy button narrowed to the left and the
                // aboard button on the right.
                float w = movable ? 214f : 340f;
                float x = movable ? -63f : 0f;
                // Levels that cannot be moved are blocked while any active owned crew of the same
                // key has a higher level. Entries missing from the catalog are skipped.
                bool higher = !CrewCatalog.Movable(d) && p?.crew != null && p.crew.Exists(o => {
                    if (!CrewEffects.Active(o, now)) return false;
                    var od = CrewCatalog.Get(o.id);
                    return od != null && od.key == d.key && od.level > d.level;
                });
                // A higher serving level takes precedence over the stack limit, and the stack
                // limit over the buy button.
                if (higher)
                    Label(c, "A higher level already serves", _body, 15, Muted, new Vector2(x, by), w, TextAnchor.MiddleCenter);
                else if (fits)
                    Btn(c, caption, new Vector2(w, 36f), new Vector2(x, by),
                        () => Order(CaptainProfile.ShopOp.BuyCrew, d.id, 0, 1), false, 15);
                else
                    Label(c, $"Contract full ({d.maxStackDays} days ahead)", _body, 15, Muted,
                        new Vector2(x, by), w, TextAnchor.MiddleCenter);
            }
            if (movable) {
                bool aboard = owned.equipped;
                float w = d.Timed ? 120f : 340f;
                float x = d.Timed ? 110f : 0f;
                if (refusal != null) {
                    // Known refusal texts are shortened by substring, and the full refusal is kept
                    // as the tooltip.
                    var note = Label(c, refusal.Contains("No room") ? "Berths full"
                            : refusal.Contains("Crown officer") ? "Crown officer serving" : "Can't come aboard",
                        _heading, 15, Bad, new Vector2(x, by), w, TextAnchor.MiddleCenter);
                    Tip(note.rectTransform, refusal);
                } else {
                    // The button sends the opposite of the current place: ashore when aboard,
                    // aboard when ashore.
                    Btn(c, aboard ? "Send ashore" : "Bring aboard", new Vector2(w, 36f), new Vector2(x, by),
                        () => Order(aboard ? CaptainProfile.ShopOp.CrewAshore : CaptainProfile.ShopOp.CrewAboard, d.id, 0, 1),
                        !aboard, 15);
                }
            }
            // Sits 30 units under the action row, inside the 18 units that stackNote added to h.
            if (stackNote)
                Label(c, $"Up to {d.maxStackDays} days ahead", _body, 15, Muted,
                    new Vector2(0f, by - 30f), 340f, TextAnchor.MiddleCenter);
            return h;
        }

        private static string TimeLeft(CrewOwned o, long now)
        {
            // left is computed before the zero check, but zero expiresUnix is reported as
            // permanent whatever now is.
            long left = o.expiresUnix - now;
            if (o.expiresUnix == 0L) return "permanent";
            if (left <= 0L) return "ran out";
            // One optional decimal: 129600 s gives "1.5 days left". Hours use integer division, so
            // 5400 s gives "1 h left". Less than a minute still shows "1 min left".
            if (left >= 86400L) return $"{left / 86400d:0.#} days left";
            if (left >= 3600L) return $"{left / 3600L} h left";
            return $"{Math.Max(1L, left / 60L)} min left";
        }

        private static string Until(CrewOwned o)
        {
            // A zero or negative expiry has no end date. Otherwise the local day and abbreviated
            // month are shown in brackets.
            if (o.expiresUnix <= 0L) return "";
            return $" (until {DateTimeOffset.FromUnixTimeSeconds(o.expiresUnix).ToLocalTime():d MMM})";
        }

        private static string Price(CrewDef d, int units)
        {
            // Both prices scale with units. Gold goes through Short, and pearls are grouped with
            // thousands separators.
            long gold = d.priceGold * units;
            long pearls = d.pricePearls * units;
            if (gold > 0L && pearls > 0L) return $"{Short(gold)} gold + {pearls:N0} pearls";
            if (gold > 0L) return Short(gold) + " gold";
            if (pearls > 0L) return $"{pearls:N0} pearls";
            // Reached only when neither the gold nor the pearl price is above zero.
            return "free";
        }

        private static string CategoryName(string c)
        {
            switch (c) {
                case "gunnery": return "Gunnery";
                case "repair": return "Repair";
                case "command": return "Command";
                case "officer": return "Crown officer";
                case "navigation": return "Navigation";
                case "boarding": return "Boarding";
                case "voodoo": return "Voodoo";
                case "supply": return "Supply";
                case "pet": return "Pet trainer";
                // Unknown category ids are shown exactly as given.
                default: return c;
            }
        }

        /// <summary>A crew effect as a line of text on the card.</summary>
        private static string EffectText(CrewEffect e)
        {
            float v = e.value;
            // Singular only when the value is about 1, so 1 gives "berth" and 2 gives "berths".
            string Plural(string word) => Mathf.Approximately(v, 1f) ? word : word + "s";
            // One optional decimal: 12.5 stays "12.5" and 3.0 becomes "3".
            string val = v.ToString("0.#");
            // abs is used where the text already carries a minus sign, so a value of -10 reads
            // "−10%" and not "−-10%".
            string abs = Mathf.Abs(v).ToString("0.#");
            switch (e.stat) {
                case "hit_pct": return "+" + val + "% hit chance";
                case "npc_hit_pct": return "+" + val + "% hit chance against NPC ships";
                // No plus sign is added, so the value's own sign shows whether reload time goes up
                // or down.
                case "reload_pct": return val + "% reload time";
                case "repair_value": return $"+{v:N0} hull mended every 3 s of repair";
                case "repair_while_moving": return "Repairs while under sail";
                case "crew_capacity": return "+" + val + " " + Plural("berth");
                case "cannon_slots": return "+" + val + " cannon slots";
                case "cannon_range": return "+" + val + " m cannon range";
                case "npc_dodge_pct": return "NPC shots miss " + val + "% of the time";
                case "xp_pct": return "+" + val + "% experience";
                case "speed_pct": return "+" + val + "% sailing speed";
                case "view_pct": return "+" + val + "% sight through the sea mist";
                case "crit_damage_pct": return "+" + val + "% critical damage";
                case "pet_crit_damage_pct": return "Pet critical damage +" + val + "%";
                case "pet_crit_chance_pct": return "Pet critical chance +" + val + "%";
                case "pet_npc_damage_pct": return "Pet damage against NPC ships +" + val + "%";
                case "pet_damage_prevention_pct": return "Pet damage taken −" + abs + "%";
                case "pet_dodge_pct": return "Pet dodge +" + val + "%";
                case "pet_pvp_prevention_pct": return "Pet damage taken from captains −" + abs + "%";
                case "pet_elp_pct": return "Pet elite points +" + val + "%";
                case "pet_xp_pct": return "Pet experience +" + val + "%";
                case "pet_hp": return $"Pet hull +{v:N0}";
                case "pet_voodoo": return $"Pet Voodoo +{v:N0}";
                case "harpoon_reload_s": return "Harpoon reload " + val + " s";
                case "boarding_threshold_pct": return "Board ships at +" + val + "% hull";
                case "crit_damage_prevention_pct": return "Critical damage taken −" + abs + "%";
                case "battle_points_pct": return "Battle points +" + val + "%";
                case "expansion_slots": return "+" + val + " expansion slots";
                case "cutlass_slots": return "+" + val + " cutlass " + Plural("slot");
                case "armour_slots": return "+" + val + " armour " + Plural("slot");
                case "pistol_slots": return "+" + val + " pistol " + Plural("slot");
                case "boarding_protection": return "Boarding defence +" + val;
                case "boarding_bonus": return "Boarding strength +" + val;
                case "rocket_shots": return "+" + val + " " + Plural("rocket") + " per volley";
                case "sail_repair": return "Mends destroyed sails";
                case "glitter_detect": return "Marks glitters on the chart";
                case "voodoo_repair": return $"Voodoo mending +{v:N0}";
                case "voodoo_points": return $"+{v:N0} Voodoo points";
                case "ammo_restock": return "Buys Explosive ammunition for pearls when it runs low";
                case "quest_capacity": return "+" + val + " " + Plural("quest") + " at a time";
                // Unknown stats fall back to their id: "foo_bar_pct" with 4 becomes "foo bar 4".
                default: return e.stat.Replace("_pct", "").Replace('_', ' ') + " " + val;
            }
        }

        private void DrawMoveDialogLater() { DrawMoveDialog(); }

        private void TickRank()
        {
            // At most one arrival is handled per call, rank first and then the hall page. Each one
            // is cleared before it is shown.
            var rank = _rankArrived;
            if (rank != null) {
                _rankArrived = null; _rankInfo = rank;
                Rebuild();
                return;
            }
            var page = _hallArrived;
            if (page != null) {
                _hallArrived = null; _hall = page; _hallBusy = false;
                Rebuild();
                return;
            }
            // An error only clears the busy flag and rebuilds, and the error text stays set for
            // the hall card.
            if (_hallError != null) { _hallBusy = false; Rebuild(); }
        }

        private void AskHall()
        {
            // A request for the same key already in flight is not repeated. A changed key sends a
            // new one even while busy.
            if (_hallBusy && _hallAsked == HallKey) return;
            _hallAsked = HallKey;
            _hallBusy = true; _hallError = null;
            // The key is captured so that a reply arriving after the filters changed is dropped,
            // not shown.
            var key = _hallAsked;
            ProfileClient.Send(new ProfileRequest {
                op = "hall", token = ClientSession.Token,
                hallCategory = _hallCat, hallPeriod = _hallPeriod,
                hallPage = _hallPage, line = _hallSearch, release = _hallGuilds,
            }, 6000).ContinueWith(done => {
                if (key != _hallAsked) return;
                if (done.IsFaulted || done.Result == null || !done.Result.ok) {
                    // A service error text is used when one exists. Faults and empty replies get
                    // the generic message.
                    _hallError = (done.IsFaulted ? null : done.Result?.error) ?? "The Hall of Fame did not answer.";
                    return;
                }
                // The page arrives as JSON in state. A parse failure becomes the error message,
                // not an exception on the task thread.
                try { _hallArrived = JsonUtility.FromJson<HallPage>(done.Result.state); }
                catch (Exception ex) { _hallError = ex.Message; }
            });
        }

        /// <summary>The rank line plus the Hall of Fame, for the logged-in captain.</summary>
        private void BuildRank()
        {
            // The drop list is built last, so as a later sibling it draws over the hall card. It
            // is shown only in captain mode, not guild mode.
            RankCard(_snap); HallCard();
            if (_hallDrop && !_hallGuilds) HallDropList();
        }

        private void HallDropList()
        {
            var items = RankCatalog.HallCategories;
            float width = 270f, rowH = 32f, h = items.Length * rowH + 12f;
            // A dark backing panel lies under a sliced frame that is 10 wider and slightly taller.
            // Both hang from their top edge.
            var panel = Img(_content, null, new Color(0.08f, 0.06f, 0.05f), new Vector2(width, h - 6f));
            panel.raycastTarget = true;
            var pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            panel.rectTransform.pivot = new Vector2(0.5f, 1f);
            panel.rectTransform.anchoredPosition = new Vector2(-6f, 203f);
            var box = Img(_content, _slot, new Color(0.35f, 0.30f, 0.26f, 0.98f), new Vector2(width + 10f, h));
            box.type = Image.Type.Sliced; box.pixelsPerUnitMultiplier = 1.6f;
            box.raycastTarget = true;
            var r = box.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(-6f, 206f);

            for (int i = 0; i < items.Length; i++) {
                var (id, title, ready) = items[i];
                // The selected category is highlighted. Other rows get an almost transparent fill,
                // so they still catch clicks.
                var row = Img(r, null, id == _hallCat
                        ? new Color(1f, 0.8f, 0.35f, 0.35f) : new Color(0f, 0f, 0f, 0.001f),
                    new Vector2(width - 6f, rowH - 2f));
                row.raycastTarget = true;
                var rr = row.rectTransform;
                rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 1f);
                // Rows stack down from the frame's top. Row 2, for example, sits at -22 - 64 =
                // -86.
                row.rectTransform.anchoredPosition = new Vector2(0f, -22f - i * rowH);
                Label(row.rectTransform, title + (ready ? "" : "   (coming later)"), _body, 17,
                    ready ? Foam : Muted, new Vector2(4f, 0f), width - 20f, TextAnchor.MiddleLeft);
                Hover(row.rectTransform, 1.02f);
                var b = row.gameObject.AddComponent<Button>();
                var capturedId = id;
                b.onClick.AddListener(() => {
                    // Choosing a category goes back to the first page and closes the list before
                    // the rebuild.
                    _hallCat = capturedId; _hallPage = 0; _hallDrop = false;
                    Click(); Rebuild(); });
            }
        }

        private void AskRank()
        {
            // Asked at most once until a failure or DebugRankRefresh resets the flag.
            if (_rankAsked) return;
            _rankAsked = true;
            ProfileClient.Send(new ProfileRequest { op = "rank_me", token = ClientSession.Token }, 6000)
                .ContinueWith(done => {
                    // Any failure, including a bad JSON parse, clears the flag so that a later
                    // call asks again.
                    if (done.IsFaulted || done.Result == null || !done.Result.ok) { _rankAsked = false; return; }
                    try { _rankArrived = JsonUtility.FromJson<RankInfo>(done.Result.state); }
                    catch { _rankAsked = false; }
                });
        }

        /// <summary>The rank the Ledger shows, for tests.</summary>
        public RankInfo DebugRankInfo { get { return _rankInfo; } }

        /// <summary>Ask for the rank again.</summary>
        public void DebugRankRefresh()
        {
            // Clearing both the flag and the shown rank makes the next build ask the service
            // again.
            _rankAsked = false; _rankInfo = null;
            if (_open) Rebuild();
        }

        /// <summary>
        /// Identifies one hall request, for example
        /// "g|&lt;category&gt;|&lt;period&gt;|2|&lt;search&gt;" for the third guild page.
        /// </summary>
        private string HallKey
            { get { return $"{(_hallGuilds ? "g" : "c")}|{_hallCat}|{_hallPeriod}|{_hallPage}|{_hallSearch}"; } }
        public HallPage HallShown { get { return _hall; } }

        /// <summary>Test hook: look at a category and period, from the first page.</summary>
        public void DebugHall(string cat, string period, bool guilds)
        {
            // Starts from page 0, as a category change in the drop list does.
            _hallCat = cat; _hallPeriod = period; _hallGuilds = guilds; _hallPage = 0;
            if (_open) Rebuild();
        }

        public HallRow DebugHallMe { get { return _hall?.me; } }

        public void DebugHallDrop(bool open)
        {
            _hallDrop = open;
            if (_open) Rebuild();
        }

        // ---------- drag between stock and equipped ----------

        private void MakeDraggable(Image cell, CannonStack st, int count, bool equipped, Sprite icon)
        { cell.gameObject.AddComponent<EquipDragCell>().Init(this, st.type, st.level, count, equipped, icon); }

        internal void EquipDropped(string type, int level, int count, bool fromEquipped, Vector2 screen, Sprite icon)
        {
            // A drop counts only over the opposite column: a mounted stack must land on stock, and
            // a stock stack on the mounted column.
            var over = fromEquipped ? _storageCol : _equippedCol;
            if (over == null || !RectTransformUtility.RectangleContainsScreenPoint(over, screen)) return;
            var p = _snap;
            var def = EconomyCatalog.Cannon(type);
            if (p == null || def == null) return;
            int n = count;
            if (!fromEquipped) {
                // Mounting is capped by free slots. With 10 slots, 7 used and 5 dragged, n = 3.
                int free = EconomyCatalog.CannonSlots(p) - EconomyCatalog.Equipped(p);
                if (free <= 0) { Status("All cannon slots are used: unmount some or build a deck", Bad, 3f); return; }
                n = Mathf.Min(count, free);
            }
            // The dialog starts at the largest allowed count, and the rebuild draws it through
            // DrawMoveDialog.
            _moveDlg = new MoveDialog { type = type, level = level, mount = !fromEquipped,
                amount = n, max = n, name = def.Name, icon = icon };
            Click();
            Rebuild();
        }

        private void DrawMoveDialog() {
            var m = _moveDlg;
            if (m == null) return;
            // A dark veil the size of the shop takes the clicks, so nothing behind the dialog
            // reacts while it is open.
            var veil = Img(_content, null, new Color(0f, 0f, 0f, 0.7f), new Vector2(ShopW, ShopH));
            veil.raycastTarget = true;
            Pos(veil.rectTransform, new Vector2(0f, 0f));
            veil.gameObject.AddComponent<FrontOnStart>();
            var box = Img(veil.rectTransform, null, Color.white, new Vector2(440f, 250f));
            UiStyle.Window(box, 18f); box.color = new Color(box.color.r, box.color.g, box.color.b, 1f);
            box.raycastTarget = true;
            Pos(box.rectTransform, new Vector2(0f, 10f));
            var f = box.rectTransform;
            Pos(Img(f, m.icon, Color.white, new Vector2(64f, 64f)).rectTransform, new Vector2(-170f, 74f));
            Label(f, (m.mount ? "Mount" : "Unmount") + " " + m.name + (m.level > 0 ? $"  Lv{m.level}" : ""),
                _heading, 22, GoldHi, new Vector2(30f, 84f), 340f, TextAnchor.MiddleLeft);
            Label(f, m.mount ? $"How many? Up to {m.max:N0} fit" : $"How many? {m.max:N0} mounted",
                _italic, 16, Muted, new Vector2(30f, 56f), 340f, TextAnchor.MiddleLeft);

            // Typed amounts are limited to m.max and written straight into the dialog's state.
            AmountField(f, m.amount, new Vector2(0f, 8f), 120f, m.max, v => m.amount = (int)v);
            // Step buttons keep the amount between 1 and m.max, so -10 from 4 gives 1.
            void Quick(string text, int step, float x) =>
                Btn(f, text, new Vector2(56f, 32f), new Vector2(x, 8f),
                    () => m.amount = Mathf.Clamp(m.amount + step, 1, m.max), false, 15);
            Quick("-10", -10, -164f); Quick("-1", -1, -100f); Quick("+1", 1, 100f);
            Quick("+10", 10, 164f);
            Btn(f, "1", new Vector2(70f, 32f), new Vector2(-60f, ShipX), () => m.amount = 1, m.amount == 1, 15);
            Btn(f, "Max", new Vector2(70f, 32f), new Vector2(60f, ShipX), () => m.amount = m.max, m.amount == m.max, 15);

            Tint(Btn(f, (m.mount ? "Mount " : "Unmount ") + $"{m.amount:N0}", new Vector2(170f, 40f),
                new Vector2(-92f, -96f), () => {
                    // The dialog is cleared before the order is sent, so it does not stay open on
                    // the rebuild that follows.
                    var close = m; _moveDlg = null;
                    Order(close.mount ? CaptainProfile.ShopOp.Equip : CaptainProfile.ShopOp.Unequip, close.type, close.level, close.amount);
                }, false, 17), ActGreen);
            Tint(Btn(f, "Cancel", new Vector2(150f, 40f), new Vector2(100f, -96f),
                () => _moveDlg = null, false, 17), ActRed);
        }

        /// <summary>Drop the first mounted stack onto the stock column, as a drag
        /// would, so the test does not need a synthetic pointer.</summary>
        public string DebugDropFirstMounted()
        {
            // Picks the first stack with more than one mounted cannon and drops all of them at the
            // centre of the stock column.
            var p = _snap; if (p == null || _storageCol == null) return null;
            var target = p.cannons.Find(c => c.equipped > 1);
            if (target == null) return null;
            // A null camera gives screen coordinates for an overlay canvas, which is how the drop
            // check reads them.
            var o = RectTransformUtility.WorldToScreenPoint(null, _storageCol.TransformPoint(_storageCol.rect.center));
            EquipDropped(target.type, target.level, target.equipped, true, o,
                Econ(EconomyCatalog.Cannon(target.type)?.Icon));
            return target.type;
        }

        /// <summary>Confirm the open dialog from outside, at a given count.</summary>
        public bool DebugConfirmMove(int amount)
        {
            if (_moveDlg == null) return false;
            // Clamps the requested count to 1..max, closes the dialog and sends the same order the
            // confirm button would.
            var m = _moveDlg; m.amount = Mathf.Clamp(amount, 1, m.max); _moveDlg = null;
            Order(m.mount ? CaptainProfile.ShopOp.Equip : CaptainProfile.ShopOp.Unequip, m.type, m.level, m.amount);
            return true;
        }

        /// <summary>For the test that checks the dialog turns up.</summary>
        public bool DebugMoveDialogOpen { get { return _moveDlg != null; } }

        /// <summary>Open a shop view directly, from the test.</summary>
        public void DebugShopView(int v)
        {
            // Sets the shop view and redraws only while the window is open.
            _shopView = v;
            if (_open) Rebuild();
        }
    }
}
