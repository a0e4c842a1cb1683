// Stand-in for Unity's ColorUtility: reads an HTML colour ("#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA"
// or a basic colour name).
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color> Named = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = new Color(1f, 0f, 0f, 1f),
            ["cyan"] = new Color(0f, 1f, 1f, 1f),
            ["blue"] = new Color(0f, 0f, 1f, 1f),
            ["darkblue"] = new Color(0f, 0f, 160f / 255f, 1f),
            ["lightblue"] = new Color(173f / 255f, 216f / 255f, 230f / 255f, 1f),
            ["purple"] = new Color(128f / 255f, 0f, 128f / 255f, 1f),
            ["yellow"] = new Color(1f, 1f, 0f, 1f),
            ["lime"] = new Color(0f, 1f, 0f, 1f),
            ["fuchsia"] = new Color(1f, 0f, 1f, 1f),
            ["white"] = new Color(1f, 1f, 1f, 1f),
            ["silver"] = new Color(192f / 255f, 192f / 255f, 192f / 255f, 1f),
            ["grey"] = new Color(128f / 255f, 128f / 255f, 128f / 255f, 1f),
            ["black"] = new Color(0f, 0f, 0f, 1f),
            ["orange"] = new Color(1f, 165f / 255f, 0f, 1f),
            ["brown"] = new Color(165f / 255f, 42f / 255f, 42f / 255f, 1f),
            ["maroon"] = new Color(128f / 255f, 0f, 0f, 1f),
            ["green"] = new Color(0f, 128f / 255f, 0f, 1f),
            ["olive"] = new Color(128f / 255f, 128f / 255f, 0f, 1f),
            ["navy"] = new Color(0f, 0f, 128f / 255f, 1f),
            ["teal"] = new Color(0f, 128f / 255f, 128f / 255f, 1f),
            ["aqua"] = new Color(0f, 1f, 1f, 1f),
            ["magenta"] = new Color(1f, 0f, 1f, 1f),
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return Named.TryGetValue(htmlString, out color);

            string hex = htmlString.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            switch (hex.Length)
            {
                case 3:
                    color = new Color(((v >> 8) & 0xF) / 15f, ((v >> 4) & 0xF) / 15f, (v & 0xF) / 15f, 1f);
                    return true;
                case 4:
                    color = new Color(((v >> 12) & 0xF) / 15f, ((v >> 8) & 0xF) / 15f, ((v >> 4) & 0xF) / 15f, (v & 0xF) / 15f);
                    return true;
                case 6:
                    color = new Color(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, 1f);
                    return true;
                case 8:
                    color = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
                    return true;
                default:
                    return false;
            }
        }
    }
}
