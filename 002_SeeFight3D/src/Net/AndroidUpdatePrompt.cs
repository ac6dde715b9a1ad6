/*
 * Checks a signed release manifest on the patch server and, when it names a build newer than the
 * running one, shows a full-screen offer to download it. Gate is the normal entry point on Android
 * devices, and Begin is a test entry off Android. Both attach a component to an object kept across
 * scene loads, and Unity then runs Start as a coroutine. Start loads the server URL and public key
 * from Resources, fetches the envelope, verifies its signature before parsing the Offer, and
 * compares build codes. Every path that shows nothing calls Next, which runs the stored
 * continuation once.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using SeeFight3D.Net.Profiles;
using SeeFight3D.UI;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace SeeFight3D.Net
{
    /// <summary>
    /// An Android build cannot update itself, so it reads a signed manifest from the patch server,
    /// shows the offer when the manifest names a newer build, and hands the download to the browser.
    /// Only a manifest whose detached RSA signature verifies is trusted.
    /// </summary>
    public sealed class AndroidUpdatePrompt : MonoBehaviour
    {
        /// <summary>
        /// Set only by Begin. It makes Start show the offer even when the published code is not
        /// newer.
        /// </summary>
        bool _test;
        /// <summary>
        /// The continuation passed to Gate. It stays null for the Begin path, so Next then does
        /// nothing.
        /// </summary>
        Action _next;

        /// <summary>--android-update-test shows the prompt off Android whatever the manifest says.</summary>
        public static void Begin()
        {
            bool test = Array.IndexOf(Environment.GetCommandLineArgs(), "--android-update-test") >= 0;
            if (!test || Application.platform == RuntimePlatform.Android) return;
            var go = new GameObject("AndroidUpdatePrompt");
            DontDestroyOnLoad(go);
            go.AddComponent<AndroidUpdatePrompt>()._test = test;
        }

        /// <summary>The app's first screen runs this once: either the captain is told a newer build
        /// is waiting, or nothing is said about anything and [next] runs.</summary>
        public static void Gate(Action next)
        {
            // Off device or in the editor there is nothing to check, so the continuation runs at
            // once, inside this call.
            if (Application.platform != RuntimePlatform.Android || Application.isEditor)
            {
                next?.Invoke();
                return;
            }
            // The gate's own object is marked to survive the scene load the player is about to make.
            var go = new GameObject("AndroidUpdatePrompt");
            DontDestroyOnLoad(go);
            go.AddComponent<AndroidUpdatePrompt>()._next = next;
        }

        void Next()
        {
            // The field is cleared before invoking, so a second call to Next (for example Later
            // after a failure path) cannot run the continuation twice.
            var n = _next;
            _next = null;
            n?.Invoke();
        }

        /// <summary>
        /// Wire envelope: base64 manifest bytes plus a base64 signature over exactly those bytes.
        /// </summary>
        [Serializable] sealed class Signed { public string manifest; public string sig; }
        [Serializable]
        sealed class Offer
        {
            public string version;
            public string file;
            public string sha256;
            /// <summary>
            /// Compared against OwnCode; the offer counts as newer only when this is strictly
            /// greater.
            /// </summary>
            public int code;        // the build's age in minutes since 2026-01-01, see OwnCode
            public long size;
        }
        [Serializable] sealed class PatchConfig { public string url; }   // same build-time Resources/Net/patch.json

        // Application.version ends in -yyyyMMddHHmm; reading that back gives the moment this build
        // was made, counted in minutes since 2026-01-01 like the manifest's code.
        static int OwnCode()
        {
            // A version with no dash, or a suffix that is not twelve digits in yyyyMMddHHmm,
            // yields 0, so any offer with a positive code is shown. A suffix one day and two hours
            // after the reference moment gives 24*60 + 120 = 1560.
            string v = Application.version ?? "";
            int d = v.LastIndexOf('-');
            if (d < 0 || !DateTime.TryParseExact(v.Substring(d + 1), "yyyyMMddHHmm", null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t))
                return 0;
            // Builds stamped before the reference moment give negative codes.
            return (int)(t - new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes;
        }

        IEnumerator Start()
        {
            var cfg = Resources.Load<TextAsset>("Net/patch");
            var key = Resources.Load<TextAsset>("Net/patch_key");
            // Without the bundled config or key there is nothing to check against, so the game
            // proceeds silently.
            if (cfg == null || key == null) { Next(); yield break; }
            string base_ = JsonUtility.FromJson<PatchConfig>(cfg.text)?.url;
            if (string.IsNullOrEmpty(base_)) { Next(); yield break; }
            // Ensures the base ends in a slash, so both the manifest name and offer.file can be
            // appended directly.
            if (!base_.EndsWith("/")) base_ += "/";

            using var req = UnityWebRequest.Get(base_ + "android.signed.json");
            // Timeout in seconds, so a silent server delays the first screen by at most about
            // eight seconds.
            req.timeout = 8;
            UnityWebRequestAsyncOperation op;
            try { op = req.SendWebRequest(); }
            catch (Exception e)
            {
                // A send that throws is logged and treated the same as no offer.
                Debug.LogWarning($"[SeeFight3D] Android update check refused: {e.Message}");
                Next(); yield break;
            }
            yield return op;
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.Log($"[SeeFight3D] Android update check: no offer ({req.error})");
                Next(); yield break;
            }
            Offer offer;
            try
            {
                // Any failure in this block (missing fields, bad base64, an unreadable key) lands
                // in the catch and lets the game continue.
                var env = JsonUtility.FromJson<Signed>(req.downloadHandler.text);
                byte[] bytes = Convert.FromBase64String(env.manifest);
                using var rsa = RSA.Create();
                rsa.FromXmlString(key.text);
                // Verification runs over the raw decoded bytes, and the Offer is parsed only from
                // bytes that verified, so an unsigned edit to the manifest is never read.
                if (!rsa.VerifyData(bytes, Convert.FromBase64String(env.sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    Debug.LogWarning("[SeeFight3D] Android update check: signature INVALID, ignored");
                    Next(); yield break;
                }
                offer = JsonUtility.FromJson<Offer>(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeeFight3D] Android update check failed: {e.Message}");
                Next(); yield break;
            }
            int own = OwnCode();
            Debug.Log($"[SeeFight3D] Android update check: this build {Application.version} ({own}), published {offer.version} ({offer.code})");
            // The object is destroyed only here and in Later; when the offer is shown it stays
            // alive until answered.
            if (offer.code <= own && !_test)
            {
                Next();
                Destroy(gameObject);
                yield break;
            }
            // The download URL is the patch base plus the file name from the signed manifest.
            Show(offer, base_ + offer.file);
        }

        void Show(Offer offer, string url)
        {
            // Drawn on top of whatever the Android Bootstrap has put up, because the lobby cannot
            // be opened until this has been answered and there must be no way to miss it.
            var canvas = new GameObject("UpdateCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas.transform.SetParent(transform, false);
            var c = canvas.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 300 puts this canvas above overlay canvases with a lower sorting order.
            c.sortingOrder = 300;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.gameObject.AddComponent<UiScaleExempt>();
            // With Expand matching against 1600x900, the 760x360 window and its fixed offsets keep
            // their proportions on any screen.
            scaler.referenceResolution = new Vector2(1600f, 900f);

            // Buttons need an EventSystem to receive input, and this prompt may appear before any
            // scene has made one.
            if (EventSystem.current == null)
            {
                var es = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                es.transform.SetParent(transform, false);
            }

            var backdrop = Panel(canvas.transform, new Color(0, 0, 0, 0.6f), Vector2.zero);
            // The translucent backdrop covers the whole screen beneath the window.
            Stretch(backdrop.rectTransform);

            var art = HudArt.Get("menu_window", 40f);
            // White leaves the window art untinted; the brown fill is used only when no art is
            // found.
            var win = Panel(canvas.transform, art != null ? Color.white : new Color(0.16f, 0.09f, 0.05f), new Vector2(760f, 360f));
            UiStyle.Window(win, 22f);
            var heading = ZoneBanner.HeadingFont();
            Text(win.transform, "A new version is ready", heading, 40, new Color(1f, 0.86f, 0.5f), new Vector2(0, 110));
            // Size is shown in whole mebibytes; for example 157286400 bytes prints as 150 MB.
            Text(win.transform, $"Sea of Marauders {offer.version}  ·  {offer.size / 1048576f:0} MB",
                heading, 24, new Color(0.95f, 0.9f, 0.8f), new Vector2(0, 50));
            Text(win.transform, "Download it and install over this one: your captain and progress stay on the server.",
                heading, 20, new Color(0.85f, 0.82f, 0.75f), new Vector2(0, 5));
            // Download only opens the browser. The prompt stays up and the continuation does not
            // run until Later is pressed.
            Button(win.transform, "Download", new Vector2(-140f, -100f), heading, () => Application.OpenURL(url));
            Button(win.transform, "Later", new Vector2(140f, -100f), heading, () =>
            {
                Next();
                Destroy(gameObject);
            });
        }

        static Image Panel(Transform parent, Color c, Vector2 size)
        {
            var go = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            var img = go.GetComponent<Image>();
            // worldPositionStays false keeps the local size and position set here relative to the
            // new parent.
            img.transform.SetParent(parent, false);
            img.color = c;
            img.rectTransform.sizeDelta = size;
            return img;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static void Text(Transform parent, string s, Font f, int size, Color col, Vector2 pos)
        {
            var t = ZoneBanner.MakeText(parent, s, f, size, col, pos);
            // Width 700 fits inside the 760 window, and the height is the font size plus 16 so one
            // line has headroom.
            t.rectTransform.sizeDelta = new Vector2(700f, size + 16);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        static void Button(Transform parent, string label, Vector2 pos, Font f, Action onClick)
        {
            var art = HudArt.Get("ledger_button", 56f);
            var img = Panel(parent, art != null ? Color.white : new Color(0.55f, 0.12f, 0.08f), new Vector2(240f, 64f));
            UiStyle.Button(img, UiStyle.Kind.Primary, 12f);
            img.rectTransform.anchoredPosition = pos;
            var t = ZoneBanner.MakeText(img.transform, label, f, 26, new Color(1f, 0.86f, 0.5f), Vector2.zero);
            t.rectTransform.sizeDelta = new Vector2(240f, 64f);
            var b = img.gameObject.AddComponent<Button>();
            // Each button gets its own listener that forwards to the given action.
            b.onClick.AddListener(() => onClick());
        }
    }
}
