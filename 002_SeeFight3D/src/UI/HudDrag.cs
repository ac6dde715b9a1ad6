using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeeFight3D.UI
{
    // Drag dispatcher wired entirely in code (handler interfaces, not serialized method
    // references), so a handler is a plain delegate assigned by whoever builds the element.
    // Only a left-button drag that Begin accepts reaches Move/End; Drop always fires.
    public sealed class HudDrag : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        // Press-gesture gate: false => the drag is ignored wholesale (returns bool, no side
        // effect by contract). Not consulted when the drag is claimed as a list scroll.
        public Func<PointerEventData, bool> Begin;
        public Action<PointerEventData> Move, End, Drop;

        bool _on;
        UnityEngine.UI.ScrollRect _scroll;  // claimed by TouchScroll when a touch gesture
                                            // inside a vertical ScrollRect turns out to be a
                                            // scroll gesture (this element also drags), null
                                            // otherwise; claimed sessions bypass Begin/Move/End.

        public void OnBeginDrag(PointerEventData e)
        {
            // Claim runs first so a finger scroll never asks Begin; a non-null result means this
            // whole gesture belongs to the list.
            _scroll = TouchScroll.Claim(this, e);
            if (_scroll != null) { _on = false; return; }
            // Begin is called only for a left-button drag, and a null Begin rejects every drag, so
            // Move and End then never fire.
            _on = e.button == PointerEventData.InputButton.Left && Begin != null && Begin(e);
        }

        public void OnDrag(PointerEventData e)
        { if (_scroll != null) _scroll.OnDrag(e); else if (_on) Move?.Invoke(e); }

        public void OnEndDrag(PointerEventData e)
        {
            // Clearing _scroll here keeps the next gesture from reaching a list it never claimed.
            if (_scroll != null) { _scroll.OnEndDrag(e); _scroll = null; return; }
            if (_on) End?.Invoke(e);
            // Reset even when rejected, so a stale true cannot carry into the next drag.
            _on = false;
        }

        public void OnDrop(PointerEventData e) => Drop?.Invoke(e);
    }
}
