/*
 * Sets up a scaled scene render for the arena camera. Configure reads optional launch-argument
 * overrides, clones the current URP asset into a runtime copy assigned to QualitySettings, and
 * hooks camera rendering. Before each camera renders, BeginCamera sets the copy's render scale: 1
 * for other cameras and texture targets, and the arena's own value otherwise. Scale and MSAA are
 * recomputed only when the arena's pixel size changes. All state is static and shared across
 * calls, and Log and Mode report the active policy.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2 {
    // macOS scene-render policy: on a runtime copy of the URP asset, the
    // arena camera's scene is scaled down to a pixel budget and large
    // outputs get a fixed MSAA sample count.
    public static class MM2RenderMac {
        // Default budget is one 4K frame of scene pixels; outputs above it
        // are scaled down and use LargeOutputSamples.
        public const long SceneBudgetPixels = 3840L * 2160L;  // 8,294,400
        public const int LargeOutputSamples = 4;
        public const float MinScale = 0.25f;
        /// <summary>
        /// -1 means no fixed scale; lastScale and lastSamples start at -1 so that the first
        /// computed output is always logged.
        /// </summary>
        static float fixedScale = -1, lastScale = -1;
        static long budget = SceneBudgetPixels;
        static int samples = LargeOutputSamples, lastSamples = -1;

        public static bool Reference {
            get { return MM2LaunchArgs.Has("--mm2-render-reference"); }
        }
        public static bool ReferenceBackground {
            get { return Reference || MM2LaunchArgs.Has("--mm2-render-reference-background"); }
        }
        // Largest whole percent within the budget, clamped to MinScale..1,
        // never upscaling; a budget of 0 or less means unbounded.
        public static float ScaleFor(int width, int height, long budget) {
            // Zero or negative sizes count as 1. Example: 5120x2880 is 14,745,600 px against the
            // default budget; the square root of 0.5625 is 0.75, so the scene renders at 0.75,
            // which is 3840x2160.
            long px = (long)Mathf.Max(1, width) * Mathf.Max(1, height);
            if (budget <= 0 || px <= budget) return 1f;
            return Mathf.Clamp(Mathf.Floor(Mathf.Sqrt(budget / (float)px) * 100f) / 100f, MinScale, 1f);
        }
        /// <summary>
        /// -1 forces the first arena render to compute a scale.
        /// </summary>
        static int lastW = -1, lastH = -1;
        static UniversalRenderPipelineAsset source, runtime;
        static Camera arena;
        public static float CurrentScale { get; private set; } = 1f;
        public static int CurrentSamples { get; private set; }

        static string Arg(string key) {
            string[] a = MM2LaunchArgs.All;
            // Returns the argument that follows the key, or null when the key is absent or is the
            // last argument.
            int i = System.Array.IndexOf(a, key);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        public static void ConfigureBackground(Material material) {
            if (material == null) return;
            if (ReferenceBackground) material.EnableKeyword("MM2_BACKGROUND_REFERENCE");
            else material.DisableKeyword("MM2_BACKGROUND_REFERENCE");
        }

        public static void Configure(Camera sceneCamera) {
            arena = sceneCamera;
            // Later calls only retarget the arena camera and force a recompute on its next render;
            // the runtime copy and the render callback are created once.
            if (runtime != null) {
                lastW = lastH = -1;
                return;
            }
            // Reference mode leaves the pipeline untouched and never hooks rendering.
            if (Reference) { Log("reference73", sceneCamera); return; }
            source = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (source == null) { Debug.LogWarning("MM2_RENDER_MAC no URP asset; unchanged"); return; }
            string scale = Arg("--mm2-render-scale"), budget = Arg("--mm2-render-budget"), msaa = Arg("--mm2-render-msaa");
            float s;
            if (scale != null && float.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                fixedScale = Mathf.Clamp(s, MinScale, 1f);
            long b;
            // An unparseable budget keeps the previous value; 0 or less makes ScaleFor return 1.
            if (budget != null && long.TryParse(budget, out b)) MM2RenderMac.budget = b;
            int m;
            // Only 1, 2 or 4 samples are accepted; any other value keeps 4.
            if (msaa != null && int.TryParse(msaa, out m) && (m == 1 || m == 2 || m == 4)) samples = m;
            // A runtime instance, so the project's pipeline asset itself is
            // never modified.
            runtime = Object.Instantiate(source);
            runtime.name = "MM2 Mac runtime pipeline";
            QualitySettings.renderPipeline = runtime;
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            Log("policy", sceneCamera);
        }

        static void BeginCamera(ScriptableRenderContext context, Camera camera) {
            if (runtime == null) return;
            // Other cameras and cameras rendering to textures stay at full scale.
            if (camera != arena || camera.targetTexture != null) {
                // The runtime asset is shared by all cameras, so it is reset to 1 here and set
                // again for the arena.
                if (runtime.renderScale != 1f) runtime.renderScale = 1f;
                return;
            }
            int w = camera.pixelWidth, h = camera.pixelHeight;
            if (w != lastW || h != lastH) {
                lastW = w; lastH = h;
                float scale = fixedScale > 0f ? fixedScale : ScaleFor(w, h, budget);
                // Downscaled or fixed-scale output uses the configured sample count; full-scale
                // budget output keeps the project asset's own MSAA.
                int msaa = scale < 1f || fixedScale > 0f ? samples : source.msaaSampleCount;
                CurrentScale = scale;
                CurrentSamples = msaa;
                if (runtime.msaaSampleCount != msaa) runtime.msaaSampleCount = msaa;
                if (scale != lastScale || msaa != lastSamples) {
                    lastScale = scale; lastSamples = msaa;
                    Log("output", camera);
                }
            }
            // Applied on every arena render, not only on resize, because other cameras reset the
            // shared scale to 1 in between.
            if (runtime.renderScale != CurrentScale) runtime.renderScale = CurrentScale;
        }

        static void Log(string why, Camera camera) {
            int w = camera != null ? camera.pixelWidth : Screen.width;
            int h = camera != null ? camera.pixelHeight : Screen.height;
            var active = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            Debug.Log("MM2_RENDER_MAC " + why + " mode=" + Mode + " output=" + w + "x" + h
                + " screen=" + Screen.width + "x" + Screen.height
                + " fullscreen=" + Screen.fullScreenMode
                + " sceneScale=" + CurrentScale.ToString("0.00")
                + " scene=" + Mathf.RoundToInt(w * CurrentScale) + "x" + Mathf.RoundToInt(h * CurrentScale)
                + " msaa=" + (active != null ? active.msaaSampleCount : -1)
                + " hdr=" + (active != null && active.supportsHDR)
                + " upscaling=" + (active != null ? active.upscalingFilter.ToString() : "?"));
        }

        public static string Mode {
            get {
                return Reference
                    ? "reference73"
                    : "background=" + (ReferenceBackground ? "reference73" : "optimized74")
                        + ";scale=" + (fixedScale > 0f ? "fixed" + fixedScale.ToString("0.00") : "budget" + budget)
                        + ";largeMsaa=" + samples;
            }
        }
    }
}
