// Stand-in for the Unity engine: the runtime entry the player program drives (what Unity's native player
// loop does): start-up, RuntimeInitializeOnLoadMethod calls, scene and Resources hooks, one frame per
// Step, application pause and quit. Not a Unity API; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        private static UnitySynchronizationContext s_Context;
        private static readonly List<MethodInfo> s_AfterSceneLoad = new List<MethodInfo>();
        private static bool s_FirstSceneLoaded;

        /// <summary>Builds a scene's root objects for a scene path. Objects created inside the call belong to
        /// that scene and get Awake/OnEnable only after it returns (so serialized fields can be set first).</summary>
        public static Action<string> SceneBuilder { get; set; }

        /// <summary>Resources.Load asks this (Resources path without extension, requested type); null = no asset.</summary>
        public static Func<string, Type, Object> ResourceLoader { get; set; }

        /// <summary>JsonUtility.FromJsonOverwrite resolves a string written in place of an object reference through this
        /// (the string, the field's type).</summary>
        public static Func<string, Type, Object> AssetReferenceResolver { get; set; }

        /// <summary>True once the application has quit (Quit ran to its end).</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Call once, on the main thread, before anything else: sets Application.persistentDataPath
        /// (created if missing) and installs the UnitySynchronizationContext on this thread.</summary>
        public static void Initialize(string persistentDataPath)
        {
            string full = Path.GetFullPath(persistentDataPath);
            Directory.CreateDirectory(full);
            Application.persistentDataPath = full;
            PlayerPrefs.Reset();
            s_Context = new UnitySynchronizationContext(Thread.CurrentThread.ManagedThreadId);
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        /// <summary>The scenes in build order (paths such as "Assets/_Game/Scenes/00_Boot.unity"); these are the
        /// scenes Application.CanStreamedLevelBeLoaded and SceneManager.LoadSceneAsync accept.</summary>
        public static void RegisterScenes(params string[] scenePaths)
        {
            foreach (string path in scenePaths)
                if (!string.IsNullOrEmpty(path) && !SceneManager.s_BuildScenes.Contains(path)) SceneManager.s_BuildScenes.Add(path);
        }

        /// <summary>Runs the assembly's [RuntimeInitializeOnLoadMethod] methods: SubsystemRegistration,
        /// AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad now; AfterSceneLoad ones after the
        /// first scene has loaded.</summary>
        public static void RunRuntimeInitializeMethods(Assembly assembly)
        {
            var byType = new Dictionary<RuntimeInitializeLoadType, List<MethodInfo>>();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = Array.FindAll(exception.Types, t => t != null); }
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute == null || method.GetParameters().Length != 0 || method.IsGenericMethodDefinition) continue;
                    if (!byType.TryGetValue(attribute.loadType, out List<MethodInfo> list)) byType[attribute.loadType] = list = new List<MethodInfo>();
                    list.Add(method);
                }
            }
            foreach (RuntimeInitializeLoadType phase in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                if (byType.TryGetValue(phase, out List<MethodInfo> methods))
                    foreach (MethodInfo method in methods) RunStatic(method);
            if (byType.TryGetValue(RuntimeInitializeLoadType.AfterSceneLoad, out List<MethodInfo> after))
            {
                if (s_FirstSceneLoaded) foreach (MethodInfo method in after) RunStatic(method);
                else s_AfterSceneLoad.AddRange(after);
            }
        }

        private static void RunStatic(MethodInfo method)
        {
            try { method.Invoke(null, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>Loads the first scene at once (SceneBuilder builds it, then Awake/OnEnable, sceneLoaded and the
        /// AfterSceneLoad methods run). Start and Update follow with the first Step.</summary>
        public static void LoadFirstScene(string scenePath)
        {
            if (!SceneManager.s_BuildScenes.Contains(scenePath)) SceneManager.s_BuildScenes.Insert(0, scenePath);
            SceneManager.LoadFirst(scenePath);
            s_FirstSceneLoaded = true;
            foreach (MethodInfo method in s_AfterSceneLoad) RunStatic(method);
            s_AfterSceneLoad.Clear();
        }

        /// <summary>One frame: time advances by deltaSeconds; posted synchronization-context work runs; a requested
        /// scene load completes; pending Starts, Update, coroutines, LateUpdate, Canvas.willRenderCanvases;
        /// end-of-frame destroys; a quit requested by Application.Quit.</summary>
        public static void Step(float deltaSeconds)
        {
            if (HasQuit) return;
            Time.Advance(Math.Max(0f, deltaSeconds));
            s_Context?.Exec();
            if (SceneManager.HasPendingLoads) SceneManager.ProcessPendingLoad();
            Lifecycle.RunStarts();
            Lifecycle.Broadcast("Update");
            Coroutine.RunFrame();
            Lifecycle.Broadcast("LateUpdate");
            Canvas.SendWillRenderCanvases();
            Lifecycle.ProcessDestroyQueue();
            if (Application.s_QuitRequested) Quit();
        }

        /// <summary>Quits as Unity does: asks Application.wantsToQuit (false = cancelled, returns false), then
        /// OnApplicationQuit, then OnDisable/OnDestroy of every object, then saves PlayerPrefs.</summary>
        public static bool Quit()
        {
            if (HasQuit) return true;
            Application.s_QuitRequested = false;
            if (!Application.AskWantsToQuit()) return false;
            Lifecycle.Broadcast("OnApplicationQuit", false, false);
            foreach (GameObject root in SceneManager.AllLoadedRootObjects())
                if (!root.m_Destroyed) Object.DestroyImmediate(root);
            Lifecycle.ProcessDestroyQueue();
            try { PlayerPrefs.Save(); }
            catch (PlayerPrefsException exception) { Debug.LogException(exception); }
            HasQuit = true;
            return true;
        }

        /// <summary>A prefab asset for the player's asset loader: an active GameObject outside every scene (no scene
        /// root, not found by Find*, never unloaded), as Unity keeps prefab assets. Object.Instantiate copies it into
        /// the scene.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var prefab = new GameObject(name, true) { m_Scene = 0 };
            prefab.ReplaceTransform(new Transform());
            return prefab;
        }

        /// <summary>The root GameObjects of every loaded scene (the DontDestroyOnLoad scene included), in order.</summary>
        public static GameObject[] GetRootObjects() => SceneManager.AllLoadedRootObjects();
    }
}
