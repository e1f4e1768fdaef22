// Stand-in for BepInEx 6 (IL2CPP): the plug-in base class, its attributes, the log source and the
// config file. The host builds a plug-in as BepInEx does: Log and Config set, then Load.
using System.Globalization;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; set; }
        public ConfigFile Config { get; set; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes each entry to its listeners, as BepInEx's console and log file do.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event Action<LogLevel, object> LogEvent;
        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(level, data);
            // This stub also writes every entry to standard error, whereas in BepInEx a source
            // only raises LogEvent and the listeners registered with Logger do the writing.
            Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => $"{Section}.{Key}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // Here, text that fails to convert resets the entry to its default; BepInEx logs a
            // warning and keeps the current value.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch { BoxedValue = DefaultValue; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }

        /// <summary>Setting another value writes the .cfg file when SaveOnConfigSet is on; the same one writes nothing.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, this stub applies no acceptable-value clamp and raises no
                // SettingChanged event; a changed value only triggers the save.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Strings, numbers, bools and enums as plain text, as the .cfg file holds them.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type) => type == typeof(string)
            ? ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A BepInEx .cfg file: [Section] headers and "Key = Value" lines. Values read at start are
    /// applied when their entry is bound; every set of another value writes the whole file again.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new(new DefinitionComparer());
        private readonly Dictionary<(string, string), string> _orphans = new();
        private readonly object _lock = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            lock (_lock)
            {
                var definition = new ConfigDefinition(section, key);
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                _entries[definition] = entry;
                if (_orphans.Remove((section, key), out var text))
                {
                    var save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(text);
                    SaveOnConfigSet = save;
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var key = line[..eq].Trim();
                    var value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(new ConfigDefinition(section, key), out var entry)) entry.SetSerializedValue(value);
                    else _orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var lines = new List<string>();
                foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
                {
                    lines.Add($"[{group.Key}]");
                    foreach (var entry in group)
                    {
                        // Only the description is written above each key; BepInEx also writes a
                        // file header and the setting type and default value as comment lines.
                        if (!string.IsNullOrEmpty(entry.Description)) lines.Add($"## {entry.Description}");
                        lines.Add($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    }
                    lines.Add("");
                }
                foreach (var ((section, key), value) in _orphans)
                    lines.AddRange(new[] { $"[{section}]", $"{key} = {value}", "" });
                File.WriteAllLines(ConfigFilePath, lines);
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        private sealed class DefinitionComparer : IEqualityComparer<ConfigDefinition>
        {
            public bool Equals(ConfigDefinition a, ConfigDefinition b) => a.Section == b.Section && a.Key == b.Key;
            public int GetHashCode(ConfigDefinition d) => HashCode.Combine(d.Section, d.Key);
        }
    }
}
