// Stand-in for BepInEx, the game's plug-in loader: plug-in attributes and base class, the
// chainloader's list of loaded plug-ins, paths, logging and configuration files (.cfg: read when
// made, saved on bind and on change). Chainloader.Load is the stand-in's way to load a plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, while BepInEx keeps them as the dependency's
        /// GUID and minimum version.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub lets anyone set the path and defaults it to the working directory. BepInEx
        /// sets it itself, to the config folder under its own root.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plug-in as the loader does: a new object, the plug-in added (Awake).</summary>
        public static BaseUnityPlugin Load(Type plugin) =>
            (BaseUnityPlugin)new GameObject(plugin.FullName).AddComponent(plugin);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line any source logs, for the host to show.</summary>
        public static event Action<string> Written;
        readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        void Log(string level, object data) => Written?.Invoke($"[{level,-7}:{sourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// This stub accepts a minimum above the maximum; BepInEx's constructor throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override bool IsValid(object value) => value is T v && v.CompareTo(min) >= 0 && v.CompareTo(max) <= 0;
        public override object Clamp(object value) => value is T v ? v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        object value;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            value = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public object BoxedValue
        {
            get => value;
            set
            {
                var clamped = Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(value, SettingType);
        public void SetSerializedValue(string text) => BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { }

        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                foreach (var (section, key, value) in ReadPairs(File.ReadAllText(ConfigFilePath)))
                    orphans[new ConfigDefinition(section, key)] = value;
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.Remove(definition, out var saved))
            {
                try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(saved, typeof(T)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes the whole file at once, through a temporary file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var all = entries.ToDictionary(p => p.Key, p => (p.Value.Description.Description, p.Value.GetSerializedValue()));
            foreach (var orphan in orphans) all[orphan.Key] = ("", orphan.Value);
            foreach (var section in all.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var pair in section.OrderBy(p => p.Key.Key, StringComparer.Ordinal))
                {
                    // Only the description is written here. BepInEx also writes comment lines for
                    // the setting type, the default value and the acceptable range.
                    if (pair.Value.Item1.Length > 0) text.Append("## ").Append(pair.Value.Item1.Replace("\n", " ")).Append('\n');
                    text.Append(pair.Key.Key).Append(" = ").Append(pair.Value.Item2.Replace("\n", "\\n")).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var temporary = ConfigFilePath + ".tmp";
            File.WriteAllText(temporary, text.ToString());
            File.Move(temporary, ConfigFilePath, true);
        }

        /// <summary>The [Section] and Key = Value lines of a .cfg text; comments are skipped.</summary>
        internal static IEnumerable<(string Section, string Key, string Value)> ReadPairs(string text)
        {
            var section = "";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                if (split > 0) yield return (section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim().Replace("\\n", "\n"));
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// This stub's IsDown checks only that the listed modifiers are held. BepInEx's IsDown also
    /// fails when other keys are held down at the same time.
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>The main key first, then the modifiers: "B + LeftControl".</summary>
        public string Serialize() => MainKey == KeyCode.None ? "None"
            : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? "").Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>Down this frame, with every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            // Vectors are written here as "x, y" and read back from comma lists, while BepInEx
            // stores them as Unity JSON, such as {"x":0.0,"y":120.0}.
            if (type == typeof(Vector2)) { var v = (Vector2)value; return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", v.x, v.y); }
            if (type == typeof(Vector3)) { var v = (Vector3)value; return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z); }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value ?? "";
            if (type == typeof(bool)) return bool.Parse(value.Trim());
            if (type.IsEnum) return Enum.Parse(type, value.Trim(), true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Vector2) || type == typeof(Vector3))
            {
                var parts = value.Trim('(', ')', ' ').Split(',').Select(p => float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (parts.Length != (type == typeof(Vector2) ? 2 : 3)) throw new FormatException("Expected " + type.Name + ": " + value);
                return type == typeof(Vector2) ? new Vector2(parts[0], parts[1]) : new Vector3(parts[0], parts[1], parts[2]);
            }
            if (type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long))
                return Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
            throw new ArgumentException("Unsupported setting type " + type.Name);
        }
    }
}
