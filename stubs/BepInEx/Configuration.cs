// Stand-in for BepInEx's configuration files (BepInEx.Configuration): a .cfg of [Section] headers
// and "Key = value" lines, "#" starting a comment line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Get-only in this stub, unlike BepInEx, where setting Value stores the new value, raises
        /// SettingChanged and saves the file.
        /// </summary>
        public T Value { get; }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        // The file's values by (section, key); bound entries are written back with their
        // descriptions, others as they were read.
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), string> descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// The value in the file for this section and key, or the default, which is then written to
        /// the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (values.TryGetValue((section, key), out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException) { }
            }
            values[(section, key)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            descriptions[(section, key)] = description;
            Save();
            // This stub makes a new entry on every call, unlike BepInEx, which gives back the
            // entry already bound for the same section and key.
            return new ConfigEntry<T>(value);
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var group in values.GroupBy(entry => entry.Key.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    if (descriptions.TryGetValue(entry.Key, out var description)) text.Append("## ").Append(description).Append('\n');
                    text.Append(entry.Key.Key).Append(" = ").Append(entry.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
