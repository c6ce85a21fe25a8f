// Stand-in for the game (not the real game), written from the plug-in's callers.
using UI;
using UnityEngine;

namespace Scenes
{
    // The scene's root component; the last one awoken is the instance.
    public partial class Scene<T> : MonoBehaviour where T : Scene<T>
    {
        private static T _instance;

        public static T instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<T>();
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            _instance = (T)this;
        }
    }

    public partial class GameBase : Scene<GameBase>
    {
        public UI.UIManager uiManager;
    }
}
