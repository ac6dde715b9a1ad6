/*
 * Moves the local player from one map instance to another behind a full-screen travel card. Begin
 * refuses a second trip, then hands the target to a runner whose object survives scene loads. The
 * runner's coroutine fades the card in, records the destination through MapSession.TravelTo and
 * sets the local-join flag. It then stops the running network session, reloads the Ocean scene and
 * fades out once a local ship appears or a timeout passes. InProgress stays true for the whole
 * trip, and SeaReconnect.Begin reads it to hold off a reconnect in the meantime.
 */
using System.Collections;
using SeeFight3D.Net;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// The hop from one map instance to another: fades to a travel card,
    /// records the destination, shuts the current session down, reloads
    /// the sea scene and fades back in once the local ship exists.
    /// </summary>
    public static class MapTravel
    {
        public static bool InProgress { get; private set; }

        /// <summary>Starts the crawl to another map instance.</summary>
        public static void Begin(MapDefinition target)
        {
            // A null target or a trip already under way is ignored, so a second call never stacks
            // a second overlay or a second shutdown.
            if (InProgress || target == null) return;
            InProgress = true;
            var go = new GameObject("MapTravel");
            // The runner must outlive the Ocean reload that its own coroutine triggers. Otherwise
            // the coroutine would stop mid-trip and InProgress would never be cleared.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<TravelRunner>().Run(target);
        }

        private sealed class TravelRunner : MonoBehaviour
        {
            private CanvasGroup _group;
            private Text _line;

            public void Run(MapDefinition target)
            {
                StartCoroutine(Travel(target));
            }

            private IEnumerator Travel(MapDefinition target)
            {
                Debug.Log($"[SeeFight3D] Sailing on to {target.id} (port {target.port})");
                BuildOverlay(target.displayName);
                float t = 0f;
                // Unscaled time keeps the fade at 0.7 real seconds even when Time.timeScale is
                // zero. Alpha steps by deltaTime/0.7, which is about 42 frames at 60 fps.
                while (t < 1f) { _group.alpha = t; yield return null; t += Time.unscaledDeltaTime / 0.7f; }
                _group.alpha = 1f;
                // Record the destination and join the next session locally.
                MapSession.TravelTo(target.id, null);
                // The flag is saved before Ocean loads. It is the same flag SeaReconnect sets
                // before its own reload of Ocean.
                SettingsStore.SetInt("SeeFight3D.JoinLocal", 1);
                SettingsStore.Save();

                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsListening)
                {
                    nm.Shutdown();
                    t = 0f;
                    // Waits at most 4 unscaled seconds for the shutdown to finish, then loads the
                    // scene anyway.
                    while ((nm.IsListening || nm.ShutdownInProgress) && t < 4f)
                    {
                        t += Time.unscaledDeltaTime;
                        yield return null;
                    }
                }
                var load = SceneManager.LoadSceneAsync("Ocean");
                while (load != null && !load.isDone) yield return null;
                // Linger dark until the new world's ship exists, so the
                // fade-in reveals the port rather than an empty sea.
                float wait = 0f;
                // After 15 seconds without a ship, the card fades out regardless, so a ship that
                // never spawns cannot leave the card up and InProgress stuck.
                while (MapRuntime.LocalShip() == null && wait < 15f)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.4f);
                t = 0f;
                while (t < 1f) { _group.alpha = 1f - t; yield return null; t += Time.unscaledDeltaTime / 0.9f; }
                InProgress = false;
                Destroy(gameObject);
            }

            private void BuildOverlay(string destination)
            {
                var go = new GameObject("TravelCanvas",
                    typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
                go.transform.SetParent(transform, false);
                var c = go.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorts at 200, below the reconnect overlay's 210, so a reconnect card draws over
                // a travel card.
                c.sortingOrder = 200;
                var s = go.GetComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920f, 1080f);
                _group = go.GetComponent<CanvasGroup>();
                _group.alpha = 0f;
                _group.blocksRaycasts = true;

                var bg = new GameObject("Bg", typeof(RectTransform), typeof(Image));
                bg.transform.SetParent(go.transform, false);
                var br = bg.GetComponent<RectTransform>();
                br.anchorMin = Vector2.zero;
                br.anchorMax = Vector2.one;
                br.offsetMin = br.offsetMax = Vector2.zero;
                bg.GetComponent<Image>().color = new Color(0.010f, 0.050f, 0.070f, 1f);

                var serif = ZoneBanner.HeadingFont();
                _line = ZoneBanner.MakeText(go.transform, "Sailing on to",
                    serif, 34, new Color(0.66f, 0.76f, 0.76f), new Vector2(0f, 60f));
                var dest = ZoneBanner.MakeText(go.transform, destination,
                    serif, 84, new Color(1f, 0.86f, 0.5f), new Vector2(0f, -20f));
                var o = dest.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0.13f, 0.086f, 0.04f, 0.9f);
                o.effectDistance = new Vector2(2f, -2f);
            }
        }
    }
}
