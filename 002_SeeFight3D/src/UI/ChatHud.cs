/*
 * Builds and runs the bottom-left chat panel: a canvas with four tabs, a scrolling rich-text log,
 * an input row with a send button, and an @mention drop-up. Create attaches the component, whose
 * Awake sets Instance, then calls Build, which must run before Update because Update reads _input
 * and _suggest. Each frame Update registers the "sf3d.chat" named-message handler on the current
 * NetworkManager, opens the field on Enter, animates the mention shake, and fades the panel.
 * Outgoing text leaves through Send as JSON to client 0, and incoming batches arrive at OnMessage.
 * OnMessage routes lines through Add and Push into per-tab histories, and Render rebuilds the
 * visible tab's text. The fields _tab, _lines, _unread and _lastActivity are shared by routing,
 * rendering and fading.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Line = SeeFight3D.Net.ChatService.Line;

namespace SeeFight3D.UI
{
    /// <summary>Bottom-left in-game chat (channels from <see cref="ChatService"/>). Enter focuses the box unless
    /// a key binding is being typed. The panel dims when idle and shows fully while hovered or typing.
    /// @mentions highlight, shake and ping; whispers land in whichever tab you're looking at.</summary>
    public sealed class ChatHud : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// later panel's registration is never wiped; Create returns it instead of building a
        /// second panel.
        /// </summary>
        public static ChatHud Instance { get; private set; }

        /// <summary>
        /// A tab index doubles as a channel index for 0..3: Add clamps line channels into this
        /// range, Push indexes _lines by it, and index 3 is the guild tab that Render dims and Send
        /// uses only while in a guild.
        /// </summary>
        private static readonly string[] TabNames = { "General", "Guild search", "System", "Guild" };
        /// <summary>
        /// Sizes are in canvas units of the 1920x1080 reference resolution; the log viewport's top
        /// inset is derived from TabH and the input row's height from InputH.
        /// </summary>
        private const float W = 480f, H = 250f, TabH = 32f, InputH = 36f;

        private RectTransform _root;
        private CanvasGroup _group;
        private Text _log;
        private ScrollRect _scroll;
        private InputField _input;
        /// <summary>
        /// The visible tab, 0..3; it also picks the outgoing channel in Send and the destination of
        /// whispers in Add.
        /// </summary>
        private int _tab;
        private readonly List<(Image, Text)> _tabs = new();
        /// <summary>
        /// One history per tab, trimmed to the newest 60 lines by Push; the same Line object can
        /// sit in two of these lists.
        /// </summary>
        private readonly List<Line>[] _lines = { new(), new(), new(), new() };
        /// <summary>
        /// Set when Push adds a line to a tab other than the visible one, cleared by Show; Render
        /// turns it into a trailing dot on the tab label.
        /// </summary>
        private readonly bool[] _unread = new bool[4];
        /// <summary>
        /// True once the handler is attached to _nm; cleared whenever the manager instance changes
        /// or stops listening, so Update registers again on the next session.
        /// </summary>
        private bool _registered;
        private bool _hover;
        /// <summary>
        /// Starts at -99 so the six-second activity window in Update has already expired at startup
        /// and the panel begins at idle alpha.
        /// </summary>
        private float _lastActivity = -99f;
        /// <summary>
        /// Mirrors the field on every change, so the Send button still has the typed text after the
        /// click has moved focus away from the field.
        /// </summary>
        private string _typedBeforeSend = "";
        /// <summary>
        /// The NetworkManager seen on the previous frame; Update compares it with Singleton to
        /// notice a new instance.
        /// </summary>
        private NetworkManager _nm;

        /// <summary>
        /// Seconds of shake left, set to 0.5 by Shake and counted down in Update with unscaled
        /// time.
        /// </summary>
        private float _shakeT;
        /// <summary>
        /// Rest position of the panel without the layout offset; the shake oscillates around _home
        /// plus HudLayout.Offset("chat").
        /// </summary>
        private Vector2 _home;
        private RectTransform _suggest;
        /// <summary>
        /// Names from the latest roster reply; _shown holds up to six of them that match the prefix
        /// being typed.
        /// </summary>
        private readonly List<string> _roster = new();
        private readonly List<string> _shown = new();
        /// <summary>
        /// Time of the last roster request; OnTyping and the Roster getter only ask again after
        /// four seconds.
        /// </summary>
        private float _rosterAt = -99f;
        /// <summary>
        /// The partial name after the @ being typed, null when no mention is in progress; SetRoster
        /// only refreshes the drop-up while this is set.
        /// </summary>
        private string _mentionPrefix;
        /// <summary>
        /// Empty when there is no local profile, which turns off mention pings in OnMessage and
        /// makes Mentions match nothing.
        /// </summary>
        private static string MyName => CaptainProfile.Local != null ? CaptainProfile.Local.CaptainName : "";

        // Collapsed: the panel hides; unread lines are counted and mentions still shake.
        private bool _collapsed = MobileControls.Active;
        public bool IsCollapsed => Collapsible && _collapsed;
        public static bool Collapsible => true;

        /// <summary>
        /// Counted only while collapsed, by Add, for lines whose sender is not the local captain;
        /// expanding resets it to zero.
        /// </summary>
        public int Unread { get; private set; }

        /// <summary>
        /// Expanding zeroes Unread and restarts the idle timer so the panel fades in to full alpha;
        /// collapsing drops keyboard focus so typing does not go into a hidden field.
        /// </summary>
        public void ToggleCollapsed()
        {
            if (!Collapsible) return;
            _collapsed = !_collapsed;
            if (!_collapsed) { Unread = 0; _lastActivity = Time.unscaledTime; }
            else if (_input != null && _input.isFocused) _input.DeactivateInputField();
        }

        // ---------- shake + mention pings ---------------------------------
        public int Shakes { get; private set; }
        /// <summary>
        /// The names currently listed in the drop-up, in display order; the first one is what Tab
        /// picks.
        /// </summary>
        public IReadOnlyList<string> Suggestions => _shown;

        /// <summary>
        /// Returns null in batch mode, so headless runs get no chat UI; AddComponent runs Awake at
        /// once, so Instance is already set when Build starts.
        /// </summary>
        public static ChatHud Create()
        {
            if (Application.isBatchMode) return null;
            if (Instance != null) return Instance;
            var go = new GameObject("ChatHud");
            var c = go.AddComponent<ChatHud>();
            c.Build();
            return c;
        }

        private void Awake() => Instance = this;

        /// <summary>
        /// Unregisters only when registration happened on the stored manager and its messaging
        /// manager still exists.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_registered && _nm != null && _nm.CustomMessagingManager != null)
                _nm.CustomMessagingManager.UnregisterNamedMessageHandler("sf3d.chat");
        }

        private void Build()
        {
            // Gives the chat its own overlay canvas, so its draw order is set here rather than by
            // any parent canvas.
            var canvasGo = new GameObject("ChatCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 98; // above HUD, below modal windows
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales with the screen from a 1920x1080 reference, blending width and height
            // matching equally at 0.5.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Img turns raycasts off by default; the root switches them back on so the panel
            // blocks world clicks.
            var root = Img(canvasGo.transform, "Chat", Vector2.zero);
            UiStyle.Window(root, 14);
            root.color = new Color(UiStyle.WindowFill.r, UiStyle.WindowFill.g, UiStyle.WindowFill.b, 0.78f);
            root.raycastTarget = true; // clicks on the panel shouldn't reach the world
            _root = root.rectTransform;
            // Pivot and anchors at bottom-left make anchoredPosition an offset from the screen's
            // bottom-left corner: 40 across and 14 up on desktop.
            _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0, 0);
            _root.sizeDelta = new Vector2(W, H);
            _root.anchoredPosition = new Vector2(40, 14);
            if (MobileControls.Active)
            {
                _root.sizeDelta = new Vector2(W, H);
                _root.anchoredPosition = new Vector2(40, 500); // just above the move joystick; opens upward
            }
            // One CanvasGroup lets Update fade the whole panel and toggle click blocking in a
            // single place.
            _group = root.gameObject.AddComponent<CanvasGroup>();

            if (Collapsible)
            {
                // The close button hangs just outside the top-right corner and only toggles the
                // collapsed state; it never destroys the panel.
                var close = Img(root.rectTransform, "Close", new Vector2(56, 56));
                close.sprite = HudArt.Get("menu_close");
                close.raycastTarget = true;
                close.rectTransform.anchorMin = close.rectTransform.anchorMax = new Vector2(1, 1);
                close.rectTransform.pivot = new Vector2(0, 1);
                close.rectTransform.anchoredPosition = new Vector2(8, 0); // just outside the top-right corner
                close.gameObject.AddComponent<HudPointer>().Click = ToggleCollapsed;
                TouchPad.Add(close.rectTransform, 100f, 100f); // generous touch target
            }

            // Hover is tracked on the whole panel; Update treats it as activity, which keeps the
            // panel at full alpha.
            var pointer = root.gameObject.AddComponent<HudPointer>();
            pointer.Enter = () => _hover = true; pointer.Exit = () => _hover = false; // hover keeps it visible

            // Tab i starts at x = 8 + i*117 (113 wide plus a 4 gap), so the fourth tab spans 359
            // to 472, inside the 480-wide panel.
            float bw = 113f;
            for (int i = 0; i < TabNames.Length; i++)
            {
                int idx = i;
                var tab = Img(_root, "Tab_" + TabNames[i], new Vector2(bw, TabH - 4));
                UiStyle.Button(tab, UiStyle.Kind.Normal, 9);
                tab.raycastTarget = true;
                tab.rectTransform.pivot = new Vector2(0, 1);
                tab.rectTransform.anchorMin = tab.rectTransform.anchorMax = new Vector2(0, 1);
                tab.rectTransform.anchoredPosition = new Vector2(8 + i * (bw + 4), -6);
                var lbl = Label(tab.rectTransform, L10n.T(TabNames[i]), 15, UiStyle.ButtonText, TextAnchor.MiddleCenter);
                lbl.rectTransform.anchorMin = Vector2.zero; lbl.rectTransform.anchorMax = Vector2.one;
                lbl.rectTransform.offsetMin = lbl.rectTransform.offsetMax = Vector2.zero;
                // idx is copied per iteration so each click closure opens its own tab, not the
                // loop's final value.
                tab.gameObject.AddComponent<HudPointer>().Click = () => Show(idx);
                if (i == 3) HudTip(tab.rectTransform, lbl); // guild tab starts dimmed
                _tabs.Add((tab, lbl));
                TouchPad.Add(tab.rectTransform, 0f, 64f);
            }

            // Log viewport (clipped), anchored above the input row.
            var viewport = Img(_root, "Log", Vector2.zero);
            viewport.color = new Color(0, 0, 0, 0.001f); // clickable/scrollable but invisible — the panel shows through
            viewport.raycastTarget = true;
            var vp = viewport.rectTransform;
            vp.anchorMin = new Vector2(0, 0); vp.anchorMax = new Vector2(1, 1);
            // Insets of 10 at the sides, 48 at the bottom to clear the input row (8 + InputH 36,
            // plus a gap), and TabH + 8 = 40 at the top to clear the tabs.
            vp.offsetMin = new Vector2(10, 48); vp.offsetMax = new Vector2(-10, -TabH - 8);
            viewport.gameObject.AddComponent<RectMask2D>();

            // A temporary container: the log text is built under it, then reparented directly
            // under the viewport, and the container is destroyed, leaving the text itself as the
            // scroll content.
            var lines = new GameObject("Lines", typeof(RectTransform), typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            lines.SetParent(vp, false);
            lines.anchorMin = new Vector2(0, 0); lines.anchorMax = new Vector2(1, 0); lines.pivot = new Vector2(0.5f, 0);
            lines.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _log = Label(lines, "", 16, new Color(0.93f, 0.95f, 0.97f), TextAnchor.LowerLeft);
            _log.rectTransform.anchorMin = Vector2.zero; _log.rectTransform.anchorMax = Vector2.one;
            _log.rectTransform.offsetMin = _log.rectTransform.offsetMax = Vector2.zero;
            _log.horizontalOverflow = HorizontalWrapMode.Wrap;
            _log.verticalOverflow = VerticalWrapMode.Overflow;
            _log.supportRichText = true;
            // The fitter grows the text rect to its preferred height, so the ScrollRect has
            // content taller than the viewport to move.
            _log.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            lines.GetComponent<ContentSizeFitter>().enabled = false; // no feedback between text and layout size
            // Bottom anchors and pivot make the block grow upward from the viewport floor; Render
            // then scrolls to 0 to keep the newest line in view.
            _log.rectTransform.anchorMin = new Vector2(0, 0); _log.rectTransform.anchorMax = new Vector2(1, 0);
            _log.rectTransform.pivot = new Vector2(0.5f, 0);
            _log.transform.SetParent(vp, false);
            Object.Destroy(lines.gameObject); // no layout group — bottom-anchored text block
            _scroll = viewport.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _log.rectTransform;
            _scroll.viewport = vp;
            _scroll.horizontal = false;
            // Clamped movement means no elastic overscroll past the first or last line.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 30f;

            // Input row.
            var inputBg = Img(_root, "Input", Vector2.zero);
            UiStyle.Card(inputBg, 9);
            inputBg.raycastTarget = true;
            var ir = inputBg.rectTransform;
            ir.anchorMin = new Vector2(0, 0); ir.anchorMax = new Vector2(1, 0); ir.pivot = new Vector2(0.5f, 0);
            // The row spans from x = 8 to width - 56, which leaves room for the 42-wide Send
            // button placed 8 from the right edge.
            ir.offsetMin = new Vector2(8, 8); ir.offsetMax = new Vector2(-56, InputH + 8);
            var send = new GameObject("Send", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Image>();
            send.transform.SetParent(_root, false);
            UiStyle.Button(send, UiStyle.Kind.Primary, 9);
            var sr = send.rectTransform;
            sr.pivot = new Vector2(1, 0);
            sr.anchorMin = sr.anchorMax = new Vector2(1, 0);
            sr.sizeDelta = new Vector2(42, InputH);
            sr.anchoredPosition = new Vector2(-8, 8);
            var sl = Label(sr, "➤", 18, UiStyle.ButtonText, TextAnchor.MiddleCenter);
            sl.font = UiFonts.Regular;
            sl.rectTransform.anchorMin = Vector2.zero; sl.rectTransform.anchorMax = Vector2.one;
            sl.rectTransform.offsetMin = sl.rectTransform.offsetMax = Vector2.zero;
            // Sends what was typed before the click took focus away from the field.
            send.GetComponent<Button>().onClick.AddListener(() =>
            {
                var t = _typedBeforeSend;
                if (!string.IsNullOrWhiteSpace(t)) Send(t);
                // Clears both the field and the mirror, so a second click cannot resend the same
                // text.
                _input.text = "";
                _typedBeforeSend = "";
                _lastActivity = Time.unscaledTime;
            });

            var text = Label(ir, "", 16, Color.white, TextAnchor.MiddleLeft);
            // Rich text is off in the input, so typed tags appear as literal characters.
            text.supportRichText = false;
            Inset(text.rectTransform);
            var placeholder = Label(ir, L10n.T(MobileControls.Active ? "Tap to chat…" : "Press Enter to chat…"), 16, new Color(1, 1, 1, 0.4f), TextAnchor.MiddleLeft);
            placeholder.fontStyle = FontStyle.Italic;
            Inset(placeholder.rectTransform);

            _input = inputBg.gameObject.AddComponent<InputField>();
            _input.textComponent = text;
            _input.placeholder = placeholder;
            // Typed messages are limited to 160 characters, on a single line.
            _input.characterLimit = 160;
            _input.lineType = InputField.LineType.SingleLine;
            // End of edit decides whether to send; value changes drive both mention detection and
            // the _typedBeforeSend mirror.
            _input.onEndEdit.AddListener(OnEndEdit);
            _input.onValueChanged.AddListener(OnTyping);
            _input.onValueChanged.AddListener(v => _typedBeforeSend = v);

            // The drop-up sits just above the input row, at InputH + 14, and stays hidden until
            // ShowSuggest has at least one name.
            _suggest = new GameObject("Mentions", typeof(RectTransform)).GetComponent<RectTransform>();
            _suggest.SetParent(_root, false);
            _suggest.pivot = _suggest.anchorMin = _suggest.anchorMax = new Vector2(0, 0);
            _suggest.anchoredPosition = new Vector2(10, InputH + 14);
            _suggest.gameObject.SetActive(false);
            // Captured after every position change in Build, so the shake has a rest point even
            // before any layout offset applies.
            _home = _root.anchoredPosition;
            // Registered under the key "chat", the same key whose Offset the shake adds back onto
            // _home.
            SeeFight3D.UI.Settings.HudLayout.Register("chat", "Chat", _root, new Vector2(W, 40f));
            if (MobileControls.Active)
            {
                HoldToMove.Attach(_root.gameObject, "chat", _root);
                // The log viewport covers the panel's middle — attach there too or long-pressing it opens
                // whatever HUD button sits underneath.
                HoldToMove.Attach(_scroll.gameObject, "chat", _root);
            }
            // Opens on General, which also renders the empty log and sets the initial tab colours.
            Show(0);
        }

        /// <summary>
        /// Stretches a child across its parent with 12 units of padding at each side and 2 at top
        /// and bottom.
        /// </summary>
        private static void Inset(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(12, 2); rt.offsetMax = new Vector2(-12, -2);
        }

        /// <summary>
        /// Dims the label to 35% white, the same colour Render gives the guild tab while not in a
        /// guild.
        /// </summary>
        private void HudTip(RectTransform t, Text l) => l.color = new Color(1, 1, 1, 0.35f);

        private void Update()
        {
            var nm = NetworkManager.Singleton;
            // A different manager instance means the old registration no longer applies, so the
            // flag is reset before the check below.
            if (nm != _nm) { _nm = nm; _registered = false; }
            // Only clients register, and only once per manager, guarded by _registered.
            if (nm != null && nm.IsClient && nm.CustomMessagingManager != null && !_registered)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler("sf3d.chat", OnMessage);
                _registered = true;
            }
            if (nm == null || !nm.IsListening) _registered = false; // re-attach on the next session

            var kb = Keyboard.current;
            // Hidden while a modal window is open.
            var modalUp = Settings.SettingsWindow.IsOpen
                       || (CaptainsLedgerWindow.Instance != null && CaptainsLedgerWindow.Instance.DockOpen);
            if (kb != null)
            {
                // Enter opens the field only with no modal open, when the field is not already
                // focused, and while no key binding is being captured.
                if (!modalUp && !_input.isFocused && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                    && !Settings.KeyBindings.Typing)
                {
                    if (IsCollapsed) ToggleCollapsed(); // pressing Enter expands it
                    _input.ActivateInputField();
                    _lastActivity = Time.unscaledTime;
                }
                // Tab completes the first suggestion, but only while the drop-up is visible and
                // not empty.
                if (_suggest.gameObject.activeSelf && kb.tabKey.wasPressedThisFrame && _shown.Count > 0) Pick(_shown[0]);
            }

            // Mention shake: a decaying sideways wiggle of the chat panel over half a second.
            if (_shakeT > 0f)
            {
                _shakeT -= Time.unscaledDeltaTime;
                // k falls from 1 to 0 over the half second, scaling a 9-unit sideways swing; with
                // 0.25 s left, k = 0.5 and the peak offset is 4.5.
                float k = Mathf.Clamp01(_shakeT / 0.5f);
                var o = _home + Settings.HudLayout.Offset("chat");
                _root.anchoredPosition = o + new Vector2(Mathf.Sin(Time.unscaledTime * 60f) * 9f * k, 0);
                // Snaps exactly back to rest on the last frame, so no sine remainder is left
                // behind.
                if (_shakeT <= 0f) _root.anchoredPosition = o;
            }

            // When collapsed, the panel fades out at 6 alpha per second (about 0.17 s from full)
            // and stops taking clicks; it returns before the hover and idle logic.
            if (IsCollapsed)
            {
                _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.unscaledDeltaTime * 6f);
                _group.blocksRaycasts = false;
                return;
            }

            // Counts as active while hovered, while typing, or within six seconds of the last
            // line, send or click.
            bool active = _hover || _input.isFocused || Time.unscaledTime - _lastActivity < 6f;
            // Moves at 3 alpha per second toward 0 under a modal, 1 when active and 0.55 when
            // idle; dropping from 1 to 0.55 takes 0.15 s.
            _group.alpha = Mathf.MoveTowards(_group.alpha, modalUp ? 0f : active ? 1f : 0.55f, Time.unscaledDeltaTime * 3f);
            _group.blocksRaycasts = !modalUp;
        }

        private void OnEndEdit(string text)
        {
            // Enter sends (desktop); on mobile, closing the soft keyboard without cancelling sends.
            var kb = Keyboard.current;
            // On desktop, a submit is recognised by Enter being pressed on the same frame the edit
            // ends.
            bool entered = kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame);
            if (!entered && TouchScreenKeyboard.isSupported && Application.isMobilePlatform)
            {
                // The soft keyboard gives no keystroke to observe — anything but a cancel counts as a submit.
                var tk = _input.touchScreenKeyboard;
                // A null keyboard reference also counts as a submit.
                entered = tk == null || tk.status != TouchScreenKeyboard.Status.Canceled;
            }
            // Losing focus without a submit keeps the typed text in the field and only refreshes
            // the idle timer.
            if (!entered) { _lastActivity = Time.unscaledTime; return; } // focus lost mid typing
            if (entered && !string.IsNullOrWhiteSpace(text)) Send(text);
            _input.text = "";
            _lastActivity = Time.unscaledTime;
            // Clearing the EventSystem selection takes the field out of selection after a send.
            EventSystem.current?.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Picks the channel from the visible tab: tab 1 sends on 1, tab 3 sends on 3 only while in
        /// a guild, and everything else, including the System tab, sends on 0.
        /// </summary>
        public void Send(string text)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsConnectedClient || nm.CustomMessagingManager == null)
            {
                Local(L10n.T("Not connected."));
                return;
            }
            bool inGuild = CaptainProfile.Local != null && !string.IsNullOrEmpty(CaptainProfile.Local.GuildId);
            int ch = _tab == 1 ? 1 : (_tab == 3 && inGuild) ? 3 : 0;
            var json = JsonUtility.ToJson(new SendMsg { ch = ch, text = text });
            // Reserves two bytes per character plus 16 in a temporary allocation that may grow to
            // 4096 bytes.
            using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 4096);
            w.WriteValueSafe(json);
            // Client id 0 is the server in Netcode; ReliableSequenced delivery keeps messages in
            // order.
            nm.CustomMessagingManager.SendNamedMessage("sf3d.chat", 0UL, w, NetworkDelivery.ReliableSequenced);
        }

        private void OnMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            Batch b;
            // Malformed JSON is dropped without a message, and a batch with no lines array does
            // nothing.
            try { b = JsonUtility.FromJson<Batch>(json); } catch { return; }
            if (b?.lines == null) return;
            foreach (var l in b.lines)
            {
                // Channel 5 carries the comma-separated roster and channel 6 clears every tab's
                // history; neither becomes a visible line.
                if (l.ch == 5) { SetRoster(l.text); continue; }
                if (l.ch == 6) { foreach (var ll in _lines) ll.Clear(); continue; }
                Add(l);
                // Ping only for small batches — history and reconnect replays stay silent.
                if (!string.IsNullOrEmpty(MyName) && !string.Equals(l.from, MyName, System.StringComparison.OrdinalIgnoreCase)
                    && (l.ch == 4 || Mentions(l.text, MyName)) && b.lines.Length < 5) Shake();
            }
            // Renders once after the whole batch rather than once per line.
            Render();
        }

        // ---------- shake + pings ------------------------------------------

        private void Shake()
        {
            // The rest position is captured only when no shake is running, so a repeated mention
            // never records a mid-wiggle position as home.
            if (_shakeT <= 0f) _home = _root.anchoredPosition - Settings.HudLayout.Offset("chat");
            _shakeT = 0.5f;
            Shakes++;
            _lastActivity = Time.unscaledTime;
            SeeFight3D.Combat.CombatAudio.Ensure().PlayImpact(3.2f, 0.12f);
        }

        private static bool Mentions(string text, string name)
            => !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(name)
               && text.IndexOf("@" + name, System.StringComparison.OrdinalIgnoreCase) >= 0;

        private void OnTyping(string text)
        {
            // Matches an @ at the start or after whitespace, followed by word characters or
            // hyphens up to the end: "hi @Ma" gives "Ma", while "mail@x" fails.
            var m = Regex.Match(text ?? "", @"(?:^|\s)@([\w\-]*)$");
            if (!m.Success) { HideSuggest(); return; }
            _mentionPrefix = m.Groups[1].Value;
            // At most one roster request every four seconds; the drop-up shows the cached roster
            // right away and refreshes when the reply arrives.
            if (Time.unscaledTime - _rosterAt > 4f) RequestRoster();
            ShowSuggest();
        }

        /// <summary>
        /// The timestamp is set before the connection check, so a request made while offline still
        /// holds off the next attempt for four seconds.
        /// </summary>
        private void RequestRoster()
        {
            _rosterAt = Time.unscaledTime;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsConnectedClient || nm.CustomMessagingManager == null) return;
            // The request travels as chat text "/roster" on channel 0; the reply comes back as a
            // channel 5 line handled in OnMessage.
            var json = JsonUtility.ToJson(new SendMsg { ch = 0, text = "/roster" });
            using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 1024);
            w.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessage("sf3d.chat", 0UL, w, NetworkDelivery.ReliableSequenced);
        }

        private void SetRoster(string csv)
        {
            _roster.Clear();
            // An empty reply leaves the roster empty rather than holding one blank name.
            if (!string.IsNullOrEmpty(csv)) _roster.AddRange(csv.Split(','));
            // Refreshes an open drop-up with the new names while the user is still typing a
            // mention.
            if (_input != null && _input.isFocused && _mentionPrefix != null) ShowSuggest();
        }

        /// <summary>Ask the chat service to re-announce our guild tag + private channel (after join/leave).</summary>
        public void GuildChangedHint()
        {
            // Uses the same message path as Send, but sends nothing, with no local notice, when
            // not connected.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsConnectedClient || nm.CustomMessagingManager == null) return;
            var json = JsonUtility.ToJson(new SendMsg { ch = 0, text = "/guildsync" });
            using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp, 1024);
            w.WriteValueSafe(json);
            nm.CustomMessagingManager.SendNamedMessage("sf3d.chat", 0UL, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>Open the box pre-filled with /w &lt;name&gt; (profile popups).</summary>
        public void StartWhisper(string name)
        {
            // Expands a collapsed panel before filling in the text, so the whisper prefix is
            // visible.
            if (_input == null || string.IsNullOrEmpty(name)) return;
            if (IsCollapsed) ToggleCollapsed();
            _input.text = "/w " + name + " ";
            _input.ActivateInputField();
            // Places the caret after the trailing space so the user can type the message straight
            // away.
            _input.caretPosition = _input.text.Length;
            _lastActivity = Time.unscaledTime;
        }

        public IReadOnlyList<string> Roster
        {
            get
            {
                // Reading the roster also triggers a throttled request, so the list returned may
                // predate the reply.
                if (Time.unscaledTime - _rosterAt > 4f) RequestRoster();
                return _roster;
            }
        }

        // ---------- smoke-test hooks -------------
        public void DebugTab(int tab) => Show(tab);
        /// <summary>
        /// Calls OnTyping directly as well as setting the text, so mention detection runs without
        /// relying on the change event.
        /// </summary>
        public void DebugType(string text) { _input.text = text; OnTyping(text); }

        // ---------- mention drop-up ---------------------------------------

        private void ShowSuggest()
        {
            // The drop-up is rebuilt from scratch on every call; Destroy takes effect at the end
            // of the frame.
            for (int i = _suggest.childCount - 1; i >= 0; i--) Object.Destroy(_suggest.GetChild(i).gameObject);
            _shown.Clear();
            foreach (var n in _roster)
            {
                // Names are kept by case-insensitive prefix, the local captain is skipped, and the
                // list stops at six.
                if (!n.StartsWith(_mentionPrefix ?? "", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(n, MyName, System.StringComparison.OrdinalIgnoreCase)) continue;
                _shown.Add(n);
                if (_shown.Count >= 6) break;
            }
            if (_shown.Count == 0) { _suggest.gameObject.SetActive(false); return; }
            // Each row takes 28 units plus 8 of padding: three names give a height of 92.
            _suggest.sizeDelta = new Vector2(220, _shown.Count * 28 + 8);
            var bg = Img(_suggest, "Bg", Vector2.zero);
            UiStyle.Window(bg, 10);
            bg.rectTransform.anchorMin = Vector2.zero; bg.rectTransform.anchorMax = Vector2.one;
            bg.rectTransform.offsetMin = bg.rectTransform.offsetMax = Vector2.zero;
            for (int i = 0; i < _shown.Count; i++)
            {
                var name = _shown[i];
                var row = Img(_suggest, "Mention_" + name, new Vector2(212, 26));
                // The first row gets the primary style and a "(Tab)" hint because the Tab key
                // picks _shown[0].
                UiStyle.Button(row, i == 0 ? UiStyle.Kind.Primary : UiStyle.Kind.Normal, 8);
                row.raycastTarget = true;
                row.rectTransform.pivot = new Vector2(0, 1);
                row.rectTransform.anchorMin = row.rectTransform.anchorMax = new Vector2(0, 1);
                row.rectTransform.anchoredPosition = new Vector2(4, -4 - i * 28);
                var l = Label(row.rectTransform, "@" + name + (i == 0 ? "   (Tab)" : ""), 15, UiStyle.ButtonText, TextAnchor.MiddleLeft);
                Inset(l.rectTransform);
                // name is a per-iteration local, so each row's click inserts its own name.
                row.gameObject.AddComponent<HudPointer>().Click = () => Pick(name);
            }
            _suggest.gameObject.SetActive(true);
        }

        private void HideSuggest()
        {
            _mentionPrefix = null;
            if (_suggest != null) _suggest.gameObject.SetActive(false);
            _shown.Clear();
        }

        private void Pick(string name)
        {
            // Replaces everything from the last @ to the end with the chosen name and a space: "hi
            // @Ma" becomes "hi @Mark ". It does nothing if there is no @.
            var t = _input.text ?? "";
            int at = t.LastIndexOf('@');
            if (at < 0) return;
            _input.text = t.Substring(0, at) + "@" + name + " ";
            HideSuggest();
            _input.ActivateInputField();
            // The caret is moved a frame later, after the field's activation has taken effect.
            StartCoroutine(CaretToEnd());
        }

        private System.Collections.IEnumerator CaretToEnd()
        {
            yield return null;
            _input.MoveTextEnd(false);
        }

        /// <summary>
        /// Local notices go on channel 2 with no sender and the current time; Add then copies them
        /// into General as well.
        /// </summary>
        private void Local(string text) { Add(new Line { ch = 2, text = text, t = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() }); Render(); }

        private void Add(Line l)
        {
            // Whispers land in the tab you're looking at (General when on System) and in General.
            int dest = l.ch == 4 ? -1 : Mathf.Clamp(l.ch, 0, 3);
            if (dest < 0)
            {
                // A whisper goes to the visible tab (General when System is shown) and also to
                // General, unless General is the visible tab.
                Push(_tab == 2 ? 0 : _tab, l);
                if (_tab != 0) Push(0, l);
            }
            else
            {
                Push(dest, l);
                // System lines without a sender are mirrored into General, so players see them
                // without opening the System tab.
                if (dest == 2 && string.IsNullOrEmpty(l.from)) Push(0, l);
            }
            _lastActivity = Time.unscaledTime; // new lines push idle fade back
            // Lines counts every added line and is never reduced by trimming or clearing.
            Lines += 1;
            if (IsCollapsed && !string.Equals(l.from, MyName, System.StringComparison.OrdinalIgnoreCase)) Unread++;
        }

        public int Lines { get; private set; }
        public string Visible => _log != null ? _log.text : "";

        private void Push(int tab, Line l)
        {
            var list = _lines[tab];
            if (list.Count > 0 && ReferenceEquals(list[^1], l)) return; // same line pushed twice
            list.Add(l);
            while (list.Count > 60) list.RemoveAt(0);
            // Adding to the visible tab never sets the unread dot.
            if (tab != _tab) _unread[tab] = true;
        }

        private void Show(int tab)
        {
            // Switching tabs clears that tab's unread flag before rendering.
            _tab = tab;
            _unread[tab] = false;
            Render();
        }

        private void Render()
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].Item1.color = UiStyle.Fill(i == _tab ? UiStyle.Kind.Primary : UiStyle.Kind.Normal);
                // Only the first three labels are rewritten, with a dot when unread; the guild tab
                // keeps its label, and only its colour changes below.
                if (i < 3) _tabs[i].Item2.text = L10n.T(TabNames[i]) + (_unread[i] && i != _tab ? " •" : "");
            }

            var sb = new StringBuilder();
            foreach (var l in _lines[_tab])
            {
                if (sb.Length > 0) sb.Append('\n');
                // Stored times are Unix seconds in UTC, shown as local HH:mm.
                string time = System.DateTimeOffset.FromUnixTimeSeconds(l.t).ToLocalTime().ToString("HH:mm");
                sb.Append("<color=#8A96A0>").Append(time).Append("</color> ");
                if (l.ch == 4)
                {
                    // A whisper counts as sent when it came from the local captain to someone
                    // else, so a whisper to oneself renders as "From".
                    bool sent = string.Equals(l.from, MyName, System.StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(l.to, MyName, System.StringComparison.OrdinalIgnoreCase);
                    var other = sent ? l.to : l.from;
                    sb.Append(sent ? "<color=#A8E6B4>" : "<color=#6DF58A><b>")
                      .Append(sent ? L10n.F("To {0}", Esc(other)) : L10n.F("From {0}", Esc(other)))
                      .Append(sent ? "</color><color=#A8E6B4>: " : "</b></color><color=#6DF58A>: ")
                      .Append(Esc(l.text)).Append("</color>");
                }
                else if (!string.IsNullOrEmpty(l.from) && Mentions(l.text, MyName))
                {
                    // Lines that mention the local captain get the sender's name colour and bold,
                    // highlighted message text.
                    sb.Append(l.admin ? "<color=#7FE0D0><b>" : "<color=#FFD98A><b>").Append(Esc(l.from))
                      .Append("</b></color>: <color=#FFE96A><b>").Append(Esc(l.text)).Append("</b></color>");
                }
                else if (string.IsNullOrEmpty(l.from)) sb.Append("<color=#9FE3EE>").Append(Esc(l.text)).Append("</color>"); // system
                else if (l.ch == 3)
                    sb.Append("<color=#B9A6FF><b>[").Append(Esc(l.to)).Append("] ").Append(Esc(l.from)).Append("</b></color>: ").Append(Esc(l.text));
                else
                    sb.Append(l.admin ? "<color=#7FE0D0><b>" : "<color=#FFD98A><b>").Append(Esc(l.from)).Append("</b></color>: ").Append(Esc(l.text));
            }
            // Guild membership is re-read on every render, so the notice and the dimmed tab follow
            // joins and leaves.
            bool inGuild = CaptainProfile.Local != null && !string.IsNullOrEmpty(CaptainProfile.Local.GuildId);
            if (_tab == 3 && !inGuild)
                sb.Append("<color=#8A96A0>").Append(L10n.T("Join a guild to use the guild chat (Guild window, G).")).Append("</color>");
            if (_tabs.Count > 3)
                _tabs[3].Item2.color = inGuild ? UiStyle.ButtonText : new Color(1, 1, 1, 0.35f);
            _log.text = sb.ToString();
            // Forces a layout pass so the content height is current before the scroll position is
            // set.
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = 0f; // 0 = newest at the bottom for the upward-growing block
        }

        /// <summary>
        /// Swaps angle brackets for look-alike characters so names and message text cannot add
        /// rich-text tags to the log.
        /// </summary>
        private static string Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("<", "‹").Replace(">", "›");

        // ---------- compact builders -----------------

        private Image Img(Transform parent, string name, Vector2 size)
        {
            // New images start with raycasts off; callers switch them on for anything that must
            // take clicks.
            var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(parent, false);
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        private static Text Label(Transform parent, string v, int size, Color c, TextAnchor a)
        {
            // Labels never take raycasts, so clicks pass through to the button or row beneath
            // them.
            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.font = UiFonts.Regular;
            t.fontSize = size; t.color = c; t.alignment = a; t.text = v;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// The outgoing JSON shape read by the chat service; JsonUtility serialises only public
        /// fields of serializable classes.
        /// </summary>
        [System.Serializable] private sealed class SendMsg { public int ch; public string text; }
        /// <summary>
        /// Incoming lines arrive wrapped in an object because JsonUtility cannot parse a bare
        /// top-level array.
        /// </summary>
        [System.Serializable] private sealed class Batch { public Line[] lines; }
    }
}
