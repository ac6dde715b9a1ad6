// Stand-in for the Unity engine: uGUI controls (Selectable, Button, Toggle, InputField, ScrollRect, Scrollbar, Slider) and TouchScreenKeyboard.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>No soft keyboard on this desktop.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        /// <summary>
        /// The status is always Done here; on a device with a soft keyboard Unity reports the
        /// keyboard's real state.
        /// </summary>
        public Status status => Status.Done;
    }
}

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), colorMultiplier = 1, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        /// <summary>
        /// The transition and colours are only stored: nothing here tints or swaps targetGraphic on
        /// hover, press or selection as Unity does, and the pointer handlers below keep no state.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.Default;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        Graphic m_TargetGraphic;
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        protected virtual void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }

        /// <summary>Interactable, and no enabled CanvasGroup above says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up to the root is checked, and ignoreParentGroups is not
            // read, whereas in Unity a group that sets it stops the search.
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>
    /// Button implements no submit handler here, so a submit event does not click it as it does in
    /// Unity.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;
        /// <summary>
        /// The graphic is stored but never shown or hidden as isOn changes, whereas Unity fades it
        /// in and out.
        /// </summary>
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }

        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
    }

    /// <summary>
    /// Keeps text and focus. Selecting it (pointer down, SetSelectedGameObject, ActivateInputField on the next
    /// LateUpdate) gives focus; while focused, Enter ends editing (onEndEdit) and Escape cancels (text restored,
    /// onEndEdit); losing the selection ends editing (onEndEdit). Setting text fires onValueChanged.
    /// </summary>
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "", m_OriginalText = "";
        bool m_AllowInput, m_ShouldActivateNextUpdate, m_WasCanceled;
        Text m_TextComponent;
        Graphic m_Placeholder;

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public char asteriskChar { get; set; } = '*';
        public int caretPosition { get; set; }
        public Color caretColor { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public bool isFocused => m_AllowInput;
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();

        public string text { get => m_Text; set => SetText(value); }

        void SetText(string value)
        {
            value = (value ?? "").Replace("\0", "");
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            // Only onValidateInput filters characters; contentType sets no rule here, whereas in
            // Unity IntegerNumber, for one, keeps only digits and a leading minus sign.
            if (onValidateInput != null)
            {
                var s = "";
                foreach (var ch in value) { var c = onValidateInput(s, s.Length, ch); if (c != 0) s += c; }
                value = s;
            }
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            caretPosition = Mathf.Min(caretPosition, m_Text.Length);
            UpdateLabel();
            onValueChanged.Invoke(m_Text);
        }

        /// <summary>A key typed into the focused field: validated and limited as Unity does, then onValueChanged.</summary>
        internal void Append(char ch)
        {
            if (onValidateInput != null) ch = onValidateInput(m_Text, m_Text.Length, ch);
            if (ch == 0 || (characterLimit > 0 && m_Text.Length >= characterLimit)) return;
            if (lineType == LineType.SingleLine && (ch == '\n' || ch == '\t')) return;
            m_Text += ch;
            caretPosition = m_Text.Length;
            UpdateLabel();
            onValueChanged.Invoke(m_Text);
        }

        public void ForceLabelUpdate() => UpdateLabel();

        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = contentType == ContentType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        internal void ActivateNow()
        {
            m_ShouldActivateNextUpdate = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            if (m_AllowInput) return;
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            caretPosition = m_Text.Length;
            UpdateLabel();
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled) SetText(m_OriginalText);
            UpdateLabel();
            if (IsInteractable()) onEndEdit.Invoke(m_Text);
            caretPosition = 0;
        }

        /// <summary>
        /// The shift flag is ignored, since no selection is kept; in Unity it extends the selection
        /// to the end.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate) ActivateNow();
        }

        protected virtual void OnDisable() { m_ShouldActivateNextUpdate = false; DeactivateInputField(); }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.escapeKey.wasPressedThisFrame) { m_WasCanceled = true; DeactivateInputField(); }
            else if ((kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) && lineType != LineType.MultiLineNewline)
            {
                DeactivateInputField();
            }
        }
    }

    /// <summary>Scrolls its content: wheel and drag move content.anchoredPosition, kept inside the viewport.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic acts as Clamped here: drag and wheel are clamped at once, and LateUpdate snaps
        /// the content back each frame, with no overshoot or inertia as in Unity.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        /// <summary>
        /// The scrollbar is only stored, and scrolling never moves it, whereas Unity keeps its
        /// value and size in step with the content.
        /// </summary>
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        Vector2 m_PointerStart, m_ContentStart;
        bool m_Dragging;

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // Content bounds in the view's local space.
        Rect ContentBounds()
        {
            var c = new Vector3[4];
            content.GetWorldCorners(c);
            var v = View;
            Vector2 a = v.InverseTransformPoint(c[0]), b = v.InverseTransformPoint(c[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        float Normalized(int axis)
        {
            if (content == null) return 0;
            var cb = ContentBounds(); var vb = View.rect;
            float cs = cb.size[axis], vs = vb.size[axis];
            if (cs <= vs) return vb.min[axis] > cb.min[axis] ? 1 : 0;
            return (vb.min[axis] - cb.min[axis]) / (cs - vs);
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            var cb = ContentBounds(); var vb = View.rect;
            float hidden = cb.size[axis] - vb.size[axis];
            float offset = vb.min[axis] - value * hidden - cb.min[axis];
            var p = content.anchoredPosition; p[axis] += offset;
            SetContent(p);
        }

        public float horizontalNormalizedPosition { get => Normalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(value, 1); }


        void SetContent(Vector2 p)
        {
            if (!horizontal) p.x = content.anchoredPosition.x;
            if (!vertical) p.y = content.anchoredPosition.y;
            if (p == content.anchoredPosition) return;
            content.anchoredPosition = p;
            onValueChanged.Invoke(new Vector2(Normalized(0), Normalized(1)));
        }

        // Pulls the content back inside the view (Unity's CalculateOffset; content smaller than the view sits by its pivot).
        Vector2 Clamp(Vector2 p)
        {
            if (movementType == MovementType.Unrestricted) return p;
            var cb = ContentBounds(); var vb = View.rect;
            Vector2 size = cb.size, centre = cb.center + (p - content.anchoredPosition), excess = vb.size - size;
            for (int i = 0; i < 2; i++) if (excess[i] > 0) { centre[i] -= excess[i] * (content.pivot[i] - 0.5f); size[i] = vb.size[i]; }
            Vector2 min = centre - size * 0.5f, max = centre + size * 0.5f;
            float minX = vb.xMin - min.x, maxX = vb.xMax - max.x, minY = vb.yMin - min.y, maxY = vb.yMax - max.y;
            if (horizontal) p.x += minX < -0.001f ? minX : maxX > 0.001f ? maxX : 0;
            if (vertical) p.y += maxY > 0.001f ? maxY : minY < -0.001f ? minY : 0;
            return p;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || content == null || !IsActive()) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out m_PointerStart);
            m_ContentStart = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out var local);
            SetContent(Clamp(m_ContentStart + (local - m_PointerStart)));
        }

        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null || !IsActive()) return;
            var delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            SetContent(Clamp(content.anchoredPosition + delta * scrollSensitivity));
        }

        protected virtual void LateUpdate()
        {
            if (content != null && !m_Dragging && movementType != MovementType.Unrestricted) SetContent(Clamp(content.anchoredPosition));
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float m_Value;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// The clamped value is only stored: handleRect is not moved, whereas Unity repositions the
        /// handle and fill.
        /// </summary>
        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp(input, minValue, maxValue);
    }
}
