/*
 * Client-side admin console for a networked game built on Unity Netcode. One persistent instance
 * is created after the first scene loads. Each frame it watches the connection and asks the local
 * captain profile for a snapshot that carries the admin flag. It builds its canvas only once that
 * flag is set and a local ship exists. While the window is open it sends a "state" request every
 * two seconds as the named message "sf3d.admin.req". Replies arrive on "sf3d.admin.rep" and either
 * replace the whole snapshot and redraw the list, or carry a one-line command result for the
 * status line. Destructive buttons need a second tap within three seconds, and a command-line
 * probe mode drives the same methods end to end, writes a JSON verdict and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>An operator&apos;s window into the running world: how the server
    /// process is doing (uptime, frame rate, CPU, memory), every map with its
    /// captains and NPC ships, every live NPC ship, the events and the calendar —
    /// and what the operator can do about it. There is no separate admin server;
    /// every command goes over the existing connection and is obeyed by the server
    /// process itself, checked there again so nobody forges one.</summary>
    public sealed class AdminPanel : MonoBehaviour
    {
        /// <summary>
        /// The single panel created by Boot; OpenFromMenu reaches the panel through it, and Boot
        /// returns early once it is set, so a second panel is never made.
        /// </summary>
        static AdminPanel _instance;
        /// <summary>
        /// Built lazily by Build and null until then; Update and OpenFromMenu use null here as the
        /// test for "not built yet".
        /// </summary>
        UnityEngine.Canvas _canvas;
        RectTransform _window;
        /// <summary>
        /// Content of the scroll view; Render destroys all of its children and refills it from the
        /// current snapshot on every call.
        /// </summary>
        RectTransform _list;
        RectTransform _buttonRt;
        /// <summary>
        /// Status line under the list; OnReply writes the first line of each command result here,
        /// green when the server reports success and red otherwise.
        /// </summary>
        Text _status;
        Text _title;
        InputField _announce;
        InputField _calDate;
        InputField _calName;
        /// <summary>
        /// The three bottom rows share one position; Render activates only the row that belongs to
        /// the current tab, so they never overlap on screen.
        /// </summary>
        GameObject _spawnRow;
        GameObject _announceRow;
        GameObject _calendarRow;
        /// <summary>
        /// Captions inside the three cycle buttons of the spawn row; Render rewrites them on the
        /// maps tab from the current type index, map and count.
        /// </summary>
        Text _spawnType;
        Text _spawnMap;
        Text _spawnCount;

        /// <summary>
        /// Latest full snapshot from the server; OnReply replaces it whole, and Update clears it to
        /// null when the connection is lost.
        /// </summary>
        OpsSnapshot _state;
        /// <summary>
        /// Countdown in unscaled seconds to the next "state" request. Toggle sets it to 0 so
        /// opening asks at once, and Command sets it to 0.6 so a command's effect shows within a
        /// second.
        /// </summary>
        float _poll;
        /// <summary>
        /// Deadline and key of the button currently waiting for its second tap; Confirm sets both
        /// and Update clears the key once the deadline passes.
        /// </summary>
        float _confirmUntil;
        string _confirmKey;
        /// <summary>
        /// Incremented before each request, so every request sent in a session carries a different
        /// number.
        /// </summary>
        int _rid;
        /// <summary>
        /// Whether the reply handler is registered with the current messaging manager; reset on
        /// disconnect so the next connection registers again.
        /// </summary>
        bool _registered;
        bool _open;
        /// <summary>
        /// One of "overview", "maps", "events" or "calendar"; Render treats any value other than
        /// the first three as the events tab.
        /// </summary>
        string _tab = "overview";

        /// <summary>
        /// Grows by one per tap and is reduced modulo the current number of types wherever it is
        /// used, so it stays valid when that list changes length: with 3 types, index 7 picks 7 % 3
        /// = 1.
        /// </summary>
        int _typeIdx;
        int _countIdx;
        /// <summary>
        /// Map code selected on the maps tab; empty until Render picks the first map of the
        /// snapshot.
        /// </summary>
        string _mapFilter = "";
        static readonly int[] Counts = { 1, 2, 5 };

        /// <summary>
        /// Earliest unscaled time for the next profile snapshot request, so requests are spaced
        /// eight seconds apart until one arrives.
        /// </summary>
        float _askAt;
        /// <summary>
        /// Output directory, set only in probe mode; the three fields that follow record the last
        /// command reply, whether it succeeded, and whether any full snapshot has arrived.
        /// </summary>
        string _testDir;
        string _lastText;
        bool _lastOk;
        bool _gotState;

        static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.86f, 0.50f);
        static readonly UnityEngine.Color Cream = new UnityEngine.Color(0.95f, 0.91f, 0.82f);
        static readonly UnityEngine.Color Muted = new UnityEngine.Color(0.70f, 0.68f, 0.62f);
        static readonly UnityEngine.Color Good = new UnityEngine.Color(0.55f, 0.90f, 0.50f);
        static readonly UnityEngine.Color Bad = new UnityEngine.Color(1.00f, 0.50f, 0.42f);
        /// <summary>
        /// Runs once after the first scene loads. It does nothing in batch mode, which has no
        /// screen, and nothing if a panel already exists; DontDestroyOnLoad keeps the panel across
        /// scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Application.isBatchMode || _instance != null)
            {
                return;
            }
            GameObject go = new GameObject("AdminPanel");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AdminPanel>();
        }

        /// <summary>Whether the captain at the wheel holds the admin flag. The
        /// flag arrives in every persistent profile from every server since this
        /// version, and the server refuses every command from an account without
        /// it, so a false answer from an old server means &quot;not admin&quot;
        /// and the panel simply never opens.</summary>
        public static bool IAmAdmin()
        {
            // Needs both a local profile and a cached snapshot. Update clears the cached snapshot
            // on disconnect, so the answer stays false until a fresh snapshot arrives on the new
            // connection.
            return CaptainProfile.Local != null && _lastProfile != null && _lastProfile.isAdmin;
        }

        /// <summary>
        /// Last profile snapshot seen, filled by the handler OnEnable subscribes; static, so it is
        /// shared with the static IAmAdmin.
        /// </summary>
        static ProfileData _lastProfile;

        /// <summary>Opened from the captain&apos;s menu. The key still works — F12.</summary>
        public static void OpenFromMenu()
        {
            // Builds the canvas if needed and forces it visible, and opens the window only when it
            // is closed, so calling this twice never closes it. Update still hides the canvas on
            // its next run if there is no local ship.
            if (_instance == null || !IAmAdmin())
            {
                return;
            }
            if (_instance._canvas == null)
            {
                _instance.Build();
            }
            _instance._canvas.gameObject.SetActive(true);
            if (!_instance._open)
            {
                _instance.Toggle();
            }
        }

        void OnEnable()
        {
            // Caches every profile snapshot the local profile announces; IAmAdmin reads the admin
            // flag from this copy.
            CaptainProfile.SnapshotReceived += p => _lastProfile = p;
        }

        /// <summary>
        /// Does work only when the arguments include "--admin-panel-test" followed by a directory;
        /// otherwise it ends at once. It waits up to 90 real seconds for a local ship and then six
        /// more before checking.
        /// </summary>
        IEnumerator Start()
        {
            string[] argv = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(argv, "--admin-panel-test");
            if (at < 0 || at + 1 >= argv.Length)
            {
                yield break;
            }
            _testDir = argv[at + 1];
            Directory.CreateDirectory(_testDir);
            float start = Time.realtimeSinceStartup;
            while (MapRuntime.LocalShip() == null && Time.realtimeSinceStartup - start < 90f)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(6f);
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            bool admin = IAmAdmin();
            log.Append($"admin flag {admin}; ");
            // Non-admin run: sends a spawn command straight through Send, bypassing the UI, and
            // passes only if the server answers exactly "Admins only." and the canvas was never
            // shown.
            if (!admin)
            {
                _lastText = null;
                Send("cmd", "npc spawn reef_raider 1-1 1");
                float forged = 0;
                // Each wait loop like this polls once per frame for up to 8 seconds of unscaled
                // time, until OnReply stores a reply text.
                while (forged < 8f && _lastText == null)
                {
                    yield return null;
                    forged += Time.unscaledDeltaTime;
                }
                bool refused = _lastText == "Admins only.";
                log.Append($"forged command answer: '{_lastText}' (refused {refused}); button shown {_canvas != null && _canvas.gameObject.activeSelf}");
                Finish(refused && (_canvas == null || !_canvas.gameObject.activeSelf), log.ToString());
                yield break;
            }
            // Admin run: waits for Update to build the canvas before opening it, because Toggle
            // needs the window to exist.
            while (_canvas == null)
            {
                yield return null;
            }
            Toggle();
            float seen = 0;
            while (seen < 8f && !_gotState)
            {
                yield return null;
                seen += Time.unscaledDeltaTime;
            }
            log.Append($"state {_gotState}; ");
            yield return Shot("overview");
            // Switches tab the way the tab buttons do. Render also selects the first map into
            // _mapFilter when it is empty, so the spawn that follows targets that map.
            _tab = "maps";
            Render();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("maps");
            // Counts live ships on the selected map; -1 stands for "no snapshot".
            int before = _state?.npcs?.Count(n => n.map == _mapFilter && !n.sunk) ?? -1;
            _lastText = null;
            // Spawns one ship of the first roster or rare type. Command shortens the poll to 0.6
            // s, and the 3-second pause below lets a fresh snapshot arrive before the recount,
            // which must equal the first count plus one.
            Command($"npc spawn {Types().FirstOrDefault()} {_mapFilter} 1");
            float waited = 0;
            while (waited < 8f && _lastText == null)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            bool spawnOk = _lastOk;
            log.Append($"spawn: '{_lastText}' ok {_lastOk}; ");
            yield return new WaitForSecondsRealtime(3f);
            int after = _state?.npcs?.Count(n => n.map == _mapFilter && !n.sunk) ?? -1;
            log.Append($"{_mapFilter} NPCs {before} -> {after}; ");
            // Takes a ship of kind "admin" on the selected map as the one just spawned, and
            // removes it by id through the despawn command.
            OpsNpc made = _state?.npcs?.FirstOrDefault(n => n.kind == "admin" && n.map == _mapFilter);
            if (made != null)
            {
                _lastText = null;
                Command($"npc despawn {made.id}");
                waited = 0;
                while (waited < 8f && _lastText == null)
                {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
                log.Append($"remove: '{_lastText}'; ");
            }
            _lastText = null;
            // The restart command is expected to be refused with a reply containing "not
            // available"; the check fails if no reply comes within 8 seconds.
            Command("restart 30");
            waited = 0;
            while (waited < 8f && _lastText == null)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            bool restartRefused = _lastText != null && _lastText.Contains("not available");
            log.Append($"restart refused {restartRefused}; ");
            _tab = "events";
            Render();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("events");

            _tab = "calendar";
            Render();
            // A full yyyy-MM-dd date 200 days ahead is a one-time entry, so the check below also
            // requires the listed day to be enabled and not yearly.
            string key = System.DateTime.Now.AddDays(200).ToString("yyyy-MM-dd");
            int before2 = _state?.jolly?.days?.Length ?? -1;
            _calDate.text = key;
            _calName.text = "Panel Probe Day";
            _lastText = null;
            Command($"jolly add {key} Panel Probe Day");
            waited = 0;
            // Ends only when a reply has arrived and a snapshot lists the new key, or after 8
            // seconds.
            while (waited < 8f && (_lastText == null || !(_state?.jolly?.days?.Any(d => d.key == key) ?? false)))
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            bool added = _state?.jolly?.days != null && _state.jolly.days.Any(d => d.key == key && d.enabled && !d.yearly);
            log.Append($"calendar add '{_lastText}' -> listed {added}; ");
            Render();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("calendar");

            _lastText = null;
            Command($"jolly disable {key}");
            waited = 0;
            // The disable and remove waits watch the snapshot itself rather than the reply text,
            // because only a new snapshot shows the change.
            while (waited < 8f)
            {
                if (_state?.jolly?.days != null && _state.jolly.days.Any(d => d.key == key && !d.enabled))
                {
                    break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            bool switchedOff = _state?.jolly?.days != null && _state.jolly.days.Any(d => d.key == key && !d.enabled);
            _lastText = null;
            Command($"jolly remove {key}");
            waited = 0;
            while (waited < 8f)
            {
                if (_state?.jolly?.days != null && !_state.jolly.days.Any(d => d.key == key))
                {
                    break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            // Removal also requires the number of dates to be back to the count taken before the
            // add.
            bool removed = _state?.jolly?.days != null && !_state.jolly.days.Any(d => d.key == key) && _state.jolly.days.Length == before2;

            // A malformed date; the server is expected to answer with a reply that starts with
            // "usage".
            const string badKey = "13-45 Bad Date";
            _lastText = null;
            Command($"jolly add {badKey}");
            waited = 0;
            while (waited < 8f && _lastText == null)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            bool refusedBad = _lastText != null && _lastText.StartsWith("usage");
            log.Append($"switched off {switchedOff}, removed {removed} ({before2} dates), bad date refused {refusedBad}; ");

            // The run passes only if every step above held, including exactly one more live ship
            // on the map after the spawn.
            Finish(_gotState && spawnOk && restartRefused && after == before + 1 && added && switchedOff && removed && refusedBad, log.ToString());
        }

        IEnumerator Shot(string name)
        {
            // Waits for the end of the frame so the panel is fully drawn before the screen is
            // captured; the texture is destroyed after its PNG is written.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            // A UTC time prefix in HHmmss form keeps the shots of one run in time order within the
            // directory.
            File.WriteAllBytes(Path.Combine(_testDir, $"{DateTime.UtcNow:HHmmss}_admin_{name}.png"), tex.EncodeToPNG());
            Destroy(tex);
        }

        void Finish(bool ok, string log)
        {
            // Writes one JSON object by string formatting. Double quotes in the log become single
            // quotes so they cannot end the "log" string early. The application quits afterwards.
            File.WriteAllText(Path.Combine(_testDir, "admin_panel.json"), $"{{\"utc\":\"{DateTime.UtcNow:o}\",\"ok\":{(ok ? "true" : "false")},\"log\":\"{log.Replace("\"", "'")}\"}}");
            Debug.Log("[SeeFight3D] Admin panel probe: " + (ok ? "ok " : "FAILED ") + log);
            Application.Quit();
        }
        void Update()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Registers the reply handler once per connection, and only on a pure client, not on a
            // host or server.
            if (nm != null && nm.IsClient && !nm.IsServer && nm.CustomMessagingManager != null && !_registered)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler("sf3d.admin.rep", OnReply);
                _registered = true;
            }
            // With no connection it forgets the profile and the snapshot, closes the window and
            // hides the canvas, so a later connection must prove admin again before anything
            // shows.
            if (nm == null || !nm.IsConnectedClient)
            {
                _registered = false;
                _lastProfile = null;
                _state = null;
                if (_open)
                {
                    Toggle();
                }
                if (_canvas != null)
                {
                    _canvas.gameObject.SetActive(false);
                }
                return;
            }

            CaptainProfile profile = CaptainProfile.Local;
            // Asks for a profile snapshot every eight seconds until one has arrived.
            if (profile != null && _lastProfile == null && Time.unscaledTime > _askAt)
            {
                _askAt = Time.unscaledTime + 8f;
                profile.RequestSnapshot();
            }

            // The panel is built the first time this is true, and the whole canvas is hidden
            // whenever it is false.
            bool here = IAmAdmin() && MapRuntime.LocalShip() != null;
            if (_canvas == null && here)
            {
                Build();
            }
            if (_canvas == null)
            {
                return;
            }
            _canvas.gameObject.SetActive(here);
            if (!here)
            {
                return;
            }
            if (_buttonRt != null)
            {
                // The Admin button hides under mobile controls and while the captain's ledger dock
                // is open; while the panel itself is open, the dock state does not hide it.
                _buttonRt.gameObject.SetActive(!MobileControls.Active && (_open || CaptainsLedgerWindow.Instance == null || !CaptainsLedgerWindow.Instance.DockOpen));
            }

            Keyboard kb = Keyboard.current;
            // F12 toggles the window either way; Escape only closes it.
            if (kb != null && kb.f12Key.wasPressedThisFrame)
            {
                Toggle();
            }
            if (_open && kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                Toggle();
            }
            if (!_open)
            {
                return;
            }

            // Polling runs only while the window is open, one "state" request every two seconds.
            _poll -= Time.unscaledDeltaTime;
            if (_poll <= 0f)
            {
                _poll = 2f;
                Send("state", null);
            }
            // Once the three-second window passes, the armed key is dropped and the list is
            // redrawn so the "Sure?" caption goes back to its normal label.
            if (_confirmKey != null && Time.unscaledTime > _confirmUntil)
            {
                _confirmKey = null;
                Render();
            }
        }
        void Toggle()
        {
            // Uses _window without a check, so Build must have run first; every caller reaches
            // this only after the canvas exists.
            _open = !_open;
            _window.gameObject.SetActive(_open);
            if (_open)
            {
                _poll = 0f;
                SetStatus("Loading…", Muted);
            }
        }

        /// <summary>
        /// Wraps op and line in a JSON request and sends it to client id 0, the server, reliable
        /// and in order. It quietly does nothing when there is no connection or messaging manager.
        /// </summary>
        void Send(string op, string line)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsConnectedClient || nm.CustomMessagingManager == null)
            {
                return;
            }
            AdminRequest req = new AdminRequest { rid = ++_rid, op = op, line = line };
            string json = JsonUtility.ToJson(req);
            // Capacity allows two bytes per character, because the string is written without the
            // one-byte-per-character option, plus 16 bytes for the length header: a 40-character
            // request gets 96 bytes. The Temp allocation is released in finally even if the send
            // throws.
            FastBufferWriter writer = new FastBufferWriter(json.Length * 2 + 16, Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteValueSafe(json, false);
                nm.CustomMessagingManager.SendNamedMessage("sf3d.admin.req", 0UL, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
        void Command(string line)
        {
            // Shows an ellipsis until the reply replaces it, then shortens the poll so the change
            // appears in the list soon.
            SetStatus("…", Muted);
            Send("cmd", line);
            _poll = 0.6f;
        }

        void OnReply(ulong from, FastBufferReader reader)
        {
            AdminReply rep;
            try
            {
                // An unreadable payload is logged as a warning and dropped, leaving the current
                // snapshot and status untouched.
                reader.ReadValueSafe(out string json, false);
                rep = JsonUtility.FromJson<AdminReply>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SeeFight3D] admin reply unreadable: " + e.Message);
                return;
            }
            if (rep == null)
            {
                return;
            }
            // JsonUtility fills nested class fields with empty objects rather than null, so a
            // text-only reply still carries a state object; a non-empty utc and a server block
            // mark a real snapshot. A state reply returns here, so its text is not shown.
            if (rep.state != null && !string.IsNullOrEmpty(rep.state.utc) && rep.state.server != null)
            {
                _state = rep.state;
                _gotState = true;
                // Clears the status only if it still shows the loading text, so a command result
                // already on screen stays visible.
                if (_status != null && _status.text == "Loading…") SetStatus("", Muted);
                Render();
                return;
            }
            if (!string.IsNullOrEmpty(rep.text))
            {
                // Only the first line of a multi-line result is kept, both for the status line and
                // for the probe checks.
                _lastText = rep.text.Split('\n')[0];
                _lastOk = rep.ok;
                if (_status != null)
                {
                    SetStatus(_lastText, rep.ok ? Good : Bad);
                }
            }
        }

        Font F { get { return ZoneBanner.HeadingFont(); } }

        /// <summary>
        /// Builds the whole panel once: a screen-space overlay canvas sorted at 250 and scaled from
        /// a 1920 by 1080 reference, the Admin button, the window, tabs, scroll list, the three
        /// bottom rows and the status line.
        /// </summary>
        void Build()
        {
            GameObject go = new GameObject("AdminCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            _canvas = go.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 250;
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            Button btn = Button(go.transform, "Admin", new Vector2(170, 56), () => Toggle(), 22);
            _buttonRt = (RectTransform)btn.transform;
            _buttonRt.anchorMin = _buttonRt.anchorMax = new Vector2(1f, 1f);
            // The button sits nearer the right edge under mobile controls: 330 instead of 420
            // units in from the corner.
            _buttonRt.anchoredPosition = new Vector2(MobileControls.Active ? -330f : -420f, -110f);

            Sprite w = HudArt.Get("menu_window", 40f);
            // Uses the window sprite in white when it exists, and a nearly opaque dark brown fill
            // when it does not.
            Image win = HudArt.Img(go.transform, "AdminWindow", w, w != null ? UnityEngine.Color.white : new UnityEngine.Color(0.14f, 0.09f, 0.05f, 0.97f), new Vector2(1180f, 800f));
            UiStyle.Window(win, 22f);
            win.raycastTarget = true;
            _window = win.rectTransform;
            _title = Label(_window, "Admin · Harbour Watch", 34, Gold, new Vector2(0f, 350f), new Vector2(900f, 50f), TextAnchor.MiddleCenter);
            Button close = Button(_window, "Close", new Vector2(150f, 52f), () => Toggle(), 20);
            ((RectTransform)close.transform).anchoredPosition = new Vector2(500f, 350f);

            // Tabs are placed 260 units apart from -390, at -390, -130, 130 and 390; choosing a
            // tab also disarms any pending confirmation.
            float x = -390f;
            (string id, string label)[] tabs = { ("overview", "Overview"), ("maps", "Maps & NPCs"), ("events", "Events"), ("calendar", "Calendar") };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copied into a loop-local variable so each tab's lambda captures its own id
                // rather than the shared loop variable.
                string id = tabs[i].id;
                Button b = Button(_window, tabs[i].label, new Vector2(240, 54), () => { _tab = id; _confirmKey = null; Render(); }, 22);
                ((RectTransform)b.transform).anchoredPosition = new Vector2(x, 285f);
                x += 260f;
            }

            // Masked scroll view: the list is anchored to the top and its content size fitter
            // grows it to the height of its rows, so longer lists scroll vertically.
            RectTransform view = new GameObject("View", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect)).GetComponent<RectTransform>();
            view.SetParent(_window, false);
            view.sizeDelta = new Vector2(1080, 470);
            view.anchoredPosition = new Vector2(0f, 10f);
            view.GetComponent<Image>().color = new UnityEngine.Color(0f, 0f, 0f, 0.35f);
            view.GetComponent<Mask>().showMaskGraphic = true;
            _list = new GameObject("List", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            _list.SetParent(view, false);
            _list.anchorMin = new Vector2(0f, 1f);
            _list.anchorMax = new Vector2(1f, 1f);
            _list.pivot = new Vector2(0.5f, 1f);
            _list.offsetMin = _list.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = _list.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(14, 14, 10, 10);
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            _list.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect sr = view.GetComponent<ScrollRect>();
            sr.content = _list;
            sr.horizontal = false;
            sr.scrollSensitivity = 30f;

            _spawnRow = new GameObject("SpawnRow", typeof(RectTransform)).gameObject;
            RectTransform spawnRt = (RectTransform)_spawnRow.transform;
            spawnRt.SetParent(_window, false);
            spawnRt.anchoredPosition = new Vector2(0f, -268f);
            // Type and count advance by one per tap. Map moves to the next code and wraps; an
            // unknown or empty filter gives IndexOf -1 and so lands on the first map. With maps A,
            // B, C: C goes to (2 + 1) % 3 = 0, which is A.
            _spawnType = CycleButton(spawnRt, new Vector2(-330f, 0f), 300f, () => { _typeIdx++; Render(); });
            _spawnMap = CycleButton(spawnRt, new Vector2(-40f, 0f), 220f, () =>
            {
                string[] maps = Maps();
                if (maps.Length != 0) _mapFilter = maps[(Array.IndexOf(maps, _mapFilter) + 1) % maps.Length];
                Render();
            });
            _spawnCount = CycleButton(spawnRt, new Vector2(160f, 0f), 150f, () => { _countIdx = (_countIdx + 1) % Counts.Length; Render(); });
            // Does nothing while no roster or rare type is known or no map is selected; otherwise
            // it sends the type, map and count shown on the cycle buttons.
            Button go2 = Button(spawnRt, "Spawn", new Vector2(180, 54), () =>
            {
                string[] types = Types();
                if (types.Length == 0 || string.IsNullOrEmpty(_mapFilter))
                {
                    return;
                }
                Command($"npc spawn {types[_typeIdx % types.Length]} {_mapFilter} {Counts[_countIdx]}");
            }, 22);
            ((RectTransform)go2.transform).anchoredPosition = new Vector2(330f, 0f);

            _announceRow = new GameObject("AnnounceRow", typeof(RectTransform)).gameObject;
            RectTransform anRt = (RectTransform)_announceRow.transform;
            anRt.SetParent(_window, false);
            anRt.anchoredPosition = new Vector2(0f, -268f);
            _announce = Input(anRt, new Vector2(-110f, 0f), new Vector2(760f, 54f), "Announcement to every captain…");
            Button send = Button(anRt, "Announce", new Vector2(220, 54), () =>
            {
                // Trimmed text is sent and the field cleared; blank input sends nothing.
                string t = _announce.text.Trim();
                if (t.Length == 0) return;
                Command("announce " + t);
                _announce.text = "";
            }, 22);
            ((RectTransform)send.transform).anchoredPosition = new Vector2(400f, 0f);

            _calendarRow = new GameObject("CalendarRow", typeof(RectTransform)).gameObject;
            RectTransform calRt = (RectTransform)_calendarRow.transform;
            calRt.SetParent(_window, false);
            calRt.anchoredPosition = new Vector2(0f, -268f);
            _calDate = Input(calRt, new Vector2(-400f, 0f), new Vector2(260f, 54f), "MM-DD or YYYY-MM-DD");
            _calName = Input(calRt, new Vector2(10f, 0f), new Vector2(520f, 54f), "Occasion (e.g. Independence Day, USA)");
            Button addCal = Button(calRt, "Add date", new Vector2(200f, 54f), () =>
            {
                // Both fields must be non-empty; the date text goes to the server as typed, and
                // the server decides whether it is valid.
                string d = _calDate.text.Trim();
                string n = _calName.text.Trim();
                if (d.Length == 0 || n.Length == 0)
                {
                    SetStatus("Enter a date and an occasion.", Bad);
                    return;
                }
                Command($"jolly add {d} {n}");
                _calDate.text = "";
                _calName.text = "";
            }, 22);
            ((RectTransform)addCal.transform).anchoredPosition = new Vector2(400f, 0f);

            _status = Label(_window, "", 22, Muted, new Vector2(0f, -330f), new Vector2(1080, 34), TextAnchor.MiddleCenter);
            // The window starts hidden; Toggle shows it.
            _window.gameObject.SetActive(false);

            // Without an EventSystem the buttons would get no clicks, so one is created with the
            // Input System UI module when the scene has none.
            if (EventSystem.current == null)
            {
                new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)).transform.SetParent(transform, false);
            }
            Render();
        }

        string[] Maps()
        {
            // Map codes in snapshot order; empty when there is no snapshot or no map list.
            return _state?.maps?.Select(m => m.code).ToArray() ?? System.Array.Empty<string>();
        }
        string[] Types()
        {
            // Spawnable types come from live ships of kind "roster" or "rare", de-duplicated and
            // sorted, so a type is offered only while at least one such ship appears in the
            // snapshot.
            return _state?.npcs?.Where(n => n.kind == "roster" || n.kind == "rare").Select(n => n.type).Distinct().OrderBy(x => x).ToArray() ?? System.Array.Empty<string>();
        }

        void Render()
        {
            // A null list means Build has not run; the row objects used below exist only after
            // Build.
            if (_list == null)
            {
                return;
            }
            foreach (Transform c in _list)
            {
                Destroy(c.gameObject);
            }
            _spawnRow.SetActive(_tab == "maps");
            _announceRow.SetActive(_tab == "events");
            _calendarRow.SetActive(_tab == "calendar");

            // Without a snapshot every tab shows a single waiting row.
            if (_state == null || _state.server == null)
            {
                Row("Waiting for the server…", Muted);
                return;
            }
            OpsHealth s = _state.server;

            if (_tab == "overview")
            {
                Row($"{s.map} · port {s.port} · v{s.version}", Gold, 24);
                Row($"Up {Fmt(s.uptime)} · {s.fps:0} fps · frame {s.frameMsAvg:0.0} ms avg / {s.frameMsMax:0.0} worst · {s.stalls} stalls", Cream);
                Row($"CPU {s.cpu:0} % of a core · RAM {s.ramMb:0} MB · {s.clients} connections · {s.npcs} NPC ships · {s.errors} errors", Cream);
                Row($"Captains at sea ({_state.players?.Length ?? 0})", Gold, 24);
                foreach (OpsPlayer p in (_state.players ?? System.Array.Empty<OpsPlayer>()).OrderBy(p => p.map).ThenBy(p => p.name))
                {
                    // Hull percent shows 0 when maxHp is zero, avoiding a division by zero; a
                    // negative ping is shown as a dash.
                    Row($"{p.name}  ·  {p.uid}  ·  lv {p.level}  ·  {p.map}  ·  hull {(p.maxHp > 0 ? p.hp / p.maxHp * 100 : 0):0} %  ·  {(p.ping >= 0 ? p.ping.ToString("0") + " ms" : "–")}  ·  {p.status}", Cream);
                }
                if (_state.validation != null && _state.validation.Length != 0)
                {
                    Row("Map check", Gold, 24);
                    foreach (string v in _state.validation)
                    {
                        // Validation lines that start with "error" are shown in red, the rest
                        // muted.
                        Row(v, v.StartsWith("error") ? Bad : Muted, 18);
                    }
                }
                return;
            }

            if (_tab == "maps")
            {
                string[] maps = Maps();
                // Selects the first map when none is chosen yet, so the spawn row and ship list
                // always have a target once maps are known.
                if (string.IsNullOrEmpty(_mapFilter) && maps.Length != 0)
                {
                    _mapFilter = maps[0];
                }
                foreach (OpsMap m in _state.maps ?? Array.Empty<OpsMap>())
                {
                    Row($"{m.code} {m.name}{(m.code == _mapFilter ? "   ◄" : "")}   captains {m.players} · NPC ships {m.npcs} · rare/boss {m.bosses} · event {m.eventNpcs} · glitters {m.glitters}", m.code == _mapFilter ? Gold : Cream, 20);
                }
                Row($"NPC ships in {_mapFilter} (tap the map button below to change)", Gold, 22);
                // Lists at most 80 live ships of the selected map, by kind and then name; each
                // Remove button has its own confirmation key built from the ship id.
                foreach (OpsNpc n in (_state.npcs ?? Array.Empty<OpsNpc>()).Where(n => n.map == _mapFilter && !n.sunk).OrderBy(n => n.kind).ThenBy(n => n.name).Take(80))
                {
                    string key = "rm" + n.id;
                    RowWithButton($"#{n.id}  {n.name}  ·  {n.kind}  ·  hull {(n.maxHp > 0 ? n.hp / n.maxHp * 100 : 0):0} %  ·  {n.x:0}, {n.z:0}",
                        _confirmKey == key ? "Sure?" : "Remove", () => Confirm(key, $"npc despawn {n.id}"));
                }
                string[] types = Types();
                // The caption shows the same type the Spawn button would send, using the same
                // modulo on the type index.
                _spawnType.text = types.Length != 0 ? types[_typeIdx % types.Length] : "–";
                _spawnMap.text = string.IsNullOrEmpty(_mapFilter) ? "–" : _mapFilter;
                _spawnCount.text = "× " + Counts[_countIdx];
                return;
            }

            if (_tab == "calendar")
            {
                OpsJolly jolly = _state.jolly;
                // No calendar data in the snapshot shows a single explanatory row instead of the
                // list.
                if (jolly == null || jolly.days == null)
                {
                    Row("Jolly Roger Day is not running on this server.", Muted);
                    return;
                }
                Row($"Jolly Roger Day calendar · {jolly.days.Length} dates · server time {jolly.serverTime}", Gold, 24);
                Row("Each date runs 00:00–23:59 server time. MM-DD repeats every year; YYYY-MM-DD runs once.", Muted, 18);
                // An empty next date shows "No date ahead in the next year"; otherwise 0 days
                // reads "today", 1 reads "tomorrow", and 12 reads "in 12 days". Defaults needs a
                // second tap.
                RowWithButton(jolly.next.Length > 0
                        ? "Next: " + jolly.next + " (" + (jolly.nextInDays == 0 ? "today" : jolly.nextInDays == 1 ? "tomorrow" : $"in {jolly.nextInDays} days") + ")"
                        : "No date ahead in the next year",
                    _confirmKey == "caldef" ? "Sure?" : "Defaults",
                    () => Confirm("caldef", "jolly defaults"));
                foreach (OpsJollyDay d in jolly.days)
                {
                    // Countries are appended only when present; disabled dates get an OFF marker
                    // and a muted colour.
                    string row = $"{d.key}   {d.occasion}{(d.countries.Length > 0 ? "  ·  " + d.countries : "")}  ·  {(d.yearly ? "every year" : "once")}{(d.enabled ? "" : "  ·  OFF")}";
                    string rk = "calrm" + d.key;
                    // Switching a date on or off is sent at once; removing it needs a second tap
                    // on the key "calrm" plus the date.
                    RowWithTwoButtons(row, d.enabled ? Cream : Muted,
                        d.enabled ? "Switch off" : "Switch on", () => Command($"jolly {(d.enabled ? "disable" : "enable")} {d.key}"),
                        _confirmKey == rk ? "Sure?" : "Remove", () => Confirm(rk, $"jolly remove {d.key}"));
                }
                return;
            }

            // events
            OpsJolly j = _state.jolly;
            // The Jolly Roger block appears only when the snapshot has it; the event definitions
            // below are listed either way.
            if (j != null)
            {
                Row($"Jolly Roger Day", Gold, 24);
                Row(j.running ? "Running · " + j.occasion + " · " + j.mode : "Off · " + j.mode + (j.next.Length > 0 ? " · next " + j.next : ""), j.running ? Good : Cream, 20);
                foreach (string ship in j.ships ?? System.Array.Empty<string>())
                {
                    Row("   " + ship, Cream, 18);
                }
                foreach (string ship in j.nextShips ?? System.Array.Empty<string>())
                {
                    Row("   next " + ship, Muted, 18);
                }
                if (j.running)
                {
                    Row($"   {j.wrecks} shipwrecks afloat", Muted, 18);
                }
                if (!j.running)
                {
                    // Starting and stopping the day each need a second tap; sending the ships out
                    // goes at once.
                    RowWithButton("Start the day now (until midnight server time)", _confirmKey == "jon" ? "Sure?" : "Start now", () => Confirm("jon", "jolly on"));
                }
                else
                {
                    RowWithButton("Send Freedom and Freedom II out now (those not afloat)", "Ships now", () => Command("jolly spawn"));
                    RowWithButton("Stop the day for today", _confirmKey == "joff" ? "Sure?" : "Stop", () => Confirm("joff", "jolly off"));
                }
                // The hand-back button appears whenever the mode is anything other than
                // "calendar".
                if (j.mode != "calendar")
                {
                    RowWithButton("Hand back to the calendar", "Calendar", () => Command("jolly auto"));
                }
            }

            OpsEvent[] running = _state.events ?? Array.Empty<OpsEvent>();
            foreach (OpsEventDef d in _state.definitions ?? Array.Empty<OpsEventDef>())
            {
                // A definition counts as running only if an instance of it is Starting, Active or
                // Ending; any other state falls back to the enabled or disabled line with its next
                // start time.
                OpsEvent e = running.FirstOrDefault(ev => ev.eventId == d.id && (ev.state == "Starting" || ev.state == "Active" || ev.state == "Ending"));
                string title = e != null ? $"{d.name}  ·  {e.state}  ·  wave {e.wave}  ·  sunk {e.sunk}/{e.total}  ·  {Fmt(e.secondsLeft)} left" : $"{d.name}  ·  {(d.enabled ? "enabled" : "disabled")}  ·  next in {Fmt(d.nextIn)}";
                if (e != null)
                {
                    RowWithButton(title, _confirmKey == "stop" + d.id ? "Sure?" : "Stop", () => Confirm("stop" + d.id, "stop " + d.id));
                }
                else
                {
                    RowWithButton(title, "Start now", () => Command("start " + d.id + " now"));
                }
            }
            Row("Recent activity", Gold, 22);
            // Shows the last 12 feed entries in reverse order, the last entry of the array first.
            foreach (OpsFeed f in (_state.feed ?? Array.Empty<OpsFeed>()).Reverse().Take(12))
            {
                Row($"{f.utc}  {f.text}", Muted, 18);
            }
        }

        /// <summary>
        /// First tap arms the key for three seconds and redraws so the button reads "Sure?"; a
        /// second tap on the same key in time sends the line. Armed at t = 10, a tap at 11.5 sends,
        /// while at 14 Update has already cleared it and the tap arms again. Tapping another button
        /// arms that one instead.
        /// </summary>
        void Confirm(string key, string line)
        {
            if (_confirmKey == key && Time.unscaledTime <= _confirmUntil)
            {
                _confirmKey = null;
                Command(line);
                return;
            }
            _confirmKey = key;
            _confirmUntil = Time.unscaledTime + 3f;
            Render();
        }

        /// <summary>
        /// 5400 s gives "1.5 h", 180 s gives "3 min", 45 s gives "45 s", and negative values show
        /// "0 s".
        /// </summary>
        static string Fmt(float s)
        {
            return s >= 3600 ? $"{s / 3600f:0.0} h" : s >= 60 ? $"{s / 60f:0} min" : $"{Mathf.Max(0f, s):0} s";
        }

        void SetStatus(string t, UnityEngine.Color c)
        {
            if (_status != null)
            {
                _status.text = t;
                _status.color = c;
            }
        }

        /// <summary>
        /// Localizes the text before creating it, wraps it horizontally and cuts off lines that do
        /// not fit the box height.
        /// </summary>
        Text Label(Transform parent, string s, int size, UnityEngine.Color c, Vector2 pos, Vector2 box, TextAnchor a)
        {
            s = L10n.T(s);
            Text t = ZoneBanner.MakeText(parent, s, F, size, c, pos);
            t.rectTransform.sizeDelta = box;
            t.alignment = a;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }
        /// <summary>
        /// Row height is the font size plus 14, so a size-20 row is 34 units tall. Text overflows
        /// horizontally instead of wrapping, so a long line runs past the row rather than growing
        /// it.
        /// </summary>
        void Row(string s, UnityEngine.Color c, int size = 20)
        {
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_list, false);
            go.GetComponent<LayoutElement>().preferredHeight = size + 14;
            Text t = Label(go.transform, s, size, c, Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
        }
        /// <summary>
        /// The text stops 200 units from the right edge, clearing the 180-unit button centred 95
        /// units in from that edge.
        /// </summary>
        void RowWithButton(string s, string label, Action onTap)
        {
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_list, false);
            go.GetComponent<LayoutElement>().preferredHeight = 56;
            Text t = Label(go.transform, s, 20, Cream, Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = Vector2.zero;
            t.rectTransform.offsetMax = new Vector2(-200, 0);
            Button b = Button(go.transform, label, new Vector2(180, 48), onTap, 20);
            RectTransform brt = (RectTransform)b.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(1, 0.5f);
            brt.anchoredPosition = new Vector2(-95, 0);
        }
        /// <summary>
        /// Buttons are centred 285 and 95 units in from the right edge; the text stops 390 units
        /// short, leaving room for both.
        /// </summary>
        void RowWithTwoButtons(string s, UnityEngine.Color c, string label1, Action tap1, string label2, Action tap2)
        {
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_list, false);
            go.GetComponent<LayoutElement>().preferredHeight = 56;
            Text t = Label(go.transform, s, 20, c, Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = Vector2.zero;
            t.rectTransform.offsetMax = new Vector2(-390, 0);
            Button a = Button(go.transform, label1, new Vector2(180, 48), tap1, 20);
            RectTransform r1 = (RectTransform)a.transform;
            r1.anchorMin = r1.anchorMax = new Vector2(1, 0.5f);
            r1.anchoredPosition = new Vector2(-285, 0);
            Button b = Button(go.transform, label2, new Vector2(180, 48), tap2, 20);
            RectTransform r2 = (RectTransform)b.transform;
            r2.anchorMin = r2.anchorMax = new Vector2(1, 0.5f);
            r2.anchoredPosition = new Vector2(-95, 0);
        }

        /// <summary>
        /// The label is localized first and then used both as the object's name and as its caption;
        /// the listener wraps onTap so it runs on each click.
        /// </summary>
        Button Button(Transform parent, string label, Vector2 size, Action onTap, int font)
        {
            label = L10n.T(label);
            Image im = HudArt.Img(parent, label, null, UnityEngine.Color.white, size);
            im.raycastTarget = true;
            Text t = ZoneBanner.MakeText(im.transform, label, F, font, Gold, Vector2.zero);
            t.rectTransform.sizeDelta = size;
            t.raycastTarget = false;
            Button b = im.gameObject.AddComponent<Button>();
            UiStyle.Button(im, UiStyle.Kind.Normal, 12f);
            b.onClick.AddListener(() => onTap());
            return b;
        }
        Text CycleButton(RectTransform parent, Vector2 pos, float w, Action onTap)
        {
            // Starts with an empty caption and returns the caption's Text so Render can rewrite it
            // as the selection changes.
            Button b = Button(parent, "", new Vector2(w, 54), onTap, 20);
            ((RectTransform)b.transform).anchoredPosition = pos;
            return b.GetComponentInChildren<Text>();
        }
        InputField Input(RectTransform parent, Vector2 pos, Vector2 size, string placeholder)
        {
            Image bg = HudArt.Img(parent, "Input", null, new UnityEngine.Color(0.04f, 0.06f, 0.08f, 0.95f), size);
            bg.rectTransform.anchoredPosition = pos;
            bg.raycastTarget = true;
            Text text = Label(bg.transform, "", 22, Cream, Vector2.zero, size - new Vector2(24, 8), TextAnchor.MiddleLeft);
            // Rich text is off so typed markup appears as literal characters; input is limited to
            // 160 characters.
            text.supportRichText = false;
            Text ph = Label(bg.transform, placeholder, 22, Muted, Vector2.zero, size - new Vector2(24, 8), TextAnchor.MiddleLeft);
            ph.fontStyle = FontStyle.Italic;
            InputField f = bg.gameObject.AddComponent<InputField>();
            f.textComponent = text;
            f.placeholder = ph;
            f.characterLimit = 160;
            return f;
        }
    }
}
