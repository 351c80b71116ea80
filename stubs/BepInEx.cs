// Stand-in for the BepInEx plugin loader (a host program, not served here): the plugin base class with
// its Config and Logger, the plugin attributes, a plain .cfg file of bound settings, a log source
// writing to standard output, and the main-thread invoker.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds each plugin's .cfg; the host sets it before loading plugins.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class ThreadingHelper
    {
        /// <summary>Runs what it is handed on the engine's main loop (MainLoop.Step).</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainLoopInvoker();

        private sealed class MainLoopInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => !MainLoop.IsMainThread;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var done = new TaskCompletionSource<object>();
                MainLoop.Post(() =>
                {
                    try
                    {
                        done.SetResult(method.DynamicInvoke(args));
                    }
                    catch (Exception e)
                    {
                        done.SetException(e);
                    }
                });
                return done.Task;
            }

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            public object Invoke(Delegate method, object[] args) =>
                InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output, with the level padded to seven characters; in
            // BepInEx a log source does not print anything itself but raises log events, which the
            // registered log listeners write to the console and the log file.
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file: "[Section]" lines, "Key = value" lines, and "#" comment lines holding each
    /// setting's description. The file is what users edit.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> m_saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (File.Exists(configPath)) m_saved = Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Raised after an entry's own SettingChanged.</summary>
        public event EventHandler SettingChanged;

        /// <summary>Binds a setting, taking the value already saved in the file, and saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_saved.TryGetValue((section, key), out string raw)) entry.Load(raw);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Rereads the file into the same entries; raises SettingChanged for each that changed.</summary>
        public void Reload()
        {
            m_saved = Read();
            List<ConfigEntryBase> changed = m_entries
                .Where(e => m_saved.TryGetValue((e.Section, e.Key), out string raw) && e.Load(raw))
                .ToList();
            foreach (ConfigEntryBase entry in changed)
            {
                entry.OnSettingChanged();
            }
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    // Each setting gets only its description line and its key and value; a BepInEx
                    // config file also starts with a header naming the plugin, and adds comment
                    // lines giving each setting's type and default value.
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialize()).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> Read()
        {
            var saved = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return saved;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        public event EventHandler SettingChanged;

        internal abstract string Serialize();

        /// <summary>Takes a value from the file's text without saving; true when the value changed.</summary>
        internal abstract bool Load(string raw);

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, description)
        {
            m_value = defaultValue;
        }

        /// <summary>Setting a new value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.Save();
                OnSettingChanged();
            }
        }

        internal override string Serialize() =>
            m_value is bool b ? (b ? "true" : "false") : Convert.ToString(m_value, CultureInfo.InvariantCulture);

        internal override bool Load(string raw)
        {
            T value;
            try
            {
                value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return false;
            }

            if (Equals(m_value, value)) return false;
            m_value = value;
            return true;
        }
    }
}
