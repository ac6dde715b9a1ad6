using System;
using System.Collections.Generic;
using SeeFight3D.Combat;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI.Login;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The bar at the top of the sea: the captain's holdings (gold and pearls), the menu and
    /// chat buttons, leaving the sea and the medallion that opens the shipyard. It shows
    /// itself only while a local captain profile exists.
    /// </summary>
    public sealed class TopMenuBar : MonoBehaviour
    {
        // Pinned to the panel's top edge at a fixed height.
        public const float Height = 48f;

        public static TopMenuBar Create(RectTransform canvasRoot)
        {
            // The CanvasGroup is added here because Build and Update read _group right away.
            var go = new GameObject("TopMenuBar", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(canvasRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, Height);
            rt.anchoredPosition = Vector2.zero;
            var tb = go.AddComponent<TopMenuBar>();
            tb._root = rt;
            tb._group = go.GetComponent<CanvasGroup>();
            tb.Build();
            return tb;
        }

        Font _heading, _italic;
        RectTransform _root, _strip;
        CanvasGroup _group;
        Text _gold, _pearls, _tip;
        RectTransform _tipRt;
        readonly List<(RectTransform rt, Image icon, Image glow, string label)> _buttons = new();
        (RectTransform rt, Image icon, Image glow, string label)? _hover;
        Text _leaveText, _leaveLabel;
        Text _chatBadgeText;
        GameObject _chatBadge;
        /// <summary>
        /// Both start at -1, a sentinel Roll reads as "not shown yet". Holdings are never negative,
        /// so -1 cannot clash with a real count.
        /// </summary>
        double _gShown = -1, _pShown = -1;

        void Build()
        {
            // The heading font the rest of the UI uses.
            var heading = Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
            // Falls back to the built-in legacy font when the art config or its font is missing,
            // so text always has a font.
            _heading = heading != null && heading.headingFont != null ? heading.headingFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The italic font falls back to the heading font, never to null.
            _italic = heading != null && heading.bodyItalicFont != null ? heading.bodyItalicFont : _heading;

            // The strip: a sliced plate under the counts that keeps them readable.
            var frame = HudArt.Img(_root, "Strip", HudArt.Get("hud3_bar_panel", 40f) ?? HudArt.Legacy("HudV2/T_HudBarFrame", 24f), Color.white, Vector2.zero);
            frame.type = Image.Type.Sliced;
            // The multiplier is matched to whichever strip art was loaded, since the two sprites
            // are sliced at different scales.
            frame.pixelsPerUnitMultiplier = HudArt.Has("hud3_bar_panel") ? 4f : 1.6f;
            _strip = frame.rectTransform;
            _strip.anchorMin = Vector2.zero; _strip.anchorMax = Vector2.one;
            _strip.offsetMin = new Vector2(-6f, -2f);
            _strip.offsetMax = new Vector2(6f, 4f);
            // The strip takes pointer input so the window can be dragged by it.
            frame.raycastTarget = true;
            frame.gameObject.AddComponent<WindowDragHandle>();

            // Holdings, left. Held as a gold coin and a pearl.
            var gIcon = HudArt.Img(_root, "GoldIcon", HudArt.Legacy("HudV2/Econ/cur_gold"), Color.white, new Vector2(30, 30));
            Left(gIcon.rectTransform, 30);
            _gold = Txt(_root, "0", 21, GoldHi, TextAnchor.MiddleLeft, new Vector2(130, 30));
            Left(_gold.rectTransform, 112);
            var pIcon = HudArt.Img(_root, "PearlIcon", HudArt.Legacy("HudV2/Econ/cur_pearl"), Color.white, new Vector2(28, 28));
            Left(pIcon.rectTransform, 200);
            _pearls = Txt(_root, "0", 21, Foam, TextAnchor.MiddleLeft, new Vector2(120, 30));
            Left(_pearls.rectTransform, 278);

            // The signs: every window the menu can open, with its icon, caption and tip.
            var signs = new (string icon, string label, string tip, float x, System.Action click)[]
            {
                ("menu_quests",     "Quests  (Q)",           "Quests",    -470, QuestUi.Toggle),
                ("menu_crew",       "Crew  (C)",             "Crew",      -410, () => Ledger(5)),
                ("menu_chandlery",  "Ship equipment  (E)",   "Equipment", -350, () => Ledger(7)),
                ("menu_decks",      "Decks",                 "Decks",     -290, () => Ledger(3)),
                ("menu_foundry",    "Shop  (B)",             "Shop",      -230, () => Ledger(2)),
                ("menu_logbook",    "Logbook  (L)",          "Logbook",   -170, LogbookWindow.Toggle),
                ("menu_profile",    "Captain  (P)",          "Captain",   -110, () => Ledger(0)),
                ("menu_rank",       "Rank & Hall of Fame  (R)","Rank",     110, () => Ledger(6)),
                ("menu_guild",      "Guild  (G)",            "Guild",      170, GuildWindow.Toggle),
                ("menu_cauldron",   "Cauldron of Aruba (Safe Haven)", "Cauldron", 230, CauldronWindow.Toggle),

                ("menu_chart",      "Sea chart  (M)",        "Sea chart",  290, SeaChart.ToggleChart),
                ("menu_settings",   "Settings  (O)",         "Settings",   350, Settings.SettingsWindow.Toggle),
            };

            // One menu carries every sign, plus the admin entry for those allowed to see it.
            var leaves = new List<TouchMenu.Entry>(signs.Length + 1);
            // Only the touch menu is built from the signs. Button() is never called here, so no
            // sign is placed on the strip itself.
            foreach (var s in signs)
                leaves.Add(new TouchMenu.Entry(s.icon, L10n.T(s.tip), s.click));
            // Admin is appended last. Its visibility hangs on AdminPanel.IAmAdmin instead of being
            // left out of the list.
            leaves.Add(new TouchMenu.Entry("menu_admin", L10n.T("Admin"), AdminPanel.OpenFromMenu, AdminPanel.IAmAdmin, true));
            TouchMenu.Create(leaves);

            // The menu button, opening the menu above.
            var menuBtn = HudArt.Img(_root, "Btn_menu", null, Color.white, new Vector2(190f, 46f));
            UiStyle.Button(menuBtn, UiStyle.Kind.Normal, 12f);
            menuBtn.raycastTarget = true;
            var menuRt = menuBtn.rectTransform;
            menuRt.anchorMin = menuRt.anchorMax = new Vector2(0.5f, 0.5f);
            menuRt.anchoredPosition = new Vector2(180f, 0f);
            var menuGlow = HudArt.Img(menuRt, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(1f, 0.8f, 0.35f, 0f), new Vector2(230f, 80f));
            menuGlow.transform.SetAsFirstSibling();
            var menuIcon = Txt(menuRt, "☰", 26, GoldHi, TextAnchor.MiddleCenter, new Vector2(40, 40));
            menuIcon.font = UiFonts.Bold;
            // Nudged up a point so the glyph sits level with the word beside it.
            menuIcon.rectTransform.anchoredPosition = new Vector2(-58f, 1f);
            var menuText = Txt(menuRt, "Menu", 24, GoldHi, TextAnchor.MiddleCenter, new Vector2(120, 40));
            menuText.rectTransform.anchoredPosition = new Vector2(18f, 0f);
            Hook(menuRt, menuBtn, menuGlow, "Menu", () => TouchMenu.Instance?.Toggle());

            // The chat button, laid out the same way as the menu button.
            var chatBtn = HudArt.Img(_root, "Btn_chat", null, Color.white, new Vector2(190f, 46f));
            UiStyle.Button(chatBtn, UiStyle.Kind.Normal, 12f);
            chatBtn.raycastTarget = true;
            var chatRt = chatBtn.rectTransform;
            chatRt.anchorMin = chatRt.anchorMax = new Vector2(0.5f, 0.5f);
            chatRt.anchoredPosition = new Vector2(-180f, 0f);
            var chatGlow = HudArt.Img(chatRt, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(1f, 0.8f, 0.35f, 0f), new Vector2(230f, 80f));
            chatGlow.transform.SetAsFirstSibling();
            var chatIcon = HudArt.Img(chatRt, "Icon", HudArt.Get("menu_chat"), Color.white, new Vector2(36, 36));
            chatIcon.preserveAspect = true;
            chatIcon.rectTransform.anchoredPosition = new Vector2(-56f, 0f);
            var chatText = Txt(chatRt, "Chat", 24, GoldHi, TextAnchor.MiddleCenter, new Vector2(120, 40));
            chatText.rectTransform.anchoredPosition = new Vector2(18f, 0f);

            // The unread count, drawn over the button's corner rather than added to its
            // label. The label is what names the thing; the badge is what asks for it.
            var badge = HudArt.Img(chatRt, "Badge", null, new Color(0.80f, 0.12f, 0.10f, 1f), new Vector2(30f, 30f));
            UiStyle.Button(badge, UiStyle.Kind.Danger, 15f);
            var badgeRt = badge.rectTransform;
            badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(1f, 1f);
            badgeRt.anchoredPosition = new Vector2(-6f, -4f);
            _chatBadgeText = Txt(badgeRt, "", 18, Color.white, TextAnchor.MiddleCenter, new Vector2(30, 30));
            _chatBadge = badge.gameObject;
            _chatBadge.SetActive(false);

            Hook(chatRt, chatBtn, chatGlow, "Chat", () => ChatHud.Instance?.ToggleCollapsed());

            // The buttons are only switched off, not torn down. Their Hook entries stay in
            // _buttons and keep getting their glow and scale updated each frame.
            if (MobileControls.Active)
            {
                // Touch screens reach menu and chat through their own controls.
                menuBtn.gameObject.SetActive(false);
                chatBtn.gameObject.SetActive(false);
            }
            else
            {
                // The smaller desktop pair, side by side.
                menuRt.sizeDelta = chatRt.sizeDelta = new Vector2(150f, 36f);
                menuRt.anchoredPosition = new Vector2(150f, 0f);
                chatRt.anchoredPosition = new Vector2(-150f, 0f);
                menuIcon.fontSize = 22;
                menuText.fontSize = 20;
                chatIcon.rectTransform.sizeDelta = new Vector2(28f, 28f);
                menuIcon.rectTransform.anchoredPosition = new Vector2(-46f, 1f);
                chatIcon.rectTransform.anchoredPosition = new Vector2(-46f, 0f);
                menuText.rectTransform.anchoredPosition = chatText.rectTransform.anchoredPosition = new Vector2(14f, 0f);
                chatText.fontSize = 20;
            }

            // Leaving the sea, right, with the countdown shown while it runs.
            var lb = HudArt.Img(_root, "Btn_leave", null, Color.white, MobileControls.Active ? new Vector2(150, 46) : new Vector2(132, 36));
            UiStyle.Button(lb, UiStyle.Kind.Normal, 10f);
            lb.raycastTarget = true;
            var lbRt = lb.rectTransform;
            lbRt.anchorMin = lbRt.anchorMax = new Vector2(1f, 0.5f);
            // Clear of the space the window chrome reserves on the right.
            lbRt.anchoredPosition = new Vector2(-82f - WindowChrome.ReservedRight, 0f);
            var lbGlow = HudArt.Img(lbRt, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(1f, 0.8f, 0.35f, 0f), new Vector2(180f, 70f));
            lbGlow.transform.SetAsFirstSibling();
            var lbIcon = HudArt.Img(lbRt, "Icon", HudArt.Get("menu_logout"), Color.white, new Vector2(30, 30));
            lbIcon.rectTransform.anchoredPosition = new Vector2(-42f, 0f);
            // A button with no word is a button nobody presses; say what it does, not what it is.
            _leaveLabel = Txt(lbRt, "Leave", 18, GoldHi, TextAnchor.MiddleCenter, new Vector2(90, 30));
            _leaveLabel.rectTransform.anchoredPosition = new Vector2(16f, 0f);
            Hook(lbRt, lbIcon, lbGlow, "Leave the sea: 30 s, an attack stops it", OnLeave);

            _leaveText = Txt(_root, "", 19, new Color(1f, 0.82f, 0.6f), TextAnchor.MiddleCenter, new Vector2(520, 26));
            _leaveText.rectTransform.anchorMin = _leaveText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _leaveText.rectTransform.anchoredPosition = new Vector2(0f, -150f);

            // The medallion at the centre, opening the shipyard.
            var sigil = HudArt.Img(_root, "Medallion", HudArt.Get("hud3_medallion") ?? HudArt.Legacy("HudV2/T_HudDisc"), Color.white, new Vector2(92, 92));
            sigil.raycastTarget = true;
            var sigRt = sigil.rectTransform;
            sigRt.anchorMin = sigRt.anchorMax = new Vector2(0.5f, 1f);
            sigRt.anchoredPosition = new Vector2(0f, -38f);
            // Lit the way every other button is, so it reads as a button.
            var sglow = HudArt.Img(sigRt, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(1f, 0.8f, 0.35f, 0f), new Vector2(150f, 150f));
            // The glow is moved to first sibling so it draws behind the medallion rather than over
            // it.
            sglow.transform.SetAsFirstSibling();
            Hook(sigRt, sigil, sglow, "Shipyard  (H)", () => Ledger(1));
            // Its own canvas, sorted above the rest of the bar, so it draws over what is around it.
            var sigCanvas = sigil.gameObject.AddComponent<Canvas>();
            sigCanvas.overrideSorting = true;
            // Must sort above the bar's own canvas for the 92-unit disc to draw over the strip it
            // overhangs. Its own GraphicRaycaster is needed because a nested override canvas no
            // longer gets clicks through the parent's raycaster.
            sigCanvas.sortingOrder = 104;
            sigil.gameObject.AddComponent<GraphicRaycaster>();

            // The tip, shown below the bar under the hovered button.
            var tip = HudArt.Img(_root, "Tip", HudArt.Legacy("HudV2/T_HudBarFrame", 24f), Color.white, new Vector2(220f, 30f));
            tip.type = Image.Type.Sliced; tip.pixelsPerUnitMultiplier = 2.4f;
            _tipRt = tip.rectTransform;
            _tipRt.anchorMin = _tipRt.anchorMax = new Vector2(0.5f, 1f);
            _tip = Txt(_tipRt, "", 18, GoldHi, TextAnchor.MiddleCenter, new Vector2(220, 30));
            _tipRt.gameObject.SetActive(false);

            // Starts invisible. Update fades it in once a local profile exists.
            _group.alpha = 0f;
        }

        // A sign on the strip: its icon, or the caption's first letter where no icon is painted yet.
        (RectTransform rt, Image icon, Image glow, string label) Button(string icon, string label, float x, System.Action click)
        {
            // Translated first, so the tip and the fallback letter both come from the localized
            // text.
            label = L10n.T(label);
            var plate = HudArt.Img(_root, "Btn_" + icon, null, new Color(0, 0, 0, 0), new Vector2(52f, 44f));
            plate.raycastTarget = true;
            var rt = plate.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            var glow = HudArt.Img(rt, "Glow", HudArt.Legacy("Login/T_LoginGlow"), new Color(1f, 0.8f, 0.35f, 0f), new Vector2(74f, 74f));
            var ico = HudArt.Img(rt, "Icon", HudArt.Get(icon) ?? (icon == "menu_decks" ? HudArt.Legacy("HudV2/Econ/deck_gold") : null), Color.white, new Vector2(38f, 38f));
            if (ico.sprite == null)
            {
                // A sign with nothing painted on it yet is a letter, not a hole in the strip.
                ico.enabled = false;
                // Substring(0, 1) throws on an empty string, so a label must never translate to
                // empty.
                Txt(rt, label.Substring(0, 1), 22, GoldHi, TextAnchor.MiddleCenter, new Vector2(40, 40));
            }
            return Hook(rt, ico, glow, label, click);
        }

        (RectTransform, Image, Image, string) Hook(RectTransform rt, Image icon, Image glow, string label, System.Action click)
        {
            var entry = (rt, icon, glow, label);
            var p = rt.gameObject.AddComponent<HudPointer>();
            p.Enter = () => _hover = entry;
            // Clears the hover only if it still belongs to this button. When the pointer moves
            // straight onto a neighbour, that neighbour's Enter may fire first, and an unchecked
            // Exit would wipe the new hover.
            p.Exit = () => { if (_hover.HasValue && _hover.Value.rt == rt) _hover = null; };
            // Every click also plays the same impact sound, even when the click's own action is
            // null.
            p.Click = () => { click?.Invoke(); CombatAudio.Ensure().PlayImpact(2.4f, 0.1f); };
            _buttons.Add(entry);
            return entry;
        }

        static void Ledger(int tab)
        {
            var w = CaptainsLedgerWindow.Instance;
            // Does nothing when the ledger window does not exist yet.
            if (w != null) w.Toggle(tab);
        }

        void OnLeave() => SeaCommandPanel.RequestLeave();

        void Update()
        {
            var p = CaptainProfile.Local;
            // Fades in or out at 3 per second, taking about a third of a second either way.
            // Unscaled time keeps the fade running while the game is paused or slowed. Raycasts
            // follow the profile at once, so the bar cannot be clicked while it fades out.
            _group.alpha = Mathf.MoveTowards(_group.alpha, p != null ? 1f : 0f, Time.unscaledDeltaTime * 3f);
            _group.blocksRaycasts = p != null;
            if (p != null)
            {
                Roll(_gold, ref _gShown, p.Gold);
                Roll(_pearls, ref _pShown, p.Pearls);
            }

            // The pulse swings between 0 and 1 at 5 rad/s, so a hovered glow's alpha breathes
            // between 0.45 and 0.60.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            foreach (var b in _buttons)
            {
                // Hover is matched by RectTransform, not by the whole tuple, so matching holds
                // even when labels repeat.
                bool hov = _hover.HasValue && _hover.Value.rt == b.rt;
                b.glow.color = new Color(1f, 0.80f, 0.35f, hov ? 0.45f + 0.15f * pulse : 0f);
                b.rt.localScale = Vector3.one * (hov ? 1.08f : 1f);
            }

            if (_chatBadge != null)
            {
                // The badge counts only while chat is collapsed. With chat open, the messages are
                // already on screen, so the count falls to 0 and the badge hides.
                int unread = ChatHud.Instance != null && ChatHud.Instance.IsCollapsed ? ChatHud.Instance.Unread : 0;
                _chatBadge.SetActive(unread > 0);
                // Capped at "99+" so the text fits the 30-unit badge.
                if (unread > 0) _chatBadgeText.text = unread > 99 ? "99+" : unread.ToString();
            }

            float left = SeaCommandPanel.LeaveSecondsLeft;
            // Rounding up keeps the shown count from reaching 0 while time still remains. For
            // example, 0.4 s left still reads "1 s".
            _leaveText.text = left > 0f ? $"Leaving the sea in {Mathf.CeilToInt(left)} s  ·  an attack stops it" : "";
            if (_leaveLabel != null) _leaveLabel.text = left > 0f ? $"Stay {Mathf.CeilToInt(left)}s" : "Leave";
            // Mark the sea as left just before the countdown runs out.
            if (left > 0f && left < 1.5f) SeeFight3D.UI.Settings.SettingsWindow.LeftSea = true;

            if (_hover.HasValue)
            {
                _tipRt.gameObject.SetActive(true);
                _tip.text = _hover.Value.label;
                // The tip is at least 160 wide. Otherwise it grows with the text, leaving 18 units
                // of padding on each side.
                float w = Mathf.Max(160f, _tip.preferredWidth + 36f);
                _tipRt.sizeDelta = new Vector2(w, 30f);
                ((RectTransform)_tip.transform).sizeDelta = _tipRt.sizeDelta;
                // Held under its own button, not in the middle of the screen.
                float hx = _root.InverseTransformPoint(_hover.Value.rt.position).x;
                // Keeps the whole tip 8 units inside the bar's edges. A button near either end
                // pushes the tip inward rather than letting it run off screen. With a 1920-wide
                // bar and a 160 tip, hx stays within ±872.
                hx = Mathf.Clamp(hx, -_root.rect.width / 2f + w / 2f + 8f, _root.rect.width / 2f - w / 2f - 8f);
                _tipRt.anchoredPosition = new Vector2(hx, -112f);
            }
            else _tipRt.gameObject.SetActive(false);
        }

        // The figure rolls up to its new value instead of snapping to it.
        static void Roll(Text t, ref double shown, long value)
        {
            // The sentinel -1 means nothing has been shown yet. The first real value is taken as
            // is, so the bar never rolls up from zero when a profile first appears.
            if (shown < 0) shown = value;
            // Eases the shown figure toward the target, closing 1 - e^(-7*dt) of the gap each
            // frame. At 60 fps that is about 11% of the gap per frame, so a jump from 0 to 1000
            // reads roughly 890 after a quarter second. Once within 1 of the target it snaps, so
            // the roll always ends on the exact value and rounding never leaves it one short.
            shown = Math.Abs(value - shown) < 1 ? value : shown + (value - shown) * (1 - Math.Exp(-Time.unscaledDeltaTime * 7));
            t.text = CaptainsLedgerWindow.Short((long)Math.Round(shown));
        }

        static void Left(RectTransform rt, float x)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            // Lifted 1 unit up, matching the menu glyph's nudge.
            rt.anchoredPosition = new Vector2(x, 1f);
        }

        Text Txt(Transform parent, string s, int size, Color c, TextAnchor a, Vector2 box)
        { s = L10n.T(s);
            var t = HudArt.Txt(parent, s, _heading, size, c, a, box);
            HudArt.Outline(t, 1.4f);
            return t;
        }

        static readonly Color GoldHi = new Color(1f, 0.91f, 0.63f);
        static readonly Color Foam = new Color(0.93f, 0.95f, 0.92f);
    }
}
