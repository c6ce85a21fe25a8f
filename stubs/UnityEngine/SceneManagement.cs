// Stand-in for the Unity engine (not the real engine): UnityEngine.SceneManagement, the namespace the plug-in imports.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
