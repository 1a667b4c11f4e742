// Stand-in for BepInEx: plug-in base class, console logger, settings in BepInEx/config/<GUID>.cfg
// under the game folder (the current folder), and the Chainloader for BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx's attribute keeps it as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;
        public ManualLogSource(string name) { m_name = name; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + m_name + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + m_name + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // Creates each BepInPlugin class of BepInEx/plugins as a component, which runs its Awake.
        public static void Start()
        {
            if (ManagerObject != null) return;
            ManagerObject = new GameObject("BepInEx_Manager");
            // Only the .dll files directly in BepInEx/plugins are loaded, in the order the files
            // are found; BepInEx also searches subfolders and orders plug-ins by their declared
            // dependencies.
            foreach (var dll in Directory.GetFiles("BepInEx/plugins", "*.dll"))
                foreach (var t in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
                    ManagerObject.AddComponent(t);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) { return o is ConfigDefinition d && d.Section == Section && d.Key == Key; }
        public override int GetHashCode() { return (Section + "]" + Key).GetHashCode(); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;
        /// <summary>
        /// There is no check that the minimum lies below the maximum; BepInEx throws an
        /// ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { m_min = minValue; m_max = maxValue; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; internal set; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() { return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }

        public void SetSerializedValue(string value)
        {
            // A value that fails to convert is dropped silently, and only a FormatException is
            // caught; BepInEx catches any failed conversion, logs a warning and ignores the value.
            try { BoxedValue = Convert.ChangeType(value, BoxedValue.GetType(), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        internal ConfigEntry(T value) { m_value = value; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                File.OnSettingChanged(this);
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_read = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public ICollection<ConfigDefinition> Keys => m_entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            var e = new ConfigEntry<T>(defaultValue) { File = this, Definition = def, Description = configDescription };
            // Binding the same key twice replaces the first entry here, whereas BepInEx returns
            // the entry that is already bound.
            m_entries[def] = e;
            if (m_read.TryGetValue(def, out var read)) e.SetSerializedValue(read);
            Save();
            return e;
        }

        // Reads the file again: each bound setting takes the file's value, then ConfigReloaded.
        public void Reload()
        {
            m_read.Clear();
            var section = "";
            if (File.Exists(ConfigFilePath))
                foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (!line.StartsWith("#") && eq > 0) m_read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            foreach (var kv in m_read)
                if (m_entries.TryGetValue(kv.Key, out var e)) e.SetSerializedValue(kv.Value);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var e in m_entries.Values)
            {
                if (e.Definition.Section != section) sb.Append('[').Append(section = e.Definition.Section).AppendLine("]").AppendLine();
                sb.Append("## ").AppendLine(e.Description.Description).Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs { ChangedSetting = entry });
            if (SaveOnConfigSet) Save();
        }
    }
}
