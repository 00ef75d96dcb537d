// Stand-in for the mod loader's settings files (BepInEx.Configuration): a ConfigFile reads and writes its .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            // The section is never checked here and null becomes empty; the key check rejects only
            // blank keys and =, line breaks and brackets. BepInEx checks section and key alike: it
            // throws on null and on leading or trailing whitespace, and also rejects tabs,
            // backslashes and quote marks.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0) throw new ArgumentException("Invalid config key: " + key);
            Section = section ?? ""; Key = key;
        }
        public bool Equals(ConfigDefinition o) => o is not null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => o is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => (Section + "\0" + Key).GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is lower than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    // Text form of setting values: invariant numbers, lower-case booleans, enum names, strings with \ escapes.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, enums, primitives and decimal pass here. BepInEx also converts
        /// Unity types such as Color and Vector3, and types that have a registered converter.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (value is IConvertible c) return c.ToString(CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No conversion for " + type);
        }
        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char n = s[++i];
                b.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return b.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            if (!TomlTypeConverter.CanConvert(type)) throw new ArgumentException("Type " + type + " is not supported by the config system.");
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !type.IsAssignableFrom(Description.AcceptableValues.ValueType)) throw new ArgumentException("AcceptableValues are for another type.");
        }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal string DescriptionText()
        {
            var b = new StringBuilder();
            if (!string.IsNullOrEmpty(Description.Description)) b.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            b.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            b.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) b.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) b.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            return b.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = ClampValue(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A settings file: [Section] headers, "## description" and "# ..." comment lines, "Key = value" lines.
    // Values found in the file are applied when a setting is bound; unbound ones are kept and written back.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object gate = new();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly List<ConfigDefinition> order = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx raises the file's ConfigReloaded event once a reload has been applied. This stub
        /// has no such event, so nothing outside the entries' own SettingChanged handlers hears
        /// about a reload.
        /// </summary>
        public void Reload()
        {
            lock (gate)
            {
                string section = "";
                OrphanedEntries.Clear();
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text); else OrphanedEntries[def] = text;
                }
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var b = new StringBuilder();
                if (owner != null) b.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                                    .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var all = order.Select(d => (d, entries[d])).Concat(OrphanedEntries.Keys.Select(d => (d, (ConfigEntryBase)null)));
                foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    b.Append('[').Append(group.Key).Append("]\n");
                    foreach (var (d, e) in group)
                    {
                        b.Append('\n');
                        if (e != null) b.Append(e.DescriptionText());
                        b.Append(d.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : OrphanedEntries[d]).Append('\n');
                    }
                    b.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, b.ToString(), new UTF8Encoding(false));
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (gate)
            {
                if (entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {definition} is already bound with type {existing.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (OrphanedEntries.TryGetValue(definition, out var stored)) { entry.SetSerializedValue(stored); OrphanedEntries.Remove(definition); }
                entries[definition] = entry; order.Add(definition);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry) { lock (gate) { entry = entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null; return entry != null; } }
        /// <summary>
        /// BepInEx also raises the ConfigFile's own SettingChanged event here, with the changed
        /// entry. This stub has no such event, so it only saves when SaveOnConfigSet is set.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (gate) return entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (gate) return order.ToList(); } }
        public int Count { get { lock (gate) return entries.Count; } }
        public bool ContainsKey(ConfigDefinition key) { lock (gate) return entries.ContainsKey(key); }
        public bool Remove(ConfigDefinition key) { lock (gate) { order.Remove(key); return entries.Remove(key); } }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (gate) copy = order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, entries[d])).ToList();
            return copy.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
