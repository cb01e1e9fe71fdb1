// Stand-in for the Unity engine, which is not on these machines: only the members that src/ calls,
// plus the engine's own player loop that runs the components. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum RuntimePlatform { OSXPlayer, tvOS }
    public enum FullScreenMode { FullScreenWindow }

    public class Object {
        public string name { get; set; }

        /// <summary>
        /// A copy of the asset, so changes to it never reach the original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.MemberwiseClone(); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed class GameObject : Object {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        public GameObject(string name) { this.name = name; }

        /// <summary>
        /// Unity runs Awake and OnEnable on the new component at once and refuses a second one
        /// where DisallowMultipleComponent is set; this stub does neither.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new() {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }
    }

    public class MonoBehaviour : Object {
        bool on = true;
        public GameObject gameObject { get; internal set; }

        // Turning false hands on OnDisable, as the engine does.
        public bool enabled {
            get { return on; }
            // Setting true sends no OnEnable here, unlike Unity.
            set {
                if (on == value) return;
                on = value;
                if (!value) PlayerLoop.Send(this, "OnDisable");
            }
        }

        public T GetComponent<T>() {
            foreach (var c in gameObject.components) if (c is T t) return t;
            return default(T);
        }
    }

    /// <summary>
    /// The engine's part: each frame, Start once and then Update on every enabled component in
    /// DefaultExecutionOrder order, then beginCameraRendering for each camera.
    /// </summary>
    public sealed class PlayerLoop {
        public readonly List<GameObject> Objects = new List<GameObject>();
        public readonly List<Camera> Cameras = new List<Camera>();
        readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

        MonoBehaviour[] Ordered() {
            return Objects.SelectMany(o => o.components)
                .OrderBy(c => c.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();
        }

        public void Frame(float dt) {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            foreach (var c in Ordered()) if (c.enabled && started.Add(c)) Send(c, "Start");
            foreach (var c in Ordered()) if (c.enabled) Send(c, "Update");
            foreach (var camera in Cameras) RenderPipelineManager.BeginCameraRendering(camera);
        }

        public void Focus(bool focused) {
            Application.isFocused = focused;
            foreach (var c in Ordered()) Send(c, "OnApplicationFocus", focused);
        }

        public void Pause(bool paused) {
            foreach (var c in Ordered()) Send(c, "OnApplicationPause", paused);
        }

        // Finds the private message method by name, as the engine does.
        internal static void Send(object target, string method, params object[] args) {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(target, args);
        }
    }

    public static class Application {
        /// <summary>
        /// In Unity, Application.platform and isFocused, like Screen.width and height, are
        /// read-only; here they can be set.
        /// </summary>
        public static RuntimePlatform platform { get; set; }
        public static bool isFocused { get; set; } = true;
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input {
        static readonly bool[] mouse = new bool[3];
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static Vector2 mousePosition { get; set; }
        public static bool GetMouseButton(int button) { return mouse[button]; }
        // The mouse's side: a button goes down or up.
        public static void SetMouseButton(int button, bool down) { mouse[button] = down; }
    }

    public static class Screen {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; }
    }

    public static class QualitySettings {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
    }

    public static class Mathf {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float v, float min, float max) { return Math.Clamp(v, min, max); }
        public static int Clamp(int v, int min, int max) { return Math.Clamp(v, min, max); }
        public static float InverseLerp(float a, float b, float v) { return a == b ? 0f : Clamp((v - a) / (b - a), 0f, 1f); }
        public static float Floor(float v) { return MathF.Floor(v); }
        public static float Sqrt(float v) { return MathF.Sqrt(v); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Sign(float v) { return v >= 0f ? 1f : -1f; }
        public static float Sin(float v) { return MathF.Sin(v); }
        public static float Cos(float v) { return MathF.Cos(v); }
        public static float Atan2(float y, float x) { return MathF.Atan2(y, x); }
        public static int RoundToInt(float v) { return (int)MathF.Round(v); }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude { get { return MathF.Sqrt(x * x + y * y); } }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public sealed class RenderTexture : Object { }

    // A camera that renders the whole screen unless it has a target texture.
    public sealed class Camera : Object {
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// These follow the screen even when a targetTexture is set, unlike Unity, where they
        /// follow the texture.
        /// </summary>
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
    }

    public sealed class Material : Object {
        readonly HashSet<string> keywords = new HashSet<string>();
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    /// <summary>
    /// The system keyboard: Open shows it; the user types on it with Type, which finishes it.
    /// </summary>
    public sealed class TouchScreenKeyboard {
        public enum Status { Visible, Done }
        static TouchScreenKeyboard shown;
        public string text { get; private set; }
        public Status status { get; private set; }

        public static TouchScreenKeyboard Open(string text) { return shown = new TouchScreenKeyboard { text = text }; }

        public static void Type(string text) {
            if (shown == null) return;
            shown.text = text;
            shown.status = Status.Done;
            shown = null;
        }
    }
}
