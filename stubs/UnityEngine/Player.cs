// Stand-in for the Unity player: the frame loop in Unity's order (player loop tree, Update,
// coroutines, cameras by depth, OnGUI, end of frame), the engine's static state, input, IMGUI
// (recorded per frame) and JsonUtility. Player is the host API the game stand-in drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Player
    {
        private static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static Camera RenderingCamera;
        private static RenderTexture display;
        private static double frameStart;
        public static List<string> GuiDraws { get; private set; } = new List<string>();
        internal static List<string> Recording;

        /// <summary>The display's back buffer.</summary>
        public static RenderTexture Display
        {
            get
            {
                if (!display || display.width != Screen.width || display.height != Screen.height)
                {
                    if (display) Object.Destroy(display);
                    display = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32) { name = "BackBuffer" };
                    display.Create();
                }
                return display;
            }
        }
        /// <summary>Keys held down during the next frame.</summary>
        public static void Press(params KeyCode[] keys) { foreach (var key in keys) pending.Add(key); }
        public static void SetFocus(bool focused) => Application.isFocused = focused;
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        public static void RunFrame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = Time.frameCount == 0 ? 0 : (float)(now - frameStart);
            frameStart = now;
            Time.frameCount++;
            // Time.time advances by the raw frame interval times timeScale, with no cap, unlike
            // Unity, which limits each step to Time.maximumDeltaTime, so a long stall moves time
            // further here than in Unity.
            Time.time += Time.unscaledDeltaTime * Time.timeScale;
            Held.Clear(); Held.UnionWith(pending); pending.Clear();
            LowLevel.PlayerLoop.Run(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
            foreach (var value in PendingDestroy.ToArray()) value.DestroyNow();
            PendingDestroy.Clear();
            foreach (var renderer in Object.FindObjectsOfType<Renderer>()) renderer.PreviousPosition = renderer.transform.position;
            // The vSyncCount wait assumes a 60 Hz display, so a count of 2 waits until 1/30 s
            // after the frame began, unlike Unity, which follows the monitor's actual refresh
            // rate.
            double interval = QualitySettings.vSyncCount > 0 ? QualitySettings.vSyncCount / 60.0 : Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : 0;
            double wait = frameStart + interval - Clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        private static IEnumerable<MonoBehaviour> Behaviours() => Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled);
        internal static void RunUpdate()
        {
            foreach (var behaviour in Behaviours().Where(b => !b.Started))
            {
                behaviour.Started = true;
                Messages.Send(behaviour, "Start");
            }
            foreach (var behaviour in Behaviours()) Messages.Send(behaviour, "Update");
            Resume(false);
        }
        internal static void RunLateUpdate() { foreach (var behaviour in Behaviours()) Messages.Send(behaviour, "LateUpdate"); }
        internal static void RenderFrame()
        {
            foreach (var camera in Camera.allCameras.OrderBy(c => c.depth)) camera.Render();
            Recording = new List<string>();
            Event.current = new Event { type = EventType.Layout };
            foreach (var behaviour in Behaviours()) Messages.Send(behaviour, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            foreach (var behaviour in Behaviours()) Messages.Send(behaviour, "OnGUI");
            GuiDraws = Recording;
            Recording = null;
            Resume(true);
        }
        private static void Resume(bool endOfFrame)
        {
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                foreach (var routine in behaviour.Routines.ToArray())
                    if (routine.AtEndOfFrame == endOfFrame) routine.Step();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// This reads the clock on each call, so it changes within a frame, unlike Unity, where
        /// unscaledTime keeps the value taken at the start of the frame.
        /// </summary>
        public static float unscaledTime => (float)Player.Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)Player.Clock.Elapsed.TotalSeconds;
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }

    public static class Application
    {
        public static string unityVersion => "2021.3 (stand-in)";
        public static string version => "1.3 (stand-in)";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; internal set; } = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public static class QualitySettings
    {
        /// <summary>
        /// This is fixed at Linear in this stub, unlike Unity, which reports the colour space set
        /// for the project.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; }
    }

    /// <summary>The game's D3D11 device on a GPU that is not NVIDIA's, with every format the mod asks for.</summary>
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName => "Stand-in GPU";
        public static string graphicsDeviceVersion => "Direct3D 11.0 [level 11.1] (stand-in)";
        public static string graphicsDeviceVendor => "Stand-in";
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsMemorySize => 8192;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static bool usesReversedZBuffer => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => Enum.IsDefined(typeof(RenderTextureFormat), format);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>A key held for a frame counts as both down and held in that frame.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Player.Held.Contains(key);
        /// <summary>
        /// If the key is pressed for two frames in a row, both frames report it down here, unlike
        /// Unity, which reports GetKeyDown only in the first frame of a press.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Player.Held.Contains(key);
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }
    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>Immediate-mode GUI: each draw of a Repaint pass is recorded for the host to print.</summary>
    public static class GUI
    {
        private static void Record(string kind, Rect r, string text)
        {
            if (Event.current?.type == EventType.Repaint) Player.Recording?.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0},{2:0},{3:0},{4:0}) {5}", kind, r.x, r.y, r.width, r.height, text));
        }
        public static void Box(Rect position, string text) => Record("Box", position, "\"" + text + "\"");
        public static void Label(Rect position, string text) => Record("Label", position, "\"" + text + "\"");
        /// <summary>
        /// This only records the draw and ignores scaleMode and alphaBlend, so nothing is drawn,
        /// unlike Unity, which draws the texture during Repaint.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("Texture", position, image ? image.name + " " + image.width + "x" + image.height : "none");
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Snapshot().OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    /// <summary>Writes an object's public (and [SerializeField]) fields as JSON, as Unity's serializer does; matrices as e00..e33.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object value, bool prettyPrint = false)
        {
            var text = new StringBuilder();
            Write(text, value, prettyPrint, 0);
            return text.ToString();
        }
        private static void Write(StringBuilder text, object value, bool pretty, int depth)
        {
            switch (value)
            {
                case null: text.Append("null"); return;
                case string s: text.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"'); return;
                case bool b: text.Append(b ? "true" : "false"); return;
                case float f: text.Append(float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: text.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case Enum e: text.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return;
                case IConvertible c: text.Append(c.ToString(CultureInfo.InvariantCulture)); return;
            }
            // Arrays and lists match no case and have no public fields, so they are written as {}
            // here, unlike Unity, which writes them as JSON arrays.
            IEnumerable<(string, object)> members = value is Matrix4x4 m
                ? Enumerable.Range(0, 16).Select(i => ("e" + i % 4 + i / 4, (object)m[i]))
                : value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField)))
                    .Select(f => (f.Name, f.GetValue(value)));
            string indent = pretty ? "\n" + new string(' ', 4 * (depth + 1)) : "";
            text.Append('{');
            bool first = true;
            foreach (var (name, member) in members)
            {
                if (!first) text.Append(',');
                first = false;
                text.Append(indent).Append('"').Append(name).Append("\":");
                if (pretty) text.Append(' ');
                Write(text, member, pretty, depth + 1);
            }
            if (pretty) text.Append('\n').Append(new string(' ', 4 * depth));
            text.Append('}');
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    /// <summary>The loop tree; Get and Set copy it, as Unity does, so edits apply only once set.</summary>
    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Update), (typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), Player.RunUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), (typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Player.RunLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), (typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Player.RenderFrame)),
            }
        };
        private static PlayerLoopSystem Phase(Type type, params (Type, PlayerLoopSystem.UpdateFunction)[] systems)
            => new PlayerLoopSystem { type = type, subSystemList = systems.Select(s => new PlayerLoopSystem { type = s.Item1, updateDelegate = s.Item2 }).ToArray() };
        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            system.subSystemList = system.subSystemList?.Select(Copy).ToArray();
            return system;
        }
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);
        internal static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            if (system.subSystemList != null) foreach (var child in system.subSystemList) Run(child);
        }
    }
}
