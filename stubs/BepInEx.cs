// Stand-in for the mod loader (BepInEx, its config and logging), Sodalite.Api and the loader's Harmony UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; this.MinimumDependencyVersion = MinimumDependencyVersion; }
        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // Declares no Awake, Update or OnDestroy: the plug-in's own private ones are the lifecycle messages.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = Chainloader.InfoOf(GetType());
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        public static T LoadPlugin<T>() where T : BaseUnityPlugin { return (T)LoadPlugin(typeof(T)); }

        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(InfoOf(type).GUID);
            return (BaseUnityPlugin)go.AddComponent(type);
        }

        internal static BepInPlugin InfoOf(Type type)
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null) throw new InvalidOperationException(type + " has no BepInPlugin attribute");
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static List<string> History { get; } = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogDebug(object data) { Log("Debug", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogMessage(object data) { Log("Message", data); }

        private void Log(string level, object data)
        {
            // Each message is formatted, added under a lock to the shared static History list and
            // written straight to the console. The real ManualLogSource instead raises a log event
            // that BepInEx's listeners handle.
            string line = string.Format("[{0,-7}:{1}] {2}", level, SourceName, data);
            lock (History) History.Add(line);
            Console.Out.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public virtual object Clamp(object value) { return value; }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that MinValue is below MaxValue. The real AcceptableValueRange
        /// constructor throws an ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal object ClampValue(object value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? value : range.Clamp(value);
        }

        // Text form in the file: invariant culture, floats round-trip, bools as true/false.
        internal static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        internal bool TrySetText(string text)
        {
            object value;
            try { value = SettingType == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
            BoxedValue = value;
            return true;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { Value = defaultValue; }

        public new T DefaultValue { get { return (T)base.DefaultValue; } }

        // Setting clamps through the acceptable range; it does not write the file.
        public T Value { get { return value; } set { this.value = (T)ClampValue(value); } }

        public override object BoxedValue { get { return value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key (kept for entries bound later).
        private readonly Dictionary<string, Dictionary<string, string>> fileValues = new Dictionary<string, Dictionary<string, string>>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase e in entries)
                if (e.Definition.Section == section && e.Definition.Key == key) return (ConfigEntry<T>)e;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            string text;
            if (fileValues.TryGetValue(section, out var keys) && keys.TryGetValue(key, out text)) entry.TrySetText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped by section in binding order.
        public void Save()
        {
            // Sections are written in the order they were first bound, and only bound entries are
            // written. A key read from the file but never bound is therefore lost on the next
            // Save. The real ConfigFile orders sections by name and writes such orphaned entries
            // back as well.
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            StringBuilder sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Definition.Section != section) continue;
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(ConfigEntryBase.ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Reads the file again into the bound entries (clamped); a missing file changes nothing.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            fileValues.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                if (!fileValues.TryGetValue(section, out var keys)) fileValues[section] = keys = new Dictionary<string, string>();
                keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in entries)
                if (fileValues.TryGetValue(e.Definition.Section, out var keys) && keys.TryGetValue(e.Definition.Key, out string text)) e.TrySetText(text);
        }
    }
}

namespace Sodalite.Api
{
    public static class GameAPI
    {
        public static List<string> PreloadedFolders { get; } = new List<string>();

        // Asset bundles cannot be loaded here: the folder is only recorded.
        public static void PreloadAllAssets(string path) { PreloadedFolders.Add(path); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only this instance's patches: UnpatchAll(null) would remove every patch.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
