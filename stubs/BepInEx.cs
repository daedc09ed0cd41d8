// Stand-in for the BepInEx 5 loader, not BepInEx: the attributes, BaseUnityPlugin with Config and
// Logger, a ConfigFile saved to and read back from BepInEx/config/GUID.cfg, range clamping, keyboard
// shortcuts on Input, a log printed like BepInEx's, and a Chainloader that loads plug-ins onto one
// manager object, each after the plug-ins it depends on.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Takes plug-in types directly, where BepInEx finds plug-ins by scanning assemblies in its
        /// plugins folder.
        /// </summary>
        public static GameObject Load(params Type[] types)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            void LoadPlugin(Type type)
            {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                if (!PluginInfos.TryAdd(info.Metadata.GUID, info)) return;
                // A hard dependency missing from types is passed over and the plug-in still loads,
                // unlike BepInEx, which skips a plug-in whose hard dependency is absent.
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var other)) LoadPlugin(other);
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            foreach (var type in types) LoadPlugin(type);
            return manager;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>Every line logged so far, as printed.</summary>
        public static readonly List<string> Lines = new();
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{sourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            ((T)value).CompareTo(minValue) < 0 ? minValue : ((T)value).CompareTo(maxValue) > 0 ? maxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    /// <summary>
    /// Holds a main key only; BepInEx's shortcut also takes modifier keys, which IsDown requires to
    /// be held.
    /// </summary>
    public readonly struct KeyboardShortcut(KeyCode mainKey)
    {
        public KeyCode MainKey { get; } = mainKey;
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => value = defaultValue;

        public T Value
        {
            get => value;
            // No SettingChanged event is raised on a change, unlike BepInEx's ConfigEntry.
            set
            {
                var clamped = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.Save();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            // Text that does not read as T leaves the value as it was.
            set
            {
                try
                {
                    Value = (T)(typeof(T) == typeof(KeyboardShortcut) ? new KeyboardShortcut(Enum.Parse<KeyCode>(value))
                        : typeof(T).IsEnum ? Enum.Parse(typeof(T), value)
                        : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException) { }
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        /// <summary>
        /// saveOnInit is ignored, so a missing file first appears at the first Bind; BepInEx writes
        /// it at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var split)
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text)) entry.Text = text;
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(section =>
                section.SelectMany(e => new[] { "", "## " + e.Description.Description, $"{e.Key} = {e.Text}" })
                    .Prepend($"[{section.Key}]").Append("")));
        }
    }
}
