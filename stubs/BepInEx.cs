// Stand-in for BepInEx, the plugin loader: plugin attributes, the plugin base class with its info, logger
// and config file, and the loader's list of plugins. The config file is read with ini-parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped, so the attribute has no Version property; BepInEx keeps
        /// it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        // The loader here takes the host's order of loading as it is.
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BaseUnityPlugin instance, string location) => (Instance, Location) = (instance, location);

        public BaseUnityPlugin Instance { get; }
        public string Location { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The loader's part: a new plugin is listed under its GUID, with its config under BepInEx/config.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(this, GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level} : {_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        // The file as the user left it, read before the first Bind writes it anew.
        private readonly IniParser.Model.IniData? _stored;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _stored = File.Exists(ConfigFilePath) ? Read() : null;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value the user already wrote wins over the default; the file is then written with every setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, configDescription) { Value = defaultValue };
            if (_stored?[section]?[key] is { } text)
            {
                entry.SetSerializedValue(text);
            }

            // Binding the same section and key twice adds a second entry here. BepInEx returns the
            // entry already bound, and throws if its type differs.
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Throws when the file cannot be read or parsed; the settings are then as they were.
        public void Reload()
        {
            var data = Read();
            foreach (var entry in _entries)
            {
                if (data[entry.Section][entry.Key] is { } text)
                {
                    entry.SetSerializedValue(text);
                }
            }
        }

        private IniParser.Model.IniData Read()
        {
            var parser = new FileIniDataParser();
            parser.Parser.Configuration.CommentString = "#";
            return parser.ReadFile(ConfigFilePath);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    // Only the description comment is written. BepInEx also writes the setting's
                    // type, its default value and its acceptable values.
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    writer.WriteLine();
                }
            }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// No check that minValue is at most maxValue. BepInEx throws an ArgumentException when
        /// minValue is greater.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (_minValue, _maxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description) =>
            (Section, Key, Description) = (section, key, description);

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// A text that cannot be converted throws out of this method. BepInEx catches that, logs a
        /// warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string text) =>
            BoxedValue = Convert.ChangeType(text.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value = default!;

        internal ConfigEntry(string section, string key, ConfigDescription description)
            : base(section, key, description)
        {
        }

        // A value outside the setting's acceptable range is clamped into it.
        public T Value
        {
            get => _value;
            // Setting Value neither saves the file nor raises SettingChanged. BepInEx does both,
            // saving on set by default.
            set => _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }
    }
}
