/*
 * Parses, queries, edits and saves INI text held as sections of key/value pairs, with section and
 * key names compared case-insensitively. Lines before any header belong to a section named by the
 * empty string, and a null section argument maps to that same section. Parse and Load build an
 * instance. The typed getters read through GetString and return the given default when a key is
 * missing or its text does not parse. Save writes a temporary file and swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OpenAutoPatchCompat.Core
{
    public sealed class SimpleIni
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Sections
        {
            get
            {
                // The outer dictionary is rebuilt on each call, so sections added later do not
                // appear in an earlier result. The inner dictionaries are wrapped, not copied, so
                // key changes in existing sections do appear.
                return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>(
                    _sections.ToDictionary(
                        pair => pair.Key,
                        pair => (IReadOnlyDictionary<string, string>)new ReadOnlyDictionary<string, string>(pair.Value),
                        StringComparer.OrdinalIgnoreCase));
            }
        }

        public static SimpleIni Load(string path)
        {
            // A missing file gives an empty instance instead of an exception.
            if (!File.Exists(path))
            {
                return new SimpleIni();
            }

            // UTF-8 is the default, but the true flag lets a byte-order mark select another
            // Unicode encoding.
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                return Parse(reader.ReadToEnd());
            }
        }

        public static SimpleIni Parse(string content)
        {
            var ini = new SimpleIni();
            if (string.IsNullOrEmpty(content))
            {
                return ini;
            }

            using (var reader = new StringReader(content))
            {
                var currentSection = string.Empty;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    if (trimmed.StartsWith(";", StringComparison.Ordinal) ||
                        trimmed.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // "[ Patch ]" names the section "Patch", and "[]" names the global section.
                    // Headers create their section even when it has no keys, so empty sections
                    // survive Save.
                    if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                        trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        ini.EnsureSection(currentSection);
                        continue;
                    }

                    // Lines with no '=', or starting with one, are ignored. Only the first '='
                    // splits, so "k=a=b" stores "a=b" under "k".
                    var separatorIndex = trimmed.IndexOf('=');
                    if (separatorIndex <= 0)
                    {
                        continue;
                    }

                    var key = trimmed.Substring(0, separatorIndex).Trim();
                    var value = trimmed.Substring(separatorIndex + 1).Trim();
                    // A repeated key, in any letter case, overwrites the earlier value in the same
                    // section.
                    ini.Set(currentSection, key, value);
                }
            }

            return ini;
        }

        public void Save(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Each save overwrites or deletes the .tmp and .bak files beside the target.
            var tempPath = path + ".tmp";
            var backupPath = path + ".bak";

            using (var writer = new StreamWriter(tempPath, false, new UTF8Encoding(false)))
            {
                // The global section has no header, so it is written first; after a named section
                // its keys would be read back as part of that section.
                foreach (var section in _sections.OrderByDescending(entry => string.IsNullOrWhiteSpace(entry.Key)))
                {
                    if (!string.IsNullOrWhiteSpace(section.Key))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                    }

                    foreach (var pair in section.Value)
                    {
                        // Values are written as stored, with no escaping or quoting.
                        writer.WriteLine(pair.Key + "=" + pair.Value);
                    }

                    // A blank line separates sections, and Parse ignores it when reading back.
                    writer.WriteLine();
                }
            }

            try
            {
                if (File.Exists(path))
                {
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    // File.Replace swaps the files in one step and keeps the old content in the
                    // backup until it is deleted just below. The true argument ignores metadata
                    // merge errors.
                    File.Replace(tempPath, path, backupPath, true);
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // When Replace is unsupported, or the swap or move throws an I/O error, the
                // fallback deletes the target and moves the temp file in.
                ReplaceFileFallback(path, tempPath);
            }
            catch (IOException)
            {
                ReplaceFileFallback(path, tempPath);
            }
            finally
            {
                // After a successful swap the temp file no longer exists. Otherwise this removes
                // it, and any backup is discarded either way.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
        }

        public string GetString(string section, string key, string defaultValue)
        {
            Dictionary<string, string> values;
            string value;
            // Only a null section is mapped to the global one. A null key makes the dictionary
            // lookup throw ArgumentNullException.
            if (_sections.TryGetValue(section ?? string.Empty, out values) &&
                values.TryGetValue(key, out value))
            {
                return value;
            }

            return defaultValue;
        }

        public int GetInt(string section, string key, int defaultValue)
        {
            int parsed;
            // The default is formatted and passed as the fallback text, so a missing key parses
            // back to the default. Text such as "abc", or a number outside int range, also returns
            // the default.
            return int.TryParse(
                GetString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture)),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : defaultValue;
        }

        public long GetLong(string section, string key, long defaultValue)
        {
            long parsed;
            return long.TryParse(
                GetString(section, key, defaultValue.ToString(CultureInfo.InvariantCulture)),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : defaultValue;
        }

        public bool GetBool(string section, string key, bool defaultValue)
        {
            // Accepts 1, true and yes, and 0, false and no, with the words in any case. Anything
            // else, such as "on", returns the default.
            var value = GetString(section, key, defaultValue ? "1" : "0");
            if (value == "1" ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value == "0" ||
                value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return defaultValue;
        }

        public void Set(string section, string key, string value)
        {
            EnsureSection(section);
            // EnsureSection guarantees the inner dictionary exists, so the indexer either adds the
            // key or overwrites it.
            _sections[section ?? string.Empty][key] = value;
        }

        public bool Remove(string section, string key)
        {
            var sectionName = section ?? string.Empty;
            Dictionary<string, string> values;
            if (!_sections.TryGetValue(sectionName, out values))
            {
                return false;
            }

            // Returns false both for a missing section and for a missing key.
            return values.Remove(key);
        }

        public bool RemoveSection(string section)
        {
            return _sections.Remove(section ?? string.Empty);
        }

        private static void ReplaceFileFallback(string destinationPath, string tempPath)
        {
            // The target is deleted first because File.Move with two arguments does not overwrite.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            File.Move(tempPath, destinationPath);
        }

        private void EnsureSection(string section)
        {
            var sectionName = section ?? string.Empty;
            if (!_sections.ContainsKey(sectionName))
            {
                _sections[sectionName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
