// Stand-in for the Unity engine: Time, Application, Screen, Debug, SystemInfo, PlayerPrefs, Resources and
// UnitySynchronizationContext. Values advance with EngineHost.Step; the screen is a fixed 1280x720.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Time.Advance counts one frame and adds the scaled step to the internal clock that
    /// WaitForSeconds checks. PlayerPrefs loads its tab-separated file lazily on first access and
    /// saves through a temporary file that then replaces it. Resources keeps each successful load
    /// per path and type, and the synchronization context queues posted work for the frame loop to
    /// drain.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Time
    {
        internal static float s_Time;
        private static float s_TimeScale = 1f;

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f || float.IsNaN(value)) { Debug.LogError("Time.timeScale is out of range. The value must be between 0.0 and 100."); return; }
                s_TimeScale = Math.Min(value, 100f);
            }
        }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * s_TimeScale;
            unscaledTime += seconds;
            s_Time += deltaTime;
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is empty until the host sets it, and while it is empty PlayerPrefs keeps values
        /// only in memory and Save writes nothing; Unity always gives a per-application folder
        /// here.
        /// </summary>
        private static string s_PersistentDataPath = string.Empty;

        public static string persistentDataPath
        {
            get => s_PersistentDataPath;
            internal set => s_PersistentDataPath = value ?? string.Empty;
        }

        /// <summary>
        /// This is a fixed string here; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "0.1.0";

        public static string buildGUID => "00000000000000000000000000000000";

        public static bool isPlaying => true;

        /// <summary>
        /// This is always true here; Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;

        /// <summary>Asked before quitting; a handler that returns false cancels the quit.</summary>
        public static event Func<bool> wantsToQuit;

        internal static bool s_QuitRequested;

        /// <summary>Requests a quit; EngineHost carries it out at the end of the frame.</summary>
        public static void Quit() => s_QuitRequested = true;

        internal static bool AskWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null) return true;
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                bool allow = true;
                Lifecycle.Guard(() => allow = handler(), null);
                if (!allow) return false;
            }
            return true;
        }

        /// <summary>
        /// This only logs the address; Unity hands it to the operating system, which opens it in a
        /// browser or another handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        /// <summary>True for scenes the player registered (by path, path without extension, or scene name).</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.ResolveScenePath(levelName) != null;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        /// <summary>The stand-in's screen keeps its fixed size; only the mode is kept.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => fullScreenMode = fullscreenMode;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed here; Unity reports the graphics API the player is actually running on.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        /// <summary>
        /// This is always false here; Unity returns true in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write("Log", message, null);
        public static void Log(object message, Object context) => Write("Log", message, context);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", message, context);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);

        private static readonly object s_Lock = new object();

        private static void Write(string kind, object message, Object context)
        {
            string text = message is Exception e ? e.ToString() : message?.ToString() ?? "Null";
            string origin = (object)context == null ? string.Empty : " [" + (context.m_Destroyed ? "null" : context.name) + "]";
            lock (s_Lock) Console.Error.WriteLine("[" + kind + "]" + origin + " " + text);
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard (kept in memory).</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public sealed class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    /// <summary>Preferences kept in memory and written to PlayerPrefs.txt in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> s_Values;
        private const string FileName = "PlayerPrefs.txt";

        private static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>(StringComparer.Ordinal);
                string path = FilePath;
                if (path != null && File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3) continue;
                        string key = Unescape(parts[1]), raw = Unescape(parts[2]);
                        switch (parts[0])
                        {
                            case "i": if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) s_Values[key] = i; break;
                            case "f": if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) s_Values[key] = f; break;
                            case "s": s_Values[key] = raw; break;
                        }
                    }
                }
                return s_Values;
            }
        }

        private static string FilePath => string.IsNullOrEmpty(Application.persistentDataPath) ? null : Path.Combine(Application.persistentDataPath, FileName);

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return b.ToString();
        }

        internal static void Reset() => s_Values = null;

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void Save()
        {
            if (s_Values == null) return;
            string path = FilePath;
            if (path == null) return;
            var b = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in s_Values)
            {
                string kind = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                string raw = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                b.Append(kind).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(raw)).Append('\n');
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, b.ToString(), new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new PlayerPrefsException("Could not save preferences: " + exception.Message);
            }
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        /// <summary>Asks EngineHost.ResourceLoader for the asset at this Resources path; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (s_Cache.TryGetValue((path, typeof(T)), out Object cached) && cached != null) return (T)cached;
            Object loaded = null;
            Func<string, Type, Object> loader = EngineHost.ResourceLoader;
            if (loader != null)
            {
                try { loaded = loader(path, typeof(T)); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
            if (!(loaded is T typed) || loaded == null) return null;
            s_Cache[(path, typeof(T))] = typed;
            return typed;
        }
    }

    /// <summary>
    /// The main-thread synchronization context: Post queues work that the frame loop runs once per frame.
    /// (Its full name, UnityEngine.UnitySynchronizationContext, is what the game checks for.)
    /// </summary>
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)> m_Queue;
        private readonly int m_MainThreadId;

        internal UnitySynchronizationContext(int mainThreadId)
            : this(new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>(), mainThreadId) { }

        private UnitySynchronizationContext(ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)> queue, int mainThreadId)
        {
            m_Queue = queue;
            m_MainThreadId = mainThreadId;
        }

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_MainThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim(false);
            m_Queue.Enqueue((d, state, done));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => new UnitySynchronizationContext(m_Queue, m_MainThreadId);

        /// <summary>Runs the work queued before this call; work posted meanwhile waits for the next frame.</summary>
        internal void Exec()
        {
            int count = m_Queue.Count;
            for (int i = 0; i < count && m_Queue.TryDequeue(out var item); i++)
            {
                try { item.Item1(item.Item2); }
                catch (Exception exception) { Debug.LogException(exception); }
                finally { item.Item3?.Set(); }
            }
        }
    }
}
