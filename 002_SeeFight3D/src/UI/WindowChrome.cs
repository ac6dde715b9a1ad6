using UnityEngine;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The desktop window's own chrome: with the OS title bar removed, the game draws the window
    /// buttons in the top right and the top strip moves the window. This player has no OS window
    /// of its own to restyle, so the chrome is never active: no title bar is removed, no room is
    /// kept for the buttons, and the window behaves as a normal one.
    /// </summary>
    public static class WindowChrome
    {
        public static bool Active => false;
        public static bool CaptionRemoved => false;

        /// <summary>Width the chrome's buttons take from the right of the top strip.</summary>
        public static float ReservedRight => 0f;

        /// <summary>The chrome's close button, pressed at sea, quits once the ship has left the
        /// sea; without the chrome it is never pressed.</summary>
        public static bool QuitAfterLeave => false;

        /// <summary>A normal window shows the OS title bar while it is windowed.</summary>
        public static bool HasCaption() => !CaptionRemoved && Screen.fullScreenMode == FullScreenMode.Windowed;

        /// <summary>Between a window and the whole screen, as the maximise button does.</summary>
        public static void ToggleMaximize()
        {
            Screen.fullScreenMode = Screen.fullScreenMode == FullScreenMode.Windowed
                ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
    }
}
