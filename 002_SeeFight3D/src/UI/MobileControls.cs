using System;
using SeeFight3D.Combat;
using SeeFight3D.Ships;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    // Phone touch controls: a virtual stick (sail), one big Attack button (fire + auto-attack), Target,
    // Stop, Talk, Chat and Menu. Active on mobile platforms and when the game runs with --mobile (testing
    // on desktop). They drive the ShipMotor / ShipCannonBattery client APIs and hide while the
    // Captain's Ledger window is open.
    public sealed class MobileControls : MonoBehaviour
    {
        public static readonly Vector2 AttackCentre = new Vector2(-140, 158);

        public const float HudScale = 1.25f;

        static bool? _active;

        // On mobile platforms, and on desktop when started with --mobile (handy for testing the joystick
        // + tap buttons). Computed once — command-line args don't change while the game runs.
        public static bool Active
        {
            get
            {
                if (_active == null)
                {
                    bool a = Application.isMobilePlatform;
                    // Any argument exactly equal to "--mobile" turns the controls on, even on
                    // desktop.
                    foreach (var f in Environment.GetCommandLineArgs()) if (f == "--mobile") a = true;
                    _active = a;
                }
                return _active.Value;
            }
        }

        RectTransform _root;
        RectTransform _stickBase, _knob;
        static RectTransform _stopRt;
        Image _attackGlow, _attackFrame, _attackIcon;
        float _sendT;
        Vector2 _stick;
        bool _dragging;
        GameObject _cluster;
        GameObject _talk;
        GameObject _chatBtn;
        GameObject _menuBtn;
        GameObject _chatBadge;
        Text _chatBadgeText;
        float _stickRadius = 110;

        // Screen-pixel Y of the top edge of the left button row (the Stop button); 0 while it is hidden.
        public static float LeftRowTopPx
        {
            get
            {
                if (_stopRt == null || !_stopRt.gameObject.activeInHierarchy) return 0f;
                var c = _stopRt.GetComponentInParent<Canvas>();
                // An overlay canvas needs a null camera for WorldToScreenPoint. Other render modes
                // need their world camera.
                var cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? c.rootCanvas.worldCamera : null;
                var corners = new Vector3[4];
                _stopRt.GetWorldCorners(corners);
                // Corner index 1 is the top-left corner, so its Y is the top edge of the Stop
                // button.
                return RectTransformUtility.WorldToScreenPoint(cam, corners[1]).y;
            }
        }

        public static MobileControls Create(RectTransform hudRoot)
        {
            if (!Active) return null;
            // Respect the device safe area (notches, gesture bar, rounded corners) once per HUD so the
            // joystick/buttons never sit under the system UI. No-op on a display without insets.
            if (hudRoot.GetComponent<SafeArea>() == null) hudRoot.gameObject.AddComponent<SafeArea>();
            var go = new GameObject("MobileControls", typeof(RectTransform));
            go.transform.SetParent(hudRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var mc = go.AddComponent<MobileControls>();
            mc._root = rt;
            mc.Build();
            return mc;
        }

        static Sprite Art(string name) => HudArt.Get("Mobile/" + name);

        Image Img(Transform parent, string name, Sprite s, Vector2 size)
        {
            var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(parent, false);
            img.sprite = s;
            img.preserveAspect = true;
            img.rectTransform.sizeDelta = size;
            if (s == null) img.color = new Color(0.4f, 0.3f, 0.15f, 0.8f); // placeholder until art exists
            return img;
        }

        void Build()
        {
            // virtual stick — bottom-left
            var baseImg = Img(_root, "StickBase", Art("ui_joystick_base"), new Vector2(260, 260));
            _stickBase = baseImg.rectTransform;
            _stickBase.anchorMin = _stickBase.anchorMax = new Vector2(0, 0);
            _stickBase.anchoredPosition = new Vector2(200, 190); // just above the bottom edge
            baseImg.color = new Color(1, 1, 1, 0.85f);
            _knob = Img(_stickBase, "Knob", Art("ui_joystick_knob"), new Vector2(120, 120)).rectTransform;
            baseImg.gameObject.AddComponent<StickArea>().Owner = this;

            // red button — big, bottom-right
            _attackGlow = Button("Attack", "ui_cannon_icon", AttackCentre, 200, Attack, 0.66f);
            _attackFrame = _attackGlow.transform.parent.GetComponent<Image>();
            _attackIcon = _attackGlow.transform.parent.Find("Icon")?.GetComponent<Image>();
            Button("Target", "ui_target_icon", AttackCentre + new Vector2(-150, -92), 84, () => Targeting()?.CycleHostile(), 0.62f, false, "Target");
            Button("Stop", "ui_stop_icon", new Vector2(140, 395), 96, Stop, 0.62f, true, "Stop");
            // Kept static so LeftRowTopPx can report it without an instance. A second
            // MobileControls built later replaces it.
            _stopRt = _root.Find("Stop") as RectTransform;
            Button("Talk", "ui_talk_icon", new Vector2(270, 395), 96, KeyBindings.TapTalk, 0.62f, true, "Talk");
            _talk = _root.Find("Talk")?.gameObject;
            // Chat + menu toggle the chat panel and the touch menu, so a phone player can read recent
            // messages and reach the menu without a keyboard.
            Button("Chat", "ui_chat_icon", new Vector2(400, 395), 96, () => ChatHud.Instance?.ToggleCollapsed(), 0.62f, true, "Chat");
            Button("Menu", "ui_menu_icon", new Vector2(530, 395), 96, () => TouchMenu.Instance?.Toggle(), 0.62f, true, "Menu");
            _chatBtn = _root.Find("Chat")?.gameObject;
            // Register every touch button and the joystick with the HUD layout so they can be repositioned.
            foreach (var (nm, path, def) in new[] { ("Stop", "Stop", 110f), ("Talk", "Talk", 110f), ("Chat", "Chat button", 110f), ("Menu", "Menu button", 110f), ("Target", "Target", 100f) })
            {
                var t = _root.Find(nm) as RectTransform;
                if (t != null) HudLayout.Register("m_" + nm.ToLowerInvariant(), path, t, new Vector2(def, def));
            }
            HudLayout.Register("m_stick", "Joystick", _stickBase, new Vector2(260, 260));

            // Chat unread badge (small red dot on the Chat button's top-right corner). Hidden by
            // default; Update shows it with ChatHud's unread count while the chat is collapsed.
            if (_chatBtn != null)
            {
                var bg = Img(_chatBtn.transform, "Badge", null, new Vector2(36, 36));
                UiStyle.Button(bg, UiStyle.Kind.Danger, 18f);
                // The badge ignores raycasts, so taps on the dot still reach the Chat button
                // underneath.
                bg.raycastTarget = false;
                bg.rectTransform.anchorMin = bg.rectTransform.anchorMax = new Vector2(1, 1);
                bg.rectTransform.anchoredPosition = new Vector2(-10, -10);
                _chatBadgeText = ZoneBanner.MakeText(bg.rectTransform, "", ZoneBanner.HeadingFont(), 20,
                    Color.white, Vector2.zero);
                _chatBadgeText.rectTransform.sizeDelta = new Vector2(36, 36);
                _chatBadgeText.alignment = TextAnchor.MiddleCenter;
                _chatBadgeText.raycastTarget = false;
                _chatBadge = bg.gameObject;
                _chatBadge.SetActive(false);
            }
            _menuBtn = _root.Find("Menu")?.gameObject;
        }

        Image Button(string name, string icon, Vector2 pos, float size, Action onTap, float iconK = 0.62f, bool left = false,
            string caption = null)
        {
            // A missing slot sprite falls back to the round button art. If both are missing, Img
            // gives the brown placeholder tint.
            var bg = Img(_root, name, Art("ui_round_slot") ?? Art("ui_round_button"), new Vector2(size, size));
            var rt = bg.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(left ? 0 : 1, 0);
            rt.anchoredPosition = pos;
            // Tap "On" glow — hidden by default; the Attack button pulses it while auto-attacking (see Update).
            var glow = Img(rt, "On", HudArt.Legacy("Login/T_LoginGlow"), new Vector2(size * 1.6f, size * 1.6f));
            glow.color = new Color(1, 0.45f, 0.2f, 0);
            glow.raycastTarget = false;
            // The glow is the first sibling, so it draws behind the button frame and icon.
            glow.transform.SetAsFirstSibling();
            var icn = Img(rt, "Icon", Art(icon), new Vector2(size * iconK, size * iconK));
            icn.raycastTarget = false;
            // Optional caption under the button.
            if (caption != null) Caption(rt, caption, size);
            var b = bg.gameObject.AddComponent<Button>();
            var cols = b.colors; cols.pressedColor = new Color(0.75f, 0.7f, 0.6f); cols.fadeDuration = 0.05f;
            b.colors = cols;
            b.onClick.AddListener(() => { onTap(); CombatAudio.Ensure().PlayImpact(2.6f, 0.08f); });
            return glow;
        }

        // Caption under a round mobile button — heading font, cream text, black outline. raycastTarget
        // off so it never steals the tap. onRim places it on the button's lower rim instead of below it.
        public static void Caption(RectTransform parent, string text, float size, float scale = 1f, bool onRim = false)
        {
            // Caption font size is 17 divided by scale, with scale floored at 0.5 and the result
            // at least 10. Scale 1 gives 17; scale 2 gives 9, which is raised to 10.
            int cap = Mathf.Max(10, Mathf.RoundToInt(17f / Mathf.Max(0.5f, scale)));
            // On the rim, the text sits inside the button's lower edge by about half its height.
            // Otherwise it hangs 4 px below the button.
            float y = onRim ? -size * 0.5f + cap * 0.45f : -size * 0.5f - 4f;
            var t = ZoneBanner.MakeText(parent, text, ZoneBanner.HeadingFont(), cap,
                new Color(1f, 0.92f, 0.7f), new Vector2(0f, y));
            // Caption width shrinks with scale, so it keeps the same on-screen width when the
            // parent is scaled up.
            t.rectTransform.sizeDelta = new Vector2(160f / scale, cap + 6f);
            t.raycastTarget = false;
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.9f);
            o.effectDistance = new Vector2(1.4f, -1.4f);
        }

        static GameObject Ship()
        {
            return MapRuntime.LocalShip();
        }

        static ShipTargeting Targeting()
        {
            var s = Ship();
            return s != null ? s.GetComponent<ShipTargeting>() : null;
        }

        void Attack()
        {
            var s = Ship();
            if (s == null) return;
            var b = s.GetComponent<ShipCannonBattery>();
            var t = s.GetComponent<ShipTargeting>();
            if (b == null || t == null) return;
            // With no current target and a repair target set, Attack toggles repair instead of
            // auto-attack. A ship that has a hostile target selected can never reach repair
            // through this button.
            if (t.Current == null && b.RepairTarget != null)
            {
                // No target but a repair target is set: Attack toggles repair fire instead — a
                // single-button phone player has no other way to reach it.
                b.AutoRepair = !b.AutoRepair;
                if (b.AutoRepair)
                {
                    var targetNO = b.RepairTarget.GetComponent<NetworkObject>();
                    var motor = s.GetComponent<ShipMotor>();
                    // The ship follows only when the repair target is out of reach. It closes to
                    // 85% of the range so it settles inside it rather than on the edge.
                    if (motor != null && targetNO != null && !b.RepairInReach)
                        motor.Follow(targetNO, b.RepairRange * 0.85f);
                    b.FireRepair();
                }
                return;
            }
            // A first tap with nothing selected picks the next hostile. If none exists, the tap
            // does nothing and AutoAttack is left unchanged.
            if (t.Current == null) t.CycleHostile();
            if (t.Current == null) return;
            // AutoAttack is a toggle, so a second tap turns it off. Turning it off doesn't stop
            // the follow; only Stop clears movement.
            b.AutoAttack = !b.AutoAttack;
            if (b.AutoAttack)
            {
                var targetNO = t.Current.GetComponent<NetworkObject>();
                var motor = s.GetComponent<ShipMotor>();
                if (motor != null && targetNO != null)
                    motor.Follow(targetNO, b.RangeMeters * 0.85f);
            }
        }

        void Stop()
        {
            var s = Ship();
            if (s == null) return;
            var motor = s.GetComponent<ShipMotor>();
            motor?.Stop();
            var b = s.GetComponent<ShipCannonBattery>();
            // Stop also clears both auto modes, so the ship doesn't start following again on the
            // next auto-fire.
            if (b != null) { b.AutoAttack = false; b.AutoRepair = false; }
        }

        // --- joystick input (drag handled by a full-rect raycast catcher added to the base) ----------

        internal void StickDown(PointerEventData e) { _dragging = true; StickDrag(e); }

        internal void StickDrag(PointerEventData e)
        {
            // The pointer is converted into the base's local space. The knob is then clamped to a
            // circle of _stickRadius around the centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_stickBase, e.position, e.pressEventCamera, out var lp);
            _stick = Vector2.ClampMagnitude(lp, _stickRadius);
            _knob.anchoredPosition = _stick;
        }

        internal void StickUp()
        {
            _dragging = false;
            _stick = Vector2.zero;
            _knob.anchoredPosition = Vector2.zero;
        }

        // Keep the move command alive while the stick is held; grey out Attack when no target is in
        // reach and pulse it while auto-attacking.
        void Update()
        {
            var s = Ship();
            // Hide every touch control (and the mobile cluster) while the Captain's Ledger window is
            // open, so none of them sits under the cursor.
            bool captainsLedgerOpen = CaptainsLedgerWindow.Instance != null
                && CaptainsLedgerWindow.Instance.IsOpen;
            // The cluster is looked up lazily, because it may be built after these controls. The
            // lookup repeats every frame until it is found.
            if (_cluster == null && _root.parent != null)
            {
                var found = _root.parent.Find("ActionBar/MobileCluster") ?? _root.parent.Find("MobileCluster");
                if (found != null) _cluster = found.gameObject;
            }
            // Children are toggled only when their state disagrees with the ledger flag, so
            // nothing is re-activated every frame. On closing, every child comes back, including
            // Talk, Chat and Menu; the checks below re-hide them in the same frame.
            foreach (Transform ch in _root)
                if (ch.gameObject.activeSelf == captainsLedgerOpen) ch.gameObject.SetActive(!captainsLedgerOpen);
            if (_cluster != null && _cluster.activeSelf == captainsLedgerOpen) _cluster.SetActive(!captainsLedgerOpen);
            // While the ledger is open, nothing below runs: no badge, no Attack tint and no stick
            // sends.
            if (captainsLedgerOpen) return;
            // Talk only shows where there is someone to talk to and the pause menu is closed.
            bool tavernHere = (QuestUi.TalkHere || TavernUi.TalkHere) && !ActionBarHud.MenuOpen;
            if (_talk != null && _talk.activeSelf != tavernHere) _talk.SetActive(tavernHere);
            // Chat + Menu hide while the pause menu is open.
            bool chatAvail = !ActionBarHud.MenuOpen;
            if (_chatBtn != null && _chatBtn.activeSelf != chatAvail) _chatBtn.SetActive(chatAvail);
            bool menuAvail = !ActionBarHud.MenuOpen;
            if (_menuBtn != null && _menuBtn.activeSelf != menuAvail) _menuBtn.SetActive(menuAvail);
            if (_chatBadge != null)
            {
                // The badge counts unread messages only while the chat is collapsed. An expanded
                // chat shows the messages, so the badge hides.
                int ub = ChatHud.Instance != null && ChatHud.Instance.IsCollapsed ? ChatHud.Instance.Unread : 0;
                if (_chatBadge.activeSelf != (ub > 0)) _chatBadge.SetActive(ub > 0);
                if (ub > 0)
                {
                    // Counts above 99 show as "99+" so the text fits the 36 px dot.
                    string t = ub > 99 ? "99+" : ub.ToString();
                    if (_chatBadgeText.text != t) _chatBadgeText.text = t;
                }
            }
            var battery = s != null ? s.GetComponent<ShipCannonBattery>() : null;
            // Frame and icon grey out whenever no target is in reach, including when there is no
            // ship. The glow is tinted separately.
            var refGrey = battery != null && battery.TargetInReach ? Color.white : new Color(0.45f, 0.45f, 0.5f, 1f);
            if (_attackFrame != null && _attackFrame.color != refGrey) _attackFrame.color = refGrey;
            if (_attackIcon != null && _attackIcon.color != refGrey) _attackIcon.color = refGrey;
            if (_attackGlow != null)
            {
                if (battery != null && battery.AutoAttack)
                {
                    // Pulse the glow while auto-attacking.
                    float pulse = 0.55f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
                    _attackGlow.color = new Color(1f, 0.45f, 0.2f, pulse);
                }
                else _attackGlow.color = new Color(1f, 0.45f, 0.2f, 0f);
            }
            if (!_dragging || s == null) return;
            // Unscaled time keeps the resend timer running while timeScale is 0 or slowed.
            _sendT -= Time.unscaledDeltaTime;
            // Stick moves are sent at most once every 0.2 s, and only past 18% of the radius: with
            // the 110 radius, an offset under 19.8 px is a dead zone. A small wobble near the
            // centre therefore never re-aims the ship.
            if (_sendT > 0f || _stick.magnitude < _stickRadius * 0.18f) return;
            _sendT = 0.2f;
            // Screen-relative heading projected onto the sea, so "up" always means "away".
            var cam = Camera.main;
            // Camera forward and right are flattened onto the sea plane and normalised, so a
            // tilted camera doesn't shrink the forward component. With no main camera, world axes
            // stand in.
            var forward = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
            var right = cam != null ? Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized : Vector3.right;
            // The stick offset is normalised, so how far past the dead zone it is pushed changes
            // only the heading, never the distance.
            var dir = (right * _stick.x + forward * _stick.y).normalized;
            var motor = s.GetComponent<ShipMotor>();
            if (motor != null) motor.SailTo(s.transform.position + dir * 60f); // re-aim 60 m out in the stick direction
        }

        // Full-rect raycastable catcher on the stick base so PointerDrag events fire over it.
        sealed class StickArea : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            public MobileControls Owner;
            public void OnPointerDown(PointerEventData e) => Owner.StickDown(e);
            public void OnDrag(PointerEventData e) => Owner.StickDrag(e);
            public void OnPointerUp(PointerEventData e) => Owner.StickUp();
        }

        // Shrinks the full-screen mobile HUD to its device safe area. Re-applies when the safe area or
        // the screen size changes.
        const float BottomGutter = 26f; // breathing room above the very bottom edge

        sealed class SafeArea : MonoBehaviour
        {
            Rect _last;
            Vector2Int _size;
            void LateUpdate()
            {
                var r = Screen.safeArea;
                // Anchors are recomputed only when the safe rect or the screen size changes. A
                // rotation can change the size while the rect stays the same.
                if (r == _last && _size.x == Screen.width && _size.y == Screen.height) return;
                _last = r;
                _size = new Vector2Int(Screen.width, Screen.height);
                var rt = (RectTransform)transform;
                // Anchors are the safe rect as fractions of the screen. For example, a 1080×2400
                // screen with safe yMin 60 gives anchorMin.y = 0.025.
                rt.anchorMin = new Vector2(r.xMin / Screen.width, r.yMin / Screen.height);
                rt.anchorMax = new Vector2(r.xMax / Screen.width, r.yMax / Screen.height);
                // An extra BottomGutter is added above the safe bottom edge.
                rt.offsetMin = new Vector2(0, BottomGutter);
                rt.offsetMax = Vector2.zero;
            }
        }
    }
}
