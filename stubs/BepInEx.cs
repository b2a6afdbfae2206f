// Stand-in for BepInEx, the game's plug-in loader: a plain replacement written from this project's callers, so the plug-in loads and keeps its settings outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    /// <summary>Marks a plug-in class with its unique id, shown name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>What the loader knows about one loaded plug-in.</summary>
    public class PluginInfo {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>Path of the assembly the plug-in came from.</summary>
        public string Location { get; set; }
    }

    /// <summary>Base class of every plug-in: gives it a logger, a settings file and its loader info.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            // A plug-in added by hand rather than by Chainloader.LoadPlugins still gets an info of its own.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info
                : new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Folders the loader uses.</summary>
    public static class Paths {
        /// <summary>Where plug-ins' .cfg files go; the host or a test points it at its own folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Configuration {
    /// <summary>A setting's section and key; two definitions are equal when both match.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition> {
        public ConfigDefinition(string section, string key) {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description. Acceptable values and tags are accepted and not used here.</summary>
    public class ConfigDescription {
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) {
            Description = description ?? "";
        }

        public string Description { get; }
    }


    /// <summary>One bound setting, whatever its type.</summary>
    public abstract class ConfigEntryBase {
        internal readonly ConfigFile OwnerFile;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description) {
            OwnerFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>Parses text with the setting's type and sets it; text that does not parse is logged and ignored.</summary>
        public void SetSerializedValue(string value) {
            if (ConfigText.TryRead(value, SettingType, out object parsed)) {
                BoxedValue = parsed;
            } else {
                ConfigText.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: \"{value}\"");
            }
        }
    }

    /// <summary>A bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) {
            value = defaultValue;
        }

        /// <summary>Raised (sender = this entry) after Value changes to a different value.</summary>
        public event EventHandler SettingChanged;

        public T Value {
            get => value;
            set {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) {
                    return;
                }
                this.value = value;
                OwnerFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Sets the value read from the file while binding, without events or saving.</summary>
        internal void LoadSerializedValue(string text) {
            if (ConfigText.TryRead(text, typeof(T), out object parsed)) {
                value = (T)parsed;
            } else {
                ConfigText.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed, the default is used: \"{text}\"");
            }
        }
    }

    /// <summary>A plug-in's settings, kept in one .cfg file.</summary>
    public class ConfigFile {
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file for keys not bound yet; a later Bind picks them up.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null) {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) {
                Load();
            } else if (saveOnInit) {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ICollection<ConfigDefinition> Keys => order.AsReadOnly();

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binds a setting: the file's value when it has one, else the default. Binding again returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) {
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    $"Setting {definition} is already bound with type {existing.SettingType.Name}, not {typeof(T).Name}.");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphans.Remove(definition, out string text)) {
                entry.LoadSerializedValue(text);
            }
            entries.Add(definition, entry);
            order.Add(definition);
            Save();
            return entry;
        }

        /// <summary>Reads the file: bound settings take its values, other keys are kept for later binds.</summary>
        private void Load() {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) {
                    entry.SetSerializedValue(value);
                } else {
                    orphans[definition] = value;
                }
            }
        }

        /// <summary>Writes every setting, bound or only read, to the file, creating its folder.</summary>
        public void Save() {
            var sections = new List<string>();
            var bySection = new Dictionary<string, List<ConfigDefinition>>();
            foreach (ConfigDefinition definition in order) {
                AddTo(definition);
            }
            foreach (ConfigDefinition definition in orphans.Keys) {
                AddTo(definition);
            }

            var text = new StringBuilder();
            if (owner != null) {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine($"## Plugin GUID: {owner.GUID}");
            }
            foreach (string section in sections) {
                if (text.Length > 0) {
                    text.AppendLine();
                }
                text.AppendLine($"[{section}]");
                foreach (ConfigDefinition definition in bySection[section]) {
                    text.AppendLine();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) {
                        foreach (string line in entry.Description.Description.Split('\n')) {
                            if (line.Trim().Length > 0) {
                                text.AppendLine("## " + line.TrimEnd('\r'));
                            }
                        }
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigText.Write(entry.DefaultValue, entry.SettingType));
                        text.AppendLine($"{definition.Key} = {entry.GetSerializedValue()}");
                    } else {
                        text.AppendLine($"{definition.Key} = {orphans[definition]}");
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));

            void AddTo(ConfigDefinition definition) {
                if (!bySection.TryGetValue(definition.Section, out List<ConfigDefinition> list)) {
                    bySection[definition.Section] = list = new List<ConfigDefinition>();
                    sections.Add(definition.Section);
                }
                list.Add(definition);
            }
        }

    }

    /// <summary>How setting values are written to and read from the file.</summary>
    internal static class ConfigText {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static string Write(object value, Type type) {
            if (value == null) {
                return "";
            }
            if (type == typeof(bool)) {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryRead(string text, Type type, out object value) {
            text = (text ?? "").Trim();
            value = null;
            try {
                if (type == typeof(string)) {
                    value = text;
                } else if (type.IsEnum) {
                    value = Enum.Parse(type, text, true);
                } else if (type == typeof(bool)) {
                    value = bool.Parse(text);
                } else {
                    // int, float and the other number types, always in the invariant culture.
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            } catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) {
                return false;
            }
        }
    }
}

namespace BepInEx.Logging {
    [Flags]
    public enum LogLevel {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }

    /// <summary>A named log source; every line goes to Console.Error, this stand-in's console.</summary>
    public class ManualLogSource {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.Error.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Bootstrap {
    /// <summary>Finds plug-in classes in an assembly and starts them on the manager object.</summary>
    public static class Chainloader {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject managerObject;

        /// <summary>Loaded plug-ins by GUID; the host and tests clear it between runs.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>The object plug-ins live on, made anew when missing or destroyed.</summary>
        public static GameObject ManagerObject {
            get {
                if (managerObject == null) {
                    managerObject = new GameObject("BepInEx_Manager");
                }
                return managerObject;
            }
            set => managerObject = value;
        }

        /// <summary>Loads every concrete [BepInPlugin] class in the assembly; returns the infos loaded.</summary>
        public static List<PluginInfo> LoadPlugins(Assembly assembly) {
            var loaded = new List<PluginInfo>();
            foreach (Type type in assembly.GetTypes()) {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (type.IsAbstract || metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) {
                    continue;
                }
                if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo existing) && existing.Instance != null) {
                    Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                    continue;
                }
                // Recorded first so the plug-in's constructor finds its own info.
                var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                PluginInfos[metadata.GUID] = info;
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info);
            }
            return loaded;
        }
    }
}
