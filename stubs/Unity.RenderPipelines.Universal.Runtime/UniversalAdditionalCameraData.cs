// Stand-in for URP's per-camera settings (UnityEngine.Rendering.Universal.UniversalAdditionalCameraData),
// kept as set; nothing is rendered.
namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }

        /// <summary>
        /// Here this flag is independent of requiresColorOption, unlike URP, where setting
        /// requiresColorTexture sets that option to On or Off.
        /// </summary>
        public bool requiresColorTexture { get; set; }

        public bool requiresDepthTexture { get; set; }

        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }
}
