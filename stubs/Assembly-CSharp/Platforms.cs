// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using UnityEngine;

namespace Platforms
{
    public partial class PlatformManager : MonoBehaviour
    {
        private static PlatformManager _instance;

        public Platform platform { get; private set; } = new Platform();

        public static PlatformManager Instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<PlatformManager>();
                return _instance;
            }
        }

        // The stand-in keeps the platform data in memory only; nothing is written.
        public void SaveDataToFile()
        {
        }
    }

    public partial class Platform
    {
        public PersistentData data { get; } = new PersistentData();

        public DlcManager dlcManager { get; } = new DlcManager();
    }

    // Saved key/value data of the platform.
    public partial class PersistentData
    {
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public int GetInt(string key, int defaultValue)
        {
            int value;
            return _ints.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void SetInt(string key, int value)
        {
            _ints[key] = value;
        }
    }

    public partial class DlcManager
    {
        public Dlc mythologyPack { get; } = new Dlc();
    }

    public partial class Dlc
    {
        public bool owned { get; set; }
    }
}
