// Stand-in for BepInEx (configuration): entries bound to a real .cfg file ([Section], ## description, Key = value).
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
        /// No character check here. BepInEx's ConfigDefinition throws for keys or sections
        /// containing characters such as = [ ] or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = new ConfigDescription(description);
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                // Only saves here. BepInEx also raises SettingChanged on the entry and the file,
                // and no such event exists in this stub.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text)
        {
            try { value = (T)ConfigFile.FromText(text, typeof(T)); } catch (Exception) { /* unreadable: the value stays */ }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        /// <summary>
        /// Any T is accepted here. BepInEx throws ArgumentException when T has no registered TOML
        /// converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, def, defaultValue, description);
                entries.Add(def, entry);
                if (orphans.Remove(def, out var text)) entry.Load(text);
                else if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, unknown keys are kept for later binds and saves.</summary>
        public void Reload()
        {
            lock (entries)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var e)) e.Load(text); else orphans[def] = text;
                }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").AppendLine(owner.Version)
                                     .Append("## Plugin GUID: ").AppendLine(owner.GUID).AppendLine();
                var keys = entries.Keys.Concat(orphans.Keys);
                foreach (var section in keys.Select(k => k.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section).AppendLine("]").AppendLine();
                    foreach (var def in keys.Where(k => k.Section == section).OrderBy(k => k.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(def, out var e))
                        {
                            foreach (var d in e.Description.Description.Split('\n'))
                                if (d.Trim().Length > 0) sb.Append("## ").AppendLine(d.TrimEnd('\r'));
                            sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                            sb.Append("# Default value: ").AppendLine(ToText(e.DefaultValue, e.SettingType));
                            if (e.SettingType.IsEnum)
                                sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(e.SettingType)));
                            sb.Append(def.Key).Append(" = ").AppendLine(e.GetSerializedValue());
                        }
                        else sb.Append(def.Key).Append(" = ").AppendLine(orphans[def]);
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal static string ToText(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case IFormattable f when !type.IsEnum: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length) { c = text[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
                    sb.Append(c);
                }
                return sb.ToString();
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
