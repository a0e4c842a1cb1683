// Stand-in for Unity's Camera: its settings, and screen-to-world (and back) through a plain orthographic mapping
// (the screen, or the target texture, spans 2 * orthographicSize units high around the camera).
// Render draws nothing (the target texture stays as it is), then calls onPostRender.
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

        /// <summary>World to screen pixels (origin bottom-left); z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(
                (local.x / (orthographicSize * aspect) + 1f) * 0.5f * PixelWidth,
                (local.y / orthographicSize + 1f) * 0.5f * PixelHeight,
                local.z);
        }

        public delegate void CameraCallback(Camera cam);

        /// <summary>Called after a camera renders: a caller sees the scene as the camera rendered it.</summary>
        public static CameraCallback onPostRender;

        public void Render() => onPostRender?.Invoke(this);
    }
}
