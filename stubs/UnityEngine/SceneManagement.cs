// Stand-in for the Unity engine (not the real engine): UnityEngine.SceneManagement (one fixed scene).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = "StandInScene" }; }
    }
}
