/*
 * Builds a screen-space overlay for the local player at sea: a corner button that asks the server
 * to leave the sea, and a dimmed modal shown once the local ship has been sunk for a while,
 * offering respawn or leave. Awake constructs every widget once and hides the modal. Update then
 * polls the local ship's hull each frame to toggle the leave button, time the sunk delay and
 * refresh both labels. The click handlers only send server RPCs through the ship's hull or captain
 * profile. Static entry points locate the live instance so other code and automated checks run the
 * same paths as a click.
 */
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
	/// <summary>
	/// The player's command post once they are AT SEA: the "Leave the sea"
	/// button and the SHIP SUNK overlay with its two choices — respawn at a
	/// random point with the configured respawn hull, or leave the sea.
	/// </summary>
	public sealed class SeaCommandPanel : MonoBehaviour
	{
		Canvas _canvas;
		GameObject _sunkPanel;
		Text _sunkText;
		Button _respawn;
		Button _leave;
		Text _leaveLabel;
		float _confirmUntil;
		static readonly Color Gold = new Color(0.95f, 0.80f, 0.42f);
		static readonly Color Panel = new Color(0.03f, 0.13f, 0.17f, 0.92f);

		public static bool ShowLeaveButton = false;

		public static SeaCommandPanel Create()
		{
			// In batch mode no UI is built and null is returned, so callers must tolerate a
			// missing panel.
			if (Application.isBatchMode) return null;
			return new GameObject("SeaCommandPanel").AddComponent<SeaCommandPanel>();
		}

		void Awake()
		{
			_canvas = gameObject.AddComponent<Canvas>();
			_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// 60 is the resting layer; Update raises it to 125 while the sunk modal is up.
			_canvas.sortingOrder = 60;
			var scaler = gameObject.AddComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			// Scaling against 1600x900 with width and height weighted equally, so every offset and
			// size below is in reference units.
			scaler.referenceResolution = new Vector2(1600, 900);
			scaler.matchWidthOrHeight = 0.5f;
			gameObject.AddComponent<GraphicRaycaster>();
			// An EventSystem with the Input System UI module is created only when none exists, so
			// the buttons receive clicks without a second one appearing.
			if (Object.FindAnyObjectByType<EventSystem>() == null)
				new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));

			// Anchored to the top-right corner, 190 units left of it and 362 below it; the label
			// is kept so Update can turn it into a countdown.
			_leave = MakeButton(transform, "Leave the sea", new Vector2(1, 1), new Vector2(-190, -362), new Vector2(190, 36), out _leaveLabel);
			_leave.onClick.AddListener(OnLeave);

			// ---- SHIP SUNK overlay -------------------------------------
			_sunkPanel = new GameObject("SunkOverlay", typeof(RectTransform), typeof(Image));
			_sunkPanel.transform.SetParent(transform, false);
			var dim = _sunkPanel.GetComponent<Image>();
			dim.color = new Color(0.0f, 0.02f, 0.04f, 0.50f);
			// The full-screen dim layer catches clicks, so nothing behind the modal can be pressed
			// while it shows.
			dim.raycastTarget = true;
			var dr = dim.rectTransform;
			dr.anchorMin = Vector2.zero; dr.anchorMax = Vector2.one;
			// Anchors 0..1 with zero offsets stretch the dim layer over the whole canvas.
			dr.offsetMin = dr.offsetMax = Vector2.zero;

			// ---- SUNK modal off the game's own UI art ------------------
			HudArt.Get("menu_window", 40f);
			var win = new GameObject("SunkPanel", typeof(RectTransform), typeof(Image))
				.GetComponent<Image>();
			win.transform.SetParent(_sunkPanel.transform, false);
			win.raycastTarget = true;
			UiStyle.Window(win, 20f);
			var wr = win.rectTransform;
			wr.anchorMin = wr.anchorMax = new Vector2(0.5f, 0.5f);
			wr.sizeDelta = new Vector2(700, 300);
			// A 700x300 window, centred and lifted 40 units above the middle.
			wr.anchoredPosition = new Vector2(0, 40);

			var titleBar = HudArt.Get("menu_titlebar", 30f);
			// The title bar is drawn only when its sprite loads; the title text sits at the same
			// height, 104, either way.
			if (titleBar != null)
			{
				var bar = new GameObject("TitleBar", typeof(RectTransform), typeof(Image))
					.GetComponent<Image>();
				bar.transform.SetParent(win.transform, false);
				bar.sprite = titleBar;
				bar.type = Image.Type.Sliced;
				bar.raycastTarget = false;
				HudArt.FitSliced(bar, 62);
				bar.rectTransform.sizeDelta = new Vector2(640, 62);
				bar.rectTransform.anchoredPosition = new Vector2(0, 104);
			}

			var title = MakeText(win.transform, "YOUR SHIP WAS SUNK", 30, Gold, new Vector2(0, 104));
			title.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);

			// Explanation line — what a respawn gives, and the other choice.
			_sunkText = MakeText(win.transform, "", 20, new Color(0.96f, 0.91f, 0.8f), new Vector2(0, 22));
			// Left empty here; Update fills it each frame while the modal is visible.
			_sunkText.rectTransform.sizeDelta = new Vector2(600, 70);

			// The two choices sit symmetrically at x = ±135; the green sprite makes MakeArtButton
			// pick the reward style.
			_respawn = MakeArtButton(win.transform, "Respawn at sea", HudArt.Get("set_button_green", 0f), new Vector2(-135, -82), new Vector2(240, 56));
			_respawn.onClick.AddListener(OnRespawn);
			var leaveSunk = MakeArtButton(win.transform, "Leave the sea", HudArt.Get("ledger_button", 0f), new Vector2(135, -82), new Vector2(240, 56));
			leaveSunk.onClick.AddListener(OnLeave);

			// The modal starts hidden and Update alone decides when it appears.
			_sunkPanel.SetActive(false);
			title.fontStyle = FontStyle.Bold;
		}

		/// <summary>
		/// -1 means afloat; otherwise the unscaled time at which the sinking was first seen.
		/// </summary>
		float _sunkSince = -1;

		void Update()
		{
			var ship = MapRuntime.LocalShip();
			var hull = ship != null ? ship.GetComponent<ShipHullHealth>() : null;
			// The leave button needs the static flag on and an afloat local ship, so it is hidden
			// when there is no ship at all.
			_leave.gameObject.SetActive(ShowLeaveButton && hull != null && !hull.IsSunk);

			bool sunk = hull != null && hull.IsSunk;
			// Unscaled time keeps the delay independent of time scale; resetting to -1 when afloat
			// makes the next sinking restart the wait.
			if (sunk && _sunkSince < 0) _sunkSince = Time.unscaledTime;
			if (!sunk) _sunkSince = -1;
			// Sunk at t = 10.0, the modal appears on the first frame after t = 12.5.
			bool show = sunk && Time.unscaledTime - _sunkSince > 2.5f;
			// Active state and sort order are touched only when visibility actually changes.
			if (_sunkPanel.activeSelf != show)
			{
				_sunkPanel.SetActive(show);
				// Modal: the one place that must stay clickable while sunk.
				_canvas.sortingOrder = show ? 125 : 60;
			}
			if (show)
			{
				// So the cost of respawning is known before the click, and
				// the tense wait reads as a choice rather than a dead end.
				var cfg = GameBalanceManager.Settings;
				// The respawn hull is read fresh each frame and formatted with thousands grouping,
				// e.g. 1500 shows as 1,500 in an English culture.
				_sunkText.text = $"Respawn at a random point of open sea with at least {cfg.respawnHp:N0} hull points,\n"
					+ "or leave the sea and come back later.";
			}

			float leaveIn = LeaveSecondsLeft;
			// The countdown is rounded up, so 4.2 seconds left reads "Leaving in 5 s · stay"; at 0
			// the original label returns.
			_leaveLabel.text = leaveIn > 0 ? $"Leaving in {Mathf.CeilToInt(leaveIn)} s · stay" : "Leave the sea";
		}

		/// <summary>Seconds until the sea lets go, server-verified, or 0.</summary>
		public static float LeaveSecondsLeft =>
			CaptainProfile.Local != null ? CaptainProfile.Local.LeaveSecondsLeft : 0;

		public static void RequestLeave()
		{
			// Does nothing when no panel exists, e.g. in batch mode.
			var panel = Object.FindAnyObjectByType<SeaCommandPanel>();
			if (panel != null) panel.OnLeave();
		}

		/// <summary>Automated checks drive the exact button paths: respawn.</summary>
		public static void DebugRespawn()
		{
			// Same lookup as RequestLeave; no panel means no respawn request.
			var panel = Object.FindAnyObjectByType<SeaCommandPanel>();
			if (panel != null) panel.OnRespawn();
		}

		/// <summary>Automated checks: the leave button, live, skipping the countdown.</summary>
		public static void DebugLeave()
		{
			var ship = SeeFight3D.World.Maps.MapRuntime.LocalShip();
			var prof = ship != null ? ship.GetComponent<SeeFight3D.Net.Profiles.CaptainProfile>() : null;
			if (prof != null)
			{
				// Works without any panel instance, going straight to the ship's profile with true
				// where OnLeave passes false.
				prof.LeaveSeaServerRpc(true);
				// The local flag is set right after sending, without waiting for any server reply.
				SeeFight3D.UI.Settings.SettingsWindow.LeftSea = true;
			}
		}

		void OnRespawn()
		{
			// Authority decides — the client never moves its own ship.
			var ship = MapRuntime.LocalShip();
			var hull = ship != null ? ship.GetComponent<ShipHullHealth>() : null;
			// Sent only while the hull reports sunk, so a click on an afloat ship does nothing.
			if (hull != null && hull.IsSunk) hull.RespawnAtSeaServerRpc();
		}

		void OnLeave()
		{
			var ship = MapRuntime.LocalShip();
			var prof = ship != null ? ship.GetComponent<CaptainProfile>() : null;
			// No local ship or no profile means the click is silently ignored.
			if (prof != null) prof.LeaveSeaServerRpc(false);
		}

		// ---- small UI helpers (same vocabulary as the other panels) ------

		static Font Font() => ZoneBanner.HeadingFont();

		static Text MakeText(Transform parent, string v, int size, Color c, Vector2 pos)
		{
			// Localization happens here, so callers pass the source string.
			v = L10n.T(v);
			var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
			go.transform.SetParent(parent, false);
			var t = go.GetComponent<Text>();
			t.font = Font(); t.text = v; t.fontSize = size; t.color = c;
			t.alignment = TextAnchor.MiddleCenter;
			// Overflow in both directions lets longer localized strings spill past the 500x60
			// default box instead of being clipped.
			t.horizontalOverflow = HorizontalWrapMode.Overflow;
			t.verticalOverflow = VerticalWrapMode.Overflow;
			// Labels ignore raycasts so clicks reach the button underneath.
			t.raycastTarget = false;
			t.rectTransform.sizeDelta = new Vector2(500, 60);
			t.rectTransform.anchoredPosition = pos;
			return t;
		}

		/// Styled art button; falls back to a plain button when the sprite is missing.
		static Button MakeArtButton(Transform parent, string label, Sprite sprite,
			Vector2 pos, Vector2 size)
		{
			// A missing sprite falls back to a plain centred button; its label reference is not
			// returned.
			if (sprite == null)
			{
				Text t;
				return MakeButton(parent, label, new Vector2(0.5f, 0.5f), pos, size, out t);
			}
			var go = new GameObject("Button_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
			go.transform.SetParent(parent, false);
			var img = go.GetComponent<Image>();
			// The style is chosen by sprite name: a name containing "green" gets the reward look,
			// anything else bronze.
			bool reward = sprite != null && sprite.name.Contains("green");
			UiStyle.Button(img, reward ? UiStyle.Kind.Reward : UiStyle.Kind.Bronze, 12f);
			var rt = img.rectTransform;
			rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = size; rt.anchoredPosition = pos;
			var b = go.GetComponent<Button>();
			UiStyle.Button(img, reward ? UiStyle.Kind.Reward : UiStyle.Kind.Bronze, 12f);
			var lbl = MakeText(go.transform, label, 21, new Color(1f, 0.95f, 0.82f), Vector2.zero);
			// The label covers the whole button so it stays centred at any button size.
			lbl.rectTransform.sizeDelta = size;
			lbl.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.85f);
			return b;
		}

		static Button MakeButton(Transform parent, string label, Vector2 anchor, Vector2 pos, Vector2 size, out Text text)
		{
			label = L10n.T(label);
			var go = new GameObject("Button_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
			go.transform.SetParent(parent, false);
			var img = go.GetComponent<Image>();
			UiStyle.Button(img, UiStyle.Kind.Normal, 12f);
			var rt = img.rectTransform;
			rt.anchorMin = rt.anchorMax = anchor;
			rt.sizeDelta = size; rt.anchoredPosition = pos;
			// The gold label is handed back through the out parameter so the caller can rewrite it
			// later, as Update does for the leave button.
			text = MakeText(go.transform, label, 20, Gold, Vector2.zero);
			text.rectTransform.sizeDelta = size;
			return go.GetComponent<Button>();
		}
	}
}
