// Stand-in for the Unity engine: RectTransform, RectTransformUtility, Canvas and CanvasGroup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>
    /// Anchors, pivot, sizeDelta and anchoredPosition are kept; the rect comes from the parent chain (a screen-space
    /// root canvas is the screen divided by its scale factor). The base Transform's local position is rewritten from
    /// the anchored position whenever it is synced, and a position written straight into the Transform is read back.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100, 100), m_AnchoredPosition;
        Vector3 m_Synced;

        public Vector2 anchorMin { get => m_AnchorMin; set { if (value == m_AnchorMin) return; Pull(); m_AnchorMin = value; Push(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { if (value == m_AnchorMax) return; Pull(); m_AnchorMax = value; Push(); } }
        public Vector2 pivot { get => m_Pivot; set { if (value == m_Pivot) return; Pull(); m_Pivot = value; Push(); } }
        public Vector2 sizeDelta { get => DrivenRoot ? RootSize : m_SizeDelta; set { if (value == m_SizeDelta) return; Pull(); m_SizeDelta = value; Push(); } }
        public Vector2 anchoredPosition { get { Pull(); return m_AnchoredPosition; } set { Pull(); if (value == m_AnchoredPosition) return; m_AnchoredPosition = value; Push(); } }
        public Vector2 offsetMin
        {
            get { Pull(); return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set { var d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); Push(); }
        }
        public Vector2 offsetMax
        {
            get { Pull(); return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set { var d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); Push(); }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        Canvas DrivingCanvas
        {
            get
            {
                var c = m_GameObject != null ? m_GameObject.GetComponent<Canvas>() : null;
                // A ScreenSpaceCamera root canvas is treated like an overlay here and centred on
                // the screen in pixels. Unity places such a canvas at planeDistance in front of
                // its worldCamera when one is set.
                return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
            }
        }
        bool DrivenRoot => DrivingCanvas != null;
        Vector2 RootSize { get { var s = DrivingCanvas.scaleFactor; if (s <= 0) s = 1; return new Vector2(Screen.width / s, Screen.height / s); } }
        Vector2 Size
        {
            get
            {
                if (DrivenRoot) return RootSize;
                var p = m_Parent as RectTransform;
                var ps = p != null ? p.Size : Vector2.zero;
                return Vector2.Scale(ps, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                var p = m_Parent as RectTransform;
                if (p == null) return Vector2.zero;
                var pr = p.rect;
                var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
                return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
            }
        }

        // Reads back a local position written straight into the Transform (position, SetParent keeping world position).
        void Pull()
        {
            if (DrivenRoot) return;
            if (m_LocalPosition.x != m_Synced.x || m_LocalPosition.y != m_Synced.y)
                m_AnchoredPosition = new Vector2(m_LocalPosition.x, m_LocalPosition.y) - AnchorReference;
        }

        // Writes the local position from the anchored position, then does the same for the children.
        internal void Push(bool children = true)
        {
            var c = DrivingCanvas;
            if (c != null)
            {
                float s = c.scaleFactor; if (s <= 0) s = 1;
                var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);
                if (m_Parent == null) m_LocalPosition = centre; else position = centre;
                m_LocalScale = new Vector3(s, s, s);
                m_LocalRotation = Quaternion.identity;
            }
            else
            {
                var r = AnchorReference;
                m_LocalPosition = new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z);
            }
            m_Synced = m_LocalPosition;
            if (children) foreach (var ch in m_Children) if (ch is RectTransform rt) { rt.Pull(); rt.Push(); }
        }

        internal void Sync() { Pull(); Push(); }

        // Brings this transform and its ancestors up to date.
        internal void SyncChain()
        {
            var chain = new List<RectTransform>();
            for (Transform t = this; t != null; t = t.m_Parent) if (t is RectTransform rt) chain.Add(rt);
            for (int i = chain.Count - 1; i >= 0; i--) { chain[i].Pull(); chain[i].Push(false); }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray) { SyncChain(); WorldCorners(fourCornersArray); }

        void WorldCorners(Vector3[] c)
        {
            GetLocalCorners(c);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) c[i] = m.MultiplyPoint3x4(c[i]);
        }

        // The screen rectangle this transform covers (screen-space canvases: world = screen pixels).
        internal Rect ScreenRect() { SyncChain(); return ScreenRectNow(); }
        internal Rect ScreenRectNow()
        {
            var c = new Vector3[4];
            WorldCorners(c);
            float x0 = Mathf.Min(c[0].x, c[2].x), x1 = Mathf.Max(c[0].x, c[2].x), y0 = Mathf.Min(c[0].y, c[2].y), y1 = Mathf.Max(c[0].y, c[2].y);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var p = m_Parent as RectTransform;
            float ps = p != null ? p.Size[i] : 0;
            var sd = m_SizeDelta; sd[i] = size - ps * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored here and the result is always true. In Unity a non-null camera
        /// casts a ray through the screen point, and the call returns false when that ray misses
        /// the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.SyncChain();
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// The camera is ignored here as well. A rect on a ScreenSpaceCamera or world-space canvas
        /// is tested as though its world units were screen pixels.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            var s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode;
        float m_ScaleFactor = 1;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; (transform as RectTransform)?.Push(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        /// <summary>The CanvasScaler's factor when one is on the canvas and enabled, else the value set.</summary>
        public float scaleFactor
        {
            get
            {
                var s = m_GameObject != null ? m_GameObject.GetComponent<UI.CanvasScaler>() : null;
                return s != null && s.enabled && isRootCanvas && m_RenderMode != RenderMode.WorldSpace ? s.Factor() : m_ScaleFactor;
            }
            set => m_ScaleFactor = value;
        }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases() => UI.LayoutRebuilder.RebuildAll();
    }

    /// <summary>
    /// This CanvasGroup has no ignoreParentGroups, unlike Unity's.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
