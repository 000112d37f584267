/*
 * Turns plain configuration text into a settings object whose properties can only be set here.
 * Parse first gathers every Key=Value line into a case-insensitive dictionary, then copies each
 * known key into its property through Get and GetInt. A missing or unreadable key therefore
 * becomes an empty string or 0 instead of an error, and keys that Parse does not ask for are
 * collected but dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AutoPatchLauncher
{
    /// <summary>
    /// The launcher's settings, read from the text of launcher-config.enc once ConfigProtector has
    /// turned it back into plain "Key=Value" lines (blank lines, "#" / ";" comments and "[section]"
    /// lines are skipped; keys ignore case).
    /// </summary>
    public sealed class LauncherConfig
    {
        public string PatchVersionUrl { get; private set; }
        public int InitialPatchVersion { get; private set; }
        public string RepairPackageUrl { get; private set; }
        public string NewsUrl { get; private set; }
        public string ServerHost { get; private set; }
        public int ServerPort { get; private set; }
        public string PatchVersionFile { get; private set; }
        public string GamePageUrl { get; private set; }
        public string FacebookUrl { get; private set; }
        public string DiscordUrl { get; private set; }
        public string WhatsappUrl { get; private set; }

        /// <summary>
        /// The Discord application whose rich presence is shown while the game runs; empty turns
        /// the presence off.
        /// </summary>
        public string DiscordApplicationId { get; private set; }

        public static LauncherConfig Parse(string text)
        {
            // OrdinalIgnoreCase makes "serverport" and "ServerPort" the same key; a later line
            // with the same key overwrites the earlier one, so the last occurrence wins.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null text is read as empty, which gives a config whose strings are all "" and whose
            // numbers are all 0.
            using (StringReader reader = new StringReader(text ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    int separator = trimmed.IndexOf('=');
                    // separator <= 0 drops lines without '=' (-1) and lines that start with '='
                    // (0), which have no key. The prefix checks run on the trimmed line, so
                    // indented comments are skipped too, including ones that contain '='.
                    if (separator <= 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                    {
                        continue;
                    }
                    values[trimmed.Substring(0, separator).Trim()] = trimmed.Substring(separator + 1).Trim();
                }
            }

            LauncherConfig config = new LauncherConfig();
            config.PatchVersionUrl = Get(values, "PatchVersionUrl");
            config.InitialPatchVersion = GetInt(values, "InitialPatchVersion");
            config.RepairPackageUrl = Get(values, "RepairPackageUrl");
            config.NewsUrl = Get(values, "NewsUrl");
            config.ServerHost = Get(values, "ServerHost");
            config.ServerPort = GetInt(values, "ServerPort");
            config.PatchVersionFile = Get(values, "PatchVersionFile");
            config.GamePageUrl = Get(values, "GamePageUrl");
            config.FacebookUrl = Get(values, "FacebookUrl");
            config.DiscordUrl = Get(values, "DiscordUrl");
            config.WhatsappUrl = Get(values, "WhatsappUrl");
            config.DiscordApplicationId = Get(values, "DiscordApplicationId");
            return config;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            // A missing key reads as "", never null, so callers can use string methods on any
            // property without a null check.
            return values.TryGetValue(key, out value) ? value : "";
        }

        private static int GetInt(Dictionary<string, string> values, string key)
        {
            int parsed;
            // Invariant culture with NumberStyles.Integer accepts a sign and surrounding spaces
            // but no group separators: "7000" gives 7000, while "7,000", "abc", "3000000000"
            // (overflow) or a missing key give 0.
            return int.TryParse(Get(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }
    }
}
