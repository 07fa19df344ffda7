// Stand-in for BepInEx 5's configuration (BepInEx.dll, BepInEx.Configuration): ConfigFile with Bind and TryGetEntry,
// ConfigDefinition and ConfigEntry<T>. Entries are kept in memory; nothing is read from or written to disk.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, object> entries = new Dictionary<ConfigDefinition, object>();

        /// <summary>The entry of that section and key, made with the default value the first time.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out object existing))
            {
                if (existing is ConfigEntry<T> typed) return typed;
                throw new InvalidOperationException("The setting " + definition + " is already bound with another type");
            }
            var entry = new ConfigEntry<T>(definition, defaultValue);
            entries.Add(definition, entry);
            return entry;
        }

        /// <summary>False when no entry of that section, key and type has been bound.</summary>
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out object existing) ? existing as ConfigEntry<T> : null;
            return entry != null;
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object other) { return Equals(other as ConfigDefinition); }
        public override int GetHashCode() { return Section.GetHashCode() * 31 + Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }
    }
}
