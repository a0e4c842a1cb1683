// Stand-in for URP's 2D light (UnityEngine.Rendering.Universal.Light2D): the light's settings,
// kept as set; nothing is lit.
namespace UnityEngine.Rendering.Universal
{
    public class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }

        public LightType lightType { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float pointLightInnerRadius { get; set; }

        public float pointLightOuterRadius { get; set; } = 1f;

        public float pointLightInnerAngle { get; set; } = 360f;

        public float pointLightOuterAngle { get; set; } = 360f;

        public float falloffIntensity { get; set; } = 0.5f;

        public float shapeLightFalloffSize { get; set; } = 0.5f;

        /// <summary>The freeform shape's corners, in the light's local space.</summary>
        public Vector3[] shapePath { get; private set; }

        public void SetShapePath(Vector3[] path) => shapePath = path;
    }
}
