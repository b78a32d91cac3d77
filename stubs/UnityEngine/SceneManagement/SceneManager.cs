// Stand-in for UnityEngine.SceneManagement: the active scene is the one the host last set with
// SetActiveScene (a Scene with no name until then).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        public static bool SetActiveScene(Scene scene)
        {
            _active = scene;
            return true;
        }
    }
}
