using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeeFight3D.UI
{
    // Hover/press dispatcher wired entirely in code (handler interfaces, not serialized
    // method references), the HudDrag mirror. Handles pointer enter/exit and a left-click
    // that was not part of a drag; HudDrag owns the drag gestures.
    public sealed class HudPointer : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Enter and Exit fire for every pointer button and type; only Click filters.
        /// </summary>
        public Action Enter, Exit, Click;

        public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
        public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
        /// <summary>
        /// A drag released over this element still raises a click event; checking dragging keeps
        /// that from counting as a click.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        { if (e.button == PointerEventData.InputButton.Left && !e.dragging) Click?.Invoke(); }
    }
}
