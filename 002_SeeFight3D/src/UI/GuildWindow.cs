/*
 * Draws a guild overlay in Unity for founding, finding and joining a guild, and for running one:
 * overview, announcements, members, islands and treasury. Ensure creates a single GameObject, and
 * Build lays out the fixed chrome once, then hides it. Open sends two read commands through Call,
 * which stores the reply in _rep or _list and then calls Rebuild. Rebuild destroys the left
 * column, tab bar and body and recreates them from that reply plus view-state fields such as _tab,
 * _memView and the selections. Update polls every 15 seconds and redraws when island news or the
 * chat roster changes. Island orders and donations bypass Call.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Events;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The guild screen (G): found one or join one, and once there, its overview,
    /// announcements, members, islands and treasury. Every change is a command to the
    /// profile server; this screen only draws the verdict and reloads.
    /// </summary>
    public sealed class GuildWindow : MonoBehaviour
    {
        /// <summary>
        /// Panel size in canvas units, scaled against the 1920x1080 reference set in Build.
        /// MaxMembers appears only in the "n / 50" member counts; nothing in this class enforces
        /// it.
        /// </summary>
        private const float W = 1280f;
        private const float H = 800f;
        private const int MaxMembers = 50;

        private RectTransform _win;
        private RectTransform _body;
        private RectTransform _left;
        private RectTransform _tabs;
        /// <summary>
        /// Bottom status line. Status writes it in green for success or red for errors and prompts,
        /// and Confirm uses it for its second-click prompt.
        /// </summary>
        private Text _status;
        private Text _sub;
        private bool _open;
        /// <summary>
        /// True while a mutating command awaits its reply. During that time Call drops further
        /// mutations, and the Button helper ignores clicks. Polls and HudPointer clicks, such as
        /// the close icon and selectable rows, are not blocked.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Last guild reply from any command other than guild_list. It stays null until the first
        /// answer arrives, so InGuild is false and the join screen shows.
        /// </summary>
        private GuildReply _rep;
        /// <summary>
        /// Raw state string behind _rep. Call compares a new guild_me state against it so that an
        /// unchanged poll does not rebuild the screen and steal focus from an open field.
        /// </summary>
        private string _repJson;
        /// <summary>
        /// Guild search results from the last guild_list reply; BuildNone lists them.
        /// </summary>
        private List<GuildSummary> _list;
        /// <summary>
        /// Last submitted search text. Open re-sends it, and BuildNone puts it back into the
        /// freshly built query field.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// These three point at input fields that Rebuild recreates, so they always refer to the
        /// widgets currently on screen.
        /// </summary>
        private InputField _name;
        private InputField _tag;
        private InputField _query;
        /// <summary>
        /// Whether a guild founded from the join screen starts open to anyone; the toggle button
        /// flips it and rebuilds.
        /// </summary>
        private bool _newOpen = true;
        /// <summary>
        /// Unscaled time of the next guild_me poll. A donation pulls it forward to two seconds from
        /// the click.
        /// </summary>
        private float _pollAt;
        /// <summary>
        /// Starts at -1 so the first roster check in Update always differs and triggers a redraw.
        /// </summary>
        private int _rosterSeen = -1;
        /// <summary>
        /// Active tab, 0 to 4, indexing TabNames and TabSubs and choosing the builder in Rebuild's
        /// switch.
        /// </summary>
        private int _tab;
        /// <summary>
        /// While the description editor or the new-announcement page is open, Update skips its poll
        /// so a reload does not wipe what is being typed.
        /// </summary>
        private bool _editing;
        private bool _noteNew;
        /// <summary>
        /// Id of the announcement shown on the right; BuildNotes repairs it when that id disappears
        /// from the reply.
        /// </summary>
        private string _noteSel;
        /// <summary>
        /// Sub-view of the members tab: 0 is the member list, 1 the ranks grid, 2 the applications
        /// list.
        /// </summary>
        private int _memView;
        /// <summary>
        /// Member filter text, kept across rebuilds and applied by hiding rows rather than
        /// rebuilding.
        /// </summary>
        private string _memSearch = "";
        /// <summary>
        /// Log kinds shown in the overview logbook; all four filters start switched on.
        /// </summary>
        private readonly HashSet<string> _logShow = new HashSet<string> { "member", "donation", "payout", "info" };
        /// <summary>
        /// Rank-rights masks being edited. -1 means "not loaded": BuildRanks seeds them from the
        /// guild, and Call resets both to -1 after any successful mutation so the grid reloads from
        /// the new reply.
        /// </summary>
        private int _officerDraft = -1;
        private int _memberDraft = -1;
        /// <summary>
        /// Uid of the member selected for a payout; BuildTreasury falls back to the first sorted
        /// member when it is null or no longer in the guild.
        /// </summary>
        private string _payTo;
        /// <summary>
        /// Armed confirmation: the key of the action waiting for a second click and the time it was
        /// armed.
        /// </summary>
        private string _confirmKey;
        private float _confirmAt;
        /// <summary>
        /// Index of the selected island, clamped into range on each islands rebuild.
        /// </summary>
        private int _isleSel;
        /// <summary>
        /// Last GuildIslands.Live object drawn. It is compared by reference, so any new Live
        /// instance triggers a redraw whatever its content.
        /// </summary>
        private object _isleSeen;

        private static readonly Color Gold = new Color(1f, 0.88f, 0.58f);
        private static readonly Color Muted = new Color(0.74f, 0.79f, 0.86f);
        private static readonly Color Body = new Color(0.93f, 0.92f, 0.88f);
        private static readonly Color Purple = new Color(0.73f, 0.65f, 1f);

        /// <summary>
        /// Tab labels. The index matches _tab, the Rebuild switch and the parallel TabSubs array,
        /// so the order of both arrays and the switch cases must stay in step.
        /// </summary>
        private static readonly string[] TabNames =
            { "Overview", "Announcements", "Members", "Guild Islands", "Treasury" };

        private static readonly string[] TabSubs =
        {
            "Your guild at a glance: its details, its description and the logbook.",
            "Messages from the guild's officers to every member.",
            "The crew of the guild: ranks, donations and what each rank may do.",
            "Islands guilds fight for: take every tower, the guild with the most damage holds the island.",
            "The guild's gold and pearls: donate, and pay out to members (10% fee).",
        };

        /// <summary>
        /// Rows of the ranks grid, top to bottom. Each GuildRight is treated as a bit flag:
        /// BuildRanks tests and XORs it against the rights masks, and Can tests it against the
        /// role's mask.
        /// </summary>
        private static readonly (GuildRight, string)[] RightRows =
        {
            (GuildRight.EditInfo, "Edit the guild's details"),
            (GuildRight.Applications, "Decide applications"),
            (GuildRight.Kick, "Remove members"),
            (GuildRight.Announce, "Post announcements"),
            (GuildRight.Payout, "Pay out from the treasury"),
            (GuildRight.ManageRanks, "Promote and demote"),
        };

        public static GuildWindow Instance { get; private set; }
        /// <summary>
        /// False before Ensure has ever run, and false while the window is hidden.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._open;

        /// <summary>
        /// Creates the window on first use and returns the existing one afterwards. In batch mode
        /// it returns null, so callers must check. AddComponent runs Awake at once, which sets
        /// Instance before Build starts.
        /// </summary>
        public static GuildWindow Ensure()
        {
            if (Application.isBatchMode) return null;
            if (Instance != null) return Instance;
            var go = new GameObject("GuildWindow");
            var w = go.AddComponent<GuildWindow>();
            w.Build();
            return w;
        }

        /// <summary>
        /// Opens or closes the window; does nothing in batch mode, where Ensure returns null.
        /// </summary>
        public static void Toggle()
        {
            var w = Ensure();
            if (w == null) return;
            if (w._open) w.Close(); else w.Open();
        }

        private void Awake() { Instance = this; }
        /// <summary>
        /// Clears the static only if it still points at this component, so a second instance being
        /// destroyed does not orphan the first.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Builds the fixed chrome once: a full-screen dimmer, the panel with icon, title and close
        /// button, and empty holders for the tab bar, subtitle strip, left column, body and status
        /// line. Everything drawn later goes into _tabs, _left and _body. The canvas ends inactive
        /// until Open.
        /// </summary>
        private void Build()
        {
            var go = new GameObject("GuildCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 122;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 0.5 blends width- and height-based scaling, so the fixed 1280x800 panel
            // keeps its proportions on wide and tall screens.
            scaler.matchWidthOrHeight = 0.5f;

            // The dimmer stretches over the whole screen and is a raycast target, so clicks
            // outside the panel hit it instead of the game UI behind.
            var dim = Img(go.transform, new Color(0, 0, 0, 0.45f), Vector2.zero);
            dim.rectTransform.anchorMin = Vector2.zero;
            dim.rectTransform.anchorMax = Vector2.one;
            dim.raycastTarget = true;

            var panel = Img(go.transform, Color.white, new Vector2(W, H));
            UiStyle.Window(panel, 22f);
            panel.raycastTarget = true;
            _win = panel.rectTransform;
            _win.anchoredPosition = new Vector2(0f, 10f);

            var icon = Img(_win, Color.white, new Vector2(66, 66));
            icon.sprite = HudArt.Get("menu_guild");
            icon.preserveAspect = true;
            Place(icon.rectTransform, new Vector2(62, -50));
            var title = Txt(_win, L10n.T("Guild"), LoginChrome.Heading, 40, Gold, TextAnchor.MiddleLeft,
                new Vector2(700, 52));
            Place(title.rectTransform, new Vector2(460f, -50f));

            var close = Img(_win, Color.white, new Vector2(46, 46));
            close.sprite = HudArt.Get("menu_close");
            close.raycastTarget = true;
            Place(close.rectTransform, new Vector2(-24f, -24f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            // The close icon uses HudPointer rather than the Button helper, so it still closes the
            // window while a command is in flight.
            close.gameObject.AddComponent<HudPointer>().Click = () => Close();
            TouchPad.Add(close.rectTransform, 100f, 100f);

            // Tab bar band from 94 to 142 units below the panel top, inset 30 on each side.
            _tabs = Holder(_win, "Tabs");
            _tabs.anchorMin = new Vector2(0, 1);
            _tabs.anchorMax = new Vector2(1, 1);
            _tabs.pivot = new Vector2(0.5f, 1);
            _tabs.offsetMin = new Vector2(30, -142);
            _tabs.offsetMax = new Vector2(-30, -94);

            // Subtitle strip just under the tabs. Card styling is applied first and the colour is
            // then set again so the strip stays translucent.
            var desc = Img(_win, new Color(0, 0, 0, 0.32f), Vector2.zero);
            UiStyle.Card(desc, 10f);
            desc.color = new Color(0, 0, 0, 0.32f);
            desc.rectTransform.anchorMin = new Vector2(0, 1);
            desc.rectTransform.anchorMax = new Vector2(1, 1);
            desc.rectTransform.pivot = new Vector2(0.5f, 1);
            desc.rectTransform.offsetMin = new Vector2(30, -186);
            desc.rectTransform.offsetMax = new Vector2(-30, -150);
            _sub = Txt(desc.rectTransform, "", UiFonts.Regular, 17, Muted, TextAnchor.MiddleLeft, Vector2.zero);
            _sub.fontStyle = FontStyle.Italic;
            Stretch(_sub.rectTransform, 18f, 0f, -18f, 0f);

            // Left column 270 units wide (x 30 to 300). The body starts at 312, leaving a 12-unit
            // gap; both stop 56 above the bottom to leave room for the status line at y 28.
            _left = Holder(_win, "Left");
            _left.anchorMin = new Vector2(0, 0);
            _left.anchorMax = new Vector2(0, 1);
            _left.pivot = new Vector2(0, 0.5f);
            _left.offsetMin = new Vector2(30, 56);
            _left.offsetMax = new Vector2(300, -196);

            _body = Holder(_win, "Body");
            _body.anchorMin = Vector2.zero;
            _body.anchorMax = Vector2.one;
            _body.offsetMin = new Vector2(312, 56);
            _body.offsetMax = new Vector2(-30, -196);

            _status = Txt(_win, "", UiFonts.Regular, 17, Gold, TextAnchor.MiddleCenter, new Vector2(1200, 26));
            Place(_status.rectTransform, new Vector2(0, 28), new Vector2(0.5f, 0f));

            go.SetActive(false);
        }

        // ---------------- open / close ----------------

        public void Open()
        {
            _open = true;
            _win.parent.gameObject.SetActive(true);
            _status.text = "";
            Call("guild_me", null, null);
            Call("guild_list", r => r.line = _search, null);
        }

        public void Close()
        {
            // Only hides the canvas. The component, its state and its Update keep running, so the
            // guild key still toggles it back.
            _open = false;
            _win.parent.gameObject.SetActive(false);
        }

        /// <summary>Test seam: shows a guild tab (and a members view) without a login.</summary>
        public void DebugTab(int tab, int memView = 0)
        {
            _tab = tab;
            _memView = memView;
            _editing = false;
            _noteNew = false;
            Rebuild();
        }

        /// <summary>
        /// Runs every frame, even while closed, because only the child canvas is hidden. While the
        /// window is open it closes on Escape unless a text field has input, redraws the islands or
        /// member tab when their live sources change, and schedules polls.
        /// </summary>
        private void Update()
        {
            if (KeyBindings.Pressed(Bind.Guild)) Toggle();
            if (!_open) return;
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame
                && !KeyBindings.Typing) Close();
            // A fresh island message redraws the islands tab while it is shown.
            if (_tab == 3 && InGuild && !KeyBindings.Typing && _isleSeen != (object)GuildIslands.Live)
            {
                _isleSeen = GuildIslands.Live;
                Rebuild();
            }
            // Who is on the chat roster is the presence the member list shows.
            if (_open && InGuild && _tab == 2 && _memView == 0 && ChatHud.Instance != null && !KeyBindings.Typing)
            {
                var n = ChatHud.Instance.Roster.Count;
                if (n != _rosterSeen) { _rosterSeen = n; Rebuild(); }
            }
            // Never re-poll while the player is interacting: that reload would shift
            // the list under their finger.
            if (Time.unscaledTime > _pollAt && !_busy && !_editing && !_noteNew && !KeyBindings.Typing)
            {
                _pollAt = Time.unscaledTime + 15f;
                Call("guild_me", null, null);
            }
        }

        // ---------------- plumbing ----------------

        /// <summary>Sends one command to the profile server.</summary>
        public void Call(string op, System.Action<ProfileRequest> fill, string done) =>
            Call(op, fill, done, null);

        /// <summary>
        /// Sends one profile command and applies the answer. fill writes op-specific fields into
        /// the request, done is the success message, and after replaces the automatic Rebuild. A
        /// failure or exception shows a red status and leaves _rep untouched. On success,
        /// guild_list replaces _list and any other op replaces _rep.
        /// </summary>
        public async void Call(string op, System.Action<ProfileRequest> fill, string done,
            System.Action after)
        {
            // a mutation never runs twice; a poll may always bring a fresher picture.
            bool blocks = op != "guild_me" && op != "guild_list";
            if ((_busy && blocks)) return;
            var req = new ProfileRequest { op = op, token = ClientSession.Token };
            fill?.Invoke(req);
            bool mutate = !(op == "guild_list" || op == "guild_me");
            if (mutate) _busy = true;
            ProfileResponse resp = null;
            // A thrown exception is logged and then handled like a missing answer.
            try { resp = await ProfileClient.Send(req, 6000); }
            catch (System.Exception e) { Debug.LogWarning("[SeeFight3D] Guild call: " + e.Message); }
            // _busy is cleared before the follow-up runs, which lets an after action chain a
            // second mutation, as the description Save does.
            if (mutate) _busy = false;
            // Unity's overloaded equality reports a destroyed component as null, so a reply
            // arriving after destruction touches nothing.
            if (this == null) return;                    // the window was closed while we waited.
            if (resp == null) { Status(L10n.T("The harbour office did not answer."), false); return; }
            if (!resp.ok) { Status(resp.error, false); return; }
            // Only a guild_me reply can be "unchanged": it counts as changed when its state string
            // differs from _repJson. Every other op forces a rebuild.
            bool changed = op != "guild_me" || resp.state != _repJson;
            // An empty state string yields no reply object, and the stored data stays as it was.
            var reply = string.IsNullOrEmpty(resp.state)
                ? null
                : JsonUtility.FromJson<GuildReply>(resp.state);
            if (reply != null)
            {
                // A guild_list reply replaces only the search results; a null list there shows as
                // "No guilds yet".
                if (op == "guild_list") _list = reply.list;
                else
                {
                    _rep = reply; _repJson = resp.state;
                }
            }
            if (!string.IsNullOrEmpty(done)) Status(done, true);
            // After a mutation, the chat is nudged and both rank drafts are reset, so the ranks
            // grid reloads from the new reply instead of keeping stale edits.
            if (mutate) { ChatHud.Instance?.GuildChangedHint(); _officerDraft = _memberDraft = -1; }
            // A follow-up action runs even when nothing changed, and it takes over responsibility
            // for any rebuild.
            if (after != null) after();
            else if (changed) Rebuild();
        }

        /// <summary>
        /// Read-only views of the latest reply, the search results and the status text.
        /// </summary>
        public GuildReply Reply => _rep;
        public System.Collections.Generic.List<GuildSummary> Listed => _list;
        public string StatusText => _status != null ? _status.text : "";

        /// <summary>
        /// A null message clears the line. Green marks success; red covers both errors and
        /// confirmation prompts.
        /// </summary>
        private void Status(string s, bool good)
        {
            _status.text = s ?? "";
            _status.color = good ? new Color(0.60f, 1f, 0.62f) : new Color(1f, 0.60f, 0.50f);
        }

        /// <summary>Two clicks for anything that cannot be undone.</summary>
        private void Confirm(string key, string ask, System.Action act)
        {
            if (_confirmKey == key && Time.unscaledTime - _confirmAt < 4f)
            { _confirmKey = null; act(); return; }
            _confirmKey = key; _confirmAt = Time.unscaledTime;
            Status(ask, false);
        }

        // ---------------- screens ----------------

        private bool InGuild => _rep != null && _rep.InGuild;
        private Guild G => _rep.mine;
        private string Role => _rep.myRole;
        /// <summary>
        /// True only when every bit of r is set in the mask that the guild returns for the player's
        /// role.
        /// </summary>
        private bool Can(GuildRight r) => InGuild && (G.Rights(Role) & r) == r;

        /// <summary>(Re)builds the left column, the tab bar, then the screen for the
        /// active tab.</summary>
        private void Rebuild()
        {
            Clear(_body);
            Clear(_left);
            Clear(_tabs);
            BuildLeft();

            if (!InGuild)
            {
                _sub.text = L10n.T("You are not in a guild yet: found one, or find one to join.");
                BuildNone();
                return;
            }

            // Tabs run left to right with 10-unit gaps; the islands tab is 236 wide and the rest
            // 196, giving x positions 0, 206, 412, 618 and 864.
            float x = 0;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Each lambda captures its own copy of the index. Switching tabs also leaves any
                // open editor or composer.
                int t = i;
                Button(_tabs, L10n.T(TabNames[i]), new Vector2(x, 0f),
                    new Vector2(i == 3 ? 236f : 196f, 46f),
                    _tab == i ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                    () => { _tab = t; _editing = false; _noteNew = false; Rebuild(); },
                    new Vector2(0, 0.5f), new Vector2(0, 0.5f));
                x += (i == 3 ? 236f : 196f) + 10f;
            }
            _sub.text = L10n.T(TabSubs[_tab]);

            switch (_tab)
            {
                case 0: BuildOverview(); break;
                case 1: BuildNotes(); break;
                case 2: BuildMembers(); break;
                case 3: BuildIslands(); break;
                case 4: BuildTreasury(); break;
            }
        }

        /// <summary>
        /// The portrait fills the top two thirds. The card below shows the treasury and recruiting
        /// state, or a pitch for joining when the player has no guild.
        /// </summary>
        private void BuildLeft()
        {
            var portrait = Img(Card(_left, new Vector2(0f, 0.34f), new Vector2(1f, 1f)), Color.white, Vector2.zero);
            portrait.sprite = HudArt.Get("guild_portrait");
            portrait.preserveAspect = true;
            Stretch(portrait.rectTransform, 6f, 6f, -6f, -6f);

            var funds = Card(_left, new Vector2(0f, 0f), new Vector2(1f, 0.33f));
            Head(funds, InGuild ? L10n.T("Guild funds") : L10n.T("No guild"), 0f, TextAnchor.MiddleCenter);
            if (!InGuild)
            {
                Place(Txt(funds, L10n.T("Captains in a guild share a chat, a treasury and a place in the Hall of Fame."),
                        UiFonts.Regular, 15, Muted, TextAnchor.UpperCenter, new Vector2(240f, 120f)).rectTransform,
                    new Vector2(0f, -110f), new Vector2(0.5f, 1f));
                return;
            }
            Money(funds, HudArt.Legacy("HudV2/Econ/cur_gold"), G.gold, -78f, Gold);
            Money(funds, HudArt.Legacy("HudV2/Econ/cur_pearl"), G.pearls, -122f, Body);
            Place(Txt(funds, G.open ? L10n.T("Recruiting") : L10n.T("By application"), UiFonts.SemiBold, 15,
                    G.open ? new Color(0.6f, 1f, 0.62f) : Muted, TextAnchor.MiddleCenter, new Vector2(240f, 24f)).rectTransform,
                new Vector2(0f, 22f), new Vector2(0.5f, 0f));
        }

        /// <summary>
        /// Icon at x 40 and amount left-aligned from x 66, both measured y units below the card
        /// top. N0 adds group separators in the current culture, so 1234567 reads as 1,234,567 in
        /// English.
        /// </summary>
        private void Money(RectTransform p, Sprite s, long v, float y, Color c)
        {
            var icon = Img(p, Color.white, new Vector2(30f, 30f));
            icon.sprite = s;
            icon.preserveAspect = true;
            Place(icon.rectTransform, new Vector2(40f, y), new Vector2(0f, 1f));
            Place(Txt(p, v.ToString("N0"), UiFonts.SemiBold, 24, c, TextAnchor.MiddleLeft, new Vector2(190f, 32f)).rectTransform,
                new Vector2(66f, y), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        }

        /// <summary>
        /// Join screen: the left card founds a guild, the right card searches and lists guilds with
        /// a Join or Apply button on each row.
        /// </summary>
        private void BuildNone()
        {
            var found = Card(_body, new Vector2(0f, 0f), new Vector2(0.42f, 1f));
            Head(found, L10n.T("Found a guild"), 0f, TextAnchor.MiddleCenter);
            _name = Field(found, L10n.T("Guild name"), -80f, 24, 300f);
            _tag = Field(found, L10n.T("Tag (2-4 letters)"), -140f, 4, 300f);
            Button(found, _newOpen ? L10n.T("Open: anyone may join") : L10n.T("Closed: by application"),
                new Vector2(0f, -200f), new Vector2(300f, 44f), UiStyle.Kind.Normal,
                () => { _newOpen = !_newOpen; Rebuild(); });
            // guild_create carries the name in user, the tag in pass and openness in release. The
            // 24 and 4 character limits exist only in the input fields.
            Button(found, L10n.T("Found the guild"), new Vector2(0f, -262f), new Vector2(300f, 50f), UiStyle.Kind.Primary,
                () => Call("guild_create", r =>
                {
                    r.user = _name.text;
                    r.pass = _tag.text;
                    r.release = _newOpen;
                }, L10n.T("Your guild is founded.")));
            // Shown when the reply names a pending application.
            if (!string.IsNullOrEmpty(_rep?.pending))
            {
                Place(Txt(found, L10n.T("Your application is waiting for an answer."), UiFonts.Regular, 16, Muted,
                        TextAnchor.MiddleCenter, new Vector2(300f, 40f)).rectTransform,
                    new Vector2(0f, -320f), new Vector2(0.5f, 1f));
            }

            var find = Card(_body, new Vector2(0.43f, 0f), new Vector2(1f, 1f));
            Head(find, L10n.T("Find a guild"), 0f, TextAnchor.MiddleCenter);
            // The query field sits 70 left of centre, with the Search button 190 right of centre
            // beside it.
            _query = Field(find, L10n.T("Name or tag…"), -80f, 24, 360f, new Vector2(-70f, 0f));
            _query.text = _search;
            Button(find, L10n.T("Search"), new Vector2(190f, -80f), new Vector2(120f, 42f), UiStyle.Kind.Normal, () =>
            {
                _search = _query.text;
                Call("guild_list", r => r.line = _search, null);
            });
            // The scroll area is built before the empty check, so it is present in both cases.
            var list = Scroll(find, new Vector2(10f, 10f), new Vector2(-10f, -112f));
            if (_list == null || _list.Count == 0)
            {
                Place(Txt(find, L10n.T("No guilds yet: found the first one."), UiFonts.Regular, 17, Muted,
                        TextAnchor.MiddleCenter, new Vector2(400f, 30f)).rectTransform,
                    new Vector2(0f, -150f), new Vector2(0.5f, 1f));
                return;
            }
            // Each row captures its guild's id and openness, so a click acts on the guild shown
            // even if _list changes later.
            foreach (var g in _list)
            {
                var row = Row(list, 58f);
                Place(Txt(row, "<b>[" + g.tag + "] " + g.name + "</b>\n<size=14>" + L10n.F("{0} captains", g.members)
                        + " · " + (g.open ? L10n.T("open") : L10n.T("by application")) + " · " + g.leader + "</size>",
                        UiFonts.Regular, 17, Body, TextAnchor.MiddleLeft, new Vector2(380f, 52f)).rectTransform,
                    new Vector2(14f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
                string id = g.id;
                bool open = g.open;
                // Both labels send guild_join; the open flag only picks the button text and the
                // success message.
                Button(row, open ? L10n.T("Join") : L10n.T("Apply"), new Vector2(-10f, 0f), new Vector2(110f, 38f),
                    UiStyle.Kind.Primary,
                    () => Call("guild_join", r => r.uid = id,
                        open ? L10n.T("Welcome aboard the guild.") : L10n.T("Application sent.")),
                    new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            }
        }

        /// <summary>
        /// Overview tab: a details card with actions, a description card that switches into an
        /// editor, and a filtered logbook underneath.
        /// </summary>
        private void BuildOverview()
        {
            var g = G;
            var info = Card(_body, new Vector2(0f, 0.45f), new Vector2(0.46f, 1f));
            var badge = Img(info, Color.white, new Vector2(78f, 78f));
            badge.sprite = HudArt.Get("menu_guild");
            badge.preserveAspect = true;
            Place(badge.rectTransform, new Vector2(56f, -56f), new Vector2(0f, 1f));
            Place(Txt(info, "[" + g.tag + "] " + g.name, LoginChrome.Heading, 28, Gold, TextAnchor.MiddleLeft,
                    new Vector2(300f, 70f)).rectTransform,
                new Vector2(104f, -56f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

            // A creation time of 0 or below shows a dash instead of a 1970 date.
            string founded = g.created <= 0
                ? "—"
                : DateTimeOffset.FromUnixTimeSeconds(g.created).ToLocalTime().ToString("yyyy-MM-dd");
            var facts = Txt(info,
                "<color=#BCC9DB>" + L10n.T("Leader") + "</color>   " + (g.Leader?.name ?? "—")
                + "\n<color=#BCC9DB>" + L10n.T("Founded") + "</color>   " + founded + "\n"
                + string.Format("<color=#BCC9DB>{0}</color>   {1} / {2}\n", L10n.T("Members"), g.members.Count, MaxMembers)
                + "<color=#BCC9DB>" + L10n.T("Status") + "</color>   "
                + (g.open ? L10n.T("Recruiting: anyone may join") : L10n.T("By application"))
                + "\n<color=#BCC9DB>" + L10n.T("Your rank") + "</color>   <color=#B9A6FF>" + L10n.T(Cap(Role)) + "</color>",
                UiFonts.Regular, 17, Body, TextAnchor.UpperLeft, new Vector2(380f, 150f));
            facts.lineSpacing = 1.25f;
            Place(facts.rectTransform, new Vector2(22f, -108f), new Vector2(0f, 1f), new Vector2(0f, 1f));

            // Action buttons run left to right by accumulating x. Example: with EditInfo, the
            // recruiting button sits at 16, Leave at 194 and Disband at 302; without it, Leave is
            // at 16 and Disband at 124.
            float x = 16f;
            if (Can(GuildRight.EditInfo))
            {
                Button(info, g.open ? L10n.T("Close recruiting") : L10n.T("Open recruiting"), new Vector2(x, 14f),
                    new Vector2(170f, 36f), UiStyle.Kind.Normal,
                    () => Call("guild_open", r => r.release = !g.open, L10n.T("Saved.")),
                    new Vector2(0f, 0f), new Vector2(0f, 0f));
                x += 178f;
            }
            Button(info, L10n.T("Leave"), new Vector2(x, 14f), new Vector2(100f, 36f), UiStyle.Kind.Danger,
                () => Confirm("leave", L10n.T("Click Leave again to leave the guild."),
                    () => Call("guild_leave", null, L10n.T("You left the guild."))),
                new Vector2(0f, 0f), new Vector2(0f, 0f));
            x += 108f;
            // Leadership is recognised by the literal role string "leader", here and in the member
            // and rank views.
            if (Role == "leader")
            {
                Button(info, L10n.T("Disband"), new Vector2(x, 14f), new Vector2(110f, 36f), UiStyle.Kind.Danger,
                    () => Confirm("disband", L10n.T("Click Disband again: the guild and its treasury are gone for good."),
                        () => Call("guild_disband", null, L10n.T("The guild is disbanded."))),
                    new Vector2(0f, 0f), new Vector2(0f, 0f));
            }

            var about = Card(_body, new Vector2(0.47f, 0.45f), new Vector2(1f, 1f));
            Head(about, L10n.T("Description"), 0f, TextAnchor.MiddleLeft);
            // Read mode shows the description, truncated to its box, and the guild message; edit
            // mode needs EditInfo to enter.
            if (!_editing)
            {
                if (Can(GuildRight.EditInfo))
                {
                    Button(about, L10n.T("Edit"), new Vector2(-12f, -24f), new Vector2(90f, 32f), UiStyle.Kind.Normal,
                        () => { _editing = true; Rebuild(); },
                        new Vector2(1f, 1f), new Vector2(1f, 0.5f));
                }
                bool none = string.IsNullOrEmpty(g.description);
                var text = Txt(about, none ? L10n.T("No description yet.") : g.description, UiFonts.Regular, 16,
                    none ? Muted : Body, TextAnchor.UpperLeft, Vector2.zero);
                Stretch(text.rectTransform, 18f, 64f, -18f, -50f);
                text.verticalOverflow = VerticalWrapMode.Truncate;
                var motd = Txt(about, "<color=#BCC9DB>" + L10n.T("Message") + ":</color> "
                        + (string.IsNullOrEmpty(g.motd) ? "—" : g.motd),
                    UiFonts.Regular, 15, Body, TextAnchor.MiddleLeft, Vector2.zero);
                motd.rectTransform.anchorMin = new Vector2(0f, 0f);
                motd.rectTransform.anchorMax = new Vector2(1f, 0f);
                motd.rectTransform.pivot = new Vector2(0.5f, 0f);
                motd.rectTransform.offsetMin = new Vector2(18f, 12f);
                motd.rectTransform.offsetMax = new Vector2(-18f, 56f);
            }
            else
            {
                // Only the leader gets name and tag fields. For others fName and fTag stay null,
                // so guild_edit sends null for both.
                bool leader = Role == "leader";
                InputField fName = null, fTag = null;
                float y = -64f;
                if (leader)
                {
                    fName = Field(about, L10n.T("Guild name"), y, 24, 300f, new Vector2(-70f, 0f));
                    fName.text = g.name;
                    fTag = Field(about, L10n.T("Tag"), y, 4, 110f, new Vector2(150f, 0f));
                    fTag.text = g.tag;
                    y -= 52f;
                }
                var fDesc = Field(about, L10n.T("Description…"), y, 600, 460f, Vector2.zero, null, leader ? 96f : 150f);
                fDesc.text = g.description ?? "";
                // Places the message field 30 units below the description field. Leader: the
                // description is centred at -116 with height 96, so y becomes -116-48-21-30=-215.
                // Others: centre -64 with height 150 gives -190.
                y -= (leader ? 96f : 150f) / 2f + 21f + 30f;
                var fMotd = Field(about, L10n.T("Message for the guild…"), y, 160, 460f);
                fMotd.text = g.motd ?? "";
                // Save reads the fields at click time and sends two commands in sequence.
                // guild_motd runs only if guild_edit succeeded, and the editor closes only after
                // both succeed.
                Button(about, L10n.T("Save"), new Vector2(-110f, 14f), new Vector2(120f, 38f), UiStyle.Kind.Primary, () =>
                {
                    string d = fDesc.text;
                    string m = fMotd.text;
                    string n = fName != null ? fName.text : null;
                    string t = fTag != null ? fTag.text : null;
                    // guild_edit carries the description in line, the name in user and the tag in
                    // pass.
                    Call("guild_edit", r => { r.line = d; r.user = n; r.pass = t; }, null,
                        () => Call("guild_motd", r => r.line = m, L10n.T("Saved."),
                            () => { _editing = false; Rebuild(); }));
                }, new Vector2(1f, 0f), new Vector2(1f, 0f));
                Button(about, L10n.T("Cancel"), new Vector2(-14f, 14f), new Vector2(90f, 38f), UiStyle.Kind.Normal,
                    () => { _editing = false; Rebuild(); },
                    new Vector2(1f, 0f), new Vector2(1f, 0f));
            }

            var logbook = Card(_body, new Vector2(0f, 0f), new Vector2(1f, 0.44f));
            Head(logbook, L10n.T("Logbook"), 0f, TextAnchor.MiddleLeft);
            // Filter buttons are placed right to left from -12 in steps of 140. On screen they
            // therefore read Members, Donations, Payouts, Guild info from left to right.
            float fx = -12f;
            foreach (var (key, label) in new[]
                     {
                         ("info", "Guild info"), ("payout", "Payouts"), ("donation", "Donations"), ("member", "Members"),
                     })
            {
                string k = key;
                bool shown = _logShow.Contains(k);
                Button(logbook, (shown ? "✓ " : "") + L10n.T(label), new Vector2(fx, -24f), new Vector2(134f, 30f),
                    shown ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                    () =>
                    {
                        // Remove returns false when the kind was not present, in which case it is
                        // added instead; this toggles the filter.
                        if (!_logShow.Remove(k)) _logShow.Add(k);
                        Rebuild();
                    },
                    new Vector2(1f, 1f), new Vector2(1f, 0.5f));
                fx -= 140f;
            }
            LogList(logbook, e => _logShow.Contains(e.kind), L10n.T("Nothing in the logbook for these filters."));
        }

        /// <summary>
        /// Lists G.log entries that pass show, in reply order; a null log counts as empty. The
        /// counter decides whether the empty message appears.
        /// </summary>
        private void LogList(RectTransform card, Predicate<GuildLog> show, string empty)
        {
            var list = Scroll(card, new Vector2(8f, 8f), new Vector2(-8f, -48f));
            int shown = 0;
            foreach (var e in G.log ?? new List<GuildLog>())
            {
                if (!show(e)) continue;
                var row = Row(list, 30f);
                // Columns: time at x 12 (150 wide), author at 168, then the text stretching from
                // 346 to the right edge.
                Place(Txt(row, When(e.t), UiFonts.Regular, 14, Muted, TextAnchor.MiddleLeft, new Vector2(150f, 28f)).rectTransform,
                    new Vector2(12f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
                var who = Txt(row, e.who, UiFonts.SemiBold, 15, Gold, TextAnchor.MiddleLeft, new Vector2(170f, 28f));
                who.horizontalOverflow = HorizontalWrapMode.Overflow;
                Place(who.rectTransform, new Vector2(168f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
                var text = Txt(row, e.text, UiFonts.Regular, 15, KindColour(e.kind), TextAnchor.MiddleLeft, Vector2.zero);
                // Rich text is off, so markup typed by players shows literally instead of styling
                // the row.
                text.supportRichText = false;
                Stretch(text.rectTransform, 346f, 0f, -8f, 0f);
                // Long entries shrink from 15 down to 10 points before being cut off.
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 10;
                text.resizeTextMaxSize = 15;
                text.verticalOverflow = VerticalWrapMode.Truncate;
                shown++;
            }
            if (shown == 0)
            {
                var none = Txt(card, empty, UiFonts.Regular, 16, Muted, TextAnchor.MiddleCenter, new Vector2(500f, 30f));
                none.fontStyle = FontStyle.Italic;
                Place(none.rectTransform, new Vector2(0f, -20f), new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>
        /// "info" and any unknown kind fall through to the default body colour.
        /// </summary>
        private static Color KindColour(string k)
        {
            switch (k)
            {
                case "donation": return new Color(0.98f, 0.88f, 0.55f);
                case "payout": return new Color(1f, 0.74f, 0.58f);
                case "member": return new Color(0.73f, 0.65f, 1f);
                default: return new Color(0.93f, 0.92f, 0.88f);
            }
        }

        /// <summary>
        /// Announcements tab: a selectable list on the left and, on the right, the selected note, a
        /// composer, or a prompt to pick one.
        /// </summary>
        private void BuildNotes()
        {
            var notes = G.announcements ?? new List<GuildNote>();
            // Keeps the selection while its id still exists; otherwise it falls back to the first
            // announcement, or null when there are none.
            if (_noteSel == null || !notes.Exists(n => n.id == _noteSel))
                _noteSel = notes.Count > 0 ? notes[0].id : null;

            var side = Card(_body, new Vector2(0f, 0f), new Vector2(0.37f, 1f));
            Head(side, L10n.T("Announcements"), 0f, TextAnchor.MiddleLeft);
            bool can = Can(GuildRight.Announce);
            // With the Announce right the list stops 64 above the bottom to make room for the
            // Create button.
            var list = Scroll(side, new Vector2(8f, can ? 64f : 8f), new Vector2(-8f, -48f));
            foreach (var note in notes)
            {
                var row = Row(list, 58f);
                // No row is highlighted while composing.
                bool selected = note.id == _noteSel && !_noteNew;
                var bg = row.GetComponent<Image>();
                if (selected) bg.color = new Color(1f, 0.88f, 0.58f, 0.16f);
                bg.raycastTarget = true;
                string id = note.id;
                row.gameObject.AddComponent<HudPointer>().Click = () =>
                {
                    _noteSel = id;
                    _noteNew = false;
                    Rebuild();
                };
                // Newlines become spaces and the text is cut to 40 characters plus an ellipsis; a
                // 55-character note shows its first 40.
                string preview = note.text.Replace('\n', ' ');
                if (preview.Length > 40) preview = preview.Substring(0, 40) + "…";
                Place(Txt(row, "<size=13><color=#BCC9DB>" + When(note.t) + " · " + note.by + "</color></size>\n" + preview,
                        UiFonts.Regular, 16, Body, TextAnchor.MiddleLeft, new Vector2(300f, 52f)).rectTransform,
                    new Vector2(12f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            }
            if (notes.Count == 0)
            {
                var none = Txt(side, L10n.T("No announcements yet."), UiFonts.Regular, 16, Muted, TextAnchor.MiddleCenter,
                    new Vector2(300f, 30f));
                none.fontStyle = FontStyle.Italic;
                Place(none.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 0.5f));
            }
            if (can)
            {
                Button(side, L10n.T("Create new"), new Vector2(0f, 14f), new Vector2(200f, 40f), UiStyle.Kind.Primary,
                    () => { _noteNew = true; Rebuild(); },
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            }

            var page = Card(_body, new Vector2(0.38f, 0f), new Vector2(1f, 1f));
            if (_noteNew)
            {
                Head(page, L10n.T("New announcement"), 0f, TextAnchor.MiddleLeft);
                var field = Field(page, L10n.T("Write to every member of the guild…"), -190f, 500, 540f, Vector2.zero, null, 260f);
                Button(page, L10n.T("Post"), new Vector2(-120f, 14f), new Vector2(120f, 40f), UiStyle.Kind.Primary, () =>
                {
                    string txt = field.text;
                    // After posting, the selection is cleared, so the rebuild selects the first
                    // entry in the reply's list.
                    Call("guild_announce", r => r.line = txt, L10n.T("Posted."), () =>
                    {
                        _noteNew = false;
                        _noteSel = null;
                        Rebuild();
                    });
                }, new Vector2(1f, 0f), new Vector2(1f, 0f));
                Button(page, L10n.T("Cancel"), new Vector2(-14f, 14f), new Vector2(96f, 40f), UiStyle.Kind.Normal,
                    () => { _noteNew = false; Rebuild(); },
                    new Vector2(1f, 0f), new Vector2(1f, 0f));
                return;
            }

            var sel = notes.Find(n => n.id == _noteSel);
            if (sel == null)
            {
                var pick = Txt(page, L10n.T("Choose an announcement on the left."), UiFonts.Regular, 17, Muted,
                    TextAnchor.MiddleCenter, new Vector2(500f, 30f));
                pick.fontStyle = FontStyle.Italic;
                Place(pick.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f));
                return;
            }
            Head(page, L10n.F("From {0}", sel.by), 0f, TextAnchor.MiddleLeft);
            Place(Txt(page, When(sel.t), UiFonts.Regular, 15, Muted, TextAnchor.MiddleRight, new Vector2(200f, 30f)).rectTransform,
                new Vector2(-18f, -24f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));
            // Rich text is off so player markup shows as typed.
            var body = Txt(page, sel.text, UiFonts.Regular, 18, Body, TextAnchor.UpperLeft, Vector2.zero);
            body.supportRichText = false;
            Stretch(body.rectTransform, 20f, 64f, -20f, -56f);
            if (can)
            {
                string id = sel.id;
                // The confirmation key includes the note id, so arming Delete on one note does not
                // confirm another.
                Button(page, L10n.T("Delete"), new Vector2(-14f, 14f), new Vector2(110f, 40f), UiStyle.Kind.Danger,
                    () => Confirm("note" + id, L10n.T("Click Delete again to remove the announcement."),
                        () => Call("guild_unannounce", r => r.uid = id, L10n.T("Deleted."))),
                    new Vector2(1f, 0f), new Vector2(1f, 0f));
            }
        }

        /// <summary>
        /// Reads t as Unix seconds and shows local time; 0 displays the 1970 epoch in local time.
        /// </summary>
        private static string When(long t) =>
            DateTimeOffset.FromUnixTimeSeconds(t).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// Members tab with three sub-views chosen from the bar: the member list with actions, the
        /// ranks grid, and applications for players with that right.
        /// </summary>
        private void BuildMembers()
        {
            var g = G;
            bool apps = Can(GuildRight.Applications);
            // Falls back to the list when the Applications right is missing, for example after a
            // rank change.
            if (_memView == 2 && !apps) _memView = 0;

            var bar = Holder(_body, "Bar");
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            bar.offsetMin = new Vector2(0f, -46f);
            bar.offsetMax = Vector2.zero;
            Button(bar, L10n.F("Members ({0}/{1})", g.members.Count, MaxMembers), new Vector2(0f, 0f), new Vector2(200f, 40f),
                _memView == 0 ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                () => { _memView = 0; Rebuild(); },
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            Button(bar, L10n.T("Ranks"), new Vector2(208f, 0f), new Vector2(130f, 40f),
                _memView == 1 ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                () => { _memView = 1; Rebuild(); },
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            if (apps)
            {
                Button(bar, L10n.F("Applications ({0})", g.applicants.Count), new Vector2(346f, 0f), new Vector2(200f, 40f),
                    _memView == 2 ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                    () => { _memView = 2; Rebuild(); },
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            }

            var card = Card(_body, new Vector2(0f, 0f), new Vector2(1f, 1f));
            // The card's top edge sits 54 below the body to clear the 46-high bar.
            card.offsetMax = new Vector2(-4f, -54f);
            // The ranks and applications views return before the search field is built, so only
            // the list view has one.
            if (_memView == 1) { BuildRanks(card); return; }
            if (_memView == 2) { BuildApplications(card); return; }

            var search = Field(bar, L10n.T("Find a member…"), 0f, 24, 260f, new Vector2(-136f, 0f), new Vector2(1f, 0.5f));
            search.text = _memSearch;
            // Filtering toggles these rows in place instead of rebuilding, which would recreate
            // the field and lose focus on each keystroke.
            var rows = new List<(GameObject, string)>();
            search.onValueChanged.AddListener(v =>
            {
                _memSearch = v ?? "";
                foreach (var (go, name) in rows)
                    go.SetActive(_memSearch.Length == 0
                                 || name.IndexOf(_memSearch, StringComparison.OrdinalIgnoreCase) >= 0);
            });

            var head = Holder(card, "Head");
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            head.offsetMin = new Vector2(12f, -40f);
            head.offsetMax = new Vector2(-12f, -8f);
            ColHead(head, L10n.T("Captain"), 14f);
            ColHead(head, L10n.T("Rank"), 250f);
            ColHead(head, L10n.T("Donated"), 370f);
            ColHead(head, L10n.T("At sea"), 600f);

            var list = Scroll(card, new Vector2(8f, 8f), new Vector2(-8f, -44f));
            IReadOnlyList<string> roster = ChatHud.Instance != null ? ChatHud.Instance.Roster : null;
            string me = ClientSession.Uid;
            bool leader = Role == "leader";
            foreach (var m in Sorted(g.members))
            {
                var row = Row(list, 42f);
                rows.Add((row.gameObject, m.name));
                // Applies the stored filter to the new rows so they match the field's restored
                // text.
                if (_memSearch.Length > 0 && m.name.IndexOf(_memSearch, StringComparison.OrdinalIgnoreCase) < 0)
                    row.gameObject.SetActive(false);
                bool isMe = m.uid == me;
                Cell(row, m.name + (isMe ? "  " + L10n.T("(you)") : ""), 14f, 230f, isMe ? Gold : Body, UiFonts.SemiBold);
                Cell(row, L10n.T(Cap(m.role)), 250f, 110f, Purple, UiFonts.Regular);
                Cell(row, string.Format("{0:N0} g · {1:N0} p", m.donatedGold, m.donatedPearls), 370f, 220f, Muted, UiFonts.Regular);
                // A member counts as online when a trimmed roster entry equals their name,
                // ignoring case.
                bool online = roster != null && Contains(roster, m.name);
                Cell(row, online ? "●" : "–", 616f, 40f, online ? new Color(0.45f, 1f, 0.5f) : Muted, UiFonts.Regular);
                // The player's own row has no action buttons.
                if (isMe) continue;

                string uid = m.uid;
                string name = m.name;
                float x = -8f;
                // && binds tighter than ||, so the leader may act on anyone, while holders of the
                // right may act on plain members only. Example: an officer with Kick sees Remove
                // on members but not on other officers or the leader.
                bool kick = leader || Can(GuildRight.Kick) && m.role == "member";
                // For a non-leader, promote needs role "member", so lead below is false; only the
                // leader ever sees "Make leader", on an officer's row.
                bool promote = leader || Can(GuildRight.ManageRanks) && m.role == "member";
                // Demote appears only on officers, for the leader or holders of ManageRanks.
                bool demote = m.role == "officer" && (leader || Can(GuildRight.ManageRanks));
                if (kick)
                {
                    Button(row, L10n.T("Remove"), new Vector2(x, 0f), new Vector2(92f, 30f), UiStyle.Kind.Danger,
                        () => Confirm("kick" + uid, L10n.F("Click Remove again to remove {0}.", name),
                            () => Call("guild_kick", r => r.uid = uid, L10n.T("Removed from the guild."))),
                        new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                    x -= 98f;
                }
                if (demote)
                {
                    Button(row, L10n.T("Demote"), new Vector2(x, 0f), new Vector2(92f, 30f), UiStyle.Kind.Normal,
                        () => Call("guild_demote", r => r.uid = uid, L10n.T("Rank changed.")),
                        new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                    x -= 98f;
                }
                if (promote)
                {
                    bool lead = m.role == "officer";
                    Button(row, lead ? L10n.T("Make leader") : L10n.T("Promote"), new Vector2(x, 0f),
                        new Vector2(lead ? 120f : 92f, 30f), UiStyle.Kind.Normal, () =>
                        {
                            // Handing over the lead needs the two-click confirmation; a normal
                            // promotion goes straight out.
                            if (lead)
                                Confirm("lead" + uid, L10n.F("Click again to hand the lead to {0}.", name),
                                    () => Call("guild_promote", r => r.uid = uid, L10n.T("Rank changed.")));
                            else
                                Call("guild_promote", r => r.uid = uid, L10n.T("Rank changed."));
                        }, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                    x -= lead ? 126f : 98f;
                }
                // The window closes before the whisper starts so the chat input is not hidden
                // behind the overlay.
                Button(row, "✉ " + L10n.T("Whisper"), new Vector2(x, 0f), new Vector2(108f, 30f), UiStyle.Kind.Normal, () =>
                {
                    Close();
                    ChatHud.Instance?.StartWhisper(name);
                }, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            }
        }

        /// <summary>
        /// Ignores case and whitespace around roster names; null roster entries never match.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> l, string name)
        {
            foreach (var e in l)
                if (string.Equals(e?.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Rights grid for officers and members. Drafts are seeded from the guild on first draw,
        /// and ticks XOR their bit into the draft and rebuild. Only the leader can edit and save;
        /// the leader column is fixed on.
        /// </summary>
        private void BuildRanks(RectTransform card)
        {
            var g = G;
            bool leader = Role == "leader";
            if (_officerDraft < 0) _officerDraft = g.officerRights;
            if (_memberDraft < 0) _memberDraft = g.memberRights;

            var head = Holder(card, "Head");
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            head.offsetMin = new Vector2(12f, -50f);
            head.offsetMax = new Vector2(-12f, -12f);
            ColHead(head, L10n.T("Right"), 24f);
            ColHead(head, L10n.T("Leader"), 420f);
            ColHead(head, L10n.T("Officer"), 560f);
            ColHead(head, L10n.T("Member"), 700f);

            float y = -60f;
            foreach (var (right, label) in RightRows)
            {
                var bg = Img(card, new Color(0f, 0f, 0f, 0.2f), Vector2.zero);
                UiStyle.Card(bg, 8f);
                bg.color = new Color(0f, 0f, 0f, 0.22f);
                bg.rectTransform.anchorMin = new Vector2(0f, 1f);
                bg.rectTransform.anchorMax = new Vector2(1f, 1f);
                bg.rectTransform.pivot = new Vector2(0.5f, 1f);
                bg.rectTransform.offsetMin = new Vector2(12f, y - 44f);
                bg.rectTransform.offsetMax = new Vector2(-12f, y);
                var row = bg.rectTransform;
                Cell(row, L10n.T(label), 24f, 380f, Body, UiFonts.Regular);
                Tick(row, 420f, true, false, null);
                var r = right;
                // XOR flips one bit: clicking a set right clears it, and a second click sets it
                // again, leaving the other rights untouched.
                Tick(row, 560f, (_officerDraft & (int)r) != 0, leader, () => { _officerDraft ^= (int)r; Rebuild(); });
                Tick(row, 700f, (_memberDraft & (int)r) != 0, leader, () => { _memberDraft ^= (int)r; Rebuild(); });
                y -= 50f;
            }

            if (leader)
            {
                // The save button turns primary once either draft differs from the stored masks.
                bool dirty = _officerDraft != g.officerRights || _memberDraft != g.memberRights;
                Button(card, L10n.T("Save the rights"), new Vector2(0f, 18f), new Vector2(220f, 42f),
                    dirty ? UiStyle.Kind.Primary : UiStyle.Kind.Normal, () =>
                    {
                        int o = _officerDraft;
                        int m = _memberDraft;
                        // The officer mask travels in port and the member mask in hallPage. After
                        // success Call resets the drafts, so the grid redraws from the saved
                        // values.
                        Call("guild_rights", rq => { rq.port = o; rq.hallPage = m; }, L10n.T("Saved."));
                    }, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                return;
            }
            var note = Txt(card, L10n.T("Only the leader changes what each rank may do."), UiFonts.Regular, 16, Muted,
                TextAnchor.MiddleCenter, new Vector2(500f, 30f));
            note.fontStyle = FontStyle.Italic;
            Place(note.rectTransform, new Vector2(0f, 34f), new Vector2(0.5f, 0f));
        }

        /// <summary>
        /// A read-only tick is still a button, but its click is swallowed and it is drawn at 60% of
        /// its alpha.
        /// </summary>
        private void Tick(RectTransform row, float x, bool on, bool editable, System.Action click)
        {
            var b = Button(row, on ? "✓" : "—", new Vector2(x + 20f, 0f), new Vector2(64f, 32f),
                on ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                () => { if (editable) click?.Invoke(); },
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            if (!editable)
                b.color = new Color(b.color.r, b.color.g, b.color.b, b.color.a * 0.6f);
        }

        /// <summary>
        /// Lists applicants with the time from their joined field, Accept placed left of Decline.
        /// </summary>
        private void BuildApplications(RectTransform card)
        {
            var list = Scroll(card, new Vector2(8f, 8f), new Vector2(-8f, -8f));
            foreach (var a in G.applicants)
            {
                var row = Row(list, 42f);
                Cell(row, a.name, 14f, 300f, Body, UiFonts.SemiBold);
                Cell(row, When(a.joined), 330f, 200f, Muted, UiFonts.Regular);
                string uid = a.uid;
                Button(row, L10n.T("Decline"), new Vector2(-8f, 0f), new Vector2(100f, 30f), UiStyle.Kind.Danger,
                    () => Call("guild_decline", r => r.uid = uid, L10n.T("Declined.")),
                    new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                Button(row, L10n.T("Accept"), new Vector2(-114f, 0f), new Vector2(100f, 30f), UiStyle.Kind.Primary,
                    () => Call("guild_accept", r => r.uid = uid, L10n.T("Accepted.")),
                    new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            }
            if (G.applicants.Count == 0)
            {
                var none = Txt(card, L10n.T("No applications waiting."), UiFonts.Regular, 17, Muted, TextAnchor.MiddleCenter,
                    new Vector2(500f, 30f));
                none.fontStyle = FontStyle.Italic;
                Place(none.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>
        /// Places a 24-high text of width w, left-aligned at x and vertically centred y units below
        /// the top of p.
        /// </summary>
        private Text Line(RectTransform p, string v, float x, float y, Font f, int size, Color c, float w = 640f)
        {
            var t = Txt(p, v, f, size, c, TextAnchor.MiddleLeft, new Vector2(w, 24f));
            Place(t.rectTransform, new Vector2(x, y), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            return t;
        }

        /// <summary>
        /// Islands tab, drawn from GuildIslands.Live rather than the guild reply: a selectable
        /// island list with the count held by this guild, and a detail page with state, towers,
        /// tower actions and the siege ranking or history.
        /// </summary>
        private void BuildIslands()
        {
            var live = GuildIslands.Live;
            var side = Card(_body, new Vector2(0f, 0f), new Vector2(0.36f, 1f));
            Head(side, L10n.T("Islands"), 0f, TextAnchor.MiddleCenter);
            if (live == null || live.islands == null || live.islands.Count == 0)
            {
                Place(Txt(side, L10n.T("No island news yet: sail out to sea."), UiFonts.Regular, 16, Muted,
                        TextAnchor.UpperCenter, new Vector2(300f, 60f)).rectTransform,
                    new Vector2(0f, -80f), new Vector2(0.5f, 1f));
                return;
            }
            // If the list shrank, the selection moves to the last island rather than out of range.
            _isleSel = Mathf.Clamp(_isleSel, 0, live.islands.Count - 1);
            float y = -76f;
            int held = 0;
            for (int i = 0; i < live.islands.Count; i++)
            {
                var q = live.islands[i];
                int k = i;
                if (G != null && q.ownerGuildId == G.id) held++;
                // An empty owner tag marks the island as unclaimed.
                string owner = q.ownerTag.Length > 0 ? "[" + q.ownerTag + "]" : L10n.T("Unclaimed");
                Button(side, q.name + " (" + q.map + ")  ·  " + owner, new Vector2(0f, y), new Vector2(330f, 44f),
                    i == _isleSel ? UiStyle.Kind.Selected : UiStyle.Kind.Normal,
                    () => { _isleSel = k; Rebuild(); },
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
                y -= 52f;
            }
            Place(Txt(side, L10n.F("Your guild holds {0} island(s).", held), UiFonts.Regular, 15, Muted,
                    TextAnchor.MiddleCenter, new Vector2(320f, 26f)).rectTransform,
                new Vector2(0f, 22f), new Vector2(0.5f, 0f));

            var isle = live.islands[_isleSel];
            long now = live.now;
            var page = Card(_body, new Vector2(0.37f, 0f), new Vector2(1f, 1f));
            Head(page, isle.name + "  ·  " + isle.map + "  ·  " + L10n.T(Cap(isle.biome)), 0f, TextAnchor.MiddleLeft);
            // Siege takes precedence over everything. An owned island then shows its protection
            // countdown while now is before protectedUntil; an unclaimed one shows when the
            // garrison returns or that it holds now.
            string state = isle.siege
                ? L10n.T("Under siege")
                : isle.ownerTag.Length > 0
                    ? now < isle.protectedUntil
                        ? L10n.F("Held by [{0}] · protected for {1}", isle.ownerTag, Fmt(isle.protectedUntil - now))
                        : L10n.F("Held by [{0}]", isle.ownerTag)
                    : now < isle.protectedUntil
                        ? L10n.F("Unclaimed · the garrison returns in {0}", Fmt(isle.protectedUntil - now))
                        : L10n.T("Unclaimed · held by a level-1 garrison");
            Fit(Line(page, state, 18f, -62f, UiFonts.SemiBold, 17, isle.siege ? new Color(1f, 0.55f, 0.45f) : Body), 18f);

            // Build, repair and upgrade actions appear only on an island this guild holds that is
            // not under siege.
            bool ours = G != null && isle.ownerGuildId == G.id && !isle.siege;
            var types = GuildIslands.TowerTypes;
            // The new-tower price is the first level cost of the first tower type, or empty when
            // no types are known.
            string newCost = types.Length != 0 && types[0].levels.Length != 0
                ? GuildIslands.CostText(types[0].levels[0].cost)
                : "";
            Fit(Line(page, ours
                    ? L10n.F("New tower: {0} from the guild treasury", newCost)
                    : string.IsNullOrEmpty(isle.ownerGuildId)
                        ? L10n.T("Garrison towers: sink them all to take the island")
                        : L10n.T("Towers"),
                18f, -90f, UiFonts.SemiBold, 15, Gold), 18f);
            if (G != null && ours)
                Fit(Line(page, L10n.F("Treasury: {0:N0} gold · {1:N0} pearls", G.gold, G.pearls), 18f, -112f,
                    UiFonts.Regular, 13, Muted), 18f);

            // The tower list runs between 58 above the bottom, above the rules text, and 126 below
            // the top.
            var list = Scroll(page, new Vector2(10f, 58f), new Vector2(-10f, -126f));
            foreach (var t in isle.towers)
            {
                var tw = t;
                string what;
                string detail = "";
                // Tower states: no role with buildingLevel below 0 is an order in progress and 0
                // an empty socket; a role with buildingLevel 1 is under construction; otherwise
                // the tower stands, and buildingLevel above 1 is the upgrade target. Countdowns
                // clamp at zero.
                if (string.IsNullOrEmpty(t.role))
                {
                    what = t.buildingLevel < 0 ? L10n.T("ordering...") : L10n.T("empty socket");
                }
                else if (t.buildingLevel == 1)
                {
                    what = L10n.T(Cap(t.role));
                    detail = L10n.F("under construction · {0}", Fmt(Math.Max(0L, t.buildEndsAt - now)));
                }
                else
                {
                    what = L10n.T(Cap(t.role)) + " · " + L10n.F("level {0}", t.level);
                    detail = t.hp.ToString("N0") + " / " + t.maxHp.ToString("N0") + "  ("
                             + (t.maxHp > 0f ? t.hp / t.maxHp * 100f : 0f).ToString("0") + " %)";
                    if (t.buildingLevel > 1)
                        detail += "  · " + L10n.F("upgrading to {0}: {1}", t.buildingLevel, Fmt(Math.Max(0L, t.buildEndsAt - now)));
                    if (t.repairEndsAt > 0L)
                        detail += "  · " + L10n.F("repairing: {0}", Fmt(Math.Max(0L, t.repairEndsAt - now)));
                }
                var type = Array.Find(types, x => x.id == tw.role);
                // The length of levels is the top level, and levels[t.level] holds the next
                // level's cost because the array is zero-based. Example: at level 1 of 3 the price
                // comes from levels[1]; at level 3 of 3 no upgrade is offered.
                bool canUpgrade = ours && type != null && t.buildingLevel == 0 && t.level < type.levels.Length;
                if (canUpgrade)
                    detail += (detail.Length > 0 ? "  · " : "")
                              + L10n.F("next level: {0}", GuildIslands.CostText(type.levels[t.level].cost));

                var row = Row(list, 44f);
                // Slot ids read "socket_x" and are shown as "Socket x".
                Small(row, Cap(t.slot.Replace("socket_", "socket ")) + "   " + what, 12f, 9f, 14,
                    string.IsNullOrEmpty(t.role) ? Muted : Body, UiFonts.SemiBold);
                if (detail.Length > 0) Small(row, detail, 12f, -11f, 12, Muted, UiFonts.Regular);

                if (!ours) continue;
                float x = -8f;
                // Types are walked in reverse because buttons are placed right to left, so on
                // screen they read in array order.
                if (string.IsNullOrEmpty(t.role) && t.buildingLevel == 0)
                {
                    for (int i = types.Length - 1; i >= 0; i--)
                    {
                        var build = types[i];
                        Button(row, L10n.T(Cap(build.id)), new Vector2(x, 0f), new Vector2(92f, 28f), UiStyle.Kind.Normal,
                            () => GuildIslands.SendCommand(isle.id, tw.slot, "build", build.id),
                            new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                        x -= 96f;
                    }
                }
                else if (!string.IsNullOrEmpty(t.role) && t.buildingLevel == 0)
                {
                    // Repair is offered when hp is more than half a point below max and no repair
                    // is running.
                    if (t.hp < t.maxHp - 0.5f && t.repairEndsAt == 0L)
                    {
                        Button(row, L10n.T("Repair"), new Vector2(x, 0f), new Vector2(84f, 28f), UiStyle.Kind.Normal,
                            () => GuildIslands.SendCommand(isle.id, tw.slot, "repair", ""),
                            new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                        x -= 88f;
                    }
                    if (canUpgrade)
                    {
                        Button(row, L10n.F("Upgrade to {0}", t.level + 1), new Vector2(x, 0f), new Vector2(120f, 28f),
                            UiStyle.Kind.Normal,
                            () => GuildIslands.SendCommand(isle.id, tw.slot, "upgrade", ""),
                            new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                    }
                }
            }

            // A transparent row used as a section caption inside the list.
            var caption = Row(list, 30f);
            caption.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            Small(caption, isle.siege ? L10n.T("Siege: damage by guild") : L10n.T("Recent history"), 6f, 0f, 16, Gold,
                UiFonts.SemiBold);
            if (isle.siege)
            {
                // Sums all damage, sorts a copy in descending order and lists the top six with
                // their share. Example: 600, 300 and 100 show as 60 %, 30 % and 10 %.
                double total = 0d;
                foreach (var c in isle.contributions) total += c.damage;
                var ranked = new List<IsleContribution>(isle.contributions);
                // Comparing the second argument to the first sorts from most damage to least.
                ranked.Sort((x, y2) => y2.damage.CompareTo(x.damage));
                if (ranked.Count == 0)
                    Small(Row(list, 28f), L10n.T("No guild has dealt damage yet (captains without a guild cannot win)."),
                        12f, 0f, 14, Muted, UiFonts.Regular);
                for (int i = 0; i < ranked.Count && i < 6; i++)
                {
                    var c = ranked[i];
                    bool mine = G != null && c.guildId == G.id;
                    Small(Row(list, 28f), (i + 1) + ".  [" + c.tag + "]   " + c.damage.ToString("N0") + "   ("
                            + (total > 0d ? c.damage / total * 100d : 0d).ToString("0") + " %)",
                        12f, 0f, 15, mine ? Gold : Body, mine ? UiFonts.SemiBold : UiFonts.Regular);
                }
            }
            else
            {
                // Shows at most the first five history entries, in reply order.
                for (int i = 0; i < isle.history.Count && i < 5; i++)
                {
                    var h = isle.history[i];
                    var row = Row(list, 28f);
                    Small(row, DateTimeOffset.FromUnixTimeSeconds(h.t).ToLocalTime().ToString("dd MMM HH:mm") + "   " + h.text,
                        12f, 0f, 13, Muted, UiFonts.Regular);
                }
                if (isle.history.Count == 0)
                    Small(Row(list, 28f), L10n.T("Nothing yet."), 12f, 0f, 14, Muted, UiFonts.Regular);
            }

            // Fixed rules text pinned 10 to 54 units above the page bottom, below the tower list.
            var rules = Txt(page, L10n.T("Sink every tower to take an island: the guild with the most damage wins it, with empty sockets, and builds its own towers from the guild treasury."),
                UiFonts.Regular, 13, Muted, TextAnchor.MiddleLeft, new Vector2(400f, 44f));
            rules.fontStyle = FontStyle.Italic;
            rules.horizontalOverflow = HorizontalWrapMode.Wrap;
            rules.verticalOverflow = VerticalWrapMode.Truncate;
            var rt = rules.rectTransform;
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(18f, 10f);
            rt.offsetMax = new Vector2(-18f, 54f);
        }

        /// <summary>
        /// Stretches a placed text across the parent's width minus inset on each side, keeping its
        /// vertical placement, and wraps and truncates it.
        /// </summary>
        private static void Fit(Text t, float inset)
        {
            var rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(1f, rt.anchorMax.y);
            rt.offsetMin = new Vector2(inset, rt.offsetMin.y);
            rt.offsetMax = new Vector2(-inset, rt.offsetMax.y);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// A single 20-high line across the row from x to 8 before the right edge, centred y units
        /// from the row's middle. Rich text is off and it may run past the edge.
        /// </summary>
        private Text Small(RectTransform row, string text, float x, float y, int size, Color c, Font f)
        {
            var t = Txt(row, text, f, size, c, TextAnchor.MiddleLeft, new Vector2(100f, 20f));
            t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = new Vector2(x, y - 10f);
            rt.offsetMax = new Vector2(-8f, y + 10f);
            return t;
        }

        /// <summary>
        /// Under an hour gives minutes:seconds, otherwise hours and minutes. Example: 125 is "2:05"
        /// and 3725 is "1h 02m". Callers clamp or check the difference so it is not negative.
        /// </summary>
        private static string Fmt(long s)
        {
            if (s < 3600L) return (s / 60L) + ":" + (s % 60L).ToString("00");
            return (s / 3600L) + "h " + (s % 3600L / 60L).ToString("00") + "m";
        }

        /// <summary>
        /// Treasury tab: vault totals on the left, a donate card, a payout card for holders of the
        /// Payout right, and a donation and payout history.
        /// </summary>
        private void BuildTreasury()
        {
            var g = G;
            var vault = Card(_body, new Vector2(0f, 0f), new Vector2(0.33f, 1f));
            var chest = Img(vault, Color.white, new Vector2(280f, 280f));
            chest.sprite = HudArt.Get("guild_treasury");
            chest.preserveAspect = true;
            Place(chest.rectTransform, new Vector2(0f, -150f), new Vector2(0.5f, 1f));
            Money(vault, HudArt.Legacy("HudV2/Econ/cur_gold"), g.gold, -320f, Gold);
            Money(vault, HudArt.Legacy("HudV2/Econ/cur_pearl"), g.pearls, -362f, Body);
            var tax = Txt(vault, L10n.T("Guild tax: coming later"), UiFonts.Regular, 15, Muted, TextAnchor.MiddleCenter,
                new Vector2(280f, 26f));
            tax.fontStyle = FontStyle.Italic;
            Place(tax.rectTransform, new Vector2(0f, 26f), new Vector2(0.5f, 0f));

            var donate = Card(_body, new Vector2(0.34f, 0.5f), new Vector2(0.66f, 1f));
            Head(donate, L10n.T("Donate"), 0f, TextAnchor.MiddleLeft);
            // The local captain profile may be null, in which case the balance line is empty and
            // donating reports "Not connected".
            var cp = CaptainProfile.Local;
            Place(Txt(donate, cp != null
                        ? L10n.F("You have {0} gold · {1} pearls", cp.Gold.ToString("N0"), cp.Pearls.ToString("N0"))
                        : "",
                    UiFonts.Regular, 15, Muted, TextAnchor.MiddleLeft, new Vector2(270f, 24f)).rectTransform,
                new Vector2(18f, -60f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            var fg = Field(donate, L10n.T("Gold"), -100f, 12, 260f);
            var fp = Field(donate, L10n.T("Pearls"), -150f, 12, 260f);
            fg.contentType = fp.contentType = InputField.ContentType.IntegerNumber;
            // The donation goes through CaptainProfile rather than Call, so no reply is handled
            // here. Pulling _pollAt forward lets the next guild_me poll, about two seconds later,
            // show the new totals.
            Button(donate, L10n.T("Donate"), new Vector2(0f, 16f), new Vector2(200f, 40f), UiStyle.Kind.Primary, () =>
            {
                long gold = Num(fg.text);
                long pearls = Num(fp.text);
                if (gold <= 0L && pearls <= 0L) { Status(L10n.T("Choose an amount."), false); return; }
                if (cp == null) { Status(L10n.T("Not connected."), false); return; }
                cp.GuildDonate(gold, pearls);
                Status(L10n.T("Donation sent to the treasury…"), true);
                _pollAt = Time.unscaledTime + 2f;
            }, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));

            var pay = Card(_body, new Vector2(0.67f, 0.5f), new Vector2(1f, 1f));
            Head(pay, L10n.T("Pay out"), 0f, TextAnchor.MiddleLeft);
            if (!Can(GuildRight.Payout))
            {
                var no = Txt(pay, L10n.T("Your rank cannot pay out gold."), UiFonts.Regular, 16, Muted, TextAnchor.MiddleCenter,
                    new Vector2(260f, 60f));
                no.fontStyle = FontStyle.Italic;
                Place(no.rectTransform, new Vector2(0f, -10f), new Vector2(0.5f, 0.5f));
            }
            else
            {
                // The default target is the first member in sorted order, which is the leader when
                // present.
                if (_payTo == null || g.Find(_payTo) == null)
                    _payTo = g.members.Count > 0 ? Sorted(g.members)[0].uid : null;
                var list = Scroll(pay, new Vector2(10f, 128f), new Vector2(-10f, -46f));
                foreach (var m in Sorted(g.members))
                {
                    var row = Row(list, 28f);
                    var bg = row.GetComponent<Image>();
                    bool selected = m.uid == _payTo;
                    if (selected) bg.color = new Color(1f, 0.88f, 0.58f, 0.18f);
                    bg.raycastTarget = true;
                    string uid = m.uid;
                    row.gameObject.AddComponent<HudPointer>().Click = () =>
                    {
                        _payTo = uid;
                        Rebuild();
                    };
                    Cell(row, (selected ? "› " : "") + m.name, 10f, 240f, selected ? Gold : Body, UiFonts.Regular);
                }
                var fa = Field(pay, L10n.T("Gold to pay out"), 0f, 12, 260f, new Vector2(0f, 96f), new Vector2(0.5f, 0f));
                fa.contentType = InputField.ContentType.IntegerNumber;
                var fee = Txt(pay, "", UiFonts.Regular, 14, Muted, TextAnchor.MiddleCenter, new Vector2(280f, 22f));
                Place(fee.rectTransform, new Vector2(0f, 66f), new Vector2(0.5f, 0f));
                // Previews the split as the amount is typed. The fee is the amount minus what
                // Guild.PayoutNet returns.
                fa.onValueChanged.AddListener(v =>
                {
                    long amount = Num(v);
                    long net = Guild.PayoutNet(amount);
                    fee.text = amount > 0L
                        ? L10n.F("Fee 10%: {0} · they receive {1}", (amount - net).ToString("N0"), net.ToString("N0"))
                        : L10n.T("A 10% fee is kept back.");
                });
                fee.text = L10n.T("A 10% fee is kept back.");
                Button(pay, L10n.T("Pay out"), new Vector2(0f, 16f), new Vector2(200f, 40f), UiStyle.Kind.Primary, () =>
                {
                    long amount = Num(fa.text);
                    string to = _payTo;
                    var who = g.Find(to);
                    // Re-checks the selection against the guild at click time, so a member who
                    // left cannot be paid.
                    if (amount <= 0L || who == null) { Status(L10n.T("Choose a member and an amount."), false); return; }
                    Call("guild_payout", r =>
                    {
                        r.uid = to;
                        // The amount travels in the int field port and is capped there. Num allows
                        // up to 12 digits, so 3,000,000,000 is sent as 2,147,483,647.
                        r.port = (int)Math.Min(amount, int.MaxValue);
                    }, L10n.F("Paid out to {0}: it reaches them at sea.", who.name));
                }, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            }

            var history = Card(_body, new Vector2(0.34f, 0f), new Vector2(1f, 0.49f));
            Head(history, L10n.T("History"), 0f, TextAnchor.MiddleLeft);
            // The history shows only donation and payout entries from the shared log.
            LogList(history, e => e.kind == "donation" || e.kind == "payout", L10n.T("No donations or payouts yet."));
        }

        /// <summary>
        /// Keeps only the digits: "1,500" gives 1500 and "-20" gives 20. Empty input or more than
        /// 12 digits gives 0, which keeps long.Parse within range.
        /// </summary>
        private static long Num(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0L;
            var digits = new System.Text.StringBuilder();
            foreach (char c in s)
                if (char.IsDigit(c)) digits.Append(c);
            if (digits.Length != 0 && digits.Length <= 12) return long.Parse(digits.ToString());
            return 0L;
        }

        /// <summary>
        /// Sorts a copy, leaving the reply untouched: leader first, then officers, then everyone
        /// else, each group by name ignoring case.
        /// </summary>
        private static List<GuildMember> Sorted(List<GuildMember> ms)
        {
            var sorted = new List<GuildMember>(ms);
            sorted.Sort((a, b) =>
                RoleOrder(a.role) == RoleOrder(b.role)
                    ? string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase)
                    : RoleOrder(a.role).CompareTo(RoleOrder(b.role)));
            return sorted;
        }

        /// <summary>
        /// Any role other than leader or officer, including null, sorts last.
        /// </summary>
        internal static int RoleOrder(string r)
        {
            if (r == "leader") return 0;
            if (r == "officer") return 1;
            return 2;
        }

        /// <summary>
        /// Upper-cases the first letter for display and localisation lookups: "officer" becomes
        /// "Officer", and null or empty gives "".
        /// </summary>
        private static string Cap(string role) =>
            string.IsNullOrEmpty(role) ? "" : char.ToUpperInvariant(role[0]) + role.Substring(1);

        // ---------------- building blocks ----------------

        private static void Clear(RectTransform p)
        {
            // Walks children backwards while destroying them. Unity destroys them at the end of
            // the frame, so they exist alongside their replacements until then.
            for (int i = p.childCount - 1; i >= 0; i--)
                Destroy(p.GetChild(i).gameObject);
        }

        private static RectTransform Holder(Transform p, string name)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(p, false);
            return rt;
        }

        /// <summary>
        /// Fills the parent with insets. r and t are usually negative, since they are offsets of
        /// the top-right corner.
        /// </summary>
        private static void Stretch(RectTransform rt, float l, float b, float r, float t)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(r, t);
        }

        /// <summary>
        /// A styled card filling the given anchor fractions of the parent, inset 4 units on every
        /// side.
        /// </summary>
        private RectTransform Card(RectTransform parent, Vector2 min, Vector2 max)
        {
            var img = Img(parent, Color.white, Vector2.zero);
            UiStyle.Card(img, 14f);
            var rt = img.rectTransform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = new Vector2(4f, 4f);
            rt.offsetMax = new Vector2(-4f, -4f);
            return rt;
        }

        /// <summary>
        /// A heading 24 units below y: left-aligned 18 from the left edge for MiddleLeft, centred
        /// otherwise.
        /// </summary>
        private void Head(RectTransform p, string text, float y, TextAnchor a = TextAnchor.MiddleCenter)
        {
            var t = Txt(p, text, LoginChrome.Heading, 24, Gold, a, new Vector2(420f, 34f));
            if (a == TextAnchor.MiddleLeft)
            {
                Place(t.rectTransform, new Vector2(18f, y - 24f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
                return;
            }
            Place(t.rectTransform, new Vector2(0f, y - 24f), new Vector2(0.5f, 1f));
        }

        private void ColHead(RectTransform p, string text, float x)
        {
            Place(Txt(p, text, UiFonts.SemiBold, 15, Gold, TextAnchor.MiddleLeft, new Vector2(200f, 28f)).rectTransform,
                new Vector2(x, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
        }

        /// <summary>
        /// A 16-point text cell at x in a row. Rich text is off so player names show literally, and
        /// long text overflows instead of wrapping.
        /// </summary>
        private void Cell(RectTransform row, string text, float x, float w, Color c, Font f)
        {
            var t = Txt(row, text, f, 16, c, TextAnchor.MiddleLeft, new Vector2(w, 30f));
            t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(t.rectTransform, new Vector2(x, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
        }

        /// <summary>
        /// Returns the content rect, not the viewport, so callers add rows straight into it. The
        /// nearly transparent background makes empty areas catch scroll drags, and the fitter grows
        /// the content with its rows.
        /// </summary>
        private static RectTransform Scroll(RectTransform parent, Vector2 offMin, Vector2 offMax)
        {
            var view = new GameObject("Scroll", typeof(RectTransform), typeof(RectMask2D), typeof(Image), typeof(ScrollRect))
                .GetComponent<RectTransform>();
            view.SetParent(parent, false);
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.offsetMin = offMin;
            view.offsetMax = offMax;
            var bg = view.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.001f);
            bg.raycastTarget = true;

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter))
                .GetComponent<RectTransform>();
            content.SetParent(view, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(2, 2, 2, 2);
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = view.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        /// <summary>
        /// A row's height comes from its LayoutElement, fixed at h through both preferred and min
        /// height, because the parent layout group controls child height.
        /// </summary>
        private static RectTransform Row(RectTransform content, float h)
        {
            var img = Img(content, Color.white, Vector2.zero);
            UiStyle.Card(img, 8f);
            img.color = new Color(0f, 0f, 0f, 0.24f);
            var le = img.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = h;
            return img.rectTransform;
        }

        /// <summary>
        /// An input field placed at y plus offset.y under the anchor, top centre by default. A
        /// height above 50 makes it multi-line, with text starting top-left. Rich text is off in
        /// the typed text.
        /// </summary>
        private InputField Field(RectTransform p, string placeholder, float y, int limit, float width = 300f,
            Vector2 offset = default, Vector2? anchor = null, float height = 42f)
        {
            var bg = Img(p, Color.white, new Vector2(width, height));
            UiStyle.Card(bg, 9f);
            bg.color = new Color(0f, 0f, 0f, 0.55f);
            bg.raycastTarget = true;
            Place(bg.rectTransform, new Vector2(offset.x, y + offset.y), anchor ?? new Vector2(0.5f, 1f));
            bool multi = height > 50f;
            var text = Txt(bg.rectTransform, "", UiFonts.Regular, 18, Color.white,
                multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, Vector2.zero);
            text.supportRichText = false;
            Fill(text.rectTransform, multi);
            var hint = Txt(bg.rectTransform, placeholder, UiFonts.Regular, 17, new Color(1f, 1f, 1f, 0.4f),
                multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, Vector2.zero);
            hint.fontStyle = FontStyle.Italic;
            Fill(hint.rectTransform, multi);
            var field = bg.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = hint;
            field.characterLimit = limit;
            if (multi) field.lineType = InputField.LineType.MultiLineNewline;
            return field;
        }

        private static void Fill(RectTransform rt, bool multi)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(12f, multi ? 8f : 2f);
            rt.offsetMax = new Vector2(-12f, multi ? -8f : -2f);
        }

        /// <summary>
        /// Every button made here checks _busy at click time, so while a mutation awaits its reply,
        /// tabs, Cancel and actions all do nothing.
        /// </summary>
        private Image Button(RectTransform p, string label, Vector2 pos, Vector2 size, UiStyle.Kind kind,
            System.Action click, Vector2? anchor = null, Vector2? pivot = null)
        {
            var img = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(UnityEngine.UI.Button))
                .GetComponent<Image>();
            img.transform.SetParent(p, false);
            img.rectTransform.sizeDelta = size;
            Place(img.rectTransform, pos, anchor ?? new Vector2(0.5f, 1f), pivot);
            UiStyle.Button(img, kind, 10f);
            // Buttons under 34 units high get the smaller 15-point label.
            var t = Txt(img.rectTransform, label, UiFonts.SemiBold, size.y < 34f ? 15 : 18, UiStyle.ButtonText,
                TextAnchor.MiddleCenter, Vector2.zero);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
            img.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
            {
                if (!_busy) click();
            });
            return img;
        }

        /// <summary>
        /// Pins the rect to a single anchor point, top-left by default, with a centred pivot unless
        /// one is given.
        /// </summary>
        private static void Place(RectTransform rt, Vector2 pos, Vector2? anchor = null, Vector2? pivot = null)
        {
            rt.anchorMin = rt.anchorMax = anchor ?? new Vector2(0f, 1f);
            rt.pivot = pivot ?? new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Raycasts start off; callers that need clicks or need to block clicks switch them on.
        /// </summary>
        private static Image Img(Transform p, Color c, Vector2 size)
        {
            var img = new GameObject("Img", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(p, false);
            img.color = c;
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        /// <summary>
        /// Text defaults to wrapping horizontally, overflowing vertically and rendering rich text;
        /// callers that show player text switch rich text off.
        /// </summary>
        private static Text Txt(Transform p, string v, Font f, int size, Color c, TextAnchor a, Vector2 box)
        {
            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(p, false);
            t.font = UiFonts.For(f);
            t.fontSize = size;
            t.color = c;
            t.alignment = a;
            t.text = v;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.supportRichText = true;
            t.rectTransform.sizeDelta = box;
            return t;
        }
    }
}
