/*
 * Keeps an ini file of named web links for the launcher and opens them in the user's default
 * browser. The constructor loads or creates the file, adds any of the seven known keys that are
 * missing with a built-in default, and saves when anything was added. GetLink reads from that
 * cached copy. TryOpen accepts only absolute http or https links before handing them to the shell,
 * and reports problems through an error message and the logger. Logging failures are swallowed so
 * they cannot break link handling.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using OpenAutoPatchCompat.Core;

namespace Play
{
    public sealed class LauncherLinksService
    {
        public const string OverviewKey = "overview";
        public const string GameUpdateKey = "game_update";
        public const string EventKey = "event";
        public const string StoreKey = "store";
        public const string DiscordKey = "discord";
        public const string FacebookKey = "facebook";
        public const string WhatsAppKey = "whatsapp";

        private const string SectionName = "links";

        private readonly string _filePath;
        private readonly FileLogger _logger;
        /// <summary>
        /// Cached parsed file, set in the constructor and reloaded only if it is null, so later
        /// edits to the file are not reread by this instance.
        /// </summary>
        private SimpleIni _ini;

        public LauncherLinksService(string filePath, FileLogger logger)
        {
            _filePath = filePath;
            _logger = logger;
            _ini = LoadOrCreate();
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public string GetLink(string key)
        {
            EnsureLoaded();
            // The built-in default is passed as the fallback for a missing key, and the result is
            // trimmed so surrounding spaces are dropped before TryOpen validates it.
            return _ini.GetString(SectionName, key, GetDefaultLink(key)).Trim();
        }

        public bool TryOpen(string key, string displayName, out string errorMessage)
        {
            errorMessage = string.Empty;

            var link = GetLink(key);
            // A key that is present with an empty value also lands here, since defaults are only
            // added for missing keys, not empty ones.
            if (string.IsNullOrWhiteSpace(link))
            {
                errorMessage = displayName + " link is not configured.";
                LogWarn(displayName + " link is empty in launcher_links.ini.");
                return false;
            }

            Uri uri;
            // Relative text and other schemes, such as an ftp link, are rejected here before
            // anything is started.
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || !IsHttpLink(uri))
            {
                errorMessage = displayName + " link is not a valid http/https URL.";
                LogWarn(string.Format(CultureInfo.InvariantCulture, "Invalid {0} link: {1}", displayName, link));
                return false;
            }

            try
            {
                // With shell execution the URL goes to whatever handler Windows has registered for
                // its scheme; AbsoluteUri is the normalized form of the parsed link.
                var startInfo = new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                };

                var process = Process.Start(startInfo);
                // A null process still counts as success, because the shell can hand the link to a
                // browser that is already running without starting a new process.
                if (process == null)
                {
                    LogWarn("Windows accepted the " + displayName + " link request but did not return a browser process.");
                }

                LogInfo(string.Format(CultureInfo.InvariantCulture, "Opened {0} link: {1}", displayName, uri.AbsoluteUri));
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = "Could not open " + displayName + ".";
                LogError(exception, "Failed to open " + displayName + " link");
                return false;
            }
        }

        private void EnsureLoaded()
        {
            if (_ini == null)
            {
                _ini = LoadOrCreate();
            }
        }

        private SimpleIni LoadOrCreate()
        {
            var exists = File.Exists(_filePath);
            var ini = exists ? SimpleIni.Load(_filePath) : new SimpleIni();
            var changed = false;

            // The non-short-circuit |= runs EnsureDefault for every key, even after an earlier key
            // reports a change.
            changed |= EnsureDefault(ini, OverviewKey);
            changed |= EnsureDefault(ini, GameUpdateKey);
            changed |= EnsureDefault(ini, EventKey);
            changed |= EnsureDefault(ini, StoreKey);
            changed |= EnsureDefault(ini, DiscordKey);
            changed |= EnsureDefault(ini, FacebookKey);
            changed |= EnsureDefault(ini, WhatsAppKey);

            // For a missing file every key is absent, so all seven defaults are added and the new
            // file is saved.
            if (changed || !exists)
            {
                ini.Save(_filePath);
                LogInfo("launcher_links.ini created or updated with default links.");
            }

            return ini;
        }

        private static bool EnsureDefault(SimpleIni ini, string key)
        {
            // Presence alone counts, so a key the user left empty keeps its empty value.
            if (HasLinkKey(ini, key))
            {
                return false;
            }

            ini.Set(SectionName, key, GetDefaultLink(key));
            return true;
        }

        private static bool HasLinkKey(SimpleIni ini, string key)
        {
            if (ini == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            System.Collections.Generic.IReadOnlyDictionary<string, string> values;
            return ini.Sections.TryGetValue(SectionName, out values) && values.ContainsKey(key);
        }

        private static bool IsHttpLink(Uri uri)
        {
            return uri != null && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                                  uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetDefaultLink(string key)
        {
            // Trimming and lowercasing means " Store " still finds a default here, while any
            // unknown key gets an empty string, which TryOpen reports as not configured.
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case OverviewKey:
                    return "http://game.example/news";
                case GameUpdateKey:
                    return "http://game.example/news";
                case EventKey:
                    return "http://game.example/events";
                case StoreKey:
                    return "http://game.example/store";
                case DiscordKey:
                    return "https://discord.com";
                case FacebookKey:
                    return "https://web.facebook.com/examplegame";
                case WhatsAppKey:
                    return "https://api.whatsapp.com/send/?phone=0000000000&text&type=phone_number&app_absent=0";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each log helper skips a null logger and catches every exception, so a failing logger
        /// cannot change the result of TryOpen or the constructor.
        /// </summary>
        private void LogInfo(string message)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.Info(message);
                }
            }
            catch
            {
                // Link logging must never affect launcher usability.
            }
        }

        private void LogWarn(string message)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.Warn(message);
                }
            }
            catch
            {
                // Link logging must never affect launcher usability.
            }
        }

        private void LogError(Exception exception, string context)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.Error(exception, context);
                }
            }
            catch
            {
                // Link logging must never affect launcher usability.
            }
        }
    }
}
