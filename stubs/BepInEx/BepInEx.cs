// Stand-in for the BepInEx mod loader: plugin attributes, the config file, the log and the
// chainloader that puts each plugin on a game object and runs its Awake.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the text given; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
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
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        /// <summary>
        /// Both are made on first use here, whereas BepInEx makes Config and Logger in the plugin's
        /// constructor, which throws when the class lacks a BepInPlugin attribute.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), Metadata);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Stand-in for the loader's start: loads the plugin types in order, each on a new game
        /// object with its Awake run.
        /// </summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            // Types load in the order passed, each on its own game object, and BepInDependency is
            // ignored; BepInEx sorts plugins by dependency, skips one whose hard dependency is
            // missing and hosts all on one manager object.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                var host = new GameObject(metadata.GUID);
                info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                Debug.Log($"[Chainloader] Loaded {metadata.Name} {metadata.Version}");
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes to the console only; BepInEx hands messages to its log listeners, which also
        /// write the LogOutput.log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object BoxedValue { get; }
        internal abstract object BoxedDefault { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting it neither saves the file nor raises a change event, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override object BoxedValue => Value;
        internal override object BoxedDefault => DefaultValue;
    }

    /// <summary>
    /// A settings file of sections and "Key = Value" lines. A bound key takes the value written in
    /// the file, or its default when missing; the file is then written again with every bound key
    /// and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> fileValues = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            Debug.Log($"[Config] Settings file: {path}{(File.Exists(path) ? "" : " (written with defaults)")}");
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') is int eq && eq > 0)
                    fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            // Binding the same key again adds a second entry here; BepInEx returns the entry
            // already bound.
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    Debug.LogWarning($"[Config] {section}.{key}: '{text}' is not a {typeof(T).Name}; using {defaultValue}");
                }
            }
            Save();
            return entry;
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keys in the file that no Bind has claimed are dropped on rewrite; BepInEx keeps such
        /// orphaned entries and writes them back.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            writer.WriteLine($"## Plugin GUID: {owner.GUID}");
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine();
                writer.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    writer.WriteLine();
                    foreach (string line in e.Description.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                        writer.WriteLine("## " + line);
                    writer.WriteLine($"# Setting type: {e.BoxedDefault.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(e.BoxedDefault)}");
                    string value = fileValues.TryGetValue((e.Section, e.Key), out string kept) ? kept : Format(e.BoxedValue);
                    writer.WriteLine($"{e.Key} = {value}");
                }
            }
        }
    }
}
