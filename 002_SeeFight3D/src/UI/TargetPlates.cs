/*
 * Shows the local ship's current target on the left and up to three recent attackers stacked on
 * the right, each as a plate with a portrait or icon, a name, a health bar and a badge line. Hits
 * are recorded by the static ReportHit into a static dictionary of ship to last-hit time.
 * LateUpdate reads that dictionary each frame, prunes old or sunk entries, orders the rest newest
 * first and fills plates that Build creates on demand. Plates are never destroyed; they fade in
 * and out through their CanvasGroup alpha. On mobile the whole panel also slides right to clear
 * event cards.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
public sealed class TargetPlates : MonoBehaviour
    {
        /// <summary>
        /// Portrait sprites keyed by "npc_" or "design_" plus a name; a missing texture is stored
        /// as null, so it is not looked up again.
        /// </summary>
        static readonly Dictionary<string, Sprite> Portraits = new Dictionary<string, Sprite>();
        /// <summary>
        /// Static, so it is shared with ReportHit: each ship that hit the local ship maps to the
        /// Time.time of its latest hit. It is pruned in LateUpdate.
        /// </summary>
        private static readonly Dictionary<ShipHullHealth, float> Attackers = new Dictionary<ShipHullHealth, float>();
        /// <summary>
        /// Seconds an attacker stays listed after its last hit.
        /// </summary>
        private const float AttackerMemory = 10f;
        private const int MaxAttackers = 3;
        /// <summary>
        /// W and H are one plate's width and height; Gap is the inner padding and the vertical
        /// spacing between stacked plates.
        /// </summary>
        private const float W = 300f, H = 66f, Gap = 6f;

        static TargetPlates _instance;
        RectTransform _root;
        Text _more;
        Plate _target;
        readonly List<Plate> _right = new List<Plate>();
        Font _heading, _body;
        Sprite _plate, _white, _iconTarget, _iconAttacker;
        /// <summary>
        /// A target that just sank stays on the left plate while _sunkT counts down from 1.5
        /// seconds.
        /// </summary>
        ShipHullHealth _sunkTarget;
        float _sunkT;
        /// <summary>
        /// Anchors the panel to the top-left of the HUD and registers it with the layout editor
        /// under "plates_tl". _home keeps the starting position so StepAsideOfEventCards can offset
        /// from it. Build needs _root, and it is only called later from LateUpdate.
        /// </summary>
        public static TargetPlates Create(RectTransform hudRoot)
        {
            var go = new GameObject("TargetPlates", typeof(RectTransform));
            go.transform.SetParent(hudRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(640f, W);
            rt.anchoredPosition = new Vector2(34f, -156f);
            Settings.HudLayout.Register("plates_tl", "Target plates", rt, new Vector2(640f, H));
            _instance = go.AddComponent<TargetPlates>();
            _instance._root = rt;
            _instance._home = rt.anchoredPosition;
            return _instance;
        }

        // Marks the ship nearest to where a shot came from as one attacking the local ship.
        // Player ships that are PvP-blocked from the local ship never register.
        public static void ReportHit(Vector3 shooterPos)
        {
            var local = MapRuntime.LocalShip();
            var handles = UnityEngine.Object.FindObjectsByType<ShipHullHealth>();
            ShipHullHealth nearest = null;
            // The limit is a squared distance, since it is compared with sqrMagnitude: 900 is 30
            // squared. It shrinks to each closer match.
            var nearestDist = 900f; // ~30m: a cannon's real reach; anything beyond is somebody else's fight
            foreach (var h in handles)
            {
                if (h == null || h.IsSunk)
                    continue;
                if (local != null && h.gameObject == local)
                    continue;

                if (h.IsPlayerShip && local != null && h.PvpBlockedFrom(local.GetComponent<ShipHullHealth>()))
                    continue;

                var d = h.transform.position - shooterPos;
                // Height is ignored, so only the distance on the water plane counts.
                d.y = 0f;
                if (d.sqrMagnitude >= nearestDist)
                    continue;
                nearestDist = d.sqrMagnitude;
                nearest = h;
            }
            // A repeat hit from the same ship only refreshes its time. If no ship is within range,
            // nothing is recorded.
            if (nearest != null)
                Attackers[nearest] = Time.time;
        }
        void Awake()
        {
            var art = Login.LoginArtConfig.Load();
            // Falls back to Unity's built-in font when the art config or its heading font is
            // absent. The body font falls back to the heading font.
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _plate = HudArt.Get("ledger_plate", 40f);
            var white = Texture2D.whiteTexture;
            _white = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(.5f, .5f));
            _iconTarget = Icon("bar_attack");
            _iconAttacker = Icon("bar_attack");
        }
        static Sprite Icon(string name)
        {
            var t = Resources.Load<Texture2D>("HudV2/Bar/" + name);
            // Returns null when the texture is not in Resources.
            return t == null ? null : Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Lays out one plate: a dark rounded backdrop hung from its top centre, a square portrait
        /// well on the left, the name above a health track to its right, and badge text just below
        /// the plate. With W=300, H=66 and Gap=6, side is 54, the text column starts at x=70 and is
        /// 218 wide. Raycasts are off, so plates never catch pointer input.
        /// </summary>
        Plate Build(string name, bool attacker)
        {
            var p = new Plate();
            var root = HudArt.Img(_root, name, null, new Color(0f, 0f, 0f, .66f), new Vector2(W, H));
            RoundedBar.Apply(root, Gap * 2f + 2f);
            p.Rt = root.rectTransform;
            p.Rt.anchorMin = p.Rt.anchorMax = new Vector2(.5f, 1f);
            p.Rt.pivot = new Vector2(.5f, 1f);
            p.Group = root.gameObject.AddComponent<CanvasGroup>();
            p.Group.blocksRaycasts = false;

            var side = H - Gap * 2f;
            var rim = HudArt.Img(p.Rt, "PortraitRim", null,
                attacker ? new Color(.85f, .3f, .22f) : new Color(.93f, .72f, .32f),
                new Vector2(side + 4f, side + 4f));
            rim.rectTransform.anchorMin = rim.rectTransform.anchorMax = new Vector2(0f, .5f);
            rim.rectTransform.pivot = new Vector2(0f, .5f);
            rim.rectTransform.anchoredPosition = new Vector2(Gap - 2f, 0f);
            RoundedBar.Apply(rim, 11f);
            var well = HudArt.Img(rim.rectTransform, "IconWell", null, new Color(.06f, .07f, .09f, 1f),
                new Vector2(side, side));
            RoundedBar.Apply(well, 10f);
            p.Icon = HudArt.Img(well.rectTransform, "Icon", attacker ? _iconAttacker : _iconTarget,
                Color.white, new Vector2(side, side));
            RoundedBar.Apply(p.Icon, 10f);
            p.Attacker = attacker;

            var tx = side + 16f;
            var tw = W - tx - Gap * 2f;
            p.Name = HudArt.Txt(p.Rt, "", UiFonts.SemiBold, 19, new Color(1f, .86f, .5f), TextAnchor.MiddleLeft, new Vector2(tw, 24f));
            p.Name.rectTransform.anchorMin = p.Name.rectTransform.anchorMax = new Vector2(0f, .5f);
            p.Name.rectTransform.pivot = new Vector2(0f, .5f);
            p.Name.rectTransform.anchoredPosition = new Vector2(tx, 13f);

            var track = HudArt.Img(p.Rt, "Track", _white, new Color(.03f, .05f, .03f, .95f), new Vector2(tw, 18f));
            track.rectTransform.anchorMin = track.rectTransform.anchorMax = new Vector2(0f, .5f);
            track.rectTransform.pivot = new Vector2(0f, .5f);
            track.rectTransform.anchoredPosition = new Vector2(tx, -12f);
            p.Fill = HudArt.Img(track.rectTransform, "Fill", _white, new Color(.25f, .72f, .30f), new Vector2(tw - 4f, 14f));
            p.Fill.type = Image.Type.Filled; p.Fill.fillMethod = Image.FillMethod.Horizontal;
            RoundedBar.Apply(track, 999f);
            RoundedBar.Apply(p.Fill, 999f);
            p.Hp = HudArt.Txt(track.rectTransform, "", UiFonts.SemiBold, 14, new Color(.05f, .04f, .03f), TextAnchor.MiddleCenter, new Vector2(tw - 4f, 18f));
            var hpOutline = p.Hp.gameObject.AddComponent<Outline>();
            hpOutline.effectColor = new Color(.97f, .92f, .8f, .9f); hpOutline.effectDistance = new Vector2(1f, -1f);

            p.Badge = HudArt.Txt(p.Rt, "", _heading, 15, new Color(1f, .5f, .4f),
                TextAnchor.MiddleCenter, new Vector2(W, 20f));
            p.Badge.rectTransform.anchorMin = p.Badge.rectTransform.anchorMax = new Vector2(.5f, 0f);
            p.Badge.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            HudArt.Outline(p.Badge, 1.2f);
            return p;
        }

        /// <summary>
        /// Examples: 2,500,000 gives "2.5M", 15,000 gives "15.0k", 9,999 gives "9,999" with the
        /// culture's group separator.
        /// </summary>
        static string Short(float v)
        {
            if (v >= 1e6f) return (v / 1e6f).ToString("0.0") + "M";
            return v >= 1e4f ? (v / 1000f).ToString("0.0") + "k" : v.ToString("N0");
        }

        static string NameOf(ShipHullHealth h)
        {
            var cp = h.GetComponent<Net.Profiles.CaptainProfile>();
            // Uses the captain's name when one is set, otherwise a prettified form of the object's
            // name.
            return cp != null && !string.IsNullOrEmpty(cp.CaptainName) ? cp.CaptainName : CombatHud.PrettyName(h.name);
        }

        // Portrait per ship: the NPC's visual or the player's design, loaded from
        // HudV2/Portraits and cached (a missing one is cached as null).
        static Sprite PortraitOf(ShipHullHealth h, out string key)
        {
            key = null;
            var npc = h.GetComponent<NpcIdentity>();
            var cp = h.GetComponent<Net.Profiles.CaptainProfile>();
            if (npc != null && npc.Type != null && !string.IsNullOrEmpty(npc.Type.visual))
                key = "npc_" + npc.Type.visual;
            else if (cp != null && !string.IsNullOrEmpty(cp.Design))
                key = "design_" + cp.Design;
            // Neither an NPC visual nor a design was found. Nothing is cached and the caller falls
            // back to the generic icon.
            if (key == null)
                return null;
            if (Portraits.TryGetValue(key, out var sp))
                return sp;
            var t = Resources.Load<Texture2D>("HudV2/Portraits/" + key);
            sp = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f)) : null;
            Portraits[key] = sp;
            return sp;
        }

        void Fill(Plate p, ShipHullHealth h, bool sunk)
        {
            var portrait = PortraitOf(h, out var key);
            // The sprite and tint are set again only when the key changes. The initial "?" key
            // never equals a real key or null, so the first Fill always sets them.
            if (key != p.PortraitKey)
            {
                p.PortraitKey = key;
                p.Icon.sprite = portrait != null ? portrait : (p.Attacker ? _iconAttacker : _iconTarget);
                // The fallback icon keeps its aspect and is tinted red for attackers or gold for
                // targets; a real portrait fills the well untinted.
                p.Icon.preserveAspect = portrait == null;
                p.Icon.color = portrait != null ? Color.white : (p.Attacker ? new Color(1f, .55f, .45f) : new Color(1f, .86f, .5f));
            }
            p.Name.text = NameOf(h);
            float n = sunk ? 0f : h.Normalized;
            p.Fill.fillAmount = n;
            // Colour bands: above 0.5 green, above 0.25 up to 0.5 yellow, otherwise red; exactly
            // 0.5 is yellow. A sunk ship shows an empty red bar.
            p.Fill.color = n > .5f ? new Color(.25f, .72f, .30f) : (n > .25f ? new Color(.9f, .7f, .2f) : new Color(.9f, .28f, .22f));
            p.Hp.text = sunk ? "Sunk" : Short(h.Hp) + " / " + Short(h.MaxHp);
        }

        // On mobile, while event cards are shown and overlap the plates vertically, the panel
        // steps sideways just enough to clear the cards, and eases back once they close.
        // Layout editing or a custom offset leaves the panel where it is.
        Vector2 _home;
        float _aside;
        void StepAsideOfEventCards()
        {
            if (!MobileControls.Active || _root == null || Settings.HudLayout.Editing
                || Settings.HudLayout.Offset("plates_tl") != Vector2.zero)
            {
                // Someone arranged the panel themselves (PC drag or a phone layout): the plates
                // do not pull their start point back under a new arrangement.
                return;
            }
            float want = 0f;
            if (Events.EventHud.CardsShown)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. So c[0].x
                // is the left edge, c[1].y the top and c[0].y the bottom.
                var c = new Vector3[4];
                {
                    float left = float.MaxValue, top = float.MinValue, bottom = float.MaxValue;
                    void Consider(Plate pl)
                    {
                        // A plate that has almost faded out no longer counts toward the area to
                        // clear.
                        if (pl == null || pl.Rt == null || !pl.Rt.gameObject.activeInHierarchy
                            || pl.Group != null && pl.Group.alpha < 0.05f)
                        {
                            return;
                        }
                        pl.Rt.GetWorldCorners(c);
                        left = Mathf.Min(left, c[0].x);
                        top = Mathf.Max(top, c[1].y);
                        bottom = Mathf.Min(bottom, c[0].y);
                    }
                    Consider(_target);
                    foreach (var pl in _right)
                    {
                        Consider(pl);
                    }
                    // With no visible plate the method returns before easing, so _aside keeps its
                    // current value.
                    if (left == float.MaxValue)
                        return;
                    float scale = Mathf.Max(0.01f, _root.lossyScale.x);
                    var block = Events.EventHud.CardsScreenRect;
                    // Only cards that actually overlap the plates vertically push them aside.
                    if (block.yMax > bottom && block.yMin < top)
                    {
                        // left already includes the current offset, so the needed extra shift is
                        // added to _aside and divided by the scale to get anchored units. Example:
                        // cards end at 500, plates start at 450, scale 1, _aside 0 gives a target
                        // of 62.
                        want = Mathf.Max(0f, _aside + (block.xMax + 12f - left) / scale);
                    }
                }
            }
            // Eases at 1200 units per second of unscaled time, so it still moves when the game's
            // time scale is changed.
            _aside = Mathf.MoveTowards(_aside, want, Time.unscaledDeltaTime * 1200f);
            _root.anchoredPosition = _home + new Vector2(_aside, 0f);
        }

        /// <summary>
        /// Runs after other updates each frame, so targeting, cannon state and hits from this frame
        /// are already in place.
        /// </summary>
        void LateUpdate()
        {
            StepAsideOfEventCards();
            var local = MapRuntime.LocalShip();
            var targeting = local != null ? local.GetComponent<ShipTargeting>() : null;
            var cur = targeting != null ? targeting.Current : null;
            // Show the target only while the cannons are attacking it.
            var cannons = local != null ? local.GetComponent<ShipCannonBattery>() : null;
            // A selected target is shown only while the battery is attacking it; a ship with no
            // battery never shows one.
            if (cur != null && (cannons == null || !cannons.Attacking))
                cur = null;
            Ships.SelectionRing.Ensure();
            var editing = Settings.HudLayout.Editing;

            // When the target goes away, a sunk one is kept for 1.5 seconds and shown as "Sunk".
            // Any other target, or one whose timer ran out, is cleared at once.
            if (cur == null && _sunkTarget != null && _sunkTarget.IsSunk && _sunkT > 0f)
                _sunkT -= Time.deltaTime;
            else if (cur != null)
            { _sunkTarget = cur; _sunkT = 1.5f; }
            else
                _sunkTarget = null;

            var shown = cur != null ? cur : _sunkTarget;
            if (shown != null || editing)
            {
                if (_target == null)
                    _target = Build("TargetPlate", false);
                // The target plate sits 162 units left of the root's top centre; attacker plates
                // sit the same distance to the right.
                _target.Rt.anchoredPosition = new Vector2(-(W / 2f + Gap * 2f), 0f);
                // Fades in at 6 alpha per second (about 0.17 s) and out at 4 (0.25 s).
                _target.Group.alpha = Mathf.MoveTowards(_target.Group.alpha, 1f, Time.deltaTime * 6f);
                if (shown != null)
                    Fill(_target, shown, cur == null);
                else
                {
                    _target.Name.text = L10n.T("Your target");
                    _target.Hp.text = "HP";
                    _target.Fill.fillAmount = 1f;
                }
                // The badge appears only while the ship being attacked has itself hit the local
                // ship within the last ten seconds.
                _target.Badge.text = shown != null && cur != null && Attackers.TryGetValue(shown, out var at)
                    && Time.time - at < AttackerMemory ? "⚔ fighting back" : "";
            }
            else if (_target != null)
                _target.Group.alpha = Mathf.MoveTowards(_target.Group.alpha, 0f, Time.deltaTime * 4f);

            var attackers = new List<(ShipHullHealth h, float at)>();
            var stale = new List<ShipHullHealth>();
            // Stale entries are gathered first and removed after the loop, because the dictionary
            // cannot be changed while it is enumerated. The current target is left out here
            // because it already has the left plate.
            foreach (var kv in Attackers)
            {
                var h = kv.Key;
                if (h == null || h.IsSunk || Time.time - kv.Value > AttackerMemory || !h.gameObject.activeInHierarchy)
                    stale.Add(h);
                else if (h != cur)
                    attackers.Add((h, kv.Value));
            }
            foreach (var h in stale) Attackers.Remove(h);
            // Most recent hit first, so the top plate is the latest attacker.
            attackers.Sort((a, b) => b.at.CompareTo(a.at));
            var visible = Mathf.Min(MaxAttackers, attackers.Count);

            if (_more == null)
            {
                _more = HudArt.Txt(_root, "", _heading, 17, new Color(1f, .6f, .5f),
                    TextAnchor.MiddleCenter, new Vector2(W, 22f));
                _more.rectTransform.anchorMin = _more.rectTransform.anchorMax = new Vector2(.5f, 1f);
                HudArt.Outline(_more, 1.2f);
            }
            // Five attackers, for example, gives "+2 more attacking".
            _more.text = attackers.Count > MaxAttackers
                ? "+" + (attackers.Count - MaxAttackers) + " more attacking" : "";
            // Below the third attacker plate, whose bottom edge is at -210 (two steps of 72 plus
            // 66).
            _more.rectTransform.anchoredPosition = new Vector2(W / 2f + Gap * 2f, -224f);

            // While the layout is being edited, keep one attacker plate so the panel can be
            // dragged and framed.
            if (editing && visible == 0)
                visible = 1;
            // The plate list only grows. Plates beyond the visible count stay and fade out.
            while (_right.Count < visible)
                _right.Add(Build("AttackerPlate", true));
            for (int i = 0; i < _right.Count; i++)
            {
                var p = _right[i];
                bool on = i < visible;
                p.Rt.anchoredPosition = new Vector2(W / 2f + Gap * 2f, -i * (H + Gap));
                p.Group.alpha = Mathf.MoveTowards(p.Group.alpha, on ? 1f : 0f, Time.deltaTime * (on ? 6f : 4f));
                if (!on)
                    continue;
                if (i < attackers.Count)
                {
                    Fill(p, attackers[i].h, false);
                    p.Badge.text = "";
                    // Same-named ships get a letter suffix (A, B, C…) so it is clear which one
                    // is hitting you.
                    var same = p.Name.text;
                    // below counts same-named visible attackers ranked above this one; total
                    // counts all of them, this one included.
                    int total = 0, below = 0;
                    for (int k = 0; k < visible && k < attackers.Count; k++)
                        if (NameOf(attackers[k].h) == same)
                        {
                            if (k < i) below++;
                            total++;
                        }
                    if (total > 1 || cur != null && NameOf(cur) == same)
                        p.Name.text = same + "  " + (char)('A' + below + (cur != null && NameOf(cur) == same ? 1 : 0));
                }
                else
                {
                    p.Name.text = L10n.T("Attacking you");
                    p.Hp.text = "HP";
                    p.Fill.fillAmount = 1f;
                }
            }
        }

        void OnDestroy()
        {
            // Only the registered instance clears the static reference, so a second copy being
            // destroyed leaves it in place.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Holds the UI parts of one plate. PortraitKey starts as "?" so the first Fill always
        /// applies the sprite.
        /// </summary>
        private sealed class Plate
        {
            public RectTransform Rt;
            public Image Icon, Fill;
            public Text Name, Hp, Badge;
            public CanvasGroup Group;
            public bool Attacker;
            public string PortraitKey = "?";
        }
    }
}
