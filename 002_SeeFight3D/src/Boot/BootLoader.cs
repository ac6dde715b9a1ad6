using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Boot
{
    /// <summary>
    /// Boot component placed in the primary scene. Runs the boot gate
    /// (update check → content download), then loads the front end, with an intro
    /// first when one should play. Headless dedicated servers load the Ocean instead.
    /// </summary>
    public sealed class BootLoader : MonoBehaviour
    {
        private const string OceanScene = "Ocean";
        private const string FrontEndScene = "FrontEnd";

        private void Start()
        {
            // Checked before batch mode so a profile-only host that also runs headless never loads
            // the Ocean.
            if (ProfileServiceHost.Active)
            {
                // This build only runs the Profile Service: no scene is loaded.
                Debug.Log("[SeeFight3D] Boot → Profile Service only");
                return;
            }
            if (Application.isBatchMode)
            {
                // Dedicated server: headless, no downloads and no intro.
                Debug.Log("[SeeFight3D] Boot → Ocean (dedicated server)");
                SceneManager.LoadScene(OceanScene);
                return;
            }
            // The download only starts once the update gate invokes its callback, and Continue
            // only once the download does; the order is update check, then content, then intro or
            // menu.
            AndroidUpdatePrompt.Gate(() => ContentDownloader.Run(Continue));
        }

        private void Continue()
        {
            // Play receives the front-end scene name, so the intro is expected to load it itself.
            if (IntroSequence.ShouldPlay())
            {
                Debug.Log("[SeeFight3D] Boot → intro → FrontEnd");
                IntroSequence.Play(FrontEndScene);
                return;
            }
            Debug.Log("[SeeFight3D] Boot → FrontEnd");
            SceneManager.LoadScene(FrontEndScene);
        }
    }
}
