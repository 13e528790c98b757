// Stand-in for BepInEx's plugin base, attribute, paths and chainloader, written from the plugin's calls
// and from what the example host needs to load a plugin as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, the constructor fills these, so the plugin's Awake can use them.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads every plugin DLL under root/plugins onto one hidden manager object that survives scene
        // loads, the way BepInEx starts plugins when the game boots.
        public static void Start(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(Paths.ConfigPath);
            var manager = new GameObject("BepInEx_Manager");
            manager.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    Log.LogMessage("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                    PluginInfos[metadata.GUID] = plugin.Info;
                }
            }

            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // This stub writes every message straight to the console; in BepInEx a log source only
            // raises an event, and the registered listeners, such as the console and disk logs,
            // write it out.
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public string Description { get; }

        public T Value
        {
            get { return _value; }
            set
            {
                // This stub saves on every set, even of an unchanged value, and raises no
                // SettingChanged event, which BepInEx's entries raise on a change.
                _value = value;
                _file.Save();
            }
        }

        internal void Load(string text)
        {
            // An unreadable value falls back to the default, as BepInEx does.
            try
            {
                _value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                _value = DefaultValue;
            }
        }

        internal string Write()
        {
            return "## " + Description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + Format(DefaultValue)
                + "\n" + Key + " = " + Format(_value) + "\n";
        }

        private static string Format(T value)
        {
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<Func<string>> _writers = new List<Func<string>>();
        private readonly List<string> _sections = new List<string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored here, so nothing is written before the first Bind; BepInEx
            // writes a missing file at once when it is true.
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _stored[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // The value stored in the file wins; a missing one takes the default, and the file is rewritten
        // so that it lists every bound entry with its description.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second entry and a second line here;
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue(section + "." + key, out string text))
            {
                entry.Load(text);
            }
            else
            {
                entry.Load(Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture));
            }

            _sections.Add(section);
            _writers.Add(entry.Write);
            Save();
            return entry;
        }

        /// <summary>
        /// Entries are written in bind order and stored keys that no entry binds are dropped;
        /// BepInEx sorts by section and keeps such orphaned values.
        /// </summary>
        public void Save()
        {
            var text = new System.Text.StringBuilder();
            string current = null;
            for (int i = 0; i < _writers.Count; i++)
            {
                if (_sections[i] != current)
                {
                    current = _sections[i];
                    text.Append("[" + current + "]\n\n");
                }

                text.Append(_writers[i]()).Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
