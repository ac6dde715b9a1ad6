/*
 * Builds the server-choice page of the login flow and keeps every row's status live. Build lays
 * out one clickable card per entry of RealmCatalog.All and highlights the one matching
 * RealmCatalog.Selected. A click writes the row's realm back to RealmCatalog.Selected and
 * re-highlights all rows. Update starts a `realms` query roughly every three seconds when none is
 * outstanding, and draws each row's text and dot from fields that the query's continuation fills
 * in. Those Row objects are the only state shared between the continuation and the per-frame
 * drawing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
	/// <summary>
	/// The second login page: choose a world server. Each row shows a live
	/// status — aboard count and round-trip — fetched from the master with
	/// `realms`, summed over the world's port block. The picked realm lives
	/// on RealmCatalog.Selected.
	/// </summary>
	public sealed class ServerSelectPanel : MonoBehaviour
	{
		static readonly Color Gold = new(0.96f, 0.80f, 0.42f);
		/// <summary>
		/// One per realm: the widgets are set in Build, and state, ms, players, cap and full are
		/// written by Ask's continuation and read by Update.
		/// </summary>
		sealed class Row
		{
			public Realm realm;
			public Image plate;
			public Text status;
			public Image dot;
			public int state = -2;    // -2 asking, -1 offline, 0 online
			/// <summary>
			/// -1 until the first reply arrives; the same measured value is written to every row.
			/// </summary>
			public long ms = -1;
			public int players;
			public int cap;
			public bool full;
		}

		readonly List<Row> _rows = new();
		float _nextPing;
		/// <summary>
		/// Prevents overlapping queries; it is set in Ask and cleared at the end of its
		/// continuation.
		/// </summary>
		bool _asking;

		public void Build(Transform parent, Vector2 pos, Vector2 size)
		{
			var panel = new GameObject("ServerSelectPanel", typeof(RectTransform), typeof(Image));
			panel.transform.SetParent(parent, false);
			var pr = panel.GetComponent<RectTransform>();
			pr.sizeDelta = size; pr.anchoredPosition = pos;
			var bg = panel.GetComponent<Image>();
			HudArt.Get("menu_window", 40f);
			UiStyle.Window(bg, 22f);

			var title = Txt(panel.transform, "Choose your Server",
				new Vector2(0, size.y * 0.5f - 60), 34, size.x - 80, LoginChrome.Heading);
			title.color = Gold;
			Shadow(title);

			var realms = RealmCatalog.All;
			var sel = RealmCatalog.Selected;
			// The first card's centre is 140 units below the top edge; each further card is 108
			// lower, a 92-unit card plus a 16-unit gap.
			float y = size.y * 0.5f - 140;
			foreach (var realm in realms)
			{
				var row = new Row { realm = realm };
				var plate = new GameObject("Realm_" + realm.id,
					typeof(RectTransform), typeof(Image), typeof(Button));
				plate.transform.SetParent(panel.transform, false);
				var prt = plate.GetComponent<RectTransform>();
				prt.sizeDelta = new Vector2(size.x - 90, 92);
				prt.anchoredPosition = new Vector2(0, y);
				row.plate = plate.GetComponent<Image>();
				UiStyle.Card(row.plate, 12f);

				var name = Txt(plate.transform, realm.name,
					new Vector2(-34, 16), 28, size.x - 230, LoginChrome.Heading, TextAnchor.MiddleLeft);
				name.color = LoginChrome.Foam;
				var region = Txt(plate.transform, realm.region,
					new Vector2(-34, -18), 19, size.x - 230, LoginChrome.Italic, TextAnchor.MiddleLeft);
				region.color = new Color(0.8f, 0.85f, 0.82f, 0.85f);

				// A placeholder until Update replaces it on the first frame.
				row.status = Txt(plate.transform, "…",
					new Vector2(size.x * 0.5f - 146, -18), 19, 160, LoginChrome.Body, TextAnchor.MiddleRight);
				row.status.color = new Color(0.8f, 0.85f, 0.82f);

				var d = new GameObject("Dot", typeof(RectTransform), typeof(Image));
				d.transform.SetParent(plate.transform, false);
				row.dot = d.GetComponent<Image>();
				row.dot.rectTransform.sizeDelta = new Vector2(14, 14);
				row.dot.rectTransform.anchoredPosition = new Vector2(size.x * 0.5f - 90, 16);
				row.dot.color = new Color(0.6f, 0.6f, 0.6f);

				// Each listener captures its own row, so a click selects exactly that card.
				var captured = row;
				plate.GetComponent<Button>().onClick.AddListener(() => Select(captured));
				_rows.Add(row);
				y -= 108;
				// RealmCatalog.Selected is dereferenced here, so it must be non-null whenever any
				// realm is listed.
				if (realm.id == sel.id) Highlight(row);
			}
			// With an empty catalog no rows exist, so Update and Ask have nothing to fill and only
			// this notice shows.
			if (realms.Length == 0)
			{
				var none = Txt(panel.transform, "No servers listed (realms.json).",
					Vector2.zero, 22, size.x - 80, LoginChrome.Italic);
				none.color = LoginChrome.Foam;
			}

			var foot = Txt(panel.transform, "Your captain sails on every server.",
				new Vector2(0, -size.y * 0.5f + 60), 20, size.x - 80, LoginChrome.Italic);
			foot.color = new Color(0.93f, 0.95f, 0.9f, 0.8f);
		}

		void Select(Row row)
		{
			RealmCatalog.Selected = row.realm;
			// Exactly one row stays highlighted: the clicked one on, all others off.
			foreach (var r in _rows) Highlight(r, r == row);
		}

		void Highlight(Row row, bool on = true)
		{
			if (row.plate == null) return;
			row.plate.color = on ? new Color(0.30f, 0.21f, 0.07f, 0.75f) : UiStyle.CardFill;
			var o = row.plate.GetComponent<Outline>();
			// The outline is added once and then reused; switching off makes it transparent rather
			// than removing it.
			if (o == null) o = row.plate.gameObject.AddComponent<Outline>();
			o.effectColor = on ? new Color(1f, 0.80f, 0.35f, 0.9f) : new Color(0, 0, 0, 0);
			o.effectDistance = new Vector2(3, -3);
		}

		void Start()
		{
			// Re-applied at Start so the highlight matches RealmCatalog.Selected as of the first
			// frame, not just as of Build.
			foreach (var r in _rows) Highlight(r, r.realm.id == RealmCatalog.Selected.id);
		}

		// ---- live status --------------------------------------------------

		void Update()
		{
			if (Time.unscaledTime >= _nextPing && !_asking)
			{
				// The next query is scheduled 3 s after the send, and sending is skipped while one
				// is in flight: sent at t = 10 with a 2 s reply, the next goes at t ≥ 13.
				_nextPing = Time.unscaledTime + 3;
				Ask();
			}
			foreach (var row in _rows)
			{
				if (row.status == null) continue;
				if (row.state == -2) { row.status.text = "checking…"; continue; }
				bool on = row.state >= 0;
				// Precedence is offline, then Full, then the capacity form when a cap is known,
				// else the bare player count.
				row.status.text = !on ? L10n.T("offline")
					: row.full ? L10n.T("Full")
					: row.cap > 0 ? L10n.F("{0}/{1} aboard · {2} ms", row.players, row.cap, row.ms)
					: L10n.F("{0} aboard · {1} ms", row.players, row.ms);
				// The dot is red when offline, orange when full, green under 80 ms and amber
				// otherwise.
				row.dot.color = !on ? new Color(0.85f, 0.25f, 0.2f)
					: row.full ? new Color(0.95f, 0.55f, 0.15f)
					: row.ms < 80 ? new Color(0.35f, 0.9f, 0.45f) : new Color(0.95f, 0.75f, 0.25f);
			}
		}

		void Ask()
		{
			_asking = true;
			var sw = Stopwatch.StartNew();
			ProfileClient.Send(new ProfileRequest { op = "realms" }, 2000).ContinueWith(t =>
			{
				long ms = sw.ElapsedMilliseconds;
				// A faulted or cancelled request counts as no servers, so every row turns offline.
				var res = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
				var all = res != null && res.ok && res.servers != null
					? res.servers : System.Array.Empty<LiveServer>();
				// Every map server in the world's 100-port block adds its
				// players; the base port decides online state and capacity.
				var catalog = MapCatalog.Load();
				var start = catalog != null ? catalog.Get(catalog.startMapId) : null;
				// 7777 is used as the base port when there is no catalog or no start map.
				int baseP = start != null ? start.port : 7777;
				foreach (var row in _rows)
				{
					bool on = false;
					int players = 0, cap = 0;
					bool full = false;
					foreach (var s in all)
					{
						// Removing the realm's offset maps its ports onto the base block: with
						// base 7777 and offset 1000, port 8790 gives 7790 and adds its players,
						// and port 8777 gives 7777, the base.
						int b = s.port - row.realm.portOffset;
						if (b < baseP || b >= baseP + 100) continue;
						players += s.players;
						if (b == baseP)
						{
							on = true;
							cap = s.cap;
							// A cap of 0 means no limit, so such a server never counts as full.
							full = s.cap > 0 && s.players >= s.cap;
						}
					}
					row.state = on ? 0 : -1;
					row.players = players;
					row.cap = cap;
					row.full = full;
					// ms is the round trip of the whole query, so all rows show the same figure.
					row.ms = ms;
				}
				_asking = false;
			});
		}

		// ---- helpers ------------------------------------------------------

		static Text Txt(Transform parent, string value, Vector2 pos, int size, float width,
			Font font, TextAnchor anchor = TextAnchor.MiddleCenter)
		{
			value = L10n.T(value);
			var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
			go.transform.SetParent(parent, false);
			var rt = go.GetComponent<RectTransform>();
			// The box is 1.6 times the font size tall, leaving room for the line height.
			rt.sizeDelta = new Vector2(width, size * 1.6f);
			rt.anchoredPosition = pos;
			var t = go.GetComponent<Text>();
			t.text = value; t.font = UiFonts.For(font); t.fontSize = size;
			t.alignment = anchor; t.raycastTarget = false;
			return t;
		}

		static void Shadow(Text t)
		{
			var s = t.gameObject.AddComponent<Shadow>();
			s.effectColor = new Color(0, 0, 0, 0.85f);
			s.effectDistance = new Vector2(2, -2);
		}
	}
}
