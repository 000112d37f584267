/*
 * Holds the launcher's settings, sets all of them to built-in defaults in the constructor, and
 * derives every file and folder path from GameRoot. Load only sets GameRoot on a fresh instance,
 * so the other values keep their defaults until a caller assigns them. The timeout properties turn
 * the stored second counts into TimeSpan values with a floor, so a zero or negative setting cannot
 * produce a zero-length wait.
 */
using System;
using System.IO;

namespace Play
{
    public sealed class LauncherConfig
    {
        public const string DefaultPatchControlHost = "203.0.113.10";
        public const int DefaultPatchControlPort = 9541;

        public LauncherConfig()
        {
            // GameRoot starts empty, so paths read before Load or an assignment are relative, such
            // as a bare version.dat.
            GameRoot = string.Empty;
            PatchControlHost = DefaultPatchControlHost;
            PatchControlPort = DefaultPatchControlPort;
            PatchTimeoutSeconds = 10;
            DownloadScheme = "http";
            // Empty directory names make Dx8DirectoryPath and Dx9DirectoryPath equal to GameRoot
            // itself, because combining with an empty segment leaves the first path unchanged.
            Dx8DirectoryName = "";
            Dx9DirectoryName = "";
            GameExecutableName = "Conquer.exe";
            GameProcessName = "Conquer";
            ConfigSource = "Embedded Play.exe settings";
            MetricToken = string.Empty;
            PatchManifestMode = "off";
            PatchManifestExtension = string.Empty;
            PatchSha256Extension = string.Empty;
            PatchProcessTimeoutSeconds = 900;
            VersionAdvanceTimeoutSeconds = 45;
        }

        public string GameRoot { get; set; }
        public string PatchControlHost { get; set; }
        public int PatchControlPort { get; set; }
        public int PatchTimeoutSeconds { get; set; }
        public string DownloadScheme { get; set; }
        public string Dx8DirectoryName { get; set; }
        public string Dx9DirectoryName { get; set; }
        public string GameExecutableName { get; set; }
        public string GameProcessName { get; set; }
        public string ConfigSource { get; set; }
        public string MetricToken { get; set; }
        public string PatchManifestMode { get; set; }
        public string PatchManifestExtension { get; set; }
        public string PatchSha256Extension { get; set; }
        public int PatchProcessTimeoutSeconds { get; set; }
        public int VersionAdvanceTimeoutSeconds { get; set; }

        public string VersionFilePath
        {
            get { return Path.Combine(GameRoot, "version.dat"); }
        }

        /// <summary>
        /// Launcher logs, assets, the links file and the UI settings file all sit below this
        /// GameRoot\AutoPatch\temp folder, so changing it moves all of them.
        /// </summary>
        public string AutoPatchTempDirectory
        {
            get { return Path.Combine(GameRoot, "AutoPatch", "temp"); }
        }

        public string LauncherLogDirectory
        {
            get { return Path.Combine(AutoPatchTempDirectory, "logs"); }
        }

        public string LauncherAssetsDirectory
        {
            get { return Path.Combine(AutoPatchTempDirectory, "Assets"); }
        }

        public string BackgroundsDirectory
        {
            get { return Path.Combine(LauncherAssetsDirectory, "Backgrounds"); }
        }

        public string LauncherIconsDirectory
        {
            get { return Path.Combine(LauncherAssetsDirectory, "Icons"); }
        }

        public string MargeInPlayIconPath
        {
            get { return Path.Combine(LauncherIconsDirectory, "margeinplay.png"); }
        }

        public string LauncherLinksPath
        {
            get { return Path.Combine(AutoPatchTempDirectory, "launcher_links.ini"); }
        }

        public string LauncherUiSettingsPath
        {
            get { return Path.Combine(AutoPatchTempDirectory, "launcher_settings.ini"); }
        }

        public string Dx8DirectoryPath
        {
            get { return Path.Combine(GameRoot, Dx8DirectoryName); }
        }

        public string Dx9DirectoryPath
        {
            get { return Path.Combine(GameRoot, Dx9DirectoryName); }
        }

        public TimeSpan PatchTimeout
        {
            // At least 3 seconds: the default 10 gives 10 seconds, while 0 or -5 gives 3.
            get { return TimeSpan.FromSeconds(Math.Max(3, PatchTimeoutSeconds)); }
        }

        public TimeSpan PatchProcessTimeout
        {
            // At least 30 seconds; the default 900 gives 15 minutes.
            get { return TimeSpan.FromSeconds(Math.Max(30, PatchProcessTimeoutSeconds)); }
        }

        public TimeSpan VersionAdvanceTimeout
        {
            // At least 10 seconds; the default 45 stays 45, while a setting of 5 becomes 10.
            get { return TimeSpan.FromSeconds(Math.Max(10, VersionAdvanceTimeoutSeconds)); }
        }

        /// <summary>
        /// Path.Combine throws on a null argument, so a null gameRoot only fails later, when a path
        /// property is read.
        /// </summary>
        public static LauncherConfig Load(string gameRoot)
        {
            var config = new LauncherConfig();
            config.GameRoot = gameRoot;
            return config;
        }
    }
}
