// Stand-in for the BepInEx mod loader (not the real BepInEx): log sources print
// "[Level:Source] message" lines to the console and to the listeners.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        /// <summary>Every line written by any log source, as printed.</summary>
        public static event Action<string> LineWritten;

        internal static void Write(string line)
        {
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}
