/*
 * Wraps the Windows private-profile functions to read and write ini values by file, section and
 * key. Numeric reads go through ReadString with the default passed as text, then parse with the
 * invariant culture. Writes format numbers the same way, so values round-trip regardless of the
 * user's locale.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Play
{
    internal static class IniNative
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string defaultValue,
            StringBuilder returnValue,
            int size,
            string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(
            string section,
            string key,
            string value,
            string filePath);

        public static string ReadString(string path, string section, string key, string defaultValue)
        {
            // Values longer than the 512-character buffer come back truncated, and the native
            // return value is ignored.
            var builder = new StringBuilder(512);
            GetPrivateProfileString(section, key, defaultValue ?? string.Empty, builder, builder.Capacity, path);
            return builder.ToString();
        }

        public static int ReadInt(string path, string section, string key, int defaultValue)
        {
            int value;
            // A missing key yields the default text, which parses back to the default; unparsable
            // text such as "12.5" also returns the default, as do "-1" and "70000" in ReadUInt16
            // below.
            return int.TryParse(ReadString(path, section, key, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : defaultValue;
        }

        public static ushort ReadUInt16(string path, string section, string key, ushort defaultValue)
        {
            ushort value;
            return ushort.TryParse(ReadString(path, section, key, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : defaultValue;
        }

        public static void WriteString(string path, string section, string key, string value)
        {
            // Null becomes an empty string, so the key is written with an empty value instead of
            // being deleted.
            WritePrivateProfileString(section, key, value ?? string.Empty, path);
        }

        public static void WriteInt(string path, string section, string key, int value)
        {
            WriteString(path, section, key, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
