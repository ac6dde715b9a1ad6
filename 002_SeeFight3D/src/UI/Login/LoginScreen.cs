/*
 * Builds the whole login and title screen at runtime on one GameObject: an overlay canvas with the
 * sun glow, vignette, ember layer, logo, the sign-in/enlist panel, the footer buttons, a credits
 * overlay and a language picker. Show creates the component and runs Build, which loads the
 * config, fonts and sprites, sets up the audio, builds the canvas, and then starts the intro, the
 * realm polling and an optional capture tour as coroutines. Submitting checks the input locally,
 * then sends a profile request and polls the returned task frame by frame. On success it records
 * the session, plays an exit animation, destroys the canvas and passes the account name to the
 * callback. Update drives the idle animation, sparks, focus frames and keyboard shortcuts on
 * unscaled time. Texts made by MakeText with a non-empty key are kept in a static list so a
 * language change can relabel them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SeeFight3D.Audio;
using SeeFight3D.Boot;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// Title-screen UI, built at runtime: the logo, the panel, the footer and the particles are all
    /// created here rather than authored.
    /// </summary>
    public sealed class LoginScreen : MonoBehaviour
    {
        /// <summary>
        /// Shown in the footer's version label next to Application.version.
        /// </summary>
        public const string Version = "v0.1.0";

        /// <summary>
        /// Decides which rows are visible, the labels, the layout heights, and which request
        /// OnSubmit sends.
        /// </summary>
        enum Mode { SignIn, Register }

        /// <summary>
        /// Groups the widgets of one input row. While error is set, UpdateFocusFrames leaves the
        /// error sprite alone until ClearError or ClearAllErrors resets it. eye is assigned only
        /// for password fields and stays null on the account field.
        /// </summary>
        sealed class Field
        {
            public GameObject root;
            public InputField input;
            public Image frame;
            public Image icon;
            public bool error;
            public Image eye;
        }

        /// <summary>
        /// Screen palette. GoldHi marks active labels, the caret and the revealed eye; Muted marks
        /// inactive tabs and neutral status; ErrorRed and GoodGreen colour failure and success
        /// status.
        /// </summary>
        static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        static readonly Color GoldHi = new Color(1f, 0.91f, 0.63f);
        static readonly Color Foam = new Color(0.91f, 0.96f, 0.94f);
        static readonly Color Muted = new Color(0.66f, 0.76f, 0.76f);
        static readonly Color Ink = new Color(0.13f, 0.086f, 0.04f);
        static readonly Color ErrorRed = new Color(1f, 0.52f, 0.42f);
        static readonly Color GoodGreen = new Color(0.55f, 0.92f, 0.62f);

        /// <summary>Switching languages re-labels the login screen under the player's hand.</summary>
        static readonly List<(Text t, string text, Font font)> s_L10nTexts = new List<(Text, string, Font)>();

        /// <summary>
        /// Null when the config asset is missing; every read below checks for that and falls back.
        /// </summary>
        LoginArtConfig _cfg;
        LoginKeyArt _keyArt;
        /// <summary>
        /// Invoked once, at the end of Succeed, with the signed-in account name.
        /// </summary>
        Action<string> _onSignedIn;

        /// <summary>
        /// Resolved in Build as a fallback chain, so none of the three is null once the canvas is
        /// built.
        /// </summary>
        Font _heading, _body, _italic;

        /// <summary>
        /// _root is the canvas itself. Succeed destroys its GameObject to remove the whole UI,
        /// while this component stays alive but disabled.
        /// </summary>
        RectTransform _root;
        RectTransform _panel, _logo, _crest, _sunGlow, _tabUnderline, _sparkLayer;
        /// <summary>
        /// HandleKeys reads _credits.alpha above 0.5 to tell that the credits overlay is open.
        /// </summary>
        CanvasGroup _rootGroup, _panelGroup, _credits;
        /// <summary>
        /// _fade starts opaque and Intro fades it out. _flash stays transparent until Succeed
        /// pulses it.
        /// </summary>
        Image _fade, _flash;

        Text _title, _subtitle, _status, _submitLabel, _realmStatus, _strengthLabel;
        Button _submit, _tabSignIn, _tabRegister;
        Text _tabSignInLabel, _tabRegisterLabel;
        Field _account, _password, _confirm;
        GameObject _confirmRow, _strengthRow, _rememberRow;
        Image[] _strengthPips;
        Toggle _remember;
        Image _muteIcon;

        /// <summary>
        /// _musicCarried is true when _music is the intro's source rather than one this screen
        /// created, which changes how Intro ramps its volume.
        /// </summary>
        AudioSource _music, _sfx;
        bool _musicCarried;
        Mode _mode;
        /// <summary>
        /// Set while a request is in flight and for the whole exit animation. It blocks OnSubmit
        /// and HandleKeys and stops the logo bob.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Accumulated unscaled seconds that drive the sine-based idle motion.
        /// </summary>
        float _time;

        /// <summary>
        /// Any of these can be null when neither a sprite nor a texture was found. An Image with a
        /// null sprite then draws a plain coloured rectangle.
        /// </summary>
        Sprite _sPanel, _sField, _sFieldFocus, _sFieldError, _sButton, _sButtonHover, _sButtonPressed;
        Sprite _sButtonTeal, _sCrest, _sLogo, _sGlow, _sVignette, _sDivider, _sSpark;
        Sprite _iUser, _iLock, _iEye, _iEyeOff, _iCheck, _iSound, _iMute;

        // ---------------------------------------------------------------- assembly

        public static LoginScreen Show(Action<string> onSignedIn)
        {
            // Build runs synchronously, so the returned component is fully assembled.
            var go = new GameObject("LoginScreen");
            var ui = go.AddComponent<LoginScreen>();
            ui._onSignedIn = onSignedIn;
            ui.Build();
            // A rejection left by RealmCatalog is written to the status line after Build, so it
            // replaces any status Build set, such as the remembered-account hint.
            var rejected = RealmCatalog.LastRejection;
            if (!string.IsNullOrEmpty(rejected))
            {
                ui.SetStatus(rejected, ErrorRed);
            }
            return ui;
        }

        /// <summary>
        /// The order matters. Fonts and sprites must exist before BuildCanvas, because MakeText and
        /// MakeImage read them. SetMode needs the title, tabs and fields that BuildCanvas makes.
        /// The remembered name is filled in after SetMode, whose instant run would otherwise reset
        /// status and focus afterwards.
        /// </summary>
        void Build()
        {
            // The login screen re-builds on a restart, so the last build's labels are dead by now.
            s_L10nTexts.Clear();

            // The load may return null; every later use of _cfg checks for that.
            _cfg = LoginArtConfig.Load();
            if (_cfg == null)
            {
                Debug.LogWarning("[SeeFight3D] Resources/Login/LoginArtConfig missing — run " +
                                 "SeeFight3D/UI/Setup Login Art. Using fallbacks.");
            }

            // Heading falls back to the built-in runtime font, body falls back to the heading, and
            // italic falls back to the body. A config with only a heading font therefore uses it
            // everywhere.
            _heading = _cfg != null && _cfg.headingFont != null ? _cfg.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = _cfg != null && _cfg.bodyFont != null ? _cfg.bodyFont : _heading;
            _italic = _cfg != null && _cfg.bodyItalicFont != null ? _cfg.bodyItalicFont : _body;

            // Must run before LoginKeyArt and BuildCanvas, which consume these sprites.
            LoadSprites();

            // TrackSun reads this object's Camera and SunDirection each frame to place the glow.
            _keyArt = LoginKeyArt.Create(_cfg);
            BuildAudio();
            BuildCanvas();
            // instant: true snaps the underline and panel height directly instead of starting the
            // slide and resize coroutines.
            SetMode(Mode.SignIn, instant: true);

            // Login remembers the account, never the password. If we still hold a token, returning
            // players get one click to sea.
            string saved = LoginSession.RememberedAccount;
            // A remembered account pre-fills the name and ticks Remember. The placeholder and
            // status hint change only when a token is also held, which points the player at the
            // resume path in OnSubmit: an empty password, the toggle on, a token, and a matching
            // name.
            if (!string.IsNullOrEmpty(saved))
            {
                _account.input.text = saved;
                _remember.isOn = true;
                if (LoginSession.HasRememberToken)
                {
                    if (_password.input.placeholder is Text placeholder)
                    {
                        placeholder.text = L10n.T("Remembered on this device");
                    }
                    SetStatus("Remembered: press Set Sail.", Muted);
                }
            }

            // Both coroutines run concurrently with Update. PollRealm loops until the realm label
            // is destroyed.
            StartCoroutine(Intro());
            StartCoroutine(PollRealm());

            // The tour runs only when the command line carries --login-capture followed by a
            // directory.
            var captureDir = GetArg("--login-capture");
            if (!string.IsNullOrEmpty(captureDir))
            {
                StartCoroutine(CaptureTour(captureDir));
            }
        }

        /// <summary>
        /// The second argument is used only when a sprite has to be built from a bare texture. It
        /// sets the nine-slice border for the panel, field and button art.
        /// </summary>
        void LoadSprites()
        {
            _sPanel = LoadSprite("T_LoginPanel", 96f);
            _sField = LoadSprite("T_LoginField", 26f);
            _sFieldFocus = LoadSprite("T_LoginFieldFocus", 26f);
            _sFieldError = LoadSprite("T_LoginFieldError", 26f);
            _sButton = LoadSprite("T_LoginButton", 44f);
            _sButtonHover = LoadSprite("T_LoginButtonHover", 44f);
            _sButtonPressed = LoadSprite("T_LoginButtonPressed", 44f);
            _sButtonTeal = LoadSprite("T_LoginButtonTeal", 44f);
            _sCrest = LoadSprite("T_LoginCrest");
            _sLogo = LoadSprite("T_LoginLogo");
            _sGlow = LoadSprite("T_LoginGlow");
            _sVignette = LoadSprite("T_LoginVignette");
            _sDivider = LoadSprite("T_LoginDivider");
            _sSpark = LoadSprite("T_LoginSpark");
            _iUser = LoadSprite("T_IconUser");
            _iLock = LoadSprite("T_IconLock");
            _iEye = LoadSprite("T_IconEye");
            _iEyeOff = LoadSprite("T_IconEyeOff");
            _iCheck = LoadSprite("T_IconCheck");
            _iSound = LoadSprite("T_IconSound");
            _iMute = LoadSprite("T_IconMute");
        }

        /// <summary>
        /// Looks under Resources/Login/ for a Sprite asset first. If there is none, it loads the
        /// texture at the same path and wraps it in a full-rect sprite with a centred pivot, 100
        /// pixels per unit and the given border on all four sides. With neither asset it logs a
        /// warning and returns null.
        /// </summary>
        static Sprite LoadSprite(string name, float border = 0f)
        {
            var path = "Login/" + name;
            var sprite = Resources.Load<Sprite>(path);
            if (sprite != null)
            {
                return sprite;
            }

            // Sprite assets only exist as components once the import has run in the Editor; if one
            // is missing the texture is still there, so build the sprite from it directly.
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null)
            {
                Debug.LogWarning("[SeeFight3D] Missing login sprite " + path);
                return null;
            }

            // For example, a field texture with border 26 keeps 26-pixel corners unstretched when
            // an Image draws it as Sliced.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        /// <summary>
        /// Two paths. When the intro's music source is still alive, it is adopted as is, keeping
        /// its clip and current volume, and only an effects source is added. Otherwise the screen
        /// creates a looping music source at volume 0, which Intro ramps up. Both paths apply the
        /// stored mute flag to AudioListener.volume, which mutes all audio globally.
        /// </summary>
        void BuildAudio()
        {
            // The intro's music, if it is still playing, carries over into the title; otherwise the
            // screen starts its own track.
            var carried = IntroSequence.CarryMusic;
            if (carried != null)
            {
                _music = carried;
                _musicCarried = true;
                // Moving the carried source into this object's scene ties it to the login scene,
                // and IntroSequence is then told to let go of it.
                SceneManager.MoveGameObjectToScene(carried.gameObject, gameObject.scene);
                IntroSequence.ReleaseMusic();

                _sfx = gameObject.AddComponent<AudioSource>();
                _sfx.playOnAwake = false;
                _sfx.spatialBlend = 0f;

                // Same key and mapping as ToggleMute: 1 means muted, which sets the global
                // listener volume to 0.
                AudioListener.volume = SettingsStore.GetInt("SeeFight3D.Muted", 0) == 1 ? 0f : 1f;
                return;
            }

            // Only a source created here is registered with AudioGate.Music. It starts silent so
            // the fade in Intro can raise it from 0.
            _music = gameObject.AddComponent<AudioSource>();
            AudioGate.Music.Add(_music);
            _music.loop = true;
            _music.playOnAwake = false;
            _music.spatialBlend = 0f;
            _music.volume = 0f;
            // Without a config or a music clip, the source stays idle and the screen is silent.
            _music.clip = _cfg != null ? _cfg.music : null;

            _sfx = gameObject.AddComponent<AudioSource>();
            _sfx.playOnAwake = false;
            _sfx.spatialBlend = 0f;

            AudioListener.volume = SettingsStore.GetInt("SeeFight3D.Muted", 0) == 1 ? 0f : 1f;

            if (_music.clip != null)
            {
                _music.Play();
            }
        }

        /// <summary>
        /// An overlay canvas at sorting order 50, scaled from a 1920×1080 reference with width and
        /// height weighted equally. All sizes and offsets in this file are in that reference space.
        /// Children draw in creation order: glow, vignette, sparks, logo, panel, footer, credits,
        /// and then flash and fade on top.
        /// </summary>
        void BuildCanvas()
        {
            // ---- root --------------------------------------------------------
            var canvasGo = new GameObject("LoginCanvas", typeof(Canvas), typeof(CanvasScaler),
                                          typeof(GraphicRaycaster), typeof(CanvasGroup));
            canvasGo.transform.SetParent(transform, false);

            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.gameObject.AddComponent<UiScaleExempt>();

            _root = canvasGo.GetComponent<RectTransform>();
            _rootGroup = canvasGo.GetComponent<CanvasGroup>();

            // ---- backdrop ----------------------------------------------------
            _sunGlow = MakeImage(_root, "SunGlow", _sGlow, new Color(1f, 0.72f, 0.42f, 0.55f),
                                 new Vector2(1500f, 1500f)).rectTransform;
            // Decorative layers have raycasting turned off so they never swallow clicks meant for
            // the panel or footer.
            _sunGlow.GetComponent<Image>().raycastTarget = false;

            var vignette = MakeImage(_root, "Vignette", _sVignette, Color.white, Vector2.zero);
            Stretch(vignette.rectTransform);
            vignette.raycastTarget = false;

            // Created before the logo and panel so the embers render behind them. It is stretched
            // over the root, so its local origin is the screen centre.
            _sparkLayer = new GameObject("Sparks", typeof(RectTransform)).GetComponent<RectTransform>();
            _sparkLayer.SetParent(_root, false);
            Stretch(_sparkLayer);

            // ---- logo --------------------------------------------------------
            var logoShade = MakeImage(_root, "LogoShade", _sGlow, new Color(0.01f, 0.05f, 0.07f, 0.42f),
                                      new Vector2(1400f, 760f));
            logoShade.rectTransform.anchoredPosition = new Vector2(-390f, 170f);
            logoShade.raycastTarget = false;

            float logoWidth = 760f;
            // Height follows the sprite's aspect ratio at a fixed 760 width. A 1024×348 sprite
            // gives 760 × 348 / 1024 ≈ 258. Without a sprite, 258 is used directly.
            float logoHeight = _sLogo != null ? logoWidth * _sLogo.rect.height / _sLogo.rect.width : 258f;
            var logo = MakeImage(_root, "Logo", _sLogo, new Color(1f, 0.93f, 0.8f),
                                 new Vector2(logoWidth, logoHeight));
            logo.material = LoginChrome.LogoShine();
            _logo = logo.rectTransform;
            _logo.anchoredPosition = new Vector2(-440f, 250f);
            _logo.GetComponent<Image>().preserveAspect = true;

            var taglineShade = MakeImage(_logo, "TaglineShade", _sGlow, new Color(0.01f, 0.05f, 0.08f, 0.55f),
                                         new Vector2(980f, 150f));
            // The tagline group hangs below the logo's lower edge, which is at -logoHeight/2. With
            // a 258-high logo the shade sits at -185, the tagline at -163 and the motto at -205,
            // so they all move with the logo's height.
            taglineShade.rectTransform.anchoredPosition = new Vector2(0f, -logoHeight * 0.5f - 56f);
            taglineShade.raycastTarget = false;

            var tagline = MakeText(_logo, "Command the Emerald Reach", _italic, 34, GoldHi,
                                   TextAnchor.MiddleCenter, new Vector2(900f, 50f));
            tagline.rectTransform.anchoredPosition = new Vector2(0f, -logoHeight * 0.5f - 34f);
            AddShadow(tagline.gameObject, new Color(0f, 0f, 0f, 0.85f), new Vector2(2f, -2f));

            // Colour multiplication works per channel, so this keeps Foam's RGB and sets its alpha
            // to 0.8.
            var motto = MakeText(_logo, "One Elite. One sea. Every broadside counts.", _body, 22,
                                 Foam * new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleCenter,
                                 new Vector2(900f, 40f));
            motto.rectTransform.anchoredPosition = new Vector2(0f, -logoHeight * 0.5f - 76f);
            var mottoOutline = motto.gameObject.AddComponent<Outline>();
            mottoOutline.effectColor = new Color(0.01f, 0.04f, 0.06f, 0.85f);
            mottoOutline.effectDistance = new Vector2(1.5f, -1.5f);

            BuildPanel();
            BuildFooter();
            BuildCredits();

            // Full-screen layers last so they paint over everything.
            _flash = MakeImage(_root, "Flash", null, new Color(1f, 0.86f, 0.55f, 0f), Vector2.zero);
            Stretch(_flash.rectTransform);
            // Raycasts off on both full-screen layers, so the opaque fade does not block input
            // during the intro.
            _flash.raycastTarget = false;

            _fade = MakeImage(_root, "Fade", null, new Color(0.01f, 0.04f, 0.05f, 1f), Vector2.zero);
            Stretch(_fade.rectTransform);
            _fade.raycastTarget = false;
        }

        /// <summary>
        /// The panel is anchored at the right-middle of the screen with a top-centre pivot.
        /// Children placed with Top therefore count their y downward from the panel's top edge, and
        /// children placed with Bottom follow its bottom edge as SetMode changes the height.
        /// </summary>
        void BuildPanel()
        {
            // ---- panel -------------------------------------------------------
            var windowSprite = HudArt.Get("menu_window", 40f);
            // Prefers the shared HUD window art and falls back to this screen's own panel sprite.
            var panel = MakeImage(_root, "Panel", windowSprite != null ? windowSprite : _sPanel, Color.white,
                                  new Vector2(640f, 800f));
            UiStyle.Window(panel, 24f);
            _panel = panel.rectTransform;
            _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 1f);
            _panel.anchoredPosition = new Vector2(-400f, 380f);
            // On phones, or with mobile controls active, the panel is enlarged 1.2× and shifted
            // further left and up to keep it on screen.
            if (Application.isMobilePlatform || MobileControls.Active)
            {
                _panel.localScale = new Vector3(1.2f, 1.2f, 1f);
                _panel.anchoredPosition = new Vector2(-470f, 490f);
            }
            // Intro, the credits fades and Succeed all drive the panel's alpha through this group.
            _panelGroup = _panel.gameObject.AddComponent<CanvasGroup>();

            var crest = MakeImage(_panel, "Crest", _sCrest, Color.white, new Vector2(170f, 170f));
            _crest = crest.rectTransform;
            _crest.anchorMin = _crest.anchorMax = new Vector2(0.5f, 1f);
            // Anchored at the top centre and raised 8 units, so the crest sits on the panel's top
            // edge.
            _crest.anchoredPosition = new Vector2(0f, 8f);

            // Title and subtitle start empty and are not recorded for relabelling. SetMode fills
            // them, and Relabel calls SetMode again on a language change.
            _title = MakeText(_panel, "", _heading, 40, GoldHi, TextAnchor.MiddleCenter,
                              new Vector2(560f, 56f));
            Top(_title.rectTransform, -118f);
            AddShadow(_title.gameObject, new Color(0f, 0f, 0f, 0.9f), new Vector2(2f, -2f));

            _subtitle = MakeText(_panel, "", _italic, 22, Muted, TextAnchor.MiddleCenter,
                                 new Vector2(540f, 34f));
            Top(_subtitle.rectTransform, -160f);

            // ---- tabs --------------------------------------------------------
            _tabSignIn = MakeTab(_panel, "Sign In", new Vector2(-120f, -212f), out _tabSignInLabel,
                                 () => SetMode(Mode.SignIn));
            _tabRegister = MakeTab(_panel, "Enlist", new Vector2(120f, -212f), out _tabRegisterLabel,
                                   () => SetMode(Mode.Register));
            Top(MakeImage(_panel, "TabRule", null, new Color(Gold.r, Gold.g, Gold.b, 0.25f),
                          new Vector2(500f, 2f)).rectTransform, -240f);

            _tabUnderline = MakeImage(_panel, "TabUnderline", null, Gold, new Vector2(200f, 4f))
                .rectTransform;
            Top(_tabUnderline, -240f);

            // ---- fields ------------------------------------------------------
            _account = MakeField(_panel, "Captain name", _iUser, false, -306f);
            _account.input.characterLimit = 16;
            _account.input.contentType = InputField.ContentType.Standard;
            _account.input.onValidateInput = (_, __, c) =>
                (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' ? c : '\0';

            _password = MakeField(_panel, "Password", _iLock, true, -386f);
            // Every edit to the password refreshes the strength meter, including in sign-in mode
            // where the meter row is hidden.
            _password.input.onValueChanged.AddListener(_ => UpdateStrength());

            _confirm = MakeField(_panel, "Confirm password", _iLock, true, -466f);
            // SetMode shows this row only in register mode.
            _confirmRow = _confirm.root;

            _strengthRow = new GameObject("Strength", typeof(RectTransform));
            _strengthRow.transform.SetParent(_panel, false);
            var strengthRt = _strengthRow.GetComponent<RectTransform>();
            strengthRt.sizeDelta = new Vector2(500f, 22f);
            Top(strengthRt, -520f);

            // Four 70-wide pips at a 78-unit pitch start at x = 0, 78, 156 and 234 from the row's
            // left edge, spanning 304 of the row's 500 units. The label is right-aligned in the
            // space that remains.
            _strengthPips = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                var pip = MakeImage(strengthRt, "Pip" + i, null, new Color(1f, 1f, 1f, 0.12f),
                                    new Vector2(70f, 6f));
                pip.rectTransform.anchorMin = pip.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                pip.rectTransform.pivot = new Vector2(0f, 0.5f);
                pip.rectTransform.anchoredPosition = new Vector2(i * 78f, 0f);
                _strengthPips[i] = pip;
            }

            _strengthLabel = MakeText(strengthRt, "", _italic, 20, Muted, TextAnchor.MiddleRight,
                                      new Vector2(190f, 22f));
            _strengthLabel.rectTransform.anchorMin = _strengthLabel.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            _strengthLabel.rectTransform.pivot = new Vector2(1f, 0.5f);
            _strengthLabel.rectTransform.anchoredPosition = Vector2.zero;

            // Placed at -446, the same band as the confirm field at -466. SetMode shows only one
            // of the two at a time.
            _rememberRow = new GameObject("Remember", typeof(RectTransform));
            _rememberRow.transform.SetParent(_panel, false);
            var rememberRt = _rememberRow.GetComponent<RectTransform>();
            rememberRt.sizeDelta = new Vector2(500f, 34f);
            Top(rememberRt, -446f);
            _remember = MakeToggle(rememberRt, "Remember me on this device");

            _status = MakeText(_panel, "", _italic, 22, ErrorRed,
                               TextAnchor.MiddleCenter, new Vector2(540f, 32f));
            // SetMode moves this again per mode. The -572 here is overwritten by the first SetMode
            // call.
            Top(_status.rectTransform, -572f);

            // ---- submit ------------------------------------------------------
            _submit = MakeButton(_panel, "", new Vector2(500f, 76f), out _submitLabel,
                                 OnSubmit, primary: true);
            Top(_submit.transform as RectTransform, -630f);

            // ---- footer band and realm status ---------------------------------
            Bottom(MakeImage(_panel, "Divider", _sDivider, Color.white, new Vector2(520f, 24f))
                       .rectTransform, 96f);
            _realmStatus = MakeText(_panel, "", _body, 22, Muted, TextAnchor.MiddleCenter,
                                    new Vector2(540f, 30f));
            Bottom(_realmStatus.rectTransform, 58f);
            // Rich text is on because PollRealm writes colour tags into this label.
            _realmStatus.supportRichText = true;
        }

        /// <summary>
        /// Credits and Quit sit at x = 150 and 370 from the bottom-left corner. On Android, Quit is
        /// hidden and the language picker moves from 590 to 370 to take its slot.
        /// </summary>
        void BuildFooter()
        {
            var credits = MakeButton(_root, "Credits", new Vector2(200f, 56f), out var _, () => ShowCredits(),
                                     false);
            credits.transform.GetComponent<RectTransform>().anchorMin =
                credits.transform.GetComponent<RectTransform>().anchorMax = new Vector2(0f, 0f);
            credits.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(150f, 70f);

            var quit = MakeButton(_root, "Quit", new Vector2(200f, 56f), out var _, () => OnQuit(), false);
            quit.transform.GetComponent<RectTransform>().anchorMin =
                quit.transform.GetComponent<RectTransform>().anchorMax = new Vector2(0f, 0f);
            quit.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(370f, 70f);

            if (Application.platform == RuntimePlatform.Android)
            {
                quit.gameObject.SetActive(false);
            }

            // ---- language picker: bottom-left flag + name, menu opens upward -
            BuildLanguagePicker(Application.platform == RuntimePlatform.Android ? 370f : 590f);

            // Combines the constant version with Application.version, and its translated form is
            // looked up once as a whole string.
            var version = MakeText(_root, "Sea of Marauders " + Version + "  ·  build " + Application.version,
                                   _body, 19, new Color(0.98f, 0.93f, 0.82f, 0.95f), TextAnchor.LowerRight,
                                   new Vector2(700f, 30f));
            version.rectTransform.anchorMin = version.rectTransform.anchorMax = new Vector2(1f, 0f);
            version.rectTransform.pivot = new Vector2(1f, 0f);
            version.rectTransform.anchoredPosition = new Vector2(-30f, 22f);
            AddShadow(version.gameObject, new Color(0f, 0f, 0f, 0.95f), new Vector2(1.5f, -1.5f));

            // ---- mute toggle ------------------------------------------------
            var muteGo = new GameObject("Mute", typeof(RectTransform), typeof(Image), typeof(Button));
            muteGo.transform.SetParent(_root, false);
            var muteRt = muteGo.GetComponent<RectTransform>();
            muteRt.anchorMin = muteRt.anchorMax = new Vector2(1f, 1f);
            muteRt.sizeDelta = new Vector2(44f, 44f);
            // Shifted in from the corner by the space the window chrome reserves.
            muteRt.anchoredPosition = new Vector2((-50f - WindowChrome.ReservedRight), -30f);
            _muteIcon = muteGo.GetComponent<Image>();
            _muteIcon.color = new Color(GoldHi.r, GoldHi.g, GoldHi.b, 0.85f);
            // The icon reflects the stored mute flag at build time. ToggleMute refreshes it
            // afterwards.
            UpdateMuteIcon();
            muteGo.GetComponent<Button>().onClick.AddListener(ToggleMute);
        }

        /// <summary>
        /// A full-screen overlay behind a dimmed backdrop. It starts invisible and non-interactive,
        /// and FadeGroup later flips alpha, raycast blocking and interactivity together.
        /// </summary>
        void BuildCredits()
        {
            var go = new GameObject("Credits", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(_root, false);
            var rt = go.GetComponent<RectTransform>();
            Stretch(rt);
            _credits = go.GetComponent<CanvasGroup>();

            var dim = MakeImage(rt, "Dim", null, new Color(0.01f, 0.04f, 0.05f, 0.78f), Vector2.zero);
            Stretch(dim.rectTransform);
            // Clicking anywhere outside the card dismisses it.
            var dimButton = dim.gameObject.AddComponent<Button>();
            // With no transition, the dim layer does not tint when it is hovered or pressed.
            dimButton.transition = Selectable.Transition.None;
            dimButton.onClick.AddListener(HideCredits);

            var panel = MakeImage(rt, "Panel", _sPanel, Color.white, new Vector2(820f, 640f));
            panel.type = Image.Type.Sliced;
            panel.pixelsPerUnitMultiplier = 1.25f;

            var title = MakeText(panel.rectTransform, "Credits", _heading, 44, GoldHi,
                                 TextAnchor.MiddleCenter, new Vector2(700f, 60f));
            Top(title.rectTransform, -70f);

            var bar = MakeImage(panel.rectTransform, "Divider", _sDivider, Color.white, new Vector2(600f, 24f));
            Top(bar.rectTransform, -112f);

            // The body uses colour tags, so rich text is enabled below. Like every MakeText
            // string, it is translated now and again on each language change.
            var body = MakeText(panel.rectTransform,
                "<color=#E8B84A>Art & audio</color>\n" +
                "The owner's original asset library, remastered for Sea of Marauders.\n" +
                "Logo, login art, icons and theme music made for this game.\n\n" +
                "<color=#E8B84A>Fonts</color>   Cardo  ·  Crimson Text   (SIL Open Font License)\n" +
                "<color=#E8B84A>Engine</color>   Unity 6  ·  URP  ·  Netcode for GameObjects\n" +
                "<color=#E8B84A>Tools</color>   Blender  ·  ComfyUI  ·  AnkleBreaker Unity MCP\n\n" +
                "<i>Made with AnkleBreaker MCP</i>",
                _body, 23, Foam, TextAnchor.UpperCenter, new Vector2(740f, 380f));
            body.supportRichText = true;
            body.lineSpacing = 1.15f;
            Top(body.rectTransform, -150f);
            // The pivot is set after Top, so the text block grows downward from -150 rather than
            // being centred there.
            body.rectTransform.pivot = new Vector2(0.5f, 1f);

            var back = MakeButton(panel.rectTransform, "Back to the helm", new Vector2(360f, 64f),
                                  out _, () => HideCredits(), primary: true);
            var backRt = back.transform as RectTransform;
            backRt.anchorMin = backRt.anchorMax = new Vector2(0.5f, 0f);
            backRt.anchoredPosition = new Vector2(0f, 70f);

            // Hidden at start. Because blocksRaycasts is false, the stretched overlay does not
            // catch clicks meant for the screen below it.
            _credits.alpha = 0f;
            _credits.blocksRaycasts = false;
            _credits.interactable = false;
        }

        // ---------------------------------------------------------------- widgets

        Field MakeField(RectTransform parent, string placeholder, Sprite icon, bool password, float top)
        {
            // Each field row is 500×64 and named after its placeholder. The frame Image doubles as
            // the InputField's target graphic. An icon sits 34 units in from the left, and the
            // text and placeholder share the same insets so the placeholder lines up with typed
            // text.
            var field = new Field();
            field.root = new GameObject(placeholder, typeof(RectTransform), typeof(Image), typeof(InputField));
            field.root.transform.SetParent(parent, false);
            var rt = field.root.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(500f, 64f);
            Top(rt, top);

            field.frame = field.root.GetComponent<Image>();
            field.frame.sprite = _sField;
            field.frame.type = Image.Type.Sliced;
            field.frame.pixelsPerUnitMultiplier = 1.5f;

            var iconImg = MakeImage(rt, "Icon", icon, new Color(Gold.r, Gold.g, Gold.b, 0.85f),
                                    new Vector2(26f, 26f));
            iconImg.rectTransform.anchorMin = iconImg.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            iconImg.rectTransform.anchoredPosition = new Vector2(34f, 0f);
            iconImg.raycastTarget = false;
            field.icon = iconImg;

            var text = MakeText(rt, "", _body, 28, Foam, TextAnchor.MiddleLeft, Vector2.zero);
            text.supportRichText = false;
            var textRt = text.rectTransform;
            textRt.anchorMin = new Vector2(0f, 0f);
            textRt.anchorMax = new Vector2(1f, 1f);
            textRt.offsetMin = new Vector2(64f, 6f);
            // Password fields leave 60 units on the right for the reveal button; other fields
            // leave 20.
            textRt.offsetMax = new Vector2(password ? -60 : -20, -6f);

            var ph = MakeText(rt, placeholder, _italic, 26, new Color(Muted.r, Muted.g, Muted.b, 0.6f),
                              TextAnchor.MiddleLeft, Vector2.zero);
            var phRt = ph.rectTransform;
            phRt.anchorMin = textRt.anchorMin;
            phRt.anchorMax = textRt.anchorMax;
            phRt.offsetMin = textRt.offsetMin;
            phRt.offsetMax = textRt.offsetMax;

            // The transition is None because frame sprites are swapped by hand in
            // UpdateFocusFrames, Fail and ClearError.
            field.input = field.root.GetComponent<InputField>();
            field.input.textComponent = text;
            field.input.placeholder = ph;
            field.input.targetGraphic = field.frame;
            field.input.transition = Selectable.Transition.None;
            field.input.customCaretColor = true;
            field.input.caretColor = GoldHi;
            field.input.caretWidth = 2;
            field.input.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
            field.input.lineType = InputField.LineType.SingleLine;

            // Password rows are masked with a bullet, capped at 64 characters, and given a reveal
            // button that starts in the hidden state.
            if (password)
            {
                field.input.contentType = InputField.ContentType.Password;
                field.input.asteriskChar = '•';
                field.input.characterLimit = 64;

                var eyeGo = new GameObject("Reveal", typeof(RectTransform), typeof(Image), typeof(Button));
                eyeGo.transform.SetParent(rt, false);
                var eyeRt = eyeGo.GetComponent<RectTransform>();
                eyeRt.anchorMin = eyeRt.anchorMax = new Vector2(1f, 0.5f);
                eyeRt.sizeDelta = new Vector2(30f, 30f);
                eyeRt.anchoredPosition = new Vector2(-34f, 0f);
                field.eye = eyeGo.GetComponent<Image>();
                field.eye.sprite = _iEyeOff;
                field.eye.color = new Color(Muted.r, Muted.g, Muted.b, 0.8f);
                var eyeButton = eyeGo.GetComponent<Button>();
                // With navigation off, Tab and arrow-key navigation skip the eye button.
                eyeButton.navigation = new Navigation { mode = Navigation.Mode.None };
                var captured = field;
                eyeButton.onClick.AddListener(() => ToggleReveal(captured));
            }

            // Any edit clears the field's error look straight away.
            field.input.onValueChanged.AddListener(_ => ClearError(field));
            return field;
        }

        /// <summary>
        /// Called only from password rows, so f.eye is set. ForceLabelUpdate redraws the text at
        /// once with or without masking. The open-eye sprite and GoldHi mean the text is currently
        /// shown in plain form.
        /// </summary>
        void ToggleReveal(Field f)
        {
            bool revealing = f.input.contentType == InputField.ContentType.Password;
            f.input.contentType = revealing ? InputField.ContentType.Standard : InputField.ContentType.Password;
            f.input.ForceLabelUpdate();
            f.eye.sprite = revealing ? _iEye : _iEyeOff;
            f.eye.color = revealing ? GoldHi : new Color(Muted.r, Muted.g, Muted.b, 0.8f);
        }

        /// <summary>
        /// Styles the image through UiStyle as primary or secondary and adds HoverLift. It wires
        /// onClick and builds a label stretched over the button with a 3-unit bottom inset.
        /// </summary>
        Button MakeButton(RectTransform parent, string label, Vector2 size, out Text text,
                          Action onClick, bool primary = false)
        {
            var go = new GameObject(label.Length > 0 ? label : "Submit",
                                    typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = size;

            var img = go.GetComponent<Image>();
            var button = go.GetComponent<Button>();
            UiStyle.Button(img, primary ? UiStyle.Kind.Primary : UiStyle.Kind.Secondary, 14);
            button.onClick.AddListener(() => onClick());
            go.AddComponent<HoverLift>();

            // The label size is 42% of the button height, whichever kind it is: 76 gives 32, 64
            // gives 27 and 56 gives 24.
            text = MakeText(rt, label, _heading, primary ? Mathf.RoundToInt(size.y * 0.42f) : Mathf.RoundToInt(size.y * 0.42f),
                            primary ? GoldHi : Foam, TextAnchor.MiddleCenter, Vector2.zero);
            Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(0f, 3f);
            if (!primary)
            {
                AddShadow(text.gameObject, new Color(0f, 0f, 0f, 0.7f), new Vector2(1f, -1f));
            }
            else
            {
                AddShadow(text.gameObject, new Color(0f, 0f, 0f, 0.7f), new Vector2(1f, -1f));
            }

            return button;
        }

        /// <summary>
        /// A fully transparent Image serves as the tab's hit area. Top sets the y, then x is
        /// overwritten, because Top always centres horizontally.
        /// </summary>
        Button MakeTab(RectTransform parent, string label, Vector2 pos, out Text text, Action onClick)
        {
            var go = new GameObject("Tab_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(220f, 48f);
            Top(rt, pos.y);
            rt.anchoredPosition = new Vector2(pos.x, rt.anchoredPosition.y);

            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());

            text = MakeText(rt, label, _heading, 30, Muted, TextAnchor.MiddleCenter, Vector2.zero);
            Stretch(text.rectTransform);
            return button;
        }

        /// <summary>
        /// The box reuses the field sprite, sliced at a 4× pixels-per-unit multiplier to thin its
        /// border at 30×30. The check image is the Toggle's graphic, shown while isOn. The toggle
        /// starts off; Build ticks it for a remembered account.
        /// </summary>
        Toggle MakeToggle(RectTransform parent, string label)
        {
            var go = new GameObject("Toggle", typeof(RectTransform), typeof(Toggle));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(320f, 34f);
            rt.anchoredPosition = Vector2.zero;

            var box = MakeImage(rt, "Box", _sField, Color.white, new Vector2(30f, 30f));
            box.type = Image.Type.Sliced;
            box.pixelsPerUnitMultiplier = 4f;
            box.rectTransform.anchorMin = box.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            box.rectTransform.pivot = new Vector2(0f, 0.5f);
            box.rectTransform.anchoredPosition = Vector2.zero;

            var check = MakeImage(box.rectTransform, "Check", _iCheck, GoldHi, new Vector2(22f, 22f));

            var text = MakeText(rt, label, _body, 23, Foam * new Color(1f, 1f, 1f, 0.85f),
                                TextAnchor.MiddleLeft, new Vector2(280f, 34f));
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            text.rectTransform.pivot = new Vector2(0f, 0.5f);
            text.rectTransform.anchoredPosition = new Vector2(42f, 0f);

            var toggle = go.GetComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            toggle.isOn = false;
            toggle.navigation = new Navigation { mode = Navigation.Mode.None };

            // Hit-rect that reaches across the label, so the whole row is the control.
            var hit = go.AddComponent<Image>();
            // A zero-alpha Image still receives raycasts, so the full 320×34 row reacts to clicks.
            hit.color = new Color(0f, 0f, 0f, 0f);

            return toggle;
        }

        /// <summary>
        /// Called from the tabs, from Build (instant), from Relabel and from the capture tour. Each
        /// call clears errors, status and the confirm text but keeps the account and password. When
        /// called again for the current mode without instant, the slide and resize start from
        /// values already at their targets, so nothing visibly moves.
        /// </summary>
        void SetMode(Mode mode, bool instant = false)
        {
            _mode = mode;
            bool register = mode == Mode.Register;

            _title.text = L10n.T(register ? "Join the Fleet" : "Welcome back, Captain");
            _subtitle.text = L10n.T(register ? "Enlist a new captain in the Emerald Reach"
                                    : "Sign in to take the helm");
            _submitLabel.text = L10n.T(register ? "Enlist" : "Set Sail");

            // Register shows the confirm and strength rows and hides Remember; sign-in does the
            // opposite.
            _confirmRow.SetActive(register);
            _strengthRow.SetActive(register);
            _rememberRow.SetActive(!register);

            ((Graphic)_tabSignInLabel).color = register ? Muted : GoldHi;
            ((Graphic)_tabRegisterLabel).color = register ? GoldHi : Muted;

            ClearAllErrors();
            SetStatus("", Muted);
            _confirm.input.text = "";
            // Refreshes the meter, since the confirm text was just cleared and the password may
            // already hold text.
            UpdateStrength();

            // Matches the tab x positions set in BuildPanel.
            float x = register ? 120f : -120f;
            if (instant)
            {
                _tabUnderline.anchoredPosition = new Vector2(x, _tabUnderline.anchoredPosition.y);
            }
            else
            {
                StartCoroutine(SlideUnderline(x));
            }

            // Tighter when there is one fewer field.
            _submit.transform.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(0f, register ? -630f : -564f);
            _status.rectTransform.anchoredPosition = new Vector2(0f, register ? -566f : -500f);
            float height = register ? 820f : 750f;
            if (instant)
            {
                _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, height);
            }
            else
            {
                StartCoroutine(ResizePanel(height));
            }

            // Read as (empty name or register) ? account : password. Enlisting always starts at
            // the name, and signing in starts at the password once a name is filled.
            Focus(_account.input.text.Length == 0 || register ? _account : _password);
        }

        /// <summary>
        /// t advances by unscaledDeltaTime / 0.25, so the resize takes about 0.25 s of real time
        /// even while timeScale is 0. The final assignment lands exactly on h after the eased loop.
        /// </summary>
        IEnumerator ResizePanel(float h)
        {
            float from = _panel.sizeDelta.y;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.25f)
            {
                _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, Mathf.Lerp(from, h, EaseOutCubic(t)));
                yield return null;
            }
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, h);
        }

        /// <summary>
        /// Same pattern over about 0.22 s. Only x moves; y stays where the underline was.
        /// </summary>
        IEnumerator SlideUnderline(float x)
        {
            var start = _tabUnderline.anchoredPosition;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.22f)
            {
                _tabUnderline.anchoredPosition =
                    new Vector2(Mathf.Lerp(start.x, x, EaseOutCubic(t)), start.y);
                yield return null;
            }
            _tabUnderline.anchoredPosition = new Vector2(x, start.y);
        }

        /// <summary>
        /// The guard covers calls that come before BuildPanel has made the pips. The score from
        /// LocalAccountStore is both the number of lit pips and an index into the words. The arrays
        /// fit scores 0 to 4.
        /// </summary>
        void UpdateStrength()
        {
            if (_strengthPips == null)
            {
                return;
            }

            int score = LocalAccountStore.PasswordStrength(_password.input.text);
            Color[] tint = { new Color(0.85f, 0.35f, 0.28f), new Color(0.93f, 0.62f, 0.25f),
                             new Color(0.91f, 0.78f, 0.35f), new Color(0.55f, 0.88f, 0.55f) };
            string[] word = { "", "Leaky", "Seaworthy", "Sturdy", "Ironclad" };

            for (int i = 0; i < 4; i++)
            {
                // Lit pips all share the colour of the highest tier reached. For score 3, pips 0
                // to 2 take the third tint and the label reads "Sturdy". Max keeps the index at 0
                // or above when the score is 0.
                _strengthPips[i].color = i < score ? tint[Mathf.Max(0, score - 1)]
                    : new Color(1f, 1f, 1f, 0.12f);
            }
            // An empty password shows the neutral "Hull strength" label in Muted.
            _strengthLabel.text = L10n.T(_password.input.text.Length == 0 ? "Hull strength" : word[score]);
            _strengthLabel.color = score == 0 ? Muted : tint[Mathf.Max(0, score - 1)];
        }

        // ---------------------------------------------------------------- actions

        void OnSubmit()
        {
            // Enter and the button both land here, so this guard stops a second request while one
            // is pending.
            if (_busy)
            {
                return;
            }

            ClearAllErrors();
            // The name is trimmed but the password is used exactly as typed.
            string account = _account.input.text.Trim();
            string password = _password.input.text;

            // Checks name, then password rules, then the confirmation match. The first failure
            // marks its field and stops.
            if (_mode == Mode.Register)
            {
                string problem = LocalAccountStore.ValidateName(account);
                if (problem != null) { Fail(problem, _account); return; }

                problem = LocalAccountStore.ValidatePassword(password);
                if (problem != null) { Fail(problem, _password); return; }

                if (password != _confirm.input.text)
                {
                    Fail("The passwords don't match.", _confirm);
                    return;
                }

                // Registration always asks for a remember token, whatever the toggle says, because
                // the Remember row is hidden in register mode.
                StartCoroutine(Remote("register", account, password, remember: true));
                return;
            }

            // Coming back: the common case is no password at all, just the token remembered on
            // this device.
            if (string.IsNullOrEmpty(password) && _remember.isOn && LoginSession.HasRememberToken &&
                string.Equals(account, LoginSession.RememberedAccount, StringComparison.OrdinalIgnoreCase))
            {
                // Resume sends no password. All four conditions must hold, and the name comparison
                // ignores case, so a remembered name matches whatever case the player types.
                StartCoroutine(Remote("resume", account, null, remember: true));
                return;
            }

            // An ordinary login, asking for a token only when Remember is ticked.
            StartCoroutine(Remote("login", account, password, _remember.isOn));
        }

        /// <summary>
        /// Asks the harbour master to register, log in or resume, and reports the answer.
        /// </summary>
        IEnumerator Remote(string op, string name, string pw, bool remember)
        {
            // Submit is disabled and _busy is set for the whole round trip and cleared as soon as
            // the task finishes.
            _busy = true;
            _submit.interactable = false;
            SetStatus(op == "register" ? "Signing the articles…" : "Checking the crew roll…", Muted);

            // The token is attached only for resume. Every request carries this device's id.
            var req = new ProfileRequest { op = op, user = name, pass = pw, remember = remember,
                                           device = LoginSession.DeviceId,
                                           rememberToken = op == "resume" ? LoginSession.RememberToken : null };
            // The task is polled once per frame, so the main thread and the UI stay live while
            // waiting.
            var task = ProfileClient.Send(req, 6000);
            while (!task.IsCompleted)
            {
                yield return null;
            }
            _busy = false;
            _submit.interactable = true;

            // A faulted or cancelled task counts as no reply and shows the default "did not
            // answer" message.
            var r = task.IsCompletedSuccessfully ? task.Result : null;
            if (r == null || !r.ok)
            {
                string error = (r != null ? r.error : null) ?? "The harbour office did not answer.";

                // A dead token must not wedge us: drop it and let the captain log in properly.
                if (op == "resume" && r != null)
                {
                    LoginSession.StoreRememberToken(null);
                    if (_password.input.placeholder is Text placeholder)
                    {
                        placeholder.text = L10n.T("Password");
                    }
                    Fail(error, _password);
                    yield break;
                }

                // The field to blame is chosen by case-sensitive substrings of the error text:
                // "password" marks the password field and clears it; "roll", "name" or "captain"
                // marks the account field. Anything else only shows the status and shakes the
                // panel.
                var blame = error.Contains("password") ? _password
                          : error.Contains("roll") || error.Contains("name") || error.Contains("captain")
                            ? _account : null;
                if (blame == _password) { _password.input.text = ""; }
                Fail(error, blame);
                yield break;
            }

            // The session is stored before any token handling and before the exit animation
            // begins.
            ClientSession.Set(r);

            // Remember on this device unless they unticked it; otherwise forget any token held here.
            if (remember && !string.IsNullOrEmpty(r.rememberToken))
            {
                LoginSession.StoreRememberToken(r.rememberToken);
            }
            else if (!remember && LoginSession.HasRememberToken)
            {
                var stale = LoginSession.RememberToken;
                LoginSession.StoreRememberToken(null);
                ProfileClient.Send(new ProfileRequest { op = "forget", rememberToken = stale }, 6000);
            }

            // The whole composed sentence, including the name and number, passes through L10n.T as
            // a single key in SetStatus.
            SetStatus(op == "register"
                ? "Welcome aboard, Captain " + r.name + "! Your number is " + r.uid + "."
                : "Fair winds, Captain " + r.name + ".", GoodGreen);
            StartCoroutine(Succeed(r.name, remember));
        }

        /// <summary>
        /// Shakes the panel even when no field is blamed. A blamed field gets the error sprite and
        /// focus, and that sprite stays until its text changes or errors are cleared.
        /// </summary>
        void Fail(string message, Field field)
        {
            SetStatus(message, ErrorRed);
            if (field != null)
            {
                field.error = true;
                field.frame.sprite = _sFieldError;
                Focus(field);
            }
            StartCoroutine(Shake(_panel, 14f, 0.38f));
        }

        /// <summary>
        /// The exit runs in sequence: the success sound, the spark burst, a 0.25 s flash, a 0.55 s
        /// hold, then 0.6 s in which the panel and logo fade and the music drops to half. _busy
        /// stays set from here on, so no later input is handled.
        /// </summary>
        IEnumerator Succeed(string account, bool remember)
        {
            _busy = true;
            _submit.interactable = false;
            _submitLabel.text = L10n.T("Hoisting sails…");

            if (_sfx != null && _cfg != null && _cfg.successSting != null)
            {
                _sfx.PlayOneShot(_cfg.successSting, 0.8f * GameSettings.EffectsGain);
            }

            // The local session is signed in before any visual step, so it is recorded even though
            // the animation takes more than a second.
            LoginSession.SignIn(account, remember);

            // A burst of embers off the button the captain just hit.
            var burst = _submit.transform.position;
            for (int i = 0; i < 36; i++)
            {
                EmitSpark(burst, burst: true);
            }

            // Flash, then the panel drops away and the music falls with it.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.25f)
            {
                // sin(t·π)·0.14 rises from 0 to a peak alpha of 0.14 at t = 0.5 and back to 0.
                _flash.color = new Color(1f, 0.86f, 0.55f, Mathf.Sin(t * Mathf.PI) * 0.14f);
                yield return null;
            }
            _flash.color = new Color(1f, 0.86f, 0.55f, 0f);

            yield return new WaitForSecondsRealtime(0.55f);

            // The music drops from its current volume to half of it; for example 0.6 falls to 0.3
            // by the end of the fade.
            float startVol = _music != null ? _music.volume : 0f;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.6f)
            {
                _panelGroup.alpha = 1f - t;
                _logo.localScale = Vector3.one * (1f + t * 0.04f);
                var logoImg = _logo.GetComponent<Image>();
                var c = logoImg.color;
                logoImg.color = new Color(c.r, c.g, c.b, 1f - t);
                if (_music != null)
                {
                    _music.volume = Mathf.Lerp(startVol, startVol * 0.5f, t);
                }
                yield return null;
            }

            // Hand over to the next screen; the title's canvas comes down first.
            var cb = _onSignedIn;
            Destroy(_root.gameObject);
            enabled = false;
            cb?.Invoke(account);
        }

        /// <summary>
        /// Every status string is translated here, which is why callers pass English keys. Status
        /// text is not recorded for relabelling; SetMode clears it on a language change.
        /// </summary>
        void SetStatus(string msg, Color col)
        {
            msg = L10n.T(msg);
            _status.text = msg;
            _status.color = col;
        }

        /// <summary>
        /// Does nothing unless an error was shown. It restores the focus sprite if the field is
        /// being edited, and the plain sprite otherwise.
        /// </summary>
        void ClearError(Field f)
        {
            if (!f.error)
            {
                return;
            }
            f.error = false;
            f.frame.sprite = f.input.isFocused ? _sFieldFocus : _sField;
        }

        /// <summary>
        /// Resets all three fields' error state and sprites, including the hidden confirm field.
        /// </summary>
        void ClearAllErrors()
        {
            foreach (var f in new[] { _account, _password, _confirm })
            {
                if (f != null)
                {
                    f.error = false;
                    f.frame.sprite = _sField;
                }
            }
        }

        /// <summary>
        /// Skips null and inactive fields, such as confirm in sign-in mode, and does nothing when
        /// no EventSystem exists.
        /// </summary>
        void Focus(Field f)
        {
            if (f == null || !f.root.activeInHierarchy || EventSystem.current == null)
            {
                return;
            }
            // On a phone a focused field raises the on-screen keyboard, which buries the menus.
            // The captain taps to type instead.
            if (Application.isMobilePlatform || MobileControls.Active)
            {
                return;
            }
            // Selecting the field and then activating it puts the caret in it, ready for typing.
            EventSystem.current.SetSelectedGameObject(f.root);
            f.input.ActivateInputField();
        }

        // ---------------------------------------------------------------- realm status

        IEnumerator PollRealm()
        {
            // When Succeed destroys the canvas, this label compares equal to null under the
            // engine's object equality, which ends the loop.
            while (_realmStatus != null)
            {
                var realm = RealmCatalog.Selected;
                string name = realm.name;
                // A realm counts as local only when its host is exactly the loopback address or
                // localhost.
                bool local = realm.host == "127.0.0.1" || realm.host == "localhost";

                bool up;
                // Local realms are checked through the port: 7777 plus the realm's portOffset, so
                // an offset of 2 probes 7779.
                if (local)
                {
                    // Only one app can own the port, so "in use" means this machine's host.
                    up = IsLocalServerUp(7777 + realm.portOffset);
                }
                else
                {
                    // Remote realms are probed with a "realms" request. Only a completed reply
                    // with ok set counts as up; a fault or a null result reads as offline.
                    var probe = ProfileClient.Send(new ProfileRequest { op = "realms" }, 2500);
                    while (!probe.IsCompleted)
                    {
                        yield return null;
                    }
                    up = !probe.IsFaulted && probe.Result != null && probe.Result.ok;
                }

                // Checked again after waiting, because the screen may have been torn down during
                // the probe.
                if (_realmStatus == null)
                {
                    yield break;
                }
                // There are three labels. Up reads Online; a down local realm reads "Local harbor"
                // rather than Offline.
                _realmStatus.text = up
                    ? "Realm <color=#E8B84A>" + name + "</color>  ·  <color=#8CEB9E>● Online</color>"
                    : (local
                        ? "Realm <color=#E8B84A>" + name + "</color>  ·  <color=#E8A06A>● Local harbor</color>"
                        : "Realm <color=#E8B84A>" + name + "</color>  ·  <color=#E86A5A>● Offline</color>");

                // Local realms are re-checked every 3 s and remote ones every 10 s, in real time.
                yield return new WaitForSecondsRealtime(local ? 3f : 10f);
            }
        }

        /// <summary>
        /// Tries to bind a UDP socket on the loopback port. If the bind succeeds, the socket is
        /// disposed at once and the port is reported free. A SocketException, such as the address
        /// being in use, reports the port as taken. Any other exception reports it as free.
        /// </summary>
        static bool IsLocalServerUp(int port)
        {
            try
            {
                using (new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port)))
                {
                    return false; // bound it ourselves → free
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------- credits / quit / mute

        void ShowCredits()
        {
            // The credits fade in over 0.25 s while the panel fades out over 0.2 s. FadeGroup
            // switches off the panel's input at the start of its fade.
            StartCoroutine(FadeGroup(_credits, 1f, 0.25f));
            if (_panelGroup != null)
            {
                StartCoroutine(FadeGroup(_panelGroup, 0f, 0.20f));
            }
        }

        void HideCredits()
        {
            // The reverse of ShowCredits: the overlay goes in 0.2 s and the panel comes back over
            // 0.25 s.
            StartCoroutine(FadeGroup(_credits, 0f, 0.20f));
            if (_panelGroup != null)
            {
                StartCoroutine(FadeGroup(_panelGroup, 1f, 0.25f));
            }
        }

        /// <summary>
        /// Raycast blocking and interactivity are set before the animation, by whether the target
        /// alpha is above 0.5. A group fading out stops taking input immediately, and one fading in
        /// accepts it during its fade.
        /// </summary>
        IEnumerator FadeGroup(CanvasGroup g, float to, float dur)
        {
            float from = g.alpha;
            g.blocksRaycasts = to > 0.5f;
            g.interactable = to > 0.5f;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / dur)
            {
                g.alpha = Mathf.Lerp(from, to, EaseOutCubic(t));
                yield return null;
            }
            g.alpha = to;
        }

        void OnQuit()
        {
            // In the Editor this call does nothing; built players exit.
            Application.Quit();
        }

        void ToggleMute()
        {
            // Flips the same stored flag BuildAudio reads, saves it straight away, and applies it
            // to the global listener volume.
            bool muted = SettingsStore.GetInt("SeeFight3D.Muted", 0) == 1;
            muted = !muted;
            SettingsStore.SetInt("SeeFight3D.Muted", muted ? 1 : 0);
            SettingsStore.Save();
            AudioListener.volume = muted ? 0f : 1f;
            UpdateMuteIcon();
        }

        // ---------------------------------------------------------------- language

        RectTransform _langMenu;
        Image _langFlag;
        Text _langName;

        /// <summary>
        /// Bottom of the login screen, beside the footer buttons: the current flag and name; tap it to
        /// pick another language, which opens upward so it does not run off the bottom of the screen.
        /// </summary>
        void BuildLanguagePicker(float x)
        {
            // The picker sits at the given x, 70 units up from the bottom-left, 210×56, on a
            // translucent rounded bar. Its click toggles the menu built below.
            var go = new GameObject("Language", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_root, false);

            var rt = go.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.sizeDelta = new Vector2(210f, 56f);
            rt.anchoredPosition = new Vector2(x, 70f);

            var bg = go.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.55f);
            RoundedBar.Apply(bg, 14f);

            _langFlag = new GameObject("Flag", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _langFlag.transform.SetParent(rt, false);
            _langFlag.rectTransform.anchorMin = _langFlag.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _langFlag.rectTransform.sizeDelta = new Vector2(40f, 40f);
            _langFlag.rectTransform.anchoredPosition = new Vector2(30f, 0f);
            _langFlag.raycastTarget = false;

            _langName = new GameObject("Name", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            _langName.transform.SetParent(rt, false);
            _langName.font = UiFonts.SemiBold;
            _langName.fontSize = 21;
            _langName.color = GoldHi;
            _langName.alignment = TextAnchor.MiddleLeft;
            _langName.raycastTarget = false;
            _langName.rectTransform.anchorMin = _langName.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _langName.rectTransform.pivot = new Vector2(0f, 0.5f);
            _langName.rectTransform.sizeDelta = new Vector2(150f, 40f);
            _langName.rectTransform.anchoredPosition = new Vector2(58f, 0f);

            // The lambda reads _langMenu when clicked, so the field being assigned a few lines
            // later is fine. The null check covers a click before then.
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (_langMenu != null)
                {
                    _langMenu.gameObject.SetActive(!_langMenu.gameObject.activeSelf);
                }
            });

            // The menu itself: one row per language, stacked up off the button.
            _langMenu = new GameObject("LanguageMenu", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _langMenu.SetParent(_root, false);
            _langMenu.anchorMin = _langMenu.anchorMax = new Vector2(0f, 0f);
            _langMenu.pivot = new Vector2(0.5f, 0f);    // grows UPWARD from the button

            var languages = L10n.Languages;
            // The height is 16 + 54 per language, so five languages make 286. Rows are 50 tall on
            // a 54 pitch, starting 8 below the menu top.
            _langMenu.sizeDelta = new Vector2(250f, 16 + languages.Length * 54);
            // With a bottom pivot at y 104, the menu starts just above the button, whose top edge
            // is at 70 + 28 = 98.
            _langMenu.anchoredPosition = new Vector2(x, 104f);

            var mbg = _langMenu.GetComponent<Image>();
            mbg.color = new Color(0f, 0f, 0f, 0.78f);
            RoundedBar.Apply(mbg, 16f);

            for (int i = 0; i < languages.Length; i++)
            {
                var lang = languages[i];
                var row = new GameObject("Lang_" + lang.Code, typeof(RectTransform), typeof(Image), typeof(Button));
                row.transform.SetParent(_langMenu, false);
                var low = row.transform as RectTransform;
                low.anchorMin = low.anchorMax = new Vector2(0.5f, 1f);
                low.pivot = new Vector2(0.5f, 1f);
                low.sizeDelta = new Vector2(234f, 50f);
                low.anchoredPosition = new Vector2(0f, -8 - i * 54);

                var lbg = row.GetComponent<Image>();
                lbg.color = new Color(1f, 0.85f, 0.45f, 0f);
                RoundedBar.Apply(lbg, 12f);

                var rowButton = row.GetComponent<Button>();
                // Normal and highlighted tints are both white so the Button's tint never changes.
                // LangRowHover supplies the hover look instead.
                var colors = rowButton.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
                rowButton.colors = colors;

                var hover = row.AddComponent<LangRowHover>();
                hover.Bg = lbg;

                var flag = new GameObject("Flag", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                flag.transform.SetParent(low, false);
                // HudArt supplies each language's flag sprite by the name in lang.Flag.
                flag.sprite = HudArt.Get(lang.Flag);
                flag.raycastTarget = false;
                flag.rectTransform.anchorMin = flag.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                flag.rectTransform.sizeDelta = new Vector2(38f, 38f);
                flag.rectTransform.anchoredPosition = new Vector2(30f, 0f);

                var label = new GameObject("Name", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                label.transform.SetParent(low, false);
                label.font = UiFonts.SemiBold;
                label.fontSize = 21;
                label.color = Foam;
                label.text = lang.Native;
                label.alignment = TextAnchor.MiddleLeft;
                label.raycastTarget = false;
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                label.rectTransform.pivot = new Vector2(0f, 0.5f);
                label.rectTransform.sizeDelta = new Vector2(170f, 40f);
                label.rectTransform.anchoredPosition = new Vector2(58f, 0f);

                // lang is declared inside the loop, so each row's lambda keeps its own language.
                // The menu closes before the switch.
                rowButton.onClick.AddListener(() =>
                {
                    _langMenu.gameObject.SetActive(false);
                    L10n.Set(lang.Code);
                });
            }

            _langMenu.gameObject.SetActive(false);
            // Removing the handler before adding it keeps this instance subscribed only once, even
            // if the picker is built again.
            L10n.Changed -= Relabel;
            L10n.Changed += Relabel;
            ShowLanguage();
        }

        /// <summary>Shows the current language's flag and name on the picker.</summary>
        void ShowLanguage()
        {
            // Shows the current language on the picker button; the null checks cover calls before
            // the picker exists.
            var lang = L10n.Current;
            if (_langFlag != null)
            {
                _langFlag.sprite = HudArt.Get(lang.Flag);
            }
            if (_langName != null)
            {
                _langName.text = lang.Native;
            }
        }

        /// <summary>
        /// Relabel is subscribed to a static event, so it can fire after this screen is gone. this
        /// == null uses the engine's destroyed-object equality, and a dead screen unsubscribes
        /// itself. Otherwise every recorded text is re-translated from its key, its font is
        /// remapped through UiFonts.For, and SetMode and ShowLanguage redo the mode labels and the
        /// picker.
        /// </summary>
        void Relabel()
        {
            if (this == null)
            {
                L10n.Changed -= Relabel;
                return;
            }

            foreach (var (t, text, font) in s_L10nTexts)
            {
                if (t != null)
                {
                    t.text = L10n.T(text);
                    t.font = UiFonts.For(font);
                }
            }
            // This also clears status, errors and the confirm text, as every SetMode call does.
            SetMode(_mode);
            ShowLanguage();
        }

        void UpdateMuteIcon()
        {
            if (_muteIcon == null)
            {
                return;
            }
            // The same flag check as ToggleMute: 1 shows the mute icon, anything else the sound
            // icon.
            _muteIcon.sprite = SettingsStore.GetInt("SeeFight3D.Muted", 0) == 1 ? _iMute : _iSound;
        }

        // ---------------------------------------------------------------- intro

        IEnumerator Intro()
        {
            // Sets the starting pose: panel transparent and 120 units right of its place, logo
            // transparent, crest at zero scale. The timeline is a 1.4 s fade from black, then the
            // logo (1.1 s, running alongside), a 0.25 s delay, a 0.7 s panel slide, and a 0.6 s
            // crest spin-in. Focus goes to a field at the end.
            _panelGroup.alpha = 0f;
            var logoImg = _logo.GetComponent<Image>();
            logoImg.color = new Color(1f, 1f, 1f, 0f);
            var panelEnd = _panel.anchoredPosition;
            _panel.anchoredPosition = panelEnd + new Vector2(120f, 0f);
            _crest.localScale = Vector3.zero;

            // Canvas fade from black.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 1.4f)
            {
                _fade.color = new Color(_fade.color.r, _fade.color.g, _fade.color.b, 1f - EaseOutCubic(t));
                if (_music != null && _cfg != null)
                {
                    // When the intro's music carried across, never drop it below its current volume.
                    float target = _cfg.musicVolume * GameSettings.MusicGain;
                    // The new music reaches musicVolume × MusicGain as the fade ends; at t = 0.5
                    // with a 0.6 target it plays at 0.3. Carried music takes the larger of its
                    // current volume and that ramp.
                    _music.volume = _musicCarried ? Mathf.Max(_music.volume, target * t) : target * t;
                }
                yield return null;
            }
            _fade.color = new Color(0f, 0f, 0f, 0f);
            // Deactivated once clear, so the full-screen layer no longer draws.
            _fade.gameObject.SetActive(false);

            StartCoroutine(LogoIn(logoImg));
            yield return new WaitForSecondsRealtime(0.25f);

            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.7f)
            {
                float e = EaseOutBack(t);
                // LerpUnclamped lets the eased value past 1 overshoot. At EaseOutBack's peak of
                // about 1.10, the panel swings about 12 units left of its place before settling.
                _panel.anchoredPosition = Vector2.LerpUnclamped(panelEnd + new Vector2(120f, 0f), panelEnd, e);
                // Alpha reaches 1 at t = 0.625, before the slide finishes.
                _panelGroup.alpha = Mathf.Clamp01(t * 1.6f);
                yield return null;
            }
            _panel.anchoredPosition = panelEnd;
            _panelGroup.alpha = 1f;

            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.6f)
            {
                _crest.localScale = Vector3.one * EaseOutBack(t);
                // The crest spins from 200° to 0 while its scale overshoots to about 1.1 and
                // settles at 1.
                _crest.localRotation = Quaternion.Euler(0f, 0f, (1f - EaseOutCubic(t)) * 200f);
                yield return null;
            }
            _crest.localScale = Vector3.one;

            // The same rule as SetMode for sign-in: the name field if empty, else the password.
            Focus(_account.input.text.Length == 0 ? _account : _password);
        }

        /// <summary>
        /// The logo fades in while shrinking from 1.12× to 1× over about 1.1 s, then both are
        /// snapped exactly.
        /// </summary>
        IEnumerator LogoIn(Image logoImg)
        {
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 1.1f)
            {
                float e = EaseOutCubic(t);
                logoImg.color = new Color(1f, 1f, 1f, e);
                _logo.localScale = Vector3.one * Mathf.Lerp(1.12f, 1f, e);
                yield return null;
            }
            logoImg.color = Color.white;
            _logo.localScale = Vector3.one;
        }

        /// <summary>
        /// Horizontal only, at sin(42·t) with amplitude decaying linearly to 0. Over t from 0 to 1
        /// that is about 6.7 cycles, so a 0.38 s shake jitters fast. The start position is restored
        /// at the end.
        /// </summary>
        IEnumerator Shake(RectTransform rt, float amp, float dur)
        {
            var basePos = rt.anchoredPosition;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / dur)
            {
                float dx = Mathf.Sin(t * 42f) * amp * (1f - t);
                rt.anchoredPosition = basePos + new Vector2(dx, 0f);
                yield return null;
            }
            rt.anchoredPosition = basePos;
        }

        // ---------------------------------------------------------------- idle / input

        void Update()
        {
            // Each step reads state that earlier steps or coroutines may have changed; HandleKeys
            // runs last, so a submit starts after this frame's visuals.
            _time += Time.unscaledDeltaTime;
            TrackSun();
            AnimateIdle();
            UpdateSparks();
            UpdateFocusFrames();
            HandleKeys();
        }

        /// <summary>
        /// The glow sits where the sun is behind the scene, recomputed from the live camera.
        /// </summary>
        void TrackSun()
        {
            // Places the glow at a point 1500 units from the camera along the sun direction. A
            // point behind the camera (z ≤ 0) hides the glow. The canvas is an overlay, so the
            // conversion to root space takes a null camera. Scale pulses ±3% at 0.8 rad/s.
            if (_keyArt == null || _keyArt.Camera == null || _sunGlow == null)
            {
                return;
            }
            var cam = _keyArt.Camera;
            var world = cam.transform.position + _keyArt.SunDirection * 1500f;
            Vector3 screen = cam.WorldToScreenPoint(world);
            if (screen.z <= 0f)
            {
                _sunGlow.gameObject.SetActive(false);
                return;
            }
            _sunGlow.gameObject.SetActive(true);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out var local);
            _sunGlow.anchoredPosition = local;
            float pulse = 1f + Mathf.Sin(_time * 0.8f) * 0.03f;
            _sunGlow.localScale = Vector3.one * pulse;
        }

        void AnimateIdle()
        {
            // The idle sway of ±4° starts only after the intro has scaled the crest above 0.99, so
            // it never fights the spin-in.
            if (_crest != null && _crest.localScale.x > 0.99f)
            {
                _crest.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(_time * 0.35f) * 4f);
            }
            // While idle, this overwrites the logo's anchored position every frame with a ±4-unit
            // bob at 0.6 rad/s. It stops once _busy is set.
            if (_logo != null && _logo.gameObject.activeInHierarchy && !_busy)
            {
                float bob = Mathf.Sin(_time * 0.6f) * 4f;
                _logo.anchoredPosition = new Vector2(-390f, 250f + bob);
            }
            if (_tabUnderline != null)
            {
                var c = Gold;
                var img = _tabUnderline.GetComponent<Image>();
                // The underline alpha pulses between 0.6 and 1.0.
                img.color = new Color(c.r, c.g, c.b, 0.8f + Mathf.Sin(_time * 2.2f) * 0.2f);
            }

            // A trickle of embers so the screen never reads as dead between interactions.
            if (_sparkLayer != null && Time.frameCount % 7 == 0 && _sparks.Count < 46)
            {
                EmitSpark(Vector3.zero, burst: false);
            }
        }

        /// <summary>
        /// The pool only grows. Spent sparks stay in it, hidden, and EmitSpark reuses them.
        /// </summary>
        readonly List<Spark> _sparks = new List<Spark>();

        /// <summary>
        /// life counts up in seconds. A spark with life ≥ maxLife is free for reuse.
        /// </summary>
        sealed class Spark
        {
            public RectTransform rt;
            public Image img;
            public Vector2 vel;
            public float life, maxLife, size;
        }

        /// <summary>
        /// Reuses the first spent spark; otherwise it creates one while the pool is under 90, and
        /// beyond that the emission is dropped. Burst sparks start at a world position converted
        /// into the spark layer. Ambient ones start just below the bottom edge at a random x.
        /// </summary>
        void EmitSpark(Vector3 worldPos, bool burst)
        {
            if (_sSpark == null || _sparkLayer == null)
            {
                return;
            }

            Spark spark = null;
            foreach (var s in _sparks)
            {
                if (s.life >= s.maxLife)
                {
                    spark = s;
                    break;
                }
            }
            if (spark == null)
            {
                if (_sparks.Count >= 90)
                {
                    return;
                }
                var img = MakeImage(_sparkLayer, "Spark", _sSpark, Color.white, new Vector2(16f, 16f));
                img.raycastTarget = false;
                spark = new Spark { rt = img.rectTransform, img = img };
                _sparks.Add(spark);
            }

            // The root's size in reference units; the spark layer's origin is the centre, so
            // half-sizes give the edges.
            var size = _root.rect.size;
            if (burst)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_sparkLayer,
                    RectTransformUtility.WorldToScreenPoint(null, worldPos), null, out var local);
                spark.rt.anchoredPosition = local;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The x part is cos a, and the y part is sin a · 0.6 + 0.4, which runs from -0.2
                // to 1.0, so most burst sparks fly upward. Speed is 180 to 520 units/s.
                spark.vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f + 0.4f) * UnityEngine.Random.Range(180f, 520f);
                spark.maxLife = UnityEngine.Random.Range(0.6f, 1.2f);
                spark.size = UnityEngine.Random.Range(14f, 30f);
            }
            else
            {
                spark.rt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-size.x * 0.5f, size.x * 0.5f),
                                                        -size.y * 0.5f - 10f);
                // Ambient sparks drift up at 28 to 70 units/s with a slight sideways speed. They
                // live 7 to 13 s, long enough to rise across much of the screen.
                spark.vel = new Vector2(UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.Range(28f, 70f));
                spark.maxLife = UnityEngine.Random.Range(7f, 13f);
                spark.size = UnityEngine.Random.Range(6f, 15f);
            }
            spark.life = 0f;
            spark.rt.gameObject.SetActive(true);
        }

        /// <summary>
        /// Spent sparks are skipped. One whose life runs out this frame is hidden. Live sparks move
        /// by their velocity plus a small sine wobble, losing 35% of their speed per second. The
        /// alpha follows sin(life/maxLife · π), rising from 0 to 1 and back. The flicker term runs
        /// 0.5 to 1.0, scaling alpha and size by 0.85 to 1.0.
        /// </summary>
        void UpdateSparks()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var s in _sparks)
            {
                if (s.life >= s.maxLife)
                {
                    continue;
                }
                s.life += dt;
                if (s.life >= s.maxLife)
                {
                    s.rt.gameObject.SetActive(false);
                    continue;
                }
                s.rt.anchoredPosition += s.vel * dt + new Vector2(Mathf.Sin((s.life + s.size) * 1.3f) * 8f * dt, 0f);
                s.vel *= (1f - dt * 0.35f);
                float alpha = Mathf.Sin(s.life / s.maxLife * Mathf.PI);
                float flick = 0.75f + Mathf.Sin(s.life * 9f + s.size) * 0.25f;
                s.img.color = new Color(1f, 0.85f + 0.1f * flick, 0.55f, alpha * flick * 0.9f);
                s.rt.sizeDelta = Vector2.one * s.size * (0.7f + 0.3f * flick);
            }
        }

        /// <summary>
        /// Fields in error are skipped so the error sprite holds. The sprite is assigned only when
        /// it changes. The icon turns GoldHi while its field is focused.
        /// </summary>
        void UpdateFocusFrames()
        {
            foreach (var f in new[] { _account, _password, _confirm })
            {
                if (f == null || f.error)
                {
                    continue;
                }
                var sprite = f.input.isFocused ? _sFieldFocus : _sField;
                if (f.frame.sprite != sprite)
                {
                    f.frame.sprite = sprite;
                }
                f.icon.color = f.input.isFocused ? GoldHi : new Color(Gold.r, Gold.g, Gold.b, 0.75f);
            }
        }

        void HandleKeys()
        {
            // Keyboard.current is null with no keyboard attached. Nothing is handled while a
            // request or the exit animation runs.
            var kb = Keyboard.current;
            if (kb == null || _busy)
            {
                return;
            }

            // While the credits are up, Escape or Enter closes them.
            if (_credits != null && _credits.alpha > 0.5f)
            {
                // While the credits are open, every key below is ignored.
                if (kb.escapeKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame)
                {
                    HideCredits();
                }
                return;
            }

            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                OnSubmit();
                return;
            }

            if (kb.tabKey.wasPressedThisFrame)
            {
                // Tab cycles only the visible fields: name and password, plus confirm in register
                // mode.
                var order = new List<Field> { _account, _password };
                if (_mode == Mode.Register)
                {
                    order.Add(_confirm);
                }
                int cur = order.FindIndex(f => f.input.isFocused);
                bool back = kb.shiftKey.isPressed;
                // With no field focused, Tab goes to the name. Adding order.Count keeps Shift+Tab
                // positive: from the name in register mode, (0 − 1 + 3) % 3 = 2 lands on confirm.
                int next = cur < 0 ? 0 : (cur + (back ? -1 : 1) + order.Count) % order.Count;
                Focus(order[next]);
            }
        }

        // ---------------------------------------------------------------- capture tour

        static string GetArg(string flag)
        {
            // Returns the argument that follows the flag, matched ignoring case. A flag given as
            // the last argument has no value and is not matched, and a missing flag gives null.
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks every state of the screen and shoots it through the normal capture path, so the
        /// screenshots are of the real scene: backdrop, panel, logo, everything.
        /// </summary>
        IEnumerator CaptureTour(string dir)
        {
            // Waits 5 s for the intro to settle, then shoots sign-in, register with sample input,
            // a failed sign-in, and credits. It then runs a real registration through the server,
            // shoots success and the screen that follows the handover, and quits.
            Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(5f);

            yield return Snap(dir, "login_signin");

            SetMode(Mode.Register);
            yield return new WaitForSecondsRealtime(0.5f);
            _account.input.text = "Admiral_Rook";
            _password.input.text = "Kraken42!";
            _confirm.input.text = "Kraken42!";
            UpdateStrength();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Snap(dir, "login_register");

            SetMode(Mode.SignIn);
            _account.input.text = "Ghost_Ship";
            _password.input.text = "nope";
            yield return new WaitForSecondsRealtime(0.3f);
            OnSubmit();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Snap(dir, "login_error");

            ShowCredits();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Snap(dir, "login_credits");
            HideCredits();
            yield return new WaitForSecondsRealtime(0.4f);

            // One full path through the harbour master, to prove the seam works end to end.
            SetMode(Mode.Register);
            // The suffix is the UTC time of day, so each run in a day gets a new 11-character name
            // within the 16-character limit.
            string named = "Capt_" + DateTime.UtcNow.ToString("HHmmss");
            _account.input.text = named;
            _password.input.text = "Kraken42!";
            _confirm.input.text = "Kraken42!";
            OnSubmit();
            yield return new WaitForSecondsRealtime(0.35f);
            yield return Snap(dir, "login_success");
            yield return new WaitForSecondsRealtime(2.6f);

            // The screen it hands over to.
            yield return Snap(dir, "ship_select_after_login");
            Debug.Log("[SeeFight3D] Login capture tour done -> " + dir);
            Application.Quit();
        }

        /// <summary>
        /// Each file is named with a UTC timestamp prefix and the state's name. Two more frames
        /// pass before the log line.
        /// </summary>
        static IEnumerator Snap(string dir, string name)
        {
            yield return new WaitForEndOfFrame();                 // composite, not the pre-UI frame
            string path = Path.Combine(dir, string.Format("{0:yyyyMMdd_HHmmss}_{1}.png",
                                                          DateTime.UtcNow, name));
            ScreenCapture.CaptureScreenshot(path);
            yield return null;
            yield return null;
            Debug.Log("[SeeFight3D] Captured " + path);
        }

        /// <summary>
        /// A cubic ease-out over a clamped t: fast at first, gentle at the end. At t = 0.5 it
        /// already gives 0.875.
        /// </summary>
        static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        /// <summary>
        /// The standard back ease-out. It goes from 0 to 1, peaking at about 1.10 near t = 0.58,
        /// which gives the panel and crest their overshoot.
        /// </summary>
        static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t);
            const float c1 = 1.70158f, c3 = c1 + 1f;
            return 1f + c3 * Mathf.Pow(t - 1f, 3f) + c1 * Mathf.Pow(t - 1f, 2f);
        }

        // ---------------------------------------------------------------- primitives

        static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, Vector2 size)
        {
            // Attached without keeping the world position, so sizes and positions are in the
            // parent's local reference units.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        /// <summary>
        /// Translates the value now and, for non-empty values, records the text with its English
        /// key and requested font, so Relabel can translate and remap it later. Text wraps
        /// horizontally, overflows vertically and ignores raycasts.
        /// </summary>
        static Text MakeText(Transform parent, string value, Font font, int size, Color color,
                             TextAnchor anchor, Vector2 rectSize)
        {
            var key = value;
            value = L10n.T(value);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = UiFonts.For(font);
            t.text = value;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = rectSize;
            if (!string.IsNullOrEmpty(key))
            {
                s_L10nTexts.Add((t, key, font));
            }
            return t;
        }

        static void AddShadow(GameObject go, Color c, Vector2 d)
        {
            // Callers pass a negative y offset, which puts the shadow below and to the right of
            // the text.
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = c;
            shadow.effectDistance = d;
        }

        static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly with zero offsets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        static void Bottom(RectTransform rt, float y)
        {
            // Anchors to the parent's bottom centre with a centred pivot, so y is the distance
            // from the bottom edge to the element's centre, and x is reset to 0.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, y);
        }

        static void Top(RectTransform rt, float y)
        {
            // Like Bottom but from the top edge, so negative y values move down into the panel. x
            // is reset to 0, and callers needing another x set it afterwards.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>Faint gold wash on a language row while the pointer rests on it.</summary>
        sealed class LangRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// The row's background, set by BuildLanguagePicker; the null checks cover a row
            /// hovered before it is set.
            /// </summary>
            public Image Bg;

            /// <summary>
            /// Gives the row a faint gold wash while the pointer is over it.
            /// </summary>
            public void OnPointerEnter(PointerEventData e)
            {
                if (Bg != null)
                {
                    Bg.color = new Color(1f, 0.85f, 0.45f, 0.22f);
                }
            }

            /// <summary>
            /// Restores the row to fully transparent when the pointer leaves.
            /// </summary>
            public void OnPointerExit(PointerEventData e)
            {
                if (Bg != null)
                {
                    Bg.color = new Color(1f, 0.85f, 0.45f, 0f);
                }
            }
        }
    }
}
