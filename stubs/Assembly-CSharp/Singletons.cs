// Stand-in for the game (not the real game), written from the plug-in's callers.
using FX;
using UnityEngine;

namespace Singletons
{
    public partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        // The live instance in the scene, looked up once and kept.
        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<T>();
                return _instance;
            }
        }
    }

    public partial class PersistentSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<T>();
                return _instance;
            }
        }
    }

    public partial class SoundManager : MonoBehaviour
    {
        // Audio output is not modelled by the stand-in.
        public void PlaySound(SoundInfo soundInfo, Vector3 position)
        {
        }
    }
}
