/*
 * Builds a screen-space overlay HUD on its own root canvas and drives it each frame from the local
 * player's ship. Start loads the art and calls Rebuild to build the canvas. It then polls
 * BindLocal every half second until an owned player hull is found; until then Update keeps the
 * whole HUD transparent. Once bound, Update uses unscaled time to run the intro fade, the damage
 * vignette, the target frame, the compass strip, the chart and the kill feed. The chart is a
 * top-down orthographic camera rendering into a texture, with pooled blip images laid over it.
 * Chart zoom and filter are stored in SettingsStore. The hull list refreshed by UpdateMinimap is
 * also scanned by UpdateFeed, and _reportedSunk makes UpdateTarget and UpdateFeed report each
 * sinking only once.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.Ships;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using SeeFight3D.UI.Login;
using SeeFight3D.UI.Settings;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The combat HUD: a target frame with a range light, a compass strip, a sea
    /// chart with zoom and a contact filter, and a kill report. Art lives in
    /// Resources/HudV2; the target frame and the chart register with
    /// <see cref="HudLayout"/> so the player can move them.
    /// </summary>
    public sealed class CombatHud : MonoBehaviour
    {
        /// <summary>
        /// Rebuild and OnDestroy find the HUD canvas by this name, so another object with the same
        /// name would be taken for it and destroyed.
        /// </summary>
        const string CanvasName = "CombatHudCanvas";
        /// <summary>
        /// Shared palette for the HUD's text, ticks and blips.
        /// </summary>
        static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        static readonly Color GoldHi = new Color(1f, 0.91f, 0.63f);
        static readonly Color Foam = new Color(0.91f, 0.96f, 0.94f);
        static readonly Color Muted = new Color(0.66f, 0.76f, 0.76f);
        static readonly Color HullC = new Color(0.86f, 0.20f, 0.14f);
        static readonly Color EnemyC = new Color(0.9f, 0.26f, 0.18f);
        /// <summary>Chart zoom steps, in world metres.</summary>
        static readonly float[] MiniRanges = { 150f, 300f, 600f };

        /// <summary>
        /// Filled in LoadArt: heading falls back to the built-in font, body to heading, italic to
        /// body, so none stays null.
        /// </summary>
        Font _heading, _body, _italic;
        /// <summary>
        /// Loaded once in LoadArt; any of these can be null when its resource is missing, and an
        /// Image with no sprite draws as a plain tinted rectangle.
        /// </summary>
        Sprite _panel, _barFrame, _barFill, _slot, _disc, _crest, _frameRing, _arrow, _vignetteSprite;
        Sprite _divider, _glow;

        RectTransform _root;
        CanvasGroup _rootGroup;
        /// <summary>
        /// The CanvasGroup fades the whole target dossier at once through its alpha.
        /// </summary>
        RectTransform _targetFrame; CanvasGroup _targetGroup;
        Text _targetName, _targetSub, _targetDist, _sunkStamp;
        Image _rangeLight;
        Bar _targetBar;
        /// <summary>
        /// The hull last shown in the frame; it stays set after targeting drops it, so UpdateTarget
        /// can see that it sank.
        /// </summary>
        ShipHullHealth _lastTarget;
        /// <summary>
        /// Eased visibility of the target frame, from 0 to 1, moved at 4 per second toward its
        /// goal.
        /// </summary>
        float _targetShown;
        /// <summary>
        /// Seconds left on the SUNK stamp; while above zero the stamp overrides the normal target
        /// display.
        /// </summary>
        float _stampT;

        RectTransform _compassStrip;
        RawImage _minimapImage;
        RectTransform _minimapRoot, _blipLayer;
        Image _playerArrow;
        Text _zoneText;
        /// <summary>
        /// Pooled blip images, reused by index every frame; Blip(i) grows the pool.
        /// </summary>
        readonly System.Collections.Generic.List<Image> _blips = new();
        Camera _miniCam;
        RenderTexture _miniRt;
        /// <summary>
        /// A plain 4×4 white sprite, used to draw player ships as squares on the chart.
        /// </summary>
        Sprite _white;
        /// <summary>
        /// Index into MiniRanges; the default of 1 gives a 300 m view radius.
        /// </summary>
        int _miniZoom = 1;
        /// <summary>Persisted chart zoom.</summary>
        const string ZoomKey = "SeeFight3D.MinimapZoom";
        /// <summary>
        /// One fog texture per zoom index, because the clear radius is the sight range divided by
        /// that zoom's view radius.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, Texture2D> _fogRings
            = new System.Collections.Generic.Dictionary<int, Texture2D>();
        RawImage _fogRing;
        Text _zoomLabel;
        Text _hint;
        /// <summary>
        /// Countdown that re-runs FitHint every half second instead of every frame.
        /// </summary>
        float _hintT;
        Image _zoomPlate;
        /// <summary>
        /// Seconds the zoom label has left; its alpha is this value divided by 0.4, so it stays
        /// fully opaque until its last 0.4 s.
        /// </summary>
        float _zoomLabelT;

        Image _vignette;
        /// <summary>
        /// Damage flash strength from 0 to 1; each hit adds to it and it decays at 1.4 per second.
        /// </summary>
        float _hurtFlash;
        RectTransform _feed;
        /// <summary>
        /// Each feed line's text paired with its age in seconds; index 0 is the newest line and
        /// sits at the top.
        /// </summary>
        readonly System.Collections.Generic.List<(Text, float)> _feedLines = new();
        /// <summary>
        /// BindLocal seeds this with the bound hull's HP, so binding itself never reads as damage.
        /// </summary>
        float _lastHp = -1f;
        /// <summary>
        /// -1 means the intro has not started; BindLocal sets it to 0 and Update raises it to 1
        /// over 0.9 s.
        /// </summary>
        float _introT = -1f;
        /// <summary>
        /// Hulls already announced, so each sinking gets only one feed line.
        /// </summary>
        readonly System.Collections.Generic.HashSet<ShipHullHealth> _reportedSunk = new();
        /// <summary>
        /// The zone last written to the label, compared by reference in UpdateZoneText.
        /// </summary>
        SeaWorld.Region _hudZone;

        /// <summary>The chart's view radius in world metres for the current zoom step.</summary>
        float MiniRange => MiniRanges[_miniZoom];
        /// <summary>
        /// The local player's hull; while it is null (unbound or destroyed), Update hides the HUD
        /// and BindLocal keeps looking.
        /// </summary>
        ShipHullHealth _player;
        ShipCannonBattery _battery;
        ShipTargeting _targeting;
        ShipMotor _motor;
        /// <summary>
        /// Snapshot of every hull, refreshed every 0.5 s by UpdateMinimap; UpdateFeed scans the
        /// same list.
        /// </summary>
        readonly System.Collections.Generic.List<ShipHullHealth> _ships = new();
        float _shipScanT;
        /// <summary>
        /// Compass scale: 3 px per degree, so the 600 px mask shows about 200 degrees of heading.
        /// </summary>
        const float PxPerDeg = 3f;

        /// <summary>
        /// One health bar's widgets and easing state: Shown is the drawn fill, TrailV the ghost
        /// trail behind it, and Hold the seconds before the trail starts to drop.
        /// </summary>
        sealed class Bar
        {
            public RectTransform Rt;
            public Image Fill, Trail, Frame;
            public Text Label;
            public string Prefix;
            public Color Color;
            public float Hold;
            public bool PulseLow;
            public float Shown = 1, TrailV = 1;
        }

        /// <summary>
        /// Draws nothing in batch mode. Otherwise it builds the HUD, polls for the player and hooks
        /// the render-pipeline camera events for the chart.
        /// </summary>
        void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            LoadArt();
            Rebuild();
            // BindLocal runs first after 0.2 s and then every 0.5 s for the object's lifetime; it
            // returns at once while a player is bound.
            InvokeRepeating(nameof(BindLocal), 0.2f, 0.5f);
            // Scene fog is switched off while the chart camera renders.
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += OnEndCamera;
        }

        /// <summary>
        /// Holds the scene fog setting between the begin and end callbacks of the chart camera's
        /// render.
        /// </summary>
        bool _fogWas;
        /// <summary>
        /// Unhooks the static pipeline events so they stop calling into this destroyed component,
        /// and releases the render texture.
        /// </summary>
        void OnDestroy()
        {
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= OnEndCamera;
            if (_miniRt != null) _miniRt.Release();
            // The canvas is a separate root object, not a child of this component, so it has to be
            // destroyed here by name.
            var self = GameObject.Find(CanvasName);
            if (self != null) Destroy(self);
        }

        void OnBeginCamera(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            // Only the chart camera is affected; every other camera renders with the scene's own
            // fog setting.
            if (cam != _miniCam) return;
            _fogWas = RenderSettings.fog;
            RenderSettings.fog = false;
        }

        void OnEndCamera(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            if (cam != _miniCam) return;
            // Puts back whatever fog setting was active before the chart camera rendered.
            RenderSettings.fog = _fogWas;
        }

        /// <summary>
        /// Fonts come from the login art config when present, and sprites from Resources paths;
        /// each sprite falls back to null when it is absent.
        /// </summary>
        void LoadArt()
        {
            var art = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _italic = art != null && art.bodyItalicFont != null ? art.bodyItalicFont : _body;
            _panel = Sp("Login/T_LoginPanel", 96);
            _crest = Sp("Login/T_LoginCrest", 0);
            _divider = Sp("Login/T_LoginDivider", 0);
            _glow = Sp("Login/T_LoginGlow", 0);
            _barFrame = Sp("HudV2/T_HudBarFrame", 24);
            _barFill = Sp("HudV2/T_HudBarFill", 0);
            _slot = Sp("HudV2/T_HudSlot", 40);
            _disc = Sp("HudV2/T_HudDisc", 0);
            _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            // The clean glass compass (compass/minimap v3); the older sextant ring is
            // down the chain as the fallback.
            _frameRing = HudArt.Get("hud3_minimap_frame", 0) ?? Sp("HudV2/T_MinimapFrame", 0);
            _arrow = Sp("HudV2/T_MinimapArrow", 0);
            _vignetteSprite = Sp("HudV2/T_HudDamageVignette", 0);
        }

        /// <summary>
        /// Returns the resource as a sprite if it was imported as one. Otherwise it wraps a texture
        /// of that path in a new sprite whose border is the same number of pixels on all four
        /// sides, for sliced drawing. It returns null when neither exists.
        /// </summary>
        static Sprite Sp(string path, float border)
        {
            var s = Resources.Load<Sprite>(path);
            if (s != null) return s;
            var t = Resources.Load<Texture2D>(path);
            return t == null ? null
                : Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, Vector4.one * border);
        }

        /// <summary>
        /// Tears down any existing HUD canvas and builds a fresh one; Destroy takes effect at the
        /// end of the frame, so the old canvas lingers until then.
        /// </summary>
        public void Rebuild()
        {
            var old = GameObject.Find(CanvasName);
            if (old != null) Destroy(old);
            // The pooled blips lived on the old canvas, so the pool must be emptied to match.
            _blips.Clear();

            var go = new GameObject(CanvasName,
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 100 draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 100;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 0.5 weighs width and height equally when scaling against the
            // 1920×1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            _root = go.GetComponent<RectTransform>();
            _rootGroup = go.GetComponent<CanvasGroup>();
            // The HUD starts invisible; the intro in Update fades it in once a player is bound.
            _rootGroup.alpha = 0f;

            // Created first, so as the earliest sibling the vignette draws beneath every later HUD
            // element.
            _vignette = Img(_root, "DamageVignette", _vignetteSprite, new Color(1, 1, 1, 0), Vector2.zero);
            Stretch(_vignette.rectTransform);

            BuildTargetFrame();
            BuildCompass();
            BuildMinimap();
            BuildFeed();
            ActionBarHud.Create(_root);
            TargetPlates.Create(_root);
            AdmiralFrame.Create(_root);
            TopMenuBar.Create(_root);
            MapRulers.Create(_root);
            MobileControls.Create(_root);
        }

        // ---------------------------------------------------------- target frame

        void BuildTargetFrame()
        {
            // The dossier is anchored at the top centre, 176 px down. It is registered as
            // "target", and UpdateTarget adds HudLayout.Offset("target") to its animated position.
            var img = Img(_root, "TargetFrame", _panel, Color.white, new Vector2(600, 132));
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 2.4f;
            _targetFrame = img.rectTransform;
            Anchor(_targetFrame, new Vector2(0.5f, 1), new Vector2(0, -176));
            _targetGroup = img.gameObject.AddComponent<CanvasGroup>();
            _targetGroup.alpha = 0f;
            HudLayout.Register("target", "Target frame", _targetFrame, new Vector2(600, 132), true);

            _targetName = Txt(_targetFrame, "", _heading, 30, new Color(1f, 0.82f, 0.74f),
                TextAnchor.MiddleCenter, new Vector2(520, 36));
            Place(_targetName.rectTransform, new Vector2(0, 34));
            Shadowed(_targetName, 2f);

            _targetSub = Txt(_targetFrame, "", _italic, 19, Muted, TextAnchor.MiddleLeft,
                new Vector2(300, 24));
            Place(_targetSub.rectTransform, new Vector2(-110, -38));

            _targetDist = Txt(_targetFrame, "", _body, 20, Foam, TextAnchor.MiddleRight,
                new Vector2(200, 24));
            Place(_targetDist.rectTransform, new Vector2(150, -38));
            _rangeLight = Img(_targetFrame, "Range", _disc, new Color(0.5f, 1, 0.6f), new Vector2(14, 14));
            Place(_rangeLight.rectTransform, new Vector2(262, -38));

            // The target bar has no low-health pulse.
            _targetBar = MakeBar(_targetFrame, "", EnemyC, new Vector2(0, 2), new Vector2(500, 26), false);

            // The stamp starts at zero alpha and is tilted 6 degrees; the second Place call below
            // is the one that counts, leaving it 6 px below centre.
            _sunkStamp = Txt(_targetFrame, "SUNK", _heading, 72, new Color(1f, 0.82f, 0.4f, 0),
                TextAnchor.MiddleCenter, new Vector2(500, 90));
            Place(_sunkStamp.rectTransform, new Vector2(0, 0));
            var shadow = _sunkStamp.gameObject.AddComponent<Outline>();
            shadow.effectColor = new Color(0.2f, 0.05f, 0.02f, 0.95f);
            shadow.effectDistance = new Vector2(3, -3);
            _sunkStamp.rectTransform.localRotation = Quaternion.Euler(0, 0, 6);
            Place(_sunkStamp.rectTransform, new Vector2(0, -6));
        }

        // ------------------------------------------------------------ compass

        void BuildCompass()
        {
            // A background bar sits 88 px below the top, and a 600 px RectMask2D clips a wide
            // strip that slides under a fixed centre needle.
            var back = Img(_root, "Compass", _barFrame, Color.white, new Vector2(640, 40));
            back.type = Image.Type.Sliced;
            back.pixelsPerUnitMultiplier = 1.6f;
            Anchor(back.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -88));
            var mask = new GameObject("Mask", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            mask.SetParent(back.rectTransform, false);
            mask.sizeDelta = new Vector2(600, 40);
            _compassStrip = new GameObject("Strip", typeof(RectTransform)).GetComponent<RectTransform>();
            _compassStrip.SetParent(mask, false);
            // Degree ratio held at 3 px/deg; cardinals land at every 45 degrees.
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Marks run from -360 to 720 degrees in 15-degree steps. The strip is shifted by 0 to
            // -1080 px and the mask shows ±300 px (±100 degrees), so both sides are always
            // covered, for example 350 ± 100 at a heading of 350.
            for (int deg = -360; deg <= 720; deg += PxPerDeg >= 3 ? 15 : 30)
            {
                // Folds any degree into 0..359, negatives included: -45 becomes ((-45 % 360) +
                // 360) % 360 = 315, which is labelled NW.
                int h = ((deg % 360) + 360) % 360;
                float x = deg * PxPerDeg;
                // Multiples of 45 get a name from index h/45. Multiples of 90 use the larger 24 pt
                // size, and north alone is tinted red.
                if (h % 45 == 0)
                {
                    Txt(_compassStrip, names[h / 45], _heading, h % 90 == 0 ? 24 : 18,
                        h == 0 ? new Color(1f, 0.55f, 0.4f) : GoldHi, TextAnchor.MiddleCenter,
                        new Vector2(60, 30)).rectTransform.anchoredPosition = new Vector2(x, 0);
                }
                else
                {
                    // diamond tick
                    var tick = Img(_compassStrip, "tick", null, new Color(Gold.r, Gold.g, Gold.b, 0.6f), new Vector2(2, 10));
                    tick.rectTransform.anchoredPosition = new Vector2(x, -4);
                }
            }
            // The needle is a child of the background, not the strip, so it stays centred while
            // the strip moves.
            var needle = Img(back.rectTransform, "Needle", null, GoldHi, new Vector2(3, 40));
            needle.raycastTarget = false;
        }

        // ------------------------------------------------------------- minimap

        void BuildMinimap()
        {
            _minimapRoot = new GameObject("Minimap", typeof(RectTransform)).GetComponent<RectTransform>();
            _minimapRoot.SetParent(_root, false);
            Anchor(_minimapRoot, new Vector2(1, 1), new Vector2(-172, -226));
            // The chart block is 320 px square, anchored to the top-right corner.
            _minimapRoot.sizeDelta = new Vector2(320, 320);
            // The chart block registers as one movable slot, so every ornament
            // moves together.
            HudLayout.Register("chart", "Sea chart", _minimapRoot, new Vector2(320, 370), false);
            // On mobile the chart shrinks and tucks closer into the corner.
            if (MobileControls.Active)
            { _minimapRoot.localScale = new Vector3(0.72f, 0.72f, 1); _minimapRoot.anchoredPosition = new Vector2(-128, -170); }
            // Clamping keeps a stored zoom that is out of range from indexing past MiniRanges.
            _miniZoom = Mathf.Clamp(SettingsStore.GetInt(ZoomKey, 1), 0, MiniRanges.Length - 1);

            // A hidden-graphic Mask clips the chart image, fog ring and blips to a 266 px square.
            var clip = Img(_minimapRoot, "Mask", null, Color.white, new Vector2(266, 266));
            var mask = clip.gameObject.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            // Rendered at 384 px with a 16-bit depth buffer and shown at 266 px.
            _miniRt = new RenderTexture(384, 384, 16, RenderTextureFormat.ARGB32) { name = "MinimapRT" };
            // The chart backdrop.
            _minimapImage = new GameObject("Chart", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            _minimapImage.transform.SetParent(clip.transform, false);
            _minimapImage.rectTransform.sizeDelta = new Vector2(266, 266);
            _minimapImage.texture = _miniRt;
            _minimapImage.color = new Color(0.92f, 0.97f, 1f);

            // Fog of war over the chart: the seen area stays clear-ish, the far
            // perimeter darkens like unexplored water.
            var fogImg = new GameObject("FogRing", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            fogImg.transform.SetParent(clip.transform, false);
            fogImg.rectTransform.sizeDelta = new Vector2(266, 266);
            fogImg.raycastTarget = false;
            _fogRing = fogImg;

            // Created after the fog ring, so the blips draw on top of the haze.
            _blipLayer = new GameObject("Blips", typeof(RectTransform)).GetComponent<RectTransform>();
            _blipLayer.SetParent(clip.transform, false);
            _blipLayer.sizeDelta = new Vector2(266, 266);
            // The chart zooms with the scroll wheel over it.
            clip.raycastTarget = true;
            // A positive scroll step lowers the index, which zooms in to a smaller radius;
            // SetChartZoom clamps at both ends.
            clip.gameObject.AddComponent<HudScroll>().Scroll = d => SetChartZoom(_miniZoom + (d > 0 ? -1 : 1));

            // The slim ring sliced in SlimFrame is preferred; the HudArt or older ring is used
            // only when its texture is missing.
            var ring = Img(_minimapRoot, "Ring", SlimFrame() ?? _frameRing, Color.white, new Vector2(310, 310));
            // A bordered frame re-slices to the fixed rim width.
            if (ring.sprite != null && ring.sprite.border.x > 0)
            {
                ring.type = Image.Type.Sliced;
                ring.fillCenter = false;
                // A sliced border draws at its pixel size divided by this multiplier, so the rim
                // always comes out 22 px: a 43 px border gives a multiplier of about 1.95.
                ring.pixelsPerUnitMultiplier = ring.sprite.border.x / FrameRim;
            }

            // The zoom indicator plate; it fades in with the label.
            _zoomPlate = Img(_minimapRoot, "ZoomPlate", _barFrame, new Color(1, 1, 1, 0),
                new Vector2(150, 30));
            _zoomPlate.type = Image.Type.Sliced;
            _zoomPlate.pixelsPerUnitMultiplier = 2f;
            _zoomPlate.rectTransform.anchoredPosition = new Vector2(0, -100);
            _zoomLabel = Txt(_minimapRoot, "", _heading, 19, GoldHi, TextAnchor.MiddleCenter,
                new Vector2(150, 30));
            _zoomLabel.rectTransform.anchoredPosition = new Vector2(0, -100);
            Shadowed(_zoomLabel, 2f);
            // The ring does not take raycasts, so scroll events pass through to the clip image
            // beneath it.
            ring.raycastTarget = false;

            // The player arrow stays at the chart's centre; UpdateMinimap only rotates it.
            _playerArrow = Img(_minimapRoot, "You", _arrow, Color.white, new Vector2(26, 26));

            // The region's name under the chart, fed from SeaZoneTracker.
            var zone = Img(_minimapRoot, "ZonePlate", _barFrame, Color.white,
                new Vector2(270, 36));
            zone.type = Image.Type.Sliced;
            zone.pixelsPerUnitMultiplier = 2f;
            // The zone plate sits 177 px below centre, under the 266 px chart; the 370 px height
            // registered above includes this row.
            Place(zone.rectTransform, new Vector2(0, -177));
            _zoneText = Txt(zone.rectTransform, "", _heading, 20, GoldHi,
                TextAnchor.MiddleCenter, new Vector2(260, 30));

            // The chart filter: the ships alone (default), or the gold
            // glitters. One view at a time, and the choice sticks.
            _showGlitters = SettingsStore.GetInt(FilterKey, 0) == 1;
            _filterShips = FilterButton("Ships", new Vector2(-105, -151), false);
            _filterGlitters = FilterButton("Glitters", new Vector2(105, -151), true);
            // Colours the two buttons for the stored choice.
            RefreshFilter();

            var camGo = new GameObject("MinimapCamera", typeof(Camera));
            _miniCam = camGo.GetComponent<Camera>();
            _miniCam.orthographic = true;
            // An orthographic size is half the view height in world units, so the texture spans
            // twice MiniRange in metres. ApplyChartZoom sets the same value again and also picks
            // the fog texture.
            _miniCam.orthographicSize = MiniRange;
            ApplyChartZoom();
            _miniCam.clearFlags = CameraClearFlags.SolidColor;
            _miniCam.backgroundColor = new Color(0.04f, 0.25f, 0.32f);
            _miniCam.nearClipPlane = 1f;
            // The camera is placed 420 m up in UpdateMinimap, so the 900 m far plane reaches 480 m
            // below sea level.
            _miniCam.farClipPlane = 900f;
            _miniCam.targetTexture = _miniRt;
            // With a depth of -50 the chart camera comes early in the camera order.
            _miniCam.depth = -50f;
            // No yaw: north stays up and the ship arrow turns.
            _miniCam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Draw everything except layer 1 (TransparentFX).
            _miniCam.cullingMask &= ~(1 << 1);
        }

        /// <summary>
        /// Cached across instances once a sprite has been made.
        /// </summary>
        static Sprite _slimFrame;
        /// <summary>
        /// Target on-screen rim width in pixels, used by the slice multiplier above.
        /// </summary>
        const float FrameRim = 22f;  // the chart rim width, in pixels

        /// <summary>The slimmer instrument ring, sliced straight from the v3 frame
        /// texture; null when that texture is missing.</summary>
        static Sprite SlimFrame()
        {
            if (_slimFrame != null) return _slimFrame;
            var t = Resources.Load<Texture2D>("HudV3/hud3_minimap_frame");
            if (t == null) return null;
            float border = t.width * 0.168f;
            return _slimFrame = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, Vector4.one * border);
        }

        /// <summary>
        /// Stored as 1 for the glitter view and 0 for ships.
        /// </summary>
        const string FilterKey = "SeeFight3D.MinimapFilter";  // 1 = glitters

        static bool _showGlitters;
        (Image box, Text label) _filterShips, _filterGlitters;

        (Image box, Text label) FilterButton(string label, Vector2 pos, bool glitters)
        {
            // The filter sits on the ledger plate; the old bronze frame stands in
            // when that art is missing.
            var plate = HudArt.Get("ledger_plate", 24f) ?? _barFrame;
            var box = Img(_minimapRoot, "Filter_" + label, plate, Color.white, new Vector2(100, 28));
            box.type = Image.Type.Sliced;
            box.pixelsPerUnitMultiplier = 2.4f;
            box.raycastTarget = true;
            Place(box.rectTransform, pos);
            var t = Txt(box.rectTransform, label, _heading, 16, GoldHi, TextAnchor.MiddleCenter,
                new Vector2(100, 26));
            Shadowed(t, 1.2f);
            box.gameObject.AddComponent<HudPointer>().Click = () =>
            {
                _showGlitters = glitters;
                SettingsStore.SetInt(FilterKey, glitters ? 1 : 0);
                RefreshFilter();
                SeeFight3D.Combat.CombatAudio.Ensure().PlayImpact(2.6f, 0.08f);
            };
            return (box, t);
        }

        /// <summary>
        /// Does nothing before the buttons exist. Otherwise it lights the active button and label
        /// and dims the other pair.
        /// </summary>
        void RefreshFilter()
        {
            if (_filterShips.box == null) return;
            var off = new Color(0.62f, 0.48f, 0.34f, 0.95f);
            _filterShips.box.color = !_showGlitters ? new Color(1f, 0.92f, 0.7f) : off;
            _filterGlitters.box.color = _showGlitters ? new Color(1f, 0.92f, 0.7f) : off;
            _filterShips.label.color = !_showGlitters ? GoldHi : Muted;
            _filterGlitters.label.color = _showGlitters ? GoldHi : Muted;
        }

        // -------------------------------------------------------------- feed

        void BuildFeed()
        {
            // An empty container anchored at the top right; Report adds lines to it and UpdateFeed
            // positions them.
            _feed = new GameObject("Feed", typeof(RectTransform)).GetComponent<RectTransform>();
            _feed.SetParent(_root, false);
            Anchor(_feed, new Vector2(1, 1), new Vector2(-196, -560));
            _feed.sizeDelta = new Vector2(340, 200);
        }

        // ---------------------------------------------------------- helpers

        Bar MakeBar(RectTransform parent, string prefix, Color c, Vector2 pos, Vector2 size, bool pulseLow)
        {
            var bar = new Bar { Prefix = prefix, Color = c, PulseLow = pulseLow };
            bar.Frame = Img(parent, "Bar_" + prefix, _barFrame, Color.white, size);
            bar.Frame.type = Image.Type.Sliced;
            bar.Frame.pixelsPerUnitMultiplier = 64f / size.y;
            RoundedBar.ApplyFrame(bar.Frame, size.y);
            bar.Rt = bar.Frame.rectTransform;
            Place(bar.Rt, pos);
            bar.Trail = Img(bar.Rt, "Trail", _barFill, new Color(1f, 0.92f, 0.62f, 0.95f),
                size - new Vector2(16, 12));
            bar.Trail.type = Image.Type.Filled;
            bar.Trail.fillMethod = Image.FillMethod.Horizontal;
            bar.Fill = Img(bar.Rt, "Fill", _barFill, c, size - new Vector2(16, 12));
            bar.Fill.type = Image.Type.Filled;
            bar.Fill.fillMethod = Image.FillMethod.Horizontal;
            RoundedBar.Apply(bar.Trail, 999f);
            RoundedBar.Apply(bar.Fill, 999f);
            bar.Label = Txt(bar.Rt, "", _heading, Mathf.RoundToInt(size.y * 0.62f), Color.white,
                TextAnchor.MiddleCenter, size);
            Shadowed(bar.Label, 1.5f);
            return bar;
        }

        // The bar eases toward its target and the ghost trail lingers behind it:
        // hull damage drops the trail a beat before the fill catches up.
        void UpdateBar(Bar b, float value01, string label, float dt)
        {
            // The hold is re-armed every frame while the fill is still above the value, so the
            // trail waits until 0.45 s after the fill catches up.
            if (value01 < b.Shown - 0.001f) b.Hold = 0.45f;
            // Worked case: from 1.0 to 0.6 the fill moves at 2.2 per second and arrives in about
            // 0.18 s. The trail then holds 0.45 s and falls at max(0.55, 0.4×1.7+0.2 = 0.88) per
            // second, slowing as the gap closes.
            b.Shown = Mathf.MoveTowards(b.Shown, value01, dt * 2.2f);
            // Healing lifts the trail at once, so it never lags on the way up.
            if (value01 > b.TrailV) b.TrailV = value01;
            if (b.Hold > 0f) b.Hold -= dt;
            else b.TrailV = Mathf.MoveTowards(
                b.TrailV, b.Shown, dt * Mathf.Max(0.55f, (b.TrailV - b.Shown) * 1.7f + 0.2f));
            // A dead value snaps everything to empty with no trail animation.
            if (value01 <= 0.0001f) { b.Shown = 0f; b.TrailV = 0f; b.Hold = 0f; }
            b.Fill.fillAmount = b.Shown;
            // The trail is never drawn shorter than the fill.
            b.Trail.fillAmount = Mathf.Max(b.TrailV, b.Shown);
            var col = b.Color;
            if (b.PulseLow && value01 < 0.3f)
            {
                // Below 30%, a pulsing bar blends up to 55% toward pale orange on a sine at 7
                // rad/s.
                float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);
                col = Color.Lerp(col, new Color(1f, 0.75f, 0.5f), s * 0.55f);
            }
            b.Fill.color = col;
            if (b.Label != null) b.Label.text = label;
        }

        /// <summary>
        /// Decorative images default to no raycasts so they don't swallow clicks; callers turn
        /// raycasts on where needed.
        /// </summary>
        Image Img(Transform parent, string name, Sprite s, Color c, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = s; img.color = c;
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        /// <summary>
        /// The string goes through L10n.T once at creation, and overflow is left unclipped so long
        /// text spills past the box.
        /// </summary>
        Text Txt(Transform parent, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
        {
            v = L10n.T(v);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = f; t.text = v; t.fontSize = size; t.color = c; t.alignment = a;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = box;
            return t;
        }

        /// <summary>
        /// Adds a dark Outline offset by d, used as a drop shadow for legibility.
        /// </summary>
        static void Shadowed(Text t, float d)
        {
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0.02f, 0.06f, 0.08f, 0.9f);
            o.effectDistance = new Vector2(d, -d);
        }

        static void Anchor(RectTransform rt, Vector2 anchor, Vector2 pos)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.anchoredPosition = pos;
        }

        /// <summary>Centre-anchors a child at the given offset; inside the player
        /// frame the anchor sits on the left edge instead.</summary>
        static void Place(RectTransform rt, Vector2 pos)
        {
            string parent = (rt.parent as RectTransform)?.name;
            bool target = parent == "PlayerFrame";
            rt.anchorMin = rt.anchorMax = target ? new Vector2(0f, 0.5f) : new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Fills the parent completely, with no margins.
        /// </summary>
        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // ------------------------------------------------------------ text

        /// <summary>A display name with no trailing "(Clone)".</summary>
        public static string PrettyName(string n) => Pretty(n);

        /// <summary>
        /// Empty or null gives "Unknown vessel". "(Clone)" is stripped before the catalog lookup; a
        /// catalog match wins, otherwise legacy prefixes apply and anything else is returned as is.
        /// </summary>
        static string Pretty(string n)
        {
            if (string.IsNullOrEmpty(n)) return "Unknown vessel";
            n = n.Replace("(Clone)", "").Trim();
            // Catalog-driven first: balance renames and new hulls read right
            // automatically. The legacy prefixes below stay as a fallback for
            // old boats and non-catalog objects.
            var def = NpcCatalog.FromName(n);
            if (def != null) return def.name;
            if (n.StartsWith("Npc_PirateLight") || n.StartsWith("Npc_LightPirate")) return "Pirate Raider";
            if (n.StartsWith("Npc_PirateHeavy") || n.StartsWith("Npc_HeavyPirate")) return "Pirate Man-o'-War";
            if (n.StartsWith("Npc_Merchant")) return "Merchant Galleon";
            if (n.StartsWith("PlayerShip_"))
            {
                var p = n.Split('_');
                // Takes the third underscore-separated piece: "PlayerShip_7_Gull" gives "Gull",
                // and a name with fewer pieces gives "Captain".
                return p.Length >= 3 ? p[2] : "Captain";
            }
            return n;
        }

        /// <summary>
        /// The subtitle under the name. Catalog flags are checked in order (boss, structure,
        /// creature, then merchant hull), so a boss that is also a structure reads "Boss".
        /// </summary>
        static string Kind(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            var def = NpcCatalog.FromName(n);
            if (def != null)
            {
                if (def.boss) return "Boss";
                if (def.structure) return "Tower · fires on sight";
                if (def.creature) return "Sea creature · fights back";
                return def.hull == NpcHull.Merchant ? "Neutral · trader" : "Fights back when attacked";
            }
            // "Npc_Merchant" is tested before the general "Npc_" prefix, so traders are never
            // labelled pirates.
            return n.StartsWith("Npc_Merchant") ? "Neutral · trader"
                : n.StartsWith("Npc_") ? "Hostile · pirate"
                : n.StartsWith("PlayerShip_") ? "Captain · the Elite" : "";
        }

        // ---------------------------------------------------------- update

        void BindLocal()
        {
            // Once bound this returns at once; it binds again only when Unity reports the player
            // hull as destroyed.
            if (_player != null) return;
            var go = MapRuntime.LocalShip();
            var hull = go != null ? go.GetComponent<ShipHullHealth>() : null;
            if (hull == null)
            {
                // Fallback when the map runtime has no local ship: the first hull whose
                // NetworkObject is owned by this client and is a player object.
                foreach (var h in FindObjectsByType<ShipHullHealth>())
                {
                    var no = h.GetComponent<NetworkObject>();
                    if (no != null && no.IsOwner && no.IsPlayerObject) { hull = h; break; }
                }
            }
            if (hull == null) return;
            _player = hull;
            _battery = hull.GetComponent<ShipCannonBattery>();
            _targeting = hull.GetComponent<ShipTargeting>();
            _motor = hull.GetComponent<ShipMotor>();
            // The zone label starts on the current map's name.
            var mapDef = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            // The zone label starts on the map's display name, with a fixed fallback when no map
            // definition is loaded.
            _zoneText.text = mapDef != null ? mapDef.displayName : "Emerald Reach";
            // Clearing the last zone makes UpdateZoneText overwrite the map name with the current
            // zone on the next frame.
            _hudZone = null;
            // Seeding the last HP here means binding does not trigger a damage flash.
            _lastHp = hull.Hp;
            _introT = 0f;
        }

        // The hint sits left of the action bar; hide it when the room there is too
        // narrow rather than clip the text, restore it the moment the column frees up.
        void FitHint()
        {
            var panel = ActionBarHud.Panel;
            if (_hint == null || panel == null || _root == null) return;
            var c = new Vector3[4];
            panel.GetWorldCorners(c);
            // Corner 0 is the action bar's bottom-left, in root-local space; 40 px margin and 24
            // px gap are taken from the room left of it.
            float roomPx = _root.InverseTransformPoint(c[0]).x - _root.rect.xMin - 40f - 24f;
            // Below 240 px of room the hint is hidden rather than squeezed.
            bool show = roomPx >= 240f;
            if (_hint.gameObject.activeSelf != show) _hint.gameObject.SetActive(show);
            if (!show) return;
            var want = new Vector2(Mathf.Min(470f, roomPx), 44f);
            // The width is capped at 470 px and rewritten only when it differs by more than 1 px.
            if ((_hint.rectTransform.sizeDelta - want).sqrMagnitude > 1f) _hint.rectTransform.sizeDelta = want;
        }

        void UpdateZoneText()
        {
            var zone = SeaZoneTracker.Current;
            // A reference comparison means the label is set only when a different zone object
            // appears.
            if (zone == null || ReferenceEquals(zone, _hudZone) || _zoneText == null) return;
            _hudZone = zone;
            _zoneText.text = zone.Label;
        }

        void Update()
        {
            UpdateZoneText();
            // The chart is hidden while the ledger is open.
            bool ledger = CaptainsLedgerWindow.Instance != null && CaptainsLedgerWindow.Instance.IsOpen;
            // SetActive is called only when the chart's state disagrees with the ledger, not every
            // frame.
            if (_minimapRoot != null && _minimapRoot.gameObject.activeSelf == ledger)
                _minimapRoot.gameObject.SetActive(!ledger);

            // Unscaled time keeps the HUD animating when Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            if ((_hintT -= dt) <= 0f) { _hintT = 0.5f; FitHint(); }
            if (_player == null)
            {
                if (_rootGroup != null) _rootGroup.alpha = 0f;
                return;
            }

            // Settle-in on first bind.
            if (_introT >= 0f && _introT < 1f)
            {
                // The intro advances by dt/0.9, so it runs for 0.9 s.
                _introT += dt / 0.9f;
                // A cubic ease-out over 0.9 s fades the HUD in and slides the chart in from the
                // right, then adds the player's layout offset. It runs only while _introT is
                // between 0 and 1, and BindLocal sets it to 0.
                float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(_introT), 3f);
                _rootGroup.alpha = e;
                _minimapRoot.anchoredPosition = new Vector2(Mathf.Lerp(200, -172, e), -226) + HudLayout.Offset("chart");
            }

            float hp = _player.Normalized;
            // Damage vignette pulse.
            if (_player.Hp < _lastHp - 0.01f)
            {
                // The hit is taken as a fraction of max HP; Max(1, …) keeps a zero max from
                // dividing by zero.
                float drop = (_lastHp - _player.Hp) / Mathf.Max(1f, _player.MaxHp);
                // Worked case: 100 damage against 1000 max is 0.1, so 0.08 + 0.6 is clamped to
                // 0.55. At half health that is scaled by Lerp(0.5, 1, 0.5) = 0.75, adding about
                // 0.41.
                float add = Mathf.Clamp(0.08f + drop * 6f, 0.08f, 0.55f) * Mathf.Lerp(0.5f, 1f, 1f - hp);
                _hurtFlash = Mathf.Min(1f, _hurtFlash + add);
            }
            _lastHp = _player.Hp;
            // At 1.4 per second a full flash fades in about 0.7 s.
            _hurtFlash = Mathf.Max(0f, _hurtFlash - dt * 1.4f);
            // Below 30% health a pulse starts, ramping from 0 weight at 30% to full at 5%, on top
            // of a 0.12 floor. At 5% the alpha swings between 0.37 and 0.57.
            float critical = hp < 0.3f ? (0.25f + 0.2f * Mathf.Sin(Time.time * 5.5f)) * Mathf.InverseLerp(0.3f, 0.05f, hp) + 0.12f : 0f;
            // Flash and critical pulse add together into one alpha, clamped to 1.
            _vignette.color = new Color(1f, 1f, 1f, Mathf.Clamp01(_hurtFlash * 0.85f + critical));

            UpdateTarget(dt);
            _targetGroup.alpha = 0f;
            _targetGroup.blocksRaycasts = false;
            UpdateCompass();
            UpdateMinimap();
            UpdateFeed(dt);
        }

        void UpdateTarget(float dt)
        {
            // A null Current means nothing is targeted, or the targeted object was destroyed.
            var t = _targeting != null ? _targeting.Current : null;
            // The kill just landed - feed a stamp so the frame can react
            // even on the frame the target object gets destroyed.
            if (t == null && _lastTarget != null && _lastTarget.IsSunk && _stampT <= 0f)
            {
                _stampT = 2.2f;
                Report(_lastTarget);
                if (_targetBar.Rt != null) _targetBar.Rt.gameObject.SetActive(false);
                _targetSub.text = L10n.T("Sent to the bottom");
                _targetDist.text = "";
            }
            // Sunk stamp override.
            if (_stampT > 0f)
            {
                _stampT -= dt;
                // e runs 0 to 1 over the stamp's 2.2 s.
                float e = 1f - _stampT / 2.2f;
                // Slam in with overshoot, hold, then fade.
                float scale = e < 0.12f ? Mathf.Lerp(2.4f, 1f, e / 0.12f) : 1f;
                _sunkStamp.rectTransform.localScale = Vector3.one * scale;
                _sunkStamp.color = new Color(1f, 0.82f, 0.4f, e < 0.85f ? 1f : (1f - e) / 0.15f);
                // The name fades out by e = 1/14, within about 0.16 s.
                _targetName.color = new Color(1f, 0.82f, 0.74f, Mathf.Lerp(1f, 0f, Mathf.Clamp01(e * 14f)));
                _targetSub.color = new Color(Muted.r, Muted.g, Muted.b, 0.85f);
                UpdateBar(_targetBar, 0f, "", dt);
                // The whole frame fades during the stamp's last 0.3 s.
                _targetGroup.alpha = _stampT > 0.3f ? 1f : (_stampT / 0.3f);
                if (_stampT <= 0f)
                {
                    // On expiry, colours and the bar are restored and _lastTarget is cleared, so
                    // the next target starts clean.
                    _lastTarget = null;
                    _sunkStamp.color = new Color(1, 1, 1, 0);
                    _targetName.color = new Color(1f, 0.82f, 0.74f);
                    _targetSub.color = Muted;
                    if (_targetBar.Rt != null) _targetBar.Rt.gameObject.SetActive(true);
                }
                // Returning here skips the normal target path for as long as the stamp runs.
                return;
            }

            // The dossier shows while a target is held or while the admiral
            // is arranging the HUD (otherwise the plate is nowhere to drag).
            float want = t != null || HudLayout.Editing ? 1f : 0f;
            _targetShown = Mathf.MoveTowards(_targetShown, want, dt * 4f);
            // Cubic ease-out of the linear visibility; as it appears, the frame slides down from
            // -120 to -176 px.
            float show = 1f - Mathf.Pow(1f - _targetShown, 3f);
            _targetGroup.alpha = show;
            _targetFrame.anchoredPosition =
                new Vector2(0, Mathf.Lerp(-120, -176, show)) + HudLayout.Offset("target");
            if (t == null) return;

            // When the target changes, the bar snaps to the new hull's health instead of easing
            // from the previous target's value.
            if (t != _lastTarget) { _lastTarget = t; _targetBar.Shown = _targetBar.TrailV = t.Normalized; }
            _targetName.text = Pretty(t.name);
            _targetSub.text = Kind(t.name);
            float dist = Vector3.Distance(_player.transform.position, t.transform.position);
            // Without a battery the range light compares against 75 m.
            float weaponRange = _battery != null ? _battery.RangeMeters : 75f;
            _targetDist.text = $"{dist:0} m";
            bool inRange = dist <= weaponRange;
            // Range light pulses green once the cannons can reach.
            _rangeLight.color = inRange
                ? new Color(0.5f, 1f, 0.6f, 0.75f + 0.25f * Mathf.Sin(Time.time * 6f))
                : new Color(1f, 0.4f, 0.3f, 0.9f);
            // HP is rounded up, so a hull at 0.2 HP reads 1 rather than 0.
            UpdateBar(_targetBar, t.Normalized, $"{Mathf.CeilToInt(t.Hp)} / {Mathf.CeilToInt(t.MaxHp)}", dt);
        }

        void UpdateCompass()
        {
            // Worked case: heading 90 moves the strip by -270 px, which puts E (built at x = 270)
            // under the needle.
            float yaw = (_player.transform.eulerAngles.y + 360f) % 360f;
            _compassStrip.anchoredPosition = new Vector2(-yaw * PxPerDeg, 0);
        }

        /// <summary>
        /// Builds a 256 px square haze texture. Each pixel's radius is measured from the centre as
        /// a fraction of the half-width. The haze ramps in between clear-0.06 and clear+0.2, and
        /// the outer 20% toward the square edge darkens further, for a peak alpha of 0.85.
        /// </summary>
        static Texture2D FogRingTexture(float clear)
        {
            const int s = 256;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            // Clamp wrap keeps the edge pixels from bleeding across to the opposite side.
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "MinimapFogRing";
            // A dark haze with low alpha over what lies beyond sight.
            var haze = new Color(0.16f, 0.12f, 0.08f);
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Sampling at pixel centres maps 0..255 onto -1..1 symmetrically.
                    float nx = (x + 0.5f) / s * 2f - 1f;
                    float ny = (y + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // clear inside the sight radius, soft edge around it
                    float halo = Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(clear - 0.06f, clear + 0.2f, r));
                    // square corners (the frame is a square ring)
                    float corner = Mathf.Clamp01((Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny)) - 0.8f) / 0.2f);
                    float a = Mathf.Clamp01(halo * 0.6f + corner * 0.25f);
                    px[y * s + x] = new Color(haze.r, haze.g, haze.b, a);
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>Test hook: step the chart zoom (persisted; indicator fades).</summary>
        public void DebugChartZoom(int step) => SetChartZoom(_miniZoom + step);

        /// <summary>The chart's current view radius, in world metres.</summary>
        public float ChartRange => MiniRange;

        /// <summary>
        /// Clamps to the available steps and does nothing when the step is unchanged, so scrolling
        /// past either end plays no sound. A change is saved, applied and announced; at index 0 the
        /// label reads "Chart 150 m" for 1.6 s.
        /// </summary>
        void SetChartZoom(int z)
        {
            z = Mathf.Clamp(z, 0, MiniRanges.Length - 1);
            if (z == _miniZoom) return;
            _miniZoom = z;
            SettingsStore.SetInt(ZoomKey, z);
            ApplyChartZoom();
            _zoomLabel.text = $"Chart {MiniRange:0} m";
            _zoomLabelT = 1.6f;
            SeeFight3D.Combat.CombatAudio.Ensure().PlayImpact(2.8f, 0.06f);
        }

        /// <summary>
        /// Sets the camera radius and swaps in that zoom's fog texture. The texture is built on
        /// first use, or again if the cached one was destroyed.
        /// </summary>
        void ApplyChartZoom()
        {
            if (_miniCam != null) _miniCam.orthographicSize = MiniRange;
            if (_fogRing != null)
            {
                if (!_fogRings.TryGetValue(_miniZoom, out var tex) || tex == null)
                {
                    // The clear radius is a fraction of the chart radius; with a 200 m sight
                    // range, zoom 300 gives 0.67 and the haze is full beyond about 0.87.
                    tex = FogRingTexture(GameBalanceManager.Settings.fogVisibleRange / MiniRange);
                    _fogRings[_miniZoom] = tex;
                }
                _fogRing.texture = tex;
            }
        }

        void UpdateMinimap()
        {
            if (_zoomLabel != null)
            {
                _zoomLabelT -= Time.unscaledDeltaTime;
                // The zoom plate follows the label's alpha.
                var c = _zoomLabel.color; c.a = Mathf.Clamp01(_zoomLabelT / 0.4f);
                _zoomLabel.color = c;
                if (_zoomPlate != null) _zoomPlate.color = new Color(1, 1, 1, c.a);
            }
            var pp = _player.transform.position;
            // The camera follows the player 420 m up without rotating, so north stays up.
            _miniCam.transform.position = new Vector3(pp.x, 420f, pp.z);
            // 133 px of travel per view radius keeps every blip inside the glass.
            float scale = 133f / MiniRange;
            // The yaw is negated because yaw turns clockwise seen from above, while a UI
            // z-rotation turns counter-clockwise.
            _playerArrow.rectTransform.localRotation =
                Quaternion.Euler(0, 0, -_player.transform.eulerAngles.y);

            // The scene is searched for hulls only every 0.5 s; in between, blips use the cached
            // list.
            _shipScanT -= Time.unscaledDeltaTime;
            if (_shipScanT <= 0f)
            {
                _shipScanT = 0.5f;
                _ships.Clear();
                _ships.AddRange(FindObjectsByType<ShipHullHealth>());
            }

            // Counts the blips handed out this frame across all three layers; those left over are
            // disabled at the end.
            int used = 0;
            foreach (var h in _ships)
            {
                // In the glitter view no ship blips are drawn.
                if (_showGlitters) break;   // the glitter view owns the chart
                // The player, sunk hulls, hulls hidden by fog of war and hulls beyond the view
                // radius are skipped; comparing squared distances avoids a square root.
                if (h == null || h == _player || h.IsSunk) continue;
                if (!FogOfWar.CanSee(h)) continue;
                var d = h.transform.position - pp;
                if (d.sqrMagnitude > MiniRange * MiniRange) continue;
                var blip = Blip(used++);
                bool playerShip = h.IsPlayerShip;
                bool targeted = _targeting != null && _targeting.Current == h;
                // Player ships draw as plain squares.
                if (playerShip) blip.sprite = _white;
                blip.color = targeted ? GoldHi
                    : playerShip ? new Color(0.92f, 0.12f, 0.1f) : new Color(1f, 0.55f, 0.1f);
                blip.rectTransform.sizeDelta = Vector2.one * (targeted ? 16f : (playerShip ? 10f : 11f));
                // World x maps to chart right and world z to chart up, matching the north-up
                // camera.
                blip.rectTransform.anchoredPosition =
                    new Vector2(d.x, d.z) * scale;
                blip.rectTransform.localRotation = Quaternion.identity;
            }
            // The glitter chart layer: gold motes where this client knows
            // they lie, so the captain reads the field before committing.
            foreach (var g in SeaGlitters.Live.Values)
            {
                if (!_showGlitters) break;
                var d = new Vector3(g.x - pp.x, 0, g.z - pp.z);
                if (d.sqrMagnitude > MiniRange * MiniRange) continue;
                // Glitters outside the current map are left off the chart.
                if (!MapIsolation.InCurrentMap(new Vector3(g.x, 0, g.z))) continue;
                var blip = Blip(used++);
                // Each glitter's pulse phase is offset by its id, so they don't flash in step.
                blip.color = SeaGlitters.Cycle(g.id, 0.65f + 0.35f * Mathf.Sin(Time.time * 4f + g.id));
                blip.rectTransform.sizeDelta = Vector2.one * 7f;
                blip.rectTransform.anchoredPosition = new Vector2(d.x, d.z) * scale;
                blip.rectTransform.localRotation = Quaternion.identity;
            }
            // Compass-edge exit pips: the named waters this one opens onto, on
            // a sea chart (one map) and a port chart (the whole region) alike.
            var curMap = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            var edgeZone = SeaWorld.Active ? SeaWorld.ZoneAt(pp) : null;
            if (curMap != null)
                for (int d = 0; d < 4; d++)
                {
                    Vector3 edgePos;
                    if (edgeZone != null)
                    {
                        if (SeaWorld.Neighbour(edgeZone, (EdgeDir)d) == null) continue;
                        // The edge point is computed in zone-local coordinates and shifted back by
                        // the zone offset.
                        edgePos = edgeZone.offset
                            + MapGrid.EdgePoint((EdgeDir)d, pp - edgeZone.offset);
                    }
                    else
                    {
                        if (MapGrid.Neighbour(curMap.id, (EdgeDir)d) == null) continue;
                        edgePos = MapGrid.EdgePoint((EdgeDir)d, pp);
                    }
                    var o = edgePos - pp;
                    Vector2 pos = new Vector2(o.x, o.z) * scale;
                    // Scales by the larger axis onto a square of half-size 124 px, just inside the
                    // 133 px rim: (300, 40) becomes (124, about 16.5).
                    float clampR = Mathf.Max(Mathf.Abs(pos.x), Mathf.Abs(pos.y));
                    if (clampR > 124f) pos *= 124f / clampR;   // just inside the rim
                    var blip = Blip(used++);
                    blip.color = new Color(0.45f, 1f, 0.88f);
                    blip.rectTransform.sizeDelta = Vector2.one * 14f;
                    blip.rectTransform.anchoredPosition = pos;
                    // Rotated 45 degrees so the square reads as a diamond.
                    blip.rectTransform.localRotation = Quaternion.Euler(0, 0, 45f);
                }
            // Blips left over from a busier frame are hidden, not destroyed.
            for (int i = used; i < _blips.Count; i++) _blips[i].enabled = false;
        }

        /// <summary>Reused chart blips; grows on demand (a busy arena sea).</summary>
        Image Blip(int i)
        {
            while (_blips.Count <= i)
            {
                var b = Img(_blipLayer, "Blip", _disc, Color.white, new Vector2(11, 11));
                _blips.Add(b);
            }
            _blips[i].enabled = true;
            _blips[i].sprite = _disc;   // dots; player ships override in the loop
            return _blips[i];
        }

        void Report(ShipHullHealth sunk)
        {
            // Already-reported hulls are ignored, so the target path and the feed scan together
            // produce one line per sinking.
            if (sunk == null || _reportedSunk.Contains(sunk)) return;
            _reportedSunk.Add(sunk);
            // The line sits on the ledger plate when that art is present; without
            // it the box stays clear and only the text shows.
            var plate = HudArt.Get("ledger_plate", 40f);
            // The box starts at zero alpha; UpdateFeed fades it in, and only when it has a plate
            // sprite.
            var box = Img(_feed, "FeedLine", plate, new Color(1, 1, 1, 0), new Vector2(340, 36));
            if (plate != null)
            {
                box.type = Image.Type.Sliced;
                HudArt.FitSliced(box, 36f);
            }
            // The pivot and anchor at the top right make UpdateFeed's offsets count from the
            // feed's corner.
            box.rectTransform.anchorMin = box.rectTransform.anchorMax = new Vector2(1, 1);
            box.rectTransform.pivot = new Vector2(1, 1);
            var t = Txt(box.rectTransform, "⚓  " + Pretty(sunk.name) + " sunk", _heading, 22, GoldHi,
                TextAnchor.MiddleCenter, new Vector2(340, 36));
            Shadowed(t, 1.5f);
            // The box is fitted to the text plus 46 px of padding, clamped between 160 and 360 px.
            box.rectTransform.sizeDelta = new Vector2(Mathf.Clamp(t.preferredWidth + 46, 160, 360), 36);
            t.rectTransform.sizeDelta = box.rectTransform.sizeDelta;
            // Inserted at index 0 with age zero, so the newest line takes the top row.
            _feedLines.Insert(0, (t, 0));
            FloatingCombatText.Ensure().ShowLabel(
                sunk.transform.position + Vector3.up * 12f, "Sunk!", GoldHi);
        }

        void UpdateFeed(float dt)
        {
            // The kill report: any nearby vessel that drops to zero is a sinking.
            if (Time.frameCount % 15 == 0)
            {
                foreach (var h in _ships)
                {
                    if (h != null && h != _player && h.IsSunk && !_reportedSunk.Contains(h)
                        && (h.transform.position - _player.transform.position).sqrMagnitude < 160 * 160)
                    {
                        Report(h);
                    }
                }
            }
            // Walking backwards lets RemoveAt drop lines without skipping the next one.
            for (int i = _feedLines.Count - 1; i >= 0; i--)
            {
                var (t, age) = _feedLines[i];
                age += dt;
                // The line's moving element is its plate box, the text's parent; the text itself
                // is used only when its parent is the feed.
                var box = t != null && t.transform.parent as RectTransform is RectTransform rt && rt != _feed ? rt
                    : t != null ? t.rectTransform : null;
                // A line is removed after 6 s, or as soon as its text object is gone.
                if (t == null || age > 6f)
                {
                    if (box != null) Destroy(box.gameObject);
                    _feedLines.RemoveAt(i);
                    continue;
                }
                // Each line slides in from 120 px right over 0.35 s with a cubic ease-out.
                float enter = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.35f), 3f);
                // Rows are 40 px apart: 36 px lines with a 4 px gap.
                box.anchoredPosition = new Vector2(Mathf.Lerp(120f, 0f, enter), -i * 40f);
                // Alpha follows the entry ease, then falls linearly during the sixth second: 0.5
                // at an age of 5.5 s.
                float a = age < 5f ? enter : (1f - (age - 5f));
                var c = t.color; c.a = a; t.color = c;
                var img = box.GetComponent<Image>();
                if (img != null && img.sprite != null)
                {
                    var ic = img.color; ic.a = 0.92f * a; img.color = ic;
                }
                // The tuple is a copy, so the new age has to be written back.
                _feedLines[i] = (t, age);
            }
            // Caps the set size by emptying it once it holds more than 64 hulls.
            if (_reportedSunk.Count > 64) _reportedSunk.Clear();
        }
    }
}
