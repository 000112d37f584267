/*
 * Computes SHA-256 digests of files as lowercase hex, and normalizes hex strings from other
 * sources so they can be compared with those digests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OpenAutoPatchCompat.Core
{
    public static class HashUtility
    {
        public static string ComputeFileSha256(string path)
        {
            // FileShare.Read lets other readers open the file while it is hashed but blocks
            // writers.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                return ToLowerHex(sha.ComputeHash(stream));
            }
        }

        public static string NormalizeHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Every non-hex character is dropped rather than rejected, so "AB:cd 12" becomes
            // "abcd12" and input with no hex digits becomes empty.
            var builder = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (Uri.IsHexDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }

        private static string ToLowerHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < bytes.Length; i++)
            {
                // "x2" pads each byte to two digits, so a 32-byte digest always yields 64
                // characters.
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
