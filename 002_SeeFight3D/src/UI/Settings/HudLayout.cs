using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeeFight3D.UI.Settings
{
    /// Drag-anywhere HUD editing. Each element's position is a per-device offset from its default,
    /// kept in SettingsStore under its own key, one "x,y" value per element.
    /// Unchanged elements store nothing. A drag is saved on release, not once per frame.
    public static class HudLayout
    {
        /// <summary>
        /// The element id is part of the key, so ids must be unique and stable or stored positions
        /// are lost.
        /// </summary>
        private static string Pref(string id) { return "SeeFight3D.Hud." + id; }

        // Positions live in SettingsStore.
        public static Vector2 Offset(string id)
        {
            // A missing or malformed value reads as no offset, so the element keeps its default
            // position.
            string v = SettingsStore.GetString(Pref(id), "");
            if (string.IsNullOrEmpty(v)) return Vector2.zero;
            string[] p = v.Split(',');
            float x, y;
            if (p.Length != 2 || !float.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                || !float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
                return Vector2.zero;
            return new Vector2(x, y);
        }

        private static void SetOffset(string id, Vector2 o)
        {
            // One decimal place, invariant culture, so Offset can parse the value back on any
            // locale.
            SettingsStore.SetString(Pref(id), o.x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "," + o.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Default is the element's anchoredPosition at registration; offsets are always added to
        /// it, never to the live position.
        /// </summary>
        private sealed class Entry
        {
            public string Id, Label;
            public RectTransform Rt;
            public Vector2 Default;
            /// <summary>
            /// Animated elements have their position set elsewhere, so only their offset is stored
            /// and their transform is left alone.
            /// </summary>
            public bool Animated;
            public Vector2 Size;                // handle size
            public Vector2 HandleOffset;        // optional extra shift of the handle
            public GameObject Handle;
        }
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();

        public static bool Editing { get; private set; }
        public static event Action EditingChanged;

        // handleSize/handleOffset: size of the drag handle and an optional shift away from its corner.
        public static void Register(string id, string label, RectTransform rt, Vector2 handleSize, bool animated = false, Vector2 handleOffset = default)
        {
            if (rt == null) return;
            // Registering again under the same id replaces the entry; an old handle stays on the
            // old transform, and Default is taken from the position at that moment.
            var e = new Entry { Id = id, Label = label, Rt = rt, Default = rt.anchoredPosition, Animated = animated, Size = handleSize, HandleOffset = handleOffset };
            Entries[id] = e;
            if (!animated) rt.anchoredPosition = e.Default + Offset(id);
            if (Editing) ShowHandle(e, true);
        }

        /// Re-apply every registered element's offset from SettingsStore.
        public static void ReloadFromStore()
        {
            foreach (var e in Entries.Values)
                if (e.Rt != null && !e.Animated) e.Rt.anchoredPosition = e.Default + Offset(e.Id);
        }

        public static void StartEditing()
        {
            Editing = true;
            foreach (var e in Entries.Values) ShowHandle(e, true);
            EditingChanged?.Invoke();
        }

        public static void StopEditing()
        {
            Editing = false;
            foreach (var e in Entries.Values) ShowHandle(e, false);
            SettingsStore.Save();
            EditingChanged?.Invoke();
        }

        public static void ResetAll()
        {
            foreach (var e in Entries.Values)
            {
                SettingsStore.DeleteKey(Pref(e.Id));
                if (e.Rt != null && !e.Animated) e.Rt.anchoredPosition = e.Default;
            }
            // also forget the fixed list of known element ids, registered or not
            string[] legacy = { "chart", "target", "events", "buffs", "notices", "buffs_tl", "plates", "plates_tl", "chat", "quests", "m_stop",
                              "m_talk", "m_chat", "m_menu", "m_target", "m_stick" };
            // Ids in this list are cleared even if they are not registered in this scene.
            foreach (var id in legacy) SettingsStore.DeleteKey(Pref(id));
            SettingsStore.Save();
        }

        // ---- editing handles ---------------------------------------------

        private static void ShowHandle(Entry e, bool on)
        {
            if (e.Rt == null) return;
            if (!on)
            {
                if (e.Handle != null) e.Handle.SetActive(false);
                return;
            }
            if (e.Handle == null)
            {
                GameObject h = new GameObject("LayoutHandle", typeof(RectTransform), typeof(Image));
                h.transform.SetParent(e.Rt, false);
                var hrt = (RectTransform)h.transform;
                hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 0.5f);
                hrt.sizeDelta = e.Size;
                // Place the handle in the element's pivot-side corner, plus any per-element nudge.
                hrt.anchoredPosition = Vector2.Scale(new Vector2(0.5f, 0.5f) - e.Rt.pivot, e.Size - e.Rt.rect.size) + e.HandleOffset;
                var img = h.GetComponent<Image>();
                img.sprite = HudArt.Get("menu_cell_hi", 40f);
                img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2.2f;
                img.color = new Color(1f, 0.9f, 0.6f, 0.55f); img.raycastTarget = true;
                var lbl = new GameObject("Label", typeof(RectTransform), typeof(Text));
                lbl.transform.SetParent(hrt, false);
                var t = lbl.GetComponent<Text>();
                t.font = SeeFight3D.World.Maps.ZoneBanner.HeadingFont();
                t.fontSize = 20; t.alignment = TextAnchor.MiddleCenter; t.color = new Color(1f, 0.93f, 0.7f);
                t.text = e.Label + "\n<size=14>" + "drag to move" + "</size>"; t.raycastTarget = false;
                ((RectTransform)lbl.transform).sizeDelta = e.Size;
                var outline = lbl.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.9f); outline.effectDistance = new Vector2(1.5f, -1.5f);
                var drag = h.AddComponent<HudDrag>();
                drag.Begin = _ => true;                 // handle only exists while editing
                drag.Move = ev => Move(e, ev);
                // Each drag is saved once, on release; SetOffset during the drag only writes to
                // the store.
                drag.End = _ => SettingsStore.Save();
                e.Handle = h;
            }
            e.Handle.SetActive(true);
            e.Handle.transform.SetAsLastSibling();
        }

        // move an element by a screen delta, routed through the one clamp+store path
        public static void Nudge(string id, Vector2 screenDelta)
        {
            if (!Entries.TryGetValue(id, out var e) || e.Rt == null) return;
            var cv = e.Rt.GetComponentInParent<Canvas>();
            // ÷scale ⇒ the drag visually tracks the pointer (anchored motion is canvas-scaled).
            float k = cv != null && cv.scaleFactor > 0f ? 1f / cv.scaleFactor : 1f;
            // Starting from the stored offset, so clamping never compounds on a position that was
            // already clamped.
            var cand = Offset(id) + screenDelta * k;     // desired from the stored offset, never the live position
            // Clamp so a panel can never be moved off-screen: the element stays inside the root canvas.
            var canvas = cv != null ? cv.rootCanvas.transform as RectTransform : null;
            if (canvas != null)
            {
                Vector2 basePos = e.Default + cand;
                Vector2 cs = canvas.rect.size;
                Vector2 am = e.Rt.anchorMin;
                Vector2 pv = e.Rt.pivot;
                // the panel's current scaled size
                Vector2 sz = e.Rt.rect.size * e.Rt.localScale.x;
                // The bounds keep the pivot far enough from the canvas edges for the whole element
                // to stay inside the canvas, relative to its anchor.
                float lo = -am.x * cs.x + pv.x * sz.x;
                float hi = (1f - am.x) * cs.x - (1f - pv.x) * sz.x;
                float lo2 = -am.y * cs.y + pv.y * sz.y;
                float hi2 = (1f - am.y) * cs.y - (1f - pv.y) * sz.y - 76f;   // 76 = room kept free at the top of the canvas
                // If the element is larger than the canvas, the range collapses to its lower bound
                // instead of inverting.
                if (hi < lo) hi = lo;
                if (hi2 < lo2) hi2 = lo2;
                basePos.x = Mathf.Clamp(basePos.x, lo, hi);
                basePos.y = Mathf.Clamp(basePos.y, lo2, hi2);
                cand = basePos - e.Default;
            }
            SetOffset(id, cand);
            if (!e.Animated) e.Rt.anchoredPosition = e.Default + cand;
        }

        public static void Restore(string id, Vector2 offset)
        {
            // Stored as given, without the clamp Nudge applies, and not saved until Save or Commit
            // runs.
            SetOffset(id, offset);
            if (Entries.TryGetValue(id, out var e) && e.Rt != null && !e.Animated) e.Rt.anchoredPosition = e.Default + offset;
        }

        private static void Move(Entry e, PointerEventData ev)
        {
            Nudge(e.Id, ev.delta);
        }

        public static void Commit() { SettingsStore.Save(); }
    }
}
