// Stand-in for the Unity engine: UnityEngine.EventSystems (EventSystem, event data, handler interfaces) and the Input System's UI module.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The argument is dropped in this stub, while Unity's BaseEventData keeps the event system
        /// it was made for.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        /// <summary>
        /// Always null in this stub. Unity returns the event camera of the module that made the
        /// press raycast, which is itself null for overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
        internal GameObject pointerEnter, pointerPress, pointerDrag;
        internal readonly List<GameObject> hovered = new List<GameObject>();
        internal Vector2 pressPosition;
        internal bool eligibleForClick;
    }

    public abstract class BaseInputModule : UIBehaviour { }

    /// <summary>
    /// Does the input module's work in its Update: raycasts the screen-space canvases under the mouse and sends
    /// enter/exit, down/up/click, begin-drag/drag/drop/end-drag and scroll to the handlers, and the update and
    /// focus events to the selected object.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            // This stub puts a system that is not yet in the list at the front. Unity logs an
            // error for an unknown system and leaves current as it was.
            set { if (value != null) { s_Systems.Remove(value); s_Systems.Insert(0, value); } }
        }

        /// <summary>
        /// Fixed at 10 in this stub. Unity's pixelDragThreshold is a settable property that
        /// defaults to 10.
        /// </summary>
        const int pixelDragThreshold = 10;
        bool m_Selecting;
        GameObject m_Selected;
        public GameObject currentSelectedGameObject => m_Selected;

        readonly ExtendedPointerEventData m_Pointer;
        int m_OverFrame = -1;
        bool m_Over;

        public EventSystem() { m_Pointer = new ExtendedPointerEventData(this) { pointerType = UIPointerType.MouseOrPen }; }

        protected virtual void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
        protected virtual void OnDisable() { s_Systems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // This stub returns silently on a nested call made while a selection is in progress.
            // Unity logs an error for that call before returning.
            if (m_Selecting || selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                var data = pointer ?? new BaseEventData(this);
                if (m_Selected != null) EventDispatch.Execute<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
                m_Selected = selected;
                if (selected != null) EventDispatch.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally { m_Selecting = false; }
        }

        public bool IsPointerOverGameObject() => PointerOverUi();
        /// <summary>
        /// The pointer id is ignored, so the answer is always for the mouse. Unity checks the
        /// pointer that has that id.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => PointerOverUi();

        internal bool PointerOverUi()
        {
            if (m_OverFrame != Time.frameCount)
            {
                var mouse = Mouse.current;
                m_Over = mouse != null && Raycaster.Hits(mouse.position.ReadValue()).Count > 0;
                m_OverFrame = Time.frameCount;
            }
            return m_Over;
        }

        protected virtual void Update()
        {
            if (current != this) return;
            if (m_Selected != null) { var d = new BaseEventData(this); EventDispatch.Execute<IUpdateSelectedHandler>(m_Selected, h => h.OnUpdateSelected(d)); }
            var mouse = Mouse.current;
            if (mouse != null) ProcessMouse(mouse);
        }

        void ProcessMouse(Mouse mouse)
        {
            var e = m_Pointer;
            var pos = mouse.position.ReadValue();
            e.delta = pos - e.position;
            e.position = pos;
            // Only the left button is handled, so right and middle presses send no events. Unity's
            // modules process all three buttons.
            e.button = PointerEventData.InputButton.Left;
            var hits = Raycaster.Hits(pos);
            var over = hits.Count > 0 ? hits[0] : null;
            m_Over = over != null; m_OverFrame = Time.frameCount;

            HoverChange(e, over);
            var left = mouse.leftButton;
            if (left.wasPressedThisFrame) Press(e, over);
            if (left.wasReleasedThisFrame) Release(e, over);
            if (left.isPressed && !left.wasPressedThisFrame) Drag(e);

            e.scrollDelta = mouse.scroll.ReadValue();
            if (e.scrollDelta.sqrMagnitude > 0f && over != null)
                EventDispatch.ExecuteHierarchy<IScrollHandler>(over, h => h.OnScroll(e));
        }

        void Press(PointerEventData e, GameObject over)
        {
            // No clickCount or clickTime is kept, so double clicks cannot be told apart. Unity
            // also sends an initialize-potential-drag event on press, which this stub never does.
            e.eligibleForClick = true;
            e.delta = Vector2.zero;
            e.dragging = false;
            e.pressPosition = e.position;
            if (EventDispatch.GetHandler<ISelectHandler>(over) != m_Selected) SetSelectedGameObject(null, e);
            var pressed = over == null ? null : EventDispatch.ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(e));
            if (pressed == null && over != null) pressed = EventDispatch.GetHandler<IPointerClickHandler>(over);
            e.pointerPress = pressed;
            e.pointerDrag = over == null ? null : EventDispatch.GetHandler<IDragHandler>(over);
        }

        void Release(PointerEventData e, GameObject over)
        {
            if (e.pointerPress != null) EventDispatch.Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            var clickHandler = over == null ? null : EventDispatch.GetHandler<IPointerClickHandler>(over);
            if (e.pointerPress != null && e.pointerPress == clickHandler && e.eligibleForClick)
                EventDispatch.Execute<IPointerClickHandler>(e.pointerPress, h => h.OnPointerClick(e));
            if (e.pointerDrag != null && e.dragging && over != null)
                EventDispatch.ExecuteHierarchy<IDropHandler>(over, h => h.OnDrop(e));
            e.eligibleForClick = false;
            e.pointerPress = null;
            if (e.pointerDrag != null && e.dragging) EventDispatch.Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
            e.dragging = false;
            e.pointerDrag = null;
        }

        void Drag(PointerEventData e)
        {
            if (e.pointerDrag == null) return;
            if (!e.dragging && (e.position - e.pressPosition).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
            {
                EventDispatch.Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                e.dragging = true;
            }
            if (!e.dragging || e.delta.sqrMagnitude <= 0f) return;
            if (e.pointerPress != e.pointerDrag && e.pointerPress != null)
            {
                EventDispatch.Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                e.eligibleForClick = false;
                e.pointerPress = null;
            }
            EventDispatch.Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
        }

        // Exit to the old chain and enter to the new one, up to their common ancestor.
        static void HoverChange(PointerEventData e, GameObject target)
        {
            if (target != null && e.pointerEnter == target) return;
            if (target == null || e.pointerEnter == null)
            {
                foreach (var h in e.hovered.ToArray()) if (h != null) EventDispatch.Execute<IPointerExitHandler>(h, x => x.OnPointerExit(e));
                e.hovered.Clear();
                e.pointerEnter = null;
                if (target == null) return;
            }
            Transform common = null;
            if (e.pointerEnter != null)
                for (var t = target.transform; t != null && common == null; t = t.parent)
                    if (e.pointerEnter.transform.IsChildOf(t)) common = t;
            if (e.pointerEnter != null)
            {
                for (var t = e.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    EventDispatch.Execute<IPointerExitHandler>(t.gameObject, x => x.OnPointerExit(e));
                    e.hovered.Remove(t.gameObject);
                }
            }
            e.pointerEnter = target;
            for (var t = target.transform; t != null && t != common; t = t.parent)
            {
                EventDispatch.Execute<IPointerEnterHandler>(t.gameObject, x => x.OnPointerEnter(e));
                e.hovered.Add(t.gameObject);
            }
        }
    }

    /// <summary>Sends an event to the enabled handlers on an object, or on the nearest ancestor that has one.</summary>
    internal static class EventDispatch
    {
        static bool Valid<T>(Component c) => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);

        public static bool Execute<T>(GameObject go, Action<T> f) where T : class, IEventSystemHandler
        {
            if (go == null || !go.activeInHierarchy) return false;
            bool any = false;
            foreach (var c in go.GetComponents<Component>())
            {
                if (!Valid<T>(c)) continue;
                any = true;
                try { f(c as T); } catch (Exception ex) { Debug.LogException(ex, c); }
            }
            return any;
        }

        public static GameObject GetHandler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Component>()) if (Valid<T>(c)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> f) where T : class, IEventSystemHandler
        {
            var h = GetHandler<T>(go);
            if (h != null) Execute(h, f);
            return h;
        }
    }

    /// <summary>Hit test over the screen-space canvases that have an enabled GraphicRaycaster.</summary>
    internal static class Raycaster
    {
        public static List<GameObject> Hits(Vector2 p)
        {
            var hits = new List<(GameObject go, int mode, int order, int root, int index)>();
            int root = 0;
            foreach (var canvas in UiWalk.RootCanvases())
            {
                root++;
                int index = 0;
                foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                {
                    index++;
                    if (!g.isActiveAndEnabled || !g.raycastTarget) continue;
                    var own = UiWalk.CanvasOf(g.transform, out int order, out bool shown);
                    if (!shown || own == null) continue;
                    var ray = own.GetComponent<GraphicRaycaster>();
                    if (ray == null || !ray.enabled) continue;
                    if (!g.rectTransform.ScreenRectNow().Contains(p) || !UiWalk.RaycastValid(g.transform, p)) continue;
                    hits.Add((g.gameObject, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0, order, root, index));
                }
            }
            hits.Sort((a, b) => a.mode != b.mode ? b.mode.CompareTo(a.mode) : a.order != b.order ? b.order.CompareTo(a.order)
                : a.root != b.root ? b.root.CompareTo(a.root) : b.index.CompareTo(a.index));
            return hits.ConvertAll(h => h.go);
        }
    }

    /// <summary>Walks of the UI tree shared by the raycaster, layout and the player's script.</summary>
    internal static class UiWalk
    {
        // Screen-space root canvases that are active and enabled, in creation order.
        public static List<Canvas> RootCanvases()
        {
            var l = new List<Canvas>();
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c.isActiveAndEnabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) l.Add(c);
            return l;
        }

        // The canvas a graphic belongs to, the sorting order it draws with, and whether every canvas above it is enabled.
        public static Canvas CanvasOf(Transform t, out int order, out bool shown)
        {
            Canvas own = null; order = 0; shown = true;
            bool sorted = false;
            for (; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c == null) continue;
                if (!c.enabled) shown = false;
                if (own == null) own = c;
                if (!sorted && (c.overrideSorting || c.isRootCanvas)) { order = c.sortingOrder; sorted = true; }
            }
            return own;
        }

        // Masks must contain the point; canvas groups must block raycasts (as Unity's ICanvasRaycastFilter walk).
        public static bool RaycastValid(Transform t, Vector2 p)
        {
            for (; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is CanvasGroup g) { if (g.enabled && !g.blocksRaycasts) return false; }
                    else if ((c is Mask m && m.isActiveAndEnabled) || (c is RectMask2D m2 && m2.isActiveAndEnabled))
                    {
                        if (!((RectTransform)t).ScreenRectNow().Contains(p)) return false;
                    }
                }
                var cv = t.GetComponent<Canvas>();
                if (cv != null && cv.overrideSorting) break;
            }
            return true;
        }

        // Alpha of the canvas groups above t.
        public static float GroupAlpha(Transform t)
        {
            float a = 1;
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) a *= g.alpha;
            }
            return a;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType { None, MouseOrPen, Touch, Tracked }

    public class ExtendedPointerEventData : EventSystems.PointerEventData
    {
        public ExtendedPointerEventData(EventSystems.EventSystem eventSystem) : base(eventSystem) { }
        public UIPointerType pointerType { get; set; }
    }

    /// <summary>
    /// Empty in this stub. The pointer and selection processing that Unity's module does each frame
    /// runs in EventSystem.Update instead, so adding this component has no effect on input.
    /// </summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
