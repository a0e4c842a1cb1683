// Stand-in for Unity's Renderer, SpriteRenderer and Light: the values a renderer is given, kept
// for whoever reads them; nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _instanceMaterial;

        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingLayerID { get; set; }

        public Material sharedMaterial { get; set; }

        /// <summary>This renderer's own copy of its shared material, made on first use as in Unity.</summary>
        public Material material
        {
            get
            {
                if (_instanceMaterial == null || sharedMaterial != _instanceMaterial)
                {
                    _instanceMaterial = sharedMaterial != null ? new Material(sharedMaterial) : new Material((Shader)null);
                    sharedMaterial = _instanceMaterial;
                }
                return _instanceMaterial;
            }
            set
            {
                _instanceMaterial = value;
                sharedMaterial = value;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        private Sprite _sprite;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                _sprite = value;
                // A simple sprite's size follows the sprite, as in Unity.
                if (value != null && drawMode == SpriteDrawMode.Simple)
                {
                    Bounds b = value.bounds;
                    size = new Vector2(b.size.x, b.size.y);
                }
            }
        }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public Vector2 size { get; set; }
    }

    public class Light : Behaviour
    {
    }
}
