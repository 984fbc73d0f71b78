// Stand-in for BepInEx.Configuration: a .cfg file in BepInEx's text form ([Section], ## description, Key = Value),
// read on creation and Reload, written on Save; keys it does not know are kept and written back.
using System.Collections;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition? other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition? a, ConfigDefinition? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition? a, ConfigDefinition? b) => !(a == b);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = Description.AcceptableValues?.Clamp(defaultValue) ?? defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            if (TomlText.TryRead(value, SettingType, out var parsed)) BoxedValue = parsed!;
        }

        internal void SetSerializedValueSilently(string value)
        {
            if (TomlText.TryRead(value, SettingType, out var parsed)) SetSilently(parsed!);
        }

        internal abstract void SetSilently(object value);

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        protected void OnSettingChanged(object sender)
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }

        internal void WriteDescription(StringBuilder sb)
        {
            foreach (var line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(TomlText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue!, description)
        {
            _value = (T)DefaultValue;
        }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = (T)ClampValue(value!);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }

        internal void LoadSilently(string text) => SetSerializedValueSilently(text);

        internal override void SetSilently(object value) => _value = (T)ClampValue(value);

        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        private readonly BepInPlugin? _owner;
        private readonly object _gate = new();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { lock (_gate) return _entries.Keys.ToList(); } }
        public int Count { get { lock (_gate) return _entries.Count; } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_gate) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) { lock (_gate) return _entries.ContainsKey(key); }

        public bool Remove(ConfigDefinition key)
        {
            lock (_gate)
            {
                var removed = _entries.Remove(key);
                _orphans.Remove(key);
                return removed;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (!TomlText.Supports(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (_gate)
            {
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.Remove(configDefinition, out var saved)) entry.LoadSilently(saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(configDefinition, out var found) && found is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
            }
            entry = null!;
            return false;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (_gate)
            {
                _orphans.Clear();
                var section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line[1..^1].Trim();
                        continue;
                    }
                    var eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line[..eq].Trim());
                    var value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValueSilently(value);
                    else _orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    sb.AppendLine();
                }
                var all = _entries.Keys.Select(d => (d, (ConfigEntryBase?)_entries[d], (string?)null))
                    .Concat(_orphans.Select(o => (o.Key, (ConfigEntryBase?)null, (string?)o.Value)));
                foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{section.Key}]");
                    sb.AppendLine();
                    foreach (var (definition, entry, orphan) in section.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
                    {
                        entry?.WriteDescription(sb);
                        sb.AppendLine($"{definition.Key} = {entry?.GetSerializedValue() ?? orphan}");
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_gate) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How values are written in the .cfg file: invariant numbers, lower-case booleans, enums by name.</summary>
    internal static class TomlText
    {
        internal static bool Supports(Type t)
            => t.IsEnum || t == typeof(string) || t == typeof(bool) || Type.GetTypeCode(t) is >= TypeCode.SByte and <= TypeCode.Decimal;

        internal static string Write(object? value, Type type) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        internal static bool TryRead(string text, Type type, out object? value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }
}
