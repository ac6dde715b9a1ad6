/*
 * Builds and runs an overlay window where the local captain spends Mojo Flasks on a cauldron
 * ritual and sees the gifts the server hands back. Toggle lazily creates the single instance, and
 * Build lays out the whole UI once and hooks the window to the two static profile events.
 * StartRitual asks the profile to brew. The server's answer comes back through OnResult, which
 * merges the lines into _loot and redraws the list. Update animates the glow and sparks while the
 * window is open and calls Refresh every 15 frames, so the Mojo balance and the location hint stay
 * current.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
	// The cauldrons of the Safe Haven: two brews, both fed with Mojo. Aruba's works here; the
	// Saba tab only shows a note for now.
	// The server runs the whole ritual and says what came out - this window never guesses odds
	// and shows the loot it was shown.
	public sealed class CauldronWindow : MonoBehaviour
	{
		/// <summary>
		/// Set only by Build and cleared in OnDestroy, so a destroyed window is rebuilt on the next
		/// Toggle.
		/// </summary>
		public static CauldronWindow Instance { get; private set; }
		public static bool IsOpen => Instance != null && Instance._root != null && Instance._root.gameObject.activeSelf;

		RectTransform _root, _list, _dropList, _cauldron;
		Image _glow, _ritualBtn, _sabaTab, _arubaTab;
		Text _mojo, _amountText, _status, _sabaNote, _lootEmpty;
		int _amount = 1;

		/// <summary>
		/// One row per distinct gift; key is "id|target" so OnResult can merge repeats, and amount
		/// is the running sum.
		/// </summary>
		readonly List<(string key, string label, int amount)> _loot = new List<(string, string, int)>();
		/// <summary>
		/// Live spark rects that Update moves and fades; entries go away once destroyed or fully
		/// transparent.
		/// </summary>
		readonly List<RectTransform> _sparks = new List<RectTransform>();
		/// <summary>
		/// Extra brightness after a result: set to 1.2 and drained by one per unscaled second, so
		/// the burst lasts about 1.2 s.
		/// </summary>
		float _brew;

		public static void Toggle()
		{
			// Headless builds never create any UI.
			if (Application.isBatchMode) return;
			// Build hides the root at its end, so the SetOpen below is what first shows the
			// window.
			if (Instance == null) new GameObject("CauldronWindow").AddComponent<CauldronWindow>().Build();
			Instance.SetOpen(!IsOpen);
		}
		public static void Open() { if (!IsOpen) Toggle(); }

		void Build()
		{
			Instance = this;
			// Sorting order 140 keeps this overlay above canvases with a lower order.
			var canvasGo = new GameObject("CauldronCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			canvasGo.transform.SetParent(transform, false);
			var canvas = canvasGo.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = 140;
			var scaler = canvasGo.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.matchWidthOrHeight = 0.5f;

			_root = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
			_root.SetParent(canvasGo.transform, false);
			_root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.offsetMin = _root.offsetMax = Vector2.zero;

			var dim = Img(_root, "Dim", null, new Color(0, 0, 0, 0.55f), Vector2.zero);
			dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
			dim.raycastTarget = true;
			// Clicking the dimmed backdrop anywhere outside the panel closes the window.
			dim.gameObject.AddComponent<Button>().onClick.AddListener(() => SetOpen(false));

			var panel = Img(_root, "Panel", HudArt.Get("ledger_window", 100f), new Color(0.20f, 0.12f, 0.07f, 0.97f), new Vector2(1300, 780));
			UiStyle.Window(panel, 22);
			panel.raycastTarget = true;
			var p = panel.rectTransform;

			Txt(p, "Safe Haven", 46, Gold, new Vector2(0, 338), new Vector2(900, 60), LoginChrome.Heading)
				.gameObject.AddComponent<Outline>().effectColor = new Color(0.12f, 0.06f, 0.02f, 1f);
			var close = Img(p, "Close", HudArt.Get("menu_close"), HudArt.Get("menu_close") != null ? Color.white : new Color(0.7f, 0.1f, 0.08f), new Vector2(54, 54));
			close.rectTransform.anchoredPosition = new Vector2(604, 340);
			close.raycastTarget = true;
			close.gameObject.AddComponent<Button>().onClick.AddListener(() => SetOpen(false));
			TouchPad.Add(close.rectTransform, 100f, 100f);

			// the two tabs: Aruba's brew (the one that runs) and Saba's (only a note)
			_arubaTab = Tab(p, "Cauldron of Aruba", new Vector2(-170, 278), true, () => ShowSaba(false));
			_sabaTab = Tab(p, "Cauldron of Saba", new Vector2(170, 278), false, () => ShowSaba(true));

			// cauldron (left) + Nadira Boro's little speech
			_glow = Img(p, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(0.30f, 1f, 0.45f, 0.35f), new Vector2(560, 560));
			_glow.rectTransform.anchoredPosition = new Vector2(-330, -10);
			var cauldron = Img(p, "Cauldron", HudArt.Get("cauldron_aruba"), Color.white, new Vector2(430, 430));
			cauldron.preserveAspect = true;
			_cauldron = cauldron.rectTransform;
			_cauldron.anchoredPosition = new Vector2(-330, 0);
			var nadira = Img(p, "Nadira", HudArt.Get("nadira_boro"), Color.white, new Vector2(140, 140));
			nadira.preserveAspect = true;
			nadira.rectTransform.anchoredPosition = new Vector2(-530, 160);
			Txt(p, "Nadira Boro: \"Feed the cauldron, captain. Every flask brings a gift of the deep.\"",
				19, new Color(0.85f, 0.78f, 0.6f), new Vector2(-330, -262), new Vector2(560, 50), LoginChrome.Italic).horizontalOverflow = HorizontalWrapMode.Wrap;

			// Mojo balance + amount picker
			var flask = Img(p, "Flask", HudArt.Get("mojo_flask"), Color.white, new Vector2(56, 56));
			flask.preserveAspect = true;
			flask.rectTransform.anchoredPosition = new Vector2(-548, -318);
			_mojo = Txt(p, "0", 26, Mojo, new Vector2(-448, -318), new Vector2(160, 40), LoginChrome.Heading);
			_mojo.alignment = TextAnchor.MiddleLeft;
			Txt(p, "Mojo Flasks", 15, Cream, new Vector2(-448, -294), new Vector2(160, 20), LoginChrome.Body).alignment = TextAnchor.MiddleLeft;
			// The "▼" button opens the amount list; its caption is kept in _amountText so Refresh
			// can print the chosen amount.
			Button(p, "▼", new Vector2(-300, -318), new Vector2(120, 48), new Color(0.1f, 0.07f, 0.05f, 0.95f), ToggleDrop, out _amountText);
			_dropList = new GameObject("DropList", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
			_dropList.SetParent(p.transform, false);
			UiStyle.Window(_dropList.GetComponent<Image>(), 10);
			// Each amount gets a 40-unit slot plus 8 units of padding; with four amounts the list
			// is 168 high.
			_dropList.sizeDelta = new Vector2(120, CauldronCatalog.Amounts.Length * 40 + 8);
			// Centres the list half its height above -294, the top edge of the 48-high button at
			// -318, so it opens upward. For a 168-high list the centre lands at -210.
			_dropList.anchoredPosition = new Vector2(-300, -294 + _dropList.sizeDelta.y * 0.5f);
			for (int i = 0; i < CauldronCatalog.Amounts.Length; i++)
			{
				int n = CauldronCatalog.Amounts[i];
				// Rows run downward from the top: with height 168 the first sits at 84-24 = 60 and
				// the fourth at -60. Each lambda keeps its own n, because n is declared inside the
				// loop.
				Button(_dropList, n.ToString("N0"), new Vector2(0, _dropList.sizeDelta.y * 0.5f - 24 - i * 40), new Vector2(112, 36),
					new Color(0.30f, 0.18f, 0.08f, 1f), () => { _amount = n; _dropList.gameObject.SetActive(false); Refresh(); }, out _);
			}
			_dropList.gameObject.SetActive(false);

			// the ritual button
			_ritualBtn = Button(p, "Start the ritual", new Vector2(-95, -318), new Vector2(260, 58), new Color(0.55f, 0.38f, 0.08f, 1f), StartRitual, out _);
			HudArt.Get("ledger_button", 56f);
			// The helper picked Secondary from the brown colour (red above green); this restyles
			// the ritual button as Primary.
			UiStyle.Button(_ritualBtn, UiStyle.Kind.Primary);

			// loot panel (right)
			var loot = Img(p, "Loot", null, Color.white, new Vector2(540, 520));
			UiStyle.Card(loot);
			loot.rectTransform.anchoredPosition = new Vector2(330, -10);
			Txt(loot.rectTransform, "Loot", 32, Gold, new Vector2(0, 228), new Vector2(400, 44), LoginChrome.Heading).gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.6f);
			var view = new GameObject("View", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect)).GetComponent<RectTransform>();
			view.SetParent(loot.rectTransform, false);
			view.sizeDelta = new Vector2(490, 380); view.anchoredPosition = new Vector2(0, 10);
			_list = new GameObject("List", typeof(RectTransform)).GetComponent<RectTransform>();
			_list.SetParent(view, false);
			_list.anchorMin = new Vector2(0, 1); _list.anchorMax = new Vector2(1, 1); _list.pivot = new Vector2(0.5f, 1f);
			var scroll = view.GetComponent<ScrollRect>();
			scroll.content = _list; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = 30f;
			_lootEmpty = Txt(loot.rectTransform, "The cauldron's gifts appear here.", 20, new Color(0.8f, 0.74f, 0.6f), Vector2.zero + new Vector2(0, 20), new Vector2(460, 40), LoginChrome.Italic);
			// clear button (just the on-screen list; the server keeps the actual loot)
			var clear=Button(loot.rectTransform, "Clear list", new Vector2(165,-222), new Vector2(170,44), new Color(0.62f,0.10f,0.08f,1f), ClearLoot, out _);
			{ var o=clear.GetComponent<Outline>(); if(o!=null){ o.effectColor=new Color(1f,0.55f,0.45f,0.9f);} }

			_status = Txt(p, "", 20, Cream, new Vector2(330, -318), new Vector2(560, 40), LoginChrome.Body);

			// Saba overlay (hidden until that tab is picked)
			_sabaNote = Txt(p, "The Cauldron of Saba is not brewing yet.\nNadira Boro is still gathering its ingredients.",
				26, Cream, new Vector2(0, 0), new Vector2(800, 120), LoginChrome.Italic);
			_sabaNote.gameObject.SetActive(false);

			// These are static events, so OnDestroy must remove both handlers to stop them calling
			// into a dead window.
			CaptainProfile.LocalCauldronResult += OnResult;
			CaptainProfile.LocalChanged += Refresh;
			_root.gameObject.SetActive(false);
		}

		void OnDestroy()
		{
			CaptainProfile.LocalCauldronResult -= OnResult;
			CaptainProfile.LocalChanged -= Refresh;
			if (Instance == this) Instance = null;
		}

		void SetOpen(bool open)
		{
			if (_root == null) return;
			// Going from closed to open resets the window: the loot list empties, the Aruba tab is
			// selected and the status clears. Loot therefore lasts only for one opening.
			if (open && !_root.gameObject.activeSelf) { ClearLoot(); ShowSaba(false); _status.text = ""; }
			_root.gameObject.SetActive(open);
			if (open) Refresh();
		}

		void ShowSaba(bool saba)
		{
			_sabaNote.gameObject.SetActive(saba);
			_arubaTab.color = UiStyle.Fill(saba ? UiStyle.Kind.Secondary : UiStyle.Kind.Active);
			_sabaTab.color = UiStyle.Fill(saba ? UiStyle.Kind.Active : UiStyle.Kind.Secondary);
			// the whole working side belongs to Aruba's cauldron; Saba's tab is only a note for now
			foreach (Transform t in _root.GetChild(1))
				switch (t.name)
				{
					case "Cauldron": case "Glow": case "Loot": case "Nadira":
					case "Btn_Start the ritual": case "Btn_▼": case "Flask":
						t.gameObject.SetActive(!saba); break;
				}
		}

		// Whether the local captain is at the Safe Haven, where the cauldron works.
		static bool InHaven()
		{
			var me = CaptainProfile.Local;
			if (me == null) return false;
			// A zone code is looked up only while the sea world is active; otherwise the catalog
			// gets null.
			var region = World.Maps.SeaWorld.Active ? World.Maps.SeaWorld.ZoneAt(me.transform.position) : null;
			return CauldronCatalog.InHaven(me.transform.position, region != null ? region.code : null);
		}

		void Refresh()
		{
			if (_root == null) return;
			var me = CaptainProfile.Local;
			// With no local captain the balance reads 0 and the ritual is shown as unavailable.
			long mojo = me != null ? me.Mojo : 0;
			_mojo.text = mojo.ToString("N0");
			_amountText.text = string.Format("{0:N0}  ▼", _amount);
			bool can = me != null && mojo >= _amount && InHaven();
			// Only the colour reflects "can": a sprite-backed button gets a tint, a flat one a
			// fill. The button stays clickable, and the outcome is left to the server's reply.
			_ritualBtn.color = _ritualBtn.sprite != null ? (can ? new Color(0.55f, 1f, 0.60f) : new Color(0.45f, 0.45f, 0.45f)) : (can ? new Color(0.55f, 0.38f, 0.08f) : new Color(0.3f, 0.3f, 0.3f));
			// only overwrite the status line when it is empty or holds a plain hint
			if (string.IsNullOrEmpty(_status.text) || _status.color == Cream)
			{
				// Cream marks a replaceable hint. Error red and the Mojo-green result line survive
				// these periodic refreshes, but the Cream "brew stirs" text is replaced on the
				// next one.
				_status.color = Cream;
				_status.text = !InHaven() ? "Sail to the Safe Haven (the main pier of 1-1) to use the cauldron."
					: mojo < _amount ? "Not enough Mojo Flasks: pick up glitters at sea." : "";
			}
		}

		void ToggleDrop() { _dropList.gameObject.SetActive(!_dropList.gameObject.activeSelf); }

		void StartRitual()
		{
			var me = CaptainProfile.Local;
			if (me == null) return;
			// No Mojo or location check happens here; the request goes out and the reply arrives
			// through OnResult.
			_status.color = Cream; _status.text = L10n.T("The brew stirs…");
			me.Cauldron(_amount);
		}

		// A null error means the brew succeeded.
		void OnResult(List<CauldronCatalog.Line> lines, string error)
		{
			if (_root == null) return;
			// The error text is shown as given and the loot list is left untouched.
			if (error != null) { _status.color = new Color(1f, 0.55f, 0.45f); _status.text = error; return; }
			_status.color = Mojo;
			// Counts the incoming lines before merging, so two lines of the same gift still count
			// as two kinds here.
			int scroll = lines?.Count ?? 0;
			_status.text = string.Format("The cauldron answers with {0} kind{1} of gift.", scroll, scroll == 1 ? "" : "s");
			// tally: lines with the same id and target merge into one row
			if (lines != null)
			{
				foreach (var l in lines)
				{
					// For example, two lines with the same id and target and amounts 3 and 2
					// become one row of 5, keeping the first line's label.
					string key = l.id + "|" + l.target;
					int i = _loot.FindIndex(x => x.key == key);
					if (i >= 0) _loot[i] = (key, _loot[i].label, _loot[i].amount + l.amount);
					else _loot.Add((key, l.label, l.amount));
				}
			}
			// the flame: a brighter pour and a shower of sparks
			_brew = 1.2f;
			// Eighteen sparks at once, on top of the faster random spawning that the raised _brew
			// causes in Update.
			for (int k = 0; k < 18; k++) Spark();
			RebuildLoot(); Refresh();
		}

		// Takes the results off the screen (it's just the client's own copy of what the server
		// handed back - the inventory the server keeps is untouched by hiding it).
		void ClearLoot()
		{
			_loot.Clear();
			RebuildLoot();
		}

		void RebuildLoot()
		{
			// Children are destroyed from the last index back and the rows are rebuilt from _loot.
			// Destroy takes effect at the end of the frame, and the new rows are added after the
			// old ones.
			for (int i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
			float y = 0;
			foreach (var it in _loot)
			{
				var row = Img(_list, "Row", null, new Color(0.18f, 0.11f, 0.06f, 0.75f), new Vector2(0, 40));
				row.rectTransform.anchorMin = new Vector2(0, 1); row.rectTransform.anchorMax = new Vector2(1, 1);
				// Rows are 38 high on a 42-unit stride; three rows stack at 0, -42 and -84 and
				// make the content 126 high.
				row.rectTransform.pivot = new Vector2(0.5f, 1); row.rectTransform.sizeDelta = new Vector2(-8, 38);
				row.rectTransform.anchoredPosition = new Vector2(0, -y);
				Txt(row.rectTransform, it.label, 19, Cream, new Vector2(-40, 0), new Vector2(380, 36), LoginChrome.Body).alignment = TextAnchor.MiddleLeft;
				// Labels ending in "(days)" show the amount as a duration, such as "7 d"; all
				// others show a grouped count.
				Txt(row.rectTransform, it.label.EndsWith("(days)") ? string.Format("{0} d", it.amount) : it.amount.ToString("N0"), 21, Gold, new Vector2(200, 0), new Vector2(90, 36), LoginChrome.Heading).alignment = TextAnchor.MiddleRight;
				y += 42;
			}
			// The content height feeds the ScrollRect, so scrolling starts only once the rows
			// overflow the 380-high view.
			_list.sizeDelta = new Vector2(0, y);
			_lootEmpty.gameObject.SetActive(_loot.Count == 0);
		}

		void Spark()
		{
			// Sparks are parented to the panel, the cauldron's parent, so they share its
			// coordinate space and the offset below places them around and above it.
			var s = Img(_cauldron.transform.parent as RectTransform, "Spark", HudArt.Legacy("Login/T_LoginSpark"), new Color(0.5f, 1f, 0.6f, 1f), new Vector2(26, 26));
			// Sparks start 110 units either side of the cauldron centre and 80 to 110 units above
			// it.
			s.rectTransform.anchoredPosition = _cauldron.anchoredPosition + new Vector2(UnityEngine.Random.Range(-110f, 110f), 90 + UnityEngine.Random.Range(-10f, 20f));
			_sparks.Add(s.rectTransform);
		}

		void Update()
		{
			if (!IsOpen) return;
			// Escape closes the window unless a text field has keyboard focus.
			if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !KeyBindings.Typing) { SetOpen(false); return; }
			// Unscaled time keeps the animation running even when the game's time scale is
			// changed.
			float t = Time.unscaledTime;
			// the glow pulses and fades back after a brew
			_brew = Mathf.Max(0f, _brew - Time.unscaledDeltaTime);
			float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
			_glow.color = new Color(0.30f, 1f, 0.45f, 0.22f + 0.12f * pulse + _brew * 0.45f);
			_glow.rectTransform.localScale = Vector3.one * (1f + 0.04f * pulse + _brew * 0.25f);
			_cauldron.localScale = Vector3.one * (1f + 0.015f * Mathf.Sin(t * 3.1f) + _brew * 0.06f);
			// The per-frame spawn chance is 6% at rest and rises to 42% right after a brew (0.06 +
			// 1.2 × 0.3).
			if (UnityEngine.Random.value < 0.06f + _brew * 0.3f) Spark();
			for (int i = _sparks.Count - 1; i >= 0; i--)
			{
				var s = _sparks[i];
				if (s == null) { _sparks.RemoveAt(i); continue; }
				// Sparks rise 90 units a second with a sideways wobble; the index offsets the
				// phase so they sway out of step.
				s.anchoredPosition += new Vector2(Mathf.Sin(t * 3f + i) * 12f, 90f) * Time.unscaledDeltaTime;
				var img = s.GetComponent<Image>();
				// Alpha drops 0.6 a second, so a spark spawned at full alpha lives about 1.7 s and
				// climbs about 150 units.
				var c = img.color; c.a -= Time.unscaledDeltaTime * 0.6f; img.color = c;
				if (c.a <= 0f) { Destroy(s.gameObject); _sparks.RemoveAt(i); }
			}
			if (Time.frameCount % 15 == 0) Refresh();
		}

		// -- helpers ---------------------------------------------------------
		static readonly Color Gold = new Color(1f, 0.84f, 0.30f);
		static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);
		static readonly Color Mojo = new Color(0.45f, 1f, 0.55f);

		/// <summary>
		/// Images start non-raycastable; callers that need clicks turn raycastTarget back on.
		/// </summary>
		static Image Img(RectTransform parent, string name, Sprite s, Color c, Vector2 size)
		{
			var go = new GameObject(name, typeof(RectTransform), typeof(Image));
			go.transform.SetParent(parent, false);
			var img = go.GetComponent<Image>();
			img.sprite = s; img.color = c; img.raycastTarget = false;
			img.rectTransform.sizeDelta = size;
			return img;
		}
		/// <summary>
		/// Overflow in both directions means long text spills past the box instead of being
		/// clipped.
		/// </summary>
		static Text Txt(RectTransform parent, string text, int size, Color c, Vector2 pos, Vector2 box, Font font)
		{
			// every literal we put on screen goes through L10n
			text = L10n.T(text);
			var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
			go.transform.SetParent(parent, false);
			var t = go.GetComponent<Text>();
			t.font = font; t.fontSize = size; t.color = c; t.text = text;
			t.alignment = TextAnchor.MiddleCenter; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
			t.raycastTarget = false;
			t.rectTransform.anchoredPosition = pos; t.rectTransform.sizeDelta = box;
			return t;
		}
		static Image Button(RectTransform parent, string label, Vector2 pos, Vector2 size, Color bg, UnityEngine.Events.UnityAction click, out Text text)
		{
			// Translating first makes the GameObject name "Btn_" plus the translated label;
			// ShowSaba's name match depends on this.
			label = L10n.T(label);
			var img = Img(parent, "Btn_" + label, null, bg, size);
			img.raycastTarget = true;
			img.rectTransform.anchoredPosition = pos;
			img.gameObject.AddComponent<Button>().onClick.AddListener(click);
			// a green-leaning colour reads 'primary', all others 'secondary'
			UiStyle.Button(img, bg.g > bg.r ? UiStyle.Kind.Primary : UiStyle.Kind.Secondary);
			// the caption uses the chrome's display font
			text = Txt(img.rectTransform, label, 22, Gold, Vector2.zero, size, LoginChrome.Heading);
			return img;
		}
		// One tab: pressed shows the brass 'active', idle the quiet 'secondary' pouch.
		Image Tab(RectTransform parent, string label, Vector2 pos, bool on, UnityEngine.Events.UnityAction click)
		{
			// The brown background yields Secondary styling; the fill below then overrides it with
			// the active or idle tab colour.
			var b = Button(parent, label, pos, new Vector2(320, 50), new Color(0.32f, 0.20f, 0.09f, 1f), click, out var txt);
			b.color = UiStyle.Fill(on ? UiStyle.Kind.Active : UiStyle.Kind.Secondary);
			txt.fontSize = 24;
			return b;
		}

		// Test hooks: throw a pot of Mojo on the fire and read what comes out
		public void DebugThrow(int amount) { _amount = amount; Refresh(); StartRitual(); }
		/// <summary>
		/// Switches tabs directly, without a click.
		/// </summary>
		public void DebugSaba(bool saba) { ShowSaba(saba); }
		public int LootKinds => _loot.Count;
		/// <summary>
		/// Sums amounts across all rows, day-based gifts included.
		/// </summary>
		public int LootTotal { get { int n = 0; foreach (var l in _loot) n += l.amount; return n; } }
		/// <summary>
		/// Returns an empty string before Build has created the status text.
		/// </summary>
		public string StatusText => _status != null ? _status.text : "";
	}
}
