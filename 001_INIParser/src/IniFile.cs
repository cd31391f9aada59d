using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace INIParser
{
    /// <summary>
    /// Representation of an INI file.
    /// </summary>
    public sealed class IniFile
    {
        /// <summary>
        /// Cached result of Sections; null means it must be rebuilt from _data.
        /// </summary>
        private string[]? sections;

        // _data[section][name] is the value.
        private readonly Dictionary<string, Dictionary<string, string>> _data = new();

        /// <summary>
        /// Creates a new instance of the IniFile class.
        /// </summary>
        public IniFile()
        {
        }

        /// <summary>
        /// Creates a new instance of the IniFile class.
        /// The specified file wil be loaded. The file must exist.
        /// </summary>
        /// <param name="path">Path to an INI file</param>
        public IniFile(string path)
        {
            LoadFile(path);
        }

        /// <summary>
        /// Creates a new instance of the IniFile class.
        /// The specified file wil be loaded. The file must exist.
        /// </summary>
        /// <param name="path">Path to an INI file</param>
        /// <param name="encoding">The character encoding to use when reading the file.</param>
        public IniFile(string path, Encoding encoding)
        {
            LoadFile(path, encoding);
        }

        public void LoadFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            ParseText(lines);
        }

        public void LoadFile(string path, Encoding encoding)
        {
            string[] lines = File.ReadAllLines(path, encoding);
            ParseText(lines);
        }

        public async Task LoadFileAsync(string path)
        {
            string[] lines = await File.ReadAllLinesAsync(path);
            ParseText(lines);
        }

        public async Task LoadFileAsync(string path, Encoding encoding)
        {
            string[] lines = await File.ReadAllLinesAsync(path, encoding);
            ParseText(lines);
        }

        private void ParseText(IEnumerable<string> lines)
        {
            // Each load replaces all earlier data and drops the cached section list so Sections is
            // rebuilt.
            _data.Clear();
            sections = null;
            // The current section.
            Dictionary<string, string>? section = null;

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // comment?
                Span<char> current = line.ToCharArray();
                if (char.IsWhiteSpace(current[0]) || char.IsWhiteSpace(current[current.Length - 1]))
                {
                    // trim whitespace
                    current = current.Trim();
                }
                if (current[0] == ';')
                    continue;
                // A section header needs the line to both start with "[" and end with "]"; "[]"
                // gives the empty section name.
                if (current[0] == '[' && current[current.Length - 1] == ']')
                {
                    // new section
                    string sectionName = current.Slice(1, current.Length - 2).ToString();
                    // A repeated header reopens the existing section, so its keys merge and later
                    // values overwrite earlier ones.
                    if (!_data.ContainsKey(sectionName))
                    {
                        section = new Dictionary<string, string>();
                        _data.Add(sectionName, section);
                        continue;
                    }
                    section = _data[sectionName];
                    continue;
                }
                // Key lines before the first section header are dropped.
                if (section == null)
                    continue;
                // Splitting at the first "=" only keeps any further "=" inside the value, e.g.
                // "a=b=c" gives key "a", value "b=c". Lines without "=" are ignored.
                string[] parts = current.ToString().Split('=', 2);
                if (parts.Length == 2)
                {
                    string key = Trim(parts[0]);
                    // Duplicate keys in a section keep the last value.
                    if (section.ContainsKey(key))
                        section[key] = Trim(parts[1]);
                    else
                        section.Add(key, Trim(parts[1]));
                }
            }
        }

        private static string Trim(string t)
        {
            // Trimming only when an end is whitespace avoids allocating a new string for
            // already-clean text.
            if (t.Length == 0)
                return t;
            // trim whitespace
            if (char.IsWhiteSpace(t[0]) || char.IsWhiteSpace(t[t.Length - 1]))
            {
                return t.Trim();
            }
            // trimming not neccesary
            return t;
        }

        /// <summary>
        /// Gets the values from the specified section and name.
        /// </summary>
        /// <param name="section">The name of the section.</param>
        /// <param name="name">The name of the value.</param>
        /// <returns>The value, or null if no value was found.</returns>
        public string this[string section, string name]
        {
            get
            {
                // Section and key lookups are case-sensitive, since the dictionaries use the
                // default comparer.
                if (_data.TryGetValue(section, out Dictionary<string, string>? dict)
                    && dict.TryGetValue(name, out string? value))
                {
                    return value;
                }
                // Callers get null despite the non-nullable return type.
                return null!;
            }
        }

        /// <summary>
        /// Gets the values from the specified section and name.
        /// </summary>
        /// <param name="section">The name of the section.</param>
        /// <param name="name">The name of the value.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The value, or defaultValue if no value was found.</returns>
        public string this[string section, string name, string defaultValue]
        {
            get
            {
                string value = this[section, name];
                // An empty value is treated like a missing one, so "key=" yields defaultValue.
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
        }

        /// <summary>
        /// Gets a list if sections in this IniFile.
        /// </summary>
        public string[] Sections
        {
            get
            {
                if (sections == null)
                {
                    // The cached array is returned by reference, so a caller that changes it
                    // changes what later calls see until the next load.
                    sections = _data.Keys.ToArray();
                }
                return sections;
            }
        }

        /// <summary>
        /// Gets the names (keys) from a section.
        /// </summary>
        /// <param name="section">The name of the section.</param>
        /// <returns>An array of names.</returns>
        public string[] GetKeys(string section)
        {
            if (_data.TryGetValue(section, out Dictionary<string, string>? dict))
            {
                return dict.Keys.ToArray();
            }
            // An unknown section yields an empty array, not null.
            return Array.Empty<string>();
        }
    }
}
