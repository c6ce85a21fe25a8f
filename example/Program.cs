// The host's part: starts ZalmeZo.dll the way the mod loader does, on the engine stand-in, then
// runs frames so the plug-in's Update runs, and leaves the log on the console.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        string gameRoot = Path.Combine(AppContext.BaseDirectory, "game");
        string plugin = Path.Combine(AppContext.BaseDirectory, "ZalmeZo.dll");
        Console.WriteLine("== game folder: " + gameRoot);
        Chainloader.Start(gameRoot, plugin);

        // 25 seconds at 60 frames a second: the one-second ticks and the 20-second heartbeat run.
        float seconds = args.Length > 0 ? float.Parse(args[0]) : 25f;
        StandIn.Run((int)(seconds * 60));
        Console.WriteLine("== " + Time.frameCount + " frames run; config: " + Path.Combine(gameRoot, "BepInEx", "config", "com.skul.zalmezo.cfg"));
    }
}
