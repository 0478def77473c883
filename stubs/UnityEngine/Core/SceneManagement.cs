// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode), AsyncOperation, Resources, ResourceRequest (working).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal Action m_Action;
        internal bool m_IsSceneOperation;
        bool m_Done;
        float m_Progress;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;
        /// <summary>
        /// Nothing here advances m_Progress except a held-back scene operation, which sets it to
        /// 0.9, so progress reads 0 until completion, whereas Unity reports loading progress in
        /// steps as the operation runs.
        /// </summary>
        public float progress => m_Done ? 1f : m_Progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        // false while held back by allowSceneActivation.
        internal bool TryComplete()
        {
            if (m_IsSceneOperation && !allowSceneActivation) { m_Progress = 0.9f; return false; }
            try { m_Action?.Invoke(); }
            catch (Exception e) { EngineLoop.Report(e); }
            m_Done = true;
            m_Completed?.Invoke(this);
            return true;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        static readonly List<(string path, Object asset)> s_Assets = new List<(string, Object)>();

        public static void Register(string path, Object asset) => s_Assets.Add((Normalize(path), asset));

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            foreach (var (p, asset) in s_Assets)
            {
                if (p != path) continue;
                var match = Match(asset, systemTypeInstance);
                if (match != null) return match;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = Normalize(path);
            var list = new List<T>();
            foreach (var (p, asset) in s_Assets)
                if (path.Length == 0 || p == path || p.StartsWith(path + "/", StringComparison.Ordinal))
                    if (Match(asset, typeof(T)) is T t) list.Add(t);
            return list.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest { m_Asset = Load<T>(path) };
            SceneManagement.SceneManager.s_Pending.Add(request);
            return request;
        }

        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        static Object Match(Object asset, Type type)
        {
            if (!Object.IsAlive(asset)) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        /// <summary>
        /// The handle is internal here, whereas Unity's Scene.handle is public, and this struct has
        /// no IsValid, GetRootGameObjects or == operator, all of which Unity's Scene provides.
        /// </summary>
        internal int handle => m_Handle;
        public int buildIndex => SceneManager.Info(m_Handle)?.BuildIndex ?? -1;
        public string name => SceneManager.Info(m_Handle)?.Name;
        public bool isLoaded => SceneManager.Info(m_Handle)?.Loaded ?? false;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo { public int Handle, BuildIndex; public string Name; public bool Loaded; }

        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<int, (string name, Action build)> s_Registered = new Dictionary<int, (string, Action)>();
        static readonly Dictionary<int, SceneInfo> s_Scenes = new Dictionary<int, SceneInfo>();
        internal static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();
        static readonly List<Action> s_PendingLoads = new List<Action>();
        static int s_NextHandle, s_ActiveHandle, s_BuildHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { Reset(); }

        // Host API: a scene is a builder that creates its objects and sets their serialized fields.
        public static void RegisterScene(int buildIndex, string name, Action build) => s_Registered[buildIndex] = (name, build);

        internal static SceneInfo Info(int handle) => s_Scenes.TryGetValue(handle, out var info) ? info : null;
        internal static int CurrentHandle => s_BuildHandle != 0 ? s_BuildHandle : s_ActiveHandle;

        internal static void Reset()
        {
            s_Scenes.Clear(); s_Pending.Clear(); s_PendingLoads.Clear();
            s_Scenes[DontDestroyHandle] = new SceneInfo { Handle = DontDestroyHandle, BuildIndex = -1, Name = "DontDestroyOnLoad", Loaded = true };
            s_NextHandle = 1; s_BuildHandle = 0;
            s_ActiveHandle = s_NextHandle;
            s_Scenes[s_ActiveHandle] = new SceneInfo { Handle = s_ActiveHandle, BuildIndex = -1, Name = "", Loaded = true };
        }

        /// <summary>
        /// This SceneManager has no SetActiveScene, unlike Unity's, so only a load in Single mode
        /// changes the active scene.
        /// </summary>
        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(IndexOf(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (!Check(sceneBuildIndex)) return;
            // Outside a frame the load runs at once, before this call returns, whereas Unity's
            // LoadScene never completes within the call and always finishes in the next frame.
            if (EngineLoop.s_InFrame) s_PendingLoads.Add(() => Load(sceneBuildIndex, mode));
            else Load(sceneBuildIndex, mode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(IndexOf(sceneName), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (!Check(sceneBuildIndex)) return null;
            var op = new AsyncOperation { m_IsSceneOperation = true, m_Action = () => Load(sceneBuildIndex, mode) };
            s_Pending.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var info = Info(scene.handle);
            if (info == null || !info.Loaded || info.Handle == DontDestroyHandle) { Debug.LogError("Scene to unload is invalid"); return null; }
            int loaded = 0;
            foreach (var s in s_Scenes.Values) if (s.Loaded && s.Handle != DontDestroyHandle) loaded++;
            if (loaded <= 1) { Debug.LogWarning("Unloading the last loaded scene " + info.Name + " is not supported."); return null; }
            var op = new AsyncOperation { m_IsSceneOperation = true, m_Action = () => Unload(info) };
            s_Pending.Add(op);
            return op;
        }

        static int IndexOf(string name)
        {
            foreach (var kv in s_Registered) if (kv.Value.name == name) return kv.Key;
            return int.MinValue;
        }

        static bool Check(int index)
        {
            if (s_Registered.ContainsKey(index)) return true;
            Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been registered.");
            return false;
        }

        static void Unload(SceneInfo info)
        {
            if (!info.Loaded) return;
            info.Loaded = false;
            foreach (var go in EngineLoop.s_GameObjects.ToArray())
                if (!go.m_Destroyed && (object)go.m_Transform.m_Parent == null && go.m_SceneHandle == info.Handle) EngineLoop.DestroyNow(go);
            s_Scenes.Remove(info.Handle);
            sceneUnloaded?.Invoke(new Scene(info.Handle));
        }

        static void Load(int buildIndex, LoadSceneMode mode)
        {
            var (name, build) = s_Registered[buildIndex];
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (var s in new List<SceneInfo>(s_Scenes.Values))
                    if (s.Handle != DontDestroyHandle) Unload(s);
            var info = new SceneInfo { Handle = ++s_NextHandle, BuildIndex = buildIndex, Name = name, Loaded = true };
            s_Scenes[info.Handle] = info;
            if (mode == LoadSceneMode.Single) s_ActiveHandle = info.Handle;
            int previousBuild = s_BuildHandle;
            s_BuildHandle = info.Handle;
            try { EngineLoop.Build(build); }
            catch (Exception e) { EngineLoop.Report(e); }
            finally { s_BuildHandle = previousBuild; }
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, new Scene(info.Handle));
            sceneLoaded?.Invoke(new Scene(info.Handle), mode);
        }

        // Start of a frame: async operations made before it complete, in order; a held-back scene activation holds later scene operations.
        internal static void ProcessPendingOperations()
        {
            bool blocked = false;
            foreach (var op in s_Pending.ToArray())
            {
                if (blocked && op.m_IsSceneOperation) continue;
                if (op.TryComplete()) s_Pending.Remove(op);
                else blocked = true;
            }
        }

        // End of a frame: LoadScene calls made during it.
        internal static void ProcessPendingLoads()
        {
            while (s_PendingLoads.Count > 0)
            {
                var load = s_PendingLoads[0];
                s_PendingLoads.RemoveAt(0);
                load();
            }
        }
    }
}
