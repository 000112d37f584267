/*
 * Keeps a local game client folder in step with patches published on a web server, and also
 * handles the launcher's other client-side chores. The constructor resolves the client root once,
 * from the launcher's own folder, its parents or a saved path file. Methods that read or write
 * client files first call EnsureClientFolder, so patches and settings land only under a folder
 * that holds an Env_DX8 or Env_DX9 game executable. Updating starts from a downloaded version.json
 * parsed with regular expressions and compares it with a local marker file. Each missing patch
 * then gets a retried download, size and SHA-256 checks, extraction and a marker advance. The
 * class also times a TCP connect to the game server, launches the executable, edits the game's INI
 * files, clears cache folders and appends to a size-capped log beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using DrawingIcon = System.Drawing.Icon;
namespace AutoPatchLauncher
{
    /// <summary>
    /// Holds no locks. The mutable fields _clientFolder and _patchChannel are read and written
    /// without synchronization, while the TLS flag is the only state shared across instances.
    /// </summary>
    public sealed class LegacyPatcher
    {
        /// <summary>
        /// Process-wide flag that stays 0 until EnableModernTls first runs. Interlocked.Exchange
        /// sets it to 1, so the ServicePointManager settings are applied at most once across all
        /// instances and threads, even when two downloads start together.
        /// </summary>
        private static int _tlsSetupAttempted;
        private readonly LauncherConfig _config;
        private readonly string _appFolder;
        /// <summary>
        /// Client root, or null when neither the search folders nor the saved launcher-client.path
        /// file point at a folder with the game executable. After construction, only the two folder
        /// pickers replace it, and only after validating the selection.
        /// </summary>
        private string _clientFolder;
        /// <summary>
        /// Only the two values "EN" and "AR" are ever assigned to this field.
        /// </summary>
        private string _patchChannel = "EN";

        public LegacyPatcher(LauncherConfig config)
        {
            _config = config;
            _appFolder = NormalizeFolder(AppDomain.CurrentDomain.BaseDirectory);
            _clientFolder = FindClientFolder(_appFolder);
            Log("Launcher client root resolved. launcherFolder=" + _appFolder + " clientRoot=" + (_clientFolder ?? "<none>") + ".");
        }

        public void SetPatchChannel(string language)
        {
            // Any value other than "ar" in any letter case selects EN, including null and empty
            // strings.
            _patchChannel = string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase) ? "AR" : "EN";
        }

        /// <summary>
        /// Static, so it can run before any patcher exists. The encrypted file beside the
        /// executable is read as UTF-8 text, passed through ConfigProtector.Unprotect, and the
        /// result is handed to LauncherConfig.Parse. Exceptions from either step reach the caller
        /// unchanged.
        /// </summary>
        public static LauncherConfig LoadConfig()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-config.enc");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("launcher-config.enc was not found beside Play.exe");
            }

            string protectedText = File.ReadAllText(path, Encoding.UTF8);
            LauncherConfig config = LauncherConfig.Parse(ConfigProtector.Unprotect(protectedText));
            Log("Config loaded.");
            return config;
        }

        public void Update(Action<string, int> progress)
        {
            // The public entry point never forces a reapply; Repair is the only caller that passes
            // true.
            Update(progress, false);
        }

        /// <summary>
        /// Drives a full update. The manifest is loaded, the local marker is compared with the
        /// advertised version, and the patches to install are chosen and ordered. Numbered lists
        /// are checked for gaps, then each patch is downloaded, verified and extracted in ascending
        /// order. Progress goes to the callback as a message plus a percent from 0 to 100.
        /// </summary>
        private void Update(Action<string, int> progress, bool forceReapply)
        {
            // Runs before anything is fetched, so a missing client folder fails with
            // DirectoryNotFoundException instead of downloading patches that have nowhere to go.
            EnsureClientFolder();
            if (string.IsNullOrEmpty(_config.PatchVersionUrl))
            {
                // A missing version URL is reported as completion at 100 percent, not as an error.
                progress("Patch data is not configured.", 100);
                return;
            }

            progress("Checking patch version...", 0);
            PatchVersionInfo versionInfo = LoadPatchVersion();

            // Falls back to InitialPatchVersion, clamped to zero, when the marker file is missing
            // or unreadable.
            int localVersion = ReadLocalPatchVersion();
            string localMarkerPath = GetPatchVersionPath();
            Log("Patch state. targetRoot=" + _clientFolder + " marker=" + localMarkerPath + " localVersion=" + localVersion + " remoteVersion=" + versionInfo.Version + " forceReapply=" + forceReapply + ".");
            // A server version older than the local marker is an error, not a success. For
            // example, marker 7 and version.json 5 throws here. Repair skips this check because it
            // reinstalls regardless of the marker.
            if (!forceReapply && versionInfo.Version < localVersion)
            {
                throw new InvalidDataException("The local patch marker (" + localVersion + ") is newer than version.json (" + versionInfo.Version + "). Refusing to report success because the server manifest may be stale or point to a different client.");
            }
            // Equal versions mean nothing to do. Example: marker 5 and remote 5 report "Already up
            // to date: 5." without any download.
            if (!forceReapply && versionInfo.Version == localVersion)
            {
                Log("Patch skipped: local marker is current. marker=" + localMarkerPath + " localVersion=" + localVersion + " remoteVersion=" + versionInfo.Version + ".");
                progress("Already up to date: " + localVersion + ".", 100);
                return;
            }

            List<PatchPackageInfo> patches = new List<PatchPackageInfo>();
            foreach (PatchPackageInfo patch in versionInfo.Patches)
            {
                // In a normal update, only patches newer than the marker are kept: with marker 3
                // and a list of 1 to 5, patches 4 and 5 are chosen. In a repair, every listed
                // patch up to the advertised version is kept, which gives 1 to 5.
                if (forceReapply ? patch.Version <= versionInfo.Version : patch.Version > localVersion)
                {
                    patches.Add(patch);
                }
            }
            // Sorted ascending so patches apply oldest first and the marker written after each one
            // only moves forward.
            patches.Sort(delegate(PatchPackageInfo left, PatchPackageInfo right) { return left.Version.CompareTo(right.Version); });

            if (patches.Count == 0)
            {
                // An advertised newer version with nothing to install is treated as a broken
                // manifest rather than as up to date.
                throw new InvalidOperationException("version.json does not contain the missing patch packages.");
            }

            // For list-style manifests, the chosen versions must run without gaps. They start
            // right after the marker, or after InitialPatchVersion during a repair, and end
            // exactly at the advertised version. Example: marker 3, advertised 6, listed 4 and 6
            // fails on the gap at 5. Listed 4 and 5 with advertised 6 leaves finalPatchEnd at 5
            // and fails the second check.
            if (versionInfo.UsesPatchList)
            {
                int expectedVersion = forceReapply ? Math.Max(0, _config.InitialPatchVersion) + 1 : localVersion + 1;
                foreach (PatchPackageInfo patch in patches)
                {
                    if (patch.Version != expectedVersion)
                    {
                        throw new InvalidDataException("Patch list is incomplete: expected patch " + expectedVersion + " but version.json lists " + patch.Version + ". Add every missing numbered ZIP before publishing this version.");
                    }
                    expectedVersion++;
                }

                int finalPatchEnd = expectedVersion - 1;
                if (finalPatchEnd != versionInfo.Version)
                {
                    throw new InvalidDataException("Patch list ends at version " + finalPatchEnd + " but version.json advertises version " + versionInfo.Version + ". Refusing to report an incomplete update as ready.");
                }
            }

            for (int index = 0; index < patches.Count; index++)
            {
                PatchPackageInfo patch = patches[index];
                string packageUrl = ResolvePackageUrl(patch.Package);
                // A fresh GUID name per patch keeps leftover files from an earlier run, or from
                // another launcher, from colliding with this download.
                string tempFile = Path.Combine(Path.GetTempPath(), "autopatch-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    string suffix = patches.Count > 1 ? " (" + (index + 1) + "/" + patches.Count + ")" : "";
                    // Passing false removes the no-cache headers and leaves the URL without a
                    // cache-busting query, so ordinary HTTP caching may serve numbered packages.
                    DownloadWithRetry(packageUrl, tempFile, (forceReapply ? "Reapplying patch " : "Downloading patch ") + patch.Version + suffix + "...", progress, false);
                    // Verification runs before extraction, so a package with the wrong size or
                    // hash never touches the client folder.
                    VerifyPatchPackage(tempFile, patch);
                    progress((forceReapply ? "Reapplying patch " : "Extracting patch ") + patch.Version + "...", 95);
                    Log("Applying patch package. version=" + patch.Version + " url=" + packageUrl + " targetRoot=" + _clientFolder + ".");
                    PatchZipExtractor.Extract(tempFile, _clientFolder);
                    // The marker advances after each extracted patch rather than once at the end.
                    // If patch 5 of 4 to 6 fails, the marker stays at 4 and the next run resumes
                    // at 5.
                    File.WriteAllText(GetPatchVersionPath(), patch.Version.ToString(), Encoding.UTF8);
                    Log("Patch version marker advanced. version=" + patch.Version + " path=" + GetPatchVersionPath() + ".");
                }
                finally
                {
                    // The temporary ZIP is removed whether the download, verification or
                    // extraction failed, and also after success.
                    TryDelete(tempFile);
                }
            }
            progress("Version " + versionInfo.Version + " is ready.", 100);
        }

        /// <summary>
        /// First reinstalls every published patch through the forced update path, then downloads
        /// and extracts the repair package over the client folder. The repair URL is checked only
        /// after the forced update returns, and any failure in either stage propagates to the
        /// caller.
        /// </summary>
        public void Repair(Action<string, int> progress)
        {
            EnsureClientFolder();
            Log("Repair started: force-reapplying all published patches before the loader package. targetRoot=" + _clientFolder + ".");
            Update(progress, true);
            if (string.IsNullOrEmpty(_config.RepairPackageUrl))
            {
                throw new InvalidOperationException("Repair package URL is not configured.");
            }

            string tempFile = Path.Combine(Path.GetTempPath(), "belnedex-loader-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // Passing true keeps the no-cache headers and adds a cache-busting query, so an
                // intermediate cached copy of the repair package is bypassed.
                DownloadWithRetry(GetRepairPackageUrl(), tempFile, "Downloading repair package...", progress, true);
                progress("Extracting repair package...", 95);
                PatchZipExtractor.Extract(tempFile, _clientFolder);
                progress("Repair complete.", 100);
            }
            finally
            {
                TryDelete(tempFile);
            }
        }

        /// <summary>
        /// Returns an empty string when no news URL can be formed. Otherwise it returns the
        /// downloaded text with surrounding whitespace trimmed. Download errors, including a server
        /// that answers with an HTML page, propagate.
        /// </summary>
        public string LoadNews()
        {
            string url = GetNewsUrl();
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }

            return DownloadText(url, "news.txt").Trim();
        }

        /// <summary>
        /// Online means GetServerPingMs produced a non-negative time, that is, the TCP connect
        /// finished within its timeout.
        /// </summary>
        public bool IsServerOnline()
        {
            return GetServerPingMs() >= 0;
        }

        /// <summary>
        /// Returns the milliseconds taken by a TCP connect to the game server, or -1 on failure.
        /// Failure covers a missing host, a connect that takes more than 5 seconds, and any connect
        /// error. A configured port of zero or less falls back to 5818. No data is sent; only the
        /// handshake is measured.
        /// </summary>
        public int GetServerPingMs()
        {
            string host = GetServerHost();
            int port = _config.ServerPort <= 0 ? 5818 : _config.ServerPort;
            if (string.IsNullOrEmpty(host))
            {
                Log("Server check failed: host is missing.");
                return -1;
            }

            Stopwatch timer = Stopwatch.StartNew();
            using (TcpClient client = new TcpClient())
            {
                IPAddress[] addresses = null;
                try
                {
                    // A DNS failure is logged but is not fatal. The addresses array stays null,
                    // and BeginConnect below receives the host name so the connect attempt
                    // resolves it itself.
                    addresses = Dns.GetHostAddresses(host);
                    Log("Server check started. DNS ok.");
                }
                catch (Exception dnsError)
                {
                    Log("Server DNS check failed: " + dnsError.GetType().Name + ".");
                }
                try
                {
                    // Only the connection is timed; it reuses the addresses resolved above.
                    timer.Restart();
                    IAsyncResult result = addresses != null ? client.BeginConnect(addresses, port, null, null) : client.BeginConnect(host, port, null, null);
                    // Waits at most 5000 ms. On timeout, leaving the using block disposes the
                    // TcpClient, which closes the socket of the pending attempt.
                    bool connected = result.AsyncWaitHandle.WaitOne(5000, false);
                    if (!connected)
                    {
                        Log("Server check failed: connection timeout.");
                        return -1;
                    }
                    // EndConnect rethrows a failed connect, such as a refused port, as an
                    // exception that the catch below turns into -1.
                    client.EndConnect(result);
                }
                catch (Exception error)
                {
                    Log("Server check failed: " + error.GetType().Name + ".");
                    return -1;
                }
            }
            // The stopwatch stops after the client has been disposed, so the reported time also
            // includes closing the socket.
            timer.Stop();
            int pingMs = (int)timer.ElapsedMilliseconds;
            Log("Server check success. pingMs=" + pingMs);
            return pingMs;
        }

        /// <summary>
        /// The executable is resolved through FindExecutable, and the first existing match in the
        /// search folders wins. The working directory is set to the executable's own folder, and
        /// UseShellExecute is false, so the file starts directly with the given arguments. The
        /// Process returned by Process.Start is passed back to the caller.
        /// </summary>
        public Process Play(string executable, string arguments)
        {
            string fullPath = FindExecutable(executable);
            if (fullPath == null)
            {
                throw new FileNotFoundException("Conquer.exe was not found in Env_DX8 or Env_DX9.");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = fullPath;
            startInfo.Arguments = arguments;
            startInfo.WorkingDirectory = Path.GetDirectoryName(fullPath);
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        public bool IsClientGameRunning()
        {
            // A separator is appended to both sides so a sibling folder with a longer name does
            // not match. For example, a game at C:\Game2 does not count as running under C:\Game.
            // A null client folder becomes the launcher base directory through NormalizeFolder.
            string normalizedRoot = NormalizeFolder(_clientFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            Process[] processes = Process.GetProcessesByName("Conquer");
            foreach (Process process in processes)
            {
                try
                {
                    // Reading MainModule can throw, for example for a process owned by another
                    // user or one that has just exited. Such processes are skipped by the empty
                    // catch.
                    string modulePath = process.MainModule.FileName;
                    string moduleFolder = string.IsNullOrEmpty(modulePath)
                        ? ""
                        : NormalizeFolder(Path.GetDirectoryName(modulePath)).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if (moduleFolder.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                finally
                {
                    // Every Process from GetProcessesByName is disposed, including the one that
                    // matched, because finally runs before the return.
                    try { process.Dispose(); } catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when GameSetup.Ini is missing. Missing or non-numeric keys default to 1024
        /// by 768 in full screen. Full screen is true only when FullScrType is exactly 1, so 2
        /// reads as windowed. Keys are found in any section because ReadIni ignores sections.
        /// </summary>
        public GameSetup ReadGameSetup()
        {
            EnsureClientFolder();
            string iniPath = Path.Combine(_clientFolder, "ini\\GameSetup.Ini");
            if (!File.Exists(iniPath))
            {
                return null;
            }
            Dictionary<string, string> values = ReadIni(iniPath);
            return new GameSetup(
                ReadInt(values, "ScrWidth", 1024),
                ReadInt(values, "ScrHeight", 768),
                ReadInt(values, "FullScrType", 1) == 1);
        }

        /// <summary>
        /// Rewrites only the three screen keys inside [ScreenMode] and keeps every other line of an
        /// existing file. When the file is missing, it starts from a default template. The ini
        /// folder is created first so the write cannot fail for a missing directory.
        /// </summary>
        public void WriteGameSetup(int width, int height, bool fullScreen)
        {
            EnsureClientFolder();
            string iniPath = Path.Combine(_clientFolder, "ini\\GameSetup.Ini");
            Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
            List<string> lines = File.Exists(iniPath)
                ? new List<string>(File.ReadAllLines(iniPath))
                : new List<string>(new string[] { "[ScreenMode]", "ScrWidth=1024", "ScrHeight=768", "FullScrType=1", "ScreenModeRecord=4" });

            SetIni(lines, "[ScreenMode]", "ScrWidth", width.ToString());
            SetIni(lines, "[ScreenMode]", "ScrHeight", height.ToString());
            SetIni(lines, "[ScreenMode]", "FullScrType", fullScreen ? "1" : "0");
            File.WriteAllLines(iniPath, lines.ToArray());
        }

        /// <summary>
        /// PlaySetUP.ini takes priority: its VisualSense value decides the preset whenever that
        /// file exists, even when GameSetup.Ini disagrees. Only without it is GameModeRecord used.
        /// With neither file, the result is Medium. Example: VisualSense=2 gives High, -1 gives
        /// Low, and a missing key reads as 1, which gives Medium.
        /// </summary>
        public string ReadEffectsPreset()
        {
            EnsureClientFolder();
            string playSetupPath = Path.Combine(_clientFolder, "ini\\PlaySetUP.ini");
            if (File.Exists(playSetupPath))
            {
                return EffectsValueToPreset(ReadInt(ReadIni(playSetupPath), "VisualSense", 1));
            }
            string gameSetupPath = Path.Combine(_clientFolder, "ini\\GameSetup.Ini");
            if (File.Exists(gameSetupPath))
            {
                return EffectsValueToPreset(ReadInt(ReadIni(gameSetupPath), "GameModeRecord", 1));
            }
            return "Medium";
        }

        /// <summary>
        /// Writes the same numeric value to both INI files so the two sources read by
        /// ReadEffectsPreset agree. An unknown preset name maps to 1, which is Medium. Each file is
        /// created from a default template when absent, and its other lines are kept.
        /// </summary>
        public void WriteEffectsPreset(string preset)
        {
            EnsureClientFolder();
            int value = EffectsPresetToValue(preset);
            string playSetupPath = Path.Combine(_clientFolder, "ini\\PlaySetUP.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(playSetupPath));
            List<string> playSetupLines = File.Exists(playSetupPath)
                ? new List<string>(File.ReadAllLines(playSetupPath))
                : new List<string>(new string[] { "[GameMode]", "VisualSense=1", "[GroupSelect]", "GroupRecord=-1", "[ServerSelect]", "ServerRecord=-1" });
            SetIni(playSetupLines, "[GameMode]", "VisualSense", value.ToString());
            File.WriteAllLines(playSetupPath, playSetupLines.ToArray());

            string gameSetupPath = Path.Combine(_clientFolder, "ini\\GameSetup.Ini");
            Directory.CreateDirectory(Path.GetDirectoryName(gameSetupPath));
            List<string> lines = File.Exists(gameSetupPath)
                ? new List<string>(File.ReadAllLines(gameSetupPath))
                : new List<string>(new string[] { "[ScreenMode]", "ScrWidth=1024", "ScrHeight=768", "FullScrType=1", "ScreenModeRecord=4", "[GameMode]", "HighTimes=4", "GameModeRecord=1", "NormalTimes=36", "LowTimes=4" });
            SetIni(lines, "[GameMode]", "GameModeRecord", value.ToString());
            File.WriteAllLines(gameSetupPath, lines.ToArray());
        }

        /// <summary>
        /// Enabled means the active shadow texture exists. The disabled state is the same file
        /// renamed with a .disabled suffix.
        /// </summary>
        public bool IsShadowEnabled()
        {
            EnsureClientFolder();
            return File.Exists(GetShadowPath());
        }

        /// <summary>
        /// Toggles shadows by renaming the texture, so it can be restored without downloading it
        /// again. Enabling when neither file exists does nothing, so IsShadowEnabled still returns
        /// false afterwards.
        /// </summary>
        public void SetShadowEnabled(bool enabled)
        {
            EnsureClientFolder();
            string shadowPath = GetShadowPath();
            string disabledPath = GetDisabledShadowPath();
            string folder = Path.GetDirectoryName(shadowPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (enabled)
            {
                // If both files exist, the active one already wins and nothing is moved.
                if (!File.Exists(shadowPath) && File.Exists(disabledPath))
                {
                    File.Move(disabledPath, shadowPath);
                }
                return;
            }

            if (File.Exists(shadowPath))
            {
                // File.Move fails when the destination exists, so an older .disabled copy is
                // deleted first and the active texture replaces it.
                if (File.Exists(disabledPath))
                {
                    File.Delete(disabledPath);
                }
                File.Move(shadowPath, disabledPath);
            }
        }

        /// <summary>
        /// Starts from the defaults of a new LauncherUserSettings and overrides only the keys that
        /// are present. Empty strings and non-numeric integers keep the default. A boolean is true
        /// only when stored as 1, so a value of 2 reads as false.
        /// </summary>
        public LauncherUserSettings LoadUserSettings()
        {
            EnsureClientFolder();
            string path = GetUserSettingsPath();
            LauncherUserSettings settings = new LauncherUserSettings();
            if (!File.Exists(path))
            {
                return settings;
            }

            Dictionary<string, string> values = ReadIni(path);
            settings.Language = ReadString(values, "Language", settings.Language);
            settings.DirectX = ReadString(values, "DirectX", settings.DirectX);
            settings.Effects = ReadString(values, "Effects", settings.Effects);
            settings.Width = ReadInt(values, "Width", settings.Width);
            settings.Height = ReadInt(values, "Height", settings.Height);
            settings.FullScreen = ReadInt(values, "FullScreen", settings.FullScreen ? 1 : 0) == 1;
            settings.Shadow = ReadInt(values, "Shadow", settings.Shadow ? 1 : 0) == 1;
            return settings;
        }

        /// <summary>
        /// Rewrites the whole file as seven key=value lines without a section header, which ReadIni
        /// accepts because it ignores sections. An empty Language or DirectX saved here reads back
        /// as the default, because ReadString treats empty as missing.
        /// </summary>
        public void SaveUserSettings(LauncherUserSettings settings)
        {
            EnsureClientFolder();
            string path = GetUserSettingsPath();
            List<string> lines = new List<string>();
            lines.Add("Language=" + settings.Language);
            lines.Add("DirectX=" + settings.DirectX);
            lines.Add("Effects=" + settings.Effects);
            lines.Add("Width=" + settings.Width);
            lines.Add("Height=" + settings.Height);
            lines.Add("FullScreen=" + (settings.FullScreen ? "1" : "0"));
            lines.Add("Shadow=" + (settings.Shadow ? "1" : "0"));
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// Has two modes. When no client folder is known, it shows a picker and returns true only
        /// if a valid folder was chosen and saved. Cancel returns false, and an invalid choice
        /// throws, leaving the field unchanged. When a folder is known, it opens that folder
        /// through the shell and returns false.
        /// </summary>
        public bool OpenClientFolder()
        {
            if (string.IsNullOrEmpty(_clientFolder))
            {
                using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Select the game folder containing Env_DX8 or Env_DX9.";
                    dialog.ShowNewFolderButton = false;
                    if (dialog.ShowDialog() != Forms.DialogResult.OK)
                    {
                        return false;
                    }

                    string selected = NormalizeFolder(dialog.SelectedPath);
                    if (!IsClientFolder(selected))
                    {
                        throw new DirectoryNotFoundException("The selected folder does not contain Env_DX8\\Conquer.exe or Env_DX9\\Conquer.exe.");
                    }

                    _clientFolder = selected;
                    // The choice is saved beside the launcher in launcher-client.path.
                    // FindClientFolder reads this file on the next start, but only when no search
                    // folder qualifies.
                    File.WriteAllText(Path.Combine(_appFolder, "launcher-client.path"), _clientFolder, Encoding.UTF8);
                }
                return true;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = _clientFolder;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
            return false;
        }

        /// <summary>
        /// Always shows the picker, preselecting the current folder when it still exists. It uses
        /// the same validation and persistence as OpenClientFolder, and it logs the change. It
        /// returns false on cancel and throws on an invalid folder.
        /// </summary>
        public bool SelectClientFolder()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select the game folder containing Env_DX8 or Env_DX9.";
                dialog.ShowNewFolderButton = false;
                if (!string.IsNullOrEmpty(_clientFolder) && Directory.Exists(_clientFolder))
                {
                    dialog.SelectedPath = _clientFolder;
                }
                if (dialog.ShowDialog() != Forms.DialogResult.OK)
                {
                    return false;
                }

                string selected = NormalizeFolder(dialog.SelectedPath);
                if (!IsClientFolder(selected))
                {
                    throw new DirectoryNotFoundException("The selected folder does not contain Env_DX8\\Conquer.exe or Env_DX9\\Conquer.exe.");
                }

                _clientFolder = selected;
                File.WriteAllText(Path.Combine(_appFolder, "launcher-client.path"), _clientFolder, Encoding.UTF8);
                Log("Client folder explicitly changed. clientRoot=" + _clientFolder + ".");
                return true;
            }
        }

        /// <summary>
        /// The count adds up deleted files plus deleted top-level subfolders inside Log, debug and
        /// debug2, together with *.download and *.tmp files directly in the client root. A deleted
        /// subfolder counts as one whatever it held, and items that could not be removed are
        /// silently left out of the count.
        /// </summary>
        public int ClearCache()
        {
            EnsureClientFolder();
            int deleted = 0;
            deleted += DeleteFolderContents(Path.Combine(_clientFolder, "Log"));
            deleted += DeleteFolderContents(Path.Combine(_clientFolder, "debug"));
            deleted += DeleteFolderContents(Path.Combine(_clientFolder, "debug2"));
            deleted += DeleteFiles(_clientFolder, "*.download");
            deleted += DeleteFiles(_clientFolder, "*.tmp");
            return deleted;
        }

        /// <summary>
        /// Returns "OK" or a comma-separated list of missing relative paths. Both executables are
        /// listed when absent, so a folder that passes IsClientFolder with only one of them still
        /// reports the other. The shadow texture counts as present in either its active or its
        /// disabled form.
        /// </summary>
        public string CheckClientFiles()
        {
            EnsureClientFolder();
            List<string> missing = new List<string>();
            AddMissing(missing, "Env_DX8\\Conquer.exe");
            AddMissing(missing, "Env_DX9\\Conquer.exe");
            AddMissing(missing, "ini\\GameSetup.Ini");
            if (!File.Exists(GetShadowPath()) && !File.Exists(GetDisabledShadowPath()))
            {
                missing.Add("data\\pic\\Shadow\\simpleShadow.dds");
            }
            return missing.Count == 0 ? "OK" : string.Join(", ", missing.ToArray());
        }

        /// <summary>
        /// Accepts two manifest shapes. With a patches list, the top-level version must equal the
        /// newest listed patch, or be absent or zero, in which case the newest patch supplies it.
        /// Without a list, it needs a positive version and a package string, and sha256 and size
        /// are optional. Example: version 0 with patches 1 to 4 yields version 4.
        /// </summary>
        private PatchVersionInfo LoadPatchVersion()
        {
            if (string.IsNullOrEmpty(_config.PatchVersionUrl))
            {
                throw new InvalidOperationException("Patch version URL is not configured.");
            }

            string json = DownloadText(GetPatchVersionUrlForDownload(), "version.json");
            // The patch list is taken out first, so a patch's own version is never read as the top-level one.
            int version = ReadIntJson(Regex.Replace(json, "\"patches\"\\s*:\\s*\\[.*?\\]", "", RegexOptions.IgnoreCase | RegexOptions.Singleline), "version");
            List<PatchPackageInfo> patches = ReadPatchListJson(json);
            if (patches.Count > 0)
            {
                // ReadPatchListJson returns the list sorted ascending, so the last entry is the
                // newest.
                int newestPatch = patches[patches.Count - 1].Version;
                if (version <= 0)
                {
                    version = newestPatch;
                }
                else if (version > 0 && newestPatch != version)
                {
                    throw new InvalidOperationException("version.json top-level version does not match the newest listed patch. Update the manifest before publishing.");
                }
                return new PatchVersionInfo(version, patches, true);
            }

            // ReadStringJson takes the first "package" value anywhere in the text; that is safe
            // here because no patches list was found.
            string package = ReadStringJson(json, "package");
            if (version <= 0 || string.IsNullOrEmpty(package))
            {
                Log("version.json was not parseable or did not contain a usable version/package list. url=" + GetPatchVersionUrlForDownload() + ".");
                throw new InvalidDataException("version.json was downloaded, but it has no valid version and patches list. Check JSON syntax, the numeric version, and each package entry.");
            }
            return new PatchVersionInfo(version, package, ReadStringJson(json, "sha256"), ReadLongJson(json, "size"));
        }

        private string GetPatchVersionUrlForDownload()
        {
            return _config.PatchVersionUrl;
        }

        /// <summary>
        /// Callers run EnsureClientFolder first, because Path.Combine rejects a null root.
        /// </summary>
        private string GetShadowPath()
        {
            return Path.Combine(_clientFolder, "data\\pic\\Shadow\\simpleShadow.dds");
        }

        private string GetDisabledShadowPath()
        {
            return GetShadowPath() + ".disabled";
        }

        private string GetUserSettingsPath()
        {
            return Path.Combine(_clientFolder, "launcher-user.ini");
        }

        /// <summary>
        /// Records the relative path, not the full one, so the report stays readable regardless of
        /// where the client lives.
        /// </summary>
        private void AddMissing(List<string> missing, string relativePath)
        {
            string path = Path.Combine(_clientFolder, relativePath);
            if (!File.Exists(path))
            {
                missing.Add(relativePath);
            }
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself. Files and subfolders that cannot be
        /// deleted, for example because the running game holds them, are skipped. A missing folder
        /// counts as zero.
        /// </summary>
        private static int DeleteFolderContents(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }
            int deleted = 0;
            foreach (string path in Directory.GetFiles(folder))
            {
                if (TryDeleteFile(path))
                {
                    deleted++;
                }
            }
            foreach (string path in Directory.GetDirectories(folder))
            {
                try
                {
                    Directory.Delete(path, true);
                    deleted++;
                }
                catch
                {
                }
            }
            return deleted;
        }

        /// <summary>
        /// Searches the top directory only, so matching files in subfolders are left alone.
        /// </summary>
        private static int DeleteFiles(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }
            int deleted = 0;
            foreach (string path in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly))
            {
                if (TryDeleteFile(path))
                {
                    deleted++;
                }
            }
            return deleted;
        }

        /// <summary>
        /// Any exception, such as a locked file or denied access, is reported as false, so cache
        /// clearing continues with the next file.
        /// </summary>
        private static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void Download(string url, string target, string message, Action<string, int> progress)
        {
            Download(url, target, message, progress, false);
        }

        /// <summary>
        /// Streams the response into the target in 64 KiB chunks. Progress is scaled to 0 to 90,
        /// leaving room for the later 95 and 100 steps. Example: 50 MB of 200 MB gives 50*90/200,
        /// which is 22. Without a Content-Length header, progress stays at 0. Updates are sent only
        /// when the percent changes and at least 100 ms have passed since the last one. Every
        /// failure is logged and rethrown.
        /// </summary>
        private void Download(string url, string target, string message, Action<string, int> progress, bool refresh)
        {
            Stopwatch timer = Stopwatch.StartNew();
            long receivedBytes = 0;
            try
            {
                using (WebClient client = NewWebClient())
                {
                    if (!refresh)
                    {
                        // Without refresh, the no-cache headers added by NewWebClient are removed
                        // and the URL is used unchanged, so caches may answer. With refresh, the
                        // headers stay and a cache-busting query is added.
                        client.Headers.Remove("Cache-Control");
                        client.Headers.Remove("Pragma");
                    }
                    progress(message, 0);
                    using (Stream input = client.OpenRead(refresh ? CacheBustUrl(url) : url))
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        long totalBytes;
                        if (!long.TryParse(client.ResponseHeaders["Content-Length"], out totalBytes))
                        {
                            totalBytes = 0;
                        }

                        byte[] buffer = new byte[65536];
                        int read;
                        int lastPercent = -1;
                        long lastUpdateMs = 0;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            receivedBytes += read;
                            int percent = totalBytes > 0 ? (int)Math.Min(90, receivedBytes * 90 / totalBytes) : 0;
                            if (percent != lastPercent && timer.ElapsedMilliseconds - lastUpdateMs >= 100)
                            {
                                progress(message, percent);
                                lastPercent = percent;
                                lastUpdateMs = timer.ElapsedMilliseconds;
                            }
                        }
                        // Checked only when the server declared a length. The message prefix must
                        // stay as it is, because IsTransientDownloadFailure recognises a truncated
                        // transfer by it and retries.
                        if (totalBytes > 0 && receivedBytes != totalBytes)
                        {
                            throw new IOException("Patch download was incomplete. Received " + receivedBytes + " of " + totalBytes + " bytes.");
                        }
                    }
                    // Runs after the file stream has been closed, so validation can reopen the
                    // file and delete it on failure.
                    ValidateDownloadedPackage(target, url);
                    Log("Download complete. url=" + url + " bytes=" + receivedBytes + " elapsedMs=" + timer.ElapsedMilliseconds + ".");
                }
            }
            catch (Exception error)
            {
                Log("Download failed. url=" + url + " bytes=" + receivedBytes + " elapsedMs=" + timer.ElapsedMilliseconds + ".");
                LogRequestFailure(url, error);
                throw;
            }
        }

        /// <summary>
        /// Makes up to three attempts, waiting 1 s and then 2 s between them, and retries only
        /// failures judged transient. Anything else, or a failure on the third attempt, is rethrown
        /// at once. Each attempt recreates the target with FileMode.Create, so partial data from an
        /// earlier attempt is overwritten.
        /// </summary>
        private void DownloadWithRetry(string url, string target, string message, Action<string, int> progress, bool refresh)
        {
            const int maximumAttempts = 3;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Download(url, target, message, progress, refresh);
                    return;
                }
                catch (Exception error)
                {
                    if (attempt >= maximumAttempts || !IsTransientDownloadFailure(error))
                    {
                        throw;
                    }
                    int delayMs = attempt * 1000;
                    Log("Transient download failure. retry=" + (attempt + 1) + "/" + maximumAttempts + " delayMs=" + delayMs + " reason=" + error.GetType().Name + ": " + error.Message);
                    Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// Walks the inner-exception chain. The first WebException carrying a listed network
        /// status, or an HTTP response, decides the outcome. Statuses 408, 425 and 429 and every
        /// 5xx code are retried, while other codes such as 404 or 403 return false immediately.
        /// Without such a decision, only the incomplete-download IOException from Download is
        /// treated as transient.
        /// </summary>
        private static bool IsTransientDownloadFailure(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                WebException webError = current as WebException;
                if (webError != null)
                {
                    if (webError.Status == WebExceptionStatus.Timeout ||
                        webError.Status == WebExceptionStatus.ConnectFailure ||
                        webError.Status == WebExceptionStatus.ConnectionClosed ||
                        webError.Status == WebExceptionStatus.ReceiveFailure ||
                        webError.Status == WebExceptionStatus.SendFailure ||
                        webError.Status == WebExceptionStatus.KeepAliveFailure ||
                        webError.Status == WebExceptionStatus.PipelineFailure ||
                        webError.Status == WebExceptionStatus.NameResolutionFailure ||
                        webError.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    {
                        return true;
                    }
                    HttpWebResponse response = webError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        int status = (int)response.StatusCode;
                        return status == 408 || status == 425 || status == 429 || (status >= 500 && status <= 599);
                    }
                }
            }
            return error is IOException && error.Message.StartsWith("Patch download was incomplete.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the size first when the manifest gives one, then the hash. A missing hash only
        /// logs a skip. A hash that is not 64 hex digits is rejected rather than compared. The
        /// comparison ignores case, because the computed hex is lowercase while the manifest may
        /// use capitals.
        /// </summary>
        private static void VerifyPatchPackage(string path, PatchPackageInfo patch)
        {
            if (patch.SizeBytes.HasValue)
            {
                long length = new FileInfo(path).Length;
                if (length != patch.SizeBytes.Value)
                {
                    throw new InvalidDataException("Patch size verification failed for version " + patch.Version + ". Expected " + patch.SizeBytes.Value + " bytes, received " + length + ".");
                }
            }
            if (string.IsNullOrEmpty(patch.Sha256))
            {
                Log("Patch SHA-256 verification skipped. version=" + patch.Version + " (no hash in version.json).");
                return;
            }
            if (!Regex.IsMatch(patch.Sha256, "^[A-Fa-f0-9]{64}$"))
            {
                throw new InvalidDataException("Patch SHA-256 value in version.json is invalid for version " + patch.Version + ".");
            }

            string actual;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
                actual = builder.ToString();
            }
            if (!string.Equals(actual, patch.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log("Patch SHA-256 mismatch. version=" + patch.Version + " expected=" + patch.Sha256 + " actual=" + actual + ".");
                throw new InvalidDataException("Patch SHA-256 verification failed for version " + patch.Version + ". The package may be damaged or the server file may not match version.json.");
            }
            Log("Patch SHA-256 verification passed. version=" + patch.Version + ".");
        }

        /// <summary>
        /// Every client requests no-cache, sends a fixed user agent and decodes text as UTF-8.
        /// EnableModernTls runs first so the TLS setting is in place before the first request of
        /// the process.
        /// </summary>
        private static WebClient NewWebClient()
        {
            EnableModernTls();
            TimeoutWebClient client = new TimeoutWebClient();
            client.Encoding = Encoding.UTF8;
            client.Headers.Add("User-Agent", "ConquerLauncher/1.0");
            client.Headers.Add("Cache-Control", "no-cache");
            client.Headers.Add("Pragma", "no-cache");
            return client;
        }

        /// <summary>
        /// Uses the same three-attempt policy as DownloadWithRetry. An HTML page is rejected with
        /// InvalidDataException, which is not a transient failure, so a misrouted URL fails on the
        /// first try instead of being retried.
        /// </summary>
        private static string DownloadText(string url, string expectedName)
        {
            const int maximumAttempts = 3;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return DownloadTextOnce(url, expectedName);
                }
                catch (Exception error)
                {
                    if (attempt >= maximumAttempts || !IsTransientDownloadFailure(error))
                    {
                        throw;
                    }
                    int delayMs = attempt * 1000;
                    Log("Transient " + expectedName + " request failure. retry=" + (attempt + 1) + "/" + maximumAttempts + " delayMs=" + delayMs + " reason=" + error.GetType().Name + ": " + error.Message);
                    Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// Text requests are always cache-busted, so a stale version.json or news.txt is not served
        /// from a cache. A leading BOM is stripped before the HTML check, and the content type is
        /// read only for the error message.
        /// </summary>
        private static string DownloadTextOnce(string url, string expectedName)
        {
            using (WebClient client = NewWebClient())
            {
                string text;
                try
                {
                    text = client.DownloadString(CacheBustUrl(url));
                }
                catch (WebException error)
                {
                    LogRequestFailure(url, error);
                    throw;
                }

                text = TrimBom(text);
                string contentType = client.ResponseHeaders != null ? (client.ResponseHeaders[HttpResponseHeader.ContentType] ?? "unknown") : "unknown";
                if (LooksLikeHtml(text))
                {
                    Log(expectedName + " returned HTML. url=" + url + " contentType=" + contentType + ".");
                    throw new InvalidDataException(expectedName + " URL returned a web page instead of patch data (" + contentType + "). Check the domain's patch path, web root, and redirects: " + url);
                }
                return text;
            }
        }

        /// <summary>
        /// Logs only the first WebException in the chain. Without a response, it logs the network
        /// status and adds a hint for certificate or handshake failures. With a response, it logs
        /// the HTTP code, the final URL after redirects and proxy diagnostic headers, plus an extra
        /// note for 403.
        /// </summary>
        private static void LogRequestFailure(string url, Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                WebException webError = current as WebException;
                if (webError != null)
                {
                    HttpWebResponse response = webError.Response as HttpWebResponse;
                    if (response == null)
                    {
                        Log("Request failed. url=" + url + " networkStatus=" + webError.Status + ".");
                        if (webError.Status == WebExceptionStatus.TrustFailure)
                        {
                            Log("HTTPS certificate was rejected by this PC. Check Windows date/time and install current Windows/.NET security and root-certificate updates. Certificate validation remains enabled.");
                        }
                        else if (webError.Status == WebExceptionStatus.SecureChannelFailure)
                        {
                            Log("HTTPS handshake failed. This Windows/.NET installation may lack TLS 1.2 support or updates; install current Windows/.NET updates and enable TLS 1.2 in Schannel.");
                        }
                        return;
                    }

                    Log("Request refused. url=" + url + " finalUrl=" + (response.ResponseUri == null ? null : response.ResponseUri.ToString()) + " HTTP=" + (int)response.StatusCode + " " + response.StatusDescription + " server=" + response.Headers["Server"] + " cf-ray=" + response.Headers["CF-Ray"] + " cf-mitigated=" + response.Headers["cf-mitigated"] + ".");
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        Log("HTTP 403: the patch endpoint refused this request. Review hosting access rules and, if proxied, Cloudflare Security Events using the cf-ray above. This is not a DNS or offline error.");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Rejects a file that is missing or under 4 bytes, one whose start looks like HTML, or one
        /// that lacks the ZIP signature bytes. The file is deleted before each throw. At most the
        /// first 512 bytes are read, and ASCII decoding is enough for the HTML check.
        /// </summary>
        private static void ValidateDownloadedPackage(string path, string url)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists || file.Length < 4)
            {
                TryDelete(path);
                throw new InvalidDataException("Downloaded patch is empty. Check: " + url);
            }

            byte[] header = new byte[Math.Min(512, (int)file.Length)];
            using (FileStream stream = File.OpenRead(path))
            {
                stream.Read(header, 0, header.Length);
            }
            string headerText = TrimBom(Encoding.ASCII.GetString(header)).TrimStart();
            if (LooksLikeHtml(headerText))
            {
                TryDelete(path);
                Log("Patch package returned HTML instead of ZIP.");
                throw new InvalidDataException("Patch package is a web page, not a ZIP file. Check the package path on the web server.");
            }
            if (header[0] != 0x50 || header[1] != 0x4B)
            {
                TryDelete(path);
                throw new InvalidDataException("Downloaded patch is not a valid ZIP file. Check the package path on the web server.");
            }
        }

        /// <summary>
        /// Appends cb= plus the current UTC ticks, using &amp; when the URL already has a query and
        /// ? otherwise. For example, a URL ending in version.json gains "?cb=" followed by the tick
        /// count.
        /// </summary>
        private static string CacheBustUrl(string url)
        {
            string separator = url.IndexOf('?') >= 0 ? "&" : "?";
            return url + separator + "cb=" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// A null input becomes an empty string, so callers can call string methods on the result
        /// without checking for null.
        /// </summary>
        private static string TrimBom(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] == '\uFEFF')
            {
                return value.Substring(1);
            }
            return value ?? "";
        }

        /// <summary>
        /// Matches a document start, an html tag or a head tag after leading whitespace, or a title
        /// tag anywhere in the text. Empty text is never treated as HTML.
        /// </summary>
        private static bool LooksLikeHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string start = text.TrimStart();
            return start.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                || start.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
                || start.IndexOf("<title>", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnableModernTls()
        {
            // The flag is set before the attempt, so a failed setup is logged once and not tried
            // again in this process.
            if (Interlocked.Exchange(ref _tlsSetupAttempted, 1) != 0)
            {
                return;
            }
            try
            {
                ServicePointManager.Expect100Continue = false;
                // Assigning, rather than OR-ing, leaves TLS 1.2 as the only enabled protocol for
                // every later request in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // Do not disable certificate validation. On very old .NET
                // installations, leaving system defaults is safer than failing
                // before version.json can be downloaded. Servers without TLS 1.2
                // will still fail visibly and should be upgraded.
                Log("Explicit TLS 1.2 selection is unavailable in this .NET/Windows build. Falling back to Windows defaults; install current Windows/.NET TLS updates. Certificate checks are not disabled.");
            }
            catch (Exception error)
            {
                Log("TLS setup failed: " + error.GetType().Name + ". Windows defaults will be used; certificate checks remain enabled.");
            }
        }

        /// <summary>
        /// An absolute package URL is used as written. A relative one is resolved against the
        /// version.json URL. For example, a version URL ending in /patch/version.json with package
        /// 5.zip gives /patch/5.zip on the same host.
        /// </summary>
        private string ResolvePackageUrl(string package)
        {
            Uri uri;
            if (Uri.TryCreate(package, UriKind.Absolute, out uri))
            {
                return package;
            }
            return new Uri(new Uri(GetPatchVersionUrl()), package).ToString();
        }

        /// <summary>
        /// An explicit news URL wins. Otherwise news.txt is resolved beside version.json, and the
        /// result is empty when neither URL is configured.
        /// </summary>
        private string GetNewsUrl()
        {
            if (!string.IsNullOrEmpty(_config.NewsUrl))
            {
                return _config.NewsUrl;
            }
            if (string.IsNullOrEmpty(_config.PatchVersionUrl))
            {
                return "";
            }
            return new Uri(new Uri(_config.PatchVersionUrl), "news.txt").ToString();
        }

        private string GetPatchVersionUrl()
        {
            return _config.PatchVersionUrl;
        }

        private string GetRepairPackageUrl()
        {
            return _config.RepairPackageUrl;
        }

        /// <summary>
        /// Returns an empty string for an empty URL, and returns the URL unchanged when it is not
        /// absolute or its path already contains an /AR/ or /EN/ folder. Otherwise it drops the
        /// last path segment and appends the channel folder and file name. Example: a URL ending in
        /// /patch/version.json becomes one ending in /patch/EN/Loader.zip.
        /// </summary>
        private string ApplyPatchChannel(string url, string fileName)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return url;
            }
            string path = uri.AbsolutePath.Replace('\\', '/');
            if (path.IndexOf("/AR/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("/EN/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return url;
            }

            // Resolving "." against a file URL yields its folder, while a URL already ending in a
            // slash is used as the folder directly.
            Uri folderUri = path.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(uri, ".");
            return new Uri(folderUri, _patchChannel + "/" + fileName).ToString();
        }

        private string ApplyLoaderChannel(string url)
        {
            return ApplyPatchChannel(url, "Loader.zip");
        }

        /// <summary>
        /// A configured host wins. Otherwise the host part of the version URL is used, so the game
        /// server is assumed to share the patch server's host name.
        /// </summary>
        private string GetServerHost()
        {
            if (!string.IsNullOrEmpty(_config.ServerHost))
            {
                return _config.ServerHost;
            }
            if (string.IsNullOrEmpty(_config.PatchVersionUrl))
            {
                return "";
            }
            Uri uri = new Uri(_config.PatchVersionUrl);
            return uri.Host;
        }

        /// <summary>
        /// The marker is trimmed and parsed as a whole number. A missing file or non-numeric text
        /// falls back to InitialPatchVersion clamped at zero, so -3 becomes 0.
        /// </summary>
        private int ReadLocalPatchVersion()
        {
            string versionPath = GetPatchVersionPath();
            int version;
            if (!File.Exists(versionPath) || !int.TryParse(File.ReadAllText(versionPath, Encoding.UTF8).Trim(), out version))
            {
                return Math.Max(0, _config.InitialPatchVersion);
            }
            return version;
        }

        /// <summary>
        /// Only a bare file name is allowed, default patch.version. Values such as sub\v.txt or
        /// ..\v.txt fail the GetFileName comparison, so the marker cannot be written outside the
        /// client root.
        /// </summary>
        private string GetPatchVersionPath()
        {
            string path = string.IsNullOrEmpty(_config.PatchVersionFile) ? "patch.version" : _config.PatchVersionFile.Trim();
            if (!string.Equals(Path.GetFileName(path), path, StringComparison.Ordinal) ||
                path.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Patch version file must be a simple file name.");
            }

            return Path.Combine(_clientFolder, path);
        }

        /// <summary>
        /// The client root is passed as the starting folder, so the search covers the root, the
        /// process current directory, and then each ancestor of the root. The first existing file
        /// wins, and null means no match.
        /// </summary>
        private string FindExecutable(string executable)
        {
            EnsureClientFolder();
            foreach (string folder in GetSearchFolders(_clientFolder))
            {
                string path = Path.Combine(folder, executable);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Search folders are tried before the saved path file, so a client found beside or above
        /// the launcher beats an earlier manual choice. The saved path is trimmed of whitespace and
        /// BOM, and any error while reading it is ignored.
        /// </summary>
        private static string FindClientFolder(string appFolder)
        {
            foreach (string folder in GetSearchFolders(appFolder))
            {
                if (IsClientFolder(folder))
                {
                    return folder;
                }
            }
            string markerPath = Path.Combine(appFolder, "launcher-client.path");
            if (File.Exists(markerPath))
            {
                try
                {
                    string markedFolder = NormalizeFolder(File.ReadAllText(markerPath, Encoding.UTF8).Trim().TrimStart('\uFEFF'));
                    if (IsClientFolder(markedFolder))
                    {
                        return markedFolder;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Either executable is enough. A path that does not exist, or a non-directory, returns
        /// false.
        /// </summary>
        private static bool IsClientFolder(string folder)
        {
            return Directory.Exists(folder) &&
                (File.Exists(Path.Combine(folder, "Env_DX8\\Conquer.exe")) ||
                 File.Exists(Path.Combine(folder, "Env_DX9\\Conquer.exe")));
        }

        /// <summary>
        /// Rechecks the disk on every call, so a client folder deleted or moved after startup fails
        /// here with the message shown to the user.
        /// </summary>
        private void EnsureClientFolder()
        {
            if (string.IsNullOrEmpty(_clientFolder) || !IsClientFolder(_clientFolder))
            {
                throw new DirectoryNotFoundException("Game folder was not found. Click Folder and select the folder containing Env_DX8 or Env_DX9; patch files will only be installed inside that folder.");
            }
        }

        /// <summary>
        /// Order matters because callers take the first match. The order is the starting folder,
        /// the current directory, then the starting folder again and each parent up to the drive
        /// root, with duplicates removed. Example: C:\Games\Client\Launcher gives itself, the
        /// current directory, C:\Games\Client, C:\Games, then C:\.
        /// </summary>
        private static IEnumerable<string> GetSearchFolders(string appFolder)
        {
            List<string> folders = new List<string>();
            AddFolder(folders, appFolder);
            AddFolder(folders, Environment.CurrentDirectory);

            DirectoryInfo current = new DirectoryInfo(NormalizeFolder(appFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            while (current != null)
            {
                AddFolder(folders, current.FullName);
                current = current.Parent;
            }
            return folders;
        }

        /// <summary>
        /// Removes duplicates case-insensitively and keeps each folder at its first position, so
        /// the search order above is preserved.
        /// </summary>
        private static void AddFolder(List<string> folders, string folder)
        {
            string fullPath = NormalizeFolder(folder);
            foreach (string existing in folders)
            {
                if (string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            folders.Add(fullPath);
        }

        /// <summary>
        /// Null or empty input becomes the launcher base directory. GetFullPath resolves relative
        /// paths against the current directory and keeps any trailing separator, which is why
        /// callers trim one before comparing paths.
        /// </summary>
        private static string NormalizeFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = AppDomain.CurrentDomain.BaseDirectory;
            }
            return Path.GetFullPath(folder);
        }

        /// <summary>
        /// Static, so config loading can log before any instance exists. Once the file passes 256
        /// KiB, it is emptied before appending, which drops the old history in one step. Time
        /// stamps use local time, and any error is swallowed so logging can never break the caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-log.txt");
                FileInfo logFile = new FileInfo(logPath);
                if (logFile.Exists && logFile.Length > 262144)
                {
                    File.WriteAllText(logPath, "", Encoding.UTF8);
                }
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignores section headers and keeps every line with an equals sign after its first
        /// character, using trimmed keys and values. Keys from all sections merge, and a later
        /// duplicate overwrites an earlier one without regard to case.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>
        /// Returns the fallback when the key is missing or its value does not parse, for example
        /// "abc" or an empty value.
        /// </summary>
        private static int ReadInt(Dictionary<string, string> values, string key, int fallback)
        {
            string value;
            int parsed;
            if (!values.TryGetValue(key, out value) || !int.TryParse(value, out parsed))
            {
                return fallback;
            }
            return parsed;
        }

        /// <summary>
        /// Treats an empty value the same as a missing key.
        /// </summary>
        private static string ReadString(Dictionary<string, string> values, string key, string fallback)
        {
            string value;
            if (!values.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
            {
                return fallback;
            }
            return value;
        }

        /// <summary>
        /// Only Low and High are recognised, ignoring case; anything else, including null, maps to
        /// 1.
        /// </summary>
        private static int EffectsPresetToValue(string preset)
        {
            if (string.Equals(preset, "Low", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (string.Equals(preset, "High", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Values are clamped rather than rejected: 5 reads as High and -1 reads as Low.
        /// </summary>
        private static string EffectsValueToPreset(int value)
        {
            if (value <= 0)
            {
                return "Low";
            }
            if (value >= 2)
            {
                return "High";
            }
            return "Medium";
        }

        /// <summary>
        /// Edits lines in place. The section header is found by a trimmed, case-insensitive match,
        /// and when missing, the header and key are appended at the end. Within the section, the
        /// first line with the key is rewritten as key=value. Otherwise the key is inserted just
        /// before the next header, or at the end of the file. Example: setting ScrWidth in a
        /// section without it puts the line before the next header.
        /// </summary>
        private static void SetIni(List<string> lines, string section, string key, string value)
        {
            int sectionIndex = lines.FindIndex(delegate(string line) { return string.Equals(line.Trim(), section, StringComparison.OrdinalIgnoreCase); });
            if (sectionIndex < 0)
            {
                lines.Add(section);
                lines.Add(key + "=" + value);
                return;
            }

            int insertIndex = lines.Count;
            for (int index = sectionIndex + 1; index < lines.Count; index++)
            {
                string trimmed = lines[index].Trim();
                // Any line wrapped in brackets ends the section, so the search never edits a key
                // that belongs to a later section.
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    insertIndex = index;
                    break;
                }
                int separator = trimmed.IndexOf('=');
                if (separator > 0 && string.Equals(trimmed.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[index] = key + "=" + value;
                    return;
                }
            }
            lines.Insert(insertIndex, key + "=" + value);
        }

        /// <summary>
        /// Takes the first match anywhere in the text and accepts digits with or without quotes. A
        /// missing key, a negative number or a non-numeric value returns 0, which callers treat as
        /// absent.
        /// </summary>
        private static int ReadIntJson(string json, string name)
        {
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"?(?<value>\\d+)\"?", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return 0;
            }
            return int.Parse(match.Groups["value"].Value);
        }

        /// <summary>
        /// Uses the same pattern as ReadIntJson but returns null when the key is absent. Callers
        /// can then tell "no size given" apart from a size of zero.
        /// </summary>
        private static long? ReadLongJson(string json, string name)
        {
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"?(?<value>\\d+)\"?", RegexOptions.IgnoreCase);
            long value;
            if (!match.Success || !long.TryParse(match.Groups["value"].Value, out value))
            {
                return null;
            }
            return value;
        }

        private static string ReadStringJson(string json, string name)
        {
            // Captures everything up to the next double quote, so escape sequences come back as
            // written. An empty string value does not match and reads as "".
            Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return "";
            }
            return match.Groups["value"].Value;
        }

        /// <summary>
        /// The non-greedy patterns stop at the first closing bracket and brace, so patch entries
        /// must be flat objects without nested arrays or objects. Entries lacking a positive
        /// version or a package are dropped silently. The result is sorted ascending, which
        /// LoadPatchVersion relies on when it takes the newest patch.
        /// </summary>
        private static List<PatchPackageInfo> ReadPatchListJson(string json)
        {
            List<PatchPackageInfo> patches = new List<PatchPackageInfo>();
            Match patchesMatch = Regex.Match(json, "\"patches\"\\s*:\\s*\\[(?<items>.*?)\\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!patchesMatch.Success)
            {
                return patches;
            }

            foreach (Match item in Regex.Matches(patchesMatch.Groups["items"].Value, "\\{(?<object>.*?)\\}", RegexOptions.Singleline))
            {
                string obj = "{" + item.Groups["object"].Value + "}";
                int version = ReadIntJson(obj, "version");
                string package = ReadStringJson(obj, "package");
                if (version > 0 && !string.IsNullOrEmpty(package))
                {
                    patches.Add(new PatchPackageInfo(version, package, ReadStringJson(obj, "sha256"), ReadLongJson(obj, "size")));
                }
            }
            patches.Sort(delegate(PatchPackageInfo left, PatchPackageInfo right) { return left.Version.CompareTo(right.Version); });
            return patches;
        }

        /// <summary>
        /// Failures are ignored, so a locked temporary file may be left behind rather than hiding
        /// the original exception.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
