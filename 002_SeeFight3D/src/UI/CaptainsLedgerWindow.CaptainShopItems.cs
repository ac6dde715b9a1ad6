/*
 * Lays out the captain page of the ledger window and supplies the shop helpers beside it.
 * BuildCaptain reads the profile snapshot in _snap and fills _content with three panels: identity,
 * two level bars drawn by ProgressRow, and a career table whose buttons switch _tab, reset
 * _scrollPos, play Click and call Rebuild. ShopItems turns cannons, sails and loadout entries into
 * ShopItem rows with category codes and pack sizes, and ShopShown filters those rows using the
 * window's filter fields and search text. Order records the current tab and time before passing a
 * purchase to the local profile. The separate shop canvas is created on first use and hidden again
 * by ReturnContentToWindow.
 */
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        /// <summary>
        /// Stores which tab and when, in unscaled time so pausing does not affect it, the last
        /// order was placed. With no local profile the ?. skips the purchase, but the fields are
        /// still set and the click still plays.
        /// </summary>
        void Order(CaptainProfile.ShopOp op, string id, int level = 0, int amount = 1)
        {
            _orderTab = _tab;
            _orderAt = Time.unscaledTime;
            CaptainProfile.Local?.Shop(op, id, level, amount);
            Click();
        }

        /// <summary>
        /// UI click sound made from the combat impact effect; if no audio object is available,
        /// nothing plays.
        /// </summary>
        static void Click()
        {
            var a = CombatAudio.Ensure();
            if (a != null) a.PlayImpact(1.7f, 0.18f);
        }

        void BuildCaptain()
        {
            // Every value on this page comes from the snapshot p; me is only used for the live
            // cannon battery and may be null.
            ProfileData p = _snap;
            var me = CaptainProfile.Local;
            var l = Panel(_content, new Vector2(410, 620), new Vector2(-408, -8));

            Pos(Img(l, _crest, Color.white, new Vector2(140, 140)).rectTransform, new Vector2(0, 222));
            Label(l, p.name, _heading, 36, GoldHi, new Vector2(0, 128), 390);
            int rank = RankCatalog.RankOf(p);
            Pos(Img(l, RankMedal.Get(rank), Color.white, new Vector2(46, 46)).rectTransform, new Vector2(-150, 94));
            Label(l, $"{RankCatalog.Name(rank)}  ·  rank {rank}", _italic, 21, GoldHi, new Vector2(TokenGap, 94), 330);
            Label(l, "UID  " + p.uid, _heading, 24, Foam, new Vector2(ShipX, 52), CelebY);
            Btn(l, "Copy", new Vector2(86, 38), new Vector2(150, 52), () => { GUIUtility.systemCopyBuffer = p.uid; Status("UID copied to the clipboard", Good, 2.5f); }, false, 17);

            // Negative creation times are clamped to 0, so they display as 1 Jan 1970 in UTC.
            var origin = System.DateTimeOffset.FromUnixTimeSeconds(System.Math.Max(0L, p.createdUnix));
            var joined = origin.UtcDateTime;
            Label(l, $"Member since  {joined:d MMM yyyy}", _body, 19, Muted, new Vector2(0, 10), 390);
            // For integer seconds such as 7384 this shows 2h 03m: 7384 / 3600 = 2, and 7384 / 60 =
            // 123, then 123 % 60 = 3, padded to 03.
            Label(l, $"Time at sea  {p.playSeconds / 3600}h {p.playSeconds / 60 % 60:00}m", _body, 19, Muted, new Vector2(0, -20), 390);
            // Both the catalog load and the lookup can yield null; in that case, or when the map
            // has no display name, the raw lastMap id is shown.
            var waters = MapCatalog.Load()?.Get(p.lastMap);
            Label(l, "Waters  " + (waters != null && !string.IsNullOrEmpty(waters.displayName) ? waters.displayName : p.lastMap), _body, 19, Muted, new Vector2(0, -50), 390);
            var d = DesignCatalog.Get(p.activeDesign);
            Pos(Img(l, DesignSprite(d.Id), Color.white, new Vector2(352, 198)).rectTransform, new Vector2(0, -172));
            Label(l, d.Name, _heading, 22, d.Kind == DesignKind.Event ? Purple : d.Kind == DesignKind.Admin ? Spectral : Teal, new Vector2(0, -284), 390);

            // Levels — two bars, Christmas-morning green and arcade teal.
            var lv = Panel(_content, new Vector2(800, 300), new Vector2(208, 152));
            {
                // The bar fraction is where xp falls between the thresholds of the current and
                // next level: for cur 1000, nxt 3000 and xp 2000 it is 0.5. InverseLerp clamps to
                // 0..1 and returns 0 when both thresholds are equal.
                long cur = EconomyCatalog.XpFor(p.level), nxt = EconomyCatalog.XpFor(p.level + 1);
                ProgressRow(lv, "badge_level", p.level, $"Level {p.level}",
                    $"{p.xp:N0} / {nxt:N0} XP   ·   XP comes from damage dealt and ships sunk",
                    Mathf.InverseLerp(cur, nxt, p.xp), XpGreen, 72);
                long ecur = EconomyCatalog.ElpFor(p.eliteLevel), enxt = EconomyCatalog.ElpFor(p.eliteLevel + 1);
                string next = "";
                // The hint names the first elite design in DesignCatalog.All order whose required
                // level is above the captain's, and stays empty when none is left.
                foreach (var dd in DesignCatalog.All)
                    if (dd.Kind == DesignKind.Elite && dd.EliteLevel > p.eliteLevel) { next = $"   ·   next design: {dd.Name} at elite {dd.EliteLevel}"; break; }
                // At elite level 30 or above, the bar is forced full and no next threshold or
                // design hint is shown.
                bool top = p.eliteLevel >= 30;
                ProgressRow(lv, "badge_elite", p.eliteLevel, $"Elite {p.eliteLevel}",
                    top ? $"{p.elitePoints:N0} elite points   ·   highest elite level" : $"{p.elitePoints:N0} / {enxt:N0} elite points{next}",
                    top ? 1 : Mathf.InverseLerp(ecur, enxt, p.elitePoints), Teal, -48);
                Label(lv, "Elite points come from every elite ball that hits (Explosive, Shrapnel, Ice, Skull). Elite cannons multiply them.", _italic, 17, Muted, new Vector2(0, -124), 760);
            }

            // Career — two columns.
            var st = Panel(_content, new Vector2(800, 304), new Vector2(208, -164));
            // With no local profile or no battery component, the range and reload cell shows "-".
            var cc = me != null ? me.GetComponent<ShipCannonBattery>() : null;
            int unlocked = 0;
            foreach (var dd in DesignCatalog.All) if (DesignCatalog.Owned(p, dd.Id)) unlocked++;
            // Each row holds a label and value for the left column, then a label and value for the
            // right column.
            var table = new[,]
            {
                { "Hull",     $"{EconomyCatalog.MaxHp(p):N0}", "Ships sunk",   $"{p.sinksNpc:N0}" },
                { "Cannons",  $"{EconomyCatalog.Equipped(p)} / {EconomyCatalog.CannonSlots(p)}", "Captains sunk", $"{p.sinksPvp:N0}" },
                { "Decks",    $"{p.goldDecks} gold  ·  {p.eliteDecks} elite", "Best hit",   $"{p.bestHit:N0}" },
                { "Range · reload", cc != null ? $"{cc.RangeMeters:0} m  ·  {cc.CooldownSeconds:0.0} s" : "-", "Designs", $"{unlocked} / {DesignCatalog.All.Length}" },
            };
            // Rows step down 38 units from 106, giving y = 106, 68, 30 and -8.
            for (int i = 0; i < 4; i++)
            {
                float y = 106 - i * 38;
                Label(st, table[i, 0], _body, 20, new Color(0.79f, .84f, .85f), new Vector2(-290, y), 180, TextAnchor.MiddleLeft);
                Label(st, table[i, 1], _heading, 21, Foam, new Vector2(-140, y), 200, TextAnchor.MiddleRight);
                Label(st, table[i, 2], _body, 20, new Color(0.79f, .84f, .85f), new Vector2(130, y), 170, TextAnchor.MiddleLeft);
                Label(st, table[i, 3], _heading, 21, Foam, new Vector2(300, y), 150, TextAnchor.MiddleRight);
            }
            Pos(Img(st, null, new Color(.86f, .66f, .30f, .45f), new Vector2(2, 144)).rectTransform, new Vector2(0, 49)); // column divider

            // Each shortcut button switches the tab, sets _scrollPos to 1, plays the click and
            // rebuilds the window, so the new tab draws at once.
            Btn(st, "Shipyard", new Vector2(170, 50), new Vector2(-282, -100), () => { _tab = Tab.Ships; _scrollPos = 1; Click(); Rebuild(); }, false, 19);
            Btn(st, "Shop", new Vector2(170, 50), new Vector2(-94, -100), () => { _tab = Tab.Foundry; _scrollPos = 1; Click(); Rebuild(); }, false, 19);
            Btn(st, "Decks", new Vector2(170, 50), new Vector2(94, -100), () => { _tab = Tab.Decks; _scrollPos = 1; Click(); Rebuild(); }, false, 19);
            Btn(st, "Chandlery", new Vector2(170, 50), new Vector2(282, -100), () => { _tab = Tab.Chandlery; _scrollPos = 1; Click(); Rebuild(); }, false, 19);
        }

        // One level: the medal, what it is, a filling bar and the score behind it.
        void ProgressRow(RectTransform parent, string badge, int value, string title, string sub, float k, Color c, float y)
        {
            // The medal shows value as text on top of it. The 600-wide track holds a 584 by 16
            // horizontal fill, and both the fill and the percent text use the same clamped k: k =
            // 0.456 shows 46%.
            var medal = Img(parent, Econ(badge), Color.white, new Vector2(92, 92));
            Pos(medal.rectTransform, new Vector2(-336, y - 4));
            Shadow(Txt(medal.rectTransform, value.ToString(), _heading, 32, Foam, TextAnchor.MiddleCenter, new Vector2(92, 60)));
            Label(parent, title, _heading, 28, GoldHi, new Vector2(20, y + 26), 600, TextAnchor.MiddleLeft);

            var track = Img(parent, _frame, Color.white, new Vector2(600, 30));
            track.type = Image.Type.Sliced; track.pixelsPerUnitMultiplier = 2f;
            RoundedBar.ApplyFrame(track, 30); Pos(track.rectTransform, new Vector2(20, y - 10));
            var fill = Img(track.rectTransform, _fill, c, new Vector2(584, 16));
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal; RoundedBar.Apply(fill, 999);
            fill.fillAmount = Mathf.Clamp01(k);
            Shadow(Txt(track.rectTransform, $"{Mathf.Clamp01(k) * 100:0}%", _heading, 19, Foam, TextAnchor.MiddleCenter, new Vector2(600, 24)));
            Label(parent, sub, _body, 17, Muted, new Vector2(20, y - 42), 600, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Keys longer than 8 characters drop to font size 15 so they fit the 110-wide label.
        /// </summary>
        void StatCell(RectTransform parent, string k, string v, float x, float y)
        {
            Label(parent, k, _body, k.Length > 8 ? 15 : 19, new Color(.79f, .84f, .85f), new Vector2(x - 40, y), 110, TextAnchor.MiddleLeft);
            Label(parent, v, _heading, 20, Foam, new Vector2(x + 40, y), 110, TextAnchor.MiddleRight);
        }

        void Stat(RectTransform parent, string k, string v, float y)
        {
            Label(parent, k, _body, 20, new Color(.79f, .84f, .85f), new Vector2(-70, y), 220, TextAnchor.MiddleLeft);
            Label(parent, v, _heading, 21, Foam, new Vector2(80, y), 200, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Admins get the Admin kind first, ahead of Elite and Event; everyone else gets only Elite
        /// and Event.
        /// </summary>
        static DesignKind[] ShipyardKinds(ProfileData p)
        {
            return AdminCatalog.IsAdmin(p)
                ? new[] { DesignKind.Admin, DesignKind.Elite, DesignKind.Event }
                : new[] { DesignKind.Elite, DesignKind.Event };
        }

        /// <summary>
        /// Admin uses Spectral, Event uses violet, and every other kind uses light teal.
        /// </summary>
        static Color KindColor(DesignKind k) => k == DesignKind.Admin ? Spectral
            : k == DesignKind.Event ? new Color(.78f, .55f, 1f) : new Color(.45f, .9f, .95f);

        // -- Chandlery ----------------------------------------------------
        static bool ShopGood(LoadoutEntry e)
        {
            // Null, unlimited, locked and retired entries are never listed, and neither are bonus
            // maps.
            if (e == null || e.Unlimited || e.Locked || e.Retired || e.Category == LoadoutCategory.BonusMap) return false;
            if (e.Category == LoadoutCategory.Harpoon && e.HarpoonDamage <= 0f) return false; // bare tier 0
            // Admin-only goods appear only when AdminPanel reports the player as an admin.
            return !e.AdminOnly || AdminPanel.IAmAdmin();
        }

        /// <summary>
        /// Ammo counts as for sale only with a positive price per 100 that is not paid in event
        /// currency; every other good needs a positive per-item price.
        /// </summary>
        static bool ForSale(LoadoutEntry e) => e.Category == LoadoutCategory.Ammo ? e.PricePer100 > 0 && e.PriceCurrency != Currency.Event : e.PriceEach > 0;

        /// <summary>
        /// One counter n runs across cannons, sails and goods, so Order keeps that catalog
        /// sequence. Category codes: 0 cannon, 3 repair, 7 sail, 1 ammo, 2 elite ammo, 8 harpoon, 4
        /// item, 5 buff, 6 anything else.
        /// </summary>
        List<ShopItem> ShopItems(ProfileData p)
        {
            var shipLo = ShipLoadout.Local;
            var list = new List<ShopItem>();
            int n = 0;
            foreach (var c in EconomyCatalog.Cannons)
                list.Add(new ShopItem
                {
                    Key = "c:" + c.Id,
                    Name = c.Name,
                    Desc = c.Description,
                    Icon = Econ(c.Icon),
                    Cat = c.Repair ? 3 : 0,
                    Cur = c.Currency,
                    Sold = !c.NotSold,
                    Owned = Owned(p, c.Id),
                    Mounted = Mounted(p, c.Id),
                    Cannon = c,
                    Packs = new[] { 1, 10 },
                    Order = n++,
                });
            foreach (var s in EconomyCatalog.Sails)
            {
                // Sail counts come from the profile's stack for that type; a missing list or stack
                // gives 0 owned and 0 mounted.
                var stack = p.sails?.Find(x => x.type == s.Id);
                list.Add(new ShopItem
                {
                    Key = "s:" + s.Id,
                    Name = s.Name,
                    Desc = s.Description,
                    Icon = Econ(s.Icon),
                    Cat = 7,
                    Cur = s.Currency,
                    Sold = true,
                    Owned = stack != null ? stack.owned : 0,
                    Mounted = stack != null ? stack.equipped : 0,
                    Sail = s,
                    Packs = new[] { 1, 4 },
                    Order = n++,
                });
            }
            foreach (var e in LoadoutCatalog.All)
            {
                if (!ShopGood(e)) continue;
                int cat = e.RepairAmmo > 0 ? 3 : e.Category == LoadoutCategory.Ammo ? (e.Elite ? 2 : 1)
                    : e.Category == LoadoutCategory.Harpoon ? 8 : e.Category == LoadoutCategory.Item ? 4 : e.Category == LoadoutCategory.Buff ? 5 : 6;
                // Owned adds the count loaded on the local ship, or 0 without one, to the count in
                // storage.
                long owned = (shipLo != null ? shipLo.Count(e.Index) : 0) + p.StorageCount(e.Id);
                // Entries with Index 14 to 17 get 1000 added to Order, which places them after
                // every other item when sorted by Order. Pack sizes scale with the category: ammo
                // in 100s, harpoons in 10s, others from 1.
                list.Add(new ShopItem
                {
                    Key = "g:" + e.Id,
                    Name = e.Name,
                    Desc = e.Description,
                    Icon = Econ(e.Icon) ?? Bar(e.Icon),
                    Cat = cat,
                    Cur = e.PriceCurrency,
                    Sold = ForSale(e),
                    Owned = owned,
                    Good = e,
                    Order = n++ + (e.Index >= 14 && e.Index <= 17 ? 1000 : 0),
                    Packs = e.Category == LoadoutCategory.Ammo ? new[] { 100, 1000, 10000 } : e.Category == LoadoutCategory.Harpoon ? new[] { 10, 100, 1000 } : new[] { 1, 10, 100 },
                });
            }
            return list;
        }

        bool ShopShown(ShopItem it)
        {
            // An empty category set means no category filter. For currency, gold items need _fGold
            // and items in every other currency need _fPearls.
            if (_fCat.Count > 0 && !_fCat.Contains(it.Cat)) return false;
            if ((it.Cur == Currency.Gold) ? !_fGold : !_fPearls) return false;
            if (_fOwned && it.Owned <= 0) return false;
            if (_fSale && !it.Sold) return false;
            if (_fNotSold && it.Sold) return false;
            // Search matches the name or the description, ignoring case; a null description counts
            // as empty text.
            if (!string.IsNullOrEmpty(_shopSearch) && it.Name.IndexOf(_shopSearch, System.StringComparison.OrdinalIgnoreCase) < 0
                && (it.Desc ?? "").IndexOf(_shopSearch, System.StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        // -- Foundry (chandlery with filters and buy packs) ------------------
        void BuildFoundry() => BuildShop();

        /// <summary>
        /// Hides the shop canvas, then moves _content back under _win only if it is elsewhere. It
        /// resets scale and position and clears _shopBody, because the shop layout no longer owns
        /// the content.
        /// </summary>
        void ReturnContentToWindow()
        {
            if (_shopCanvas != null) _shopCanvas.gameObject.SetActive(false);
            if (_content == null || _win == null || _content.parent == _win) return;
            _content.SetParent(_win, false);
            _content.localScale = Vector3.one;
            Pos(_content, new Vector2(0, ContentY));
            _shopBody = null;
        }

        /// <summary>
        /// The overlay canvas is built once, at sorting order 121 with constant pixel size. Every
        /// call re-enables it and returns its transform for use as a parent.
        /// </summary>
        RectTransform EnsureShopCanvas()
        {
            if (_shopCanvas == null)
            {
                var go = new GameObject("ShopCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
                go.transform.SetParent(transform, false);
                _shopCanvas = go.GetComponent<Canvas>();
                _shopCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _shopCanvas.sortingOrder = 121;
                _shopScaler = go.GetComponent<CanvasScaler>();
                _shopScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                _shopGroup = go.GetComponent<CanvasGroup>();
            }
            _shopCanvas.gameObject.SetActive(true);
            return (RectTransform)_shopCanvas.transform;
        }
    }
}
