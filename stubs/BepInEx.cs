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
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A setting's section and key.</summary>
    internal struct ConfigDefinition
    {
        internal string Section, Key;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal ConfigDefinition Definition;
        internal string Description;
        internal abstract Type SettingType { get; }
        internal abstract object Default { get; }
        internal abstract object Boxed { get; }
        /// <summary>Sets the value from file text without saving; an unparsable text keeps it.</summary>
        internal abstract void LoadSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T _value, DefaultValue;
        internal override Type SettingType => typeof(T);
        internal override object Default => DefaultValue;
        internal override object Boxed => _value;

        public T Value
        {
            get => _value;
            // No SettingChanged event is raised here, while BepInEx raises one whenever the value
            // changes.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override void LoadSerialized(string text)
        {
            if (ConfigValue.TryParse(text, typeof(T), out object parsed)) _value = (T)parsed;
        }
    }

    // Invariant text form of setting values.
    internal static class ConfigValue
    {
        public static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static bool TryParse(string text, Type type, out object result)
        {
            result = null;
            text = text.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { result = text; return true; }
            if (type == typeof(bool)) { bool ok = bool.TryParse(text, out bool b); result = b; return ok; }
            if (type == typeof(int)) { bool ok = int.TryParse(text, NumberStyles.Integer, inv, out int i); result = i; return ok; }
            // Every type other than string, bool and int is read as a float here; BepInEx converts
            // each supported type, enums included, with its own converter.
            bool parsed = float.TryParse(text, NumberStyles.Float, inv, out float f);
            result = f;
            return parsed;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Every key/value last read from the file, bound or not.
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition { Section = section, Key = key };
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { File = this, Definition = def, DefaultValue = defaultValue, _value = defaultValue, Description = description };
            if (_read.TryGetValue(def, out string text)) entry.LoadSerialized(text);
            _entries.Add(def, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file and applies it to bound entries; keys missing from the file keep their value.
        public void Reload()
        {
            ReadFile();
            foreach (var entry in _entries.Values)
                if (_read.TryGetValue(entry.Definition, out string text)) entry.LoadSerialized(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, Render());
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
                _read[new ConfigDefinition { Section = section, Key = line.Substring(0, eq).Trim() }] = line.Substring(eq + 1).Trim();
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
                        foreach (string line in entry.Description.Split('\n')) sb.AppendLine("## " + line);
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigValue.Write(entry.Default));
                        sb.AppendLine(def.Key + " = " + ConfigValue.Write(entry.Boxed));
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
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console here, while BepInEx hands each log event to its
            // registered listeners.
            Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
