/*
 * Stand-in for BepInEx's configuration: a .cfg file of [Section] blocks and "Key = value" lines.
 * Bind reads a saved value (it wins over the default), Save writes every entry back, and setting
 * an entry's Value raises SettingChanged and saves the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract string SerializedValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        public override string SerializedValue => ConfigFile.Format(value);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "section\nkey", kept until an entry binds them.</summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var value = defaultValue;
            if (saved.TryGetValue(section + "\n" + key, out var text))
            {
                try { value = (T)Parse(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            // Binding a section and key a second time replaces the earlier entry with a new one
            // that holds the saved value or the default, while BepInEx returns the entry already
            // bound for that key.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var written = new HashSet<string>();
            foreach (var e in entries)
            {
                if (!sections.TryGetValue(e.Section, out var lines)) sections[e.Section] = lines = new List<string>();
                if (!string.IsNullOrEmpty(e.Description))
                    foreach (var d in e.Description.Split('\n')) lines.Add("## " + d.TrimEnd());
                // Only the description lines come before the key here, while BepInEx also writes
                // each setting's type and default value as comment lines.
                lines.Add(e.Key + " = " + e.SerializedValue);
                lines.Add("");
                written.Add(e.Section + "\n" + e.Key);
            }
            // Values of keys nothing has bound yet stay in the file.
            foreach (var kv in saved)
            {
                if (written.Contains(kv.Key)) continue;
                var parts = kv.Key.Split('\n');
                if (!sections.TryGetValue(parts[0], out var lines)) sections[parts[0]] = lines = new List<string>();
                lines.Add(parts[1] + " = " + kv.Value);
                lines.Add("");
            }
            var sb = new StringBuilder();
            foreach (var kv in sections)
            {
                sb.Append('[').Append(kv.Key).Append("]\n\n");
                foreach (var l in kv.Value) sb.Append(l).Append('\n');
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString().Replace("\n", "\\n");
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
