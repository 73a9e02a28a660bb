// Stand-in for the Unity engine: scene management and the profiler's markers (no profiling here).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded => true;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        /// <summary>The host sets the scene that is running ("start" is the main menu, "main" the world).</summary>
        public static Scene ActiveScene = new Scene { name = "start" };
        public static Scene GetActiveScene() => ActiveScene;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>Stand-in helper: the host switches scenes through this.</summary>
        public static void Switch(string name)
        {
            Scene old = ActiveScene;
            sceneUnloaded?.Invoke(old);
            ActiveScene = new Scene { name = name };
            sceneLoaded?.Invoke(ActiveScene, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, ActiveScene);
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;
        public struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
