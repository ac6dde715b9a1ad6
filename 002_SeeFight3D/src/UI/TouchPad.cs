using SeeFight3D.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// One place decides how big a tappable control is on a phone, so every UI that needs a
    /// touch pad added to a small button gets the same one: a bigger invisible raycast target
    /// centred on the control. Off entirely when mobile controls are not active.
    public static class TouchPad
    {
        /// Default minimum size of a tap target, in reference units.
        public const float Default = 100f;

        /// Adds an invisible raycast pad as the control's first child, centred on it, so nothing
        /// around it moves. Returns null when the control is already big enough.
        public static RectTransform Add(RectTransform control, float minWidth = Default, float minHeight = Default)
        {
            // Does nothing unless mobile controls are active, so desktop layouts are untouched.
            if (control == null || !MobileControls.Active) return null;
            Vector2 size = control.rect.size;
            // Before the first layout pass rect can be zero; sizeDelta is then the best guess.
            if (size.x <= 0f || size.y <= 0f) size = control.sizeDelta;
            float w = Mathf.Max(size.x, minWidth), h = Mathf.Max(size.y, minHeight);
            // The 1-unit tolerance skips pads that would only add a sliver.
            if (w <= size.x + 1f && h <= size.y + 1f) return null;
            var pad = new GameObject("TouchPad", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            pad.SetParent(control, false);
            // First sibling draws behind the control's own graphics while still taking taps.
            pad.SetAsFirstSibling();
            pad.pivot = pad.anchorMin = pad.anchorMax = new Vector2(0.5f, 0.5f);
            pad.sizeDelta = new Vector2(w, h);
            pad.anchoredPosition = Vector2.zero;
            var img = pad.GetComponent<Image>();
            // Zero alpha hides the pad, but raycastTarget still lets it take hits.
            img.color = new Color(1f, 1f, 1f, 0f);
            img.raycastTarget = true;
            return pad;
        }
    }
}
