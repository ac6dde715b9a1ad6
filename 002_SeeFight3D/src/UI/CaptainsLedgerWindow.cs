/*
 * Draws the crew tab of the captain's ledger: a row of berth sockets, a scrolling list of crew
 * grouped as serving, ashore, for hire or coming later, and a card for the selected crew member.
 * BuildCrew merges CrewOrder with the catalog into a key order, sorts each key into a group with
 * GroupOf, picks a selection if none is valid, then draws the sockets, the rows and the card.
 * BestHeld chooses which owned level stands for a key; GroupOf, CrewRow and CrewCard all read it.
 * SelectCrew and row clicks set _selectedCrew and the _crewScrollTo and _crewCardTop flags, then
 * call Rebuild. The next build consumes those flags into _scrollPos and _savedScroll.
 */
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        private string _selectedCrew;          // crew key shown on the right
        private bool _crewScrollTo;            // bring that row into view once
        private RectTransform _storageCol;
        private RectTransform _equippedCol;
        private MoveDialog _moveDlg;
        private int _hallPage = 1;
        private bool _hallGuilds;
        private HallPage _hall;
        private string _hallAsked;
        /// <summary>
        /// volatile, so reads and writes of this reference are not cached or reordered across
        /// threads; the same holds for _hallError and _rankArrived below.
        /// </summary>
        private volatile HallPage _hallArrived;
        private volatile string _hallError;
        private bool _hallBusy;
        private bool _hallDrop;
        private volatile RankInfo _rankArrived;
        private RankInfo _rankInfo;
        private bool _rankAsked;
        private RectTransform _dock;
        private CanvasGroup _dockNotice;
        private Text _dockNoticeText;
        private ScrollRect _dockRail;
        private const float TokenW = 176f, TokenGap = 14f, GroupGap = 54f, ShipX = -40f;
        private const int LastTab = 7;

        private Font _heading, _body, _italic;
        private Sprite _panel, _button, _frame, _slot, _fill, _disc, _glow, _spark, _crest;

        private RectTransform _root, _win, _content, _strip, _fx;
        private CanvasGroup _winGroup, _stripGroup;
        private Text _status, _gold, _pearls, _crystals;
        private Text _sGold, _sPearls, _sLevel, _sElite, _sXp, _sElp;
        private Image _sXpFill, _sElpFill, _sRankMedal, _sRankFill;
        private Text _sRank;
        private Text _title;
        private RectTransform _tabRow;
        /// <summary>
        /// The window starts on the crew tab until something else sets this.
        /// </summary>
        private Tab _tab = Tab.Crew;
        private bool _open;
        private RectTransform _back;
        private float _anim, _shake, _statusUntil;
        private ProfileData _snap;
        private ScrollRect _scroll;
        private CanvasGroup _contentGroup;
        private RectTransform _lastClicked;
        private bool _scrollToDesign;
        private Tab _resultTab;
        private CanvasGroup _resultGroup;
        private Text _resultText;

        private RectTransform _tip;
        private Text _tipText;
        private CanvasGroup _tipGroup;
        private string _tipWant;
        private RectTransform _tipOwner;

        private Tab _orderTab;
        private string _selectedCannon;
        private bool _fOwned, _fSale, _fNotSold;
        private int _shopSort;
        private string _shopDetail;
        private string _shopSel;
        private bool _checkingOut;
        private RectTransform _shopBody;
        private const float ShopW = 1240f, ShopH = 660f;
        private Canvas _shopCanvas;
        private CanvasScaler _shopScaler;
        private CanvasGroup _shopGroup;
        private int _equipSub;
        private int _presetIdx;

        private string _lastGroupL, _lastGroupR;
        private bool _celebrating;
        private const float CelebrationDelay = 1.5f, CelebrationLife = 3.6f, CelebY = 300f, CelebScale = 0.86f;
        private bool _scrollPosForced;


        /// <summary>
        /// Sets both scroll flags, so the list brings the row into view and the card opens on the
        /// held level. When the window is closed, no rebuild runs and the flags wait for the next
        /// build.
        /// </summary>
        public void SelectCrew(string key)
        {
            _selectedCrew = key;
            _crewScrollTo = true;
            _crewCardTop = true;
            if (_open) Rebuild();
        }

        /// <summary>
        /// What a crew member waits on, in plain words.
        /// </summary>
        private static string WaitsFor(string key, string category) => category switch
        {
            "pet" => "pets are not in the game yet",
            "boarding" => "boarding gear is not in the game yet",
            "voodoo" => "Voodoo is not in the game yet",
            _ => key switch
            {
                "rocketeer" => "rockets are not in the game yet",
                "sailmaker" => "sail damage is not in the game yet",
                "quartermaster" => "automatic restocking is not in the game yet",
                "tale_spinner" => "quests at a time are not limited yet",
                "treasure_seeker" => "glitters already show on every chart",
                _ => "its game system is not in yet",
            },
        };

        /// <summary>
        /// The sprite path is built from the key, e.g. "rocketeer" gives
        /// "HudV2/Crew/crew_rocketeer".
        /// </summary>
        private Sprite CrewSprite(string key) => S("HudV2/Crew/crew_" + key);

        /// <summary>
        /// Returns every catalog entry sharing the key, lowest level first, or an empty list for an
        /// unknown key. Callers index [0], so they need a key that has at least one entry.
        /// List.Sort is not stable, so entries with equal levels keep no set order.
        /// </summary>
        private static List<CrewDef> Levels(string key)
        {
            var list = new List<CrewDef>();
            foreach (var d in CrewCatalog.All) if (d.key == key) list.Add(d);
            list.Sort((a, b) => a.level.CompareTo(b.level));
            return list;
        }

        /// <summary>
        /// Yields null when the profile, its crew list or a matching id is missing; callers treat
        /// null as not owned.
        /// </summary>
        private static CrewOwned OwnedCrew(ProfileData p, string id)
            => p?.crew?.Find(c => c.id == id);

        /// <summary>
        /// Checks run in order. A key with no available level is Later, whatever is owned. A held
        /// level whose contract is no longer active falls back to ForHire, not Ashore. Only an
        /// active holding is split by Serving into Serving or Ashore.
        /// </summary>
        private static CrewGroup GroupOf(ProfileData p, string key, long now)
        {
            if (!Levels(key).Exists(d => d.available)) return CrewGroup.Later;
            var (def, held) = BestHeld(p, key, now);
            if (def == null || !CrewEffects.Active(held, now)) return CrewGroup.ForHire;
            return CrewEffects.Serving(p, held, now) ? CrewGroup.Serving : CrewGroup.Ashore;
        }

        private void BuildCrew()
        {
            var p = _snap;
            var now = CrewEffects.NowUnix;
            var order = new List<string>();
            // CrewOrder keys come first, but only those with catalog entries. Catalog keys missing
            // from CrewOrder follow in catalog order. Contains keeps each key once, so every key
            // in order has at least one level.
            foreach (var k in CrewOrder) if (Levels(k).Count > 0) order.Add(k);
            foreach (var d in CrewCatalog.All)
                if (!order.Contains(d.key)) order.Add(d.key);
            if (order.Count == 0)
            {
                Label(_content, "No crew for hire yet.", _italic, 24, Muted,
                    Vector2.zero, 800, TextAnchor.MiddleCenter);
                return;
            }

            // Every CrewGroup value gets a list up front, so indexing by GroupOf's result never
            // misses and empty groups are simply skipped.
            var groups = new Dictionary<CrewGroup, List<string>>();
            foreach (CrewGroup g in System.Enum.GetValues(typeof(CrewGroup)))
                groups[g] = new List<string>();
            foreach (var k in order) groups[GroupOf(p, k, now)].Add(k);

            // A missing or stale selection falls to the first key of the first non-empty group, in
            // enum order. Afterwards _selectedCrew is always a key in order, which CrewCard's
            // Levels(key)[0] relies on.
            if (string.IsNullOrEmpty(_selectedCrew) || !order.Contains(_selectedCrew))
                foreach (CrewGroup g in System.Enum.GetValues(typeof(CrewGroup)))
                    if (groups[g].Count > 0) { _selectedCrew = groups[g][0]; break; }

            // The row of berth sockets stays where it is, out of the list's way. It is drawn
            // before the crew list so the list's mask sits above it.
            BerthSockets(p, now);

            Scroll(_content, new Vector2(770, 540), new Vector2(-222, -50),
                out var list);

            // y runs down the list as each header adds 34 and each row adds 92. One group of three
            // rows ends at 4 + 34 + 3 × 92 = 314.
            float y = 4f, selY = 0f;
            foreach (CrewGroup g in System.Enum.GetValues(typeof(CrewGroup)))
            {
                var keys = groups[g];
                if (keys.Count == 0) continue;
                string head = g switch
                {
                    CrewGroup.Serving => $"Serving ({keys.Count})",
                    CrewGroup.Ashore => $"Ashore ({keys.Count}) · bring them aboard",
                    CrewGroup.ForHire => $"For hire ({keys.Count})",
                    _ => $"Coming later ({keys.Count}) · their game systems are not in yet",
                };
                var gh = Label(list, head, _heading, 18,
                    g == CrewGroup.Later ? Muted : GoldHi, Vector2.zero, 700, TextAnchor.MiddleLeft);
                Corner(gh.rectTransform, new Vector2(16, -y));
                y += 34f;

                foreach (var key in keys)
                {
                    // selY records the top of the selected row for the scroll calculation below.
                    if (key == _selectedCrew) selY = y;
                    CrewRow(list, key, p, now, y);
                    y += 92f;
                }
            }

            // The list height is the final y, so the scroll range fits the drawn rows exactly.
            list.sizeDelta = new Vector2(750, y);

            // Only when asked, once the list has its full height. A refreshed ledger keeps where
            // it was and never chases anywhere.
            if (_crewScrollTo)
            {
                // max is how far the content overflows the 540-high view, at least 1. With y =
                // 1000 and the selected row at 500: max = 460, (500 − 180) / 460 ≈ 0.70, so
                // _scrollPos ≈ 0.30. A row within 180 of the top gives 1.
                float max = Mathf.Max(1f, y - 540f);
                _scrollPos = 1f - Mathf.Clamp01((selY - 180f) / max);
                _crewScrollTo = false;
            }

            CrewCard(_selectedCrew, p, now);
        }

        /// <summary>
        /// The berth sockets: base plus what the crew aboard hold, with the crew itself shown
        /// filling them. Zeroes and holes are read by someone who has never played, so each says
        /// what it adds when the pointer reaches it.
        /// </summary>
        private void BerthSockets(ProfileData p, long now)
        {
            // used and capacity come from CrewEffects; the heading shows them as "used /
            // capacity".
            int used = CrewEffects.Used(p, now);
            int capacity = CrewEffects.CapacityOf(p, now);

            // Where the berths come from.
            var sources = new List<string>();
            // Only movable crew who are serving fill sockets with their portraits. Each serving
            // crew member with a supported crew_capacity effect adds a term to the formula.
            var movingAboard = new List<string>();
            if (p?.crew != null)
                foreach (var o in p.crew)
                {
                    if (!CrewEffects.Serving(p, o, now)) continue;
                    var d = CrewCatalog.Get(o.id);
                    if (d == null) continue;
                    if (CrewCatalog.Movable(d)) movingAboard.Add(d.key);
                    // A definition with null effects is treated as having none.
                    foreach (var e in d.effects ?? System.Array.Empty<CrewEffect>())
                        if (e.supported && e.stat == "crew_capacity")
                            sources.Add($"{Mathf.RoundToInt(e.value)} {d.name}");
                }
            // With a base of 3 and one source worth 2, the label reads "3 base + 2" followed by
            // that crew member's name. With no sources it is just "3 base".
            string formula = $"{CrewCatalog.BaseCapacity} base"
                + (sources.Count > 0 ? " + " + string.Join(" + ", sources) : "");

            Label(_content, $"Berths  {used} / {capacity}", _heading, 22, GoldHi,
                new Vector2(-470, 300f), 220, TextAnchor.MiddleLeft);
            var fLbl = Label(_content, formula, _body, 16, Muted,
                new Vector2(-470, 276f), 240, TextAnchor.MiddleLeft);
            Tip(fLbl.rectTransform,
                "<b>Berths</b>\nCrown officers and pet trainers take a berth when brought aboard; every other crew member serves as soon as hired. "
                + $"{CrewCatalog.BaseCapacity} to start with; the Bosun and Crown Wardens add more.");

            // At least one socket and at most nine are drawn. A capacity of 0 still shows one free
            // socket, and movable crew beyond the ninth get no portrait.
            int shown = Mathf.Clamp(capacity, 1, 9);
            const float sz = 52f, gap = 8f;
            float start = -330f;
            for (int i = 0; i < shown; i++)
            {
                // Sockets sit 60 apart (52 wide plus an 8 gap), centred from −304 for i = 0 to 176
                // for i = 8.
                Vector2 at = new Vector2(start + i * (sz + gap) + sz / 2f, 288f);
                var b = Img(_content, _frame,
                    i < movingAboard.Count ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.7f),
                    new Vector2(sz, sz));
                b.type = Image.Type.Sliced;
                b.pixelsPerUnitMultiplier = 2.4f;
                Pos(b.rectTransform, at);
                if (i < movingAboard.Count)
                {
                    var ch = Img(b.rectTransform, CrewSprite(movingAboard[i]), Color.white,
                        new Vector2(sz + 10, sz + 10));
                    Pos(ch.rectTransform, new Vector2(0, -2));
                    string key = movingAboard[i];
                    // The tip names the lowest level's entry, not the level actually held.
                    Tip(b.rectTransform, $"<b>{Levels(key)[0].name}</b>\naboard");
                }
                else
                {
                    Tip(b.rectTransform,
                        "<b>Free berth</b>\nBring a crew member aboard.");
                }
            }
        }

        /// <summary>
        /// The level of a crew member the player holds that counts most: serving before active,
        /// active before ran out, then the higher level.
        /// </summary>
        private static (CrewDef def, CrewOwned held) BestHeld(ProfileData p, string key, long now)
        {
            (CrewDef def, CrewOwned held) best = (null, null);
            // Scoring ranks serving above active above expired, and level breaks ties within a
            // tier. A serving level 2 scores 2002, which beats an active but ashore level 3 at
            // 1003. With nothing owned the result stays (null, null). Strict > keeps the first of
            // equal scores.
            int bestScore = -1;
            foreach (var d in Levels(key))
            {
                var owned = OwnedCrew(p, d.id);
                if (owned == null) continue;
                bool active = CrewEffects.Active(owned, now);
                int score = (CrewEffects.Serving(p, owned, now) ? 2000 : active ? 1000 : 0) + d.level;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = (d, owned);
                }
            }
            return best;
        }

        private void CrewRow(RectTransform list, string key, ProfileData p, long now, float y)
        {
            var levels = Levels(key);
            // The row title uses the lowest level's name, whichever level is held.
            var first = levels[0];
            bool sel = key == _selectedCrew;
            bool avail = levels.Exists(d => d.available);
            var (def, held) = BestHeld(p, key, now);

            var tile = Img(list, _slot, sel ? new Color(1f, 0.88f, 0.55f) : Color.white,
                new Vector2(734, 84));
            tile.type = Image.Type.Sliced;
            tile.pixelsPerUnitMultiplier = 1.6f;
            // The tile must catch raycasts for the Button added below to receive clicks.
            tile.raycastTarget = true;
            Corner(tile.rectTransform, new Vector2(8f, -y));
            var tr = tile.rectTransform;

            var icon = Img(tr, CrewSprite(key),
                avail ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.75f), new Vector2(74, 74));
            Pos(icon.rectTransform, new Vector2(-318, 0));

            Label(tr, first.name, _heading, 22,
                avail ? GoldHi : Muted, new Vector2(-100, 14), 340, TextAnchor.MiddleLeft);

            string line;
            string badge = null;
            Color badgeBg = default;
            if (!avail)
            {
                line = "coming later";
                Label(tr, line, _body, 17, Muted, new Vector2(-100, -14), 340,
                    TextAnchor.MiddleLeft);
            }
            else
            {
                if (def == null)
                {
                    // An available but unheld key shows its level count when it has several,
                    // otherwise "not hired".
                    line = levels.Count > 1 ? $"{levels.Count} levels" : "not hired";
                    Label(tr, line, _body, 17, Muted, new Vector2(-100, -14), 340,
                        TextAnchor.MiddleLeft);
                }
                else
                {
                    bool active = CrewEffects.Active(held, now);
                    string levelWord = levels.Count > 1 ? $"Level {def.level}" : "";
                    // remaining is a time left only for an active timed contract, "permanent" for
                    // untimed ones, and empty for an expired timed one.
                    string remaining = def.Timed && active
                        ? TimeLeft(held, now) : (!def.Timed ? "permanent" : "");
                    // An active untimed level 2 of several reads "Level 2  ·  permanent". An
                    // active single-level timed crew member shows only the time. An expired
                    // multi-level one reads "Level 2  ·  contract ran out".
                    line = active
                        ? levelWord + (levelWord.Length > 0 && remaining.Length > 0 ? "  ·  " : "") + remaining
                        : (levelWord.Length > 0 ? levelWord + "  ·  " : "") + "contract ran out";
                    Label(tr, line, _body, 17,
                        active ? Foam : Bad, new Vector2(-100, -14), 340, TextAnchor.MiddleLeft);

                    bool onBoard = CrewEffects.Serving(p, held, now);
                    bool moving = CrewCatalog.Movable(def);
                    if (active)
                    {
                        // A badge appears only for an active holding. Non-movable crew that serve
                        // read SERVING rather than ABOARD. ASHORE appears only when Serving is
                        // false.
                        badge = onBoard ? (moving ? "ABOARD" : "SERVING") : "ASHORE";
                        badgeBg = onBoard
                            ? new Color(0.12f, 0.45f, 0.38f, 0.95f)
                            : new Color(0.28f, 0.33f, 0.38f, 0.95f);
                    }
                }
            }

            string meta = CategoryName(first.category)
                + (first.exclusive == "crown_officer" ? " · one aboard" : "");
            Label(tr, meta, _body, 16, new Color(0.96f, 0.91f, 0.78f, 0.7f),
                new Vector2(238, TokenGap), 220, TextAnchor.MiddleRight);

            if (badge != null)
            {
                var bg = Img(tr, null, badgeBg, new Vector2(92, 22));
                Pos(bg.rectTransform, new Vector2(252, -14));
                Label(bg.rectTransform, badge, _heading, 14,
                    new Color(0.88f, 0.97f, 0.95f), Vector2.zero, 92, TextAnchor.MiddleCenter);
            }

            // The glow is moved to first sibling so it draws behind the tile's icon and labels.
            if (sel)
                Img(tr, _glow, new Color(1f, 0.85f, 0.45f, 0.45f), new Vector2(820, 150))
                    .transform.SetAsFirstSibling();
            Hover(tr, 1.02f);
            // A click sets the selection and _crewCardTop but not _crewScrollTo, so the list keeps
            // its scroll position while the card reopens on the held level.
            tile.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                _selectedCrew = key;
                _crewCardTop = true;
                Click();
                Rebuild();
            });
        }

        /// <summary>The selected crew member's card on the right.</summary>
        private void CrewCard(string key, ProfileData p, long now)
        {
            var levels = Levels(key);
            var first = levels[0];
            bool avail = levels.Exists(d => d.available);

            var card = Panel(_content, new Vector2(446, 630), new Vector2(390, -8));
            Pos(Img(card, _glow, new Color(1f, 0.8f, 0.4f, 0.28f), new Vector2(360, 250))
                .rectTransform, new Vector2(0, 222));
            var pic = Img(card, CrewSprite(key),
                avail ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.8f),
                new Vector2(170, 170));
            Pos(pic.rectTransform, new Vector2(0, 222));

            var title = Label(card, first.name, _heading, 30,
                avail ? GoldHi : Muted, new Vector2(0, 118f), 420, TextAnchor.MiddleCenter);
            var desc = Label(card, first.description, _italic, 17,
                avail ? Foam : Muted, new Vector2(0, 76f), 400, TextAnchor.MiddleCenter);
            // The description wraps inside a 400 × 44 box anchored at its top, so long text grows
            // downward from under the title.
            desc.alignment = TextAnchor.UpperCenter;
            desc.horizontalOverflow = HorizontalWrapMode.Wrap;
            desc.rectTransform.sizeDelta = new Vector2(400, 44);

            var (def, held) = BestHeld(p, key, now);

            // Where they are, above the scroll that holds the levels and their effects.
            if (!avail)
            {
                var why = Img(card, null, new Color(0.08f, 0.06f, 0.05f, 0.75f),
                    new Vector2(420, 28));
                Pos(why.rectTransform, new Vector2(0, 30f));
                Label(why.rectTransform, "Coming later · " + WaitsFor(key, first.category), _heading,
                    16, Muted, Vector2.zero, 410, TextAnchor.MiddleCenter);
            }
            else if (def != null)
            {
                bool active = CrewEffects.Active(held, now);
                string lv = levels.Count > 1 ? $"Level {def.level} · " : "";
                bool onBoard = CrewEffects.Serving(p, held, now);
                string place = CrewCatalog.Movable(def)
                    ? (onBoard ? "aboard" : "ashore") : "serving";
                // For example, an active timed holding aboard reads "aboard · " followed by
                // TimeLeft and Until. An untimed one reads "serving · permanent". An expired one
                // prompts to hire again.
                string your = active
                    ? place + (def.Timed ? " · " + TimeLeft(held, now) + Until(held) : " · permanent")
                    : "contract ran out · hire again";
                Label(card, "Yours: " + lv + your, _heading, 17,
                    !active ? Bad : (onBoard ? Good : Foam),
                    new Vector2(0, 30f), 420, TextAnchor.MiddleCenter);
            }
            else if (first.exclusive == "crown_officer")
            {
                Label(card, "Only one Crown officer serves at a time", _body, 16, Muted,
                    new Vector2(0, 30f), 420, TextAnchor.MiddleCenter);
            }

            // Every level with its effects, scrolled inside the card and always in view.
            var previous = _scroll;
            Scroll(card, new Vector2(424, 290), new Vector2(0, -150),
                out var info);
            _scroll = previous;
            // selRow stays −1 when nothing is held. Otherwise it is the top of the held level's
            // row.
            float ly = 4f, selRow = -1f;
            foreach (var d in levels)
            {
                if (def != null && d.id == def.id) selRow = ly;
                // Each level row takes the height CrewLevelRow returns plus an 8 gap.
                ly += CrewLevelRow(info, d, p, now, ly) + 8f;
            }
            info.sizeDelta = new Vector2(404, ly);

            // The card opens on the level that is yours, not on the top level.
            string boxL = $"{CaptainsLedgerWindow.Tab.Crew}:1";
            // The position is written on request or on the first build. Later rebuilds leave the
            // saved value, keeping where the player scrolled.
            if (_crewCardTop || !_savedScroll.ContainsKey(boxL))
            {
                _crewCardTop = false;
                // Nothing held gives 1. The first row (selRow 4) also gives 1. With ly = 700 and
                // selRow = 300: (300 − 4) / 410 ≈ 0.72, so the saved value is ≈ 0.28.
                _savedScroll[boxL] = selRow <= 0f ? 1f
                    : 1f - Mathf.Clamp01((selRow - 4f) / Mathf.Max(1f, ly - 290f));
            }
        }
    }
}
