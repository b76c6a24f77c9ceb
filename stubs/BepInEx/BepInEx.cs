// Stand-in for BepInEx, the plugin loader that hosts the plugin (plugin attributes, BaseUnityPlugin and
// its configuration file, kept in memory); not part of the plugin.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Key { get; }
        /// <summary>
        /// Keeps only the key. BepInEx's ConfigDefinition also holds the section, and it rejects
        /// keys containing characters such as '=' or a line break.
        /// </summary>
        public ConfigDefinition(string key) { Key = key; }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition; Description = description ?? new ConfigDescription("");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description) { value = Clamp(defaultValue); }

        // Values outside the description's acceptable range are clamped, as BepInEx does.
        public T Value
        {
            get => value;
            // Setting a value here raises no SettingChanged event and writes nothing. In BepInEx a
            // changed value raises that event and, by default, saves the file.
            set => this.value = Clamp(value);
        }
        private T Clamp(T raw) => Description.AcceptableValues is { } range ? (T)range.Clamp(raw) : raw;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new();

        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            ConfigEntry<T> entry = new(new ConfigDefinition(key), defaultValue, configDescription);
            entries[id] = entry;
            return entry;
        }
    }
}
