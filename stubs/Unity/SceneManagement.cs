// Stand-in for UnityEngine.SceneManagement: one active scene and the don't-destroy-on-load scene, by name.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded { get; set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "Main", isLoaded = true };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { name = "DontDestroyOnLoad", isLoaded = true };

        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// Takes any scene, even an unloaded one, unlike Unity, which refuses it and returns false.
        /// </summary>
        public static void SetActiveScene(Scene scene) => _active = scene;
    }
}
