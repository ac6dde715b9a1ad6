using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    public sealed partial class CaptainsLedgerWindow : MonoBehaviour
    {
        // Natural catalogue order, so a captain can find items where they expect them.
        static string GroupOf(Combat.LoadoutEntry e) => e.Category switch
        {
            Combat.LoadoutCategory.Ammo => e.Elite ? "Elite ammunition  ·  pearls" : "Ammunition  ·  gold, per 100 shots",
            Combat.LoadoutCategory.Material => "Materials",
            Combat.LoadoutCategory.Buff => "Buffs",
            _ => "Items"
        };

        void GroupHeading(RectTransform list, string text, ref float y)
        {
            var head = Txt(list, text, _heading, 19, GoldHi, TextAnchor.MiddleLeft, new Vector2(540f, 28f));
            head.rectTransform.anchorMin = head.rectTransform.anchorMax = new Vector2(0f, 1f);
            head.rectTransform.pivot = new Vector2(0f, 1f);
            head.rectTransform.anchoredPosition = new Vector2(16f, -(y + 4f));
            Shadow(head);
            var rule = Img(list, null, new Color(0.86f, 0.66f, 0.30f, 0.5f), new Vector2(540f, 2f));
            rule.rectTransform.anchorMin = rule.rectTransform.anchorMax = new Vector2(0f, 1f);
            rule.rectTransform.pivot = new Vector2(0f, 1f);
            rule.rectTransform.anchoredPosition = new Vector2(16f, -(y + 32f));
            // 38 px covers the 28 px heading, the 4 px top inset and the rule drawn at y + 32.
            y += 38f;
        }

        // A store row is one pill: the light slot is the item's card, holding its icon, name, count,
        // the buy button on the ship side, and an arrow moving the stack to the other side.
        void StoreRow(RectTransform list, Combat.LoadoutEntry e, long count, bool shipSide,
                      bool buyable, ref float y)
        {
            var slot = Img(list, _slot, new Color(0.72f, 0.78f, 0.82f, 0.95f), new Vector2(556f, 80f));
            slot.type = Image.Type.Sliced;
            slot.pixelsPerUnitMultiplier = 1.6f;
            // The rows are placed down from the list's top-left using y, which grows as rows are
            // added.
            Corner(slot.rectTransform, new Vector2(8f, -y));
            var rt = slot.rectTransform;

            var icon = Img(rt, Econ(e.Icon) ?? Bar(e.Icon), Color.white, new Vector2(62f, 62f));
            Pos(icon.rectTransform, new Vector2(-238f, 0f));
            Tip(icon.rectTransform, $"<b>{e.Name}</b>\n{e.Description}");

            Color accent = e.Elite ? Teal : e.PriceCurrency == Combat.Currency.Event ? Purple : GoldHi;
            Label(rt, e.Name, _heading, 21, accent, new Vector2(-84f, TokenGap), 240f, TextAnchor.MiddleLeft);
            Label(rt, count.ToString("N0"), _heading, 19, count > 0 ? Foam : Muted,
                new Vector2(-84f, -15f), 240f, TextAnchor.MiddleLeft);

            string id = e.Id;
            int amt = Mathf.Max(1, _moveAmount);
            // A move amount of 0 means "move the whole stack". That case is sent as the all flag
            // set to 1 with an amount of 1, so the amount is never below 1.
            int all = _moveAmount == 0 ? 1 : 0;
            if (shipSide)
            {
                // A positive per-item price picks the item purchase; otherwise a buyable entry is
                // treated as ammunition bought by batch.
                if (buyable && e.PriceEach > 0)
                    ItemBuyButton(rt, e, id, new Vector2(110f, 0f), 200f);
                else if (buyable)
                    AmmoBuyButton(rt, e, id, new Vector2(110f, 0f), 200f);

                // The ship side shows the move-to-storage arrow only when there is something to
                // move. The storage side always shows its arrow.
                if (count > 0)
                    Btn(rt, ">", new Vector2(52f, 52f), new Vector2(240f, 0f),
                        () => Order(Net.Profiles.CaptainProfile.ShopOp.MoveToStorage, id, all, amt), false, 18);
            }
            else
            {
                Btn(rt, "<", new Vector2(52f, 52f), new Vector2(240f, 0f),
                    () => Order(Net.Profiles.CaptainProfile.ShopOp.MoveToShip, id, all, amt), false, 18);
            }

            // 80 px of row plus a 6 px gap. The caller sizes the list content from the final y.
            y += 86f;
        }

        // Celebrations are queued, never struck on the frame they happen: several messages can land
        // in the same moment, and shown together they would overlap.
        void QueueLevelUp(bool elite, int level) => Enqueue(() => OnLevelUp(elite, level));
        void QueueRankUp(int rank) => Enqueue(() => OnRankUp(rank));

        void Enqueue(System.Action show)
        {
            _celebrations.Enqueue(show);
            // Only one player runs at a time. `_celebrating` is set on its first line and cleared
            // only once the queue is empty.
            if (!_celebrating) StartCoroutine(PlayCelebrations());
        }

        // The local player's ship, looked up per call; nothing retained.
        static bool OwnShipSunk()
        {
            var ship = World.Maps.MapRuntime.LocalShip();
            var hull = ship != null ? ship.GetComponent<Combat.ShipHullHealth>() : null;
            return hull != null && hull.IsSunk;
        }

        IEnumerator PlayCelebrations()
        {
            _celebrating = true;
            // Real time, so a paused or slowed timescale still lets the first toast appear after
            // `CelebrationDelay`.
            yield return new WaitForSecondsRealtime(CelebrationDelay);
            // The count is checked again after every wait, so a celebration queued while one is
            // showing joins this same run instead of starting a second coroutine.
            while (_celebrations.Count > 0)
            {
                // Never celebrate over a visibly sinking ship: hold until it is no longer sunk,
                // keeping the queue intact in the meantime.
                while (OwnShipSunk())
                    yield return new WaitForSecondsRealtime(0.3f);
                var next = _celebrations.Dequeue();
                // A throwing celebration is logged and skipped; without the catch the coroutine
                // would end with `_celebrating` still true, and no later Enqueue would restart
                // playback.
                try { next(); }
                catch (System.Exception e) { Debug.LogWarning($"[SeeFight3D] Celebration: {e.Message}"); }
                // The wait is in real time and outlasts the toast by 0.2 s, so one toast has faded
                // and been destroyed before the next one pops.
                yield return new WaitForSecondsRealtime(CelebrationLife + 0.2f); // each gets the floor to itself
            }
            _celebrating = false;
        }

        // The compact two-line treatment shared by level and rank up: the title bearing the mark on
        // its left, a glow behind it, the subline in italic beneath. Returns the glow and a handle on
        // the mark so the burst can share its position.
        void CelebrationBand(RectTransform holder, Sprite badgeArt, string badgeNumber, string title,
                             Color c, string sub, out RectTransform rays, out RectTransform badgeRt)
        {
            // A soft glow in the celebration's colour behind the line.
            var ground = Img(holder, _glow, new Color(c.r, c.g, c.b, 0.5f), new Vector2(820f, 190f));
            // The line itself, nudged right of centre so that line-plus-mark is what stays centred
            // rather than the line alone.
            var text = Txt(holder, title, _heading, 50, c, TextAnchor.MiddleCenter, new Vector2(900f, 64f));
            Shadow(text);
            // The mark is placed from the text's preferred width, clamped to 760, so a very long
            // title does not push the mark past the 820 px glow.
            float lineW = Mathf.Min(760f, text.preferredWidth);
            const float lineOffset = 61f;
            Pos(text.rectTransform, new Vector2(lineOffset, TokenGap));

            var badge = Img(holder, badgeArt, Color.white, new Vector2(104f, 104f));
            // The mark's centre sits 18 px of gap plus half its 104 px width left of the line's
            // left edge. With a 400 px line: 61 − 200 − 18 − 52 = −209.
            Pos(badge.rectTransform, new Vector2(lineOffset - lineW * 0.5f - 18f - 52f, 6f));
            if (!string.IsNullOrEmpty(badgeNumber))
                Shadow(Txt(badge.rectTransform, badgeNumber, _heading, 38,
                    Foam, TextAnchor.MiddleCenter, new Vector2(104f, 64f)));

            // Italic sits below the title line.
            var sub2 = Txt(holder, sub, _italic, 24, new Color(0.97f, 0.92f, 0.8f),
                TextAnchor.MiddleCenter, new Vector2(1000f, 32f));
            Pos(sub2.rectTransform, new Vector2(0f, -36f));
            Shadow(sub2);
            rays = ground.rectTransform;
            badgeRt = badge.rectTransform;
        }

        void OnLevelUp(bool elite, int level)
        {
            Color c = elite ? Teal : GoldHi;
            // The CanvasGroup lets ToastAnim fade the whole band as one and switch off its raycast
            // blocking.
            var holder = new GameObject("LevelToast", typeof(RectTransform), typeof(CanvasGroup))
                .GetComponent<RectTransform>();
            holder.SetParent(_fx, false);
            Pos(holder, new Vector2(0f, CelebY));

            string sub = elite ? NextDesignLine(level)
                : "Your crew grows bolder: XP needed for the next level rises";
            CelebrationBand(holder, Econ(elite ? "badge_elite" : "badge_level"), level.ToString(),
                elite ? $"Elite level {level}" : $"Level {level}", c, sub,
                out var rays, out var badge);

            StartCoroutine(ToastAnim(holder, rays));
            Burst(badge, c, 26);
        }

        void OnRankUp(int rank)
        {
            Color c = new Color(0.98f, 0.74f, 0.36f);
            var holder = new GameObject("RankToast", typeof(RectTransform), typeof(CanvasGroup))
                .GetComponent<RectTransform>();
            holder.SetParent(_fx, false);
            Pos(holder, new Vector2(0f, CelebY));

            var (gold, pearls) = Combat.RankCatalog.RankReward(rank);
            // The subline mentions a purse only when the rank pays gold. The pearls amount is not
            // checked.
            string sub = gold > 0
                ? $"Pirate rank {rank}  ·  purse: +{gold:N0} gold, +{pearls:N0} pearls"
                : $"Pirate rank {rank}  ·  your name carries further across the sea";
            CelebrationBand(holder, RankMedal.Get(rank), null, Combat.RankCatalog.Name(rank), c, sub,
                out var rays, out var badge);

            StartCoroutine(ToastAnim(holder, rays));
            Burst(badge, c, 26);
        }

        // The elite subline points at the design unlocked at this level, or else at the next one.
        static string NextDesignLine(int level)
        {
            // An exact unlock at this level is preferred. Otherwise the first later design in
            // catalogue order is named, which need not be the lowest level unless the catalogue is
            // sorted.
            foreach (var d in Combat.DesignCatalog.All)
                if (d.Kind == Combat.DesignKind.Elite && d.EliteLevel == level)
                    return $"New design unlocked in the shipyard: {d.Name}" +
                           (MobileControls.Active ? "" : "  (press H)");
            foreach (var d in Combat.DesignCatalog.All)
                if (d.Kind == Combat.DesignKind.Elite && d.EliteLevel > level)
                    return $"Next design: {d.Name} at elite {d.EliteLevel}";
            return "Every elite design is open to you";
        }

        IEnumerator ToastAnim(RectTransform holder, RectTransform rays)
        {
            var g = holder.GetComponent<CanvasGroup>();
            g.blocksRaycasts = false;
            float t = 0f;
            // The holder null check ends the loop if the toast was destroyed from elsewhere, for
            // example when `_fx` is torn down.
            while (t < CelebrationLife && holder != null)
            {
                t += Time.unscaledDeltaTime;
                // If the own ship sinks, skip straight ahead to the fade.
                if (OwnShipSunk() && t < CelebrationLife - 0.6f) t = CelebrationLife - 0.6f;
                // Pop up to a little over full size, settle back, then fade over its last 0.6s.
                float s = t < 0.35f ? Mathf.Lerp(0.4f, 1.12f, t / 0.35f)
                        : t < 0.55f ? Mathf.Lerp(1.12f, 1f, (t - 0.35f) / 0.2f) : 1f;
                holder.localScale = Vector3.one * s * CelebScale;
                // Alpha ramps in over the first 0.2 s and out over the last 0.6 s. With a
                // CelebrationLife of 3, for example, t = 2.7 gives (3 − 2.7) / 0.6 = 0.5.
                g.alpha = t < 0.2f ? t / 0.2f : t > CelebrationLife - 0.6f ? (CelebrationLife - t) / 0.6f : 1f;
                rays.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(t * 6f));
                yield return null;
            }
            if (holder != null) Destroy(holder.gameObject);
        }

        // Confetti and a soft flash bursting from the anchor, drawn over everything else.
        void Burst(RectTransform at, Color c, int count = 18)
        {
            if (at == null || _spark == null) return;
            // The anchor's world-space centre is turned into `_fx` local space, so sparks start on
            // the mark even though it sits under a scaled, moving holder.
            var centre = at.TransformPoint(at.rect.center);
            var local = (Vector2)_fx.InverseTransformPoint(centre);
            for (int i = 0; i < count; i++)
            {
                var sp = Img(_fx, _spark, c, Vector2.one * Random.Range(18f, 40f));
                sp.rectTransform.anchoredPosition = local;
                float a = Random.Range(0f, Mathf.PI * 2f);
                Vector2 v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(160f, 420f);
                StartCoroutine(SparkAnim(sp, v, Random.Range(0.5f, 0.9f)));
            }
            var ring = Img(_fx, _glow, new Color(c.r, c.g, c.b, 0.8f), new Vector2(60f, 60f));
            ring.rectTransform.anchoredPosition = local;
            StartCoroutine(RingAnim(ring));
        }

        IEnumerator SparkAnim(Image sp, Vector2 v, float life)
        {
            float t = 0f;
            Color start = sp.color;
            while (t < life && sp != null)
            {
                t += Time.unscaledDeltaTime;
                sp.rectTransform.anchoredPosition += v * Time.unscaledDeltaTime;
                // Drag of 3 per second plus 300 px/s² of downward pull makes each spark slow down
                // and fall.
                v *= 1f - 3f * Time.unscaledDeltaTime;
                v.y -= 300f * Time.unscaledDeltaTime;
                sp.rectTransform.localRotation = Quaternion.Euler(0, 0, t * 360f);
                start.a = 1f - t / life;
                sp.color = start;
                yield return null;
            }
            if (sp != null) Destroy(sp.gameObject);
        }

        IEnumerator RingAnim(Image ring)
        {
            float t = 0f;
            Color c = ring.color;
            while (t < 0.5f && ring != null)
            {
                t += Time.unscaledDeltaTime;
                ring.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(60f, 340f, t / 0.5f);
                c.a = 0.8f * (1f - t / 0.5f);
                ring.color = c;
                yield return null;
            }
            if (ring != null) Destroy(ring.gameObject);
        }

        static string Cur(Combat.Currency c) => c switch
        {
            Combat.Currency.Pearls => "pearls",
            Combat.Currency.Gold => "gold",
            _ => "event"
        };

        // A parchment-backed strip so a line reads as a card, not floating text.
        RectTransform Panel(RectTransform parent, Vector2 size, Vector2 pos)
        {
            var img = Img(parent, _slot, PanelTint, size);
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1.3f;
            Pos(img.rectTransform, pos);
            return img.rectTransform;
        }

        // A masked scroll window, horizontally pinned to `size`, that grows vertically as `content`
        // gains rows. The content's height is set by the caller's rebuild from the rows it places.
        void Scroll(RectTransform parent, Vector2 size, Vector2 pos, out RectTransform content)
        {
            // The viewport doubles as a touch catcher: ScrollRect needs a raycast target.
            var view = Img(parent, null, new Color(0, 0, 0, 0.14f), size);
            view.raycastTarget = true;
            Pos(view.rectTransform, pos);
            // Softness only on the vertical axis fades rows in and out at the top and bottom edges
            // over 18 px.
            view.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 18);

            content = new GameObject("List", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(view.rectTransform, false);
            Corner(content, Vector2.zero); // pinned to the viewport's top-left; grows downwards

            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = view.rectTransform;
            sr.horizontal = false;
            // Clamped means no elastic overscroll past the list's ends.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;

            // A scrollbar along the window's right edge: a framed track with a gold handle riding
            // it. With nothing to scroll it stays hidden.
            var track = Img(view.rectTransform, _frame, new Color(1f, 1f, 1f, 0.5f), new Vector2(12f, size.y - 12f));
            track.type = Image.Type.Sliced;
            track.pixelsPerUnitMultiplier = 3f;
            track.raycastTarget = true;
            track.rectTransform.anchorMin = track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            track.rectTransform.pivot = new Vector2(1f, 0.5f);
            track.rectTransform.anchoredPosition = new Vector2(-2f, 0f);
            var handle = Img(track.rectTransform, _fill, Gold, Vector2.zero);
            handle.raycastTarget = true;
            var sliding = new GameObject("Sliding", typeof(RectTransform)).GetComponent<RectTransform>();
            sliding.SetParent(track.rectTransform, false);
            Stretch(sliding);
            sliding.offsetMin = new Vector2(2f, 2f);
            sliding.offsetMax = new Vector2(-2f, -2f);
            // The handle sits inside an inset child of the track, so it moves within a 2 px margin
            // of the frame.
            handle.rectTransform.SetParent(sliding, false);
            Stretch(handle.rectTransform);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = bar;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The key joins the current tab with the scroll's index within it, for example "2:1"
            // for the second scroll built on tab 2.
            _scrolls.Add(($"{_tab}:{_scrolls.Count}", sr));
            // The first scroll created becomes the default `_scroll`. Later ones do not replace
            // it.
            if (_scroll == null) _scroll = sr;
        }

        // Anchored at the top-left, with the given offset from the parent's top-left corner.
        static void Corner(RectTransform rt, Vector2 topLeft)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = topLeft;
        }

        Text Label(RectTransform parent, string s, Font f, int size, Color c, Vector2 pos, float width,
            TextAnchor a = TextAnchor.MiddleCenter)
        {
            // Txt runs L10n.T on the text again, so a label is passed through it twice.
            s = L10n.T(s);
            var t = Txt(parent, s, f, size, c, a, new Vector2(width, size + 12));
            Pos(t.rectTransform, pos);
            return t;
        }

        static void Tint(UnityEngine.UI.Button b, Color c)
        {
            if (b == null) return;
            // Brass for a neutral button, so nothing mid-list is a raw primary tone; the named
            // tones (blue open, red quit/abort, green commit) keep their meaning.
            bool primary = (c == ActBlue || c == ActGreen), danger = (c == ActRed);
            var kind = primary ? UiStyle.Kind.Primary : danger ? UiStyle.Kind.Danger : UiStyle.Kind.Neutral;
            var img = b.GetComponent<Image>();
            if (img != null) img.color = UiStyle.Fill(kind);
            var t = b.GetComponentInChildren<Text>();
            if (t != null) t.color = primary || danger ? UiStyle.ButtonText : new Color(0.62f, 0.58f, 0.5f);
        }

        Button Btn(RectTransform parent, string label, Vector2 box, Vector2 pos, System.Action onClick,
            bool selected = false, int fontSize = 16)
        {
            label = L10n.T(label);
            var img = Img(parent, null, Color.white, box);
            // Short buttons are symbols (the arrows): they only earn their size with scale.
            bool symbol = box.x < 80f;
            img.raycastTarget = true;
            Pos(img.rectTransform, pos);
            Shadow(Txt(img.rectTransform, label, _heading, symbol ? fontSize + 6 : fontSize,
                selected ? Color.white : GoldHi, TextAnchor.MiddleCenter, box));
            var b = img.gameObject.AddComponent<UnityEngine.UI.Button>();
            var colors = b.colors;
            colors.highlightedColor = new Color(1f, 0.96f, 0.82f);
            colors.pressedColor = new Color(0.78f, 0.72f, 0.58f);
            colors.fadeDuration = 0.06f;
            b.colors = colors;
            // One normalised rim on every button, so they all decorate alike.
            UiStyle.Button(img, selected ? UiStyle.Kind.Highlight : UiStyle.Kind.Neutral, 12f);
            var rt = img.rectTransform;
            Hover(rt, 1.05f);
            // `_lastClicked` is recorded before the action runs, so the handler can already see
            // which button was pressed.
            b.onClick.AddListener(() => { _lastClicked = rt; onClick(); });
            return b;
        }

        Image Img(Transform parent, Sprite s, Color c, Vector2 size)
        {
            var go = new GameObject(s != null ? s.name : "Img",
                typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = s;
            img.color = c;
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            // Parchment cards get the card treatment; a strongly tinted one is darkened to a
            // warm shade of its tint.
            if (s != null && s == _slot)
            {
                // A colour is counted as tinted when red or green differs from blue by more than
                // 0.15. Such a tint is darkened, with blue scaled most, and alpha is set to 0.7.
                bool tinted = Mathf.Abs(c.r - c.b) > 0.15f || Mathf.Abs(c.g - c.b) > 0.15f;
                UiStyle.Card(img, 12f);
                if (tinted) img.color = new Color(c.r * 0.32f, c.g * 0.22f, c.b * 0.08f, 0.7f);
            }
            return img;
        }

        Text Txt(Transform parent, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
        {
            // UI text always resolves to the display face.
            f = UiFonts.For(f);
            v = L10n.T(v);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = f;
            t.text = v;
            // Text smaller than 15 px is raised to 15.
            t.fontSize = Mathf.Max(size, 15);
            t.color = c;
            t.alignment = a;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = box;
            return t;
        }

        // A dark outline keeps text legible on any ground.
        static void Shadow(Text t)
        {
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0.02f, 0.05f, 0.07f, 0.9f);
            o.effectDistance = new Vector2(1.6f, -1.6f);
        }

        static void Pos(RectTransform rt, Vector2 p)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = p;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // Large amounts shorten on the value only; the currency suffix stays beside the token.
        public static string Short(long v)
        {
            // Ten million or more shows one decimal, one million or more shows two, and one
            // hundred million or more shows none. For example 12,345,678 becomes "12.3M" and
            // 1,234,567 becomes "1.23M".
            if (v >= 100_000_000) return $"{v / 1e6:0}M";
            if (v >= 10_000_000) return $"{v / 1e6:0.#}M";
            if (v >= 1_000_000) return $"{v / 1e6:0.##}M";
            return v.ToString("N0");
        }

        // Icons live under the HUD sprite folders; a missing one resolves to null.
        Sprite Econ(string name) => string.IsNullOrEmpty(name) ? null : S("HudV2/Econ/" + name, 0f);
        Sprite Bar(string name) => string.IsNullOrEmpty(name) ? null : S("HudV2/Bar/" + name, 0f);
        Sprite DesignSprite(string id) => S("HudV2/Designs/design_" + id, 0f);

        Sprite S(string path, float border = 0f)
        {
            if (_sprites.TryGetValue(path, out var s)) return s;
            s = Resources.Load<Sprite>(path);
            // A path that is not imported as a Sprite may still load as a plain texture; it is
            // wrapped in a full-rect sprite with a centred pivot, 100 pixels per unit, and
            // `border` on every edge for slicing.
            if (s == null)
            {
                var t = Resources.Load<Texture2D>(path);
                if (t != null)
                {
                    s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f),
                        100f, 0, SpriteMeshType.FullRect, Vector4.one * border);
                    s.name = t.name;
                }
            }
            // Caching the null result means an asset added to Resources after the first probe for
            // that path is never picked up while the cache lives.
            _sprites[path] = s; // cache the miss too, so a missing asset is only probed once
            return s;
        }
    }
}
