/*
 * Creates on demand one persistent screen-overlay canvas and shows floating damage numbers and
 * short text labels above world points or moving transforms. ShowDamage and ShowLabel get an entry
 * from a reusable list through Take and Activate, then set its text, color, size and optional item
 * icon through Style, SetIcon and LayoutIcon. Each LateUpdate ages every active entry, projects
 * its world point through the main camera, and applies jitter, a scale pop and a fade. Declutter
 * then stacks overlapping entries in birth order. Callers reach the single instance only through
 * Ensure; the entry list, order list, icon cache and cached camera are shared by all these steps.
 */
using SeeFight3D.UI.Login;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    // Damage numbers on a single no-raycast overlay Canvas. Small pool that
    // reuses entries. Outgoing is gold with a dark outline, incoming is red,
    // plated is blue with a light outline; each number trails its source
    // upward and fades. Stacking hits on one foe are merged.
    public sealed class FloatingCombatText : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure; the object it belongs to survives scene loads, so one instance
        /// serves the whole session.
        /// </summary>
        private static FloatingCombatText _instance;

        /// <summary>
        /// Counters that this class only increments, all inside ShowDamage; DebugTakenValues gains
        /// one element per taken hit, merged or not.
        /// </summary>
        public static int DebugPlated;
        public static int DebugRed;
        public static int DebugDealt;
        public static int DebugPlateIcon;
        public static int DebugAttackIcon;
        public static readonly System.Collections.Generic.List<float> DebugTakenValues = new System.Collections.Generic.List<float>();
        public static float DebugTakenSum;

        /// <summary>
        /// Plated overrides both gold and red, and plated entries get LightRim while all others get
        /// DarkRim.
        /// </summary>
        private static readonly Color GoldC = new Color(1f, 0.55f, 0.12f);
        private static readonly Color TakenC = new Color(0.95f, 0.14f, 0.10f);
        private static readonly Color PlatedC = new Color(0.10f, 0.20f, 0.55f);
        private static readonly Color DarkRim = new Color(0.10f, 0.06f, 0.02f, 0.95f);
        private static readonly Color LightRim = new Color(0.86f, 0.92f, 1f, 0.95f);
        private static readonly Color HealC = new Color(0.50f, 1f, 0.60f);

        /// <summary>
        /// One reusable on-screen number. Active marks it in use, Born orders stacking, Pos is the
        /// projected position before declutter, and Push with PushVel is the smoothed vertical
        /// offset Declutter applies.
        /// </summary>
        private sealed class Entry
        {
            public RectTransform Rt;
            public Text Main, Sub;
            public Image Icon;
            public Outline Rim;
            public bool Plated;
            public Vector3 World;
            public Transform Follow;
            public Vector3 FollowOffset;
            public float Age, Life, Value;
            public Vector2 Jitter;
            public Kind Kind;
            public Color Color;
            public float BaseSize;
            public bool Active;
            public float Born;
            public Vector2 Pos;
            public float Push, PushVel;
        }
        /// <summary>
        /// ShowDamage only produces Dealt or Taken, and Style gives Heal a "+" prefix and every
        /// other kind "-".
        /// </summary>
        public enum Kind { Dealt, Taken, Heal, Label }

        private RectTransform _root;
        private Font _font, _italic;

        /// <summary>
        /// Returns the existing instance after the first call. Otherwise it builds the canvas:
        /// sorting order 90, scaled from a 1920x1080 reference with width and height weighted
        /// equally. Fonts come from LoginArtConfig when present, else the built-in LegacyRuntime
        /// font, and the italic falls back to the heading font.
        /// </summary>
        public static FloatingCombatText Ensure()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("FloatingCombatText", typeof(Canvas), typeof(CanvasScaler));
            DontDestroyOnLoad(go);
            Canvas c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 90;
            CanvasScaler s = go.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 0.5f;
            _instance = go.AddComponent<FloatingCombatText>();
            _instance._root = go.GetComponent<RectTransform>();
            LoginArtConfig cfg = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            _instance._font = cfg != null && cfg.headingFont != null ? cfg.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _instance._italic = cfg != null && cfg.bodyItalicFont != null ? cfg.bodyItalicFont : _instance._font;
            return _instance;
        }

        /// <summary>
        /// Wraps the whole texture from HudV2/Bar/ in a centered sprite. Missing textures are
        /// cached as null too, so a bad name is loaded only once.
        /// </summary>
        private Sprite ItemIcon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Sprite cached;
            if (_iconCache.TryGetValue(name, out cached)) return cached;
            Texture2D tex = Resources.Load<Texture2D>("HudV2/Bar/" + name);
            cached = tex != null ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : null;
            _iconCache[name] = cached;
            return cached;
        }
        private readonly System.Collections.Generic.Dictionary<string, Sprite> _iconCache = new System.Collections.Generic.Dictionary<string, Sprite>();

        // icon = item art shown beside the number; plated hits use the blue style.
        public void ShowDamage(Vector3 world, float value, Transform follow, bool takenByLocal, string icon = null, bool plated = false)
        {
            // The early return also skips the debug counters, so nothing is counted while numbers
            // are hidden.
            if (!Settings.GameSettings.ShowDamageNumbers) return;
            Kind kind = takenByLocal ? Kind.Taken : Kind.Dealt;
            if (takenByLocal) { if (plated) DebugPlated++; else DebugRed++; DebugTakenSum += value; DebugTakenValues.Add(value); }
            else DebugDealt++;
            // This lookup fills the icon cache, so the later ItemIcon calls for the same name are
            // cache hits.
            if (icon != null && ItemIcon(icon) != null) { if (takenByLocal) DebugPlateIcon++; else DebugAttackIcon++; }
            // Merge hits that land on the same foe: one growing number, not noise.
            foreach (Entry m in _entries)
            {
                // Merging needs the same kind, plating and non-null follow target, and an entry
                // under 0.5 s old; hits with no follow never merge. Example: two 40-point hits on
                // one foe 0.3 s apart show "-80".
                if (!m.Active || m.Kind != kind || m.Follow == null || m.Follow != follow || m.Age > 0.5f) continue;
                if (m.Plated != plated) continue;
                m.Value += value;
                if (icon != null) SetIcon(m, ItemIcon(icon));
                // Age 0.02 restarts both life and pop: the scale at that age is Lerp(1.9, 0.92,
                // 0.125) ≈ 1.78. Born is unchanged, so the merged number keeps its stack slot.
                m.Age = 0.02f; m.Life = 1.25f; Style(m);
                return;
            }
            Entry e = Take();
            e.Kind = kind; e.Value = value; e.Follow = follow;
            // Storing the hit point relative to the target keeps the number tracking the target as
            // it moves.
            e.FollowOffset = follow != null ? world - follow.position : Vector3.zero;
            e.World = world; e.Life = 1.25f;
            e.Plated = plated;
            e.Color = plated ? PlatedC : (takenByLocal ? TakenC : GoldC);
            e.Rim.effectColor = plated ? LightRim : DarkRim;
            SetIcon(e, ItemIcon(icon));
            // Taken numbers drift up and to the left; dealt numbers spread sideways with little
            // vertical shift.
            e.Jitter = takenByLocal ? new Vector2(Random.Range(-120f, -80f), Random.Range(45f, 75f)) : new Vector2(Random.Range(-60f, 60f), Random.Range(-10f, 20f));
            // A reused entry may still hold old sub text.
            e.Sub.text = "";
            Style(e);
        }

        // A short-lived text label (e.g. "Extra Hit") rendered with the italic
        // font and no damage icon.
        public void ShowLabel(Vector3 world, string text, Color color, Transform follow = null)
        {
            // Unlike ShowDamage, this ignores the ShowDamageNumbers setting and never merges. It
            // uses a fixed size of 38 instead of Style.
            Entry e = Take();
            e.Kind = Kind.Label; e.Value = 0f; e.Follow = follow;
            e.FollowOffset = follow != null ? world - follow.position : Vector3.zero;
            e.World = world; e.Life = 1.6f; e.Color = color;
            e.Jitter = new Vector2(Random.Range(-10f, 10f), 30f);
            e.Main.text = text; e.Plated = false; e.Rim.effectColor = DarkRim;
            SetIcon(e, null);
            e.BaseSize = 38f; e.Main.fontSize = 38; e.Main.font = _italic; e.Sub.text = "";
        }

        private void Style(Entry e)
        {
            // Size scales with log10 of the value. Values up to 10 give mod 0. At 100, mod = (2 −
            // 1) / 2.5 = 0.4, so dealt size = 40 + 32 × 0.4 = 52.8, drawn at 53. The largest size
            // is reached at about 3162. Taken numbers range only from 26 to 34.
            int n = Mathf.RoundToInt(e.Value);
            // Resets the font because a reused entry may still carry the italic label font.
            e.Main.font = _font;
            e.Main.text = (e.Kind == Kind.Heal ? "+" : "-") + n.ToString();
            float mod = Mathf.Clamp01((Mathf.Log10(Mathf.Max(1f, e.Value)) - 1f) / 2.5f);
            e.BaseSize = e.Kind == Kind.Taken ? Mathf.Lerp(26f, 34f, mod) : Mathf.Lerp(40f, 72f, mod);
            e.Main.fontSize = Mathf.RoundToInt(e.BaseSize);
            LayoutIcon(e);
        }

        private static void SetIcon(Entry e, Sprite s)
        {
            e.Icon.sprite = s;
            e.Icon.gameObject.SetActive(s != null);
            LayoutIcon(e);
        }

        /// <summary>
        /// The icon is square, at least 30 or 1.1 × BaseSize. The text moves right by half that
        /// side plus 3, and the icon sits left of the text's center by half the text width plus 3.
        /// Example: BaseSize 52.8 gives side 58.08 and text x 32.04.
        /// </summary>
        private static void LayoutIcon(Entry e)
        {
            if (!e.Icon.gameObject.activeSelf) { e.Main.rectTransform.anchoredPosition = Vector2.zero; return; }
            float side = Mathf.Max(30f, e.BaseSize * 1.1f);
            float tw = e.Main.preferredWidth;
            e.Icon.rectTransform.sizeDelta = new Vector2(side, side);
            e.Main.rectTransform.anchoredPosition = new Vector2(side * 0.5f + 3f, 0f);
            e.Icon.rectTransform.anchoredPosition = new Vector2(-tw * 0.5f - 3f, 0f);
        }

        /// <summary>
        /// Full width of text plus icon and gap, never under 60; Declutter uses it for horizontal
        /// overlap.
        /// </summary>
        private static float DrawnWidth(Entry e)
        {
            return Mathf.Max(60f, e.Main.preferredWidth + (e.Icon.gameObject.activeSelf ? e.Icon.rectTransform.sizeDelta.x + 6f : 0f));
        }

        /// <summary>
        /// Reuses the first inactive entry. If every entry is active, it builds a new hierarchy and
        /// adds it, so the list grows by one.
        /// </summary>
        private Entry Take()
        {
            foreach (Entry e in _entries)
                if (!e.Active) { Activate(e); return e; }
            GameObject go = new GameObject("Num", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(400f, 120f);
            Text main = MakeText(rt, _font, 52, new Vector2(0, 0));
            Outline rim = main.gameObject.AddComponent<Outline>();
            // Each hit replaces the rim color; the offset and the drop shadow below stay fixed.
            rim.effectColor = DarkRim; rim.effectDistance = new Vector2(2.5f, -2.5f);
            Shadow sh = main.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.55f); sh.effectDistance = new Vector2(0f, -5f);
            Text sub = MakeText(rt, _italic, 22, new Vector2(0, -40));
            sub.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            GameObject io = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            io.transform.SetParent(rt, false);
            Image ico = io.GetComponent<Image>();
            ico.raycastTarget = false; ico.preserveAspect = true;
            // Starts hidden because LayoutIcon and DrawnWidth test activeSelf to decide whether an
            // icon exists.
            io.SetActive(false);
            Entry ne = new Entry { Rt = rt, Main = main, Sub = sub, Icon = ico, Rim = rim };
            _entries.Add(ne);
            Activate(ne);
            return ne;
        }

        /// <summary>
        /// Resets age and push so a reused entry starts fresh; SetAsLastSibling draws the newest
        /// entry on top.
        /// </summary>
        private void Activate(Entry e)
        {
            e.Active = true; e.Age = 0f;
            // The sequence term separates entries activated in the same frame, which share
            // unscaledTime.
            e.Born = Time.unscaledTime + (_bornSeq++) * 0.00001f; // strict stacking order
            e.Push = e.PushVel = 0f;
            e.Rt.gameObject.SetActive(true);
            e.Rt.SetAsLastSibling();
        }
        private static int _bornSeq;

        /// <summary>
        /// Text overflows both ways, so long numbers neither wrap nor clip; raycasts are off, so
        /// the overlay never blocks clicks.
        /// </summary>
        private static Text MakeText(RectTransform parent, Font f, int size, Vector2 pos)
        {
            GameObject go = new GameObject("T", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = f; t.fontSize = size; t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = new Vector2(400f, 100f);
            t.rectTransform.anchoredPosition = pos;
            return t;
        }

        private void LateUpdate()
        {
            // Anchoring in LateUpdate keeps numbers glued to their targets'
            // final positions for the frame.
            if (_cam == null) _cam = Camera.main;
            // With no main camera, entries neither age nor expire until one exists.
            if (_cam == null) return;
            // Unscaled time keeps the numbers animating while the game's time scale is slowed or
            // zero.
            float dt = Time.unscaledDeltaTime;
            foreach (Entry e in _entries)
            {
                if (!e.Active) continue;
                e.Age += dt;
                float p = e.Age / e.Life;
                if (p >= 1f)
                {
                    e.Active = false;
                    e.Rt.gameObject.SetActive(false);
                    continue;
                }
                Vector3 wp = e.Follow != null ? e.Follow.position + e.FollowOffset : e.World;
                // Height grows with sqrt(p): 4 units at p = 0, 5.6 at p = 0.25, 7.2 at p = 1.
                wp += Vector3.up * (4f + 3.2f * Mathf.Sqrt(p)); // decelerating trail upward
                Vector3 sp = _cam.WorldToScreenPoint(wp);
                // Behind the camera the entry is hidden but keeps aging; Declutter skips it
                // because it checks activeSelf.
                if (sp.z <= 0f) { e.Rt.gameObject.SetActive(false); continue; }
                e.Rt.gameObject.SetActive(true);
                Vector2 local;
                // The camera argument is null because the canvas is screen-space overlay.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, sp, null, out local);
                // Jitter eases in over the first third of life, then x drifts a further 35% of
                // jitter x, scaled by p.
                local += e.Jitter * Mathf.Min(1f, p * 3f) + new Vector2(e.Jitter.x * 0.35f * p, 0f);
                // Keep below the clear band at the top (local px, center origin).
                local.y = Mathf.Min(local.y, _root.rect.height * 0.5f - TopCap);
                e.Pos = local;
                // Impact pop: bigger-overshoot first beat, then settle, then fade.
                float s = e.Age < 0.16f ? Mathf.Lerp(1.9f, 0.92f, e.Age / 0.16f)
                        : e.Age < 0.28f ? Mathf.Lerp(0.92f, 1f, (e.Age - 0.16f) / 0.12f) : 1f;
                e.Rt.localScale = Vector3.one * s;
                // Starts white and tints to the entry color over 0.18 s. Alpha stays full until p
                // = 0.62, then falls linearly; with Life 1.25 the fade starts at 0.775 s.
                Color c = Color.Lerp(Color.white, e.Color, Mathf.Clamp01(e.Age / 0.18f));
                c.a = 1f - Mathf.Clamp01((p - 0.62f) / 0.38f);
                e.Main.color = c;
                Color sc = e.Sub.color; sc = new Color(e.Color.r, e.Color.g, e.Color.b, c.a * 0.85f);
                e.Sub.color = sc;
                if (e.Icon.gameObject.activeSelf) e.Icon.color = new Color(1f, 1f, 1f, c.a);
            }
            // Runs after every Pos and scale is updated, because placement reads them for all
            // entries.
            Declutter(dt);
        }
        // Clear band at the top, deterministic stack order, live push when a
        // new number arrives, and never two numbers painted over each other.
        // Overlap scored against both items' scaled rect.
        private float Place(Entry e, int j, float wj, float hj, float dir)
        {
            float y0 = e.Pos.y;
            for (int k = 0; k < 8; k++)
            {
                bool clash = false;
                for (int i = 0; i < j; i++)
                {
                    Entry other = _order[i];
                    // Scale is floored at 1, so boxes grow during the pop but never shrink below
                    // normal size.
                    float o = Mathf.Max(1f, other.Rt.localScale.x);
                    float wi = (DrawnWidth(other) * 0.5f + 10f) * o;
                    float hi = (other.BaseSize * 0.62f + 8f) * o;
                    // Uses the other entry's pushed position, which is already resolved this frame
                    // because it sorts earlier.
                    Vector2 pi = other.Pos + new Vector2(0f, other.Push);
                    if (Mathf.Abs(e.Pos.x - pi.x) < wi + wj && Mathf.Abs(y0 - pi.y) < hi + hj)
                    {
                        y0 = pi.y + dir * (hi + hj);
                        clash = true;
                    }
                }
                if (!clash) break;
            }
            return y0;
        }

        private void Declutter(float dt)
        {
            _order.Clear();
            foreach (Entry e in _entries) if (e.Active && e.Rt.gameObject.activeSelf) _order.Add(e);
            // Sorting by Born keeps older numbers in place and moves newer ones around them.
            _order.Sort((a, b) => a.Born.CompareTo(b.Born));
            for (int i = 0; i < _order.Count; i++)
            {
                Entry e = _order[i];
                float o = Mathf.Max(1f, e.Rt.localScale.x);
                float wj = (DrawnWidth(e) * 0.5f + 10f) * o;
                float hj = (e.BaseSize * 0.62f + 8f) * o;
                float limit = _root.rect.height * 0.5f - TopCap;
                float y = Place(e, i, wj, hj, +1f);
                // If the upward slot would cross the top limit by more than 4 units, placement
                // retries downward.
                if (y + hj > limit + 4f) y = Place(e, i, wj, hj, -1f); // can't go up: drop below
                float target = y - e.Pos.y;
                // Entries younger than 0.12 s snap to their slot. Older ones glide there with a
                // 0.03 s SmoothDamp, so existing numbers slide aside.
                if (e.Age < 0.12f) { e.Push = target; e.PushVel = 0f; }
                else e.Push = Mathf.SmoothDamp(e.Push, target, ref e.PushVel, 0.03f, float.PositiveInfinity, dt);
                e.Rt.anchoredPosition = e.Pos + new Vector2(0f, e.Push);
            }
        }
        /// <summary>
        /// Cleared and refilled every frame by Declutter.
        /// </summary>
        private readonly System.Collections.Generic.List<Entry> _order = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Cached Camera.main, queried again while it is null.
        /// </summary>
        private Camera _cam;
        private readonly System.Collections.Generic.List<Entry> _entries = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Top band in canvas units. With a 1080-unit-tall root, numbers stay at or below y = 540 −
        /// 250 = 290.
        /// </summary>
        private const float TopCap = 250f;
    }
}
