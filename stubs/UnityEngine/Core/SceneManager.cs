// Stand-in for UnityEngine.SceneManagement and UnityEngine.AsyncOperation (Unity engine): scenes are built by index through builders that the host registers.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        /// <summary>
        /// A handler added to completed after the operation has finished is never called here.
        /// Unity calls such a handler at once.
        /// </summary>
        internal void Complete() { isDone = true; progress = 1f; completed?.Invoke(this); }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) => m_Handle = handle;
        public int buildIndex => SceneManager.s_Info.TryGetValue(m_Handle, out var i) ? i.index : -1;
        public string name => SceneManager.s_Info.TryGetValue(m_Handle, out var i) ? i.name : null;
        public GameObject[] GetRootGameObjects()
        {
            var h = m_Handle;
            return Engine.s_GameObjects.FindAll(go => go.m_Transform.m_Parent == null && !go.m_IsAsset && go.m_Scene.m_Handle == h).ToArray();
        }
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, (string name, Action build)> s_Builders = new();
        internal static readonly Dictionary<int, (string name, int index)> s_Info = new() { [-1] = ("DontDestroyOnLoad", -1) };
        internal static readonly List<(AsyncOperation op, int index)> s_Pending = new();
        internal static readonly Scene s_DontDestroyScene = new(-1);
        internal static Scene s_ActiveScene;
        static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_ActiveScene;

        /// <summary>
        /// The scene loads at once, inside this call, and an index with no builder throws
        /// KeyNotFoundException. Unity loads the scene in the next frame and only logs an error for
        /// an unknown index.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => Load(sceneBuildIndex);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            if (!s_Builders.ContainsKey(sceneBuildIndex)) { Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded"); return null; }
            var op = new AsyncOperation();
            s_Pending.Add((op, sceneBuildIndex));
            return op;
        }

        internal static void UpdateLoading()
        {
            foreach (var pending in s_Pending.ToArray())
            {
                if (pending.op.progress < 0.9f) { pending.op.progress = 0.9f; continue; }
                if (!pending.op.allowSceneActivation) continue;
                s_Pending.Remove(pending);
                Load(pending.index);
                pending.op.Complete();
            }
        }

        // A scene loads alone: the objects of the scenes before it are destroyed, those kept by DontDestroyOnLoad stay.
        static void Load(int index)
        {
            var (sceneName, build) = s_Builders[index];
            foreach (var go in Engine.s_GameObjects.ToArray())
                if (go.m_Transform.m_Parent == null && !go.m_IsAsset && go.m_Scene.m_Handle != -1) Engine.DestroyNow(go);
            foreach (var h in new List<int>(s_Info.Keys)) if (h != -1) s_Info.Remove(h);
            var scene = new Scene(++s_NextHandle);
            s_Info[scene.m_Handle] = (sceneName, index);
            s_ActiveScene = scene;
            Engine.s_Loading++;
            try { build(); }
            finally { Engine.s_Loading--; }
            var components = new List<Component>();
            foreach (var root in scene.GetRootGameObjects()) components.AddRange(root.GetComponentsInChildren<Component>(true));
            foreach (var c in Engine.ByExecutionOrder(components)) Engine.RefreshComponent(c);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            s_Builders.Clear();
            s_Pending.Clear();
            foreach (var h in new List<int>(s_Info.Keys)) if (h != -1) s_Info.Remove(h);
            s_ActiveScene = default;
            sceneLoaded = null;
        }
    }
}
