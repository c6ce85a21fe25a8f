using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeZo.Tests
{
    /// <summary>
    /// Starts the plug-in once for the whole run, through the loader's start as the example does:
    /// a fresh game folder, the config under BepInEx/config, the plug-in on a new GameObject.
    /// The folder also holds the custom items' settings file of an older version (LegacyConfig),
    /// which the start migrates. Every log line is kept.
    /// </summary>
    public sealed class Host
    {
        private static readonly List<string> _log = new List<string>();

        public static readonly string GameRoot = Path.Combine(Path.GetTempPath(), "zalmezo-tests-" + Guid.NewGuid().ToString("N"));

        public static string ConfigPath => Path.Combine(GameRoot, "BepInEx", "config", "com.skul.zalmezo.cfg");

        public static readonly string StartLog;

        /// <summary>The old version's own settings file, beside the plug-in's config.</summary>
        public const string LegacyConfig = "[全局]\nDiag = notabool\n\n[道具栏]\nPagePrevKey = Q,PageUp\nPageByWheel = true\n";

        static Host()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(ConfigPath), "com.skul.customitems.cfg"), LegacyConfig);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(GameRoot, true); } catch (IOException) { } };
            BepInEx.Logging.Logger.LineWritten += line => { lock (_log) _log.Add(line); };
            Chainloader.Start(GameRoot, typeof(Plugin).Assembly.Location);
            StartLog = string.Join("\n", Lines);
        }

        public Host() { }

        public static string[] Lines
        {
            get { lock (_log) return _log.ToArray(); }
        }

        /// <summary>The number of lines so far, to read only what follows with <see cref="Since"/>.</summary>
        public static int Mark => Lines.Length;

        public static string[] Since(int mark) => Lines.Skip(mark).ToArray();
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<Host>
    {
    }
}
