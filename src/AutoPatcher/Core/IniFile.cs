/*
 * Wraps one INI file path so that callers read and write keys without passing the path each time.
 * Every call goes straight to IniNative, with nothing cached in between.
 */
using System;
using System.Globalization;
using Play;

namespace AutoPatcher.Core
{
    /// <summary>
    /// One INI file read and written through the project's kernel32 INI calls (Play.IniNative).
    /// </summary>
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        public ushort ReadUInt16(string section, string key, ushort defaultValue)
        {
            return IniNative.ReadUInt16(_path, section, key, defaultValue);
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            return IniNative.ReadInt(_path, section, key, defaultValue);
        }

        public void Write<T>(string section, string key, T value)
        {
            // The value is turned into text with the invariant culture, so a double 1.5 is written
            // as "1.5" whatever the system locale is.
            IniNative.WriteString(_path, section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
