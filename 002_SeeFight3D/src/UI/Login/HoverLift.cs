using UnityEngine;
using UnityEngine.EventSystems;

namespace SeeFight3D.UI.Login
{
    /// <summary>Menu buttons lift a few percent when the pointer sits on them.</summary>
    public sealed class HoverLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        float _target = 1f;
        public void OnPointerEnter(PointerEventData e) { _target = 1.035f; }
        public void OnPointerExit(PointerEventData e) { _target = 1f; }

        private void Update()
        {
            // Unscaled time keeps the hover working while the game is paused. At 60 fps each frame
            // closes about 23% of the remaining gap to the target.
            float s = Mathf.Lerp(transform.localScale.x, _target, Time.unscaledDeltaTime * 14f);
            // Only x is read back, so x and y stay equal and z is pinned to 1.
            transform.localScale = new Vector3(s, s, 1f);
        }
    }
}
