// Stand-in for BepInEx's configuration: a config file of [Section] / "Key = value" entries, read when it is
// opened; each bound entry holds the file's value, else its default, and Save writes every bound entry.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _saved = new();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = string.Empty;
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                }
                else if (!text.StartsWith("#") && equals > 0)
                {
                    _saved[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public int Count => _entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out string saved))
            {
                entry.SetSerializedValue(saved);
            }
            _entries[(section, key)] = entry;
            OnSettingChanged();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so a key in the file that no code binds is dropped on the
        /// next save. BepInEx keeps such orphaned entries, and it also writes a setting-type line,
        /// which this stub leaves out.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values
                .OrderBy(entry => entry.Section, StringComparer.Ordinal).GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                {
                    text.Append("## ").AppendLine(entry.Description)
                        .Append("# Default value: ").AppendLine(entry.Serialize(entry.BoxedDefault))
                        .Append(entry.Key).Append(" = ").AppendLine(entry.Serialize(entry.BoxedValue)).AppendLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        internal abstract object BoxedValue { get; }

        internal abstract object BoxedDefault { get; }

        internal abstract Type SettingType { get; }

        internal string Serialize(object value) =>
            TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(value) ?? string.Empty;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = _value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // Saves on every set, even when the value is unchanged. BepInEx returns early for an
            // equal value.
            set
            {
                _value = value;
                _file.OnSettingChanged();
            }
        }

        internal override object BoxedValue => _value;

        internal override object BoxedDefault => DefaultValue;

        internal override Type SettingType => typeof(T);

        // A saved text that does not convert to the setting's type leaves the default, as BepInEx does.
        internal void SetSerializedValue(string text)
        {
            // Logs no warning for unparsable text, unlike BepInEx.
            try
            {
                _value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                _value = DefaultValue;
            }
        }
    }
}
