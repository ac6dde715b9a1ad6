using UnityEngine;

namespace SeeFight3D.UI.Settings
{
    /// <summary>Marks a canvas that keeps its own scaling: the captain's UI scale
    /// (<see cref="GameSettings.ApplyUiScale"/>) leaves it alone.</summary>
    public sealed class UiScaleExempt : MonoBehaviour
    {
    }
}
