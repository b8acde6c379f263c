// Stand-in for Unity's player loop, Time, Screen, legacy Input (and the event enums EventType, EventModifiers), Application,
// Debug, SystemInfo, GUIUtility and ScreenCapture. HostLoop is the host's side (no Unity counterpart): it sets the input state and steps frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class HostLoop
    {
        internal static readonly HashSet<KeyCode> Held = new(), Down = new();
        internal static Vector2 MousePosition, ScrollDelta;

        // Keys and mouse buttons (KeyCode.Mouse0 + n) held from now on; "down" for the coming frame.
        public static void KeyDown(KeyCode k) { if (Held.Add(k)) Down.Add(k); }
        public static void KeyUp(KeyCode k) => Held.Remove(k);
        public static void MouseDown(int button) => KeyDown(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => KeyUp(KeyCode.Mouse0 + button);
        // Screen pixels, origin bottom left (Unity's screen space).
        public static void MouseMove(float x, float y) => MousePosition = new Vector2(x, y);
        public static void Scroll(float x, float y) => ScrollDelta += new Vector2(x, y);

        // One frame: time advances, Update on every active MonoBehaviour, coroutines, LateUpdate, end-of-frame
        // coroutines, then pending Destroys and the per-frame input are cleared.
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            List<MonoBehaviour> live;
            lock (Object.Live) live = Object.Live.OfType<MonoBehaviour>().ToList();
            Each(live, b => { if (b.enabled) b.Call("Update"); });
            Each(live, b => Routines(b, false));
            Each(live, b => { if (b.enabled) b.Call("LateUpdate"); });
            Each(live, b => Routines(b, true));
            Object.FlushDestroyed();
            Down.Clear(); ScrollDelta = default;
        }

        static void Each(List<MonoBehaviour> all, Action<MonoBehaviour> act)
        {
            foreach (var b in all)
            {
                if (b.Dead || b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                try { act(b); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
            }
        }

        static void Routines(MonoBehaviour b, bool endOfFrame)
        {
            foreach (var c in b.Routines.ToArray())
            {
                try { c.Step(endOfFrame); }
                catch (Exception e) { c.Done = true; Debug.LogException(e); }
            }
            b.Routines.RemoveAll(c => c.Done);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => HostLoop.Down.Contains(key);
        public static bool GetMouseButton(int button) => HostLoop.Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => HostLoop.MousePosition;
        public static Vector2 mouseScrollDelta => HostLoop.ScrollDelta;
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public sealed class LogCallback : Il2CppSystem.MulticastDelegate
        {
            public void Invoke(string condition, string stackTrace, LogType type) => Call(condition, stackTrace, type);
            public static LogCallback operator +(LogCallback a, LogCallback b) => (LogCallback)Combine(a, b);
            public static LogCallback operator -(LogCallback a, LogCallback b) => (LogCallback)Remove(a, b);
        }

        public static LogCallback logMessageReceived { get; set; }

        // Nothing is opened here: the request is written to the console.
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);

        internal static void Log(string text, string stack, LogType type)
        {
            Console.WriteLine($"[Unity {type}] {text}");
            logMessageReceived?.Invoke(text, stack, type);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Application.Log($"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "", LogType.Exception);
    }

    public static class SystemInfo
    {
        // No graphics device: Unity reports Null when run without one (-nographics), and its UV origin is then bottom left.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop => false;
    }

    public static class GUIUtility
    {
        // The clipboard; the host may fill it.
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Nothing is drawn, so the screen is opaque black at Screen's size.
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.Fill(Color.black);
            return t;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture rt) => rt.Fill(Color.black);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
