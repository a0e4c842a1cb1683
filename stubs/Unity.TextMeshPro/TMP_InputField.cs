// Stand-in for TextMeshPro's TMP_InputField: it keeps its text, shows it in its text component and fires
// onValueChanged when the text changes (the start types by setting text).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private OnChangeEvent _onValueChanged;
        private int _onValueChangedOwner;
        private string _text = "";

        /// <summary>A copy made by Instantiate gets its own event, without the listeners added from code.</summary>
        public OnChangeEvent onValueChanged
        {
            get
            {
                if (_onValueChangedOwner != GetInstanceID())
                {
                    _onValueChanged = new OnChangeEvent();
                    _onValueChangedOwner = GetInstanceID();
                }
                return _onValueChanged;
            }
        }

        public Graphic placeholder { get; set; }

        public TMP_Text textComponent { get; set; }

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
}
