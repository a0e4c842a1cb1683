// Stand-in for CUCoreLib's mod option definition (CUCoreLib.Data): one option of a mod's options tab,
// a toggle or a slider, holding its value; Set parses a new value and runs the option's onChanged.
using System;
using System.Globalization;

namespace CUCoreLib.Data
{
    public sealed class ModOptionDefinition
    {
        private Action<object> onChanged;
        private Func<float, string> format;

        public string Key { get; private set; }
        public string Label { get; private set; }
        public string Description { get; private set; }
        public string Category { get; private set; }
        public Type ValueType { get; private set; }
        public object Value { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }

        /// <summary>The value as the options screen shows it (a slider through its format).</summary>
        public string DisplayValue => format != null ? format((float)Value) : Convert.ToString(Value, CultureInfo.InvariantCulture);

        public static ModOptionDefinition Bool(string key, string label, string description, string category,
            bool currentValue, Action<bool> onChanged)
        {
            return new ModOptionDefinition
            {
                Key = key, Label = label, Description = description, Category = category,
                ValueType = typeof(bool), Value = currentValue,
                onChanged = value => onChanged?.Invoke((bool)value)
            };
        }

        public static ModOptionDefinition Float(string key, string label, string description, string category,
            float currentValue, float min, float max, Action<float> onChanged, Func<float, string> format = null)
        {
            return new ModOptionDefinition
            {
                Key = key, Label = label, Description = description, Category = category,
                ValueType = typeof(float), Value = currentValue, Min = min, Max = max,
                onChanged = value => onChanged?.Invoke((float)value), format = format
            };
        }

        /// <summary>
        /// Sets the value from text ("true"/"false" for a toggle, a number for a slider, passed through
        /// as it is) and runs onChanged. False when the text does not parse.
        /// </summary>
        public bool Set(string text)
        {
            object value;
            if (ValueType == typeof(bool))
            {
                if (!bool.TryParse(text, out bool flag))
                    return false;
                value = flag;
            }
            else
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                    return false;
                value = number;
            }

            Value = value;
            onChanged?.Invoke(value);
            return true;
        }
    }
}
