/*
 * Stand-in for BepInEx 5's settings file: Bind reads a value the user wrote in the plugin's .cfg
 * file, and when that file is absent it is written with every bound default and its description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly bool _existed;
        /// <summary>
        /// Values read from the file, keyed by "Section/Key".
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly StringBuilder _defaults = new StringBuilder();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            _existed = File.Exists(path);
            if (!_existed)
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _values[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            string text;
            if (_values.TryGetValue(section + "/" + key, out text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // BepInEx too keeps the default for a value it cannot read.
                }
            }

            if (!_existed)
            {
                if (section != _lastSection)
                {
                    _defaults.Append("[" + section + "]\n\n");
                    _lastSection = section;
                }

                string written = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                _defaults.Append("## " + description + "\n" + key + " = " +
                    (defaultValue is bool ? written.ToLowerInvariant() : written) + "\n\n");
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, _defaults.ToString());
            }

            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
