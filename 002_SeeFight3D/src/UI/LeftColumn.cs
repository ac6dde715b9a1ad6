using UnityEngine;

namespace SeeFight3D.UI
{
    /// <summary>Keeps the desktop HUD's top-left column clear of the touch controls.
    /// Rather than restyle the panel, push it down by however far its lowest reported edge overlaps the
    /// top of the left touch row (plus a margin, at most a third of the screen). Zero everywhere touch is
    /// off, where no row is shown, while the layout is being edited, and on the desktop -- so the desktop
    /// layout is unchanged.</summary>
    public static class LeftColumn
    {
        const float MarginPx = 10f;
        static int _frame = -1;
        /// <summary>
        /// MaxValue means "no reports", and Roll treats that as no push at all.
        /// </summary>
        static float _lowest = float.MaxValue, _lowestPrev = float.MaxValue;    // lowest reported edge this frame, from last frame
        static float _push;

        /// <summary>How far down HUD2 should slide this frame, in top-left-origin pixels. Read during OnGUI.</summary>
        public static float PushPx
        {
            get { Roll(); return _push; }
        }

        /// <summary>Each caller reports its own bottom edge, so a second overlapping row sets the same push
        /// and no caller threads values around.</summary>
        public static void Report(float bottomPx)
        {
            Roll();
            // The smallest value wins; with top-left-origin pixels that is the report highest on
            // screen.
            _lowest = Mathf.Min(_lowest, bottomPx);
        }

        // Reports come from the LAST frame (callers run after us, inside OnGUI), so the push is always
        // one frame stale. Latch before any early-out so the column cannot oscillate when touch dies.
        static void Roll()
        {
            if (Time.frameCount == _frame) return;
            _frame = Time.frameCount;
            _lowestPrev = _lowest;
            _lowest = float.MaxValue;

            float leftTop = MobileControls.LeftRowTopPx;
            // The previous frame's reports are latched above, before this test, so a frame with
            // touch off still clears the stale reports.
            if (!MobileControls.Active || leftTop <= 0f || Settings.HudLayout.Editing || _lowestPrev == float.MaxValue)
            {
                _push = 0f;
                return;
            }
            float lowest = _lowestPrev;
            // Example: row top 600, margin 10, lowest edge 580 gives a push of 30, capped at
            // height/3 (360 on a 1080-pixel screen).
            _push = Mathf.Clamp(leftTop + MarginPx - lowest, 0f, Screen.height / 3f);
        }
    }
}
