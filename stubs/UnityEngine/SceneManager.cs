// Stand-in for the Unity engine: scenes. A Single load unloads the old scene's objects (but those kept by
// DontDestroyOnLoad), has the player build the new scene's roots (EngineHost.SceneBuilder), wakes them,
// fires sceneUnloaded/sceneLoaded and completes the AsyncOperation on the next frame.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal int handle => m_Handle;

        private SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public string path => Data?.Path ?? string.Empty;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null && Data.Loaded;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Path;
            public bool Loaded;
        }

        private sealed class PendingLoad
        {
            public string Path;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
        }

        internal static readonly List<GameObject> s_Roots = new List<GameObject>();
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        internal static readonly List<string> s_BuildScenes = new List<string>();
        private static int s_NextHandle = 2;
        private static int s_ActiveHandle;
        private static int s_BuildingHandle;

        internal const int DontDestroyOnLoadHandle = 1;

        static SceneManager()
        {
            s_Scenes[DontDestroyOnLoadHandle] = new SceneData { Handle = DontDestroyOnLoadHandle, Path = string.Empty, Loaded = true };
            s_ActiveHandle = NewScene(string.Empty).Handle;
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            string path = ResolveScenePath(sceneName);
            if (path == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var operation = new AsyncOperation();
            s_Pending.Add(new PendingLoad { Path = path, Mode = mode, Operation = operation });
            return operation;
        }

        // ---- internals ------------------------------------------------------------------------------------

        internal static SceneData GetData(int handle) => s_Scenes.TryGetValue(handle, out SceneData data) ? data : null;

        /// <summary>The scene a new root GameObject joins: the scene being built, else the active scene.</summary>
        internal static int CurrentTargetSceneHandle => s_BuildingHandle != 0 ? s_BuildingHandle : s_ActiveHandle;

        internal static string ResolveScenePath(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            foreach (string path in s_BuildScenes)
            {
                if (string.Equals(path, nameOrPath, StringComparison.OrdinalIgnoreCase)) return path;
                string withoutExtension = path.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 6) : path;
                if (string.Equals(withoutExtension, nameOrPath, StringComparison.OrdinalIgnoreCase)) return path;
                if (string.Equals(Path.GetFileNameWithoutExtension(path), nameOrPath, StringComparison.OrdinalIgnoreCase)) return path;
            }
            return null;
        }

        private static SceneData NewScene(string path)
        {
            var data = new SceneData
            {
                Handle = s_NextHandle++,
                Path = path,
                Loaded = true,
            };
            s_Scenes[data.Handle] = data;
            return data;
        }

        internal static void AddRoot(GameObject go)
        {
            if (!s_Roots.Contains(go)) s_Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => s_Roots.Remove(go);

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject root in s_Roots)
            {
                if (root == go) return index;
                if (root.m_Scene == go.m_Scene) index++;
            }
            return -1;
        }

        internal static void MoveRoot(GameObject go, int index)
        {
            s_Roots.Remove(go);
            int seen = 0;
            for (int i = 0; i < s_Roots.Count; i++)
            {
                if (s_Roots[i].m_Scene != go.m_Scene) continue;
                if (seen++ == index) { s_Roots.Insert(i, go); return; }
            }
            s_Roots.Add(go);
        }

        /// <summary>Roots of every loaded scene, the DontDestroyOnLoad scene included.</summary>
        internal static GameObject[] AllLoadedRootObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject root in s_Roots)
                if (!root.m_Destroyed && GetData(root.m_Scene) is SceneData data && data.Loaded) list.Add(root);
            return list.ToArray();
        }

        internal static bool HasPendingLoads => s_Pending.Count > 0;

        /// <summary>Carries out the oldest requested load (EngineHost.Step calls this once per frame).</summary>
        internal static void ProcessPendingLoad()
        {
            if (s_Pending.Count == 0) return;
            PendingLoad load = s_Pending[0];
            s_Pending.RemoveAt(0);
            // The whole load, with the unloading, the building and both events, runs inside this
            // one call, so the operation finishes within one frame step; Unity spreads an async
            // load over several frames.
            LoadNow(load.Path, load.Mode);
            load.Operation.Complete();
        }

        /// <summary>Loads the first scene: objects made before it (e.g. by BeforeSceneLoad methods) join it.</summary>
        internal static Scene LoadFirst(string path)
        {
            SceneData placeholder = GetData(s_ActiveHandle);
            SceneData created = NewScene(path);
            var scene = new Scene(created.Handle);
            foreach (GameObject root in s_Roots)
                if (root.m_Scene == placeholder.Handle) root.m_Scene = created.Handle;
            placeholder.Loaded = false;
            s_ActiveHandle = created.Handle;
            BuildInto(created, path);
            Invoke(sceneLoaded, handler => handler(scene, LoadSceneMode.Single));
            return scene;
        }

        internal static Scene LoadNow(string path, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                var unloaded = new List<SceneData>();
                foreach (SceneData data in s_Scenes.Values)
                    if (data.Loaded && data.Handle != DontDestroyOnLoadHandle) unloaded.Add(data);
                foreach (GameObject root in s_Roots.ToArray())
                    if (root.m_Scene != DontDestroyOnLoadHandle && !root.m_Destroyed) Object.DestroyImmediate(root);
                foreach (SceneData data in unloaded)
                {
                    data.Loaded = false;
                    if (data.Path.Length == 0) continue;
                    Scene old = new Scene(data.Handle);
                    Invoke(sceneUnloaded, handler => handler(old));
                }
            }
            SceneData created = NewScene(path);
            var scene = new Scene(created.Handle);
            if (mode == LoadSceneMode.Single) s_ActiveHandle = created.Handle;
            BuildInto(created, path);
            Invoke(sceneLoaded, handler => handler(scene, mode));
            return scene;
        }

        private static void BuildInto(SceneData scene, string path)
        {
            Action<string> builder = EngineHost.SceneBuilder;
            int previous = s_BuildingHandle;
            s_BuildingHandle = scene.Handle;
            Lifecycle.s_SuspendActivation++;
            try
            {
                if (builder != null) builder(path);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                Lifecycle.s_SuspendActivation--;
                s_BuildingHandle = previous;
            }
            foreach (GameObject root in s_Roots.ToArray())
                if (root.m_Scene == scene.Handle) Lifecycle.RefreshHierarchy(root);
        }

        private static void Invoke<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
                Lifecycle.Guard(() => call((T)handler), null);
        }
    }
}
