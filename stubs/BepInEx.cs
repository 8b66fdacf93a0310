// Stand-in for BepInEx, the game's plug-in loader: the plug-in base class, paths, logging and the .cfg settings file.
// The settings file work is real: the .cfg is read, written and reloaded as BepInEx does it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped in this stub, whereas BepInEx's attribute also keeps them
        /// as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }

    /// <summary>
    /// ConfigPath can be set in this stub, so tests can move the .cfg; in BepInEx plug-ins can only
    /// read it.
    /// </summary>
    public static class Paths
    {
        // As in a game folder: BepInEx/config under the current folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        // There is no main-thread loop here to hand events to: they are raised on the thread that reports them.
        public static ISynchronizeInvoke SynchronizingObject => null;
    }

    public class UnityInput
    {
        public static UnityInput Current { get; } = new();
        public IEnumerable<KeyCode> SupportedKeyCodes => Enum.GetValues<KeyCode>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63,
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        /// <summary>
        /// Writes straight to standard error, whereas BepInEx hands the entry to its registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check on the bounds here, whereas BepInEx's constructor throws when the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => Equals(Clamp(value), value);
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description) => value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                // Setting a value here only raises SettingChanged; in BepInEx the entry's
                // ConfigFile also saves the .cfg on each change by default.
                var clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped))
                    return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly object ioLock = new();
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> valuesAtStart;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            valuesAtStart = Read();
        }

        public string ConfigFilePath { get; }

        // The value comes from the .cfg when it holds one, else the default; the .cfg is written with the new setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            if (valuesAtStart.TryGetValue(entry.Definition, out var text))
                entry.BoxedValue = FromText(text, typeof(T));
            entries.Add(entry);
            Save();
            return entry;
        }

        // Every value is read before any is set: a value that cannot be read throws and changes nothing.
        public void Reload()
        {
            lock (ioLock)
            {
                // BepInEx instead logs a warning for a value it cannot parse, skips that one and
                // still applies the rest.
                var values = Read();
                var read = entries.Where(entry => values.ContainsKey(entry.Definition))
                    .Select(entry => (entry, value: FromText(values[entry.Definition], entry.SettingType))).ToList();
                foreach (var (entry, value) in read)
                    entry.BoxedValue = value;
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringBuilder();
                foreach (var section in entries.GroupBy(entry => entry.Definition.Section))
                {
                    text.AppendLine($"[{section.Key}]").AppendLine();
                    foreach (var entry in section)
                    {
                        text.AppendLine("## " + entry.Description.Description)
                            .AppendLine("# Setting type: " + entry.SettingType.Name)
                            .AppendLine("# Default value: " + ToText(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        text.AppendLine($"{entry.Definition.Key} = {ToText(entry.BoxedValue)}").AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    values[new ConfigDefinition(section, key.Trim())] = value.Trim();
            }
            return values;
        }

        private static string ToText(object value) => value is Vector3 vector
            ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", vector.x, vector.y, vector.z)
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object FromText(string text, Type type)
        {
            if (type != typeof(Vector3))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var parts = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            if (parts.Length != 3)
                throw new FormatException($"'{text}' is not three numbers");
            return new Vector3(parts[0], parts[1], parts[2]);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
    }
}
