// Stand-in for BepInEx, the game's plug-in loader: the plug-in attributes, BaseUnityPlugin, the
// config file, log sources and a Chainloader that loads one plug-in type. It is not BepInEx: it
// holds only what EvnoFen, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Dependencies have no flags or minimum version here, so Load treats every one as hard,
        /// unlike BepInEx, where a soft dependency may be missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // The config path is relative to the working directory here, while BepInEx places it
            // under its own config folder in the game's directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Empty here, unlike BepInEx, whose PluginInfo carries the plug-in's metadata, instance and
    /// location.
    /// </summary>
    public sealed class PluginInfo
    {
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        private static GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Refuses a plug-in whose hard dependency is missing; otherwise records it and adds it to
        /// the manager object, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var missing = pluginType.GetCustomAttributes<BepInDependency>()
                .Select(dependency => dependency.DependencyGUID)
                .Where(guid => !PluginInfos.ContainsKey(guid))
                .ToList();
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            PluginInfos[metadata.GUID] = new PluginInfo();
            if (!_manager) _manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)_manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>
        /// Every line that any source logged, so that the host's part can read it.
        /// </summary>
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && equals > 0) _fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Takes the file's value when it has one, kept inside the acceptable values, then writes
        /// the file with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes a new entry, so binding one key twice writes it twice; BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                try
                {
                    // Only a FormatException is caught: an overflowing number, or an enum that
                    // Convert can't read, throws out of Bind, while BepInEx logs a warning and
                    // keeps the default.
                    entry.SetSilently((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                {
                    lines.Add("");
                    lines.Add($"## {entry.Description.Description}");
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"# Default value: {Format(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) lines.Add($"# {entry.Description.AcceptableValues.ToDescriptionString()}");
                    lines.Add($"{entry.Key} = {Format(entry.BoxedValue)}");
                }
                lines.Add("");
            }
            // Only bound entries are written, so a file value whose key is never bound is lost on
            // save, while BepInEx writes such orphaned entries back.
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected init; }
        public string Key { get; protected init; }
        public ConfigDescription Description { get; protected init; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
            _defaultValue = defaultValue;
            SetSilently(defaultValue);
        }

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);
        public override object DefaultValue => _defaultValue;
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                var previous = _value;
                SetSilently(value);
                if (Equals(previous, _value)) return;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetSilently(T value) =>
            _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Nothing checks that min is below max, which BepInEx's constructor enforces by
            // throwing.
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value) =>
            _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {_minValue} to {_maxValue}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _acceptableValues;

        /// <summary>
        /// An empty list is accepted here, and Clamp then throws on index 0; BepInEx's constructor
        /// refuses an empty list.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => _acceptableValues = acceptableValues;

        public override object Clamp(object value) =>
            _acceptableValues.Contains((T)value) ? value : _acceptableValues[0];

        public override string ToDescriptionString() => $"Acceptable values: {string.Join(", ", _acceptableValues)}";
    }
}
