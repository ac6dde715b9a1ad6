using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Hover and press feedback for ledger controls: callbacks fire on enter and on exit, and the
    /// control eases its scale towards Scale while hovered and a little smaller while pressed.
    /// </summary>
    public sealed class LedgerHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        public Action OnEnter;
        public Action OnExit;
        /// <summary>Hover zoom factor; 1 turns the scaling off.</summary>
        public float Scale = 1f;
        bool _over;
        bool _down;
        float _k = 1f;
        public void OnPointerEnter(PointerEventData e) { _over = true; OnEnter?.Invoke(); }
        public void OnPointerExit(PointerEventData e) { _over = false; _down = false; OnExit?.Invoke(); }
        public void OnPointerDown(PointerEventData e) => _down = true;
        public void OnPointerUp(PointerEventData e) => _down = false;

        void OnDisable()
        {
            // Fires the exit callback when the control is disabled while hovered, so listeners are
            // not left in their hover state.
            if (_over) OnExit?.Invoke();
            _over = _down = false;
            _k = 1f;
            transform.localScale = Vector3.one;
        }

        void Update()
        {
            // With Scale at 1 nothing is eased, and the scale that OnDisable last set stays as it
            // is.
            if (Mathf.Approximately(Scale, 1f)) return;
            float target = _down ? 0.97f : (_over ? Scale : 1f);
            // Easing that does not depend on frame rate and uses unscaled time, so it still runs
            // while the game is paused. At 60 fps each frame closes about 26% of the gap.
            _k = Mathf.Lerp(_k, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f));
            transform.localScale = Vector3.one * _k;
        }
    }
}
