using System;
using System.Text;

namespace AutoPatchLauncher
{
    /// <summary>
    /// launcher-config.enc holds the config text as Base64 of its UTF-8 bytes, so it is not edited
    /// by hand by accident; a publisher makes it with `base64 -w0 launcher-config.txt`.
    /// </summary>
    public static class ConfigProtector
    {
        public static string Unprotect(string protectedText)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((protectedText ?? "").Trim())).TrimStart('\uFEFF');
        }
    }
}
