// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Configuration), which the
// user installs into the game: plugin metadata, a console log and .cfg settings files.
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

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description, DefaultText;
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        // Setting a value saves the file.
        public T Value
        {
            get => _value;
            // Every set saves the whole file, even when the value is unchanged, and raises no
            // SettingChanged event. BepInEx ignores a value equal to the current one and raises
            // SettingChanged when the value changes.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Text => Format(_value);

        internal static string Format(T value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    // Settings in sections of "Key = value" lines; the file is written with every bound setting.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by the first Bind.
        /// BepInEx writes it during construction when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('='))
                    _read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException)
                {
                }
            }
            var entry = new ConfigEntry<T>(this, value)
            {
                Section = section, Key = key, Description = description, DefaultText = ConfigEntry<T>.Format(defaultValue),
            };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append($"[{group.Key}]\n\n");
                foreach (var e in group)
                    text.Append($"## {e.Description}\n# Default value: {e.DefaultText}\n{e.Key} = {e.Text}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This path is relative, so the file lands under the working directory. BepInEx gives an
        /// absolute path under its own folder.
        /// </summary>
        public static string ConfigPath => Path.Combine("BepInEx", "config");
    }

    // Info, Config and Logger are ready before the plugin's Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
