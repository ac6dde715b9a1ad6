/*
 * Builds and runs the tavern overlay for the local ship: one screen-space canvas holds a
 * full-screen interior window and a berth prompt, and a separate world-space sign floats over the
 * pier. Each frame Update measures the ship's smoothed speed, checks the berth footprint, shows
 * the prompt, publishes TalkHere, and opens or closes the interior on the Talk binding or Escape;
 * within this class only Enter and Leave set Inside. LateUpdate then turns and scales the pier
 * sign toward the main camera. Create must run first, since Build makes every element that Update
 * and LateUpdate touch.
 */
using SeeFight3D.Balance;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>The Salty Lantern's door, for the local ship: a floating sign over the tavern
    /// pier, and — once the ship lies at the berth — an indoor window with dialog, a rumour from
    /// Old Marl and a mug of grog.</summary>
    public sealed class TavernUi : MonoBehaviour
    {
        public static bool TalkHere { get; private set; }   // at the berth with no quest dialog open
        public static bool Inside { get; private set; }     // the indoor window is up

        static readonly Color Gold = new Color(1f, 0.84f, 0.3f);
        static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);

        RectTransform _inside, _prompt;
        Text _promptText, _rumour;
        Transform _label;
        int _rumourIndex;
        /// <summary>
        /// _lastPos holds the ship position from the previous Update and _speed the smoothed speed
        /// derived from it; both are written only while a local ship exists.
        /// </summary>
        Vector3 _lastPos;
        float _speed;

        /// <summary>
        /// Returns null in batch mode or with no active sea world; otherwise hands back any
        /// TavernUi already in the scene, so repeated calls do not stack a second canvas, and only
        /// a freshly made one is built.
        /// </summary>
        public static TavernUi Create()
        {
            if (Application.isBatchMode || !SeaWorld.Active) return null;
            TavernUi existing = FindAnyObjectByType<TavernUi>();
            if (existing != null) return existing;
            var ui = new GameObject("TavernUi").AddComponent<TavernUi>();
            ui.Build();
            return ui;
        }

        void Build()
        {
            var ro = new GameObject("TavernCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            ro.transform.SetParent(transform, false);
            var canvas = ro.GetComponent<Canvas>();
            // Sorted high so the door prompt and the indoor window stay on top.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 130;
            var scaler = ro.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080, blending width and height equally, so the fixed pixel
            // offsets below hold their layout on other aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            // 1. The indoor window: the barkeep's shop, wood-panelled, with dialog and wares.
            _inside = new GameObject("Interior", typeof(RectTransform), typeof(RawImage)).GetComponent<RectTransform>();
            _inside.SetParent(ro.transform, false);
            _inside.anchorMin = Vector2.zero;
            _inside.anchorMax = Vector2.one;
            _inside.offsetMin = _inside.offsetMax = Vector2.zero;
            var backdrop = _inside.GetComponent<RawImage>();
            backdrop.texture = Resources.Load<Texture2D>("Tavern/tavern_interior");
            // Falls back to a dark brown fill when the interior texture is missing from Resources,
            // instead of a plain white sheet.
            backdrop.color = backdrop.texture != null ? Color.white : new Color(0.2f, 0.13f, 0.08f);
            // A panelled band at the bottom keeps the dialog and the wares readable over any artwork.
            var band = new GameObject("Band", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            band.transform.SetParent(_inside, false);
            band.color = new Color(UiStyle.WindowFill.r, UiStyle.WindowFill.g, UiStyle.WindowFill.b, 0.86f);
            band.rectTransform.anchorMin = new Vector2(0, 0);
            band.rectTransform.anchorMax = new Vector2(1, 0);
            band.rectTransform.pivot = new Vector2(0.5f, 0);
            // Anchored across the bottom edge with its pivot on that edge, the band is full width
            // and 300 units tall; the keeper line, rumour and buttons sit inside it at y 250, 190
            // and 70.
            band.rectTransform.sizeDelta = new Vector2(0, 300);

            Text sign = Txt(_inside, "The Salty Lantern", LoginChrome.Heading, 64, Gold, new Vector2(0, 0), new Vector2(1200, 80));
            sign.rectTransform.anchorMin = sign.rectTransform.anchorMax = new Vector2(0.5f, 1);
            sign.rectTransform.anchoredPosition = new Vector2(0, -70);
            sign.gameObject.AddComponent<Outline>().effectColor = new Color(0.15f, 0.08f, 0.02f, 1f);
            Text keeper = Txt(band.rectTransform, "Old Marl, the tavern keeper:", LoginChrome.Italic, 26,
                new Color(0.85f, 0.75f, 0.55f), new Vector2(0, 250), new Vector2(1500, 34));
            keeper.rectTransform.anchorMin = keeper.rectTransform.anchorMax = new Vector2(0.5f, 0);

            _rumour = Txt(band.rectTransform, "", LoginChrome.Italic, 32, Cream, new Vector2(0, 190), new Vector2(1500, 90));
            _rumour.rectTransform.anchorMin = _rumour.rectTransform.anchorMax = new Vector2(0.5f, 0);

            Btn(band.rectTransform, "Buy a grog  (50 gold) — +25% hull",
                new Vector2(-560, 70), 500, () => CaptainProfile.Local?.TavernGrog());
            Btn(band.rectTransform, "Another rumour", new Vector2(-110, 70), 280, NextRumour);
            Btn(band.rectTransform, "Nadira Boro's cauldron", new Vector2(230, 70), 340, CauldronWindow.Open);
            Btn(band.rectTransform, "Cast off", new Vector2(560, 70), 220, Leave);
            _inside.gameObject.SetActive(false);

            // 2. The door prompt at the berth. 3. A floating sign over the pier entrance.
            _prompt = new GameObject("TavernPrompt", typeof(RectTransform)).GetComponent<RectTransform>();
            _prompt.SetParent(ro.transform, false);
            _prompt.anchoredPosition = new Vector2(0, -170);
            _promptText = Txt(_prompt, "", LoginChrome.Heading, 26, Gold, Vector2.zero, new Vector2(1000, 40));
            var o = _promptText.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0, 0, 0, 0.85f);
            o.effectDistance = new Vector2(2, -2);
            // The prompt starts hidden; from here on Update alone sets its visibility each frame.
            _prompt.gameObject.SetActive(false);

            var label = new GameObject("TavernLabel", typeof(Canvas));
            label.layer = 1;
            label.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            label.GetComponent<RectTransform>().sizeDelta = new Vector2(900, 120);
            Text name = Txt(label.GetComponent<RectTransform>(), "The Salty Lantern", LoginChrome.Heading, 90,
                Gold, Vector2.zero, new Vector2(900, 120));
            name.gameObject.layer = 1;
            var lo = name.gameObject.AddComponent<Outline>();
            lo.effectColor = new Color(0.2f, 0.1f, 0.02f, 1f);
            lo.effectDistance = new Vector2(4, -4);
            label.transform.position = TavernCatalog.PierPos + Vector3.up * 26f;
            label.transform.localScale = Vector3.one * 0.03f;
            // Positioned in world space while unparented, then parented with worldPositionStays
            // true so it keeps that spot under the TavernUi object.
            label.transform.SetParent(transform, true);
            _label = label.transform;
        }

        static Text Txt(RectTransform parent, string value, Font font, int size, Color c, Vector2 pos, Vector2 box)
        {
            value = L10n.T(value);
            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.font = font;
            t.fontSize = size;
            t.color = c;
            t.text = value;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Texts ignore raycasts so a caption never swallows the click meant for the button
            // beneath it.
            t.raycastTarget = false;
            t.rectTransform.anchoredPosition = pos;
            t.rectTransform.sizeDelta = box;
            return t;
        }

        void Btn(RectTransform parent, string label, Vector2 pos, float width, UnityEngine.Events.UnityAction onClick)
        {
            label = L10n.T(label);
            var image = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Image>();
            image.transform.SetParent(parent, false);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0);
            image.rectTransform.sizeDelta = new Vector2(width, 56);
            image.rectTransform.anchoredPosition = pos;
            UiStyle.Button(image, UiStyle.Kind.Normal);
            image.GetComponent<Button>().onClick.AddListener(onClick);
            Txt(image.rectTransform, label, LoginChrome.Heading, 24, Gold, Vector2.zero, new Vector2(width - 16, 56));
        }

        void NextRumour()
        {
            // Steps to the next rumour and wraps: with five rumours, index 4 goes to 0.
            _rumourIndex = (_rumourIndex + 1) % TavernCatalog.Rumours.Length;
            _rumour.text = $"“{TavernCatalog.Rumours[_rumourIndex]}”";
        }

        public void Enter()
        {
            Inside = true;
            // Random.Range with int bounds excludes the upper one, so the stored value lies in
            // -1..Length-2; with four rumours a pick of 0 is stored as -1 and NextRumour brings it
            // back to 0.
            _rumourIndex = Random.Range(0, TavernCatalog.Rumours.Length) - 1;  // NextRumour steps onto the random pick
            NextRumour();
            _inside.gameObject.SetActive(true);
            // The prompt stays hidden while inside, because Update shows it only when Inside is
            // false.
            _prompt.gameObject.SetActive(false);
        }

        public void Leave()
        {
            // Leave does not restore the prompt; the next Update shows it again if the ship is
            // still berthed.
            Inside = false;
            _inside.gameObject.SetActive(false);
        }

        void Update()
        {
            // speed = how fast the ship arrived: a berthing at a standstill, not a drive-by.
            GameObject ship = MapRuntime.LocalShip();
            if (ship != null)
            {
                Vector3 p = ship.transform.position;
                // Per-frame distance over delta time, with delta floored at 1e-4 s, is blended 20%
                // into the running value: moving 0.05 units in 0.02 s reads 2.5 per second, so
                // from a standstill _speed goes 0.5, 0.9, 1.22 and crosses the 1.2 threshold below
                // on the third frame.
                _speed = Mathf.Lerp(_speed, (p - _lastPos).magnitude / Mathf.Max(Time.deltaTime, 1e-4f), 0.2f);
                _lastPos = p;
            }

            // Talk opens the door only once the ship has slowed down, not merely in the footprint.
            bool berthed = ship != null && TavernCatalog.AtBerth(ship.transform.position);
            bool eased = _speed < 1.2f;

            // Drifting off the berth while inside closes the window on the next Update, including
            // an entry made by calling Enter directly.
            if (Inside && !berthed)
                Leave();

            _prompt.gameObject.SetActive(berthed && !Inside);
            if (berthed && !Inside)
                _promptText.text = eased
                    ? $"The Salty Lantern — {(MobileControls.Active ? "tap Talk" : "press T")} to go ashore"
                    : $"The Salty Lantern — {(MobileControls.Active ? "tap Stop" : "heave to (RMB)")} to tie up";

            // TalkHere stays true while inside; it drops only when the ship leaves the berth or a
            // quest dialog opens.
            TalkHere = berthed && !QuestUi.DialogOpen;

            // The Talk binding enters or leaves, Escape leaves; both stay silent while typing.
            Keyboard kb = Keyboard.current;
            // Typing means the focused UI object carries an InputField, so the Talk key or Escape
            // pressed in a text box does not toggle the tavern.
            bool typing = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null &&
                          EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;
            if (!typing && berthed && !QuestUi.DialogOpen && KeyBindings.Pressed(Bind.Talk))
            {
                if (Inside) Leave();
                else if (eased) Enter();
            }
            // Escape needs a keyboard device; without one only the Talk binding, the Cast off
            // button and leaving the berth close the window.
            if (kb != null && !typing && Inside && kb.escapeKey.wasPressedThisFrame)
                Leave();
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null || _label == null) return;
            // The look direction runs from the camera to the label, so the world-space canvas
            // faces the camera and its text reads forwards, not mirrored.
            _label.rotation = Quaternion.LookRotation(_label.position - cam.transform.position);
            float d = Vector3.Distance(cam.transform.position, _label.position);
            // Scale grows with distance, clamped to 0.02-0.09: at 200 units it is 0.044, under
            // about 91 units it stays 0.02 and beyond about 409 it stays 0.09, overriding the 0.03
            // set in Build.
            _label.localScale = Vector3.one * Mathf.Clamp(d * 0.00022f, 0.02f, 0.09f);
        }
    }
}
