// Stand-in for Unity's UI canvas types (Canvas, CanvasGroup, CanvasRenderer, RenderMode, RectTransformUtility in
// UnityEngine; CanvasScaler and GraphicRaycaster in UnityEngine.UI). Nothing is drawn. A screen-space overlay canvas
// places its root rectangle over the screen (world units = screen pixels, scaled by its CanvasScaler) when it
// wakes and whenever screen points are compared with rectangles.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : MonoBehaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        private void Awake()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            StandInPlaceOnScreen(transform);
        }

        /// <summary>
        /// Places the root overlay canvas above the given transform over the screen, as Unity keeps it:
        /// centred on the screen, sized to the screen divided by the scale factor.
        /// </summary>
        public static void StandInPlaceOnScreen(Transform t)
        {
            if (t == null || !(t.root is RectTransform root)) return;
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return;
            var scaler = root.GetComponent<CanvasScaler>();
            float scale = scaler != null ? scaler.scaleFactor : 1f;
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            root.localScale = new Vector3(scale, scale, 1f);
            root.localRotation = Quaternion.identity;
            root.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether the groups above a transform let it be interacted with (or be hit, for raycasts).</summary>
        internal static bool Allows(Transform t, bool raycasts)
        {
            for (; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!(raycasts ? group.blocksRaycasts : group.interactable)) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        public void SetAlpha(float alpha) { }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Canvas.StandInPlaceOnScreen(rect);
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        /// <summary>The bounds of child and the rectangles under it, in root's local space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child != null ? child.GetComponentsInChildren<RectTransform>(false) : new RectTransform[0];
            if (rects.Length == 0 || root == null) return new Bounds(Vector3.zero, Vector3.zero);
            Canvas.StandInPlaceOnScreen(root);
            var corners = new Vector3[4];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var rect in rects)
            {
                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var p = root.InverseTransformPoint(corner);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            var bounds = new Bounds(min, Vector3.zero);
            bounds.Encapsulate(max);
            return bounds;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        private float _scaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;

        public float matchWidthOrHeight { get; set; }

        /// <summary>With ScaleWithScreenSize, computed from the screen and the reference resolution.</summary>
        public float scaleFactor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return _scaleFactor;
                float w = Screen.width / referenceResolution.x;
                float h = Screen.height / referenceResolution.y;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                    case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                    default:
                        float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight);
                        return Mathf.Pow(2f, log);
                }
            }
            set => _scaleFactor = value;
        }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
