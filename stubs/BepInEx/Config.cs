// Stand-in for BepInEx's configuration: settings files of [Section] headers and Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Takes any section and key as given; BepInEx throws here on null, on leading or trailing
        /// whitespace and on characters such as '=', '[', ']' or a line break, which would break
        /// the file's lines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is stored as it is; BepInEx throws ArgumentNullException in this
            // constructor.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the entry in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>A value outside the list becomes the list's first.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => value is T v && AcceptableValues.Contains(v) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        // The text read from the file, when there is one, replaces the default without raising
        // SettingChanged; text that does not convert leaves the default.
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description, string text)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
            if (text == null) return;
            try { value = (T)Clamp(TomlTypeConverter.ConvertToValue(text, typeof(T))); }
            catch (Exception e) { ConfigFile.Log.LogWarning("Config value of " + definition + " not read: " + e.Message); }
        }

        /// <summary>Raised only when a set changes the value, after the file is saved.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("Config");

        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Reads the file if it exists; otherwise saveOnInit writes it at once.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose key is not bound. Bind takes its value from
        /// here; Save writes what is left back.</summary>
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A key bound twice gives back the first entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase found)) return (ConfigEntry<T>)found;
            OrphanedEntries.Remove(definition, out string text);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription, text);
            entries[definition] = entry;
            return entry;
        }

        /// <summary>The entry is no longer saved; its value is gone from the next save.</summary>
        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Sections and keys are written in ordinal order, each bound entry under its
        /// description; the orphans follow the bound entries of their section.</summary>
        public void Save()
        {
            var w = new StringBuilder();
            // BepInEx writes these two header lines only when the file has an owner; here the
            // owner is always read.
            w.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            var sections = entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                w.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase e in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (e.Description.Description != "")
                        foreach (string line in e.Description.Description.Split('\n')) w.AppendLine("## " + line.TrimEnd('\r'));
                    w.AppendLine("# Setting type: " + e.SettingType.Name);
                    w.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    if (e.Description.AcceptableValues != null) w.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.AppendLine(e.Definition.Key + " = " + TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType)).AppendLine();
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    w.AppendLine(o.Key.Key + " = " + o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }

    /// <summary>Text in the file to and from values: bool, int, float (invariant culture), string and enums.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only bool, int, float, string and enums have a text form here; BepInEx's converter also
        /// covers other numeric types such as long, double and decimal.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(string) || valueType == typeof(int) || valueType == typeof(float) || valueType.IsEnum)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No text form for " + valueType);
        }

        /// <summary>Throws on text that does not convert.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            // Strings are read and written exactly as they stand; BepInEx escapes backslashes,
            // quotes and line breaks when it writes a string and unescapes them when it reads one.
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            throw new NotSupportedException("No text form for " + valueType);
        }
    }
}
