// Stand-in for the BepInEx mod loader (not the real BepInEx): a config file that really reads and
// writes its .cfg ("[Section]" headers, "## description" comments, "Key = Value" lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, even a minimum above the maximum, unlike BepInEx, which
        /// throws an ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in the description's
        /// Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue()
        {
            object v = BoxedValue;
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal void SetSerializedValue(string text)
        {
            try
            {
                // Parsing uses Enum.Parse or Convert.ChangeType here, not BepInEx's
                // TomlTypeConverter, so types that need a registered converter there, such as
                // Unity's Color or vectors, fail in this stub; a failure is swallowed without a
                // message, unlike BepInEx, which logs a warning that the value could not be
                // parsed.
                object v = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
                BoxedValue = v;
            }
            catch (Exception)
            {
                // An unreadable value keeps the default, as the loader does.
            }
        }

        internal object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a new value saves the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet: "section\nkey" -> text.
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Returns the value stored in the file, or writes the default when the file has none.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase e in _entries)
            {
                // Binding an existing section and key with another type throws
                // InvalidCastException at this cast in this stub, unlike BepInEx, which throws an
                // ArgumentException about the differing setting type.
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (_orphans.TryGetValue(section + "\n" + key, out text))
            {
                _orphans.Remove(section + "\n" + key);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase bound = _entries.Find(e => e.Section == section && e.Key == key);
                if (bound != null)
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    bound.SetSerializedValue(value);
                    SaveOnConfigSet = save;
                }
                else
                {
                    _orphans[section + "\n" + key] = value;
                }
            }
        }

        /// <summary>Writes every bound entry with its description, and keeps the unbound values read from the file.</summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string k in _orphans.Keys)
            {
                string s = k.Substring(0, k.IndexOf('\n'));
                if (!sections.Contains(s)) sections.Add(s);
            }
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
            }
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    foreach (string d in e.Description.Description.Split('\n'))
                        sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (KeyValuePair<string, string> o in _orphans)
                {
                    if (o.Key.StartsWith(section + "\n", StringComparison.Ordinal))
                        sb.Append(o.Key.Substring(section.Length + 1)).Append(" = ").Append(o.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
