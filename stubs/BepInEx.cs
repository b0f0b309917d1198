// Stand-in for BepInEx 5: plug-in attributes, BaseUnityPlugin, a console log source, a plain INI
// config file (<ConfigPath>/<GUID>.cfg) and a Chainloader whose LoadPlugin step the host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is discarded in this stub. BepInEx records it and loads dependencies
        /// first, so here the load order is just the order of the LoadPlugin calls.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host before plug-ins load.</summary>
        public static string ConfigPath { get; set; } = string.Empty;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in step: a GameObject for the plug-in, its Awake run, its info recorded.</summary>
        public static void LoadPlugin(Type pluginType)
        {
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            new GameObject(info.Metadata.GUID).AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        /// <summary>
        /// Writes only to the console. BepInEx passes log entries to its registered listeners, such
        /// as the console and LogOutput.log.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>INI file: [Section] headers, "Key = Value" lines, '#' comments.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), string> _descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                } else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('=')) {
                    int eq = line.IndexOf('=');
                    _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            _descriptions[(section, key)] = description;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            if (_values.TryGetValue((section, key), out string stored)) {
                try {
                    entry.SetSilently((T)Convert.ChangeType(stored, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
                } catch (Exception) {
                    Console.WriteLine($"[Warning:BepInEx] Invalid value '{stored}' for {section}.{key}; using the default.");
                }
            } else {
                Set(section, key, defaultValue);
            }
            return entry;
        }

        internal void Set(string section, string key, object value)
        {
            _values[(section, key)] = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            using var w = new StreamWriter(_path);
            foreach (var group in _values.GroupBy(kv => kv.Key.Item1)) {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var kv in group) {
                    if (_descriptions.TryGetValue(kv.Key, out string d)) w.WriteLine("## " + d);
                    w.WriteLine($"{kv.Key.Item2} = {kv.Value}");
                    w.WriteLine();
                }
            }
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _value = value;
        }

        internal void SetSilently(T value) => _value = value;

        public T Value
        {
            get => _value;
            // Setting Value here saves the file but raises no event. In BepInEx, ConfigEntry
            // raises SettingChanged when the value changes.
            set { _value = value; _file.Set(_section, _key, value); }
        }
    }
}
