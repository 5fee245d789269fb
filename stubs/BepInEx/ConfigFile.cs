// Stand-in for BepInEx's config file: Bind reads a setting from the .cfg file and writes the file
// when the setting is new.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, string Text)> _bound = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int split = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice returns a new entry and adds the pair to the
        /// saved list again, unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (System.Exception)
                {
                    // An unreadable value leaves the default in place.
                }

                _bound.Add((section, key, description, text));
            }
            else
            {
                _bound.Add((section, key, description, value is bool flag ? (flag ? "true" : "false") : value.ToString()));
                Save();
            }

            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            // Values in the file that nothing has bound yet are kept.
            var entries = _bound.Concat(_fileValues
                .Where(pair => !_bound.Any(entry => entry.Section == pair.Key.Section && entry.Key == pair.Key.Key))
                .Select(pair => (pair.Key.Section, pair.Key.Key, Description: "", Text: pair.Value)));
            var builder = new StringBuilder();
            foreach (var group in entries.GroupBy(entry => entry.Section))
            {
                builder.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                {
                    foreach (string line in entry.Description.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        builder.Append("## ").AppendLine(line);
                    }

                    builder.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, builder.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value can only be read here, while a BepInEx entry's Value can also be set, which raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; }
    }
}
