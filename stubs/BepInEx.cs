// Stand-in for BepInEx (IL2CPP): the plugin base class with its log and config file, the plugin
// attribute, the paths, a log source writing to the console and LogOutput.log, and the config
// file with its entries, written with sections and descriptions and read back on Reload.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the BepInEx IL2CPP plugin surface: a plugin's constructor reads its BepInPlugin
    /// attribute to name its log source and its config file under Paths.ConfigPath. Bound config
    /// entries clamp their values, and with SaveOnConfigSet on, a Bind or a changed value rewrites
    /// the whole file; Reload keeps keys that nothing has bound as orphans until a matching Bind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host sets it, by default BepInEx in the working directory.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Adds a component to BepInEx's own object, which lives across scenes.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (_manager == null)
                _manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            return _manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here, and not as flags; the library's LogLevel is a flags enum that
    /// also has None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogLevel Level { get; init; }
        public object Data { get; init; }
        public override string ToString() => Data?.ToString();
    }

    public class ManualLogSource
    {
        private static readonly object FileLock = new object();

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// This stub writes each line to the console and to LogOutput.log itself before raising
        /// LogEvent; in the library, a source reaches console and disk only through listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (FileLock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            LogEvent?.Invoke(this, new LogEventArgs { Level = level, Data = data });
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>Sets the value from its text in the file; text that does not parse keeps the value.</summary>
        internal void SetSerializedValue(string text)
        {
            // Text that fails to parse is dropped silently here, and only for these three
            // exception types; the library catches any exception and logs a warning.
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file for keys not bound (yet), by section and key.</summary>
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type T is accepted and section and key go unchecked here; the library throws
        /// ArgumentException for a type its TOML converter cannot handle and for invalid characters
        /// in section or key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in _entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again and sets every bound entry from it.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase entry in _entries)
                if (_orphans.Remove((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine()
                  .Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine().AppendLine();

            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                        sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).AppendLine();
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(Write(entry.DefaultValue)).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    else if (entry.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).AppendLine();
                    sb.Append(entry.Key).Append(" = ").Append(Write(entry.BoxedValue)).AppendLine().AppendLine();
                }
                foreach (KeyValuePair<(string, string), string> orphan in _orphans.Where(o => o.Key.Item1 == section))
                    sb.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).AppendLine().AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Strings are written and read back unchanged here, while the library's converter escapes
        /// backslashes and line breaks when writing and unescapes them on read.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, Inv),
            _ => value?.ToString() ?? "",
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, Inv);
        }
    }
}
