/*
 * Draws a floating label over each guild island while the local ship is in play. A persistent
 * object, created after the first scene load except in batch mode, rebuilds the labels every late
 * frame from the latest GuildIslands.Live message. Each island id gets one world-space canvas,
 * created on first sight and cached. It is shown only when the island's keep lies in the current
 * map. The status line follows a fixed priority: siege, then protection countdown, then owner tag,
 * then unclaimed. A siege line also adds a count of towers still standing.
 */
using System.Collections.Generic;
using SeeFight3D.Events;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>Floating tags over the isles: owner, protection timer, siege state, and the
    /// towers still standing.</summary>
    public sealed class GuildIslandLabels : MonoBehaviour
    {
        /// <summary>
        /// The cache is keyed by island id and holds the canvas root plus the name and status
        /// texts.
        /// </summary>
        private readonly Dictionary<string, (Transform root, Text name, Text line)> _labels
            = new Dictionary<string, (Transform, Text, Text)>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.isBatchMode) return;
            var go = new GameObject("GuildIslandLabels");
            DontDestroyOnLoad(go);
            go.AddComponent<GuildIslandLabels>();
        }

        /// <summary>
        /// The last message seen is compared by reference, so a new message object restarts the
        /// local clock even if its contents are equal.
        /// </summary>
        private object _seen;
        private float _lastMsgAt;

        private void LateUpdate()
        {
            var msg = GuildIslands.Live;
            bool inGame = MapRuntime.LocalShip() != null;
            // With no data or no local ship, every cached label is hidden but kept for reuse.
            if (msg == null || msg.islands == null || !inGame)
            {
                foreach (var l in _labels.Values) if (l.root != null) l.root.gameObject.SetActive(false);
                return;
            }
            // the message's clock, advanced by the seconds since it arrived
            long net = msg.now + (long)(Time.unscaledTime - _lastMsgAt);
            if (!ReferenceEquals(_seen, msg)) { _seen = msg; _lastMsgAt = Time.unscaledTime; net = msg.now; }
            foreach (var isle in msg.islands)
            {
                // A missing entry or a destroyed root both trigger a fresh label.
                if (!_labels.TryGetValue(isle.id, out var l) || l.root == null)
                    _labels[isle.id] = l = Make(isle.id);
                Vector3 at = new Vector3(isle.keepX, 0f, isle.keepZ);
                bool here = MapIsolation.InCurrentMap(at);
                l.root.gameObject.SetActive(here);
                if (!here) continue;
                // The label hovers 55 units above the keep and bobs by ±1.2, with a period of
                // about 3.9 s.
                l.root.position = at + Vector3.up * (55f + Mathf.Sin(Time.unscaledTime * 1.6f) * 1.2f);
                l.name.text = isle.name;
                string line; Color c;
                if (isle.siege) { line = L10n.T("Under siege"); c = new Color(1f, 0.5f, 0.4f); }
                else if (net < isle.protectedUntil)
                {
                    // Seconds left are shown as minutes:seconds. For example, 125 gives "2:05".
                    long left = isle.protectedUntil - net;
                    line = L10n.F("Protected {0}", $"{left / 60}:{left % 60:00}");
                    c = new Color(0.7f, 0.85f, 1f);
                }
                else if (isle.ownerTag.Length > 0) { line = "[" + isle.ownerTag + "]"; c = new Color(1f, 0.88f, 0.58f); }
                else { line = L10n.T("Unclaimed"); c = new Color(0.85f, 0.9f, 0.95f); }
                if (isle.siege)
                {
                    int standing = 0;
                    // Only towers not marked destroyed are counted.
                    foreach (var t in isle.towers) if (!t.destroyed) standing++;
                    line += "  ·  " + L10n.F("{0} towers standing", standing);
                }
                l.line.text = line;
                l.line.color = c;
            }
        }

        private (Transform, Text, Text) Make(string id)
        {
            var go = new GameObject("IsleLabel_" + id, typeof(Canvas));
            Text T(string v, int size, Color c, float y)
            {
                var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                t.gameObject.layer = 1;
                t.transform.SetParent(go.transform, false);
                t.font = LoginChrome.Heading;
                t.fontSize = size;
                t.color = c;
                t.text = v;
                t.alignment = TextAnchor.MiddleCenter;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.raycastTarget = false;
                t.rectTransform.sizeDelta = new Vector2(1200f, 100f);
                t.rectTransform.anchoredPosition = new Vector2(0f, y);
                var o = t.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0.12f, 0.06f, 0.02f, 1f);
                o.effectDistance = new Vector2(4f, -4f);
                return t;
            }
            go.layer = 1;
            var canvas = go.GetComponent<Canvas>();
            // A world-space canvas, scaled down to sit over the isle.
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(1200f, 200f);
            // At 0.07 scale, the 1200x200 canvas spans 84x14 world units.
            go.transform.localScale = Vector3.one * 0.07f;
            // Parenting under the persistent object keeps the labels alive across scene loads, and
            // world position is preserved.
            go.transform.SetParent(transform, true);
            // The island name sits 40 above centre in larger gold text, and the status line sits
            // 50 below it.
            var name = T("", 90, new Color(1f, 0.86f, 0.5f), 40f);
            var line = T("", 60, Color.white, -50f);
            return (go.transform, name, line);
        }
    }
}
