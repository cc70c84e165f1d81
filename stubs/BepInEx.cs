// Stand-in for the BepInEx 6 IL2CPP mod loader: plug-in metadata, the plug-in base class with its
// log and config file, and the loader that creates the plug-in class and calls Load.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Where config files land: BepInEx/config beside the running program.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The loader keeps its interpolated-string log handlers here; the stand-in logs objects.</summary>
    internal static class HandlerNamespace { }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>Writes to the console as the loader's console log does.</summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>The player's setting; the host may change it while running.</summary>
        public T Value { get; set; }
    }

    /// <summary>A `[Section]` / `Key = value` file: read when present, rewritten with every bound
    /// setting, its description and default, whenever a setting is bound.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> stored = new();
        /// <summary>Bound settings in the order bound, each with how it is written to the file.</summary>
        private readonly List<(string Section, string Key, object Entry, Func<string> Text)> bound = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var split)
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = bound.Find(item => item.Section == section && item.Key == key);
            if (existing.Entry != null) return (ConfigEntry<T>)existing.Entry;
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            var entry = new ConfigEntry<T>(value);
            bound.Add((section, key, entry, () =>
                $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n"));
            Save();
            return entry;
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var lines = new List<string> { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", $"## Plugin GUID: {owner.GUID}", "" };
            foreach (var group in bound.GroupBy(item => item.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                lines.AddRange(group.Select(item => item.Text()));
            }
            File.WriteAllText(path, string.Join("\n", lines));
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static UnityEngine.GameObject manager;

        /// <summary>Gives the plug-in its log and its config file, both named from its [BepInPlugin].</summary>
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Creates the component through its pointer constructor on the loader's persistent object.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!manager)
            {
                manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            manager.Attach((UnityEngine.Component)(object)component);
            return component;
        }
    }

    public static class IL2CPPChainloader
    {
        /// <summary>Creates the class marked [BepInPlugin] in the assembly and calls its Load.</summary>
        public static BasePlugin LoadPlugin(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}
