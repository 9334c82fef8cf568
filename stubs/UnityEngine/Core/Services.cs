// Stand-in for UnityEngine's static services: Time (a virtual clock advanced by Engine.RunFrame),
// Debug (one line per message on standard output), PlayerPrefs (in memory), Application, Screen,
// Cursor, QualitySettings and SystemInfo (keep the values set on them), and UnityEngine.Profiling.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    /// <summary>Virtual time: every Engine.RunFrame advances it by Engine.frameTime (times timeScale).</summary>
    public static class Time
    {
        public static float time => (float)(Engine.s_InFixed ? Engine.s_FixedTime : Engine.s_Time);
        public static float deltaTime => Engine.s_InFixed ? Engine.s_FixedDeltaTime : Engine.s_DeltaTime;
        public static float unscaledTime => (float)Engine.s_UnscaledTime;
        public static float fixedDeltaTime { get => Engine.s_FixedDeltaTime; set => Engine.s_FixedDeltaTime = value; }
        public static float timeScale
        {
            get => Engine.s_TimeScale;
            set { if (value < 0f) Debug.LogError("Time.timeScale is out of range. The value must be positive."); else Engine.s_TimeScale = value; }
        }
        public static int frameCount => Engine.s_FrameCount;
        public static int renderedFrameCount => Engine.s_RenderedFrameCount;
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(LogType type, string text)
        {
            string prefix = type switch
            {
                LogType.Warning => "Warning: ",
                LogType.Error => "Error: ",
                LogType.Assert => "Assertion failed: ",
                LogType.Exception => "Exception: ",
                _ => "",
            };
            // Line breaks in a message become spaces in this stub, so each message is one output
            // line, unlike Unity, which keeps multi-line messages intact.
            lock (s_Lock) Console.Out.WriteLine(prefix + (text ?? "").Replace("\r\n", " ").Replace('\n', ' '));
            Engine.RaiseLog(type, text);
        }
        static string Str(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Str(message));
        /// <summary>
        /// The context object is ignored in this stub; Unity uses it only to highlight that object
        /// in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Str(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Str(message));
        public static void LogError(object message) => Write(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Str(message));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) { Write(LogType.Exception, "NullReferenceException"); return; }
            // One line on stdout; the whole trace goes to stderr for debugging.
            string first = exception.StackTrace?.Split('\n')[0].Trim() ?? "";
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message.Replace('\n', ' ') + (first.Length > 0 ? " (" + first + ")" : ""));
            lock (s_Lock) Console.Error.WriteLine(exception.ToString());
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Str(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which pauses the Editor here.
        /// </summary>
        public static void Break() { }
    }

    /// <summary>Kept in memory for the life of the process (Engine.Reset clears it).</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetString(string key, string value) => s_Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteAll() => s_Values.Clear();
        /// <summary>
        /// Empty in this stub, so nothing reaches disk and values are lost when the process ends,
        /// unlike Unity, which writes the stored preferences to storage.
        /// </summary>
        public static void Save() { }
    }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> s_StackTrace = new Dictionary<LogType, StackTraceLogType>();
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string persistentDataPath => Engine.persistentDataPath;
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
        /// <summary>
        /// Fixed in this stub, unlike Unity, which returns the version set in the project's
        /// settings.
        /// </summary>
        public static string version => "1.0";
        /// <summary>Sets Engine.quitRequested; the start ends the run (Engine.Shutdown) when it sees it.</summary>
        public static void Quit() => Engine.quitRequested = true;
        /// <summary>
        /// The exit code is ignored in this stub, unlike Unity, which makes it the process's exit
        /// code.
        /// </summary>
        public static void Quit(int exitCode) => Engine.quitRequested = true;
        /// <summary>
        /// The setting is recorded but Debug's output never reads it in this stub, unlike Unity,
        /// where it controls which log types carry stack traces.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_StackTrace[logType] = stackTraceType;
    }

    public static class Screen
    {
        static int s_Width, s_Height;
        static bool s_FullScreen;
        static FullScreenMode s_Mode;
        static Screen() { ResetState(); }
        internal static void ResetState()
        {
            s_Width = 1920; s_Height = 1080; s_FullScreen = true; s_Mode = FullScreenMode.FullScreenWindow;
        }
        static Resolution Res(int w, int h) => new Resolution { width = w, height = h, refreshRate = 60 };
        public static int width => s_Width;
        public static int height => s_Height;
        public static bool fullScreen { get => s_FullScreen; set => s_FullScreen = value; }
        public static FullScreenMode fullScreenMode { get => s_Mode; set { s_Mode = value; s_FullScreen = value != FullScreenMode.Windowed; } }
        /// <summary>The display's own resolution (the stand-in display is 1920x1080).</summary>
        public static Resolution currentResolution => Res(1920, 1080);
        public static Resolution[] resolutions => new[] { Res(1280, 720), Res(1600, 900), Res(1920, 1080) };
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = width; s_Height = height; fullScreen = fullscreen;
            s_Mode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width; s_Height = height; fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        static int s_Level;
        /// <summary>
        /// A fixed list of six levels in this stub, unlike Unity, which lists the quality levels
        /// defined in the project.
        /// </summary>
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static float shadowDistance { get; set; }
        public static int vSyncCount { get; set; }
        static QualitySettings() { ResetState(); }
        internal static void ResetState() { s_Level = 5; shadowDistance = 150f; vSyncCount = 1; }
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = Math.Max(0, Math.Min(index, names.Length - 1));
    }

    public static class SystemInfo
    {
        static string s_Id;
        /// <summary>A stable hex id derived from this machine's name and user, as Unity's is per device.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_Id == null)
                {
                    byte[] h = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    s_Id = Convert.ToHexString(h).ToLowerInvariant();
                }
                return s_Id;
            }
        }
        // Headless: no GPU, so neither compute shaders nor instancing.
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static string deviceName => Environment.MachineName;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static void EndThreadProfiling() { }
    }
}
