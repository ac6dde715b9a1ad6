using SeeFight3D.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeeFight3D.Boot
{
    /// <summary>
    /// What each scene holds before any code runs in it. The placed objects of a scene are the
    /// prefab Resources/Scenes/&lt;scene&gt;; they are set out at the scene's root as it loads,
    /// ahead of every other sceneLoaded handler, as an authored scene's objects would be.
    /// </summary>
    public static class SceneContents
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var prefab = Resources.Load<GameObject>("Scenes/" + scene.name);
            if (prefab != null)
            {
                var holder = Object.Instantiate(prefab);
                while (holder.transform.childCount > 0) holder.transform.GetChild(0).SetParent(null, true);
                Object.Destroy(holder);
            }
            // A dedicated server comes straight from Boot, where no front end made the network
            // manager; it starts serving from its own Start.
            if (scene.name == "Ocean" && Application.isBatchMode) NetworkGameManager.EnsureExists();
        }
    }
}
