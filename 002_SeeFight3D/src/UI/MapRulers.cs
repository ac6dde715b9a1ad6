/*
 * Frames the sea view with column and row rulers and works out which grid cell the local ship is
 * in, lighting the matching labels and publishing them as a static readout. MenuShotProbe, when
 * launched with --menu-shot, captures screenshots of the sea HUD, each loadout menu and the sea
 * chart, then writes a JSON result and quits. Create builds the whole ruler hierarchy once. After
 * that, LateUpdate fades the rulers in or out each frame, maps the ship's position onto the grid
 * and restyles only when the cell changes. Coords is shared static state, cleared whenever no ship
 * is present or the rulers are destroyed.
 */
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>The frame around the sea while sailing: a column ruler along the top (00..29) and a
    /// row ruler down the left (AA..BD), one mark per cell of the 30x30 sea grid. The ship's column
    /// and row are lit, and published as the "col row" readout in <see cref="Coords"/>.</summary>
    public sealed class MapRulers : MonoBehaviour
    {
        /// <summary>
        /// Cells sets the size of both label arrays, the anchor fractions used in layout and the
        /// world cell size, which is 2*half/Cells.
        /// </summary>
        public const int Cells = 30;
        public const float TopH = 22f;     // column strip height
        public const float LeftW = 30f;    // row strip width

        /// <summary>
        /// Indexed by column and row; LateUpdate clamps both indices to 0..Cells-1 before indexing.
        /// </summary>
        private readonly Text[] _cols = new Text[Cells];
        private readonly Text[] _rows = new Text[Cells];
        /// <summary>
        /// Each highlight band is created before its bar's ticks and labels, so as an earlier
        /// sibling it draws beneath them.
        /// </summary>
        private Image _colHi, _rowHi;
        private CanvasGroup _group;
        /// <summary>
        /// -1 means nothing is lit yet, so the first cell found is always applied.
        /// </summary>
        private int _lastCol = -1, _lastRow = -1;

        private static readonly Color Back = new Color(0.07f, 0.04f, 0.02f, 0.78f);
        private static readonly Color Tick = new Color(0.86f, 0.66f, 0.3f, 0.55f);
        private static readonly Color Label = new Color(0.93f, 0.86f, 0.7f, 0.90f);
        private static readonly Color Lit = new Color(1f, 0.84f, 0.36f, 1f);

        /// <summary>Two-letter row name: AA, AB, ... AZ, BA, ...</summary>
        public static string RowName(int j) =>
            $"{(char)('A' + j / 26)}{(char)('A' + j % 26)}";

        /// <summary>The local ship's cell as "col row" (e.g. "07 AC"); empty string when no ship.</summary>
        public static string Coords { get; private set; } = "";

        /// <summary>
        /// Stretches a full-screen child over hudRoot whose CanvasGroup neither blocks raycasts nor
        /// is interactable. _group is set here, before the first LateUpdate dereferences it.
        /// </summary>
        public static MapRulers Create(RectTransform hudRoot)
        {
            var go = new GameObject("MapRulers", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hudRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var r = go.AddComponent<MapRulers>();
            r._group = go.GetComponent<CanvasGroup>();
            r._group.blocksRaycasts = false;
            r._group.interactable = false;
            r.Build(rt);
            return r;
        }

        private static Sprite _white;
        /// <summary>
        /// One sprite over the built-in white texture, shared by all instances and tinted through
        /// Image.color.
        /// </summary>
        private static Sprite White()
        {
            if (_white != null) return _white;
            var tex = Texture2D.whiteTexture;
            return _white = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
        }

        private static Image Fill(Transform parent, string name, Color c)
        {
            var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(parent, false);
            img.sprite = White();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Anchored rect helper: (minX,minY,maxX,maxY) normalized + pixel offsets.</summary>
        private static void Span(RectTransform rt, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = offMin; rt.offsetMax = offMax;
        }

        private Text Txt(Transform parent, string s, int size)
        {
            // Uses the config's heading font when both the config and the font are non-null,
            // otherwise the built-in LegacyRuntime font.
            var cfg = Login.LoginArtConfig.Load();
            var f = cfg != null && cfg.headingFont != null
                ? cfg.headingFont
                : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var t = new GameObject("T", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.font = f;
            t.fontSize = size;
            t.text = s;
            t.color = Label;
            t.alignment = TextAnchor.MiddleCenter;
            // With overflow on both axes, a label is drawn in full even if it is larger than its
            // cell.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private void Build(RectTransform root)
        {
            // The rulers start 48px below the top of the screen.
            float top = 48f;

            var bar = Fill(root, "TopRuler", Back).rectTransform;
            // The bar runs from LeftW px in from the left edge to the right edge, with its top 48
            // px and its bottom 70 px below the screen top.
            Span(bar, new Vector2(0, 1), new Vector2(1, 1), new Vector2(LeftW, -top - TopH), new Vector2(0, -top));
            _colHi = Fill(bar, "ColLit", new Color(Lit.r, Lit.g, Lit.b, .28f));
            for (int i = 0; i < Cells; i++)
            {
                // 30 cells over the remaining width above the left ruler.
                Span(Fill(bar, "Tick", Tick).rectTransform, new Vector2(i / (float)Cells, 0), new Vector2(i / (float)Cells, 1), new Vector2(0, 0), new Vector2(1.5f, -8));
                var lbl = Txt(bar, i.ToString("00"), 14);
                Span(lbl.rectTransform, new Vector2(i / (float)Cells, 0), new Vector2((i + 1) / (float)Cells, 1), Vector2.zero, Vector2.zero);
                _cols[i] = lbl;
            }
            // Hairline along the bottom edge of the column ruler.
            Span(Fill(bar, "Edge", Tick).rectTransform, new Vector2(0, 0), new Vector2(1, 0), Vector2.zero, new Vector2(0, 1.5f));

            var side = Fill(root, "LeftRuler", Back).rectTransform;
            // The left ruler runs from the screen bottom up to the column ruler's lower edge (70
            // px below the top) and is LeftW wide.
            Span(side, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(LeftW, -top - TopH));
            _rowHi = Fill(side, "RowLit", new Color(Lit.r, Lit.g, Lit.b, .28f));
            for (int j = 0; j < Cells; j++)
            {
                // Row 0..29 runs downward; top-to-bottom here matches index order.
                float y0 = 1f - (j + 1) / (float)Cells, y1 = 1f - j / (float)Cells;
                // A 1.5 px tick sits on each row's top edge and stops 10 px short of the right
                // side.
                Span(Fill(side, "Tick", Tick).rectTransform, new Vector2(0, y1), new Vector2(1, y1), new Vector2(0, -1.5f), new Vector2(-10, 0));
                var lbl = Txt(side, RowName(j), 13);
                Span(lbl.rectTransform, new Vector2(0, y0), new Vector2(1, y1), Vector2.zero, Vector2.zero);
                _rows[j] = lbl;
            }
            // Hairline along the right edge of the row ruler.
            Span(Fill(side, "Edge", Tick).rectTransform, new Vector2(1, 0), Vector2.one, new Vector2(-1.5f, 0), Vector2.zero);

            // Corner square so the rulers meet cleanly.
            Span(Fill(root, "Corner", Back).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -top - TopH), new Vector2(LeftW, -top));
        }

        private void LateUpdate()
        {
            var ship = MapRuntime.LocalShip();
            var z = SeaZoneTracker.Current;
            bool live = ship != null;
            // Moves alpha by 4 per unscaled second, so a full fade takes 0.25 s and is unaffected
            // by time scale.
            _group.alpha = Mathf.MoveTowards(_group.alpha, live ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            // The highlight and _lastCol/_lastRow are left as they are, so the same cell is not
            // restyled when the ship returns.
            if (!live) { Coords = ""; return; }

            // With no zone, half defaults to 600, giving a cell size of 40 and a grid spanning the
            // origin ±600.
            float half = z != null ? z.half : 600f;
            float cell = 2f * half / Cells;
            var off = z != null ? z.offset : Vector3.zero;
            var p = ship.transform.position;
            // For example, with half=600, offset 0 and p=(-310, y, 500): col = floor(290/40) = 7
            // and row = floor(100/40) = 2, so Coords becomes "07 AC". Rows count down from the +z
            // edge, and positions outside the grid clamp to the edge cells.
            int col = Mathf.Clamp(Mathf.FloorToInt((p.x - (off.x - half)) / cell), 0, Cells - 1);
            int row = Mathf.Clamp(Mathf.FloorToInt(((off.z + half) - p.z) / cell), 0, Cells - 1);
            Coords = $"{col:00} {RowName(row)}";

            if (col == _lastCol && row == _lastRow) return;
            // Restores the previous labels to the base sizes used in Build (14 and 13).
            if (_lastCol >= 0) { _cols[_lastCol].color = Label; _cols[_lastCol].fontSize = 14; }
            if (_lastRow >= 0) { _rows[_lastRow].color = Label; _rows[_lastRow].fontSize = 13; }
            _lastCol = col; _lastRow = row;
            _cols[col].color = Lit; _cols[col].fontSize = 16;
            _rows[row].color = Lit; _rows[row].fontSize = 15;

            Span(_colHi.rectTransform, new Vector2(col / (float)Cells, 0), new Vector2((col + 1) / (float)Cells, 1), Vector2.zero, Vector2.zero);
            // Uses the same flipped fractions as Build, so row 0 sits at the top.
            Span(_rowHi.rectTransform, new Vector2(0, 1 - (row + 1) / (float)Cells), new Vector2(1, 1 - row / (float)Cells), Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Clears Coords so readers do not see a stale cell after the rulers are gone.
        /// </summary>
        private void OnDestroy() => Coords = "";
    }

    /// <summary>Screenshot probe for the top menus, armed by --menu-shot &lt;dir&gt; outside batch mode.
    /// Once the local ship is present in the Ocean scene it captures the sea HUD, each loadout menu
    /// and the sea chart into that directory, writes menu_result.json and quits.</summary>
    public sealed class MenuShotProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene load. It does nothing in batch mode or when ProfileArgs.Get
        /// returns null for --menu-shot. Otherwise it adds at most one probe per Ocean load,
        /// skipping the load if a probe already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Application.isBatchMode || Net.Profiles.ProfileArgs.Get("--menu-shot") == null) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, _) =>
            {
                if (s.name != "Ocean" || UnityEngine.Object.FindAnyObjectByType<MenuShotProbe>() != null) return;
                new GameObject("MenuShotProbe").AddComponent<MenuShotProbe>()
                    ._dir = Net.Profiles.ProfileArgs.Get("--menu-shot");
            };
        }

        private string _dir;

        /// <summary>
        /// The wait counts unscaled frame time for up to 90 s while no ship is present. After that
        /// the run continues regardless, following a further 4 s settle.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(_dir);
            for (float t = 0; MapRuntime.LocalShip() == null && t < 90f; t += Time.unscaledDeltaTime) yield return null;
            yield return new WaitForSecondsRealtime(4f);

            // Read once; if it is null, only Unlimited entries count as held.
            var lo = Combat.ShipLoadout.Local;
            yield return Snap("01_sea_hud");

            // One frame per top menu, with the number of held kinds logged alongside.
            string log = "";
            foreach (var (cat, name) in new[]
            {
                (Combat.LoadoutCategory.Ammo, "02_ammo_menu"),
                (Combat.LoadoutCategory.Item, "03_items_menu"),
                (Combat.LoadoutCategory.BonusMap, "04_bonus_menu"),
            })
            {
                ActionBarHud.DebugOpenMenu(cat);
                // Gives the opened menu 0.8 s before it is captured.
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Snap(name);
                int held = 0;
                foreach (var e in Combat.LoadoutCatalog.All)
                    if (e.Category == cat && !e.Retired && (e.Unlimited || lo != null && lo.Has(e.Index))) held++;
                log += $"{cat}: {held} kinds held; ";
                ActionBarHud.DebugOpenMenu(cat); // toggle closed
                yield return new WaitForSecondsRealtime(0.4f);
            }

            // The chart step is skipped when no SeaChart exists; otherwise the chart is toggled
            // open, captured and toggled back.
            var chart = FindAnyObjectByType<SeaChart>();
            if (chart != null)
            {
                chart.Toggle();
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Snap("05_sea_chart");
                chart.Toggle();
            }

            // The JSON is assembled by hand with a UTC timestamp, ok always true and the
            // accumulated log text.
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "menu_result.json"),
                $"{{\"utc\":\"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\",\"ok\":true,\"log\":\"{log}\"}}");
            Application.Quit();
        }

        private System.Collections.IEnumerator Snap(string name)
        {
            // Waiting for end of frame lets the opened UI render before the capture is requested.
            // One more frame passes before the caller continues.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_dir, name + ".png"));
            yield return null;
        }
    }
}
