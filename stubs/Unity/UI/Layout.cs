// Stand-in for the Unity engine: uGUI auto layout (layout groups, LayoutElement, ContentSizeFitter, AspectRatioFitter).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// LayoutElement has only minHeight and preferredHeight here. Unity's LayoutElement also has
    /// the width sizes, the flexible sizes and ignoreLayout, so a child's width and flexibility
    /// cannot be set this way.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        internal abstract void Arrange();
        internal abstract float Preferred(int axis);
        internal RectTransform Rt => transform as RectTransform;
        internal List<RectTransform> Children()
        {
            var l = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (t is RectTransform rt && t.gameObject.activeInHierarchy) l.Add(rt);
            }
            return l;
        }
    }

    /// <summary>Lays its children out in a row or a column (padding, spacing, alignment, control and force-expand of child sizes).</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int Main { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        /// <summary>
        /// Flexibility comes only from force-expand here, so it is 0 or 1. Unity also takes a
        /// child's flexibleWidth or flexibleHeight from its layout elements.
        /// </summary>
        void Sizes(RectTransform c, int axis, out float min, out float pref, out float flex)
        {
            if (!Control(axis)) { min = pref = c.sizeDelta[axis]; flex = 0; }
            else { min = LayoutUtility.Min(c, axis); pref = Mathf.Max(min, LayoutUtility.Preferred(c, axis)); flex = 0; }
            if (Expand(axis)) flex = Mathf.Max(flex, 1);
        }

        internal override float Preferred(int axis)
        {
            var kids = Children();
            float total = 0;
            foreach (var c in kids)
            {
                Sizes(c, axis, out _, out var p, out _);
                total = axis == Main ? total + p : Mathf.Max(total, p);
            }
            if (axis == Main && kids.Count > 1) total += spacing * (kids.Count - 1);
            return total + Pad(axis);
        }

        internal override void Arrange()
        {
            var kids = Children();
            var size = Rt.rect.size;
            int main = Main, cross = 1 - main;
            // Cross axis: each child alone in the inner size, aligned upper left.
            float inner = size[cross] - Pad(cross);
            foreach (var c in kids)
            {
                Sizes(c, cross, out var min, out var pref, out var flex);
                float s = Control(cross) ? Mathf.Clamp(inner, min, flex > 0 ? Mathf.Max(inner, min) : pref) : c.sizeDelta[cross];
                Place(c, cross, Start(cross), s, Control(cross));
            }
            // Main axis: preferred sizes, the rest shared out by flexibility.
            float innerMain = size[main] - Pad(main) - spacing * Mathf.Max(0, kids.Count - 1);
            float prefSum = 0, flexSum = 0;
            var sizes = new List<(float pref, float flex)>();
            foreach (var c in kids) { Sizes(c, main, out _, out var p, out var f); sizes.Add((p, f)); prefSum += p; flexSum += f; }
            // When the children's preferred sizes exceed the inner size, each child keeps its
            // preferred size and the row overflows. Unity instead shrinks the children toward
            // their minimum sizes.
            float extra = Mathf.Max(0, innerMain - prefSum);
            float pos = Start(main);
            for (int i = 0; i < kids.Count; i++)
            {
                float s = sizes[i].pref + (flexSum > 0 ? extra * sizes[i].flex / flexSum : 0);
                if (!Control(main)) s = kids[i].sizeDelta[main];
                Place(kids[i], main, pos, s, Control(main));
                pos += s + spacing;
            }
        }

        float Start(int axis) => axis == 0 ? padding.left : padding.top;

        // pos is measured from the left (x) or from the top (y), as Unity's SetChildAlongAxis.
        static void Place(RectTransform c, int axis, float pos, float size, bool setSize)
        {
            var amin = c.anchorMin; var amax = c.anchorMax;
            amin[axis] = amax[axis] = axis == 0 ? 0 : 1;
            c.anchorMin = amin; c.anchorMax = amax;
            var sd = c.sizeDelta; if (setSize) { sd[axis] = size; c.sizeDelta = sd; } else size = sd[axis];
            var ap = c.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * c.pivot.x : -pos - size * (1 - c.pivot.y);
            c.anchoredPosition = ap;
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 1; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 0; }

    /// <summary>
    /// Only the vertical axis can be fitted here. Unity's ContentSizeFitter also has horizontalFit.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
        internal void Fit()
        {
            var rt = transform as RectTransform;
            if (verticalFit != FitMode.Unconstrained)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, verticalFit == FitMode.MinSize ? LayoutUtility.Min(rt, 1) : LayoutUtility.Preferred(rt, 1));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1;
        internal void Fit()
        {
            var rt = transform as RectTransform;
            var parent = rt.parent as RectTransform;
            switch (aspectMode)
            {
                case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / aspectRatio); break;
                case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * aspectRatio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (parent == null || aspectRatio <= 0) break;
                    var ps = parent.rect.size;
                    var s = new Vector2(ps.x, ps.x / aspectRatio);
                    if ((s.y > ps.y) == (aspectMode == AspectMode.FitInParent)) s = new Vector2(ps.y * aspectRatio, ps.y);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = s - ps;
                    break;
            }
        }
    }

    internal static class LayoutUtility
    {
        static LayoutElement Element(RectTransform rt) { var le = rt.GetComponent<LayoutElement>(); return le != null && le.enabled ? le : null; }

        /// <summary>LayoutElement's value when set, else the largest of the text's and the layout group's.</summary>
        public static float Preferred(RectTransform rt, int axis)
        {
            var le = Element(rt);
            float v = le != null && axis == 1 ? le.preferredHeight : -1;
            if (v >= 0) return Mathf.Max(v, Min(rt, axis));
            float p = 0;
            var text = rt.GetComponent<Text>();
            if (text != null && text.enabled) p = axis == 0 ? text.preferredWidth : text.preferredHeight;
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) p = Mathf.Max(p, group.Preferred(axis));
            return Mathf.Max(p, Min(rt, axis));
        }

        /// <summary>
        /// Only a LayoutElement's minHeight gives a minimum here. In Unity a layout group also
        /// reports a minimum, made from its children's minimums plus padding and spacing.
        /// </summary>
        public static float Min(RectTransform rt, int axis)
        {
            var le = Element(rt);
            return le != null && axis == 1 ? Mathf.Max(0, le.minHeight) : 0;
        }
    }

    /// <summary>Brings every canvas's transforms up to date and runs the layout of every active layout component: before each frame, and on Canvas.ForceUpdateCanvases.</summary>
    internal static class LayoutRebuilder
    {
        /// <summary>
        /// Each call here runs every active layout group and fitter: groups parent first, fitters
        /// deepest first, then the groups again after the fitters. Unity rebuilds only the layouts
        /// marked for rebuild.
        /// </summary>
        internal static void RebuildAll()
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c.isRootCanvas) (c.transform as RectTransform)?.Sync();
            var groups = Active<LayoutGroup>();
            var fitters = Active<ContentSizeFitter>();
            var aspects = Active<AspectRatioFitter>();
            groups.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            fitters.Sort((a, b) => Depth(b.transform).CompareTo(Depth(a.transform)));
            foreach (var g in groups) g.Arrange();
            foreach (var f in fitters) f.Fit();
            foreach (var a in aspects) a.Fit();
            foreach (var g in groups) g.Arrange();
        }

        static List<T> Active<T>() where T : Behaviour
        {
            var l = new List<T>();
            foreach (var c in Object.FindObjectsByType<T>(FindObjectsSortMode.None)) if (c.isActiveAndEnabled) l.Add(c);
            return l;
        }

        static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parent) d++; return d; }
    }
}
