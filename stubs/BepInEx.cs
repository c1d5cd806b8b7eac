// Stand-in for BepInEx's plug-in attributes, BaseUnityPlugin, config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        // Set by the host; defaults to ./BepInEx/config.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Section) * 31 + StringComparer.Ordinal.GetHashCode(Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValue.Write(BoxedValue, SettingType);

        // Sets the value from file text without saving; false (value kept) when it does not parse.
        internal abstract bool LoadSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public new T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override bool LoadSerialized(string text)
        {
            if (!ConfigValue.TryParse(text, typeof(T), out object parsed)) return false;
            _value = (T)parsed;
            return true;
        }
    }

    // Invariant text form of setting values.
    internal static class ConfigValue
    {
        public static string Write(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case string s: return s;
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParse(string text, Type type, out object result)
        {
            result = null;
            text = text?.Trim() ?? "";
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { result = text; return true; }
            if (type == typeof(bool)) { bool ok = bool.TryParse(text, out bool b); result = b; return ok; }
            if (type == typeof(int)) { bool ok = int.TryParse(text, NumberStyles.Integer, inv, out int i); result = i; return ok; }
            if (type == typeof(float)) { bool ok = float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv, out float f); result = f; return ok; }
            try
            {
                result = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, inv);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Every key/value last read from the file, bound or not.
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            _owner = ownerMetadata;
            ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            lock (_lock)
            {
                if (_entries.TryGetValue(def, out var existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException($"{def} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, new ConfigDescription(description));
                if (_read.TryGetValue(def, out string text)) entry.LoadSerialized(text);
                _entries.Add(def, entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Re-reads the file and applies it to bound entries; keys missing from the file keep their value.
        public void Reload()
        {
            lock (_lock)
            {
                ReadFile();
                foreach (var entry in _entries.Values)
                {
                    if (_read.TryGetValue(entry.Definition, out string text)) entry.LoadSerialized(text);
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, Render());
            }
        }

        private void ReadFile()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Sections and keys in ordinal order; unbound keys read from the file are kept in place.
        private string Render()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            var keys = _entries.Keys.Concat(_read.Keys).Distinct().ToList();
            foreach (var section in keys.Select(k => k.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var def in keys.Where(k => k.Section == section).OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        string desc = entry.Description.Description;
                        if (desc.Length > 0)
                        {
                            foreach (string line in desc.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
                        }
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigValue.Write(entry.DefaultValue, entry.SettingType));
                        sb.AppendLine(def.Key + " = " + entry.GetSerializedValue());
                    }
                    else
                    {
                        sb.AppendLine(def.Key + " = " + _read[def]);
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (WriteLock) Console.Out.WriteLine(line);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
