// A small working replacement of the mod loader's plug-in base, logging and config parts,
// written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class and gives its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        /// <summary>Unique id; also names the config file.</summary>
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>What the loader knows about a loaded plug-in.</summary>
    public class PluginInfo
    {
        /// <summary>Path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>Folders the loader uses.</summary>
    public static class Paths
    {
        /// <summary>Folder of the config files; the host sets it to &lt;game&gt;/BepInEx/config.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    namespace Bootstrap
    {
        /// <summary>The loader's record of the plug-ins it loads.</summary>
        public static class Chainloader
        {
            /// <summary>Path of each plug-in's DLL by GUID, filled by the host as it loads them.</summary>
            public static readonly Dictionary<string, string> PluginLocations = new Dictionary<string, string>();
        }
    }

    /// <summary>Base of a plug-in component; sets up its log, config and info from its [BepInPlugin].</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            // The loader records where it found each plug-in's DLL before it creates the plug-in.
            string location = Bootstrap.Chainloader.PluginLocations.TryGetValue(meta.GUID, out var found) ? found : GetType().Assembly.Location;
            Info = new PluginInfo { Location = location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Named log source; every message becomes one line on standard output.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        // e.g. "[Info   :  KeysMonster] text"
        void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:  {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A settings file: entries are bound by section and key and the file is rewritten on every change.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly List<IConfigEntry> entries = new List<IConfigEntry>(); // in order of first bind
        Dictionary<(string, string), string> unbound; // values in the file that no entry has taken yet

        public ConfigFile(string path, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            this.path = path;
            owner = ownerMetadata;
            unbound = Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Creates the entry (taking its value from the file if there is one) or returns the one already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var old = entries.Find(e => e.Definition == (section, key));
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound with another type.");
            var entry = new ConfigEntry<T>((section, key), defaultValue, description ?? new ConfigDescription(""));
            entries.Add(entry);
            if (unbound.Remove((section, key), out var text)) ((IConfigEntry)entry).Load(text);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file and updates every bound entry found in it.</summary>
        public void Reload()
        {
            unbound = Read();
            foreach (var e in entries)
                if (unbound.Remove(e.Definition, out var text)) e.Load(text);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.AppendLine($"## Settings file of plug-in {owner.Name} {owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}");
            var sections = entries.Select(e => e.Definition.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                sb.AppendLine().AppendLine($"[{section}]");
                foreach (var e in entries.Where(e => e.Definition.Section == section)) e.Write(sb.AppendLine());
                foreach (var u in unbound.Where(u => u.Key.Item1 == section)) sb.AppendLine().AppendLine($"{u.Key.Item2} = {u.Value}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        // Reads "Key = value" lines under "[Section]" headers; '#' lines are comments.
        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }

        /// <summary>File form of a value: bool lower-case, numbers in the invariant culture, enums by name.</summary>
        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            try { value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text); }
            catch (Exception) { value = null; }
            return value != null && (!type.IsEnum || Enum.IsDefined(type, value));
        }
    }

    /// <summary>What the file needs from an entry of any type.</summary>
    interface IConfigEntry
    {
        (string Section, string Key) Definition { get; }
        /// <summary>Sets the value from file text (default if it does not parse, clamped) without saving.</summary>
        void Load(string text);
        void Write(StringBuilder sb);
    }

    /// <summary>One bound setting.</summary>
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        T value;

        internal ConfigEntry((string, string) definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = value = defaultValue;
            Description = description;
        }

        public (string Section, string Key) Definition { get; }
        public ConfigDescription Description { get; }
        public T DefaultValue { get; }

        /// <summary>Current value, clamped to the acceptable values.</summary>
        public T Value => value;


        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        void IConfigEntry.Load(string text)
            => value = Clamp(ConfigFile.TryParse(text, typeof(T), out var v) ? (T)v : DefaultValue);

        void IConfigEntry.Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + typeof(T).Name).AppendLine("# Default value: " + ConfigFile.Format(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine($"{Definition.Key} = {ConfigFile.Format(value)}");
        }
    }

    /// <summary>Text shown above an entry in the file, and optionally the values it accepts.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Limits the values an entry accepts.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>Returns the nearest acceptable value.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the entry in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString()
            => $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }
}
