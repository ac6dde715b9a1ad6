using UnityEngine;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// The title screen's art, one asset at Resources/Login/LoginArtConfig: the fonts every
    /// window shares, the title music and sting, and the key art's lagoon kit and hero ship.
    /// Every field may be empty; readers fall back to built-in faces and silence.
    /// </summary>
    [CreateAssetMenu(menuName = "SeeFight3D/Login Art Config")]
    public sealed class LoginArtConfig : ScriptableObject
    {
        public Font headingFont;
        public Font bodyFont;
        public Font bodyItalicFont;

        public AudioClip music;
        [Range(0f, 1f)] public float musicVolume = 0.6f;
        public AudioClip successSting;

        /// <summary>The lagoon prefab behind the login (see <see cref="LoginLagoon"/>).</summary>
        public LagoonKit lagoonKit;
        /// <summary>The ship model posed in the lagoon.</summary>
        public GameObject heroShip;

        public static LoginArtConfig Load() => Resources.Load<LoginArtConfig>("Login/LoginArtConfig");
    }
}
