/*
 * Plays a self-contained intro on its own overlay canvas, then hands off to another scene. Play
 * creates the host object; Start builds every UI element and starts both the background scene load
 * and the music; the Run coroutine then drives the stages in order: studio card, photo shots with
 * captions, game title, and a fade to black. Shots come from an optional
 * StreamingAssets/Intro/intro.json that LoadReal loads in parallel, and Run waits at most 2 s for
 * it before falling back to built-in Resources textures. Update turns any input into the shared
 * _skip flag, which Wait and most timed loops check, so a press collapses the remaining stages
 * into End. End activates the preloaded scene and keeps the music alive across the load through
 * CarryMusic.
 */
using System.Collections;
using System.IO;
using SeeFight3D.Audio;
using SeeFight3D.UI;
using SeeFight3D.UI.Login;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.Boot
{
    /// <summary>
    /// Заставка-"фильм": карточка студии "чернилами",
    /// кинематографичные кадры (наезд + пан + перекрёстное растворение),
    /// титр на кинематографичных полосах, потом плавный переход в сцену.
    /// Композит Login-арта.
    /// </summary>
    public sealed class IntroSequence : MonoBehaviour
    {
        /// <summary>Музыка заставки, переживающая смену сцен (DontDestroyOnLoad).
        /// Login забирает её и гасит.</summary>
        public static AudioSource CarryMusic { get; private set; }


        /// <summary>Нужно ли проигрывать заставку при этом входе. В батч-режиме —
        /// нет; --intro включает её всегда; в редакторе — только по --intro.
        /// При эфемерных настройках и аргументах прямого входа (--no-intro,
        /// --join-local, --gold-path, --realm, --guest, --map) — нет; иначе
        /// решает настройка игрока.</summary>
        public static bool ShouldPlay()
        {
            // The checks run in this order, so batch mode wins even over --intro. --intro, in
            // turn, wins over the editor, ephemeral settings and the direct-entry flags.
            if (Application.isBatchMode) return false;
            if (HasArg("--intro")) return true;                     // ручной запуск
            if (Application.isEditor) return false;
            if (SettingsStore.Ephemeral) return false;
            foreach (string a in new[] { "--no-intro", "--join-local", "--gold-path", "--realm", "--guest", "--map" })
                if (HasArg(a)) return false;
            return GameSettings.PlayIntro;
        }

        private static bool HasArg(string flag)
        {
            // A flag must equal a whole argument, ignoring case, so a form like "--intro=1" does
            // not count.
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (string.Equals(a, flag, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Создаёт заставку, которая по окончании переходит в сцену nextScene.</summary>
        public static IntroSequence Play(string nextScene)
        {
            // Start runs later, before this object's first frame, so the _next assigned just below
            // is already set when Start reads it.
            var go = new GameObject("IntroSequence");
            var intro = go.AddComponent<IntroSequence>();
            intro._next = nextScene;
            return intro;
        }

        #region Кадры из StreamingAssets/Intro (intro.json)
        //
        // Если intro.json нет или он битый, показываются встроенные кадры из Resources.

        /// <summary>Содержимое intro.json: кадры и титр.</summary>
        [System.Serializable]
        private sealed class RealIntro
        {
            /// <summary>
            /// JsonUtility fills these fields by name; a missing array stays null, and LoadReal
            /// treats that as "no custom shots".
            /// </summary>
            public RealShot[] shots;
            public string title;
        }
        [System.Serializable]
        private sealed class RealShot
        {
            public string file;   // путь относительно StreamingAssets/Intro
            public string line;
            /// <summary>
            /// Offsets in reference pixels. ShotRoutine slides the shot from -pan to +pan while it
            /// is on screen; absent values default to 0, which gives a zoom-only shot.
            /// </summary>
            public float panX, panY;
        }

        static string IntroUrl(string file)
        {
            string p = Path.Combine(Application.streamingAssetsPath, "Intro", file);
            return p.Contains("://") ? p : "file:///" + p.Replace('\\', '/');  // Android/WebGL — путь уже со схемой
        }

        static IEnumerator LoadTex(string file, System.Action<Texture2D> done)
        {
            // The true argument requests a non-readable texture, so its pixels are not kept
            // CPU-side; the using block disposes the request after the callback has run.
            using var req = UnityWebRequestTexture.GetTexture(IntroUrl(file), true);
            yield return req.SendWebRequest();
            // При неудаче подписчик получает null.
            done(req.result == UnityWebRequest.Result.Success ? DownloadHandlerTexture.GetContent(req) : null);
        }

        /// <summary>Загрузить json + кадры + титр. Если json битый или запрос
        /// упал — кадров не будет, заставка покажет встроенные кадры.</summary>
        private IEnumerator LoadReal()
        {
            RealIntro ri = null;
            // A failed request leaves ri null; a malformed body that makes JsonUtility throw is
            // caught and also gives null.
            using (var req = UnityWebRequest.Get(IntroUrl("intro.json")))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    try { ri = JsonUtility.FromJson<RealIntro>(req.downloadHandler.text); } catch { ri = null; }
            }
            // _realDone is set on every exit path, so Run's bounded wait can end early instead of
            // running out the full 2 s.
            if (ri?.shots == null || ri.shots.Length == 0) { _realDone = true; yield break; }

            var tex = new Texture2D[ri.shots.Length];
            for (int k = 0; k < ri.shots.Length; k++)
            {
                // The nested coroutine finishes, and invokes its callback, before the loop
                // advances, so the lambda still sees this iteration's k.
                yield return LoadTex(ri.shots[k].file, t => tex[k] = t);
                if (tex[k] == null) { _realDone = true; yield break; }  // кадр не загрузился — набор не используется
            }
            // The title image is optional: if it is missing or fails to load, _realTitle stays
            // null and Run uses the built-in horizon texture.
            if (!string.IsNullOrEmpty(ri.title)) yield return LoadTex(ri.title, t => _realTitle = t);
            // A shot without a line gets an empty caption rather than null text.
            _realLines = System.Array.ConvertAll(ri.shots, s => s.line ?? "");
            _realPans  = System.Array.ConvertAll(ri.shots, s => new Vector2(s.panX, s.panY));
            // _real is assigned only after the lines and pans arrays exist, because Run checks
            // just _real before it indexes all three arrays together.
            _real      = tex;
            _realDone  = true;
        }
        #endregion

        /// <summary>
        /// _skip is written only by Update and read by nearly every coroutine loop; _ending stops
        /// Update's music fade-in and hides the skip hint once End begins.
        /// </summary>
        private string _next;
        private Image _black, _shotA, _shotB, _emblem, _logo, _rays, _barTop, _barBottom;
        private Text _caption, _studio, _tagline, _skipHint;
        private CanvasGroup _cardGroup, _titleGroup;
        private AudioSource _music;
        private float _musicTarget;
        private bool _skip;
        private AsyncOperation _load;
        private Font _heading, _body, _italic;
        private float _t0;
        private bool _ending;

        // Кадры из intro.json; если его нет — null.
        private Texture2D[] _real;
        /// <summary>
        /// Index-aligned with _real: entry i of each array describes the same shot.
        /// </summary>
        private string[] _realLines;
        private Vector2[] _realPans;
        private Texture2D _realTitle;
        private bool _realDone;

        private static readonly Color Gold = new Color(1f, 0.84f, 0.48f);
        private static readonly Color Cream = new Color(0.97f, 0.92f, 0.8f);

        private void Start()
        {
            LoginArtConfig art = LoginArtConfig.Load();
            // Fonts fall back in a chain: heading to the built-in legacy font, body to heading,
            // italic to body, so each one is non-null.
            _heading = art != null && art.headingFont != null ? art.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _body = art != null && art.bodyFont != null ? art.bodyFont : _heading;
            _italic = art != null && art.bodyItalicFont != null ? art.bodyItalicFont : _body;

            // 1) Локальная камера под UI, если в сцене нет основной камеры.
            if (Camera.main == null)
            {
                // Parented to the intro object, so the camera is destroyed together with it at the
                // end.
                var camGo = new GameObject("IntroCamera");
                camGo.transform.SetParent(transform, false);
                var cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                // A culling mask of 0 renders no scene objects, only the black clear; the overlay
                // canvas draws on top of it.
                cam.cullingMask = 0;
            }

            // 2) Canvas со своим референсом 1920x1080, без общего UI-масштаба.
            var go = new GameObject("IntroCanvas", typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            // Built under the intro object, so Destroy in End removes the whole UI in one call.
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps this overlay above canvases that have a lower order.
            canvas.sortingOrder = 1500;
            var scaler = go.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.Expand;
            scaler.gameObject.AddComponent<UiScaleExempt>();
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            var root = go.GetComponent<RectTransform>();
            // Created first, so it is the bottom sibling and shows black behind shots that have
            // not faded in yet.
            Full(Img(root, "Black", null, Color.black));

            // 3) Фото-кадры.
            var shots = new GameObject("Shots", typeof(RectTransform)).GetComponent<RectTransform>();
            shots.SetParent(root, false);
            // Both shot images live under this one container, so Cross can reorder them by making
            // the newer shot the last sibling.
            Full(shots);
            _shotA = Shot(shots, "ShotA");
            _shotB = Shot(shots, "ShotB");

            // 4) Карточка студии "чернилами".
            var card = new GameObject("StudioCard", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
            card.SetParent(root, false);
            Full(card);
            _cardGroup = card.GetComponent<CanvasGroup>();
            // Hidden until Run's first stage eases it in.
            _cardGroup.alpha = 0f;
            var glow = Img(card, "Glow", Tex("Login/T_LoginGlow"), new Color(1f, 0.72f, 0.35f, 0.35f));
            glow.rectTransform.sizeDelta = new Vector2(900f, 900f);
            glow.rectTransform.anchoredPosition = new Vector2(0f, 60f);
            _emblem = Img(card, "Emblem", Tex("Intro/T_IntroEmblem"), Color.white);
            _emblem.preserveAspect = true;
            _emblem.rectTransform.sizeDelta = new Vector2(420f, 455f);
            _emblem.rectTransform.anchoredPosition = new Vector2(0f, 70f);
            var shine = LoginChrome.LogoShine();
            // The same material is applied to the logo below when it exists.
            if (shine != null) _emblem.material = shine;
            _studio = Txt(card, "S E A   O F   M A R A U D E R S", _heading, 40, Gold, new Vector2(1200f, 60f));
            _studio.rectTransform.anchoredPosition = new Vector2(0f, -215f);
            Shadow(_studio);

            // 5) Логотип игры + тэглайн + свечение-лучи.
            var title = new GameObject("Title", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
            title.SetParent(root, false);
            Full(title);
            _titleGroup = title.GetComponent<CanvasGroup>();
            _titleGroup.alpha = 0f;
            _rays = Img(title, "Rays", Tex("Login/T_LoginGlow"), new Color(1f, 0.85f, 0.5f, 0.55f));
            _rays.rectTransform.sizeDelta = new Vector2(1500f, 1100f);
            _rays.rectTransform.anchoredPosition = new Vector2(0f, 120f);
            var logoTex = Tex("Login/T_LoginLogo");
            _logo = Img(title, "Logo", logoTex, Color.white);
            _logo.preserveAspect = true;
            // The height keeps the logo texture's aspect at a 940 width; for example, a 2000×1000
            // texture gives 940×470, and with no texture the height falls back to 600.
            _logo.rectTransform.sizeDelta = new Vector2(940f, logoTex != null ? 940f * logoTex.height / logoTex.width : 600f);
            _logo.rectTransform.anchoredPosition = new Vector2(0f, 120f);
            if (shine != null) _logo.material = shine;
            _tagline = Txt(title, "One Elite. One sea. Every broadside counts.", _italic, 38, Cream, new Vector2(1400f, 60f));
            _tagline.rectTransform.anchoredPosition = new Vector2(0f, -330f);
            Shadow(_tagline);

            // 6) Кинематографичные полосы и текст титра.
            _barTop = Bar(root, true);
            // Both bars start at zero height; Letterbox grows them to 110 and shrinks them back
            // later.
            _barBottom = Bar(root, false);
            _caption = Txt(root, "", _italic, 46, Cream, new Vector2(1700f, 70f));
            _caption.rectTransform.anchorMin = _caption.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _caption.rectTransform.anchoredPosition = new Vector2(0f, 55f);
            Shadow(_caption);
            // The hint text depends on the platform or on MobileControls, and it starts fully
            // transparent; Update fades it in.
            _skipHint = Txt(root, Application.isMobilePlatform || MobileControls.Active
            ? "Tap to skip" : "Press any key to skip",
            _italic, 28, new Color(Cream.r, Cream.g, Cream.b, 0f), new Vector2(560f, 40f));
            _skipHint.alignment = TextAnchor.MiddleRight;
            _skipHint.rectTransform.anchorMin = _skipHint.rectTransform.anchorMax = new Vector2(1f, 0f);
            _skipHint.rectTransform.pivot = new Vector2(1f, 0f);
            _skipHint.rectTransform.anchoredPosition = new Vector2(-40f, 34f);

            // 7) Свой AudioSource для музыки заставки.
            if (art != null && art.music != null)
            {
                // The source is added to the intro object itself, which is why End moves playback
                // to a separate object before this one is destroyed.
                _music = gameObject.AddComponent<AudioSource>();
                _music.clip = art.music;
                _music.loop = true;
                _music.playOnAwake = false;
                _music.volume = 0f;
                AudioGate.Music.Add(_music);
                // Update fades the volume from 0 up to this target. For example, a musicVolume of
                // 0.8 with a gain of 0.5 gives 0.4, which takes about 1.1 s at 0.35 per second.
                _musicTarget = art.musicVolume * GameSettings.MusicGain;
                _music.Play();
            }

            // 8) Следующая сцена — в фоне, активируется в конце заставки.
            if (!string.IsNullOrEmpty(_next))
            {
                // Loading starts now and runs during the whole intro; with activation held back,
                // the scene is switched in only when End allows it.
                _load = SceneManager.LoadSceneAsync(_next);
                if (_load != null) _load.allowSceneActivation = false;
            }

            StartCoroutine(Run());
        }

        private void Update()
        {
            // Once _ending is set this fade-in stops, so it does not fight End's fade-down.
            if (_music != null && !_ending) _music.volume = Mathf.MoveTowards(_music.volume, _musicTarget, Time.unscaledDeltaTime * 0.35f);
            // Presses in the first 0.4 s after Run starts are ignored; after that, a single press
            // latches _skip for the rest of the intro.
            if (Time.unscaledTime - _t0 > 0.4f && !_skip && AnyPress()) _skip = true;
            if (_skipHint != null)
            {
                // The hint stays hidden for 1.5 s, then ramps to 0.8 alpha over 1 s; at 2.0 s, for
                // example, the target is 0.5 × 0.8 = 0.4. It goes back to 0 on skip or at the end.
                float want = _skip || _ending ? 0f : Mathf.Clamp01((Time.unscaledTime - _t0 - 1.5f) / 1f) * 0.8f;
                Color c = _skipHint.color; c.a = Mathf.MoveTowards(c.a, want, Time.unscaledDeltaTime * 2f); _skipHint.color = c;
            }
        }

        /// <summary>Пропуск заставки: любая клавиша, кнопка мыши, касание или
        /// South/Start на геймпаде.</summary>
        private static bool AnyPress()
        {
            // wasPressedThisFrame picks up only new presses, so a key held down from before the
            // intro triggers nothing.
            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) return true;
            Mouse m = Mouse.current;
            if (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)) return true;
            Touchscreen t = Touchscreen.current;
            if (t != null && t.primaryTouch.press.wasPressedThisFrame) return true;
            Gamepad g = Gamepad.current;
            return g != null && (g.buttonSouth.wasPressedThisFrame || g.startButton.wasPressedThisFrame);
        }

        private IEnumerator Run()
        {
            // Set synchronously when the coroutine starts inside Start, so Update's timers measure
            // from here.
            _t0 = Time.unscaledTime;
            // Кадры из intro.json грузятся параллельно с карточкой студии.
            StartCoroutine(LoadReal());
            yield return Wait(0.35f);

            // --- 1. Карточка студии чернилами (наезд + проявление) ---
            if (!_skip)
            {
                // The step is divided by 1.3, so t spans 0..1 over about 1.3 s of unscaled time.
                for (float t = 0f; t < 1f && !_skip; t += Time.unscaledDeltaTime / 1.3f)
                {
                    float e = EaseOut(t);
                    _cardGroup.alpha = e;
                    _emblem.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.82f, 1f, e);
                    _emblem.rectTransform.anchoredPosition = new Vector2(0f, Mathf.Lerp(30f, 70f, e));
                    // The studio text lags the emblem: its alpha is 0 until t = 0.3 and full at t
                    // = 0.8.
                    _studio.color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Clamp01(t * 2f - 0.6f));
                    yield return null;
                }
                yield return Wait(1.1f);
                // Fade jumps straight to alpha 0 if a skip arrives during the fade.
                yield return Fade(_cardGroup, 1f, 0f, 0.6f);
            }
            // Forced to 0 because a skip can stop the card loop above at a partial alpha without
            // running Fade.
            _cardGroup.alpha = 0f;

            // --- 2. Кадры + титры ---
            float t2;
            // Built-in fallback: these three arrays are index-aligned and are used only when no
            // custom set was loaded in time.
            string[] shots = { "Intro/T_Intro_01_night", "Intro/T_Intro_02_dawn", "Intro/T_Intro_03_battle" };
            string[] lines = { "Under a quiet moon, the Emerald Reach waits...",
                                "...for the free fleets to sail at dawn.",
                                "Beyond the reef, raiders and sea beasts hunt." };
            Vector2[] pans  = { new Vector2(-40f, 10f), new Vector2(50f, -10f), new Vector2(-30f, -20f) };
            // Ждём загрузку кадров из intro.json не дольше 2 с.
            for (t2 = 0f; !_realDone && t2 < 2f && !_skip; t2 += Time.unscaledDeltaTime)
                yield return null;
            // Started without waiting, so the bars slide in while the first shot crossfades.
            StartCoroutine(Letterbox(true));
            // If LoadReal did not finish within the wait, _real is still null here and the
            // built-in shots play, even if loading completes later.
            if (_real != null)
                for (int i = 0; i < _real.Length && !_skip; i++)
                    yield return ShotRoutine(_real[i], _realLines[i], _realPans[i], 3.40f);
            else
                for (int i = 0; i < shots.Length && !_skip; i++)
                    yield return ShotRoutine(Tex(shots[i]), lines[i], pans[i], 3.40f);
            if (!_skip)
            {
                // The visible shot is whichever image is more than half opaque; the other is
                // reused as the backdrop for the title.
                var current = _shotA.color.a > 0.5f ? _shotA : _shotB;
                var back = current == _shotA ? _shotB : _shotA;
                back.sprite = ToSprite(_realTitle != null ? _realTitle : Tex("Intro/T_Intro_04_horizon"));   // титр: встроенный кадр, если своего нет
                // Starts at the 1.04 zoom the title loop below continues from, so the backdrop
                // does not jump.
                back.rectTransform.localScale = Vector3.one * 1.04f;
                StartCoroutine(Cross(current, back, 0.9f));
                StartCoroutine(CaptionOut());
                StartCoroutine(Letterbox(false));
                yield return Wait(0.5f);
                // Over about 1.2 s the logo shrinks from 1.18 to 1; the tagline fades in from t =
                // 0.375 and is fully visible at t = 1.
                for (float t = 0f; t < 1f && !_skip; t += Time.unscaledDeltaTime / 1.2f)
                {
                    float e = EaseOut(t);
                    _titleGroup.alpha = e;
                    _logo.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.18f, 1f, e);
                    _tagline.color = new Color(Cream.r, Cream.g, Cream.b, Mathf.Clamp01(t * 1.6f - 0.6f));
                    back.rectTransform.localScale = Vector3.one * (1.04f + 0.02f * t);                 // кадр плывёт под титр
                    // The rays rotate 12° during the reveal, and the hold loop continues from 12°
                    // at 6° per second, so the rotation runs without a jump.
                    _rays.rectTransform.localRotation = Quaternion.Euler(0f, 0f, t * 12f);
                    yield return null;
                }
                for (float t = 0f; t < 2.4f && !_skip; t += Time.unscaledDeltaTime)                   // держим титр
                {
                    // The scale pulses by ±4% on a sine wave while the title is held.
                    _rays.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 12f + t * 6f);
                    _rays.rectTransform.localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(t * 2.2f));
                    // Continues from 1.06, the value the reveal loop ends at (1.04 + 0.02).
                    back.rectTransform.localScale = Vector3.one * (1.06f + 0.01f * t);
                    yield return null;
                }
            }

            // --- 3. Переход в сцену ---
            yield return End();
        }

        private IEnumerator ShotRoutine(Texture2D tex, string line, Vector2 pan, float dur)
        {
            // Shots alternate between the two images: the outgoing one is the visible one, and the
            // new one goes into the other.
            var current = _shotA.color.a > 0.5f ? _shotA : _shotB;
            var next = current == _shotA ? _shotB : _shotA;
            // Before the first shot both images are transparent; this forces the start into A, and
            // the Cross call below then gets a null source.
            if (_shotA.color.a < 0.01f && _shotB.color.a < 0.01f) next = _shotA;   // первый кадр — сразу в A
            next.sprite = ToSprite(tex);
            // Not awaited: the crossfade and the caption run alongside the pan/zoom loop below.
            StartCoroutine(Cross(_shotA.color.a < 0.01f && _shotB.color.a < 0.01f ? null : current, next, 0.9f));
            StartCoroutine(CaptionRoutine(line, dur));
            float n = dur;
            for (float t = 0f; t < n && !_skip; t += Time.unscaledDeltaTime)
            {
                float u = t / n;
                // Over dur the shot zooms from 1.04 to 1.13 and slides from -pan to +pan; pan
                // (-40, 10), for example, moves from (40, -10) to (-40, 10).
                next.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.04f, 1.13f, u);
                next.rectTransform.anchoredPosition = Vector2.Lerp(-pan, pan, u);
                yield return null;
            }
        }

        private IEnumerator Cross(Image from, Image to, float dur)
        {
            // Moving the incoming image to the top lets it fade in over the outgoing one, which
            // stays opaque beneath it until the end.
            to.transform.SetAsLastSibling();
            // This loop does not check _skip, so a crossfade always runs its full duration.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / dur)
            {
                to.color = new Color(1f, 1f, 1f, EaseOut(t));
                yield return null;
            }
            to.color = Color.white;
            // The outgoing image is hidden only after the new one is fully opaque, so the screen
            // never passes through black.
            if (from != null) from.color = new Color(1f, 1f, 1f, 0f);
        }

        private IEnumerator CaptionRoutine(string line, float dur)
        {
            _caption.text = line;
            for (float t = 0f; t < dur && !_skip; t += Time.unscaledDeltaTime)
            {
                // The caption is hidden for 0.5 s, fades in until 1.2 s, holds, then fades out
                // over the last 0.6 s. With dur 3.4, t = 0.85 gives 0.5 and the fade-out starts at
                // 2.8.
                float a = t < 0.5f ? 0f : t < 1.2f ? (t - 0.5f) / 0.7f : t > dur - 0.6f ? (dur - t) / 0.6f : 1f;
                _caption.color = new Color(Cream.r, Cream.g, Cream.b, Mathf.Clamp01(a));
                yield return null;
            }
        }

        private IEnumerator CaptionOut()
        {
            var c = _caption.color;
            // Fades from the caption's current alpha at 3 per second; from full opacity this takes
            // about 0.33 s.
            for (float a = c.a; a > 0f; a -= Time.unscaledDeltaTime * 3f)
            {
                _caption.color = new Color(c.r, c.g, c.b, a);
                yield return null;
            }
            // Forces exactly 0, because the last loop step can stop just above it.
            _caption.color = new Color(c.r, c.g, c.b, 0f);
        }

        private IEnumerator Letterbox(bool show)
        {
            // Starting from the current height lets a reversal that begins mid-animation continue
            // smoothly instead of jumping.
            float from = _barTop.rectTransform.sizeDelta.y;
            float to = show ? 110f : 0f;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.8f)
            {
                // The bars stretch horizontally across the canvas, so only the height is animated;
                // a width of 0 keeps them full width.
                float h = Mathf.Lerp(from, to, EaseOut(t));
                _barTop.rectTransform.sizeDelta = new Vector2(0f, h);
                _barBottom.rectTransform.sizeDelta = new Vector2(0f, h);
                yield return null;
            }
        }

        private IEnumerator End()
        {
            _ending = true;
            // The shot image's grandparent is the canvas root, so the fade panel covers every
            // layer once it is made the last sibling.
            var black = Img((RectTransform)_shotA.transform.parent.parent, "FadeOut", null, new Color(0f, 0f, 0f, 0f));
            Full(black);
            black.transform.SetAsLastSibling();
            float v0 = _music != null ? _music.volume : 0f;
            // A skipped intro fades out in half the time.
            float dur = _skip ? 0.45f : 0.9f;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / dur)
            {
                black.color = new Color(0f, 0f, 0f, t);
                // The music dips to 55% of its volume at the start of the fade, not to silence;
                // Login takes over the fade-out through CarryMusic.
                if (_music != null) _music.volume = Mathf.Lerp(v0, v0 * 0.55f, t);
                yield return null;
            }
            black.color = Color.black;
            if (_music != null)
            {
                // The source started in Start sits on the intro object, which is destroyed below,
                // so playback is moved to its own object before that object is kept across the
                // scene load.
                GameObject host = _music.gameObject == gameObject ? MoveMusic() : _music.gameObject;
                DontDestroyOnLoad(host);
                CarryMusic = _music;
            }
            // This lets the preloaded scene activate; the synchronous load is only a fallback for
            // when no async operation was obtained.
            if (_load != null) _load.allowSceneActivation = true;
            else if (!string.IsNullOrEmpty(_next)) SceneManager.LoadScene(_next);
            // The short delay lets this frame finish before the intro object and its UI are
            // destroyed.
            Destroy(gameObject, 0.1f);
        }

        private GameObject MoveMusic()
        {
            var go = new GameObject("IntroMusic");
            var s = go.AddComponent<AudioSource>();
            // The playback position is set after Play, so the new source continues from the same
            // point in the clip.
            s.clip = _music.clip; s.loop = true; s.volume = _music.volume; s.Play(); s.time = _music.time;
            _music.Stop();
            _music = s;
            return go;
        }

        /// <summary>Login взял музыку и гасит её — забываем ссылку.</summary>
        public static void ReleaseMusic() => CarryMusic = null;

        /// <summary>
        /// Returns immediately on skip, which makes every remaining wait in Run collapse.
        /// </summary>
        private IEnumerator Wait(float s) { for (float t = 0f; t < s && !_skip; t += Time.unscaledDeltaTime) yield return null; }

        private IEnumerator Fade(CanvasGroup g, float a, float b, float dur)
        {
            // The step is divided by dur, so t spans 0..1 over dur seconds; the alpha is set to b
            // after the loop, whether the fade completed or was skipped.
            for (float t = 0f; t < 1f && !_skip; t += Time.unscaledDeltaTime / dur) { g.alpha = Mathf.Lerp(a, b, t); yield return null; }
            g.alpha = b;
        }

        /// <summary>
        /// A cubic ease-out that starts fast and settles; for example, t = 0.5 gives 1 − 0.5³ =
        /// 0.875. Input is clamped, so loops overshooting 1 stay at 1.
        /// </summary>
        private static float EaseOut(float t) { t = Mathf.Clamp01(t); return 1f - Mathf.Pow(1f - t, 3f); }

        private static Texture2D Tex(string path) => Resources.Load<Texture2D>(path);

        /// <summary>
        /// Covers the whole texture with a centered pivot; a null texture gives a null sprite.
        /// </summary>
        private static Sprite ToSprite(Texture2D t) =>
            t == null ? null : Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);

        private static Image Img(RectTransform parent, string name, Texture2D tex, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = ToSprite(tex);
            img.color = c;
            // Images are decorative, so they do not take pointer raycasts.
            img.raycastTarget = false;
            return img;
        }

        private static void Full(UnityEngine.UI.Graphic g) => Full(g.rectTransform);

        /// <summary>
        /// Stretches the rect to fill its parent exactly, with zero margins.
        /// </summary>
        private static void Full(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }

        private static Image Shot(RectTransform parent, string name)
        {
            var img = Img(parent, name, null, new Color(1f, 1f, 1f, 0f));
            // EnvelopeParent scales the image to cover the whole screen at this aspect, cropping
            // the overflow, so wider or taller screens get no empty edges.
            var arf = img.gameObject.AddComponent<UnityEngine.UI.AspectRatioFitter>();
            arf.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.EnvelopeParent;
            arf.aspectRatio = 1920f / 1088f;
            return img;
        }

        private static Image Bar(RectTransform parent, bool top)
        {
            var img = Img(parent, top ? "BarTop" : "BarBottom", null, Color.black);
            var rt = img.rectTransform;
            rt.anchorMin = new Vector2(0f, top ? 1f : 0f);
            rt.anchorMax = new Vector2(1f, top ? 1f : 0f);
            rt.pivot = new Vector2(0.5f, top ? 1f : 0f);
            // The bar starts with no height; Letterbox sets it later.
            rt.sizeDelta = new Vector2(0f, 0f);
            return img;
        }

        private static Text Txt(RectTransform parent, string s, Font f, int size, Color c, Vector2 box)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = f;
            t.text = s;
            t.fontSize = size;
            t.color = c;
            t.alignment = TextAnchor.MiddleCenter;
            // The text neither wraps nor clips, so a line longer than the box still shows in full.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = box;
            return t;
        }

        private static void Shadow(Text t)
        {
            // The Outline, offset (2, -2) in dark translucent black, serves as a drop shadow so
            // the text reads over bright shots.
            var o = t.gameObject.AddComponent<UnityEngine.UI.Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.75f);
            o.effectDistance = new Vector2(2f, -2f);
        }
    }
}
