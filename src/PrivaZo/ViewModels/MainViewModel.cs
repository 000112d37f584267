/*
 * Keeps the launcher window's state and runs its background work. StartBackgroundServices starts
 * two tasks, a patch loop and a news download, which set properties from worker threads; every
 * PropertyChanged goes through OnUi to the synchronization context captured at construction, so
 * the view hears it on the UI thread. The patch loop asks the patch control server, downloads and
 * checks each offered package, runs it and waits for the version file to advance before asking
 * again. User choices and first-start flags go to one state file through SaveChoice and SaveState,
 * which log failures instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenAutoPatchCompat.Core;
using Play;
using PrivaZo.Services;

namespace PrivaZo.ViewModels
{
    /// <summary>
    /// The main window's state: the game's DX choice, the background patch check and download,
    /// the news, the first-start flow and the config tutorial. Choices are kept in
    /// launcher_state.ini under LauncherConfig's temp folder.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        private const string StateSection = "launcher";
        private static readonly TimeSpan TutorialStepDuration = TimeSpan.FromSeconds(3);

        private readonly LauncherConfig _config;
        private readonly GameSettingsService _gameSettings;
        private readonly PatchDownloadService _downloads = new PatchDownloadService();
        private readonly FileLogger _logger;
        private readonly string _statePath;
        private readonly SimpleIni _state;
        private readonly CancellationTokenSource _background = new CancellationTokenSource();
        /// <summary>
        /// Captured on the thread that creates the view model; when it is null, events are raised
        /// on whatever thread sets the property.
        /// </summary>
        private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

        private bool _isPatching;
        private double _patchPercent;
        private bool _hasNewPatch;
        private string _newsContent = "";
        private bool _isInstallingPrerequisites;
        private bool _isTutorialActive;
        private int _tutorialStep;

        public MainViewModel() : this(LauncherConfig.Load(AppDomain.CurrentDomain.BaseDirectory))
        {
        }

        public MainViewModel(LauncherConfig config)
        {
            _config = config;
            _gameSettings = new GameSettingsService(config.GameRoot);
            _logger = new FileLogger(Path.Combine(config.LauncherLogDirectory, "launcher.log"));
            _statePath = Path.Combine(config.AutoPatchTempDirectory, "launcher_state.ini");
            _state = SimpleIni.Load(_statePath);
            // The saved language wins over the one Initialize picked; when nothing is saved, the
            // current language is passed back and SetLanguage does nothing.
            LangService.SetLanguage(_state.GetString(StateSection, "language", LangService.Language));
            // Subscribing after the restore keeps the restore itself from writing the file again.
            // The handler stays attached to the static event for the life of the process.
            LangService.LanguageChanged += () => SaveChoice("language", LangService.Language);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The background patch check, started by <see cref="StartBackgroundServices"/>.</summary>
        internal Task? PatchCheck { get; private set; }

        /// <summary>The news download, started by <see cref="StartBackgroundServices"/>.</summary>
        internal Task? News { get; private set; }

        /// <summary>Shows the opt-in question and returns the answer; the dialog by default.</summary>
        internal Func<bool> AskNotificationOptIn { get; set; } = () => ShowOptInDialog();

        public bool Dx9Enabled
        {
            // Each read calls Load, so nothing is cached in this class.
            get => _gameSettings.Load().UseDx9;
            set
            {
                // A failed save is logged and the change is still announced, so the view reads the
                // getter again and shows what the settings really hold.
                try
                {
                    var settings = _gameSettings.Load();
                    settings.UseDx9 = value;
                    _gameSettings.Save(settings);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Saving the DX choice failed");
                }
                OnPropertyChanged();
            }
        }

        public bool IsPatching { get => _isPatching; private set => Set(ref _isPatching, value); }

        public double PatchPercent { get => _patchPercent; private set => Set(ref _patchPercent, value); }

        public bool HasNewPatch { get => _hasNewPatch; private set => Set(ref _hasNewPatch, value); }

        public string NewsContent { get => _newsContent; private set => Set(ref _newsContent, value); }

        public bool IsInstallingPrerequisites { get => _isInstallingPrerequisites; private set => Set(ref _isInstallingPrerequisites, value); }

        public bool IsTutorialActive { get => _isTutorialActive; private set => Set(ref _isTutorialActive, value); }

        public int TutorialStep { get => _tutorialStep; private set => Set(ref _tutorialStep, value); }

        /// <summary>
        /// Off until the first-start question is answered yes.
        /// </summary>
        internal bool NotificationsEnabled => _state.GetBool(StateSection, "notifications", false);

        public bool MinimizeOnClose
        {
            // Minimizing to the tray is on by default until a "0" is saved.
            get => _state.GetBool(StateSection, "minimize_on_close", true);
            set { SaveChoice("minimize_on_close", value ? "1" : "0"); OnPropertyChanged(); }
        }

        /// <summary>The language picked in the config panel.</summary>
        public string Language
        {
            get => LangService.Language;
            // SetLanguage ignores unknown codes, and the change is announced anyway, so a picker
            // bound here snaps back to the language actually in use.
            set { LangService.SetLanguage(value); OnPropertyChanged(); }
        }

        public string[] Languages => LangService.Languages;

        public string GetStr(string key) => LangService.GetStr(key);

        /// <summary>
        /// Starts the background services (once); then, on the first start only, runs the
        /// installers in the Prerequisites folder beside the launcher one after another and asks
        /// once whether to show notifications.
        /// </summary>
        public async Task RunFirstStartExperienceAsync()
        {
            StartBackgroundServices();
            // Background services start before this check, so patching and news run on every
            // start; only the installers and the question are limited to the first.
            if (_state.GetBool(StateSection, "first_start_done", false))
                return;

            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prerequisites");
            // Only .exe and .msi files run, sorted by name ignoring case, so "a.msi" runs before
            // "B.exe".
            var installers = Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
                : new string[0];
            if (installers.Length > 0)
            {
                IsInstallingPrerequisites = true;
                try
                {
                    // The installers run on a pool thread so the UI keeps responding while
                    // IsInstallingPrerequisites is true; the finally clears it even when the task
                    // faults.
                    await Task.Run(() =>
                    {
                        foreach (var installer in installers)
                        {
                            try
                            {
                                // An .msi is handed to msiexec with /passive /norestart, which
                                // shows progress without asking questions and does not restart the
                                // machine; an .exe runs with no arguments.
                                var msi = installer.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
                                using (var process = Process.Start(new ProcessStartInfo(msi ? "msiexec" : installer, msi ? "/i \"" + installer + "\" /passive /norestart" : "")
                                {
                                    UseShellExecute = true,
                                    WorkingDirectory = folder
                                }))
                                {
                                    // Waiting for each process keeps the installers strictly one
                                    // after another; a null process skips the wait.
                                    process?.WaitForExit();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing installer is logged and the next one still runs.
                                _logger.Error(ex, "Prerequisite installer failed: " + Path.GetFileName(installer));
                            }
                        }
                    });
                }
                finally
                {
                    IsInstallingPrerequisites = false;
                }
            }

            // The question is asked even when there were no installers. The flags are saved only
            // after it, so a launcher closed during installation runs everything again on its next
            // start.
            var optIn = AskNotificationOptIn();
            _state.Set(StateSection, "notifications", optIn ? "1" : "0");
            _state.Set(StateSection, "first_start_done", "1");
            SaveState();
        }

        /// <summary>The first time the config tab opens, walks the tutorial over its six sections.</summary>
        public void OnConfigTabOpened()
        {
            // IsTutorialActive stops a second run while one is in progress; tutorial_shown stops
            // it on later opens.
            if (IsTutorialActive || _state.GetBool(StateSection, "tutorial_shown", false))
                return;
            // The tutorial task is started and not awaited, so the tab opens at once.
            _ = RunTutorialAsync();
        }

        private async Task RunTutorialAsync()
        {
            IsTutorialActive = true;
            // Six steps of three seconds each make about 18 seconds; steps are numbered 1 to 6,
            // and 0 means no step.
            for (var step = 1; step <= 6; step++)
            {
                TutorialStep = step;
                await Task.Delay(TutorialStepDuration);
            }
            TutorialStep = 0;
            IsTutorialActive = false;
            // The flag is saved only after the last step, so a window closed mid-tutorial shows it
            // again next time.
            SaveChoice("tutorial_shown", "1");
        }

        /// <summary>
        /// Starts the patch check and the news download once. The window calls it (through
        /// RunFirstStartExperienceAsync) after it listens to PropertyChanged, so no change is lost.
        /// </summary>
        internal void StartBackgroundServices()
        {
            // PatchCheck doubles as the started flag, so calls after the first return here.
            if (PatchCheck != null)
                return;
            // Task.Run moves even the synchronous start of each method, such as reading the
            // version file, off the calling thread.
            PatchCheck = Task.Run(() => CheckForPatchesAsync(_background.Token));
            News = Task.Run(LoadNewsAsync);
        }

        /// <summary>Stops the background patch check.</summary>
        public void DisposeBackgroundServices()
        {
            // Cancelling ends the patch loop at its next await; the news download shares the same
            // token.
            _background.Cancel();
        }

        private async Task CheckForPatchesAsync(CancellationToken token)
        {
            try
            {
                // Null means the version file is missing, unreadable or not a number, and then no
                // patching happens at all.
                var version = ReadVersion();
                if (version == null)
                {
                    _logger.Warn("version.dat is missing or unreadable; no patch check.");
                    return;
                }

                var client = new PatchControlClient(_config.PatchControlHost, _config.PatchControlPort, _config.PatchTimeout);
                // Each pass installs one package and the loop asks again with the new version, so
                // a client several patches behind climbs one step at a time until the server
                // answers with anything other than Update.
                while (!token.IsCancellationRequested)
                {
                    var response = await client.QueryAsync(version.Value, token).ConfigureAwait(false);
                    _logger.Info("Patch server answered: " + response.Raw);
                    if (response.Kind != PatchControlResponseKind.Update)
                        break;

                    var uri = response.BuildDownloadUri(_config.DownloadScheme);
                    var fileName = Path.GetFileName(uri.LocalPath);
                    int next;
                    // The next version is read from the package name: ".../42.exe" gives 42, and a
                    // name that is not a number falls back to the current version + 1.
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(fileName), NumberStyles.Integer, CultureInfo.InvariantCulture, out next))
                        next = version.Value + 1;
                    // HasNewPatch stays true across passes, so only the first package of a run
                    // raises the toast.
                    if (!HasNewPatch)
                    {
                        HasNewPatch = true;
                        // The toast is a window, so it is created through OnUi on the UI thread.
                        if (NotificationsEnabled)
                            OnUi(() => ShowPatchToast(version.Value, next));
                    }

                    IsPatching = true;
                    var package = Path.Combine(_config.AutoPatchTempDirectory, fileName);
                    // Progress reports run on the download thread; each one sets PatchPercent,
                    // whose change event is then posted to the UI.
                    await _downloads.DownloadAsync(uri, package, new InlineProgress(p => PatchPercent = p.Percentage), token).ConfigureAwait(false);
                    await VerifyPackageAsync(uri, package, token).ConfigureAwait(false);
                    // RunPackage blocks this worker thread until the package exits or
                    // PatchProcessTimeout passes.
                    RunPackage(package);
                    // The loop goes on only once the version file shows a higher number; otherwise
                    // a TimeoutException ends it through the general catch.
                    version = await WaitForVersionAdvanceAsync(version.Value, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Patch check failed");
            }
            finally
            {
                // However the loop ends, the patch indicators are cleared, so the view does not
                // stay in the downloading state.
                IsPatching = false;
                HasNewPatch = false;
            }
        }

        /// <summary>
        /// With PatchManifestMode "off" nothing is checked; otherwise the manifest published beside
        /// the package (package name + PatchManifestExtension as INI, or + PatchSha256Extension as a
        /// sha256 list) must match. "required" refuses a package without a manifest.
        /// </summary>
        private async Task VerifyPackageAsync(Uri packageUri, string package, CancellationToken token)
        {
            // Null means "off". Any other value, such as "optional", looks for a manifest, but
            // only "required" throws when none is found.
            var mode = (_config.PatchManifestMode ?? "off").Trim().ToLowerInvariant();
            if (mode == "off")
                return;

            PatchPackageManifest? manifest = null;
            if (!string.IsNullOrEmpty(_config.PatchManifestExtension))
            {
                // The manifest address is the package address with the extension appended, e.g.
                // ".../42.exe" plus ".ini" gives ".../42.exe.ini".
                var text = await _downloads.TryDownloadTextAsync(new Uri(packageUri + _config.PatchManifestExtension), token).ConfigureAwait(false);
                if (text.IsSuccess)
                    PatchPackageManifest.TryParseIni(text.Content, packageUri + _config.PatchManifestExtension, out manifest);
            }
            // The sha256 list is fetched only when the INI manifest was absent or could not be
            // parsed.
            if (manifest == null && !string.IsNullOrEmpty(_config.PatchSha256Extension))
            {
                var text = await _downloads.TryDownloadTextAsync(new Uri(packageUri + _config.PatchSha256Extension), token).ConfigureAwait(false);
                if (text.IsSuccess)
                    PatchPackageManifest.TryParseSha256(text.Content, Path.GetFileName(package), packageUri + _config.PatchSha256Extension, out manifest);
            }

            if (manifest == null && mode == "required")
                throw new PatchVerificationException("No package manifest was published for " + Path.GetFileName(package) + ".");

            var result = PatchIntegrityVerifier.VerifyDownloadedFile(package, manifest);
            _logger.Info(result.Message);
            // A skipped check counts as passing; only a failed, not skipped check stops the loop
            // before the package runs.
            if (!result.IsVerified && !result.IsSkipped)
                throw new PatchVerificationException(result.Message);
        }

        private void RunPackage(string package)
        {
            // The package runs in the game root, or beside the launcher when GameRoot is empty,
            // and goes through the shell, which lets an installer that needs administrator rights
            // ask for them.
            using (var process = Process.Start(new ProcessStartInfo(package)
            {
                WorkingDirectory = string.IsNullOrEmpty(_config.GameRoot) ? AppDomain.CurrentDomain.BaseDirectory : _config.GameRoot,
                UseShellExecute = true
            }))
            {
                // A null process, which a shell start can return, is not waited for; the timeout
                // is passed as whole milliseconds.
                if (process != null && !process.WaitForExit((int)_config.PatchProcessTimeout.TotalMilliseconds))
                    throw new TimeoutException(Path.GetFileName(package) + " did not finish within " + _config.PatchProcessTimeout + ".");
            }
        }

        private async Task<int> WaitForVersionAdvanceAsync(int version, CancellationToken token)
        {
            // Polls every 250 ms until the deadline; with a 30-second timeout that is about 120
            // reads of the version file.
            var stop = DateTime.UtcNow + _config.VersionAdvanceTimeout;
            while (DateTime.UtcNow < stop)
            {
                var current = ReadVersion();
                // A null reading compares as false, so a file that is briefly missing or half
                // written while the patch replaces it just waits for the next poll.
                if (current > version)
                    return current.Value;
                await Task.Delay(250, token).ConfigureAwait(false);
            }
            throw new TimeoutException("version.dat did not advance past " + version + " within " + _config.VersionAdvanceTimeout + ".");
        }

        private int? ReadVersion()
        {
            try
            {
                int version;
                // Only IOException is caught; the file's text must be a plain integer such as
                // "41", otherwise the result is null.
                return int.TryParse(File.ReadAllText(_config.VersionFilePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ? version : (int?)null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>The news (BBCode) published as news.txt on the patch host; none when it is not there.</summary>
        private async Task LoadNewsAsync()
        {
            try
            {
                var result = await _downloads.TryDownloadTextAsync(new Uri(_config.DownloadScheme + "://" + _config.PatchControlHost + "/news.txt"), _background.Token).ConfigureAwait(false);
                // A not-found answer is the normal case of no news and is not logged; other
                // failures are logged as warnings and the news stays empty.
                if (result.IsSuccess)
                    NewsContent = result.Content;
                else if (!result.IsNotFound)
                    _logger.Warn("News download failed: " + result.StatusCode + " " + result.ErrorMessage);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "News download failed");
            }
        }

        private static void ShowPatchToast(int current, int next)
        {
            ToastNotificationWindow.ShowPatchNotification(current, next);
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so the first-start flow waits for the answer
        /// before it saves the flags.
        /// </summary>
        private static bool ShowOptInDialog()
        {
            var dialog = new NotificationOptInDialog();
            dialog.ShowDialog();
            return dialog.UserWantsNotifications;
        }

        private void SaveChoice(string key, string value)
        {
            _state.Set(StateSection, key, value);
            // Each choice is written out at once, so it survives even if the launcher is closed
            // right after.
            SaveState();
        }

        private void SaveState()
        {
            try
            {
                _state.Save(_statePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Saving launcher_state.ini failed");
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values raise nothing, so repeated progress reports with the same percentage
            // cause no UI work.
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            // The property name is fixed when this is called, but the event itself may run later
            // on the UI thread.
            OnUi(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        private void OnUi(Action action)
        {
            // Runs at once when already on the captured context or when none was captured;
            // otherwise Post queues it without waiting, so a worker thread never blocks on the UI.
            if (_ui == null || SynchronizationContext.Current == _ui)
                action();
            else
                _ui.Post(_ => action(), null);
        }

        /// <summary>Reports on the downloading thread, so the percentage is never reported out of order.</summary>
        private sealed class InlineProgress : IProgress<DownloadProgressInfo>
        {
            private readonly Action<DownloadProgressInfo> _report;
            public InlineProgress(Action<DownloadProgressInfo> report) { _report = report; }
            /// <summary>
            /// Unlike Progress&lt;T&gt;, which posts each report to a captured context, this calls
            /// the callback directly on the reporting thread.
            /// </summary>
            public void Report(DownloadProgressInfo value) => _report(value);
        }
    }
}
