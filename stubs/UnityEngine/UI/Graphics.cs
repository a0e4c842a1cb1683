// Stand-in for Unity's UI graphics (UnityEngine.UI): Graphic, MaskableGraphic, Image, RawImage and Text. They keep
// what is set on them (colour, sprite, texture, text); nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

    }

    public class Text : MaskableGraphic
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public int fontSize { get; set; } = 14;

        /// <summary>The width of the longest line without rich-text tags, each character half the font size wide.</summary>
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                var plain = System.Text.RegularExpressions.Regex.Replace(_text, "<[^<>]+>", "");
                foreach (var line in plain.Split('\n')) longest = Mathf.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }
    }
}
