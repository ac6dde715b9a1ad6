/*
 * Turns JSON event notices that arrive on the "sf3d.event" named message into one of three things:
 * a restart countdown, a timed banner line, or a tracker card for each event instance. OnMessage
 * fills the static Live map with notice data and the _rows map with card widgets. Each frame,
 * Update redoes the handler registration when the NetworkManager changes, fades the banner and the
 * card column, rewrites each card's countdown from Live, and calls PlaceTrackers to stack the
 * cards and report to the shared left column. Create must build the UI before Update runs, because
 * Update uses the banner fields without null checks.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Netcode;
using SeeFight3D.Combat;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;

namespace SeeFight3D.Events
{
    // Global world-event UI. Two pieces: a broadcast BANNER for the discrete
    // lifecycle line and a live TRACKER card per active event instance. Both
    // ride the same named message.
    public sealed class EventHud : MonoBehaviour
    {
        /// <summary>
        /// Cards are stacked at a 102-unit pitch, so the 92-unit-high cards have a 10-unit gap
        /// between them.
        /// </summary>
        const float CardW = 400f, CardH = 92f;

        // Latest event notice text.
        public static string LastAnnouncement { get; private set; } = "";

        // Last event notice received.
        public static EventNotice LastNotice { get; private set; }
        // Active instances by id.
        public static readonly System.Collections.Generic.Dictionary<string, EventNotice> Live = new System.Collections.Generic.Dictionary<string, EventNotice>();

        /// <summary>
        /// OnMessage sets this to arrival time plus the seconds left. It is cleared on disconnect,
        /// or once Update starts the reconnect.
        /// </summary>
        static float s_RestartAt;   // Time.unscaledTime the restart fires, 0 = none
        static float s_RestartSeen; // Time.unscaledTime of the last server notice
        /// <summary>
        /// True for 300 seconds of unscaled time after the latest restart notice, and false before
        /// the first one. The disconnect branch in Update does not reset it.
        /// </summary>
        public static bool RestartAnnounced => s_RestartSeen > 0f && Time.unscaledTime < s_RestartSeen + 300f;

        /// <summary>
        /// Update compares this with the current connection state to act only on a transition.
        /// </summary>
        bool _wasConnected; // disconnect detection, event cards must die too

        static readonly Color Gold = new Color(1f, 0.84f, 0.30f);

        /// <summary>
        /// Returns null in batch mode, so no UI is built there. It returns an existing instance so
        /// that repeated calls never build a second canvas. Build runs only for a newly created
        /// object.
        /// </summary>
        public static EventHud Create()
        {
            if (Application.isBatchMode) return null;
            var existing = FindAnyObjectByType<EventHud>();
            if (existing != null) return existing;
            var go = new GameObject("EventHud");
            var hud = go.AddComponent<EventHud>();
            hud.Build();
            return hud;
        }

        void Build()
        {
            // With a 1920x1080 reference and a 0.5 match, width and height scaling are blended.
            // Every position and size below is therefore in reference units, not pixels.
            var canvasGo = new GameObject("EventCanvas", typeof(Canvas), typeof(CanvasScaler));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 108;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // --- banner: one centred line near the top --- //
            var bannerGo = new GameObject("EventBanner", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            bannerGo.transform.SetParent(canvasGo.transform, false);
            _banner = bannerGo.GetComponent<RectTransform>();
            _banner.anchorMin = _banner.anchorMax = new Vector2(0.5f, 1f);
            _banner.pivot = new Vector2(0.5f, 1f);
            // The banner is top-pivoted 226 units below the top edge. Its CanvasGroup starts at
            // alpha 0 and only Update fades it in.
            _banner.anchoredPosition = new Vector2(0f, -226f);
            _banner.sizeDelta = new Vector2(860f, 58f);
            var bg = bannerGo.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.66f);
            bg.raycastTarget = false;
            RoundedBar.Apply(bg, 16f);
            _bannerGroup = bannerGo.GetComponent<CanvasGroup>();
            _bannerGroup.alpha = 0f;
            _bannerGroup.blocksRaycasts = false;
            // The 830x54 text box sits centred inside the 860x58 banner, since Txt leaves the
            // default centre anchors and a zero position.
            _bannerText = Txt(_banner, "", UiFonts.SemiBold, 22, new Color(1f, 0.86f, 0.5f), Vector2.zero, new Vector2(830f, 54f), TextAnchor.MiddleCenter);

            // --- tracker: top-left --- //
            _trackers = new GameObject("EventTrackers", typeof(RectTransform)).GetComponent<RectTransform>();
            _trackers.SetParent(canvasGo.transform, false);
            _trackers.anchorMin = _trackers.anchorMax = new Vector2(0f, 1f);
            _trackers.pivot = new Vector2(0f, 1f);
            _trackers.anchoredPosition = new Vector2(38f, -500f);
            if (MobileControls.Active) _trackers.anchoredPosition = new Vector2(38f, -300f);
            _trackersGroup = _trackers.gameObject.AddComponent<CanvasGroup>();
            // Records the home before any layout offset. PlaceTrackers adds the "events" offset
            // onto this value every frame rather than onto the current position.
            _trackersHome = _trackers.anchoredPosition;
            HudLayout.Register("events", "Event tracker", _trackers, new Vector2(360f, 80f), true);
        }

        // The tracker column follows the quest tracker: seated just BELOW the
        // quest group when quests show, at its own home when they do not.
        public static float CardsBottomHome { get; private set; }   // reference units, y of the last row's bottom edge
        public static bool CardsShown { get; private set; }
        /// <summary>
        /// Example: home.y -500 with 3 rows gives CardsBottomHome = -500 - 2*102 - 92 = -796.
        /// </summary>
        void PlaceTrackers(int rows)
        {
            if (_trackers == null) return;
            var offset = HudLayout.Offset("events");
            Vector2 home = _trackersHome + offset;
            // No explicit offset and the quests are drawn: sit just below them.
            // An explicit move always wins, and mobile keeps its fixed home.
            if (!MobileControls.Active && offset == Vector2.zero && QuestUi.TrackerShown)
                home.y = Mathf.Min(home.y, QuestUi.TrackerBottomHome - 10f);
            // A faded-out column counts as not shown, so nothing is reported to LeftColumn while
            // an overlay hides the cards.
            CardsShown = rows > 0 && _trackersGroup != null && _trackersGroup.alpha > 0.01f;
            CardsBottomHome = home.y - Mathf.Max(0, rows - 1) * 102f - CardH;

            // Report the column's bottom edge to the shared left column and take
            // its push, converted to this column's own scale.
            float sc = Mathf.Max(0.01f, _trackers.lossyScale.y);
            if (rows > 0 && CardsShown)
            {
                // Converts the absolute bottom into an offset from the column's current anchored
                // position. TransformPoint then gives the bottom edge in overlay-canvas world
                // space, which is screen pixels.
                float bottom = CardsBottomHome - _trackers.anchoredPosition.y;
                LeftColumn.Report(_trackers.TransformPoint(new Vector3(0f, bottom, 0f)).y);
            }
            // The position is set after the report, so it uses the push available this frame.
            _trackers.anchoredPosition = home + new Vector2(0f, LeftColumn.PushPx / sc);

            if (CardsShown)
            {
                // The column only spans rows (sizeDelta is NOT autosized), so the
                // rect must be computed here.
                Vector3 tl = _trackers.TransformPoint(Vector3.zero);
                Vector3 br = _trackers.TransformPoint(new Vector3(CardW, -(rows - 1) * 102f - CardH, 0f));
                // The rect keeps its last value while the cards are hidden.
                CardsScreenRect = Rect.MinMaxRect(tl.x, br.y, br.x, tl.y);
            }
        }
        public static Rect CardsScreenRect { get; private set; }

        /// <summary>
        /// Left-middle anchors and pivot make x the distance from the parent's left edge and y the
        /// offset from its vertical centre. On a 92-high card, the title at +30 and the status at
        /// -12 split the height.
        /// </summary>
        static void Place(RectTransform t, float x, float y)
        {
            t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
            t.pivot = new Vector2(0f, 0.5f);
            t.anchoredPosition = new Vector2(x, y);
        }
        // Compatibility bridge: older servers send no structured restart notice,
        // but their restart announce line is still enough to arm the countdown.
        static float LegacyRestartSeconds(EventNotice n)
        {
            if (n.kind != "announce" || !string.IsNullOrEmpty(n.instanceId) || string.IsNullOrEmpty(n.text)) return -1f;
            var m = System.Text.RegularExpressions.Regex.Match(n.text, @"restarts for an update in (\d+) seconds");
            return m.Success ? float.Parse(m.Groups[1].Value) : -1f;
        }

        /// <summary>
        /// Examples: 5400 gives "1h 30m", 125 gives "2:05", and 4.2 rounds up to "5 s".
        /// </summary>
        static string Fmt(float s)
        {
            if (s >= 3600f) return $"{(int)(s / 3600)}h {(int)((s % 3600) / 60):00}m";
            if (s >= 60f) return $"{(int)(s / 60)}:{(int)(s % 60):00}";
            return Mathf.CeilToInt(s) + " s";
        }

        // A boss objective always counts at least one flagship; plain counters
        // remain counters.
        static string Objective(EventNotice n)
        {
            // Example: progress 0 and total 0 shows "flagship 0/1".
            if (n.objective == "sink_boss") return L10n.F("flagship {0}/{1}", n.progress, Mathf.Max(1, n.total));
            return L10n.F("sunk {0}/{1}", n.progress, n.total);
        }

        // =================== receiving ===================

        // Named-message registration, redone whenever the NetworkManager changes.
        bool _registered;
        /// <summary>
        /// The instance last seen. Update compares it by reference to spot a replaced
        /// NetworkManager.
        /// </summary>
        NetworkManager _nm;

        /// <summary>
        /// One string is read and parsed. An unparseable or null result stops here, before any
        /// state changes. The restart check runs first and returns early, so a restart notice never
        /// reaches the banner or the cards.
        /// </summary>
        void OnMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            var n = JsonUtility.FromJson<EventNotice>(json);
            if (n == null) return;
            LastNotice = n;
            Debug.Log($"[SeeFight3D] Event notice {n.kind} {n.eventId} {n.state} {n.progress}/{n.total}: {n.text}");

            // Restart warnings arm a persistent countdown (below) instead of a
            // banner line; the tone plays on the first warning and in the last
            // seconds.
            float rs = n.kind == "restart" ? n.secondsLeft : LegacyRestartSeconds(n);
            if (rs >= 0f)
            {
                // Every restart notice re-times s_RestartAt. The tone plays only when no countdown
                // was armed, or when 10.5 seconds or less remain.
                bool fresh = s_RestartAt <= 0f;
                s_RestartAt = Time.unscaledTime + rs;
                s_RestartSeen = Time.unscaledTime;
                if (fresh || rs <= 10.5f) CombatAudio.Ensure().PlayImpact(0.55f, 0.5f);
                return; // restart notices are NOT the objective announcements
            }
            // A new text replaces any banner line still showing and restarts its 4.6-second
            // window.
            if (!string.IsNullOrEmpty(n.text))
            {
                LastAnnouncement = n.text;
                _bannerText.text = n.text;
                _bannerUntil = Time.unscaledTime + 4.6f;
                CombatAudio.Ensure().PlayImpact(0.55f, 0.5f);
            }
            // Notices without an instance id only feed the banner.
            if (string.IsNullOrEmpty(n.instanceId)) return;

            // Both the Live entry and the card go. An id with no card is tolerated.
            if (n.kind == "ended" || n.state == "Completed" || n.state == "Cancelled")
            {
                Live.Remove(n.instanceId);
                if (_rows.TryGetValue(n.instanceId, out var gone)) { Destroy(gone.root.gameObject); _rows.Remove(n.instanceId); }
                return;
            }
            // Live is updated on every notice. A card is built only the first time an instance id
            // is seen, and later notices refresh just the title and the seen time.
            Live[n.instanceId] = n;
            if (!_rows.TryGetValue(n.instanceId, out var row))
            {
                var root = new GameObject("Tracker_" + n.eventId, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                root.SetParent(_trackers, false);
                root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
                root.pivot = new Vector2(0f, 1f);
                root.sizeDelta = new Vector2(CardW, CardH);
                var bg = root.GetComponent<Image>();
                bg.color = new Color(0f, 0f, 0f, 0.66f);
                bg.raycastTarget = false;
                RoundedBar.Apply(bg, 14f);
                // Missing art falls back to the generic notice picture, then to a
                // neutral dark tile.
                var pic = new GameObject("Picture", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                pic.transform.SetParent(root, false);
                pic.raycastTarget = false;
                pic.sprite = HudArt.Get("event_" + n.eventId) ?? HudArt.Get("event_notice");
                pic.color = pic.sprite != null ? Color.white : new Color(0.2f, 0.2f, 0.22f, 1f);
                pic.preserveAspect = true;
                var pr = pic.rectTransform;
                pr.pivot = new Vector2(0f, 0.5f);
                pr.anchorMin = pr.anchorMax = new Vector2(0f, 0.5f);
                pr.sizeDelta = new Vector2(78f, 78f);
                pr.anchoredPosition = new Vector2(7f, 0f);
                RoundedBar.Apply(pic, 10f);
                const float textLeft = 96f;
                // Example: 400 - 96 - 12 = 292 units of text width to the right of the 78-unit
                // picture placed 7 units in.
                const float textW = CardW - textLeft - 12f;
                var title = Txt(root, "", UiFonts.SemiBold, 21, new Color(1f, 0.86f, 0.5f), Vector2.zero, new Vector2(textW, 28f), TextAnchor.MiddleLeft);
                Place(title.rectTransform, textLeft, 30f);
                var status = Txt(root, "", UiFonts.Regular, 16, new Color(0.93f, 0.95f, 0.97f), Vector2.zero, new Vector2(textW, 60f), TextAnchor.UpperLeft);
                Place(status.rectTransform, textLeft, -12f);
                status.lineSpacing = 0.95f;
                status.resizeTextForBestFit = true;
                status.resizeTextMinSize = 12;
                status.resizeTextMaxSize = 16;
                status.verticalOverflow = VerticalWrapMode.Truncate;
                title.resizeTextForBestFit = true;
                title.resizeTextMinSize = 14;
                title.resizeTextMaxSize = 21;
                // The row is a value tuple and therefore a copy. The seen update below only
                // persists because of the write-back into _rows.
                row = (root, title, status, Time.unscaledTime);
            }
            row.title.text = L10n.T(n.name);
            // Resets the countdown base: Update subtracts the time since this moment from the
            // notice's secondsLeft.
            row.seen = Time.unscaledTime;
            _rows[n.instanceId] = row;
        }

        /// <summary>
        /// Card widgets per instance id, kept apart from the notice data in Live. A card with no
        /// Live entry is skipped in Update and takes no row slot.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, (RectTransform root, Text title, Text status, float seen)> _rows = new System.Collections.Generic.Dictionary<string, (RectTransform, Text, Text, float)>();

        // =================== display ===================

        RectTransform _banner, _trackers;
        Vector2 _trackersHome;
        CanvasGroup _trackersGroup;
        Text _bannerText;
        CanvasGroup _bannerGroup;
        /// <summary>
        /// Unscaled time until which the last objective announcement stays visible.
        /// </summary>
        float _bannerUntil;

        void Update()
        {
            if (_trackersGroup != null) // cards fade out while an overlay is open; the banner does not
            {
                // A rate of 8 per second takes a full fade about 0.125 seconds.
                bool hide = ActionBarHud.MenuOpen
                    || (CaptainsLedgerWindow.Instance != null && CaptainsLedgerWindow.Instance.IsOpen)
                    || SettingsWindow.IsOpen || SeaChart.IsOpen
                    || (ShipLoadout.Local != null && ShipLoadout.Local.BonusSlot >= 0);
                _trackersGroup.alpha = Mathf.MoveTowards(_trackersGroup.alpha, hide ? 0f : 1f, Time.unscaledDeltaTime * 8f);
            }
            // Re-subscribe when the NetworkManager instance changes or stops
            // listening.
            var nm = NetworkManager.Singleton;
            // A new instance clears the flag, so the handler is registered on that instance once
            // it is a client.
            if (nm != _nm) { _nm = nm; _registered = false; }
            if (nm != null && nm.IsClient && nm.CustomMessagingManager != null && !_registered)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler("sf3d.event", OnMessage);
                _registered = true;
            }
            // Clearing the flag when the manager stops listening makes the next client session
            // register again.
            if (nm == null || !nm.IsListening) _registered = false;

            bool connected = nm != null && nm.IsConnectedClient;
            if (connected != _wasConnected)
            {
                _wasConnected = connected;
                if (!connected)
                {
                    // Disconnected: drop every event card left from the last
                    // session.
                    foreach (var card in _rows.Values) Destroy(card.root.gameObject);
                    _rows.Clear();
                    Live.Clear();
                    // Zeroing the restart time also disarms the reconnect trigger below.
                    s_RestartAt = 0f;
                }
            }

            // Active while armed and connected, up to 90 seconds after the announced restart time.
            bool warning = s_RestartAt > 0f && connected && Time.unscaledTime < s_RestartAt + 90f;
            // Catch only a directly observed graceful shutdown, not an offline period.
            if (warning && Time.unscaledTime > s_RestartAt + 6f)
            {
                // The server went down on schedule: start the reconnect.
                s_RestartAt = 0f;
                warning = false;
                SeeFight3D.Net.SeaReconnect.Begin(true);
            }
            if (warning)
            {
                float left = s_RestartAt - Time.unscaledTime;
                // During a warning the banner text is overwritten every frame. For example, 75
                // seconds left reads "1:15".
                _bannerText.text = left > 0.5f
                    ? "Server update in " + Fmt(left) + "  ·  progress saved, you rejoin automatically"
                    : "Server restarting  ·  you rejoin automatically";
            }
            // Warning countdown wins over an objective announcement: shutdowns matter.
            bool show = warning || Time.unscaledTime < _bannerUntil;
            // A rate of 2.5 per second fades the banner in or out over 0.4 seconds.
            _bannerGroup.alpha = Mathf.MoveTowards(_bannerGroup.alpha, show ? 1f : 0f, Time.unscaledDeltaTime * 2.5f);

            // Rows follow the dictionary's enumeration order. Only cards with a Live entry are
            // counted and placed.
            int row = 0;
            foreach (var kv in _rows)
            {
                if (!Live.TryGetValue(kv.Key, out var n)) continue;
                float paused = Time.unscaledTime - kv.Value.seen;
                // The countdown runs locally between notices. For example, secondsLeft 120 with 30
                // seconds since the last notice shows "1:30 left", clamped at zero.
                float left = Mathf.Max(0f, n.secondsLeft - paused);
                string phase = n.state == "Starting"
                    ? L10n.F("starts in {0}", Fmt(left))
                    : n.state == "Active" ? L10n.F("{0} left", Fmt(left)) : L10n.T(n.state);
                // "jolly" events show the zone and phase without a counter.
                kv.Value.status.text = n.objective == "jolly" ? n.zone + "\n" + phase
                    : n.zone + "  ·  " + Objective(n) + "\n" + phase;
                kv.Value.root.anchoredPosition = new Vector2(0f, -row * 102f);
                row++;
            }
            PlaceTrackers(row);
        }

        /// <summary>
        /// Unregisters only if this component registered the handler. The static Live map is
        /// cleared, but the restart statics are not.
        /// </summary>
        void OnDestroy()
        {
            var nm = NetworkManager.Singleton;
            if (_registered && nm != null && nm.CustomMessagingManager != null)
                nm.CustomMessagingManager.UnregisterNamedMessageHandler("sf3d.event");
            Live.Clear();
        }

        /// <summary>
        /// Localizes the value and wraps horizontally. Text overflows vertically unless the caller
        /// changes that. A dark outline offset by 1.5 units keeps the text readable on any
        /// background.
        /// </summary>
        static Text Txt(RectTransform parent, string value, Font font, int size, Color col, Vector2 pos, Vector2 box, TextAnchor anchor)
        {
            value = L10n.T(value);
            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.font = font;
            t.fontSize = size;
            t.color = col;
            t.text = value;
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.anchoredPosition = pos;
            t.rectTransform.sizeDelta = box;
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.8f);
            o.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }
    }
}
