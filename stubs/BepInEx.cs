// Stand-in for BepInEx (BepInEx, .Configuration, .Logging, .Bootstrap): an in-memory ConfigFile with
// clamped values and change events, KeyboardShortcut, a log source that writes each line to the
// console, the plug-in attributes and the chainloader's PluginInfos. Not BepInEx: nothing is written
// to disk; the host (example/) does the chainloader's loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the host before the plug-in's component is added, as the chainloader does.</summary>
        public static PluginInfo Loading;
        public PluginInfo Info { get; }
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // With Loading null, this stub still builds a plug-in, with no Info and a logger named
            // after its type. BepInEx reads the BepInPlugin attribute itself and throws when that
            // attribute is missing.
            Info = Loading;
            if (Info != null) Info.Instance = this;
            Logger = new ManualLogSource(Info?.Metadata?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line written, for whoever reads the log.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];
        public KeyboardShortcut(KeyCode main, params KeyCode[] modifiers) { MainKey = main; this.modifiers = modifiers; }
        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Takes any section and key as given. BepInEx throws an ArgumentException for names that
        /// contain characters such as '=', '[' or ']', or that start or end with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Takes min and max as given. BepInEx throws an ArgumentException unless min is lower than
        /// max.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptable = null) { Description = description; AcceptableValues = acceptable; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; internal set; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T> { Definition = def, Description = description };
            e.Value = defaultValue;
            e.DefaultValue = e.Value;
            entries[def] = e;
            return e;
        }

        public bool TryGetEntry<T>(ConfigDefinition def, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(def, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public int Count => entries.Count;
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
