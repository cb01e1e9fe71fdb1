// Stand-in for Unity's render pipeline core and its Universal render pipeline, which are not on
// these machines: only the members that src/ calls. It renders nothing.
using System;

namespace UnityEngine.Rendering {
    public abstract class RenderPipelineAsset : Object { }

    public struct ScriptableRenderContext { }

    public static class GraphicsSettings {
        /// <summary>
        /// The project's own pipeline, used where the quality level names none.
        /// </summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline {
            get { return QualitySettings.renderPipeline ?? defaultRenderPipeline; }
        }
    }

    public static class RenderPipelineManager {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCameraRendering(Camera camera) {
            if (beginCameraRendering != null) beginCameraRendering(new ScriptableRenderContext(), camera);
        }
    }
}

namespace UnityEngine.Rendering.Universal {
    public enum UpscalingFilterSelection { Auto }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; }
        public UpscalingFilterSelection upscalingFilter { get; set; }
    }
}
