// Stand-in for the BepInEx plug-in loader, which can't be had here: only the members the mod and
// the example host call, keeping settings in memory and writing log lines to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Only Name is kept, unlike BepInEx's own attribute, which also stores the GUID and a parsed
    /// Version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile();
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        /// <summary>
        /// Log lines go straight to the console here, unlike BepInEx, which hands them to its
        /// registered log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings by section and key, held in memory.</summary>
    public class ConfigFile
    {
        /// <summary>
        /// Settings live only in this dictionary and are never read from or written to a file,
        /// unlike BepInEx's ConfigFile, which keeps them in a .cfg file.
        /// </summary>
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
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
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        /// <summary>The value as a config editor sets it.</summary>
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Raised when Value is set to another value.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, description)
        {
            value = defaultValue;
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get { return value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue) { this.minValue = minValue; this.maxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            if (maxValue.CompareTo(value) < 0) return maxValue;
            return value;
        }
    }

    /// <summary>Turns bool and float settings into text and back, in the invariant culture.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only bool has its own case here, and any other type goes through Convert.ChangeType,
        /// unlike BepInEx, which uses a converter registered for each supported type.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
