// Stand-in for TextMeshPro's text components (TMPro): TMP_Text, TextMeshProUGUI and TextMeshPro keep their text and style,
// and lay the text out plainly for measuring and hit-testing: rich-text tags are left out, every character is
// half the font size wide, lines are 1.2 font sizes tall, starting at the top-left corner of the rectangle.
// Nothing is drawn.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        /// <summary>The font given to new text; none is loaded in the stand-in.</summary>
        public static TMP_FontAsset defaultFontAsset { get; internal set; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        /// <summary>Corners of the character's box in the text's local space.</summary>
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.2f;
        private static readonly Regex Tag = new("<[^<>]+>");

        /// <summary>The text without its rich-text tags (for the start's screen verbs).</summary>
        public static string StandInStripTags(string text) => Tag.Replace(text, "");

        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;

        public TMP_FontAsset font { get; set; }

        public virtual Material fontMaterial { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public float lineSpacing { get; set; }

        public float characterSpacing { get; set; }

        public bool richText { get; set; } = true;

        private string Shown(string source) => richText ? Tag.Replace(source ?? "", "") : source ?? "";

        /// <summary>The characters of the current text as laid out (tags left out).</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                var shown = Shown(_text);
                var rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                float width = fontSize * CharacterWidth;
                float height = fontSize * LineHeight;
                var characters = new List<TMP_CharacterInfo>();
                int line = 0, column = 0;
                for (int i = 0; i < shown.Length; i++)
                {
                    char c = shown[i];
                    float x = rect.xMin + column * width;
                    float top = rect.yMax - line * height;
                    characters.Add(new TMP_CharacterInfo
                    {
                        character = c,
                        index = characters.Count,
                        isVisible = !char.IsWhiteSpace(c),
                        bottomLeft = new Vector3(x, top - height, 0f),
                        topRight = new Vector3(x + width, top, 0f)
                    });
                    if (c == '\n') { line++; column = 0; }
                    else column++;
                }
                return new TMP_TextInfo { characterCount = characters.Count, characterInfo = characters.ToArray() };
            }
        }

        /// <summary>Width of the longest line and height of all lines of the given text.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            var lines = Shown(text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * CharacterWidth, lines.Length * fontSize * LineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Text in the world (not on a canvas).</summary>
    public class TextMeshPro : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the character whose box is nearest the screen point, or -1 when there is none.</summary>
        public static int FindNearestCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            if (text == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out var local))
                return -1;
            var info = text.textInfo;
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (visibleOnly && !c.isVisible) continue;
                float dx = Mathf.Max(c.bottomLeft.x - local.x, 0f, local.x - c.topRight.x);
                float dy = Mathf.Max(c.bottomLeft.y - local.y, 0f, local.y - c.topRight.y);
                float distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
