// Stand-in for Unity's Camera: its settings, and screen-to-world through a plain orthographic mapping
// (the screen, or the target texture, spans 2 * orthographicSize units high around the camera).
// Render draws nothing: the target texture stays as it is.
using System.Linq;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        private float? _aspect;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        /// <summary>Width over height: the target's (or the screen's) unless set.</summary>
        public float aspect
        {
            get => _aspect ?? PixelWidth / (float)PixelHeight;
            set => _aspect = value;
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public int cullingMask { get; set; } = -1;

        public CameraType cameraType { get; set; } = CameraType.Game;

        public RenderTexture targetTexture { get; set; }

        private int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        private int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Screen pixels (origin bottom-left) to world; z is the distance in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographicSize;
            float halfWidth = halfHeight * aspect;
            Vector3 local = new Vector3(
                (position.x / PixelWidth * 2f - 1f) * halfWidth,
                (position.y / PixelHeight * 2f - 1f) * halfHeight,
                position.z);
            return transform.position + transform.rotation * local;
        }

        public void Render() { }
    }
}
