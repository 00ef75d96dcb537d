// Stand-in for the Unity engine's uGUI (UnityEngine RectTransform/Canvas, UnityEngine.UI, .EventSystems, .Events), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // Layout: a RectTransform under another one sits at its anchors (a share of the parent's rect) plus
    // anchoredPosition; a root Canvas covers the screen in pixels (origin bottom-left), whatever its render mode.
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new(.5f, .5f), aMax = new(.5f, .5f), aPos, size = new(100, 100), piv = new(.5f, .5f);
        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 anchoredPosition { get => aPos; set => aPos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 offsetMin
        {
            get => aPos - Vector2.Scale(size, piv);
            set { var max = offsetMax; size = max - value; aPos = value + Vector2.Scale(size, piv); }
        }
        public Vector2 offsetMax
        {
            get => aPos + Vector2.Scale(size, Vector2.one - piv);
            set { var min = offsetMin; size = value - min; aPos = min + Vector2.Scale(size, piv); }
        }
        RectTransform Parent => parentT as RectTransform;
        bool ScreenRoot => Parent == null && GetComponent<Canvas>() != null;
        Vector2 Size => ScreenRoot ? new Vector2(Screen.width, Screen.height) : Parent == null ? size : Vector2.Scale(Parent.Size, aMax - aMin) + size;
        public Rect rect { get { var s = Size; return new Rect(-s.x * piv.x, -s.y * piv.y, s.x, s.y); } }
        Vector2 Reference { get { var pr = Parent.rect; return pr.position + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }
        public override Vector3 localPosition
        {
            get
            {
                if (ScreenRoot) return new Vector3(Screen.width * piv.x, Screen.height * piv.y, localPos.z);
                if (Parent == null) return localPos;
                var p = Reference + aPos; return new Vector3(p.x, p.y, localPos.z);
            }
            set
            {
                if (Parent == null) { localPos = value; aPos = value; return; }
                aPos = (Vector2)value - Reference; localPos.z = value.z;
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners) { GetLocalCorners(corners); for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]); }
    }

    public static class RectTransformUtility
    {
        static Vector3 World(RectTransform rect, Vector2 screen, Camera cam)
        {
            if (cam == null) return new Vector3(screen.x, screen.y, rect.position.z);
            var ray = cam.ScreenPointToRay(screen);
            var n = rect.rotation * Vector3.forward; var d = Vector3.Dot(n, ray.direction);
            return Mathf.Abs(d) < 1e-6f ? ray.origin : ray.origin + ray.direction * (Vector3.Dot(n, rect.position - ray.origin) / d);
        }
        /// <summary>
        /// This stub always returns true. Unity returns false when the screen ray does not reach
        /// the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        { localPoint = rect.InverseTransformPoint(World(rect, screenPoint, cam)); return true; }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.rect.Contains((Vector2)rect.InverseTransformPoint(World(rect, screenPoint, cam)));
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; foreach (var p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
        // Order a canvas draws in: nested canvases without overrideSorting draw with their parent.
        internal int Order => overrideSorting || isRootCanvas ? sortingOrder : transform.parent.GetComponentInParent<Canvas>().Order;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Listeners added in code and "persistent" ones (those the scene would hold; the game stand-in adds them
    // with AddPersistentListener). Invoke runs the persistent ones first, then the others.
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> persistent = new(), calls = new();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].Target as Object;
        public string GetPersistentMethodName(int index) => persistent[index].Method.Name;
        public void RemoveAllListeners() => calls.Clear();
        // A copied object keeps the persistent listeners only, as a copied scene object would.
        internal T Copy<T>() where T : UnityEventBase, new() { var c = new T(); c.persistent.AddRange(persistent); return c; }
        protected void Run(params object[] args) { foreach (var d in persistent.Concat(calls).ToArray()) d.DynamicInvoke(args); }
    }
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        /// <summary>Stand-in hook: adds a listener as the scene data would (reported by GetPersistent*).</summary>
        public void AddPersistentListener(UnityAction call) => persistent.Add(call);
        public void Invoke() { foreach (var d in persistent.Concat(calls).ToArray()) ((UnityAction)d)(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => persistent.Add(call);
        public void Invoke(T0 a) { foreach (var d in persistent.Concat(calls).ToArray()) ((UnityAction<T0>)d)(a); }
    }
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => calls.Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => persistent.Add(call);
        public void Invoke(T0 a, T1 b) { foreach (var d in persistent.Concat(calls).ToArray()) ((UnityAction<T0, T1>)d)(a, b); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// This stub ignores the eventSystem argument, while Unity's event data keeps a reference
        /// to the event system it was made for.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
    }

    // The pointer: each frame (before Update) the topmost raycast-target Graphic under Input.mousePosition gets
    // enter/exit, and left-button down/up/click go to the nearest handler above it, as an input module does.
    public class EventSystem : UIBehaviour
    {
        static EventSystem made;
        public static EventSystem current { get => made != null ? made : made = FindObjectOfType<EventSystem>(); set => made = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This stub only records the object. Unity also sends deselect and select events to the
        /// handlers on the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        static GameObject hover, pressed;
        /// <summary>The GameObject of the topmost raycast-target Graphic under a screen point (null if none).</summary>
        public static GameObject Hit(Vector2 screen)
        {
            Graphic best = null; int bestOrder = int.MinValue, bestDepth = -1;
            foreach (var g in Object.FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (g.GetComponentsInParent<CanvasGroup>().Any(c => !c.blocksRaycasts)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen)) continue;
                var canvas = g.canvas; int order = canvas == null ? 0 : canvas.Order, depth = Depth(g.transform);
                if (order > bestOrder || order == bestOrder && depth > bestDepth) { best = g; bestOrder = order; bestDepth = depth; }
            }
            return best?.gameObject;
        }
        // Draw order within a canvas: later siblings and children draw over earlier ones.
        static int Depth(Transform t)
        {
            var path = new List<int>(); for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            int d = 0; foreach (var i in path) d = d * 64 + Math.Min(i, 63); return d;
        }
        static T Handler<T>(GameObject go) where T : class
        {
            for (var t = go?.transform; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Component>()) if (c is T h && (c is not Behaviour b || b.isActiveAndEnabled)) return h;
            return null;
        }
        internal static void Process()
        {
            Vector2 pos = Input.mousePosition;
            var hit = Hit(pos);
            var data = new PointerEventData(current) { position = pos };
            if (hit != hover)
            {
                if (hover) Handler<IPointerExitHandler>(hover)?.OnPointerExit(data);
                hover = hit;
                if (hit) Handler<IPointerEnterHandler>(hit)?.OnPointerEnter(data);
            }
            if (Input.GetMouseButtonDown(0))
            {
                pressed = (Handler<IPointerClickHandler>(hit) as Component)?.gameObject;
                Handler<IPointerDownHandler>(hit)?.OnPointerDown(data);
            }
            if (Input.GetMouseButtonUp(0))
            {
                Handler<IPointerUpHandler>(hit)?.OnPointerUp(data);
                var target = (Handler<IPointerClickHandler>(hit) as Component)?.gameObject;
                if (pressed && target == pressed) { data.pointerPress = pressed; Handler<IPointerClickHandler>(pressed).OnPointerClick(data); }
                pressed = null;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
    public class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        protected bool hovered, pressedDown;
        public virtual bool IsInteractable() => interactable && !GetComponentsInParent<CanvasGroup>().Any(g => !g.interactable);
        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// In this stub, the pointer handlers only set the hovered and pressedDown flags. Unity's
        /// OnPointerDown responds only to the left button and selects the object when it is
        /// interactable. Unity's pointer handlers also update the selection-state transition.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData e) => pressedDown = true;
        public virtual void OnPointerUp(PointerEventData e) => pressedDown = false;
        public virtual void OnPointerEnter(PointerEventData e) => hovered = true;
        public virtual void OnPointerExit(PointerEventData e) => hovered = false;
        void Awake() { if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        internal override void ResetLife() { base.ResetLife(); onClick = onClick.Copy<ButtonClickedEvent>(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }
}
