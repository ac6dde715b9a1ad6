// Stand-in for the Unity engine: scenes are named, not written; loading one replaces the scene's objects (DontDestroyOnLoad ones stay).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name { get => SceneManager.NameOf(m_Handle); set { } }
        public string path => m_Handle == 0 ? "" : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => SceneManager.BuildIndexOf(m_Handle);
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects() => m_Handle == 0 ? new GameObject[0] : Lifecycle.Roots(m_Handle).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); if (m_Handle != 0) rootGameObjects.AddRange(Lifecycle.Roots(m_Handle)); }
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override int GetHashCode() => m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { DontDestroyOnLoadHandle, "DontDestroyOnLoad" } };
        static readonly List<int> s_Loaded = new List<int>();
        static readonly List<string> s_BuildList = new List<string> { "Boot" };
        static int s_NextHandle = 1, s_Active, s_Implicit;
        static readonly List<Action> s_Pending = new List<Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static int ActiveHandle
        {
            get
            {
                if (s_Active == 0) { s_Active = s_Implicit = s_NextHandle++; s_Names[s_Active] = "Untitled"; s_Loaded.Add(s_Active); }
                return s_Active;
            }
        }
        internal static string NameOf(int handle) => s_Names.TryGetValue(handle, out var n) ? n : "";
        internal static int BuildIndexOf(int handle) => handle == DontDestroyOnLoadHandle || handle == 0 ? -1 : BuildIndex(NameOf(handle));
        static int BuildIndex(string name)
        {
            int i = s_BuildList.IndexOf(name);
            // A name missing from the build list is appended to it here, so every named scene gets
            // a build index of zero or more. Unity gives -1 for a scene that is not in the build
            // settings.
            if (i < 0) { s_BuildList.Add(name); i = s_BuildList.Count - 1; }
            return i;
        }
        internal static Scene SceneOf(GameObject go) => new Scene(go.m_IsAsset ? 0 : go.m_Transform.root.m_GameObject.m_SceneHandle);

        public static int sceneCount => s_Loaded.Count;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);
        public static Scene GetSceneByName(string name)
        {
            foreach (var h in s_Loaded) if (s_Names[h] == name || "Assets/Scenes/" + s_Names[h] + ".unity" == name) return new Scene(h);
            return default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex) => buildIndex >= 0 && buildIndex < s_BuildList.Count ? GetSceneByName(s_BuildList[buildIndex]) : default;
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A null or non-root object is ignored silently here, and the scene is not checked.
            // Unity throws an ArgumentException in these cases.
            if (go == null || go.m_Transform.m_Parent != null) return;
            go.m_SceneHandle = scene.handle;
        }

        /// <summary>
        /// An index outside the build list gives the name Scene followed by the index, and that
        /// name then loads as a new scene. Unity reports an error for such an index.
        /// </summary>
        static string NameFromIndex(int sceneBuildIndex) => sceneBuildIndex >= 0 && sceneBuildIndex < s_BuildList.Count ? s_BuildList[sceneBuildIndex] : "Scene" + sceneBuildIndex;
        static string Clean(string sceneName) => System.IO.Path.GetFileNameWithoutExtension(sceneName ?? "");

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { string n = Clean(sceneName); lock (s_Pending) s_Pending.Add(() => LoadNow(n, mode)); }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameFromIndex(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameFromIndex(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            string n = Clean(sceneName);
            var op = new AsyncOperation();
            void Step()
            {
                if (!op.allowSceneActivation) { op.progress = 0.9f; lock (s_Pending) s_Pending.Add(Step); return; }
                LoadNow(n, mode);
                op.Complete();
            }
            lock (s_Pending) s_Pending.Add(Step);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameFromIndex(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameFromIndex(sceneBuildIndex), mode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(Clean(sceneName)));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || !s_Loaded.Contains(scene.handle)) return null;
            var op = new AsyncOperation();
            lock (s_Pending) s_Pending.Add(() => { Unload(scene.handle); op.Complete(); });
            return op;
        }
        static void Unload(int handle)
        {
            if (!s_Loaded.Contains(handle)) return;
            Lifecycle.DestroyScene(h => h == handle);
            s_Loaded.Remove(handle);
            Raise(sceneUnloaded, d => ((Action<Scene>)d)(new Scene(handle)));
            if (s_Active == handle)
            {
                var old = new Scene(handle);
                // Unloading the only loaded scene is allowed here and leaves no active scene.
                // Unity refuses to unload the last loaded scene.
                s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : 0;
                if (s_Active != 0) activeSceneChanged?.Invoke(old, new Scene(s_Active));
            }
        }

        /// <summary>Runs the loads asked since the last frame (the player loop calls this at the start of a frame).</summary>
        internal static void RunPending()
        {
            Action[] work;
            lock (s_Pending) { if (s_Pending.Count == 0) return; work = s_Pending.ToArray(); s_Pending.Clear(); }
            foreach (var w in work) w();
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            BuildIndex(name);
            var old = new Scene(s_Active);
            int handle = 0;
            if (s_Implicit != 0 && s_Loaded.Count == 1 && s_Loaded[0] == s_Implicit)
            {
                // objects made before the first scene (BeforeSceneLoad) belong to it, as in Unity
                handle = s_Implicit;
                s_Implicit = 0;
                old = default;
            }
            else if (mode == LoadSceneMode.Single)
            {
                foreach (var h in s_Loaded.ToArray())
                {
                    Lifecycle.DestroyScene(x => x == h);
                    s_Loaded.Remove(h);
                    Raise(sceneUnloaded, d => ((Action<Scene>)d)(new Scene(h)));
                }
            }
            if (handle == 0) { handle = s_NextHandle++; s_Loaded.Add(handle); }
            s_Names[handle] = name;
            var scene = new Scene(handle);
            if (mode == LoadSceneMode.Single || s_Active == 0) s_Active = handle;
            Time.s_LevelLoadTime = Time.s_Time;
            UnityStandIn.Player.RaiseSceneLoading(name);
            Raise(sceneLoaded, d => ((Action<Scene, LoadSceneMode>)d)(scene, mode));
            if (s_Active != old.handle) Raise(activeSceneChanged, d => ((Action<Scene, Scene>)d)(old, new Scene(s_Active)));
        }
        static void Raise(Delegate handlers, Action<Delegate> call)
        {
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList()) { try { call(d); } catch (Exception e) { Debug.LogException(e); } }
        }
    }
}
