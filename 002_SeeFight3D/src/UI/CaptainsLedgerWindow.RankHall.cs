using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>The captain's ledger: rank on the left, Hall of Fame on the right.</summary>
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        void RankCard(ProfileData p)
        {
            var ri = _rankInfo;
            // With no rank info, the card still draws and shows the "Reading" line below. The
            // request only starts here.
            if (ri == null) AskRank();
            // Prefer the server's rank. With no ranking reply yet, or rank 0 (not ranked yet),
            // fall back to the rank the catalog works out from the profile, so the badge always
            // has a rank to show.
            int rank = ri != null && ri.rank > 0 ? ri.rank : RankCatalog.RankOf(p);
            var det = Panel(_content, new Vector2(420f, 640f), new Vector2(-392f, -8f));
            Label(det, "You are", _heading, 20, Foam, new Vector2(0f, 298f), 400f, TextAnchor.MiddleCenter);
            Pos(Img(det, _glow, new Color(1f, 0.8f, 0.4f, 0.3f), new Vector2(240f, 190f)).rectTransform, new Vector2(0f, 228f));
            Pos(Img(det, RankMedal.Get(rank), Color.white, new Vector2(116f, 116f)).rectTransform, new Vector2(0f, 228f));
            SideRank(det, rank - 1, -146f, ri, "below");
            SideRank(det, rank + 1, 146f, ri, "above");
            Label(det, RankCatalog.Name(rank), _heading, 27, GoldHi, new Vector2(0f, 150f), 400f, TextAnchor.MiddleCenter);
            if (ri == null)
            {
                Label(det, "Reading today's ranking...", _italic, 17, Muted, new Vector2(0f, 122f), 400f);
            }
            else
            {
                // Position as a share of all captains. For example, #250 of 10,000 gives 2.5,
                // shown as "top 2.5 %". Without both counts it falls back to 100.
                float pct = ri.captains > 0 && ri.position > 0 ? ri.position * 100f / ri.captains : 100f;
                string posText = ri.rank > 0
                    ? string.Format("Rank {0} of {1}  ·  #{2:N0} of {3:N0}  ·  top {4:0.#} %", rank, RankCatalog.MaxRank, ri.position, ri.captains, Mathf.Max(0.1f, pct))
                    : "Not ranked yet: you join at the next ranking";
                Label(det, posText, _body, 16, Foam, new Vector2(0f, 124f), 400f);
                string why;
                if (rank >= RankCatalog.MaxRank) why = "You hold the single highest rank on the seas.";
                else
                {
                    int next = NextHeld(ri, rank);
                    // One point past the cutoff is needed to pass it. For example, a cutoff of
                    // 5,000 with 4,200 points gives 801. Math.Max keeps the figure at 1 or more
                    // when the captain already sits at or over the cutoff. NextHeld only returns
                    // an index inside cutoffs, so the lookup stays in bounds.
                    why = next > 0
                        ? string.Format("At the last ranking, {0} needed {1:N0} points: {2:N0} more than you.", RankCatalog.Name(next), ri.cutoffs[next], Math.Max(1L, ri.cutoffs[next] - ri.points + 1L))
                        : "Nobody held a higher rank at the last ranking.";
                }
                var whyLabel = Label(det, why, _body, 15, Muted, new Vector2(0f, 98f), 390f);
                whyLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                whyLabel.rectTransform.sizeDelta = new Vector2(390f, 36f);
                var box = Img(det, null, new Color(0.05f, 0.04f, 0.03f, 0.55f), new Vector2(392f, 150f));
                Pos(box.rectTransform, new Vector2(0f, -2f));
                var b = box.rectTransform;
                var rows = new[]
                {
                    ("A", "Experience & renown", string.Format("{0:0.#}", ri.a), string.Format("<b>A = ((XP + elite points) ÷ 1,000 + renown ÷ 10) ÷ 2</b>\nXP {0:N0} · elite points {1:N0} · renown {2:N0}", ri.xp, ri.elp, ri.renown)),
                    ("B", "Level & this week", string.Format("{0:0.#}", ri.b), string.Format("<b>B = level + elite level + events won this week + (renown grade ÷ 5)</b>\nlevel {0} · elite level {1} · events this week {2} of 30 · renown grade {3}", ri.level, ri.eliteLevel, ri.eventsWeek, ri.renownGrade)),
                    ("C", "Fresh play", string.Format("{0:0.#}", ri.c), "<b>C = 3 − diminishing returns</b>\nNo diminishing returns in this game yet: always 3."),
                    ("D", "Fair play", string.Format("{0:0.##}", ri.d), string.Format("<b>D = 1 − 0.05 × scars</b>\nscars {0} (admin penalties for botting or cheating)", ri.scars)),
                    ("E", string.Format("Login streak ({0} day{1})", ri.streak, ri.streak == 1 ? "" : "s"), string.Format("{0:0.#}", ri.e), "<b>E = login streak ÷ 10</b>\nLog in every UTC day; a missed day starts again at 1 (at most 30)."),
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    // Rows step 21 down from 60: 60, 39, 18, −3, −24, which stays clear of the
                    // total line at −50.
                    float y = 60 - i * 21;
                    Label(b, rows[i].Item1, _heading, 16, GoldHi, new Vector2(-176f, y), 20f);
                    Label(b, rows[i].Item2, _body, 15, Foam, new Vector2(-40f, y), 250f, TextAnchor.MiddleLeft);
                    Label(b, rows[i].Item3, _heading, 16, Foam, new Vector2(150f, y), 80f, TextAnchor.MiddleRight);
                    // A near-invisible image spans the whole row, so hovering anywhere on the line
                    // brings up its formula.
                    var hot = Img(b, null, new Color(0f, 0f, 0f, 0.001f), new Vector2(380f, 20f));
                    Pos(hot.rectTransform, new Vector2(0f, y));
                    Tip(hot.rectTransform, rows[i].Item4);
                }
                Label(b, string.Format("Rank points  {0:0.#} × {1:0.#} × {2:0.#} × {3:0.##} × {4:0.#} ≈ {5:N0}", ri.a, ri.b, ri.c, ri.d, ri.e, ri.points), _heading, 16, GoldHi, new Vector2(0f, -50f), 380f);
                Label(b, "hover a line for the formula", _italic, 13, Muted, new Vector2(0f, -68f), 380f);
                Label(det, "How to climb", _heading, 17, GoldHi, new Vector2(-120f, -96f), 150f, TextAnchor.MiddleLeft);
                var tips = ClimbTips(ri);
                // At most three tips fit between the heading and the highest-rank line.
                for (int t = 0; t < tips.Count && t < 3; t++)
                {
                    var tip = Label(det, "· " + tips[t], _body, 14, Foam, new Vector2(4f, -118 - t * 20), 392f, TextAnchor.MiddleLeft);
                    tip.horizontalOverflow = HorizontalWrapMode.Overflow;
                }
            }
            // this ladder's remembered best: the highest rank the server has recorded for the
            // captain, with the date it was reached.
            int best = Mathf.Max(1, p.highestRank);
            // Mathf.Max above keeps a profile with no recorded best at rank 1, so a medal and a
            // name always exist.
            Pos(Img(det, RankMedal.Get(best), Color.white, new Vector2(40f, 40f)).rectTransform, new Vector2(-170f, -192f));
            string when = p.highestRankUnix > 0 ? "  ·  " + DateTimeOffset.FromUnixTimeSeconds(p.highestRankUnix).ToLocalTime().ToString("d MMM yyyy") : "";
            Label(det, "Highest rank: " + RankCatalog.Name(best) + when, _heading, 15, Foam, new Vector2(20f, -186f), 340f, TextAnchor.MiddleLeft);
            // A line or two of promotions, newest first, for as far as the medal row shows. The
            // history on the profile is the full record; this keeps the first screen answering
            // "what did it take to get here", without growing the box.
            var hist = new List<RankStep>(p.rankHistory ?? new List<RankStep>());
            // Newest first. The copy above leaves the profile's own list in its order, and a null
            // history becomes an empty list.
            hist.Sort((x, y) => y.atUnix.CompareTo(x.atUnix));
            string trail = hist.Count == 0
                ? "No promotions yet."
                : "Promoted: " + string.Join(" · ", hist.GetRange(0, Math.Min(3, hist.Count)).ConvertAll(h => string.Format("{0} {1:d MMM}", RankCatalog.Name(h.rank), DateTimeOffset.FromUnixTimeSeconds(h.atUnix).ToLocalTime()))) + (hist.Count > 3 ? string.Format(" (+{0})", hist.Count - 3) : "");
            var trailLabel = Label(det, trail, _body, 14, Muted, new Vector2(20f, -206f), 340f, TextAnchor.MiddleLeft);
            trailLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            trailLabel.rectTransform.sizeDelta = new Vector2(340f, 20f);
            Label(det, "Today's rank can fall if others pass you; your highest rank is kept.", _italic, 14, Muted, new Vector2(0f, -246f), 390f);
            Label(det, NextRunText(), _heading, 15, Foam, new Vector2(0f, -272f), 390f);
        }

        /// <summary>The next rank up the server actually has points for, so the line above
        /// never names a rank nobody held.</summary>
        static int NextHeld(RankInfo ri, int rank)
        {
            // Ranks with a cutoff of 0 were held by nobody and are skipped. A null or short
            // cutoffs array yields 0, which selects the "Nobody held a higher rank" text.
            for (int r = rank + 1; r <= RankCatalog.MaxRank; r++) if (ri.cutoffs != null && r < ri.cutoffs.Length && ri.cutoffs[r] > 0) return r;
            return 0;
        }

        /// <summary>One rank beside today's badge, fainter: where you are going and where
        /// you came from, with its share of captains so the size of the step shows.</summary>
        void SideRank(RectTransform det, int r, float x, RankInfo ri, string side)
        {
            if (r < 1 || r > RankCatalog.MaxRank)
            {
                // Off either end of the ladder, a text stands where the medal would be.
                Label(det, r < 1 ? "No rank is lower" : "The highest rank", _italic, 13, r < 1 ? Muted : GoldHi, new Vector2(x, 228f), 110f);
                return;
            }
            var img = Img(det, RankMedal.Get(r), new Color(1f, 1f, 1f, 0.75f), new Vector2(58f, 58f));
            Pos(img.rectTransform, new Vector2(x, 238f));
            Label(det, RankCatalog.Name(r), _body, 13, Foam, new Vector2(x, 196f), 120f);
            long took = ri != null && ri.cutoffs != null && r < ri.cutoffs.Length ? ri.cutoffs[r] : 0;
            Label(det, took > 0 ? string.Format("rank {0} · {1:N0} pts", r, took) : string.Format("rank {0}", r), _body, 12, Muted, new Vector2(x, 180f), 120f);
            // The share index is clamped so a rank beyond the SharePct table reads its last entry.
            // The top rank shows the one-holder text instead.
            Tip(img.rectTransform, string.Format("<b>{0}</b> (rank {1}, {2} yours)\n", RankCatalog.Name(r), r, side) + (r == RankCatalog.MaxRank ? "Held by one captain only." : string.Format("About {0:0.##} % of captains.", RankCatalog.SharePct[Mathf.Clamp(r, 0, RankCatalog.SharePct.Length - 1)])) + (took > 0 ? string.Format("\nAt the last ranking it took {0:N0} points.", took) : "\nNobody held it at the last ranking."));
        }

        /// <summary>The placings that give the rank away, ranked by how many points
        /// each one is worth to the captain's position.</summary>
        static List<string> ClimbTips(RankInfo ri)
        {
            var tips = new List<(float worth, string text)>();
            if (ri.streak < 30)
            {
                // E climbs one login each day, capped at 30 days.
                float worth = ri.streak <= 0 ? 10f : 1f / Mathf.Max(1, ri.streak);
                tips.Add((worth, string.Format("Log in every day: streak {0} of 30, each day +{1:0} % points", ri.streak, worth * 100f)));
            }
            if (ri.eventsWeek < 30 && ri.b > 0f)
            {
                // One more event adds 1 to B. With B at 20 that is 1 ÷ 20, shown as +5 %.
                float worth = 1f / ri.b;
                tips.Add((worth, string.Format("Win events this week ({0} of 30): each +{1:0} % points", ri.eventsWeek, worth * 100f)));
            }
            if (ri.a > 0f)
            {
                // A divides by two: a renown is worth half of what it adds.
                tips.Add((1f / ri.a, string.Format("Sink ships, finish quests: 20 renown = +{0:0.#} % points", 100f / ri.a)));
            }
            else
            {
                tips.Add((1f, "Sink ships and finish quests: renown starts your points"));
            }
            if (ri.b > 0f)
            {
                // The text shows the full 100 ÷ B %, but the sort weight is halved, so at the same
                // B this tip ranks below winning events.
                float worth = 0.5f / ri.b;
                tips.Add((worth, string.Format("Level up and gain elite levels: each +{0:0} % points", 100f / ri.b)));
            }
            // Each scar takes 0.05 off D, which is 5 % of the points. The small weight keeps this
            // tip at the bottom of the sort.
            if (ri.scars > 0) tips.Add((0.01f, string.Format("Scars cost {0} % of your points", ri.scars * 5)));
            // Highest worth first. The card shows only the first three tips.
            tips.Sort((x, y) => y.worth.CompareTo(x.worth));
            return tips.ConvertAll(x => x.text);
        }

        static string NextRunText()
        {
            var now = DateTime.UtcNow;
            // Top of the next UTC hour. At 23:xx, adding 24 hours to the date rolls over to the
            // next day's midnight.
            var next = now.Date.AddHours(now.Hour + 1);
            var left = next - now;
            return string.Format("Next ranking in {0} min ({1:HH:mm} UTC)", left.Minutes, next);
        }

        void HallCard()
        {
            var hall = Panel(_content, new Vector2(760f, 640f), new Vector2(214f, -8f));
            Label(hall, "Hall of Fame", _heading, 26, GoldHi, new Vector2(-238f, 288f), 240f, TextAnchor.MiddleLeft);
            // One page at a time: the captains against the guilds. Everything below is
            // the chosen page's rankings, search and ranks; the two never mix.
            Sel(Btn(hall, "Captains", new Vector2(130f, 36f), new Vector2(160f, 288f), () => { if (_hallGuilds) { _hallGuilds = false; _hall = null; _hallPage = 0; } Click(); Rebuild(); }, !_hallGuilds, 16), !_hallGuilds);
            Sel(Btn(hall, "Guilds", new Vector2(130f, 36f), new Vector2(300f, 288f), () => { if (!_hallGuilds) { _hallGuilds = true; _hall = null; _hallPage = 0; } Click(); Rebuild(); }, _hallGuilds, 16), _hallGuilds);
            var cats = RankCatalog.HallCategories;
            int ci = Array.FindIndex(cats, c => c.id == _hallCat);
            // An unknown stored category falls back to the first one. This relies on
            // HallCategories holding at least one entry.
            if (ci < 0) { ci = 0; _hallCat = cats[0].id; }
            var chosen = cats[ci];
            Btn(hall, chosen.name + "   ▼", new Vector2(280f, 38f), new Vector2(-220f, 236f), () => { _hallDrop = !_hallDrop; Click(); Rebuild(); }, _hallDrop, 17);
            Label(hall, CategoryHint(chosen.id), _italic, 14, Muted, new Vector2(-220f, 204f), 260f);
            for (int i = 0; i < HallPeriods.Length; i++)
            {
                var pr = HallPeriods[i];
                // pr is declared inside the loop, so each button's closure keeps its own period
                // rather than the last one.
                Sel(Btn(hall, pr.name, new Vector2(92f, 36f), new Vector2(20 + i * 98, 236f), () => { _hallPeriod = pr.mode; _hallPage = 0; Click(); Rebuild(); }, _hallPeriod == pr.mode, 15), _hallPeriod == pr.mode);
            }
            Label(hall, _hallGuilds ? "Find a guild" : "Find a captain", _body, 16, Muted, new Vector2(-30f, 198f), 130f, TextAnchor.MiddleRight);
            // A game-styled box over an InputField; Enter runs the search.
            var box = Img(hall, null, Color.white, new Vector2(220f, 34f));
            UiStyle.Card(box, 9f);
            box.color = new Color(0f, 0f, 0f, 0.55f); // darker, so the typed name reads against the panel
            box.raycastTarget = true; // so a click in the box counts as inside it
            Pos(box.rectTransform, new Vector2(150f, 198f));
            var typed = Txt(box.rectTransform, "", _body, 17, Foam, TextAnchor.MiddleLeft, new Vector2(200f, 30f));
            typed.supportRichText = false; // a name with < > & must show as typed, not as tags
            var field = box.gameObject.AddComponent<InputField>();
            field.textComponent = typed;
            field.characterLimit = 24;
            field.text = _hallSearch;
            var hint = Txt(box.rectTransform, _hallGuilds ? "Name or tag…" : "Captain name…", _italic, 15, new Color(0.75f, 0.75f, 0.72f, 0.6f), TextAnchor.MiddleLeft, new Vector2(200f, 30f));
            field.placeholder = hint;
            // OnEndEdit runs when the captain leaves the box or presses Enter. Despite the name it
            // plays for click-away too, so it is the search button: one connection, not two.
            field.onEndEdit.AddListener(v => { v = (v ?? "").Trim(); if (v == _hallSearch) return; _hallSearch = v; _hallPage = v.Length > 0 ? 1 : 0; Rebuild(); });
            if (_hallSearch.Length > 0)
            {
                Btn(hall, "Clear", new Vector2(70f, 32f), new Vector2(312f, 198f), () => { _hallSearch = ""; _hallPage = 0; Click(); Rebuild(); }, false, 14);
            }
            if (!chosen.available)
            {
                // Contests this build does not run yet.
                Label(hall, chosen.name + ": coming later — this part of the game is not in yet.", _italic, 19, Muted, new Vector2(0f, 20f), 600f).horizontalOverflow = HorizontalWrapMode.Wrap;
                return;
            }
            // Ask again whenever the requested key no longer matches what was last asked.
            if (_hall == null || _hallAsked != HallKey) AskHall();
            // A reply for another category or period is treated as missing, so a late answer is
            // never drawn under the wrong heading.
            var data = _hall != null && _hall.category == _hallCat && _hall.period == _hallPeriod ? _hall : null;
            if (data == null)
            {
                Label(hall, _hallError != null ? "The Hall of Fame did not answer: " + _hallError : "Opening the Hall of Fame...", _italic, 19, _hallError != null ? Bad : Muted, new Vector2(0f, 20f), 640f);
                return;
            }
            float head = 150f;
            Label(hall, "#", _heading, 16, Muted, new Vector2(-320f, head), 60f);
            Label(hall, _hallGuilds ? "Guild" : "Captain", _heading, 16, Muted, new Vector2(-100f, head), 400f, TextAnchor.MiddleLeft);
            Label(hall, chosen.name, _heading, 16, Muted, new Vector2(225f, head), 200f, TextAnchor.MiddleRight);
            // For guilds, "me" is the guild's uid from the reply, or empty when the captain has
            // none. That empty value selects the "not in a guild" line below.
            string me = _hallGuilds ? (data.me != null ? data.me.uid : "") : ClientSession.Uid;
            if (data.rows.Length == 0)
            {
                Label(hall, _hallSearch.Length > 0 ? L10n.F(_hallGuilds ? "Nothing named \"{0}\" in this ranking." : "No captain named \"{0}\" in this ranking.", _hallSearch) : (_hallGuilds ? "No guild ranked here yet." : "Nobody ranked here yet: be the first."), _italic, 18, Muted, new Vector2(0f, 40f), 600f);
            }
            for (int i = 0; i < data.rows.Length; i++) HallRowView(hall, data.rows[i], new Vector2(0f, head - 38f - i * 38), data.rows[i].uid == me);
            float footY = -262f;
            if (data.me != null && data.me.position > 0)
            {
                // The captain's own place stays on screen under a page that does not hold it
                // (told apart by uid, so a borrowed id never shows someone else's row).
                if (!Array.Exists(data.rows, r => r.uid == me)) HallRowView(hall, data.me, new Vector2(0f, footY + 44f), true);
            }
            else
            {
                Label(hall, _hallGuilds ? (string.IsNullOrEmpty(me) ? "You are not in a guild: G opens the guild window." : "Your guild is not ranked in this period yet.") : "You are not ranked in this period yet.", _italic, 16, Muted, new Vector2(0f, footY + 44f), 600f);
            }
            // The pager: previous, where you are, next.
            if (data.page > 1) Btn(hall, "<", new Vector2(44f, 36f), new Vector2(-170f, footY), () => { _hallPage = Math.Max(1, data.page - 1); Click(); Rebuild(); }, false, 16);
            else Label(hall, "<", _heading, 18, new Color(1f, 1f, 1f, 0.25f), new Vector2(-170f, footY), 44f);
            Label(hall, string.Format("Page {0} / {1}  ·  {2:N0} ranked here", data.page, data.pages, data.total), _body, 16, Foam, new Vector2(-20f, footY), 240f);
            // Math.Min keeps the page number within the reported page count.
            if (data.page < data.pages) Btn(hall, ">", new Vector2(44f, 36f), new Vector2(130f, footY), () => { _hallPage = Math.Min(data.pages, data.page + 1); Click(); Rebuild(); }, false, 16);
            else Label(hall, ">", _heading, 18, new Color(1f, 1f, 1f, 0.25f), new Vector2(130f, footY), 44f);
            // A fixed jump: it never changes, so it reads like a button rather than a highlight
            // of the row already on screen.
            if (data.me != null && data.me.position > 0) Btn(hall, "My place", new Vector2(120f, 36f), new Vector2(270f, footY), () => { _hallPage = 0; _hallSearch = ""; Click(); Rebuild(); }, false, 15);
        }

        /// <summary>Dims a tab button that is not the selected one.</summary>
        static void Sel(Button b, bool selected)
        {
            // Only unselected buttons are restyled. The selected one keeps its own look, and a
            // null button is ignored.
            if (b == null || selected) return;
            var img = b.GetComponent<Image>();
            if (img != null) img.color = UiStyle.Fill(UiStyle.Kind.Normal);
            foreach (var t in b.GetComponentsInChildren<Text>()) t.color = new Color(0.78f, 0.74f, 0.66f);
        }

        /// <summary>One line under the chosen category's name, so its row is anyone's to read.</summary>
        static string CategoryHint(string id)
        {
            switch (id)
            {
                case "xp": return "Experience earned";
                case "npc_sinks": return "NPC ships sunk";
                case "player_sinks": return "Other captains' ships sunk";
                case "monster_sinks": return "Sea creatures defeated";
                case "boardings": return "Ships taken by boarding";
                case "battle_points": return "Not in the game yet";
                case "treasures": return "Glitters collected at sea";
                case "sinkings": return "Every ship you sent to the bottom";
                case "fleets": return "Not in the game yet";
                case "espionage": return "Not in the game yet";
                case "renown": return "Renown earned (never lost)";
                case "boss_sinks": return "Bosses, admirals and the Blackflame Corsair";
                case "damage": return "Damage dealt to ships";
                case "quests": return "Quests turned in";
                case "events": return "Events won";
                default: return "";
            }
        }

        /// <summary>One placed row: position, name, the category's score.</summary>
        void HallRowView(RectTransform parent, HallRow r, Vector2 pos, bool mine)
        {
            // Rows alternate in shade by the parity of their position. The captain's own row uses
            // a gold tint instead.
            var bg = Img(parent, _slot, mine ? new Color(1f, 0.88f, 0.55f) : new Color(1f, 1f, 1f, r.position % 2 == 0 ? 0.55f : 0.8f), new Vector2(700f, 34f));
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier = 2.4f;
            Pos(bg.rectTransform, pos);
            var t = bg.rectTransform;
            var gold = r.position == 1 ? GoldHi : (r.position <= 3 ? new Color(0.9f, 0.9f, 0.95f) : Foam);
            Label(t, string.Format("{0}", r.position), _heading, 17, gold, new Vector2(-320f, 0f), 60f);
            if (_hallGuilds)
            {
                // A guild's size, never a medal: the badge beside a captain's name reads as a rank.
                Label(t, string.Format("{0}", r.rank), _body, 15, Muted, new Vector2(-262f, 0f), 40f);
                Tip(t, L10n.F("{0} captains", r.rank));
            }
            else
            {
                var medal = Img(t, RankMedal.Get(Mathf.Max(1, r.rank)), Color.white, new Vector2(28f, 28f));
                Pos(medal.rectTransform, new Vector2(-262f, 0f));
                Tip(medal.rectTransform, string.Format("<b>{0}</b>\nrank {1} of {2}", RankCatalog.Name(Mathf.Max(1, r.rank)), Mathf.Max(1, r.rank), RankCatalog.MaxRank));
            }
            Label(t, r.name + (mine ? (_hallGuilds ? "  (your guild)" : "  (you)") : ""), _heading, 17, mine ? GoldHi : gold, new Vector2(-80f, 0f), 340f, TextAnchor.MiddleLeft);
            // Scores of a million or more are shortened so they fit the 200-wide column.
            Label(t, r.score >= 1000000 ? Short(r.score) : r.score.ToString("N0"), _heading, 17, gold, new Vector2(225f, 0f), 200f, TextAnchor.MiddleRight);
        }

        static float DesignKn(DesignDef d) { return d.SpeedKn > 0f ? d.SpeedKn : 23.28f; }

        /// <summary>Ships and the Foundry work as widening side docks: the ledger
        /// keeps showing at the left for the dock's width, the dock fills the rest, nothing dims.
        /// Any other tab puts the ledger back and empties the dock.</summary>
        bool Dock { get { return _tab == Tab.Ships || _tab == Tab.Foundry; } }

        /// <summary>A screen controller asks this before reacting to WASD (a key chord
        /// must not command the crew while the cursor is in another of the game's windows).</summary>
        public bool DockOpen { get { return _open && Dock; } }

        void EnsureDock()
        {
            if (_dock != null) return;
            // The dock is made once on first need. It is stretched over the window group and stays
            // hidden until a dock tab shows it.
            _dock = new GameObject("Drydock", typeof(RectTransform)).GetComponent<RectTransform>();
            _dock.SetParent(_winGroup.transform, false);
            Stretch(_dock);
            _dock.gameObject.SetActive(false);
        }

        void ClearDock()
        {
            if (_dock == null) return;
            // Changing tabs rebuilds the dock; this keeps the rail where the captain left it.
            if (_dockRail != null) _dockRailX = _dockRail.horizontalNormalizedPosition;
            _dockRail = null;
            // Walk backwards because children are being removed.
            for (int i = _dock.childCount - 1; i >= 0; i--)
            {
                var go = _dock.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame. Deactivating first hides the
                // child now, so it cannot show or take input for the rest of this frame.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            _dockNotice = null;
            _dockNoticeText = null;
        }
    }
}
