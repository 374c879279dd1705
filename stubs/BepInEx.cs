// Stand-in for the BepInEx 6 IL2CPP loader: the plug-in attribute and base class, the config file in
// Paths.ConfigPath (a real .cfg a user edits) and the log source, with the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // Set by the loader before any plug-in is created.
        public static string ConfigPath { get; set; } = "";
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // As the loader does: the log source is named after the plug-in, the config file after its GUID.
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info, Log);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) => _name = name;
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{_name,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values are dropped here; BepInEx keeps them and clamps or checks each
        /// bound or set value against them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
        }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultValue;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        internal override string Text => ConfigFile.Write(_value);
    }

    // The plug-in's .cfg file: read once when created, written again at each bind and each change of a value.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly ManualLogSource _log;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path, BepInPlugin owner, ManualLogSource log)
        {
            _path = path;
            _owner = owner;
            _log = log;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var i = line.IndexOf('=');
                    _read[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    _log.LogWarning($"Config value of {section}.{key} \"{text}\" could not be read; the default {Write(defaultValue)} is used.");
                }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description.Description, DefaultValue = defaultValue };
            // A second Bind of the same section and key adds another entry here, so Save writes it
            // twice; BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal void Save()
        {
            var lines = new List<string> { $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}", $"## Plugin GUID: {_owner.GUID}" };
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    // BepInEx also writes a "# Setting type" line between the description and the
                    // default value; this stub does not.
                    lines.Add("## " + e.Description);
                    lines.Add($"# Default value: {Write(e.DefaultValue)}");
                    lines.Add($"{e.Key} = {e.Text}");
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
