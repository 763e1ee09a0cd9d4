// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement) and its
// UnityAction delegates.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public static class SceneManager
    {
        // The game starts on its title scene.
        private static Scene active = new Scene("Title");

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => SetActive(sceneName);

        internal static void SetActive(string name)
        {
            var previous = active;
            active = new Scene(name);
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
