// Stand-in for Unity's frame services (Time, Debug, Screen, SystemInfo, immediate-mode GUI): plain, written
// from what the mod calls; not the real library. StandIn.Engine.Step advances Time and runs OnGUI.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time, s_deltaTime, s_fixedTime, s_unscaledTime, s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixed;

        /// <summary>Inside FixedUpdate this is the fixed step's time, as in Unity.</summary>
        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float fixedTime => s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => s_unscaledTime;
        public static int frameCount => s_frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => Out.Line("log", message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Out.Line("log", "[Warning] " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Out.Line("log", "[Error] " + (message?.ToString() ?? "Null"));
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>Null on a dedicated server (StandIn.Engine.Headless), a real device otherwise.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Engine.Headless ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum EventType { MouseDown, Repaint }

    public class Event
    {
        /// <summary>OnGUI runs once a frame, as the Repaint event.</summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>A plain estimate: half the font size per character, one line high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string text = content?.text ?? "";
            return new Vector2(text.Length * size * 0.55f, size * 1.3f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    /// <summary>Drawn text is recorded in StandIn.Engine.GuiText for this frame.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        private static void Record(string text)
        {
            List<string> list = Engine.GuiText;
            if (!string.IsNullOrEmpty(text) && !list.Contains(text)) list.Add(text);
        }
    }

    public enum KeyCode { None, Escape }

    public enum CursorLockMode { None, Locked }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11, Null, Vulkan }

    public enum ShadowCastingMode { Off, On }
}
