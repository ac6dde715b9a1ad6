/*
 * Draws a screen-space label over each ShipHullHealth in the scene, with a name, hull bar and
 * optional medal and deck squares, and keeps those labels in step with the ships every frame. A
 * scan every half second builds a Plate for each new hull and destroys plates whose hull is gone,
 * all held in one dictionary keyed by hull. Each LateUpdate then projects every plate onto the
 * chosen camera, decides visibility, and refreshes bar, name and captain details, collecting the
 * visible plates into a shared list. Declutter runs last on that list to pick which plates stay
 * shown and to move overlapping ones apart.
 */
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// Floating plate over every hull. The name is tinted by relation: red
    /// for a foe, pale for a merchant, blue for an ally and gold for your
    /// own ship. Captains get a rank medal. Below sit a green→amber→red hull
    /// bar and one small square per owned cannon deck, gold or teal.
    public sealed class ShipNameplates : MonoBehaviour
    {
        /// <summary>
        /// Per-hull UI state. Captain and Admiral are cached at build time. Src holds the object
        /// name the NPC label was last derived from.
        /// </summary>
        private sealed class Plate
        {
            public RectTransform Root;
            public Image Medal, HpFill;
            public Text Name;
            public Image[] Decks;
            public CaptainProfile Captain;
            public bool Admiral;
            public string Src;
        }

        /// <summary>
        /// Keys are Unity objects, so a destroyed hull compares equal to null here, which is how
        /// the scan finds stale entries.
        /// </summary>
        private readonly Dictionary<ShipHullHealth, Plate> _plates = new Dictionary<ShipHullHealth, Plate>();
        private const int MaxDeckSquares = 16;
        private readonly List<ShipHullHealth> _ships = new List<ShipHullHealth>();
        /// <summary>
        /// Visible plates for this frame: the plate, whether it is the local ship, and a squared
        /// distance used only for sorting.
        /// </summary>
        private readonly List<(Plate p, bool own, float d)> _vis = new List<(Plate, bool, float)>();
        private readonly List<Rect> _placed = new List<Rect>();
        private RectTransform _layer;
        private Sprite _white;
        private static readonly Color Hostile = new Color(1f, 0.55f, 0.48f);
        private static readonly Color Neutral = new Color(0.92f, 0.9f, 0.8f);
        private static readonly Color Friendly = new Color(0.62f, 0.86f, 1f);
        private static readonly Color Own = new Color(1f, 0.85f, 0.45f);
        private static readonly Color GoldDeck = new Color(0.96f, 0.77f, 0.3f);
        private static readonly Color EliteDeck = new Color(0.35f, 0.92f, 0.86f);
        /// <summary>
        /// Shared, growable buffer for Camera.GetAllCameras, so the per-frame camera search does
        /// not allocate.
        /// </summary>
        private static Camera[] _camBuf = new Camera[8];
        private float _scanT;

        /// <summary>
        /// In batch mode (headless) no overlay is built and callers get null.
        /// </summary>
        public static ShipNameplates Create()
        {
            if (Application.isBatchMode) return null;
            return new GameObject("ShipNameplates").AddComponent<ShipNameplates>();
        }

        private void Awake()
        {
            // Overlay canvas with sort order 5; plate positions are written as canvas units from
            // the bottom-left corner.
            var c = gameObject.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 5;
            var s = gameObject.AddComponent<CanvasScaler>();
            // Scales against 1600x900 with width and height weighted equally, so the canvas rect
            // used by Declutter is in these reference units, not pixels.
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1600, 900);
            s.matchWidthOrHeight = 0.5f;
            _layer = (RectTransform)transform;
            var w = Texture2D.whiteTexture;
            // A sprite from the built-in white texture lets each bar and square be tinted to any
            // solid colour.
            _white = Sprite.Create(w, new Rect(0, 0, w.width, w.height), new Vector2(0.5f, 0.5f));
        }

        /// The active on-screen camera with the highest depth places the
        /// plates. It falls back to Camera.main.
        private static Camera ScreenCamera()
        {
            int n = Camera.allCamerasCount;
            // Grows to twice the camera count so the buffer is not resized on every small change.
            if (_camBuf.Length < n) _camBuf = new Camera[n * 2];
            n = Camera.GetAllCameras(_camBuf);
            Camera best = null;
            for (int i = 0; i < n; i++)
            {
                var c = _camBuf[i];
                // Cameras that render into a texture are skipped, since they do not draw to the
                // screen.
                if (c == null || !c.isActiveAndEnabled || c.targetTexture != null) continue;
                if (best == null || c.depth > best.depth) best = c;
            }
            return best != null ? best : Camera.main;
        }

        private void LateUpdate()
        {
            var cam = ScreenCamera();
            // With no camera at all, plates keep their last position and state.
            if (cam == null) return;
            // Unscaled time keeps the scan running while the game is paused at timeScale zero.
            _scanT -= Time.unscaledDeltaTime;
            if (_scanT <= 0f)
            {
                _scanT = 0.5f;
                _ships.Clear();
                // A hull that spawns gets its plate within half a second at most.
                _ships.AddRange(FindObjectsByType<ShipHullHealth>());
                foreach (var ship in _ships)
                    if (ship != null && !_plates.ContainsKey(ship))
                        _plates[ship] = Build(ship);
                // Removals are gathered first because changing a dictionary while enumerating it
                // throws.
                var stale = new List<ShipHullHealth>();
                foreach (var kv in _plates)
                    if (kv.Key == null)
                    {
                        if (kv.Value.Root != null) Destroy(kv.Value.Root.gameObject);
                        stale.Add(kv.Key);
                    }
                foreach (var s in stale) _plates.Remove(s);
            }

            var local = MapRuntime.LocalShip();
            // Converts screen pixels to canvas units. With a 3200x1800 screen the canvas scale is
            // 2, so inv is 0.5 and a hull at pixel (1600, 900) lands at (800, 450), then 34 lower
            // at (800, 416).
            float inv = _layer.lossyScale.x > 0f ? 1f / _layer.lossyScale.x : 1f;
            _vis.Clear();
            foreach (var kv in _plates)
            {
                var ship = kv.Key;
                var p = kv.Value;
                if (ship == null || p.Root == null) continue;
                // Sunk hulls, hulls hidden by fog, and any plate while fog is suspended are not
                // shown.
                bool show = !ship.IsSunk && FogOfWar.CanSee(ship) && !FogOfWar.Suspended;
                // Admiral plates stay hidden whatever else applies.
                if (show && p.Admiral) show = false;
                bool own = local != null && ship.gameObject == local.gameObject;
                if (own && Settings.GameSettings.HideOwnPlate) show = false;
                if (!own && ship.IsPlayerShip && Settings.GameSettings.HideOtherPlates) show = false;
                Vector3 scr = Vector3.zero;
                if (show)
                {
                    // Projects a point 1.5 units below the hull; z is depth, and a value of zero
                    // or less means the point is behind the camera.
                    scr = cam.WorldToScreenPoint(ship.transform.position + Vector3.down * 1.5f);
                    show = scr.z > 0f;
                }
                if (p.Root.gameObject.activeSelf != show) p.Root.gameObject.SetActive(show);
                if (!show) continue;
                p.Root.anchoredPosition = new Vector2(scr.x, scr.y) * inv + new Vector2(0f, -34f);
                // Sort key is squared world distance to the local ship; without a local ship it
                // falls back to squared camera depth.
                _vis.Add((p, own, local != null
                    ? (ship.transform.position - local.transform.position).sqrMagnitude
                    : scr.z * scr.z));
                float pct = ship.Normalized;
                // The fill pivots on its left edge, so shrinking the width drains it toward the
                // left. At 0.6 it is 57.6 wide and green; at 0.3 amber; at exactly 0.25 red, since
                // both tests are strict.
                p.HpFill.rectTransform.sizeDelta = new Vector2(96f * pct, 6f);
                p.HpFill.color = pct > 0.5f ? new Color(0.35f, 0.85f, 0.4f)
                              : pct > 0.25f ? new Color(0.95f, 0.75f, 0.25f)
                              : new Color(0.95f, 0.3f, 0.25f);
                bool self = local != null && ship.gameObject == local.gameObject;
                // Applies only to plates without a CaptainProfile.
                if (p.Captain == null && p.Src != ship.name)
                {
                    // The object's name changed after build: re-derive the NPC name.
                    p.Src = ship.name;
                    p.Name.text = NpcName(ship.name);
                    var id = ship.GetComponent<SeeFight3D.Npc.NpcIdentity>();
                    p.Admiral = id != null && id.Type != null && id.Type.admiral;
                }
                // Runs every frame for tower hulls and overwrites the NPC name and colour set
                // above with the island owner tag.
                if (p.Captain == null && ship.name.Contains("_isle_tower_")) { IslePlate(ship, p); }
                if (p.Captain != null)
                {
                    int rank = p.Captain.Rank;
                    p.Medal.sprite = RankMedal.Get(rank);
                    p.Medal.enabled = true;
                    string captain = p.Captain.CaptainName;
                    string tag = p.Captain.GuildTag;
                    p.Name.text = (string.IsNullOrEmpty(tag) ? "" : "[" + tag + "] ")
                        + (string.IsNullOrEmpty(captain) ? "Captain" : captain);
                    p.Name.color = self ? Own : Friendly;
                    int gold = p.Captain.GoldDecks, elite = p.Captain.EliteDecks;
                    // Gold squares fill the first indices, teal follow. With 3 gold and 2 elite,
                    // squares 0 to 2 are gold, 3 and 4 teal, the rest off. Counts past 16 are cut
                    // at the array length, and the local ship shows none.
                    for (int i = 0; i < p.Decks.Length; i++)
                    {
                        bool on = i < gold + elite && !self;
                        p.Decks[i].enabled = on;
                        if (on) p.Decks[i].color = i < gold ? GoldDeck : EliteDeck;
                    }
                }
            }

            Declutter();
        }

        /// Shows your own plate and the 6 nearest others. Each shown plate
        /// that overlaps an already placed one is pushed up, 4 times at most.
        /// Other plates over the HUD areas or near the screen edges are hidden.
        private void Declutter()
        {
            if (_vis.Count == 0) return;
            // The local plate sorts first, then the rest by ascending distance, so nearer plates
            // claim space before farther ones are pushed.
            _vis.Sort((a, b) => a.own != b.own ? (a.own ? -1 : 1) : a.d.CompareTo(b.d));
            _placed.Clear();
            float sw = _layer.rect.width, sh = _layer.rect.height;
            int detailed = 0;
            foreach (var e in _vis)
            {
                var p = e.p;
                Vector2 pos = p.Root.anchoredPosition;
                // Every non-own entry uses one of the six slots, even one that is later hidden by
                // a screen-zone test below.
                bool detail = e.own || detailed < 6;
                if (!e.own) detailed++;
                if (detail && !e.own)
                {
                    // Push upward past any plate that is already placed.
                    var box = new Rect(pos.x - 60f, pos.y, 120f, 34f);
                    // Each pass moves the box 30 units up; a fourth push is applied without a
                    // further check, so a plate can rise at most 120 units and may still overlap.
                    for (int k = 0; k < 4; k++)
                    {
                        bool hit = false;
                        foreach (var r in _placed)
                        {
                            if (r.Overlaps(box)) { hit = true; break; }
                        }
                        if (!hit) break;
                        box.y += 30f; pos.y += 30f;
                    }
                    p.Root.anchoredPosition = pos;
                }
                // Tests use the canvas rect in reference units. On a 1600x900 canvas a plate at y
                // 775 is hidden, since 805 exceeds 800. The own plate is exempt from all zones.
                if ((pos.y + 30f > sh - 100f                                  // top panel
                    || (pos.x > sw - 300f && pos.y > sh - 420f)               // top-right corner
                    || (pos.y < 205f && Mathf.Abs(pos.x - sw * 0.5f) < 340f)  // bottom centre
                    || pos.x < 20f || pos.x > sw - 20f)                       // screen edges
                    && !e.own)
                    detail = false;
                // This can re-hide or re-show a plate that LateUpdate activated this frame; plates
                // left out of the list were already deactivated there.
                if (p.Root.gameObject.activeSelf != detail) p.Root.gameObject.SetActive(detail);
                if (detail)
                {
                    // Only shown plates occupy space, so hidden ones never push others.
                    _placed.Add(new Rect(pos.x - 60f, pos.y, 120f, 34f));
                    if (e.own) p.Root.SetAsLastSibling();   // your plate reads over any neighbour's
                }
            }
        }

        /// <summary>
        /// Builds the child hierarchy once per hull. A hull without a CaptainProfile gets an NPC
        /// name, no deck squares, and is tinted neutral for merchant names and hostile otherwise.
        /// </summary>
        private Plate Build(ShipHullHealth h)
        {
            var p = new Plate { Captain = h.GetComponent<CaptainProfile>() };
            var id = h.GetComponent<SeeFight3D.Npc.NpcIdentity>();
            p.Admiral = id != null && id.Type != null && id.Type.admiral;
            var rootGo = new GameObject("Plate_" + h.name, typeof(RectTransform));
            var root = rootGo.GetComponent<RectTransform>();
            root.SetParent(_layer, false);
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.sizeDelta = new Vector2(160f, 40f);
            p.Root = root;
            var head = ZoneBanner.HeadingFont();
            var nameGo = new GameObject("Name", typeof(RectTransform), typeof(Text));
            nameGo.transform.SetParent(root, false);
            p.Name = nameGo.GetComponent<Text>();
            p.Name.font = head; p.Name.fontSize = 15;
            p.Name.alignment = TextAnchor.MiddleCenter; p.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            p.Name.raycastTarget = false; p.Name.verticalOverflow = VerticalWrapMode.Overflow;
            p.Name.rectTransform.sizeDelta = new Vector2(220f, 26f);
            p.Name.rectTransform.anchoredPosition = new Vector2(8f, 10f);
            var outline = nameGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0.05f, 0.08f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            bool player = p.Captain == null;
            p.Name.text = player ? NpcName(h.name) : "Captain";
            p.Src = h.name;
            p.Name.color = player ? (h.name.StartsWith("Npc_Merchant") ? Neutral : Hostile) : Friendly;

            p.Medal = Img(root, "Medal", null, Color.white, new Vector2(22f, 22f), new Vector2(-62f, 10f));
            // Stays off until the captain branch in LateUpdate assigns a rank sprite.
            p.Medal.enabled = false;
            RoundedBar.Apply(Img(root, "HpBack", _white, new Color(0.02f, 0.08f, 0.1f, 0.85f),
                new Vector2(100f, 9f), new Vector2(0f, -6f)), 999f);
            // Sits at x -48 with a left pivot, spanning -48 to 48 inside the 100-wide backing bar
            // centred at 0.
            p.HpFill = Img(root, "HpFill", _white, Color.green, new Vector2(96f, 6f), new Vector2(-48f, -6f));
            p.HpFill.rectTransform.pivot = new Vector2(0f, 0.5f);
            RoundedBar.Apply(p.HpFill, 999f);
            p.Decks = new Image[player ? 0 : MaxDeckSquares];
            for (int i = 0; i < p.Decks.Length; i++)
            {
                // Two rows of eight squares 6.5 apart. Square 9 sits at x -26 + 6.5 + 3 = -16.5 on
                // the lower row at y -23.
                float x = -26f + ((i % 8) * 6.5f) + (i >= 8 ? 0f : 0f);
                float y = i < 8 ? -16f : -23f;
                p.Decks[i] = Img(root, "Deck" + i, _white, GoldDeck,
                    new Vector2(5f, 5f), new Vector2(x + 3f, y));
                p.Decks[i].enabled = false;
            }
            return p;
        }

        /// Island-tower plates take the owner tag of the nearest island keep
        /// (within 500 m). Your own guild's keep reads friendly, any other
        /// keep reads hostile.
        private static void IslePlate(ShipHullHealth h, Plate p)
        {
            var m = Events.GuildIslands.Live;
            if (m == null) return;
            Events.IsleState island = null;
            // Distances are compared squared, so 250000 is 500 squared.
            float bd = 250000f; // 500 m
            foreach (var o in m.islands)
            {
                // Only the horizontal XZ plane is compared; height is ignored.
                float dd = (new Vector2(o.keepX, o.keepZ)
                          - new Vector2(h.transform.position.x, h.transform.position.z)).sqrMagnitude;
                if (dd < bd) { bd = dd; island = o; }
            }
            if (island == null) return;
            // With no local profile this is an empty string; the length check on the owner id
            // below stops an unowned keep from matching it.
            string me = CaptainProfile.Local != null ? CaptainProfile.Local.GuildId : "";
            var nm = NpcName(h.name);
            p.Name.text = island.ownerTag.Length > 0 ? "[" + island.ownerTag + "] " + nm : nm;
            p.Name.color = island.ownerGuildId.Length > 0 && island.ownerGuildId == me ? Friendly : Hostile;
        }

        private static Image Img(RectTransform parent, string name, Sprite s, Color c, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            // Turning off raycast targets stops plates from catching pointer clicks meant for the
            // game.
            img.sprite = s; img.color = c; img.raycastTarget = false;
            img.rectTransform.sizeDelta = size; img.rectTransform.anchoredPosition = pos;
            return img;
        }

        private static string NpcName(string n)
        {
            // Unity adds "(Clone)" to instantiated copies; stripping it lets catalog and prefix
            // matching use the base name.
            n = n.Replace("(Clone)", "").Trim();
            // A catalog match wins; otherwise fixed prefixes map to generic names, with two
            // spellings accepted for each pirate class.
            var ty = SeeFight3D.Npc.NpcCatalog.FromName(n);
            if (ty != null) return ty.name;
            if (n.StartsWith("Npc_PirateLight") || n.StartsWith("Npc_LightPirate")) return "Pirate Raider";
            if (n.StartsWith("Npc_PirateHeavy") || n.StartsWith("Npc_HeavyPirate")) return "Pirate Man-o'-War";
            if (n.StartsWith("Npc_Merchant")) return "Merchant Galleon";
            return "Unknown vessel";
        }
    }
}
