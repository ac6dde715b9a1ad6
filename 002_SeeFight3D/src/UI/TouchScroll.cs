using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace SeeFight3D.UI
{
    // Touch pointers (ExtendedPointerEventData.pointerType == Touch) dragging vertically
    // over content that binds its own drag gesture (HudDrag) scroll the parent ScrollRect's
    // list instead: this routes those touches to ScrollRect.OnBeginDrag/OnDrag/OnEndDrag so
    // the list follows the finger, while mouse/pen drags still start the content's own drag.
    // A horizontal-dominant touch move stays the content's own drag.
    public static class TouchScroll
    {
        // Returns the captured vertical ScrollRect when this touch drag is a scroll gesture
        // (caller routes OnDrag/OnEndDrag to it), null when the content's own drag handles the
        // gesture instead. ExtendedPointerEventData.pointerType tells a finger from a
        // mouse/pen.
        public static ScrollRect Claim(Component cell, PointerEventData e)
        {
            if (e is not ExtendedPointerEventData x || x.pointerType != UIPointerType.Touch)
                return null;
            // A tie, including a zero delta at drag start, counts as vertical, so the list wins.
            if (Mathf.Abs(e.delta.y) < Mathf.Abs(e.delta.x)) return null;  // horizontal-dominant
            var list = cell.GetComponentInParent<ScrollRect>();
            // Only the nearest ScrollRect ancestor is checked; a vertical one further up is never
            // reached.
            if (list == null || !list.vertical) return null;  // no such parent, or a horizontal strip
            // ScrollRect needs its own begin call to record the start position before OnDrag moves
            // content.
            list.OnBeginDrag(e);
            return list;
        }
    }
}
