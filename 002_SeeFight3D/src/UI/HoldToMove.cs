using SeeFight3D.UI.Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>In layout edit mode, pressing and holding a panel for ~0.35s lifts it for dragging --
    /// press-and-release is an ordinary tap and never moves anything. This keeps the whole HUD
    /// draggable without turning every gesture into a drag, so no panel needs private drag code of its own.</summary>
    public sealed class HoldToMove : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public const float HoldSeconds = 0.35f;     // how long a press must last before it counts as a hold

        public string LayoutId;                     // HudLayout key this panel's position lives under
        public RectTransform Panel;                 // the panel that is lifted and scaled
        static HoldToMove _moving;                  // only one panel lifts at a time

        float _downAt = -1f;
        Vector2 _downPos;
        bool _lifted;                               // the hold fired and the drag is live
        ScrollRect _scroll;                         // sliders/scrollers are told to stand down while one panel is lifted

        public static void Attach(GameObject go, string layoutId, RectTransform panel)
        {
            // Attaching twice reuses the existing component and only rebinds its fields.
            var h = go.GetComponent<HoldToMove>();
            if (h == null) h = go.AddComponent<HoldToMove>();
            h.LayoutId = layoutId; h.Panel = panel;
            h._scroll = go.GetComponent<ScrollRect>();
        }

        public void OnPointerDown(PointerEventData e) { _downAt = Time.unscaledTime; _downPos = e.position; }

        /// <summary>
        /// Releasing before the hold fires only clears the timer; Drop is harmless when nothing is
        /// lifted.
        /// </summary>
        public void OnPointerUp(PointerEventData e) { _downAt = -1f; Drop(); }

        void Update()
        {
            // Only one panel can be waiting on its hold at a time while another is lifted, because
            // _moving blocks all the rest.
            if (_downAt < 0 || _lifted || _moving != null) return;
            if (Time.unscaledTime - _downAt < HoldSeconds) return;
            // A sloppy press that wandered is a drag, not a hold; leave it to the scroller.
            var ptr = Pointer.current;
            // Moving more than 24 pixels cancels the hold for this press; a new press is needed to
            // try again.
            if (ptr != null && (ptr.position.ReadValue() - _downPos).sqrMagnitude > 24f * 24f) { _downAt = -1f; return; }
            _lifted = true; _moving = this;
            if (Panel != null) Panel.localScale = Vector3.one * 1.03f;   // visual cue that the panel is lifted
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (_moving != this) return;
            // The scroller is switched off so the drag moves the panel and not the content; Drop
            // turns it back on.
            if (_scroll != null) _scroll.enabled = false;
        }

        public void OnDrag(PointerEventData e)
        {
            if (_moving != this || Panel == null) return;
            HudLayout.Nudge(LayoutId, e.delta);
        }

        public void OnEndDrag(PointerEventData e) { Drop(); }

        void Drop()
        {
            // The layout is committed only by the panel that owns the lift, so a stray pointer-up
            // elsewhere saves nothing.
            if (_moving == this) { _moving = null; HudLayout.Commit(); }
            _lifted = false;
            if (Panel != null) Panel.localScale = Vector3.one;
            if (_scroll != null && !_scroll.enabled) _scroll.enabled = true;
        }

        /// <summary>
        /// Disabling mid-lift would otherwise leave _moving set and lock every other panel out of
        /// lifting.
        /// </summary>
        void OnDisable() { _downAt = -1f; Drop(); }
    }
}
