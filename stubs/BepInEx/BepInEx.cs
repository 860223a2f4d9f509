// Stand-in for BepInEx: BaseUnityPlugin with its Config (a .cfg file under Paths.ConfigPath, saved when a value is
// set and read back at the next start) and Logger (prints to the console), Paths and the BepInPlugin attribute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub builds the path from the working directory and lets it be set; in BepInEx it
        /// is fixed at startup under the game's folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub only prints to the console; BepInEx passes log events to its listeners, which
        /// include the console and a log file.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string SerializedValue { get; set; }
        public abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T defaultValue) { _file = file; DefaultValue = defaultValue; _value = defaultValue; }

        public T Value
        {
            get { return _value; }
            set
            {
                // The stub has no AcceptableValues clamping before this comparison, unlike
                // BepInEx.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string SerializedValue
        {
            get { return ToText(_value); }
            // This stub parses with Convert.ChangeType rather than BepInEx's TOML type converter,
            // so enum types are not read back as BepInEx reads them.
            set { _value = (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture); }
        }

        public override string DefaultText { get { return ToText(DefaultValue); } }

        static string ToText(T v) { return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            lock (_entries)
            {
                var found = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (found != null) return (ConfigEntry<T>)found;
                var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
                string text;
                if (_orphans.TryGetValue(section + "\n" + key, out text))
                {
                    try { entry.SerializedValue = text; } catch (FormatException) { }
                    _orphans.Remove(section + "\n" + key);
                }
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Split('\n')[0])).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                        // The stub omits the plugin header and the "# Setting type:" line that
                        // BepInEx writes for each entry.
                        sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(e.SerializedValue).Append("\n\n");
                    }
                    foreach (var kv in _orphans.Where(kv => kv.Key.Split('\n')[0] == section))
                        sb.Append(kv.Key.Split('\n')[1]).Append(" = ").Append(kv.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }
}
