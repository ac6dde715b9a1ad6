/*
 * Shows the nearest afloat admiral's name and hull bar at the top of the HUD while the local ship
 * can see her. Create builds and places the frame, and Build adds its parts, starting invisible
 * under a CanvasGroup that blocks no clicks. Update rescans every half second of unscaled time.
 * Between scans it fades the group in or out and refreshes the bar and numbers from the chosen
 * hull.
 */
using SeeFight3D.Combat;
using SeeFight3D.Npc;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The boss frame. An admiral never gets a nameplate; while one is afloat and in sight of the
    /// local ship, her name and hull show in a frame at the top of the HUD instead.
    /// </summary>
    public sealed class AdmiralFrame : MonoBehaviour
    {
        /// <summary>
        /// Scan compares this squared against squared distances, so 900 m becomes a threshold of
        /// 810000.
        /// </summary>
        const float Range = 900f;           // metres from the local ship
        const float BarW = 500f, BarH = 14f;

        CanvasGroup _group;
        Text _name, _hull;
        Image _fill;
        ShipHullHealth _admiral;
        float _scanAt;

        public static AdmiralFrame Create(RectTransform hudRoot)
        {
            var frame = HudArt.Img(hudRoot, "AdmiralFrame", null, Color.white, new Vector2(560f, 74f));
            UiStyle.Window(frame, 16f);
            var rt = frame.rectTransform;
            // Below the target frame, clear of the event banner.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -292f);
            var f = frame.gameObject.AddComponent<AdmiralFrame>();
            f.Build(rt);
            return f;
        }

        void Build(RectTransform rt)
        {
            _group = gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _name = HudArt.Txt(rt, "", LoginChrome.Heading, 24, new Color(1f, 0.82f, 0.74f), TextAnchor.MiddleCenter, new Vector2(520f, 30f));
            _name.rectTransform.anchoredPosition = new Vector2(0f, 16f);
            HudArt.Outline(_name, 1.5f);
            var back = HudArt.Img(rt, "HullBack", null, new Color(0f, 0f, 0f, 0.6f), new Vector2(BarW, BarH));
            back.rectTransform.anchoredPosition = new Vector2(0f, -14f);
            _fill = HudArt.Img(back.rectTransform, "HullFill", null, new Color(0.85f, 0.22f, 0.18f), new Vector2(BarW, BarH));
            var fr = _fill.rectTransform;
            // Anchored and pivoted on the left edge, so narrowing sizeDelta in Update shrinks the
            // fill toward the left: at Normalized 0.4 the bar is 200 of 500 units wide.
            fr.anchorMin = fr.anchorMax = fr.pivot = new Vector2(0f, 0.5f);
            fr.anchoredPosition = Vector2.zero;
            _hull = HudArt.Txt(back.rectTransform, "", UiFonts.SemiBold, 13, Color.white, TextAnchor.MiddleCenter, new Vector2(BarW, BarH));
            HudArt.Outline(_hull, 1f);
        }

        void Update()
        {
            if (Time.unscaledTime >= _scanAt)
            {
                _scanAt = Time.unscaledTime + 0.5f;
                Scan();
            }
            bool show = _admiral != null && !_admiral.IsSunk && FogOfWar.CanSee(_admiral);
            // At four alpha units per second of unscaled time, a full fade in or out takes a
            // quarter second and keeps running while the game is paused.
            _group.alpha = Mathf.MoveTowards(_group.alpha, show ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            // A hidden frame skips the bar update, so the last values stay until an admiral shows
            // again.
            if (!show) return;
            _fill.rectTransform.sizeDelta = new Vector2(BarW * _admiral.Normalized, BarH);
            _hull.text = $"{_admiral.Hp:N0} / {_admiral.MaxHp:N0}";
        }

        /// <summary>The nearest admiral afloat within range of the local ship, if any.</summary>
        void Scan()
        {
            // Cleared first, so when no admiral qualifies the frame fades out on the following
            // Updates.
            _admiral = null;
            var ship = MapRuntime.LocalShip();
            if (ship == null) return;
            float best = Range * Range;
            foreach (var id in FindObjectsByType<NpcIdentity>())
            {
                if (id.Type == null || !id.Type.admiral) continue;
                var hull = id.GetComponent<ShipHullHealth>();
                if (hull == null || hull.IsSunk) continue;
                float d = (id.transform.position - ship.transform.position).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                _admiral = hull;
                // The name is rewritten for each closer candidate and ends as the nearest one's.
                _name.text = L10n.T(id.Type.name);
            }
        }
    }
}
