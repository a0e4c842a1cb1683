// Stand-in for Unity's UnityEngine.EventSystems: the EventSystem, event data, handler interfaces and EventTrigger.
// No pointer is raycast here: the start delivers a click, hover or scroll to a chosen UI object through the
// StandIn* calls, which send the events Unity would send to that object and the objects above it.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }

    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }

        /// <summary>Screen position of the pointer.</summary>
        public Vector2 position { get; set; }

        public Vector2 scrollDelta { get; set; }

        /// <summary>The camera of the pressed object's canvas: none for a screen-space overlay canvas.</summary>
        public Camera pressEventCamera { get; set; }
    }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected,
        Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler, IScrollHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> _triggers;
        private int _triggersOwner;

        public List<Entry> triggers
        {
            get => PerInstance.Own(this, ref _triggers, ref _triggersOwner);
            set
            {
                _triggers = value;
                _triggersOwner = GetInstanceID();
            }
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers.ToArray())
                if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnScroll(PointerEventData eventData) => Execute(EventTriggerType.Scroll, eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> Active = new();
        private static readonly List<GameObject> Hovered = new();

        public static EventSystem current => Active.Count > 0 ? Active[0] : null;

        private void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
        }

        private void OnDisable() => Active.Remove(this);

        private void OnDestroy() => Active.Remove(this);

        // ── Stand-in input (called by the start) ─────────────────────────────

        /// <summary>
        /// Whether a pointer could reach the object: an enabled EventSystem exists, the object is active, it or an
        /// active object under it has an enabled Graphic that is a raycast target, its canvas has an enabled
        /// GraphicRaycaster, and no CanvasGroup above it stops raycasts.
        /// </summary>
        public static bool StandInCanReach(GameObject target)
        {
            if (current == null || target == null || !target.activeInHierarchy) return false;
            bool graphic = false;
            foreach (var g in target.GetComponentsInChildren<Graphic>(false))
                if (g.enabled && g.raycastTarget) graphic = true;
            if (!graphic) return false;
            var raycaster = target.GetComponentInParent<GraphicRaycaster>();
            return raycaster != null && raycaster.enabled && CanvasGroup.Allows(target.transform, true);
        }

        /// <summary>The screen point at the centre of the object's rectangle.</summary>
        public static Vector2 StandInScreenPoint(GameObject target)
        {
            if (!(target?.transform is RectTransform rect)) return Vector2.zero;
            Canvas.StandInPlaceOnScreen(rect);
            return rect.TransformPoint(rect.rect.center);
        }

        /// <summary>
        /// Clicks the object with a button at its centre: pointer down, up and click go to the nearest handler of
        /// each at or above the object. Returns false (and sends nothing) when the pointer cannot reach it.
        /// </summary>
        public static bool StandInClick(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            StandInClick(target, button, StandInScreenPoint(target));

        public static bool StandInClick(GameObject target, PointerEventData.InputButton button, Vector2 screenPosition)
        {
            if (!StandInCanReach(target)) return false;
            var data = new PointerEventData(current) { button = button, position = screenPosition };
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
            return true;
        }

        /// <summary>
        /// Moves the pointer onto the object (null: off every object): objects left get pointer exit, objects
        /// entered (the object and those above it) get pointer enter.
        /// </summary>
        public static bool StandInHover(GameObject target)
        {
            if (target != null && !StandInCanReach(target)) return false;
            var chain = new List<GameObject>();
            for (var t = target?.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            var data = new PointerEventData(current) { position = target != null ? StandInScreenPoint(target) : Vector2.zero };
            foreach (var old in Hovered.ToArray())
                if (old != null && !chain.Contains(old)) SendTo<IPointerExitHandler>(old, h => h.OnPointerExit(data));
            foreach (var go in chain)
                if (!Hovered.Contains(go)) SendTo<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            Hovered.Clear();
            Hovered.AddRange(chain);
            return true;
        }

        /// <summary>Turns the scroll wheel over the object (negative scrolls down); the nearest scroll handler gets it.</summary>
        public static bool StandInScroll(GameObject target, float delta)
        {
            if (!StandInCanReach(target)) return false;
            var data = new PointerEventData(current) { position = StandInScreenPoint(target), scrollDelta = new Vector2(0f, delta) };
            Send<IScrollHandler>(target, h => h.OnScroll(data));
            return true;
        }

        /// <summary>
        /// Drags the slider at or above the object to a value: pointer down, the value (clamped; onValueChanged
        /// fires when it changed), pointer up. Returns false when the pointer cannot reach it or it is not interactable.
        /// </summary>
        public static bool StandInSlide(GameObject target, float value)
        {
            var slider = target != null ? target.GetComponentInParent<Slider>() : null;
            if (!StandInCanReach(target) || slider == null || !slider.IsInteractable()) return false;
            var data = new PointerEventData(current) { position = StandInScreenPoint(target) };
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            slider.value = value;
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
            return true;
        }

        /// <summary>Sends to the handlers on the nearest object, at or above the target, that has one.</summary>
        private static void Send<T>(GameObject target, System.Action<T> send) where T : IEventSystemHandler
        {
            for (var t = target.transform; t != null; t = t.parent)
                if (SendTo(t.gameObject, send)) return;
        }

        private static bool SendTo<T>(GameObject go, System.Action<T> send) where T : IEventSystemHandler
        {
            bool any = false;
            foreach (var handler in go.GetComponents<T>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                send(handler);
            }
            return any;
        }
    }
}
