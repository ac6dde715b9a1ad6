/*
 * Builds the flagship selection panel at runtime under a given parent: a framed window with a
 * heading, a preview card of a texture loaded from Resources, a ship-name input tied to
 * PlayerShipChoice.ShipName, and a fixed class block that reads PlayerShipChoice.SelectedClass.
 * Build creates every child object and then assigns the serialized fields, so inspector values are
 * replaced. The class-button helpers lay out a three-column grid and recolour it from _selected.
 * All visible strings are created through MakeText, which translates them with L10n.T.
 */
using UnityEngine;
using UnityEngine.UI;
using SeeFight3D.Ships;

namespace SeeFight3D.UI
{
    /// Flagship panel: the ship's art, a name field saved to PlayerShipChoice,
    /// and the class description.
    public sealed class ShipSelectPanel : MonoBehaviour
    {
        /// <summary>
        /// Reassigned by Build to the generated grid object, label and input, so whatever the
        /// inspector set is replaced once Build runs.
        /// </summary>
        [SerializeField] private Transform gridRoot;
        [SerializeField] private Text selectionLabel;
        [SerializeField] private InputField nameField;

        /// <summary>
        /// The Brigantine default lasts only until Build copies PlayerShipChoice.SelectedClass into
        /// this field.
        /// </summary>
        private ShipClassId _selected = ShipClassId.Brigantine;
        private Button[] _classButtons;

        private static readonly Color Idle = new Color(0.18f, 0.32f, 0.38f, 0.95f);
        /// <summary>
        /// The gold Selected colour also tints the heading, the "Captain" label and the class
        /// title, not only a chosen button.
        /// </summary>
        private static readonly Color Selected = new Color(0.91f, 0.72f, 0.29f, 1f);
        private static readonly Color IdleText = new Color(0.92f, 0.94f, 0.9f, 1f);

        public void Build(Transform parent)
        {
            // The default placement puts the panel's centre 330 units right of and 20 units below
            // the parent's centre.
            Build(parent, new Vector2(330f, -20f));
        }

