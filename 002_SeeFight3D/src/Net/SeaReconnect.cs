using System.Collections;
using SeeFight3D.Net;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.Net
{
    /// <summary>
    /// Rides out a dropped connection to the sea server (a release
    /// deploy, a crash): retries rejoining the selected realm a fixed
    /// number of times at a growing interval, until the captain is back
    /// at sea, gives up, or the tries run out and the login screen
    /// returns.
    /// </summary>
    public sealed class SeaReconnect : MonoBehaviour
    {
        /// <summary>Plenty for a real release restart, small enough that
        /// a genuinely gone server lands on the login screen this
        /// century.</summary>
        private const int Tries = 6;

        public static bool InProgress { get; private set; }

        /// <summary>Starts the background dance if one is not already
        /// running and there is anywhere to go back to.</summary>
        public static void Begin(bool restartAnnounced)
        {
            // Batch mode has no player to show the overlay to.
            if (InProgress || MapTravel.InProgress || Application.isBatchMode) return;
            InProgress = true;
            var go = new GameObject("SeaReconnect");
            // The overlay and loop must survive both the Ocean reload and the final FrontEnd load.
            DontDestroyOnLoad(go);
            var r = go.AddComponent<SeaReconnect>();
            r._why = restartAnnounced
                ? "The sea server is restarting for an update"
                : $"Lost the connection to the sea";
            r.StartCoroutine(r.Run());
        }

        private CanvasGroup _group;
        private Text _title;
        private Text _line;
        private string _why;
        private bool _giveUp;

        private IEnumerator Run()
        {
            Debug.Log($"[SeeFight3D] Reconnect: {_why}");
            Build();
            float t = 0f;
            while (t < 1f) { _group.alpha = t; yield return null; t += Time.unscaledDeltaTime / 0.5f; }
            _group.alpha = 1f;

            // Read once; every try rejoins this same realm.
            var realm = RealmCatalog.Selected;
            int attempt = 1;
            while (attempt <= Tries && !_giveUp)
            {
                // The first retry goes out quickly, then five seconds more
                // per try, capped at 30.
                float wait = attempt == 1 ? 4f : Mathf.Min(30f, 5f * attempt);
                float w = wait;
                // Counts down in real time, and the give-up button cuts the wait short.
                while (w > 0f && !_giveUp)
                {
                    _line.text = $"Rejoining {realm.name} in {Mathf.CeilToInt(w)} s  ·  try {attempt} of {Tries}";
                    yield return null;
                    w -= Time.unscaledDeltaTime;
                }
                if (_giveUp) break;
                _line.text = $"Rejoining {realm.name}…  ·  try {attempt} of {Tries}";

                // Stand the half-dead connection down, then reload the sea
                // scene with the local-join flag set, as a first sign-in does.
                var nm = NetworkManager.Singleton;
                // Also waits when a shutdown is already under way, so the reload never starts over
                // a half-closed connection.
                if (nm != null && (nm.IsListening || nm.ShutdownInProgress))
                {
                    nm.Shutdown();
                    w = 0f;
                    // Capped at 5 s of real time, so a stuck shutdown cannot stall the loop.
                    while (nm != null && (nm.IsListening || nm.ShutdownInProgress) && w < 5f)
                    {
                        yield return null;
                        w += Time.unscaledDeltaTime;
                    }
                }
                SettingsStore.SetInt("SeeFight3D.JoinLocal", 1);
                SettingsStore.Save();
                var load = SceneManager.LoadSceneAsync("Ocean");
                while (load != null && !load.isDone) yield return null;

                // Wait for the handshake to settle: the ship appears on
                // success, a rejection text or a listener that dies on
                // failure. Give it generous time.
                t = 0f;
                // Each attempt is bounded at 100 s of real time.
                while (t < 100f && !_giveUp)
                {
                    yield return null;
                    t += Time.unscaledDeltaTime;
                    if (MapRuntime.LocalShip() != null) break;
                    nm = NetworkManager.Singleton;
                    // A listener that dies is trusted only after 3 s, giving the fresh scene time
                    // to start listening.
                    if ((t > 3f && (nm == null || !nm.IsListening))
                        || !string.IsNullOrEmpty(RealmCatalog.LastRejection)) break;
                }
                if (MapRuntime.LocalShip() != null)
                {
                    Debug.Log($"[SeeFight3D] Reconnect: back at sea after try {attempt}");
                    _title.text = L10n.T("Back at sea");
                    _line.text = "";
                    yield return new WaitForSecondsRealtime(0.6f);
                    w = 0f;
                    while (w < 1f) { _group.alpha = 1f - w; yield return null; w += Time.unscaledDeltaTime / 0.8f; }
                    Finish();
                    yield break;
                }
                // Any rejection ends retrying at once, even with tries left.
                if (!string.IsNullOrEmpty(RealmCatalog.LastRejection))
                    break; // the server is up and said no; retrying will not change its mind
                Debug.LogWarning($"[SeeFight3D] Reconnect: try {attempt} failed");
                attempt++;
            }

            Debug.LogWarning(_giveUp
                ? "[SeeFight3D] Reconnect: the captain went back to the login screen"
                : $"[SeeFight3D] Reconnect: giving up, back to the login screen");
            // A rejection already present, or the captain's own exit, keeps its own message in the
            // login log.
            if (string.IsNullOrEmpty(RealmCatalog.LastRejection) && !_giveUp)
                // Never reached the server, so there is nothing to show in
                // the sign-in log: say so.
                RealmCatalog.LastRejection = "Could not reach the sea server. Try again in a minute.";
            var nmclose = NetworkManager.Singleton;
            if (nmclose != null && nmclose.IsListening) nmclose.Shutdown();
            // Waits one frame after shutdown before loading FrontEnd.
            yield return null;
            SceneManager.LoadScene("FrontEnd");
            Finish();
        }

        private void Finish()
        {
            InProgress = false;
            Destroy(gameObject);
        }

        private void Build()
        {
            var go = new GameObject("ReconnectCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 210; // over the fades and the banner
            var s = go.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            _group = go.GetComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = true;
            var bg = new GameObject("Bg", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(go.transform, false);
            var br = bg.GetComponent<RectTransform>();
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = br.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = new Color(0.010f, 0.050f, 0.070f, 1f);
            // When the art is missing, the plate and button fall back to plain tinted colour.
            var shell = HudArt.Get("ledger_plate", 40f);
            var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            plate.transform.SetParent(go.transform, false);
            plate.sprite = shell;
            plate.type = shell != null ? Image.Type.Sliced : Image.Type.Simple;
            plate.color = shell != null ? Color.white : new Color(0.16f, 0.09f, 0.05f, 1f);
            plate.rectTransform.sizeDelta = new Vector2(1180f, 300f);
            plate.rectTransform.anchoredPosition = new Vector2(0f, 0f);
            // Keeps the plate from catching clicks meant for the exit button.
            plate.raycastTarget = false;
            var serif = ZoneBanner.HeadingFont();
            _title = ZoneBanner.MakeText(go.transform, _why, serif, 54,
                new Color(1f, 0.86f, 0.5f), new Vector2(0f, 40f));
            _title.rectTransform.sizeDelta = new Vector2(1600f, 80f);
            var o = _title.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.8f);
            o.effectDistance = new Vector2(2f, -2f);
            _line = ZoneBanner.MakeText(go.transform, "", serif, 30,
                new Color(0.72f, 0.8f, 0.8f), new Vector2(0f, -36f));
            _line.rectTransform.sizeDelta = new Vector2(1400f, 50f);
            var note = ZoneBanner.MakeText(go.transform, "Your progress is saved.", serif, 24,
                new Color(0.8f, 0.76f, 0.66f), new Vector2(0f, -86f));
            note.rectTransform.sizeDelta = new Vector2(1400f, 40f);
            // An always-available way out, so the captain is never trapped
            // watching the retry loop; it ends where the loop ends once the
            // tries run out.
            var exit = new GameObject("ReturnToLogin",
                typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Image>();
            exit.transform.SetParent(go.transform, false);
            var exitShell = HudArt.Get("ledger_button", 56f);
            exit.sprite = exitShell;
            exit.type = exitShell != null ? Image.Type.Sliced : Image.Type.Simple;
            exit.color = exitShell != null ? Color.white : new Color(0.55f, 0.12f, 0.08f, 1f);
            exit.rectTransform.sizeDelta = new Vector2(320f, 56f);
            exit.rectTransform.anchoredPosition = new Vector2(0f, -190f);
            var exitLabel = ZoneBanner.MakeText(exit.transform, "Return to login", serif, 22,
                new Color(1f, 0.86f, 0.5f), Vector2.zero);
            exitLabel.rectTransform.sizeDelta = new Vector2(320f, 56f);
            exit.GetComponent<Button>().onClick.AddListener(new UnityEngine.Events.UnityAction(() =>
            {
                // Only sets a flag; the loop sees it at its next check, then shuts down and loads
                // FrontEnd like a run that ran out of tries.
                _giveUp = true;
                _line.text = L10n.T("Returning to the login screen…");
            }));

            // Without an EventSystem the button cannot be clicked, so add
            // one if the scene has none.
            if (EventSystem.current == null)
            {
                var esObj = new GameObject("EventSystem",
                    typeof(EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
                // Parented to the overlay so it goes away with it, after FrontEnd loads.
                esObj.transform.SetParent(transform, false);
            }
        }
    }
}
