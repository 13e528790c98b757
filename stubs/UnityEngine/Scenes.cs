// Stand-in for Unity's scene loading (UnityEngine.SceneManagement) and its UnityAction event type (UnityEngine.Events).
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { handle = 1, name = "SampleScene" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Loads at once and raises sceneLoaded before returning, unlike Unity, which finishes the
        /// load on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Engine.UnloadScene(false);
            _active = new Scene { handle = _active.handle + 1, name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