        public void Build(Transform parent, Vector2 at)
        {
            // A framed panel instead of a bare row of buttons.
            var panel = new GameObject("ShipSelectPanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            var prt = panel.GetComponent<RectTransform>();
            prt.anchorMin = new Vector2(0.5f, 0.5f); prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.sizeDelta = new Vector2(1000f, 500f);
            // The 0.94 scale shrinks the 1000x500 layout to about 940x470 on screen while keeping
            // all child positions in panel units.
            prt.anchoredPosition = at; panel.transform.localScale = Vector3.one * 0.94f;
            var window = panel.AddComponent<Image>();
            HudArt.Get("menu_window", 40f); UiStyle.Window(window, 22f);
            var heading = MakeText(panel.transform, "Your Flagship", new Vector2(0, 200), 36, 600, LoginChrome.Heading);
            heading.color = Selected; Shadowed(heading);

            // --- Left: the flagship — crisp art + a parchment dossier ---------
            var previewTex = Resources.Load<Texture2D>("HudV2/Designs/design_elite_1");
            if (previewTex != null)
            {
                var faceG = new GameObject("FlagshipCard", typeof(RectTransform), typeof(RawImage));
                faceG.transform.SetParent(panel.transform, false);
                var face = faceG.GetComponent<RawImage>();
                face.texture = previewTex; face.raycastTarget = false;   // art, never a clickable plate
                // The height follows the texture's aspect ratio; a 1024x768 image gives 420 * 768
                // / 1024 = 315, so the card is 420x315.
                face.rectTransform.sizeDelta = new Vector2(420f, 420f * previewTex.height / previewTex.width);
                face.rectTransform.anchoredPosition = new Vector2(-205f, -20f);
                // The backing is its own frame, drawn BEHIND the art — so the
                // warship can't paint over it (it used to, hiding the crest).
                var frameG = new GameObject("CardFrame", typeof(RectTransform), typeof(Image));
                frameG.transform.SetParent(faceG.transform, false);
                var frame = frameG.GetComponent<Image>(); frame.raycastTarget = false;
                frame.rectTransform.anchorMin = Vector2.zero; frame.rectTransform.anchorMax = Vector2.one;
                // Stretch anchors plus these offsets make the frame 10 units larger than the card
                // on every side, for example 440x335 around a 420x315 card.
                frame.rectTransform.offsetMin = new Vector2(-10, -10); frame.rectTransform.offsetMax = new Vector2(10, 10);
                var fp = HudArt.Get("ledger_plate", 24f);
                // With fillCenter off only the sliced border is drawn, so the art stays visible
                // through the frame. If the ledger sprite is missing, the login plate is tried
                // next, and if that also fails the frame is switched off.
                if (fp != null) { frame.sprite = fp; frame.type = Image.Type.Sliced; frame.fillCenter = false; frame.pixelsPerUnitMultiplier = 1.4f; }
                else if (LoginChrome.Plate(frame, "T_LoginField", 22f, 1.6f)) { frame.fillCenter = false; }
                else frame.enabled = false;
            }

            // --- Right: ship name + class ------------------------------------
            // A parchment ledger slip with a gilt rule (the name carved into it).
            var field = new GameObject("ShipName", typeof(RectTransform), typeof(Image), typeof(InputField));
            field.transform.SetParent(panel.transform, false);
            var frt = field.GetComponent<RectTransform>();
            frt.sizeDelta = new Vector2(400, 56); frt.anchoredPosition = new Vector2(240f, 30f);
            field.GetComponent<Image>().color = new Color(0.09f, 0.055f, 0.035f, 0.95f);  // warm ink, not the login's cold slate
            var fo = field.AddComponent<Outline>(); fo.effectColor = new Color(0.86f, 0.66f, 0.3f, 0.9f);
            fo.effectDistance = new Vector2(2, -2);
            var nameLbl = MakeText(panel.transform, "Captain", new Vector2(240f, 78f), 22, 400, LoginChrome.Italic);
            nameLbl.color = Selected;
            nameField = field.GetComponent<InputField>();
            var placeholder = MakeText(field.transform, "Ship name…", Vector2.zero, 22, 360, LoginChrome.Italic);
            placeholder.color = new Color(1f, 1f, 1f, 0.35f);
            // The typed value needs supportRichText OFF, or a name like
            // "Misfit <3" would be read as a rich-text tag.
            var typedText = MakeText(field.transform, "", Vector2.zero, 24, 360, LoginChrome.Body);
            typedText.supportRichText = false;              // typed "…<b>" stays literal, can't style itself
            nameField.textComponent = typedText;
            nameField.placeholder = placeholder;
            // A limit of 24 characters also caps what onEndEdit can store in
            // PlayerShipChoice.ShipName.
            nameField.characterLimit = 24;
            // "Unnamed Vessel" is treated as the unset default and shown as an empty field, so the
            // placeholder appears instead.
            nameField.text = PlayerShipChoice.ShipName == "Unnamed Vessel" ? "" : PlayerShipChoice.ShipName;
            // The name is saved only when editing ends, not on each keystroke; clearing the field
            // stores an empty string.
            nameField.onEndEdit.AddListener((string v) => PlayerShipChoice.ShipName = v);
            var gridGO = new GameObject("ClassGrid", typeof(RectTransform));
            gridGO.transform.SetParent(panel.transform, false);
            var grt = gridGO.GetComponent<RectTransform>();
            grt.sizeDelta = new Vector2(440, 220); grt.anchoredPosition = new Vector2(240f, 20f);
            gridRoot = gridGO.transform;
            selectionLabel = MakeText(panel.transform, "", new Vector2(240f, -150f), 24, 420, LoginChrome.Italic);
            selectionLabel.color = IdleText;

            // With an empty array, the loop in RefreshSelection has nothing to recolour and would
            // only update selectionLabel.
            _classButtons = new Button[0]; // no per-class picker any more
            // Mirrors the stored class so that _selected agrees with PlayerShipChoice before
            // anything reads it.
            _selected = Ships.PlayerShipChoice.SelectedClass;
            var cls = MakeText(gridGO.transform, "The Elite", new Vector2(0, 95f), 46, 440, LoginChrome.Heading);
            cls.color = Selected; Shadowed(cls);
            MakeText(gridGO.transform, "Three masts  ·  20 cannon slots  ·  8 deck berths",
                     new Vector2(0, -90f), 22, 440, LoginChrome.Body).color = IdleText;
            selectionLabel.text = L10n.T("Elite levels add new colours and sails.");
        }

        /// <summary>
        /// Places button number index on a three-column grid; index 4 gives col 1 and row 1, so x =
        /// 0 and y = -60.
        /// </summary>
        private Button MakeClassButton(Transform parent, ShipClassId id, int index)
        {
            int col = index % 3;
            int row = index / 3;
            float x = (col - 1f) * 300f;          // -300, 0, 300
            // The rows are 110 units apart and each button is 88 tall, which leaves a 22-unit gap
            // between rows.
            float y = 50f - row * 110f;            // 50, -60

            var go = new GameObject(id.ToString(), typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(280, 88);
            rt.anchoredPosition = new Vector2(x, y);
            var image = go.GetComponent<Image>();
            image.color = Idle;
            var button = go.GetComponent<Button>();
            var colors = button.colors;
            colors.highlightedColor = new Color(0.28f, 0.48f, 0.52f, 1f);
            colors.pressedColor = Selected;
            button.colors = colors;

            var label = MakeText(go.transform, ShipClassCatalog.DisplayName(id), new Vector2(0, 12f), 24, 260);
            label.color = IdleText;
            var blurb = MakeText(go.transform, ShipClassCatalog.RoleBlurb(id), new Vector2(0, -18f), 14, 260);
            blurb.color = new Color(0.85f, 0.88f, 0.8f, 0.85f);

            var captured = id;
            // A click writes the class both to this panel and to PlayerShipChoice, then recolours
            // all buttons and rewrites the label.
            button.onClick.AddListener(() =>
            {
                _selected = captured;
                PlayerShipChoice.SelectedClass = captured;
                RefreshSelection();
            });
            return button;
        }

        private void RefreshSelection()
        {
            for (int i = 0; i < _classButtons.Length; i++)
            {
                if (_classButtons[i] == null) continue;
                var img = _classButtons[i].GetComponent<Image>();
                // A button counts as selected when its array position equals the enum's integer
                // value, so the buttons must be stored in ShipClassId order.
                bool sel = i == (int)_selected;
                img.color = sel ? Selected : Idle;
                var label = _classButtons[i].GetComponentInChildren<Text>();
                if (label != null) label.color = sel ? Color.black : IdleText;
            }
            // The null check lets this run even when no label has been assigned.
            if (selectionLabel != null)
                selectionLabel.text = "Selected: " + ShipClassCatalog.DisplayName(_selected);
        }

        private static void Shadowed(Text t)
        {
            // Adds a near-black shadow offset 2 units right and 2 down, so gold text stays
            // readable on the window art.
            var s = t.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.85f);
            s.effectDistance = new Vector2(2, -2);
        }

        /// <summary>
        /// Every label is a fixed 64 units tall and only its width varies; text is centred and
        /// white until the caller recolours it.
        /// </summary>
        private static Text MakeText(Transform parent, string value, Vector2 pos, int size, float width,
            Font font = null)
        {
            // Even an empty value goes through L10n.T, which keeps every string on the single
            // translation path.
            value = L10n.T(value);
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, 64);
            rt.anchoredPosition = pos;
            var text = go.GetComponent<Text>();
            text.text = value;                               // every string through ONE translation point
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = size;
            text.color = Color.white;
            // When no font is passed, LoginChrome.Body is the fallback, and either choice is
            // resolved through UiFonts.For.
            text.font = UiFonts.For(font != null ? font : LoginChrome.Body);
            return text;
        }
    }
}
