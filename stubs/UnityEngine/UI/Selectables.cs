// Stand-in for Unity's UI controls (UnityEngine.UI): Selectable, Button, Slider, InputField and ScrollRect, with
// VerticalLayoutGroup and ContentSizeFitter stacking a scroll list's rows. Values are kept and clamped as in Unity
// and the events fire when they change; pointer events arrive through EventSystem's stand-in calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class PerInstance
    {
        /// <summary>
        /// Instantiate copies a component's fields as they are; Unity's copy carries no listeners added from code,
        /// so a copy gets its own fresh event (or list) the first time it asks for it.
        /// </summary>
        internal static T Own<T>(Object owner, ref T value, ref int ownerId) where T : new()
        {
            if (ownerId != owner.GetInstanceID())
            {
                value = new T();
                ownerId = owner.GetInstanceID();
            }
            return value;
        }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>Interactable, and not made non-interactable by a CanvasGroup above it.</summary>
        public virtual bool IsInteractable() => interactable && CanvasGroup.Allows(transform, false);
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent _onClick;
        private int _onClickOwner;

        public ButtonClickedEvent onClick => PerInstance.Own(this, ref _onClick, ref _onClickOwner);

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private SliderEvent _onValueChanged;
        private int _onValueChangedOwner;
        private float _value;
        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;

        public SliderEvent onValueChanged => PerInstance.Own(this, ref _onValueChanged, ref _onValueChangedOwner);

        public RectTransform handleRect { get; set; }

        public float minValue
        {
            get => _minValue;
            set { if (_minValue != value) { _minValue = value; Set(_value, true); } }
        }

        public float maxValue
        {
            get => _maxValue;
            set { if (_maxValue != value) { _maxValue = value; Set(_value, true); } }
        }

        public bool wholeNumbers
        {
            get => _wholeNumbers;
            set { if (_wholeNumbers != value) { _wholeNumbers = value; Set(_value, true); } }
        }

        /// <summary>Setting it clamps to the range (and rounds with wholeNumbers) and fires onValueChanged on a change.</summary>
        public virtual float value
        {
            get => _wholeNumbers ? Mathf.Round(_value) : _value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) clamped = Mathf.Round(clamped);
            if (_value == clamped) return;
            _value = clamped;
            if (sendCallback) onValueChanged.Invoke(clamped);
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private OnChangeEvent _onValueChanged;
        private int _onValueChangedOwner;
        private string _text = "";

        public OnChangeEvent onValueChanged => PerInstance.Own(this, ref _onValueChanged, ref _onValueChangedOwner);

        public Graphic placeholder { get; set; }

        public Text textComponent { get; set; }

        /// <summary>Setting it shows the text and fires onValueChanged when it changed.</summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Scrolls its content vertically inside the viewport: the content's top sits at the viewport's top, moved up by
    /// the scrolled distance. onValueChanged fires in LateUpdate when the content moved, as in Unity.
    /// </summary>
    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private ScrollRectEvent _onValueChanged;
        private int _onValueChangedOwner;
        private float _scrolled;
        private Vector2? _reported;

        public ScrollRectEvent onValueChanged => PerInstance.Own(this, ref _onValueChanged, ref _onValueChangedOwner);

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        private float Hidden
        {
            get
            {
                if (content == null || View == null) return 0f;
                Canvas.StandInPlaceOnScreen(transform);
                VerticalLayoutGroup.StandInArrange(content);
                return Mathf.Max(0f, content.rect.height - View.rect.height);
            }
        }

        /// <summary>1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = Hidden;
                return hidden > 0f ? 1f - Mathf.Clamp(_scrolled, 0f, hidden) / hidden : 1f;
            }
            set
            {
                _scrolled = (1f - Mathf.Clamp01(value)) * Hidden;
                PlaceContent();
            }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || !vertical) return;
            _scrolled = Mathf.Clamp(_scrolled - data.scrollDelta.y * scrollSensitivity, 0f, Hidden);
            PlaceContent();
        }

        private void PlaceContent()
        {
            float hidden = Hidden;
            if (content == null || content.parent == null) return;
            _scrolled = Mathf.Clamp(_scrolled, 0f, hidden);
            var view = View;
            var viewTop = content.parent.InverseTransformPoint(view.TransformPoint(new Vector3(0f, view.rect.yMax, 0f))).y;
            var height = content.rect.height;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, viewTop + _scrolled - (1f - content.pivot.y) * height);
        }

        private void LateUpdate()
        {
            PlaceContent();
            if (content == null) return;
            var moved = content.anchoredPosition;
            if (_reported.HasValue && _reported.Value != moved) onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
            _reported = moved;
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    /// <summary>
    /// Stacks the active children from the top down, spacing apart; with a ContentSizeFitter (vertical fit) on the
    /// same object, the container's height becomes the stack's height.
    /// </summary>
    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }

        private void LateUpdate() => Arrange();

        internal static void StandInArrange(RectTransform container)
        {
            var group = container.GetComponent<VerticalLayoutGroup>();
            if (group != null && group.enabled) group.Arrange();
        }

        private void Arrange()
        {
            if (!(transform is RectTransform self)) return;
            var rows = new System.Collections.Generic.List<RectTransform>();
            foreach (Transform child in self)
                if (child is RectTransform r && child.gameObject.activeSelf) rows.Add(r);

            var fitter = GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
            {
                float total = 0f;
                foreach (var r in rows) total += r.rect.height;
                total += spacing * Mathf.Max(0, rows.Count - 1);
                self.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total);
            }

            float y = self.rect.yMax;
            foreach (var r in rows)
            {
                float h = r.rect.height;
                r.anchoredPosition = new Vector2(r.anchoredPosition.x, y - (1f - r.pivot.y) * h);
                y -= h + spacing;
            }
        }
    }
}
