// Stand-in for the BepInEx mod loader (not the real BepInEx): the loader's start. It sets the
// game's folders, loads each plug-in assembly and puts every BepInPlugin class on one new
// GameObject, as the loader does, so Unity then calls the plug-in's Awake (and Update on each frame).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads the given plug-in files, or every dll in BepInEx/plugins when none is given.</summary>
        public static List<BaseUnityPlugin> Start(string gameRoot, params string[] pluginFiles)
        {
            Paths.SetRoot(gameRoot);
            if (pluginFiles == null || pluginFiles.Length == 0)
                pluginFiles = Directory.GetFiles(Paths.PluginPath, "*.dll");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var started = new List<BaseUnityPlugin>();
            foreach (string file in pluginFiles)
            {
                Assembly asm = Assembly.LoadFrom(Path.GetFullPath(file));
                foreach (Type type in asm.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) == null) continue;
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    Plugins.Add(plugin);
                    started.Add(plugin);
                }
            }
            return started;
        }
    }
}
