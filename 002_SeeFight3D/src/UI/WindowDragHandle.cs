using UnityEngine;

namespace SeeFight3D.UI
{
    /// <summary>
    /// Marks the top strip as the window's title bar. It moves the window only while
    /// <see cref="WindowChrome.Active"/>; a normal window is moved by its OS title bar, so here the
    /// strip takes no input of its own.
    /// </summary>
    public sealed class WindowDragHandle : MonoBehaviour
    {
    }
}
