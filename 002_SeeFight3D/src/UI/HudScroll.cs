using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeeFight3D.UI
{
    // Scroll wheel over a HUD element, forwarded as the vertical delta.
    // The event only arrives for pointers over this object or its children.
    public sealed class HudScroll : MonoBehaviour, IScrollHandler
    {
        public Action<float> Scroll;

        public void OnScroll(PointerEventData e)
        {
            // Deltas within 0.01 of zero are dropped, so touchpads that report tiny jitter do not
            // fire Scroll; handlers see only the vertical axis.
            if (Mathf.Abs(e.scrollDelta.y) > 0.01f) Scroll?.Invoke(e.scrollDelta.y);
        }
    }
}
