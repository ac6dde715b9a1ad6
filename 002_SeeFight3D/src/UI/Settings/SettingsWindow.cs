/*
 * Builds and runs a settings overlay that edits GameSettings and KeyBindings while the game is
 * running. A static boot hook creates one persistent object. The uGUI canvas is built lazily on
 * the first Open, and ShowTab then shows its four pages one at a time. Each widget registers a
 * closure in _refresh that re-reads its value; these run on tab change, on restore and after a
 * rebinding, while _live closures re-grey conditional sliders every frame the window is open.
 * Update routes keys to capture, the hotkey or Esc, keeps an FPS average, and every half second
 * rewrites the connection readout and runs Tick, which pushes object-level settings onto the
 * scene.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.UI.Login;
using SeeFight3D.Combat;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI.Settings
{
    // Game settings: a window with four tabs - General, Controls, Sound and
    // Graphics. Every row changes the running game: new keys take effect
    // immediately, resolution applies as you click it, volumes apply at once.
    public sealed class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// The single live window, set in Awake; null until Boot has run or when running in batch
        /// mode, in which case Toggle and IsOpen do nothing.
        /// </summary>
        public static SettingsWindow Instance { get; private set; }
        /// <summary>
        /// False both before the window exists and while it is hidden, so callers need no null
        /// check of their own.
        /// </summary>
        public static bool IsOpen { get { return Instance != null && Instance._open; } }

        // True while the player is leaving the sea; checked on the next scene load.
        public static bool LeftSea;

        #region bootstrap

        /// <summary>
        /// Runs once after the first scene loads; the DontDestroyOnLoad object then survives every
        /// later scene change, so later loads need no second instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Batch mode (no graphics) gets no window; the Instance check stops a second object
            // being created.
            if (Application.isBatchMode || Instance != null) return;
            var go = new GameObject("SettingsWindow");
            DontDestroyOnLoad(go);
            go.AddComponent<SettingsWindow>();
            // Pushes the stored settings onto the engine at startup, before the window has ever
            // been opened.
            GameSettings.Apply();
        }

        /// <summary>Option hotkey: open - or close - the window.</summary>
        public static void Toggle()
        {
            // Reopening returns to the tab that was last shown, because _tabIndex survives Close.
            if (Instance == null) return;
            if (Instance._open) Instance.Close();
            else Instance.Open(Instance._tabIndex);
        }

        #endregion

        #region window

        /// <summary>
        /// Window width and height in reference pixels; Pad is both the side inset of each page and
        /// the vertical step of a checkbox row, and Top and Bottom leave room for the tab strip and
        /// the footer.
        /// </summary>
        private const float W = 880f, H = 790f, Pad = 34f, Top = 84f, Bottom = 104f;
        /// <summary>
        /// Shared y of the footer status box and buttons, measured up from the window's bottom
        /// edge.
        /// </summary>
        private const float FootY = 62f;
        private Font _heading, _body, _italic;

        /// <summary>
        /// Sprites loaded once by LoadArt; several may come back null, and Img is handed them as
        /// they are.
        /// </summary>
        private Sprite _win, _tab, _tabOn, _checkOff, _checkOn, _radioOff, _radioOn;
        private Sprite _track, _knob, _green, _red, _keyField, _cell, _close;

        private Canvas _canvas;
        private RectTransform _window;
        private RectTransform _footerLeft;
        private Text _status, _conn;
        /// <summary>
        /// Index into _pages and _tabs of the visible page; kept within range by ShowTab.
        /// </summary>
        private int _tabIndex;
        private bool _open;
        /// <summary>
        /// The Update loop swaps between these two strings to tell the player whether the scrolled
        /// page has reached its end.
        /// </summary>
        private const string ScrollHint = "Scroll for more · changes apply at once.";
        private const string ScrollEnd = "Changes apply at once.";
        private static readonly string[] TabNames = { "General", "Controls", "Sound", "Graphics" };
        private static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        private static readonly Color GoldHi = new Color(1f, 0.91f, 0.63f);
        private static readonly Color Text1 = new Color(0.90f, 0.86f, 0.76f);
        private static readonly Color Muted = new Color(0.68f, 0.64f, 0.56f);
        private static readonly Color Good = new Color(0.55f, 0.95f, 0.45f);
        private static readonly Color Chosen = new Color(0.72f, 0.5f, 0.16f, 0.6f);
        private static readonly Color Unchosen = new Color(0, 0, 0, 0.35f);
        /// <summary>
        /// Same order as TabNames and _pages, so one index selects the tab button, its label and
        /// its page.
        /// </summary>
        private readonly List<(Image tab, Text label)> _tabs = new List<(Image, Text)>();
        private readonly List<RectTransform> _pages = new List<RectTransform>();
        /// <summary>
        /// Closures that copy the current setting back into a widget; run on every tab switch,
        /// restore, rebind and minimal-effects change.
        /// </summary>
        private readonly List<Action> _refresh = new List<Action>();
        /// <summary>
        /// Closures run every frame while the window is open; only conditional sliders add to this
        /// list.
        /// </summary>
        private readonly List<Action> _live = new List<Action>();
        /// <summary>
        /// Only pages built with ScrollArea have an entry, so a missing key means the page does not
        /// scroll.
        /// </summary>
        private readonly Dictionary<RectTransform, ScrollRect> _scrolls = new Dictionary<RectTransform, ScrollRect>();
        /// <summary>
        /// Key fields that blink after a rebinding, each with the unscaled time at which the
        /// blinking stops.
        /// </summary>
        private readonly List<(Text t, float until)> _flash = new List<(Text, float)>();

        // key rebinding
        private Bind? _capture;
        private Text _captureText;
        /// <summary>
        /// One text per binding, filled by KeyRow, so Capture can blink every field whose key it
        /// changed.
        /// </summary>
        private readonly Dictionary<Bind, Text> _keyTexts = new Dictionary<Bind, Text>();

        private RectTransform _editBanner;
        /// <summary>
        /// _connT and _tickT count down to their next half-second update; _fpsAcc and _fpsFrames
        /// gather time and frames for the current FPS sample.
        /// </summary>
        private float _connT, _fpsAcc;
        private int _fpsFrames;
        private float _fps, _tickT;

        #endregion

        #region lifecycle

        /// <summary>
        /// Instance is set here rather than in Boot so that it is already assigned when
        /// AddComponent returns.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Unsubscribed in OnDestroy so that a destroyed window is not called on later loads.
            SceneManager.sceneLoaded += OnScene;
        }

        private void OnDestroy() { SceneManager.sceneLoaded -= OnScene; }

        /// <summary>
        /// A new scene brings its own camera and canvases, so the UI scale is applied again first.
        /// </summary>
        private void OnScene(Scene s, LoadSceneMode m)
        {
            GameSettings.ApplyUiScale();                // fresh camera, fresh canvases
            // Leaving the sea closes the game when the player asked for it.
            if (LeftSea && s.name != "Ocean")
            {
                LeftSea = false;
                // Either the player's own setting or a request made through WindowChrome is enough
                // to quit.
                if (GameSettings.QuitOnLeave || WindowChrome.QuitAfterLeave)
                {
                    Debug.Log("[SeeFight3D] Closing the game after leaving the sea");
                    Application.Quit();
                }
            }
        }

        /// <summary>
        /// The first call builds the whole canvas; any HUD-layout editing in progress ends so the
        /// two modes never overlap.
        /// </summary>
        public void Open(int tab)
        {
            if (_canvas == null) Build();
            if (HudLayout.Editing) EndEditing();
            _open = true;
            _canvas.gameObject.SetActive(true);
            ShowTab(tab);
            CombatAudio.Ensure().PlayImpact(2.2f, 0.12f);
        }

        /// <summary>
        /// Any key capture in progress is abandoned and its field goes back to the stored key
        /// label; Close works even before Build has run.
        /// </summary>
        public void Close()
        {
            _open = false;
            StopCapture();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs whether or not the window is open, because the settings hotkey, ending HUD editing
        /// and Tick are needed while it is hidden.
        /// </summary>
        private void Update()
        {
            // Frames per second, averaged over half a second.
            var dt = Time.unscaledDeltaTime;
            // Example: 31 frames over 0.51 s gives _fps of about 60.8, and both counters restart.
            _fpsAcc += dt; _fpsFrames++;
            if (_fpsAcc >= 0.5f) { _fps = _fpsFrames / _fpsAcc; _fpsAcc = 0f; _fpsFrames = 0; }

            var kb = Keyboard.current;
            // While a text input field has focus, hotkeys and Esc are ignored so that typing does
            // not toggle or close the window.
            var typing = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null &&
                         EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;
            // A capture in progress takes every key, so the settings hotkey can itself be rebound
            // without closing the window.
            if (_capture != null) Capture(kb);
            else if (kb != null && !typing)
            {
                // Order matters: the hotkey wins over Esc, and Esc closes the window before it
                // ends HUD editing.
                if (KeyBindings.Pressed(Bind.Settings)) Toggle();
                else if (_open && kb.escapeKey.wasPressedThisFrame) Close();
                else if (HudLayout.Editing && kb.escapeKey.wasPressedThisFrame) EndEditing();
            }

            if (_open)
            {
                // Called every frame because the host canvas size and the UI scale can change
                // while the window is open.
                FitWindow();
                foreach (var refresh in _live) refresh();
                // The hint follows the scroll position only while the box shows one of the two
                // scroll notes; any other message stays until it is replaced.
                if (_tabIndex < _pages.Count && _scrolls.TryGetValue(_pages[_tabIndex], out var sr) && sr != null)
                {
                    if (_status.text == ScrollHint || _status.text == ScrollEnd)
                        _status.text = sr.verticalNormalizedPosition <= 0.02f ? ScrollEnd : ScrollHint;
                }
                // Walked backwards so RemoveAt does not skip the next entry; a destroyed text is
                // dropped, and one whose time is up gets its normal colour back.
                for (int i = _flash.Count - 1; i >= 0; i--)
                {
                    var (t, until) = _flash[i];
                    // PingPong over time times 4 sweeps from gold to green and back twice a
                    // second.
                    if (t == null || Time.unscaledTime > until) { if (t != null) t.color = GoldHi; _flash.RemoveAt(i); }
                    else t.color = Color.Lerp(GoldHi, Good, Mathf.PingPong(Time.unscaledTime * 4f, 1f));
                }
            }

            // The readout is only rewritten while the General tab, which holds it, is visible.
            if (_open && _tabIndex == 0)
            {
                _connT -= dt;
                if (_connT <= 0f) { _connT = 0.5f; UpdateConnection(); }
            }
            // Tick runs every half second even when the window is closed, so object-level settings
            // keep holding as ships and effects spawn.
            _tickT -= dt;
            if (_tickT <= 0f) { _tickT = 0.5f; Tick(); }
        }

        /// <summary>Scale the window down to fit the screen, leaving room above and below it.</summary>
        private void FitWindow()
        {
            // Needs the window to sit under a RectTransform whose rect gives the available space.
            if (_window == null || !(_window.parent is RectTransform host)) return;
            // Leaves 118 units above and 245 below the window. Example at uiScale 1.25 on a
            // 1920×1080 host: reservedH is 717, 717/790 is about 0.908, and the width ratio
            // 1880/880 is 2.14, so s comes out at 0.908.
            var reservedH = host.rect.height - 118f - 245f;
            // Large UI scales let the window shrink further.
            var uiScale = GameSettings.UiScale;
            // With uiScale 1 or below the minimum is 1, so the window never shrinks; at 1.25 the
            // minimum is 0.8, and it can never go below 0.55.
            var minScale = Mathf.Max(0.55f, Mathf.Min(1f, 1f / Mathf.Max(0.75f, uiScale)));
            var s = Mathf.Clamp(Mathf.Min(reservedH / H, (host.rect.width - 40f) / W), minScale, 1f);
            // Only writes when the change is noticeable, so layout is not dirtied every frame.
            if (Mathf.Abs(_window.localScale.x - s) > 0.001f) _window.localScale = new Vector3(s, s, 1f);
            // Fixed height at which the window is centred, reset whenever it has moved.
            var pos = new Vector2(0f, 63.5f);
            if ((_window.anchoredPosition - pos).sqrMagnitude > 0.01f) _window.anchoredPosition = pos;
        }

        private void Tick()
        {
            // Reapplied on each tick as well as on scene load so that canvases created later also
            // follow the scale.
            GameSettings.ApplyUiScale();
            // Apply the rows that act on objects rather than uGUI.
            var me = MapRuntime.LocalShip();
            if (me != null)
            {
                bool hide = GameSettings.HideOwnShip;
                // The true argument includes inactive children, so renderers on disabled parts are
                // hidden too.
                foreach (var r in me.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled == hide) r.enabled = !hide;   // re-show on untick, don't flip blind
            }
            // The map's own ambient effects.
            var fx = MapAmbientFxEmitter.Current;
            if (fx != null)
            {
                var emitter = fx.GetComponent<ParticleSystemRenderer>();
                // Only the renderer is toggled, so the particle system itself keeps running behind
                // it.
                if (emitter != null && emitter.enabled != GameSettings.AmbientEffects) emitter.enabled = GameSettings.AmbientEffects;
            }
            if (PlanarReflections.Instance != null && PlanarReflections.Instance.enabled != GameSettings.Reflections)
                PlanarReflections.Instance.enabled = GameSettings.Reflections;
        }

        private void LoadArt()
        {
            // Fonts fall back in a chain: heading to the built-in font, body to heading, italic to
            // body, so every text always has a font.
            var art = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _italic = art != null && art.bodyItalicFont != null ? art.bodyItalicFont : _body;
            // The window frame falls back to the legacy login panel art when the menu sprite is
            // missing; the other sprites have no fallback.
            _win = HudArt.Get("menu_window", 40f) ?? HudArt.Legacy("Login/T_LoginPanel", 96f);
            _tab = HudArt.Get("set_tab", 60f);
            _tabOn = HudArt.Get("set_tab_on", 60f) ?? _tab;
            _checkOff = HudArt.Get("set_check_off", 0f); _checkOn = HudArt.Get("set_check_on", 0f);
            _radioOff = HudArt.Get("set_radio_off", 0f); _radioOn = HudArt.Get("set_radio_on", 0f);
            _track = HudArt.Get("set_slider_track", 0f); _knob = HudArt.Get("set_slider_knob", 0f);
            _green = HudArt.Get("set_button_green", 60f); _red = HudArt.Get("ledger_button", 56f);
            _keyField = HudArt.Get("set_keyfield", 80f); _cell = HudArt.Get("menu_cell", 40f);
            _close = HudArt.Get("menu_close", 0f);
        }

        #endregion

        #region build

        /// <summary>
        /// Called once from Open. Order matters here: art first, then the canvas, tabs, footer and
        /// empty pages, and only then the page contents, which need _status and the fonts.
        /// </summary>
        private void Build()
        {
            LoadArt();
            // A UI needs an EventSystem to get clicks at all; one using the Input System module is
            // created and kept across scenes when none exists.
            if (EventSystem.current == null)
                DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)));

            var cgo = new GameObject("SettingsCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cgo.transform.SetParent(transform, false);
            _canvas = cgo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order so the settings sit above the game HUD; the configurator banner
            // uses 901 to sit above this one.
            _canvas.sortingOrder = 900;
            var scaler = cgo.GetComponent<CanvasScaler>();
            // Scales against 1920×1080 with width and height weighted equally, so the fixed pixel
            // sizes below are in reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var dim = Img(cgo.transform, "Dim", null, new Color(0, 0, 0, 0.45f), Vector2.zero);
            Stretch(dim.rectTransform);
            // The full-screen dim catches clicks, so the game behind the window cannot be clicked
            // while it is open.
            dim.raycastTarget = true;

            var win = Img(cgo.transform, "Window", null, Color.white, new Vector2(W, H));
            UiStyle.Window(win, 22f);
            win.raycastTarget = true;
            _window = win.rectTransform;
            _window.anchoredPosition = new Vector2(0, 46);

            float tabW = 172, gap = 8;
            // Centres the tab strip. With four tabs of 172 and gaps of 8 the strip is 712 wide, so
            // x0 is -270 and the tabs sit at -270, -90, 90 and 270.
            float x0 = -(TabNames.Length * tabW + (TabNames.Length - 1) * gap) * 0.5f + tabW * 0.5f;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Copied into a local so each click closure keeps its own tab index instead of the
                // loop variable.
                int idx = i;
                var t = Img(_window, "Tab_" + TabNames[i], null, Color.white, new Vector2(tabW, 50));
                UiStyle.Button(t, UiStyle.Kind.Normal, 12f);
                t.raycastTarget = true;
                Anchor(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(x0 + i * (tabW + gap), -38));
                var label = Txt(t.rectTransform, TabNames[i], _heading, 22, Text1, TextAnchor.MiddleCenter, new Vector2(tabW, 40));
                Outline(label, 1.4f);
                t.gameObject.AddComponent<HudPointer>().Click = () => { ShowTab(idx); CombatAudio.Ensure().PlayImpact(2.6f, 0.08f); };
                _tabs.Add((t, label));
            }

            var close = Img(_window, "Close", _close, Color.white, new Vector2(38, 38));
            close.preserveAspect = true;
            close.raycastTarget = true;
            Anchor(close.rectTransform, new Vector2(1f, 1f), new Vector2(-36, -36));
            var closeHp = close.gameObject.AddComponent<HudPointer>();
            closeHp.Enter = () => close.color = new Color(1f, 0.85f, 0.85f);
            closeHp.Exit = () => close.color = Color.white;
            closeHp.Click = Close;
            TouchPad.Add(close.rectTransform, 100f, 100f);

            // Status box beside the footer buttons
            var status = Img(_window, "Status", _cell, Color.white, new Vector2(430, 52));
            // Sliced with a multiplier of 3 keeps the cell's border thin on this small box.
            status.type = Image.Type.Sliced;
            status.pixelsPerUnitMultiplier = 3f;
            Anchor(status.rectTransform, new Vector2(0f, 0f), new Vector2(249, FootY));
            _footerLeft = status.rectTransform;
            // The text box is narrowed again by ShowTab when the box moves.
            _status = Txt(status.rectTransform, "", _italic, 17, Muted, TextAnchor.MiddleCenter, new Vector2(400, 44));

            Button(_window, _red, "Restore default values", new Vector2(290, 52), new Vector2(0, 0), new Vector2(179, FootY), RestoreTab);
            Button(_window, _green, "OK", new Vector2(210, 54), new Vector2(1, 0), new Vector2(-154, FootY), Close);

            // Each page fills the window minus the side padding, the tab strip and the footer, and
            // all four are built before any is shown.
            for (int i = 0; i < TabNames.Length; i++)
            {
                var page = new GameObject("Page_" + TabNames[i], typeof(RectTransform)).GetComponent<RectTransform>();
                page.SetParent(_window, false);
                page.anchorMin = Vector2.zero; page.anchorMax = Vector2.one;
                page.offsetMin = new Vector2(Pad, Bottom); page.offsetMax = new Vector2(-Pad, -Top);
                _pages.Add(page);
            }

            BuildGeneral(_pages[0]);
            BuildControls(_pages[1]);
            BuildSound(_pages[2]);
            BuildGraphics(_pages[3]);
            // The banner lives on its own canvas, which stays up while the settings canvas is
            // hidden.
            BuildEditBanner(cgo.transform);
        }

        private void ShowTab(int i)
        {
            // Ending capture first puts the field being captured back to its bound key before the
            // page changes.
            StopCapture();
            // Clamped so that an out-of-range index from a caller still shows a real page.
            _tabIndex = Mathf.Clamp(i, 0, _pages.Count - 1);
            for (int t = 0; t < _pages.Count; t++)
            {
                _pages[t].gameObject.SetActive(t == _tabIndex);
                _tabs[t].tab.color = UiStyle.Fill(t == _tabIndex ? UiStyle.Kind.Selected : UiStyle.Kind.Normal);
                _tabs[t].label.color = t == _tabIndex ? GoldHi : Text1;
            }
            // Every widget on every page is refreshed, not just the visible one, so values changed
            // elsewhere (for example by hotkeys) show up.
            foreach (var r in _refresh) r();
            // The status box moves beside the buttons.
            _footerLeft.sizeDelta = new Vector2(270, 52);
            _footerLeft.anchoredPosition = new Vector2(488, FootY);
            // Idle note for the current tab
            _status.rectTransform.sizeDelta = new Vector2(250, 44);
            string idle;
            switch (_tabIndex)
            {
                case 0:
                    idle = Application.isMobilePlatform ? "Settings are saved on this device." : "Settings are saved on this computer.";
                    break;
                case 1:
                    idle = "Click a field, press a key.";
                    break;
                case 2:
                    idle = "Effects: cannons, hits, sinking.";
                    break;
                default:
                    idle = ScrollHint;
                    break;
            }
            _status.text = L10n.T(idle);
            // Zero makes the connection readout update on the very next frame instead of up to
            // half a second later.
            _connT = 0f;
        }

        #endregion

        #region general

        // Menu configurator, options, language and connection details
        private void BuildGeneral(RectTransform p)
        {
            // Rows lay themselves out from the top downward: each helper places its row at ty,
            // then lowers ty by the row's height.
            float ty = 0f;
            Heading(p, "Menu configurator", ref ty);
            var help = Txt(p, "Move the sea chart, target frame, event tracker, buff tray and notices wherever you like. To put them back where they started, click \"Reset menus\".", _body, 17, Text1, TextAnchor.UpperLeft, new Vector2(800, 48));
            help.horizontalOverflow = HorizontalWrapMode.Wrap;
            TopLeft(help.rectTransform, 6, ty);
            ty -= 64;
            // The two buttons sit 165 to each side of centre; their anchor is at their middle, so
            // 25 is taken off to put their tops at ty.
            Button(p, _red, "Start configurator", new Vector2(300, 50), new Vector2(0.5f, 1), new Vector2(-165, ty - 25), StartEditing);
            Button(p, _red, "Reset menus", new Vector2(300, 50), new Vector2(0.5f, 1), new Vector2(165, ty - 25),
                () => { HudLayout.ResetAll(); _status.text = L10n.T("Menus are back in their places."); });

            ty -= 72;
            Heading(p, "Options", ref ty);
            Check(p, "Show damage numbers", 6, ref ty, () => GameSettings.ShowDamageNumbers, v => GameSettings.ShowDamageNumbers = v);
            Check(p, "Show tooltips", 6, ref ty, () => GameSettings.ShowTooltips, v => GameSettings.ShowTooltips = v);
            Check(p, "Show where hits come from (red arc round your ship)", 6, ref ty, () => GameSettings.ShowHitDirection, v => GameSettings.ShowHitDirection = v);
            Check(p, "Close the game after leaving the sea", 6, ref ty, () => GameSettings.QuitOnLeave, v => GameSettings.QuitOnLeave = v);
            Check(p, "Play the intro at start", 6, ref ty, () => GameSettings.PlayIntro, v => GameSettings.PlayIntro = v);
            // A small extra gap before the language row.
            ty -= 10f;

            LanguageRow(p, ref ty);

            Heading(p, "Connection details", ref ty);
            _conn = Txt(p, "", _body, 17, Gold, TextAnchor.UpperLeft, new Vector2(800, 70));
            _conn.horizontalOverflow = HorizontalWrapMode.Wrap;
            TopLeft(_conn.rectTransform, 6, ty);
        }

        /// <summary>
        /// One pill per language laid out left to right; the click closure captures the rims list,
        /// which is complete by the time any pill can be clicked.
        /// </summary>
        private void LanguageRow(RectTransform p, ref float y)
        {
            Heading(p, "Language", ref y);
            var langs = L10n.Languages;
            const float w = 150, gap = 10, left = 6;
            var rims = new List<(Image rim, string code)>();
            for (int i = 0; i < langs.Length; i++)
            {
                var lang = langs[i];
                // The pill colour marks the choice, Chosen for the current language and Unchosen
                // for the others.
                var pill = Img(p, "Lang_" + lang.Code, null, new Color(0, 0, 0, 0.35f), new Vector2(w, 44));
                pill.raycastTarget = true;
                RoundedBar.Apply(pill, 10f);
                TopLeft(pill.rectTransform, left + i * (w + gap), y);
                var flag = Img(pill.rectTransform, "Flag", HudArt.Get(lang.Flag, 0f), Color.white, new Vector2(32, 32));
                flag.rectTransform.anchorMin = flag.rectTransform.anchorMax = new Vector2(0, 0.5f);
                flag.rectTransform.anchoredPosition = new Vector2(24, 0);
                var label = HudArt.Txt(pill.rectTransform, lang.Native, UiFonts.SemiBold, 17, Text1, TextAnchor.MiddleLeft, new Vector2(w - 50, 30));
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0, 0.5f);
                label.rectTransform.pivot = new Vector2(0, 0.5f);
                label.rectTransform.anchoredPosition = new Vector2(46, 0);
                var langHp = pill.gameObject.AddComponent<HudPointer>();
                langHp.Click = () =>
                {
                    L10n.Set(lang.Code);
                    // Recolours every pill, so exactly the one matching the newly set code is
                    // highlighted.
                    foreach (var r in rims) r.rim.color = r.code == L10n.Code ? Chosen : Unchosen;
                    _status.text = L10n.T("Language changed: new windows use it, the rest after a restart.");
                    CombatAudio.Ensure().PlayImpact(2.8f, 0.06f);
                };
                rims.Add((pill, lang.Code));
                pill.color = lang.Code == L10n.Code ? Chosen : Unchosen;
            }
            // Advances past the 44-unit pills and a gap, ready for the next heading.
            y -= 58;
        }

        // Rewrites the connection readout: FPS, memory, server and ping,
        // camera and cursor position, captain, build
        private void UpdateConnection()
        {
            // Nothing to write into before BuildGeneral has run.
            if (_conn == null) return;
            // Integer division by 1,048,576 turns bytes into whole mebibytes, dropping the
            // fraction.
            var mb = Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024);
            string net = "offline";
            var nm = NetworkManager.Singleton;
            // A connected client shows the transport's address, port and round-trip time; a host
            // or server shows "host", and anything else stays "offline".
            if (nm != null && nm.IsClient && nm.IsConnectedClient)
            {
                var t = nm.NetworkConfig.NetworkTransport as UnityTransport;
                var address = t != null ? $"{t.ConnectionData.Address}:{t.ConnectionData.Port}" : "?";
                // Round-trip time is read for transport client id 0.
                var rtt = t != null ? t.GetCurrentRtt(0) + " ms" : "?";
                net = $"{address} · ping {rtt} · client {nm.LocalClientId}";
            }
            else if (nm != null && nm.IsServer) net = "host";

            var cam = Camera.main;
            string camPos = cam != null ? $"{cam.transform.position.x:0}, {cam.transform.position.z:0}" : "—";
            string at = "—";                        // the world point under the cursor
            if (cam != null && Mouse.current != null)
            {
                var ray = cam.ScreenPointToRay(Mouse.current.position.ReadValue());
                // The cursor ray is cut with the flat plane at height zero; a ray that misses it,
                // such as one pointing at the sky, leaves the dash.
                if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float d))
                { var w = ray.GetPoint(d); at = $"{w.x:0}, {w.z:0}"; }
            }

            var captain = CaptainProfile.Local;
            _conn.text = $"FPS: {_fps:0}  |  Memory: {mb:N0} MB  |  Server: {net}\n" +
                         $"Camera: {camPos}  |  Mouse at sea: {at}  |  Captain: {(captain != null ? captain.CaptainName : "—")}  |  Build {Application.version}";
        }

        #endregion

        #region menu configurator

        /// <summary>
        /// The settings window closes first so the HUD panels can be dragged, and the banner's Done
        /// button or Esc in Update ends the mode.
        /// </summary>
        private void StartEditing()
        {
            Close();
            HudLayout.StartEditing();
            if (_editBanner != null) _editBanner.gameObject.SetActive(true);
        }

        /// <summary>
        /// Also called from Open and Update, so it must do no harm when editing is already over.
        /// </summary>
        private void EndEditing()
        {
            HudLayout.StopEditing();
            if (_editBanner != null) _editBanner.gameObject.SetActive(false);
        }

        private void BuildEditBanner(Transform canvas)
        {
            // A separate canvas from the settings one, so the banner can show while the settings
            // canvas is inactive.
            var cgo = new GameObject("ConfiguratorCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cgo.transform.SetParent(transform, false);
            var canvasComp = cgo.GetComponent<Canvas>();
            canvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasComp.sortingOrder = 901;
            var scaler = cgo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var banner = Img(cgo.transform, "Banner", _cell, Color.white, new Vector2(760, 74));
            banner.type = Image.Type.Sliced;
            banner.pixelsPerUnitMultiplier = 2.4f;
            banner.raycastTarget = true;
            Anchor(banner.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -150));
            var lbl = Txt(banner.rectTransform, "Menu configurator: drag the gold panels to move them", _heading, 21, GoldHi, TextAnchor.MiddleLeft, new Vector2(520, 40));
            Outline(lbl, 1.4f);
            lbl.rectTransform.anchoredPosition = new Vector2(-100, 0);
            Button(banner.rectTransform, _green, "Done", new Vector2(150, 50), new Vector2(1, 0.5f), new Vector2(-92, 0), EndEditing);
            // The canvas object's transform is stored, so activating it shows or hides the whole
            // banner canvas.
            _editBanner = cgo.GetComponent<RectTransform>();
            // Hidden until StartEditing shows it.
            cgo.SetActive(false);
        }

        #endregion

        #region controls

        /// <summary>
        /// Key rows come in two columns taken from KeyBindings.Defaults, followed by two control
        /// checkboxes and a note on the keys that cannot be rebound.
        /// </summary>
        private void BuildControls(RectTransform p)
        {
            float y = 0;
            TopLeft(Txt(p, "Click on a field and press the key you want to use for that action. Esc cancels.", _italic, 20, new Color(0.96f, 0.91f, 0.78f), TextAnchor.UpperLeft, new Vector2(800, 24)).rectTransform, 6, y);
            y -= Pad;

            // Rounds up so the first column takes the odd row. Example: 13 bindings give half 7;
            // binding 7 lands in column 1, row 0, at x 418.
            int half = (KeyBindings.Defaults.Length + 1) / 2;
            float row = 31;
            for (int i = 0; i < KeyBindings.Defaults.Length; i++)
            {
                var (bind, label, _) = KeyBindings.Defaults[i];
                int col = i / half, r = i % half;
                KeyRow(p, bind, label, col * 412 + 6, y - r * row);
            }
            // Moves below the taller first column plus 8 units before the checkboxes.
            y -= half * row + 8f;
            Check(p, "Attack with double click", 6, ref y, () => GameSettings.DoubleClickAttack, v => GameSettings.DoubleClickAttack = v);
            Check(p, "Scroll the map at the screen edges", 6, ref y, () => GameSettings.EdgeScroll, v => GameSettings.EdgeScroll = v);
            TopLeft(Txt(p, "Fixed: F1–F10 item bar · arrow keys pan · Esc closes windows · right click stops.", _italic, 19, new Color(0.96f, 0.91f, 0.78f), TextAnchor.UpperLeft, new Vector2(800, 22)).rectTransform, 6, y - 2f);
        }

        /// <summary>
        /// Resets only the group that belongs to the visible tab, then refreshes every widget so
        /// the page shows the defaults.
        /// </summary>
        private void RestoreTab()
        {
            StopCapture();
            // The Controls tab resets both the key map and the control checkboxes.
            switch (_tabIndex)
            {
                case 0:
                    GameSettings.ResetAll(GameSettings.GeneralKeys);
                    _status.text = L10n.T("General settings restored.");
                    break;
                case 1:
                    KeyBindings.ResetAll();
                    GameSettings.ResetAll(GameSettings.ControlKeys);
                    _status.text = L10n.T("Default keys restored.");
                    break;
                case 2:
                    GameSettings.ResetAll(GameSettings.SoundKeys);
                    _status.text = L10n.T("Sound settings restored.");
                    break;
                default:
                    GameSettings.ResetAll(GameSettings.GraphicsKeys);
                    // The scale must be applied at once, since Tick would otherwise leave the old
                    // scale in place for up to half a second.
                    GameSettings.ApplyUiScale();                    // put the canvases back to default scale
                    _status.text = L10n.T("Graphics settings restored.");
                    break;
            }
            foreach (var r in _refresh) r();
        }

        /// <summary>
        /// Label at x, key field 248 to its right; the field's text is registered for blinking and
        /// refreshed from the stored binding.
        /// </summary>
        private void KeyRow(RectTransform p, Bind b, string label, float x, float y)
        {
            var l = Txt(p, label, _body, 17, Text1, TextAnchor.MiddleLeft, new Vector2(240, 30));
            TopLeft(l.rectTransform, x, y);
            var field = Img(p, "Key_" + b, _keyField, Color.white, new Vector2(140, 30));
            field.type = Image.Type.Sliced;
            field.pixelsPerUnitMultiplier = 3.2f;
            field.raycastTarget = true;
            TopLeft(field.rectTransform, x + 248, y);
            var kt = Txt(field.rectTransform, KeyBindings.Label(b), _heading, 17, GoldHi, TextAnchor.MiddleCenter, new Vector2(140, 30));
            // A later row for the same binding would replace this entry.
            _keyTexts[b] = kt;
            var hp = field.gameObject.AddComponent<HudPointer>();
            hp.Enter = () => field.color = new Color(1f, 0.92f, 0.75f);
            hp.Exit = () => field.color = Color.white;
            hp.Click = () => BeginCapture(b, kt);
            _refresh.Add(() => kt.text = KeyBindings.Label(b));
        }

        /// <summary>
        /// Only one field can capture at a time: any earlier capture is stopped and its field
        /// restored first.
        /// </summary>
        private void BeginCapture(Bind b, Text t)
        {
            StopCapture();
            _capture = b; _captureText = t;
            // Tells KeyBindings a capture is running, which it may use to keep the pressed key
            // from also firing its action.
            KeyBindings.Capturing = true;
            t.text = "press a key…"; t.color = Good;
            _status.text = L10n.T("Press the new key (Esc cancels).");
        }

        private void StopCapture()
        {
            // Restores the field's label and colour only when a capture was actually running.
            if (_capture.HasValue && _captureText != null) { _captureText.text = KeyBindings.Label(_capture.Value); _captureText.color = GoldHi; }
            _capture = null; _captureText = null;
            KeyBindings.Capturing = false;
        }

        /// <summary>
        /// Called every frame while _capture is set, and finishes on the first key that qualifies;
        /// until then the field keeps showing the prompt.
        /// </summary>
        private void Capture(Keyboard kb)
        {
            if (kb == null) return;
            // Esc ends the capture with the binding unchanged.
            if (kb.escapeKey.wasPressedThisFrame) { StopCapture(); _status.text = L10n.T("Unchanged."); return; }
            foreach (var key in kb.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame) continue;
                // These keys are skipped, so capture keeps waiting rather than binding them.
                if (key.keyCode == Key.None || key.keyCode == Key.Escape) continue;        // None and Esc stay reserved
                if (key.keyCode >= Key.F1 && key.keyCode <= Key.F10) continue;             // the fixed item bar
                var b = _capture.Value;
                // A snapshot of every binding before the change, so any binding that
                // KeyBindings.Set moved as a side effect can be found afterwards.
                var before = new Dictionary<Bind, Key>();
                foreach (var item in KeyBindings.Defaults) before[item.target] = KeyBindings.Get(item.target);
                KeyBindings.Set(b, key.keyCode);
                var moved = "";
                // A binding other than the target whose key differs from the snapshot was rewired
                // by Set, and the status names it.
                foreach (var item in KeyBindings.Defaults)
                    if (item.target != b && before[item.target] != KeyBindings.Get(item.target))
                        moved = " · " + item.label + " moved to " + KeyBindings.Label(item.target);
                // The capture is cleared by hand rather than through StopCapture, which would
                // overwrite the field with the label before the refresh.
                _capture = null;
                if (_captureText != null) _captureText.color = GoldHi;
                _captureText = null;
                KeyBindings.Capturing = false;
                foreach (var r in _refresh) r();
                _status.text = LabelOf(b) + ": " + KeyBindings.Label(key.keyCode) + moved;
                // Blink the changed field and any other the change rewired
                foreach (var item in KeyBindings.Defaults)
                    if (item.target == b || before[item.target] != KeyBindings.Get(item.target))
                        if (_keyTexts.TryGetValue(item.target, out var t)) _flash.Add((t, Time.unscaledTime + 1.4f));
                return;
            }
        }

        /// <summary>
        /// Falls back to the enum name when the binding is not in the defaults table.
        /// </summary>
        private static string LabelOf(Bind b)
        {
            foreach (var i in KeyBindings.Defaults) if (i.target == b) return i.label;
            return b.ToString();
        }

        #endregion

        #region sound & graphics

        /// <summary>
        /// Checkboxes and sliders bound straight to GameSettings; each takes effect when it is set.
        /// </summary>
        private void BuildSound(RectTransform p)
        {
            float y = 0;
            Heading(p, "Sound settings", ref y);
            Check(p, "Effects on / off", 6, ref y, () => GameSettings.EffectsOn, v => GameSettings.EffectsOn = v);
            Check(p, "Music on / off", 6, ref y, () => GameSettings.MusicOn, v => GameSettings.MusicOn = v);
            y -= 14;
            // Volumes are kept from 0 to 1 and shown as percentages, so 0.456 reads as "46 %".
            Slider(p, "Effects volume", ref y, 0f, 1f, () => GameSettings.EffectsVolume, v => GameSettings.EffectsVolume = v, v => $"{v * 100:0} %");
            Slider(p, "Music volume", ref y, 0f, 1f, () => GameSettings.MusicVolume, v => GameSettings.MusicVolume = v, v => $"{v * 100:0} %");
            y -= 10;
            Heading(p, "Mix", ref y);
            Slider(p, "Ambience volume", ref y, 0f, 1f, () => GameSettings.AmbienceVolume, v => GameSettings.AmbienceVolume = v, v => $"{v * 100:0} %",
                () => GameSettings.EffectsOn);
            // Placed 4 units above y so the note hugs the slider row above it.
            TopLeft(Txt(p, "Sea, wind, fog bells and birds, as a share of the effects volume.", _italic, 19, new Color(0.96f, 0.91f, 0.78f), TextAnchor.UpperLeft, new Vector2(800, 24)).rectTransform, 6, y + 4);
            y -= 30;
            Check(p, "Mute while the game is in the background", 6, ref y, () => GameSettings.MuteInBackground, v => GameSettings.MuteInBackground = v);
        }

        // Pauses the game's audio while it is in the background, if the player asked for it.
        private void OnApplicationFocus(bool focused)
        {
            // Pauses all audio only when focus is lost and the option is on; regaining focus
            // always unpauses.
            if (!Application.isBatchMode) AudioListener.pause = !focused && GameSettings.MuteInBackground;
        }

        // Display and effects options
        private void BuildGraphics(RectTransform p)
        {
            // The tallest page; scroll it rather than shrinking the rows.
            var content = ScrollArea(p, 1240);
            float y = 0;
            Heading(content, "Display", ref y);
            Resolutions(content, ref y);
            // The state comes from the current screen mode, not from a stored value, so changes
            // made outside the window also show.
            Check(content, "Full screen", 6, ref y, () => Screen.fullScreenMode != FullScreenMode.Windowed, GameSettings.SetFullscreen);

            y -= 6; Heading(content, "FPS settings", ref y);
            Check(content, "Enable FPS limit", 6, ref y, () => GameSettings.FpsLimitOn, v => GameSettings.FpsLimitOn = v);
            // Values are snapped to tens, so a drag to 147 stores and shows 150; greyed out while
            // the limit is off.
            Slider(content, "FPS limit", ref y, 30f, 240f, () => GameSettings.FpsLimit,
                v => GameSettings.FpsLimit = Mathf.RoundToInt(v / 10f) * 10, v => $"{Mathf.RoundToInt(v / 10f) * 10}", () => GameSettings.FpsLimitOn);
            Check(content, "Enable VSync", 6, ref y, () => GameSettings.VSync, v => GameSettings.VSync = v);

            y -= 6; Heading(content, "Scale UI", ref y);
            // 75 to 135 percent, in 5 percent steps.
            Slider(content, "Scale UI", ref y, 0.75f, 1.35f, () => GameSettings.UiScale,
                v => GameSettings.UiScale = Mathf.Round(v * 20f) / 20f, v => $"{Mathf.Round(v * 20f) * 5f:0} %");

            y -= 6; Heading(content, "Details", ref y);
            Check(content, "Smooth map scrolling", 6, ref y, () => GameSettings.SmoothCamera, v => GameSettings.SmoothCamera = v);
            Check(content, "Water reflections", 6, ref y, () => GameSettings.Reflections, v => GameSettings.Reflections = v);
            // Same snapping as the UI scale, from 50 to 100 percent.
            Slider(content, "3D resolution", ref y, 0.5f, 1f, () => GameSettings.RenderScale,
                v => GameSettings.RenderScale = Mathf.Round(v * 20f) / 20f, v => $"{Mathf.Round(v * 20f) * 5f:0} %");

            y -= 6; Heading(content, "Streamer mode", ref y);
            Check(content, "Hide your name plate", 6, ref y, () => GameSettings.HideOwnPlate, v => GameSettings.HideOwnPlate = v);
            Check(content, "Hide other captains' name plates", 6, ref y, () => GameSettings.HideOtherPlates, v => GameSettings.HideOtherPlates = v);
            Check(content, "Hide your ship", 6, ref y, () => GameSettings.HideOwnShip, v => GameSettings.HideOwnShip = v);

            y -= 6; Heading(content, "Performance", ref y);
            // Ticking this turns off a whole group of heavier options; unticking turns nothing
            // back on.
            Check(content, "Minimal effects (best performance)", 6, ref y, () => GameSettings.MinimalEffects, v =>
            {
                GameSettings.MinimalEffects = v;
                if (v)
                {
                    GameSettings.AttackEffects = false; GameSettings.ShipTrails = false;
                    GameSettings.AnimatedWater = false; GameSettings.Reflections = false; GameSettings.Birds = false; GameSettings.AmbientEffects = false;
                }
                foreach (var r in _refresh) r();      // untick is manual again
            });

            y -= 6; Heading(content, "Animation", ref y);
            Check(content, "Monster animation", 6, ref y, () => GameSettings.CreatureAnimation, v => GameSettings.CreatureAnimation = v);
            Check(content, "Attack special effects", 6, ref y, () => GameSettings.AttackEffects, v => GameSettings.AttackEffects = v);

            y -= 6; Heading(content, "Environment", ref y);
            Check(content, "Fog of war (sea mist)", 6, ref y, () => GameSettings.FogOfWar, v => GameSettings.FogOfWar = v);
            Check(content, "Animated water", 6, ref y, () => GameSettings.AnimatedWater, v => GameSettings.AnimatedWater = v);
            Check(content, "Ship trails", 6, ref y, () => GameSettings.ShipTrails, v => GameSettings.ShipTrails = v);
            Check(content, "Birds", 6, ref y, () => GameSettings.Birds, v => GameSettings.Birds = v);
            Check(content, "Ambient effects (petals, embers, haze)", 6, ref y, () => GameSettings.AmbientEffects, v => GameSettings.AmbientEffects = v);
            // Content height is set from how far y has gone down, plus a 20-unit margin, so the
            // scroll range ends just below the last row.
            content.sizeDelta = new Vector2(content.sizeDelta.x, -y + 20);
        }

        /// <summary>
        /// A radio row: "Maximum" with size 0×0 plus each preset that fits within the larger of the
        /// current resolution and the system display size.
        /// </summary>
        private void Resolutions(RectTransform p, ref float y)
        {
            // Maximum is the display; the usable settings sit underneath
            var native = Screen.currentResolution;             // what the OS is driving
            var ladder = new List<(string label, int w, int h)> { ("Maximum", 0, 0) };
            // Example on a 1920×1080 display: 1280×720, 1600×900 and 1920×1080 fit, giving four
            // choices with Maximum.
            foreach (var (w, h) in new[] { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) })
                if (w <= Mathf.Max(native.width, Display.main.systemWidth) && h <= Mathf.Max(native.height, Display.main.systemHeight))
                    ladder.Add(($"{w} × {h}", w, h));

            // The 800-unit row is split evenly, so four choices are 200 units apart; the Max keeps
            // the divisor at 1 or above.
            float rw = 800f / Mathf.Max(1, ladder.Count);
            var radios = new List<(Image img, int w, int h)>();
            for (int i = 0; i < ladder.Count; i++)
            {
                var (label, w, h) = ladder[i];
                var radio = Img(p, "Res_" + i, _radioOff, Color.white, new Vector2(24, 24));
                radio.raycastTarget = true;
                TopLeft(radio.rectTransform, 6 + i * rw, y - 3);
                TopLeft(Txt(p, label, _body, 16, Text1, TextAnchor.MiddleLeft, new Vector2(rw - 30, 30)).rectTransform, 36 + i * rw, y);
                radios.Add((radio, w, h));
                var hp = radio.gameObject.AddComponent<HudPointer>();
                hp.Click = () =>
                {
                    // Keeps the current windowed or full-screen state; 0×0 is passed through for
                    // Maximum.
                    GameSettings.SetDisplay(w, h, Screen.fullScreenMode != FullScreenMode.Windowed);
                    _status.text = "Display: " + label;
                    // Lights only the clicked radio, straight away, without waiting for a refresh.
                    foreach (var (img, _, _) in radios) img.sprite = img == radio ? _radioOn : _radioOff;
                };
            }
            _refresh.Add(() =>
            {
                foreach (var (img, w, h) in radios)
                {
                    // A stored size above zero picks the matching preset. Otherwise Maximum is on
                    // when the window matches the resolution read at build time, and a preset is
                    // on when it matches the window size exactly.
                    var on = GameSettings.DisplayW > 0
                        ? (w == GameSettings.DisplayW && h == GameSettings.DisplayH)
                        : (w == 0 ? Screen.width == native.width && Screen.height == native.height
                                  : Screen.width == w && Screen.height == h);
                    img.sprite = on ? _radioOn : _radioOff;
                }
            });
            y -= 40;
        }

        // A vertical scroll view inside the page; returns the content to fill.
        private RectTransform ScrollArea(RectTransform p, float contentH)
        {
            // Almost invisible but still drawn, so it can catch wheel and drag events across the
            // whole page.
            var viewport = Img(p, "Viewport", null, new Color(0, 0, 0, 0.001f), Vector2.zero);
            Stretch(viewport.rectTransform);
            // Leaves a 28-unit strip on the right for the 22-unit scrollbar.
            viewport.rectTransform.offsetMax = new Vector2(-28, 0);   // room for the scrollbar
            viewport.raycastTarget = true;
            // Soft edges of 18 units fade rows at the top and bottom instead of cutting them off.
            viewport.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 18);

            var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(viewport.rectTransform, false);
            // Anchored to the top and stretched across, so changing its height grows it downward.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = new Vector2(0, contentH);

            var sr = p.gameObject.AddComponent<ScrollRect>();
            _scrolls[p] = sr;
            sr.viewport = viewport.rectTransform;
            sr.content = content;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped scrolling stops at the ends without bouncing back; the sensitivity of 40
            // sets how far one wheel step moves.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40;

            var bar = Img(p, "Scrollbar", _cell, Color.white, Vector2.zero);
            bar.type = Image.Type.Sliced;
            bar.pixelsPerUnitMultiplier = 5f;
            bar.raycastTarget = true;
            bar.rectTransform.anchorMin = new Vector2(1, 0);
            bar.rectTransform.anchorMax = new Vector2(1, 1);
            bar.rectTransform.pivot = new Vector2(1, 0.5f);
            bar.rectTransform.sizeDelta = new Vector2(22, 0);
            bar.rectTransform.anchoredPosition = Vector2.zero;

            var sliding = new GameObject("Sliding", typeof(RectTransform)).GetComponent<RectTransform>();
            sliding.SetParent(bar.rectTransform, false);
            Stretch(sliding);
            // The handle lives inside a stretched area so the scrollbar can size and move it over
            // the full bar.
            var handle = Img(sliding, "Handle", _cell, new Color(1f, 0.84f, 0.48f), Vector2.zero);
            handle.type = Image.Type.Sliced;
            handle.pixelsPerUnitMultiplier = 6f;
            handle.raycastTarget = true;
            Stretch(handle.rectTransform);
            handle.rectTransform.offsetMin = new Vector2(2, 0);
            handle.rectTransform.offsetMax = new Vector2(-2, 0);

            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = handle.rectTransform;
            sb.targetGraphic = handle;
            // Runs bottom to top, the direction ScrollRect's vertical position uses, where 0 is
            // the bottom; Update treats 0.02 or less as the end.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            // Always shown, so the reserved strip never stands empty.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return content;
        }
        #endregion

        #region widgets

        // A centred gold heading with a rule on either side
        private void Heading(RectTransform p, string text, ref float y)
        {
            // Every heading takes 40 units of height: the 30-unit title and a gap.
            var t = Txt(p, text, _heading, 22, GoldHi, TextAnchor.MiddleCenter, new Vector2(400, 30));
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            t.rectTransform.pivot = new Vector2(0.5f, 1f);
            t.rectTransform.anchoredPosition = new Vector2(0, y);
            Outline(t, 1.4f);
            foreach (var side in new[] { -1f, 1f })
            {
                var rule = Img(p, "Rule", null, new Color(Gold.r, Gold.g, Gold.b, 0.45f), new Vector2(200, 2));
                rule.rectTransform.anchorMin = rule.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                // Rules sit 250 to each side of centre, level with the middle of the title.
                rule.rectTransform.anchoredPosition = new Vector2(side * 250f, y - 15f);
            }
            y -= 40;
        }

        /// <summary>
        /// The label is clickable as well as the box, and both share one closure that reads the
        /// current value, flips it and redraws the box.
        /// </summary>
        private void Check(RectTransform p, string label, float x, ref float y, Func<bool> get, Action<bool> set)
        {
            var box = Img(p, "Check", get() ? _checkOn : _checkOff, Color.white, new Vector2(26, 26));
            box.raycastTarget = true;
            TopLeft(box.rectTransform, x, y - 2);
            var lbl = Txt(p, label, _body, 18, Text1, TextAnchor.MiddleLeft, new Vector2(600, 30));
            lbl.raycastTarget = true;
            TopLeft(lbl.rectTransform, x + 36, y);
            void Toggle()
            {
                var on = !get();
                set(on); box.sprite = on ? _checkOn : _checkOff;
                // The label text as given to Check is put in the status line, followed by on or
                // off.
                _status.text = label + ": " + (on ? "on" : "off");
                CombatAudio.Ensure().PlayImpact(2.8f, 0.06f);
            }
            box.gameObject.AddComponent<HudPointer>().Click = Toggle;
            lbl.gameObject.AddComponent<HudPointer>().Click = Toggle;
            // The refresh only redraws the box; the setting is changed only by a click.
            _refresh.Add(() => box.sprite = get() ? _checkOn : _checkOff);
            y -= Pad;
        }

        // A labelled track with a draggable knob; an optional condition, checked each frame, greys it out
        private void Slider(RectTransform p, string label, ref float y, float min, float max, Func<float> get, Action<float> set, Func<float, string> fmt, Func<bool> active = null)
        {
            // Name and value at the same height, the track between them.
            var l = Txt(p, label, _body, 18, Text1, TextAnchor.MiddleLeft, new Vector2(220, 30));
            TopLeft(l.rectTransform, 6, y);

            var rowGo = new GameObject("Slider_" + label, typeof(RectTransform));
            var row = rowGo.GetComponent<RectTransform>();
            row.SetParent(p, false);
            row.sizeDelta = new Vector2(380, 30);
            TopLeft(row, 236, y);
            var track = Img(row, "Track", _track, Color.white, Vector2.zero);
            track.rectTransform.anchorMin = new Vector2(0, 0.5f); track.rectTransform.anchorMax = new Vector2(1, 0.5f);
            track.rectTransform.sizeDelta = new Vector2(0, 14);
            track.raycastTarget = true;
            var handle = new GameObject("HandleArea", typeof(RectTransform)).GetComponent<RectTransform>();
            handle.SetParent(row, false);
            Stretch(handle);
            // The 14-unit insets match half the 30-unit knob, so at the minimum and maximum the
            // knob stays within the track.
            handle.offsetMin = new Vector2(14, 0);  // keep the knob inside the track ends
            handle.offsetMax = new Vector2(-14, 0);
            var knob = Img(handle, "Knob", _knob, Color.white, new Vector2(30, 30));
            knob.preserveAspect = true;
            knob.raycastTarget = true;
            var s = rowGo.AddComponent<Slider>();
            s.handleRect = knob.rectTransform; s.targetGraphic = knob;
            s.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            s.minValue = min; s.maxValue = max;
            // Sets the start value without firing onValueChanged, so building a page writes no
            // setting.
            s.SetValueWithoutNotify(get());
            var val = Txt(p, fmt(get()), _heading, 18, GoldHi, TextAnchor.MiddleLeft, new Vector2(120, 30));
            TopLeft(val.rectTransform, 632, y);           // clear of the track
            // Dragging writes the setting on every change and shows the value through fmt.
            s.onValueChanged.AddListener(v => { set(v); val.text = fmt(v); });
            // Refreshing also avoids the listener, so it shows the stored value without writing it
            // back.
            _refresh.Add(() => { s.SetValueWithoutNotify(get()); val.text = fmt(get()); });
            if (active != null)
            {
                // uGUI has no disable cascade
                var all = new[] { l.gameObject.AddComponent<CanvasGroup>(), rowGo.AddComponent<CanvasGroup>(), val.gameObject.AddComponent<CanvasGroup>() };
                _live.Add(() =>
                {
                    // Skips silently once the row object has been destroyed.
                    if (rowGo == null) return;
                    var on = active();
                    s.interactable = on;
                    // A faded row is shown at 38 percent alpha.
                    foreach (var g in all) { g.alpha = on ? 1f : 0.38f; g.blocksRaycasts = on; }
                });
            }
            y -= 42;
        }

        // A styled button with an outlined label
        private RectTransform Button(RectTransform p, Sprite sprite, string label, Vector2 size, Vector2 anchor, Vector2 pos, Action click)
        {
            // The label is translated once here, so both the object name and the shown text use
            // the translated string.
            label = L10n.T(label);
            var b = Img(p, "Btn_" + label, null, Color.white, size);
            // The sprite only chooses the style: the green sprite gives the OK style, any other
            // the normal one.
            var kind = sprite == _green ? UiStyle.Kind.Ok : UiStyle.Kind.Normal;
            UiStyle.Button(b, kind, 12f);
            b.raycastTarget = true;
            Anchor(b.rectTransform, anchor, pos);
            Outline(Txt(b.rectTransform, label, _heading, 22, new Color(1f, 0.96f, 0.86f), TextAnchor.MiddleCenter, size), 1.6f);
            var hp = b.gameObject.AddComponent<HudPointer>();
            // Hovering brightens the fill by scaling its colour channels; leaving returns to the
            // plain fill.
            hp.Enter = () => b.color = UiStyle.Fill(kind) * new Color(1.5f, 1.4f, 1.3f, 1f);
            hp.Exit = () => b.color = UiStyle.Fill(kind);
            // The given action may be null; the click sound plays either way.
            hp.Click = () => { click?.Invoke(); CombatAudio.Ensure().PlayImpact(2.4f, 0.10f); };
            return b.rectTransform;
        }

        private static Image Img(Transform parent, string name, Sprite s, Color c, Vector2 size) => HudArt.Img(parent, name, s, c, size);
        private static Text Txt(Transform parent, string v, Font f, int size, Color c, TextAnchor a, Vector2 box) => HudArt.Txt(parent, v, f, size, c, a, box);
        private static void Outline(Text t, float d) => HudArt.Outline(t, d);
        /// <summary>
        /// Fills the parent edge to edge with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
        /// <summary>
        /// Puts anchor and pivot together; the pivot is left as it is, so pos places the object's
        /// pivot relative to that anchor.
        /// </summary>
        private static void Anchor(RectTransform r, Vector2 anchor, Vector2 pos) { r.anchorMin = r.anchorMax = anchor; r.anchoredPosition = pos; }
        /// <summary>
        /// Anchors and pivots at the parent's top-left, so x runs right and the negative y values
        /// used by the page builders run downward.
        /// </summary>
        private static void TopLeft(RectTransform r, float x, float y) { r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, y); }

        #endregion
    }
}
