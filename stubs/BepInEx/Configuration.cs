// Stand-in for BepInEx.Configuration: a cfg file of sections and "key = value" lines, read when it
// is opened and written again whenever an entry is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Sections come out in the order their first entry was bound, where BepInEx sorts them by
    /// name. Only bound entries are written here, so a key read from the file that nothing binds is
    /// dropped on the next save, while BepInEx keeps such orphaned entries in the file.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) { Read(); }
            else if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) { return (ConfigEntry<T>)existing; }

            T value = saved.TryGetValue((section, key), out string text) ? (T)ConfigEntryBase.Parse(text, typeof(T), defaultValue) : defaultValue;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value,
                                           configDescription ?? new ConfigDescription(string.Empty));
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.Description.Description.Split('\n')) { text.AppendLine($"## {line}"); }
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) { text.AppendLine($"# {entry.Description.AcceptableValues}"); }
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// BepInEx rejects a section or key that holds characters such as '=', '[' or ']', or has
        /// whitespace at either end; this stub takes any string.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Unlike BepInEx, which throws unless the minimum is below the maximum, this stub accepts
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToString() => $"Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>A value that does not parse gives the fallback, as a hand-edited typo should.</summary>
        internal static object Parse(string text, Type type, object fallback)
        {
            try
            {
                return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                return fallback;
            }
        }

        /// <summary>Enums by name, numbers in the invariant culture.</summary>
        internal static string Serialize(object value)
            => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        /// <summary>Starts at the saved value, held to the range, without saving or raising SettingChanged.</summary>
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(configFile, definition, description, defaultValue) => this.value = Hold(value);

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Held to the entry's range; a real change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                T held = Hold(value);
                if (EqualityComparer<T>.Default.Equals(held, this.value)) { return; }
                this.value = held;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Hold(T candidate)
            => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    /// <summary>A key with its modifiers; the stand-in keeps none, so every shortcut is empty.</summary>
    public struct KeyboardShortcut
    {
    }
}
