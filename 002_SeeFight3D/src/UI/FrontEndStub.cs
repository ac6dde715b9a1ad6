/*
 * Runs the front end from launch to the Ocean scene. Start makes sure an EventSystem exists, then
 * takes one of three routes: `--join-local` with no pending rejection joins at once; otherwise a
 * sign-in screen is shown when needed; otherwise the menu canvas is built. The sign-in callback
 * goes through AfterLogin, which can also join at once when only one server is offered. The menu's
 * buttons share CommitChoice, which fixes ship name and map before the Ocean scene loads. Set Sail
 * starts a host first when a server choice is shown and otherwise falls through to Join Local,
 * which records a setting instead.
 */
using SeeFight3D.Net;
using SeeFight3D.Ships;
using SeeFight3D.Tools;
using SeeFight3D.UI.Login;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The front end: backdrop, logo, the captain's greeting, server and ship choice, and
    /// Set Sail, which carries you to the Ocean.
    /// </summary>
    public sealed class FrontEndStub : MonoBehaviour
    {
        [SerializeField]
        private string oceanScene = "Ocean";

        private void Start()
        {
            EnsureEventSystem();
            // A pending rejection blocks the auto-join so that the menu can be built and the
            // rejection shown there.
            if (HasCommandLineArg("--join-local") && string.IsNullOrEmpty(RealmCatalog.LastRejection))
            {
                Debug.Log("[SeeFight3D] --join-local → auto Join Local");
                OnJoinLocal();
                return;
            }
            NetworkGameManager.EnsureExists();  // the network manager stands before the login
            if (ShouldShowLogin())
            {
                // The value passed to the sign-in callback is ignored; AfterLogin reads everything
                // it needs from RealmCatalog.
                UI.Login.LoginScreen.Show(_ => AfterLogin());
                return;
            }
            EnsureCanvas();
        }

        /// <summary>A single server with no rejection to report joins straight away, like Join Local;
        /// otherwise the menu is shown.</summary>
        private void AfterLogin()
        {
            // This gives the same rejection guard as Start, so a captain who was just turned away
            // lands on the menu instead of looping back into a join.
            if (RealmCatalog.SingleServer && string.IsNullOrEmpty(RealmCatalog.LastRejection))
            {
                var only = RealmCatalog.Selected;
                Debug.Log($"[SeeFight3D] One server ({only.name}, {only.host}): joining straight after login");
                OnJoinLocal();
                return;
            }
            EnsureCanvas();
        }

        private static bool ShouldShowLogin()
        {
            // A captain who is already signed in, or a run with no graphics in batch mode, goes
            // straight to the menu.
            if (UI.Login.LoginSession.IsSignedIn || Application.isBatchMode) return false;
            if (HasCommandLineArg("--skip-login")) return false;
            // A gold-path probe run starts at the menu
            if (FindAnyObjectByType<GoldPathSailDriver>() != null) return false;
            return true;  // a fresh launch asks to sign in
        }

        private static bool HasCommandLineArg(string flag)
        {
            foreach (var a in Environment.GetCommandLineArgs())
            {
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void EnsureEventSystem()
        {
            // An existing EventSystem is reused, so returning to this scene doesn't stack a second
            // one.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() != null) return;

            var es = new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            // The EventSystem is kept across scene loads, so the Ocean scene inherits it.
            DontDestroyOnLoad(es);
        }

        // ---- UI -------------------------------------------------------------

        private void EnsureCanvas()
        {
            foreach (var existing in FindObjectsByType<Canvas>())
            {
                if (existing.name == "FrontEndCanvas") return;  // don't double-add
            }

            var canvasGo = new GameObject("FrontEndCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            // With a 1920x1080 reference and Expand, the scale uses the smaller of the two screen
            // ratios. For example, on 2560x1080 the width ratio is 1.33 and the height ratio is
            // 1.0, so the scale is 1 and the layout gains extra width rather than being cropped.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            canvasGo.AddComponent<UI.Settings.UiScaleExempt>();  // the captain's UI scale leaves the front end alone

            // Backdrop: translucent where the login key art shows, whose hero is hidden.
            var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            backdrop.transform.SetParent(canvasGo.transform, false);
            var backdropRect = backdrop.GetComponent<RectTransform>();
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;
            // If login key art is present, its hero is hidden and the backdrop drops to 0.35 alpha
            // so the art shows through. Without key art the backdrop is fully opaque.
            var keyArt = FindAnyObjectByType<UI.Login.LoginKeyArt>();
            bool keyArtOn = keyArt != null;
            if (keyArt != null) keyArt.HideHero();
            backdrop.GetComponent<UnityEngine.UI.Image>().color = new Color(0.024f, 0.12f, 0.16f,
                keyArtOn ? 0.35f : 1f);

            // The logo badge; a text title stands in when the sprite is missing.
            var logoSprite = LoginChrome.Sprite("T_LoginLogo", 0f);
            if (logoSprite != null)
            {
                var logoGo = new GameObject("Logo", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                logoGo.transform.SetParent(canvasGo.transform, false);
                var logo = logoGo.GetComponent<UnityEngine.UI.Image>();
                logo.sprite = logoSprite;
                logo.color = new Color(1f, 0.93f, 0.8f);
                logo.raycastTarget = false;
                logo.material = LoginChrome.LogoShine();
                var logoRect = logo.rectTransform;
                // The width is fixed at 380 and the height keeps the sprite's aspect. For example,
                // a 512x256 sprite gives 380x190.
                logoRect.sizeDelta = new Vector2(380f, 380f * logoSprite.rect.height / logoSprite.rect.width);
                logoRect.anchoredPosition = new Vector2(0f, 425f);
            }
            else
            {
                CreateText(canvasGo.transform, "Sea of Marauders",
                    new Vector2(0f, 420f), 56);
            }

            // The greeting names the signed-in account when there is one; otherwise it falls back
            // to the generic captain line.
            var greeting = CreateText(canvasGo.transform,
                LoginSession.IsSignedIn ? L10n.F("Welcome aboard, {0}", LoginSession.Account)
                                        : "Welcome aboard, Captain",
                new Vector2(0f, 265f), 28, LoginChrome.Italic);
            greeting.color = LoginChrome.Gold;
            Shadowed(greeting);

            // A rejection left by a failed join is shown in red below the pickers.
            if (!string.IsNullOrEmpty(RealmCatalog.LastRejection))
            {
                var bounced = CreateText(canvasGo.transform, RealmCatalog.LastRejection,
                    new Vector2(0f, -280f), 24, LoginChrome.Italic);
                bounced.color = new Color(1f, 0.55f, 0.45f);
                Shadowed(bounced);
                // Clearing the rejection also lifts the auto-join guard in Start and AfterLogin
                // for the next visit to this scene.
                RealmCatalog.LastRejection = null;  // shown once
            }

            // When a server choice is shown, the server panel sits on the left and the ship panel
            // keeps its own default placement.
            bool hasChoice = RealmCatalog.ShowServerChoice;
            if (hasChoice)
            {
                canvasGo.AddComponent<ServerSelectPanel>().Build(canvasGo.transform, new Vector2(-500f, -20f), new Vector2(620f, 500f));
            }

            var shipPanel = canvasGo.AddComponent<ShipSelectPanel>();
            if (hasChoice) shipPanel.Build(canvasGo.transform);
            else shipPanel.Build(canvasGo.transform, new Vector2(0f, -20f));  // one door to the sea: centre the ship picker

            bool two = RealmCatalog.ShowServerChoice;
            // With a server choice, Set Sail and Join Local sit side by side at x = ±180. Without
            // one, only Set Sail appears, centred.
            CreateButton(canvasGo.transform, "Set Sail (Host)", new Vector2(two ? -180f : 0f, -330f), OnHostSail);
            if (two) CreateButton(canvasGo.transform, "Join Local", new Vector2(180f, -330f), OnJoinLocal,
                new Color(0.35f, 0.55f, 0.75f), teal: true);

            // The hint text switches between touch controls and mouse-and-keyboard controls, and
            // its font size follows the same switch.
            var helper = CreateText(canvasGo.transform,
                MobileControls.Active
                    ? "Steer with the wheel  ·  tap a ship to target it  ·  the cannon attacks  ·  items ring the cannon"
                    : "Click the sea to sail  ·  double-click a ship to attack  ·  1-0 actions  ·  F1-F10 items",
                new Vector2(0f, -410f), 20, LoginChrome.Italic);
            helper.color = new Color(0.93f, 0.95f, 0.9f, 0.95f);
            Shadowed(helper);
            helper.font = UiFonts.For(LoginChrome.Body);
            helper.fontSize = MobileControls.Active ? 26 : 22;
            // Overflow lets the hint run past its 1300-wide rect instead of wrapping onto a second
            // line.
            helper.horizontalOverflow = HorizontalWrapMode.Overflow;
            helper.rectTransform.sizeDelta = new Vector2(1300f, 50f);
            var ribbon = new GameObject("HintRibbon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            ribbon.transform.SetParent(canvasGo.transform, false);
            ribbon.rectTransform.anchoredPosition = new Vector2(0f, -410f);
            ribbon.rectTransform.sizeDelta = new Vector2(1200f, 48f);
            ribbon.rectTransform.sizeDelta = new Vector2(MobileControls.Active ? 1180f : 1000f, 44f);
            ribbon.color = new Color(0.02f, 0.03f, 0.05f, 0.62f);
            // When the ledger_plate art loads, the ribbon becomes a sliced sprite with near-white
            // tint. Otherwise it stays a plain dark translucent bar.
            var ledger = HudArt.Get("ledger_plate", 24);
            if (ledger != null)
            {
                ribbon.sprite = ledger;
                ribbon.type = Image.Type.Sliced;
                ribbon.color = new Color(1f, 1f, 1f, 0.92f);
                HudArt.FitSliced(ribbon, 44f);
            }
            ribbon.raycastTarget = false;
            // The ribbon was created after the hint text. Moving it to the hint's sibling index
            // pushes the text one slot later, so the ribbon draws behind the text.
            ribbon.transform.SetSiblingIndex(helper.transform.GetSiblingIndex());
        }

        private static void CreateButton(Transform parent, string label, Vector2 pos, UnityEngine.Events.UnityAction onClick,
            Color? color = null, bool teal = false)
        {
            // The GameObject keeps the full label even when the visible text is shortened.
            var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(320f, 72f);
            rect.anchoredPosition = pos;
            var image = go.GetComponent<Image>();
            // The host button displays "Set Sail"; every other label is shown as given.
            var text = CreateText(go.transform, label == "Set Sail (Host)" ? "Set Sail" : label, Vector2.zero, 30,
                LoginChrome.Heading);
            text.color = UiStyle.ButtonText;
            Shadowed(text);
            var button = go.GetComponent<Button>();
            // The teal flag alone picks the Join style; every other button is styled as Set Sail.
            UiStyle.Button(image, teal ? UiStyle.Kind.Join : UiStyle.Kind.SetSail, radius: 14);
            button.onClick.AddListener(onClick);
        }

        /// <summary>
        /// The shadow is offset 2 px right and 2 px down at 0.85 alpha.
        /// </summary>
        private static void Shadowed(Text t)  // text over the backdrop must read
        {
            var shadow = t.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(2f, -2f);
        }

        private static Text CreateText(Transform parent, string value, Vector2 pos, int size,
            Font font = null)
        {
            // Text is localised here, so callers pass source strings. The greeting passes an
            // already formatted string through here as well.
            value = L10n.T(value);
            // With no font passed, Body is used. If UiFonts.For returns null, the Body fallback
            // below applies.
            font = UiFonts.For(font != null ? font : LoginChrome.Body);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(900f, 80f);
            rect.anchoredPosition = pos;
            var text = go.GetComponent<Text>();
            text.text = value;
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = size;
            text.color = Color.white;
            text.font = font != null ? font : LoginChrome.Body;
            text.raycastTarget = false;
            return text;
        }

        // ---- Buttons --------------------------------------------------------

        private void OnHostSail()
        {
            // Without a server choice there is nothing to host against, so this button joins
            // locally instead.
            if (!RealmCatalog.ShowServerChoice)
            {
                OnJoinLocal();
                return;
            }

            // The choice is committed before the host starts and before the scene changes, so the
            // Ocean scene sees the final ship name and map.
            CommitChoice();
            var nm = NetworkGameManager.EnsureExists();
            nm.StartHost();
            SceneManager.LoadScene(oceanScene);
        }

        private void OnJoinLocal()
        {
            CommitChoice();
            // The flag is written and saved before LoadScene, so it is stored by the time the
            // Ocean scene starts.
            SettingsStore.SetInt("SeeFight3D.JoinLocal", 1);
            SettingsStore.Save();
            SceneManager.LoadScene(oceanScene);
        }

        private static void CommitChoice()
        {
            _ = PlayerShipChoice.SelectedClass;  // the Ocean spawns your ship from this
            // No name typed yet: sail as "Unnamed Vessel".
            if (string.IsNullOrWhiteSpace(SettingsStore.GetString("SeeFight3D.ShipName", "")))
                PlayerShipChoice.ShipName = "Unnamed Vessel";
            // Passing `--map` keeps whatever map MapSession already holds.
            if (!HasCommandLineArg("--map")) MapSession.ResetToStart();  // a fresh voyage starts at the first map
            Debug.Log($"[SeeFight3D] Sail as {PlayerShipChoice.ShipName} ({PlayerShipChoice.SelectedClass}) map={MapSession.CurrentMapId}");
        }
    }
}
