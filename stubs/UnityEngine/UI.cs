// Stand-in for uGUI (UnityEngine.UI), UnityEngine.Events and UnityEngine.EventSystems: RectTransform layout
// from anchors and offsets, Graphic/Text/Image, Selectable/Button with real pointer handlers (patchable), UnityEvents
// with runtime and persistent listeners, and an EventSystem that the host runner's clicks go through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        /// <summary>As in Unity, moving the anchored position moves the transform's local x and y by the same amount.</summary>
        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set { Vector2 d = value - _anchoredPosition; _anchoredPosition = value; Vector3 lp = localPosition; SetLocalPositionRaw(new Vector3(lp.x + d.x, lp.y + d.y, lp.z)); }
        }
        /// <summary>Moving the transform (position/localPosition) moves the anchored position by the same amount.</summary>
        internal void MoveAnchored(Vector3 delta) => _anchoredPosition += new Vector2(delta.x, delta.y);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect { get { Rect s = ScreenRectBottomUp(); return new Rect(-pivot.x * s.width, -pivot.y * s.height, s.width, s.height); } }

        /// <summary>The rect on screen, y measured up from the bottom (Unity's screen space).</summary>
        internal Rect ScreenRectBottomUp()
        {
            Rect p = parent is RectTransform pr ? pr.ScreenRectBottomUp() : new Rect(0, 0, Screen.width, Screen.height);
            if (parent is not RectTransform && GetComponent<Canvas>() != null) return p;
            float x0 = p.x + p.width * anchorMin.x + offsetMin.x, x1 = p.x + p.width * anchorMax.x + offsetMax.x;
            float y0 = p.y + p.height * anchorMin.y + offsetMin.y, y1 = p.y + p.height * anchorMax.y + offsetMax.y;
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
        /// <summary>The rect in GUI space (y down from the top), as the runner prints and clicks.</summary>
        public Rect ScreenRect() { Rect r = ScreenRectBottomUp(); return new Rect(r.x, Screen.height - r.yMax, r.width, r.height); }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta; if (axis == Axis.Horizontal) s.x = size; else s.y = size; sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRectBottomUp();
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public enum Axis { Horizontal, Vertical }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public partial class Sprite : Object { }
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public partial class Material : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract partial class UnityEventBase : ICloneOnInstantiate
    {
        internal readonly List<(Object target, string method, UnityEventCallState state)> Persistent = new();
        /// <summary>Stand-in only: the game's scene setup wires a serialized (persistent) call, as the editor would.</summary>
        public void AddPersistentListener(Object target, string method) => Persistent.Add((target, method, UnityEventCallState.RuntimeOnly));
        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method, state) in Persistent.ToList())
            {
                if (state == UnityEventCallState.Off || target == null) continue;
                MethodInfo m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == (args?.Length ?? 0))
                    ?? target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                m?.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
        }
        public object CloneForInstantiate()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.Persistent.AddRange(Persistent);
            return copy;
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke()
        {
            InvokePersistent(null);
            foreach (UnityAction a in _calls.ToList()) a();
        }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> a in _calls.ToList()) a(arg0);
        }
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
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
    }

    /// <summary>
    /// Ignores the eventSystem argument and never sets used, since there is no Use(). So used
    /// always stays false, while Unity stores the event system and sets used through Use().
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerEnter { get; set; }
    }

    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        /// <summary>
        /// When nothing is set, looks an EventSystem up with FindObjectOfType and caches it.
        /// Unity's current is the event system that registered itself on enable, with no search.
        /// </summary>
        public static EventSystem current { get => _current != null ? _current : (_current = FindObjectOfType<EventSystem>()); set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object. Unlike Unity, no Deselect is sent to the old selection and no
        /// Select to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public static class ExecuteEvents
    {
        /// <summary>Calls the handler on the first object up from target that has one; returns that object.</summary>
        public static GameObject Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            // Climbing the parents matches Unity's ExecuteEvents.ExecuteHierarchy. Unity's Execute
            // calls handlers on the target alone.
            for (Transform t = target?.transform; t != null; t = t.parent)
            {
                T[] handlers = t.gameObject.GetComponents<T>().Where(h => h is Behaviour b ? b.isActiveAndEnabled : true).ToArray();
                if (handlers.Length == 0) continue;
                foreach (T h in handlers) call(h);
                return t.gameObject;
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Empty here, so nothing is rebuilt. Unity marks the graphic's vertices for rebuild at the
        /// next canvas update.
        /// </summary>
        public virtual void SetVerticesDirty() { }
    }
    public partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic, ITextSource
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        string ITextSource.DisplayText => text;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Only the interactable flag counts here. Unity also returns false when a parent
        /// CanvasGroup has interactable off.
        /// </summary>
        public bool IsInteractable() => interactable;
        public virtual void Select() { EventSystem.current?.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// Any mouse button selects here, whatever the navigation mode. Unity reacts only to the
        /// left button and does not select when the navigation mode is None.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsActive() && IsInteractable()) Select(); }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }
}
