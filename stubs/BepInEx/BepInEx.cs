// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): plug-in base class, config file, log and chainloader.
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
            this.Version = System.Version.Parse(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx folder; the host sets it.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] gets its type name as log source and config file name
            // in this stub, unlike BepInEx, which refuses to create such a plugin.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Written as BepInEx writes its console: level and source, then the text.</summary>
        public void Log(LogLevel level, object data) => UnityEngine.Debug.Log("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        internal string Serialized() => Convert(BoxedValue);
        internal static string Convert(object v) =>
            v is float f ? f.ToString("R", CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : System.Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            return System.Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Changed();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A config file in BepInEx's text form: sections, a commented description, type and default above each entry.</summary>
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub binds any type T, unlike BepInEx, which rejects types its config converter
            // cannot handle.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = ConfigEntryBase.Parse(text, typeof(T)); }
                catch (Exception) { }
            }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in entries)
                if (stored.TryGetValue((e.Section, e.Key), out string text))
                    try { e.BoxedValue = ConfigEntryBase.Parse(text, e.SettingType); } catch (Exception) { }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var w = new StringWriter { NewLine = "\n" };
            if (owner != null)
            {
                w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                w.WriteLine("## Plugin GUID: " + owner.GUID);
                w.WriteLine();
            }
            var written = new HashSet<(string, string)>();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine("[" + group.Key + "]");
                w.WriteLine();
                foreach (ConfigEntryBase e in group.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    written.Add((e.Section, e.Key));
                    if (!string.IsNullOrEmpty(e.Description)) w.WriteLine("## " + e.Description.Replace("\n", "\n## "));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + ConfigEntryBase.Convert(e.DefaultValue));
                    if (e.SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    w.WriteLine(e.Key + " = " + e.Serialized());
                    w.WriteLine();
                }
            }
            // Values in the file that no entry binds yet are kept, as BepInEx keeps orphaned entries.
            foreach (var orphan in stored.Where(p => !written.Contains(p.Key)).GroupBy(p => p.Key.Item1))
            {
                w.WriteLine("[" + orphan.Key + "]");
                w.WriteLine();
                foreach (var p in orphan) w.WriteLine(p.Key.Item2 + " = " + p.Value);
                w.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plug-ins from the plugins folder, as BepInEx's chainloader does.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Creates every [BepInPlugin] class of the plugin DLLs on one kept object: constructor, then Awake.</summary>
        public static void Start()
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            Directory.CreateDirectory(Paths.PluginPath);
            // Plugins are created in file-path order in this stub. BepInDependency and process
            // filters are ignored, unlike BepInEx's chainloader, which sorts plugins by their
            // dependencies.
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(path);
                    // An assembly already loaded under this name (by a test run, say) is the one used.
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(path);
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[BepInEx] Skipping " + path + ": " + e.Message); continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    // A duplicate GUID is skipped silently, keeping whichever was found first;
                    // BepInEx instead keeps the highest version and logs the skip.
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    UnityEngine.Debug.Log("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    try
                    {
                        var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        PluginInfos[meta.GUID] = plugin.Info;
                    }
                    catch (Exception e) { UnityEngine.Debug.LogError("[Error  :   BepInEx] Error loading [" + meta.Name + "]: " + (e.InnerException ?? e)); }
                }
            }
            UnityEngine.Debug.Log("[Message:   BepInEx] Chainloader startup complete");
        }
    }
}
