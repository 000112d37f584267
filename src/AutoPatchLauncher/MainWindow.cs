/*
 * Runs the launcher window: on load it reads config and user settings on a thread-pool thread,
 * runs the patch update, and then lets the user start the game, repair files or change settings.
 * Background work (update, repair, news, server ping, waiting for the game) runs on ThreadPool
 * threads and reaches controls only through Dispatcher.BeginInvoke, so every control is touched on
 * the UI thread. The _busy flag, set through SetBusy, keeps update and repair from overlapping,
 * and _loadingSettings stops change handlers from saving while values are being written into
 * controls. Visible text passes through T or LocalizeStatus for the current _language, and
 * exceptions become messages through FriendlyError. Starting the game hides the window, waits for
 * the client to appear and then exit, and closes the launcher, or shows the window again with a
 * reason when the client never appears.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AutoPatchLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// _patcher and _config are created on a worker thread inside StartUpdate and replaced on
        /// each retry; until the first run assigns them, every handler that tests _patcher for null
        /// does nothing.
        /// </summary>
        private LegacyPatcher _patcher;
        private LauncherConfig _config;
        private DiscordPresence _discordPresence;
        /// <summary>
        /// True while an update or repair runs; SetBusy keeps it in step with the Play, Retry and
        /// Repair buttons, and StartUpdate callers and Repair check it before starting again.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Raised while settings are being copied into controls, so handlers that test it (shadow,
        /// effects, language save) return without writing back the values they are being given.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// Blocks a second ping while one is in flight; it is cleared on the UI thread when the
        /// result is applied.
        /// </summary>
        private bool _checkingServer;
        /// <summary>
        /// Stays false until the first ping result arrives, so UpdateServerStatusText shows the
        /// checking text instead of offline.
        /// </summary>
        private bool _hasServerStatus;
        private bool _serverOnline;
        /// <summary>
        /// -1 means no successful ping; any value of zero or more counts as online.
        /// </summary>
        private int _serverPingMs = -1;
        /// <summary>
        /// Holds the status message as the patcher sent it, in English, so ApplyLanguage can
        /// translate it again after a language switch.
        /// </summary>
        private string _lastStatusMessage = "";
        private LauncherUserSettings _userSettings = new LauncherUserSettings();
        /// <summary>
        /// One of "en", "ar" or "es"; SetLanguage turns any other value into "en".
        /// </summary>
        private string _language = "en";

        /// <summary>
        /// The loading flag is raised across InitializeComponent so handlers fired while XAML sets
        /// initial checked states do not save. ApplyLanguage runs here while _patcher is still
        /// null, so it only labels controls and saves nothing; the update itself starts from
        /// MainWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            _loadingSettings = true;
            InitializeComponent();
            _discordPresence = new DiscordPresence();
            _loadingSettings = false;

            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            ApplyLanguage();
        }

        /// <summary>
        /// Start-up waits for Loaded so the window is on screen before the update begins.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartUpdate();
        }

        /// <summary>
        /// Runs the start-up sequence on a pool thread in a fixed order: load config, build a new
        /// patcher, queue the news and ping checks, load user settings, queue the control refresh,
        /// then run the patch update. Each BeginInvoke is queued after _patcher is assigned, so the
        /// UI-thread callbacks see the new patcher. Any exception stops the remaining steps, is
        /// logged and shown through FriendlyError, and clears the busy state so Retry works again.
        /// </summary>
        private void StartUpdate()
        {
            SetBusy(true);
            SetStatus(T("ReadingSettings"), 0);

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _config = LegacyPatcher.LoadConfig();
                    _patcher = new LegacyPatcher(_config);
                    _patcher.SetPatchChannel("en");
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        StartNewsAndServerChecks();
                    }));
                    _userSettings = _patcher.LoadUserSettings();
                    // A missing language in stored settings defaults to English before the UI
                    // applies it.
                    if (String.IsNullOrEmpty(_userSettings.Language))
                    {
                        _userSettings.Language = "en";
                    }
                    // Order matters here: LoadUserSettings fills every control, LoadGameSetup then
                    // overwrites resolution and full screen from the client's setup,
                    // LoadShadowSetting overwrites the shadow box from the client, and last,
                    // full-screen mode replaces the resolution with the primary screen size. The
                    // last writer wins.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        LoadUserSettings();
                        LoadGameSetup();
                        LoadShadowSetting();
                        ApplyPrimaryScreenResolutionIfFullScreen();
                    }));
                    // Update blocks this thread and reports progress through UpdateStatus; busy is
                    // cleared only after it returns.
                    _patcher.Update(UpdateStatus);
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        SetBusy(false);
                    }));
                }
                catch (Exception ex)
                {
                    LegacyPatcher.Log("Update failed: " + ex.GetType().Name + ": " + ex.Message);
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // Writes StatusText directly rather than through SetStatus, so
                        // _lastStatusMessage still holds the last progress message, and a later
                        // language switch shows that message in place of this error.
                        StatusText.Text = FriendlyError(ex);
                        SetBusy(false);
                    }));
                }
            });
        }

        /// <summary>
        /// Does nothing before the first StartUpdate has built a patcher or while another operation
        /// holds _busy. Otherwise it runs the patcher's repair on a pool thread with the same
        /// progress callback and the same logging and error display as StartUpdate.
        /// </summary>
        private void Repair()
        {
            if (_patcher == null || _busy)
            {
                return;
            }

            SetBusy(true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _patcher.Repair(UpdateStatus);
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        SetBusy(false);
                    }));
                }
                catch (Exception ex)
                {
                    LegacyPatcher.Log("Repair failed: " + ex.GetType().Name + ": " + ex.Message);
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        StatusText.Text = FriendlyError(ex);
                        SetBusy(false);
                    }));
                }
            });
        }

        /// <summary>
        /// Progress callback handed to the patcher; it may be called from a worker thread, so the
        /// update is marshalled to the UI thread. BeginInvoke queues calls in order without
        /// waiting, so the worker does not block on the UI.
        /// </summary>
        private void UpdateStatus(string message, int percent)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                SetStatus(message, percent);
            }));
        }

        /// <summary>
        /// Stores the raw message and shows its translation. A positive percent shows as, for
        /// example, "- 45%"; zero or less hides the suffix while the progress bar still takes the
        /// raw value.
        /// </summary>
        private void SetStatus(string message, int percent)
        {
            _lastStatusMessage = message;
            StatusText.Text = LocalizeStatus(message);
            if (PercentText != null)
            {
                PercentText.Text = (percent > 0) ? "- " + percent + "%" : "";
            }
            DownloadProgress.Value = percent;
        }

        /// <summary>
        /// Only Play, Retry and Repair are disabled; the tool and folder buttons stay enabled, and
        /// handlers such as ChangeClientFolder_Click test _busy on their own.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            PlayButton.IsEnabled = !busy;
            RetryButton.IsEnabled = !busy;
            RepairButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Called on the UI thread from StartUpdate as soon as the patcher exists, so news and
        /// server status load while the patch update is still running.
        /// </summary>
        private void StartNewsAndServerChecks()
        {
            LoadNewsAsync();
            CheckServerAsync();
        }

        /// <summary>
        /// Shows the loading text, fetches news on a pool thread and always hands a non-null string
        /// to ApplyNews: empty or null news becomes the no-news text, and a failure becomes one of
        /// three messages chosen by cause.
        /// </summary>
        private void LoadNewsAsync()
        {
            if (_patcher == null)
            {
                return;
            }

            NewsText.Text = T("NewsLoading");

            ThreadPool.QueueUserWorkItem(delegate
            {
                string news;
                try
                {
                    news = _patcher.LoadNews();
                    if (string.IsNullOrEmpty(news))
                    {
                        news = T("NewsEmpty");
                    }
                }
                catch (Exception ex)
                {
                    // The log records the configured news URL, or "unknown" when config is not
                    // loaded. A server answering news.txt with an HTML page gets a specific
                    // message, a 403 gets the access-denied message, and every other failure shows
                    // the generic offline text.
                    LegacyPatcher.Log("News failed to load: " + ex.GetType().Name + ": " + ex.Message + " url=" + (_config == null ? "unknown" : _config.NewsUrl) + ".");
                    news = IsPatchEndpointHtml(ex, "news.txt") ? PatchEndpointInvalidMessage(true) : (IsForbidden(ex) ? ForbiddenMessage() : T("NewsOffline"));
                }

                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ApplyNews(news);
                }));
            });
        }

        /// <summary>
        /// Returns at once while a check is running, so Ping presses during a check are dropped.
        /// The dot turns grey while waiting.
        /// </summary>
        private void CheckServerAsync()
        {
            if (_patcher == null || _checkingServer)
            {
                return;
            }

            _checkingServer = true;
            ServerStatusText.Text = T("ServerChecking");
            ServerDot.Fill = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));

            ThreadPool.QueueUserWorkItem(delegate
            {
                int pingMs = -1;
                try
                {
                    // A negative result, or an exception mapped to -1 below, is shown as offline.
                    pingMs = _patcher.GetServerPingMs();
                }
                catch
                {
                    LegacyPatcher.Log("Server check threw before returning ping.");
                    pingMs = -1;
                }

                try
                {
                    // State fields and the dot are updated together on the UI thread, and
                    // _checkingServer is cleared last so a new check cannot start until the result
                    // is shown.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        bool online = pingMs >= 0;
                        _hasServerStatus = true;
                        _serverOnline = online;
                        _serverPingMs = pingMs;
                        UpdateServerStatusText();
                        ServerDot.Fill = new SolidColorBrush(online ? Color.FromRgb(0x56, 0xFF, 0x50) : Color.FromRgb(0x78, 0x87, 0xAA));
                        _checkingServer = false;
                    }));
                }
                catch
                {
                    // If queuing the callback throws, the flag is cleared here so later checks are
                    // not blocked.
                    _checkingServer = false;
                }
            });
        }

        /// <summary>
        /// Saves game setup, shadow and user settings before launch so the client reads the current
        /// choices. The DX9 radio selects the executable under Env_DX9, anything else the one under
        /// Env_DX8. The launch time is taken before Play so the event-log search covers the start.
        /// On success the window hides and WaitForGameThenClose decides whether it closes or
        /// reappears; on any exception the window stays visible and shows the error.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_patcher == null)
            {
                return;
            }

            try
            {
                SaveGameSetup();
                SaveShadowSetting();
                SaveUserSettings();
                string exe = Dx9Radio.IsChecked.GetValueOrDefault() ? "Env_DX9\\Conquer.exe" : "Env_DX8\\Conquer.exe";
                DateTime launchStartedAt = DateTime.Now;
                Process gameProcess = _patcher.Play(exe, "blacknull");
                _discordPresence.Start(_config);
                Hide();
                WaitForGameThenClose(gameProcess, launchStartedAt);
            }
            catch (Exception ex)
            {
                LegacyPatcher.Log("Game start failed: " + ex.GetType().Name + ": " + ex.Message);
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread in two phases. First it polls once a second for up to 45 seconds
        /// until the patcher reports the client running. Then, once the client was seen, it polls
        /// every 3 seconds until the client is gone and closes the launcher. If the client was
        /// never seen, the window is shown again with a reason instead.
        /// </summary>
        private void WaitForGameThenClose(Process gameProcess, DateTime launchStartedAt)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool gameClientStarted = false;
                // MinValue means the launched process has not been seen exited yet.
                DateTime gameProcessExitedAt = DateTime.MinValue;
                Process trackedGameProcess = gameProcess;

                try
                {
                    DateTime notFoundUntil = DateTime.Now.AddSeconds(45);
                    while (DateTime.Now < notFoundUntil)
                    {
                        if (_patcher != null && _patcher.IsClientGameRunning())
                        {
                            gameClientStarted = true;
                            break;
                        }

                        // An exited launch process gets a grace period: the first poll that sees
                        // it exited stamps the time, and the loop ends once 3 seconds have passed.
                        // With 1-second sleeps, an exit seen at 10 s is stamped, polls at 11 and
                        // 12 s keep waiting, and the poll at 13 s breaks. The client check above
                        // runs first on every poll, so a client that appears during the grace
                        // period still counts as started.
                        if (trackedGameProcess != null && trackedGameProcess.HasExited)
                        {
                            if (gameProcessExitedAt == DateTime.MinValue)
                            {
                                gameProcessExitedAt = DateTime.Now;
                            }
                            else if ((DateTime.Now - gameProcessExitedAt).TotalSeconds >= 3)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // A running process, or no process object at all, resets the stamp;
                            // with a null process the loop waits the full 45 seconds unless the
                            // client appears.
                            gameProcessExitedAt = DateTime.MinValue;
                        }

                        Thread.Sleep(1000);
                    }

                    // The handle is released on the first pass only, because
                    // ReleaseGameProcessHandle sets the variable to null; later passes just poll.
                    while (gameClientStarted)
                    {
                        if (trackedGameProcess != null)
                        {
                            ReleaseGameProcessHandle(ref trackedGameProcess);
                            LegacyPatcher.Log("Conquer.exe detected in client folder; launcher process handle released after startup.");
                        }
                        bool gameStillRunning = false;
                        if (_patcher != null)
                        {
                            gameStillRunning = _patcher.IsClientGameRunning();
                        }

                        if (!gameStillRunning)
                        {
                            break;
                        }
                        Thread.Sleep(3000);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs on every path, including exceptions; it does nothing when the handle
                    // was already released above.
                    ReleaseGameProcessHandle(ref trackedGameProcess);
                }

                // Reached when the 45 seconds ran out, the launched process exited without the
                // client showing up, or an exception was thrown before the client was seen.
                // Presence is stopped because no game is running, and the event log is searched
                // from 3 seconds before launch for a side-by-side error, which selects the second
                // message. The Arabic text is used for "ar"; every other language gets English.
                if (!gameClientStarted)
                {
                    if (_discordPresence != null)
                    {
                        _discordPresence.Stop();
                    }

                    string sideBySideDetail = FindRecentSideBySideError(launchStartedAt.AddSeconds(-3));
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        Show();
                        Activate();
                        StatusText.Text = String.IsNullOrEmpty(sideBySideDetail)
                            ? (_language == "ar"
                                ? "اللعبة لم تبدأ. افحص الكلينت والصلاحيات والمساحة الحرة؛ زر Repair يصلح ملفات Loader فقط."
                                : "The game did not start. Check the client files, permissions and free disk space; Repair only replaces Loader files.")
                            : (_language == "ar"
                                ? "ويندوز منع تشغيل اللعبة بسبب اعتماد تشغيل ناقص. التفاصيل محفوظة في launcher-log.txt."
                                : "Windows could not start the game because a required runtime is missing. Details are in launcher-log.txt.");
                    }));
                    return;
                }

                // The client was seen and is now gone, or an exception was thrown while watching
                // it, so the launcher closes; errors from queuing the close are ignored.
                try
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        Close();
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Reads the process id first only for the log line, then closes the Process handle without
        /// ending the game itself. If reading the id or closing throws, Dispose is tried and its
        /// own exceptions are ignored. The ref variable is set to null in finally, so a second call
        /// on the same variable returns at once.
        /// </summary>
        private static void ReleaseGameProcessHandle(ref Process gameProcess)
        {
            if (gameProcess == null)
            {
                return;
            }

            int processId = 0;
            try
            {
                processId = gameProcess.Id;
                gameProcess.Close();
                LegacyPatcher.Log("Launcher released Conquer.exe process handle. pid=" + processId + ".");
            }
            catch (Exception ex)
            {
                LegacyPatcher.Log("Could not release Conquer.exe process handle: " + ex.GetType().Name + ".");
                try
                {
                    gameProcess.Dispose();
                }
                catch
                {
                }
            }
            finally
            {
                gameProcess = null;
            }
        }

        /// <summary>
        /// Walks the Windows Application event log from the newest entry backwards, looking at no
        /// more than 80 entries: with 1000 entries, indices 999 down to 920. It stops at the first
        /// entry older than since and returns the message of the newest entry whose source contains
        /// "SideBySide", ignoring case, logging it with line breaks flattened to " | ". A null
        /// message yields a fixed fallback text; no match, or any failure opening or reading the
        /// log, returns an empty string.
        /// </summary>
        private static string FindRecentSideBySideError(DateTime since)
        {
            try
            {
                using (EventLog appLog = new EventLog("Application"))
                {
                    for (int i = appLog.Entries.Count - 1; i >= 0 && i >= appLog.Entries.Count - 80; i--)
                    {
                        EventLogEntry entry = appLog.Entries[i];
                        if (entry.TimeGenerated < since)
                        {
                            break;
                        }

                        if (entry.Source.IndexOf("SideBySide", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string detail = entry.Message ?? "SideBySide activation error.";
                            LegacyPatcher.Log("SideBySide event after game launch: " + detail.Replace(Environment.NewLine, " | "));
                            return detail;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LegacyPatcher.Log("Could not read SideBySide event log: " + ex.GetType().Name + ".");
            }

            return "";
        }

        /// <summary>
        /// Ignored while busy; otherwise reruns the full start-up, which builds a fresh patcher and
        /// reloads all settings.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                StartUpdate();
            }
        }

        private void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            Repair();
        }

        /// <summary>
        /// Copies resolution and full screen from the client's setup into the controls, overwriting
        /// what LoadUserSettings put there. A null setup leaves the controls unchanged, and the
        /// flag is lowered on that path too so later handlers are not blocked.
        /// </summary>
        private void LoadGameSetup()
        {
            if (_patcher == null)
            {
                return;
            }

            _loadingSettings = true;
            GameSetup setup = _patcher.ReadGameSetup();
            if (setup == null)
            {
                _loadingSettings = false;
                return;
            }

            ScreenWidthTextBox.Text = setup.Width.ToString();
            ScreenHeightTextBox.Text = setup.Height.ToString();
            FullScreenCheckBox.IsChecked = setup.FullScreen;
            _loadingSettings = false;
        }

        /// <summary>
        /// Reloads user settings from the patcher, replacing the copy read on the worker thread,
        /// and applies them with _loadingSettings raised so SetLanguage and the radio and checkbox
        /// changes below do not save back. DirectX is DX9 only for "DX9" in any case; any other
        /// value, including null, selects DX8.
        /// </summary>
        private void LoadUserSettings()
        {
            if (_patcher == null)
            {
                return;
            }

            _loadingSettings = true;
            _userSettings = _patcher.LoadUserSettings();
            SetLanguage(_userSettings.Language);

            Dx9Radio.IsChecked = String.Equals(_userSettings.DirectX, "DX9", StringComparison.OrdinalIgnoreCase);
            Dx8Radio.IsChecked = !Dx9Radio.IsChecked.GetValueOrDefault();
            ScreenWidthTextBox.Text = _userSettings.Width.ToString();
            ScreenHeightTextBox.Text = _userSettings.Height.ToString();
            FullScreenCheckBox.IsChecked = _userSettings.FullScreen;
            ShadowCheckBox.IsChecked = _userSettings.Shadow;
            // The client's own effects preset replaces the stored one when it can be read; if
            // reading throws, the stored value is kept.
            try
            {
                _userSettings.Effects = _patcher.ReadEffectsPreset();
            }
            catch
            {
            }
            SetEffectsPreset(_userSettings.Effects);
            _loadingSettings = false;
        }

        /// <summary>
        /// Takes the shadow state from the client, replacing the value LoadUserSettings set;
        /// StartUpdate calls it after LoadUserSettings and LoadGameSetup.
        /// </summary>
        private void LoadShadowSetting()
        {
            if (_patcher == null)
            {
                return;
            }

            _loadingSettings = true;
            ShadowCheckBox.IsChecked = _patcher.IsShadowEnabled();
            _loadingSettings = false;
        }

        /// <summary>
        /// Width below 640 or unparsable becomes 1024, height below 480 or unparsable becomes 768.
        /// Example: "1280" by "600" is written as 1280 by 768, and "abc" by "720" as 1024 by 720.
        /// </summary>
        private void SaveGameSetup()
        {
            if (_patcher == null)
            {
                return;
            }

            int width;
            if (!int.TryParse(ScreenWidthTextBox.Text, out width) || width < 640)
            {
                width = 1024;
            }

            int height;
            if (!int.TryParse(ScreenHeightTextBox.Text, out height) || height < 480)
            {
                height = 768;
            }

            _patcher.WriteGameSetup(width, height, FullScreenCheckBox.IsChecked.GetValueOrDefault());
        }

        private void SaveShadowSetting()
        {
            if (_patcher == null)
            {
                return;
            }

            _patcher.SetShadowEnabled(ShadowCheckBox.IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// Unlike SaveGameSetup, only unparsable numbers fall back to 1024 and 768; small values
        /// are stored as typed, so a height of "600" is saved as 600 here while the game setup
        /// receives 768. The effects preset is written to the client first, then all fields are
        /// saved together.
        /// </summary>
        private void SaveUserSettings()
        {
            if (_patcher == null)
            {
                return;
            }

            int width;
            if (!int.TryParse(ScreenWidthTextBox.Text, out width))
            {
                width = 1024;
            }

            int height;
            if (!int.TryParse(ScreenHeightTextBox.Text, out height))
            {
                height = 768;
            }

            _userSettings.Language = _language;
            _userSettings.DirectX = Dx9Radio.IsChecked.GetValueOrDefault() ? "DX9" : "DX8";
            _userSettings.Effects = GetEffectsPreset();
            _userSettings.Width = width;
            _userSettings.Height = height;
            _userSettings.FullScreen = FullScreenCheckBox.IsChecked.GetValueOrDefault();
            _userSettings.Shadow = ShadowCheckBox.IsChecked.GetValueOrDefault();
            _patcher.WriteEffectsPreset(_userSettings.Effects);
            _patcher.SaveUserSettings(_userSettings);
        }

        /// <summary>
        /// Reads the primary screen through Windows Forms, so in full-screen mode the text boxes
        /// show that monitor's pixel size and replace any typed values; leaving full screen
        /// restores nothing.
        /// </summary>
        private void ApplyPrimaryScreenResolutionIfFullScreen()
        {
            if (!FullScreenCheckBox.IsChecked.GetValueOrDefault())
            {
                return;
            }

            System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            ScreenWidthTextBox.Text = bounds.Width.ToString();
            ScreenHeightTextBox.Text = bounds.Height.ToString();
        }

        /// <summary>
        /// Only the checked transition is handled, so turning full screen on snaps the resolution
        /// to the primary screen.
        /// </summary>
        private void FullScreenCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ApplyPrimaryScreenResolutionIfFullScreen();
        }

        /// <summary>
        /// Skipped during loading so programmatic changes are not written back. The shadow value is
        /// written to the client first, the status confirms the new state, then user settings are
        /// saved; a failure in either save is shown through FriendlyError.
        /// </summary>
        private void ShadowCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_patcher == null || _loadingSettings)
            {
                return;
            }

            try
            {
                SaveShadowSetting();
                StatusText.Text = ShadowCheckBox.IsChecked.GetValueOrDefault() ? T("ShadowOn") : T("ShadowOff");
                SaveUserSettings();
            }
            catch (Exception ex)
            {
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// During loading it returns; otherwise it applies the preset's shadow rule and, once a
        /// patcher exists, saves all settings.
        /// </summary>
        private void EffectsRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings)
            {
                return;
            }

            ApplyEffectsPreset();
            if (_patcher != null)
            {
                SaveUserSettings();
            }
        }

        /// <summary>
        /// Low turns shadow off; Medium and High turn it on. Only the checkbox changes here; the
        /// caller saves.
        /// </summary>
        private void ApplyEffectsPreset()
        {
            if (EffectsLowRadio.IsChecked.GetValueOrDefault())
            {
                ShadowCheckBox.IsChecked = false;
                return;
            }

            ShadowCheckBox.IsChecked = true;
        }

        /// <summary>
        /// Medium is the fallback when neither Low nor High is checked.
        /// </summary>
        private string GetEffectsPreset()
        {
            if (EffectsLowRadio.IsChecked.GetValueOrDefault())
            {
                return "Low";
            }
            if (EffectsHighRadio.IsChecked.GetValueOrDefault())
            {
                return "High";
            }
            return "Medium";
        }

        /// <summary>
        /// Comparison ignores case; null, empty or unknown presets select Medium. Example: "high"
        /// checks High and leaves Low and Medium unchecked.
        /// </summary>
        private void SetEffectsPreset(string preset)
        {
            EffectsLowRadio.IsChecked = String.Equals(preset, "Low", StringComparison.OrdinalIgnoreCase);
            EffectsHighRadio.IsChecked = String.Equals(preset, "High", StringComparison.OrdinalIgnoreCase);
            EffectsMediumRadio.IsChecked = !EffectsLowRadio.IsChecked.GetValueOrDefault() && !EffectsHighRadio.IsChecked.GetValueOrDefault();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder opens at any time; the update restarts only when OpenClientFolder
                // returns true and no update or repair is running.
                if (_patcher != null && _patcher.OpenClientFolder() && !_busy)
                {
                    StartUpdate();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// Requires the patcher and no running operation before the folder dialog; a true result
        /// restarts start-up so the new folder is patched and its settings loaded.
        /// </summary>
        private void ChangeClientFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_patcher != null && !_busy && _patcher.SelectClientFolder())
                {
                    StartUpdate();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// Shows the count returned by the patcher after the translated label, for example "Cleaned
        /// files: 3".
        /// </summary>
        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_patcher != null)
                {
                    int removed = _patcher.ClearCache();
                    StatusText.Text = T("CacheCleared") + " " + removed;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// The patcher returns the literal "OK" when nothing is missing; any other string is
        /// appended as the list of missing files.
        /// </summary>
        private void CheckFilesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_patcher != null)
                {
                    string missing = _patcher.CheckClientFiles();
                    StatusText.Text = missing == "OK" ? T("FilesOk") : T("FilesMissing") + " " + missing;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = FriendlyError(ex);
            }
        }

        /// <summary>
        /// Goes through the same guard as start-up, so it does nothing before the patcher exists or
        /// while a check is running.
        /// </summary>
        private void RefreshPingButton_Click(object sender, RoutedEventArgs e)
        {
            CheckServerAsync();
        }

        /// <summary>
        /// Link buttons pass an empty string before config is loaded, which OpenUrl reports as not
        /// configured.
        /// </summary>
        private void GamePageButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config == null ? "" : _config.GamePageUrl);
        }

        private void FacebookButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config == null ? "" : _config.FacebookUrl);
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config == null ? "" : _config.DiscordUrl);
        }

        private void WhatsappButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config == null ? "" : _config.WhatsappUrl);
        }

        private void EnglishButton_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage("en");
        }

        private void ArabicButton_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage("ar");
        }

        private void SpanishButton_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage("es");
        }

        /// <summary>
        /// Unknown codes, including null, fall back to "en". The patch channel is set to "en" for
        /// every language, so only the interface text changes. Settings are saved only outside
        /// loading, so applying the stored language at start-up does not rewrite the settings.
        /// </summary>
        private void SetLanguage(string language)
        {
            if (language != "ar" && language != "es")
            {
                language = "en";
            }

            _language = language;
            if (_patcher != null)
            {
                _patcher.SetPatchChannel("en");
            }
            ApplyLanguage();
            if (_patcher != null && !_loadingSettings)
            {
                SaveUserSettings();
            }
        }

        /// <summary>
        /// Relabels every control for _language and sets right-to-left flow for Arabic. All three
        /// language buttons are reset to the base border and background and the active one is then
        /// highlighted. Group headers are rebuilt as new TextBlocks each time so they pick up the
        /// new font and direction.
        /// </summary>
        private void ApplyLanguage()
        {
            FlowDirection direction = _language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = GetUiFont();

            EnglishButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0x67, 0x2C));
            ArabicButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0x67, 0x2C));
            SpanishButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0x67, 0x2C));
            EnglishButton.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00));
            ArabicButton.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00));
            SpanishButton.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00));
            System.Windows.Controls.Button activeButton = _language == "ar" ? ArabicButton : (_language == "es" ? SpanishButton : EnglishButton);
            activeButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF0, 0xB8, 0x4B));
            activeButton.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x43, 0x2B, 0x0C));

            PrivateServerText.Text = T("PrivateServer");
            DirectXGroup.Header = CreateGroupHeader(T("DirectX"), direction);
            ResolutionGroup.Header = CreateGroupHeader(T("Resolution"), direction);
            ShadowGroup.Header = CreateGroupHeader(T("ShadowSettings"), direction);
            EffectsGroup.Header = CreateGroupHeader(T("Effects"), direction);
            ToolsGroup.Header = CreateGroupHeader(T("Tools"), direction);

            DirectXGroup.FlowDirection = direction;
            ResolutionGroup.FlowDirection = direction;
            ShadowGroup.FlowDirection = direction;
            EffectsGroup.FlowDirection = direction;
            ToolsGroup.FlowDirection = direction;
            PrivateServerText.FlowDirection = direction;
            StatusText.FlowDirection = direction;
            NewsText.FlowDirection = direction;
            ServerStatusText.FlowDirection = direction;
            FullScreenCheckBox.FlowDirection = direction;
            ShadowCheckBox.FlowDirection = direction;
            Dx8Radio.FlowDirection = direction;
            Dx9Radio.FlowDirection = direction;
            EffectsLowRadio.FlowDirection = direction;
            EffectsMediumRadio.FlowDirection = direction;
            EffectsHighRadio.FlowDirection = direction;

            DirectXHeaderText.Text = T("DirectX");
            ResolutionHeaderText.Text = T("Resolution");
            EffectsHeaderText.Text = T("Effects");
            ToolsHeaderText.Text = T("Tools");
            Dx8Radio.Content = "DX8 - Low PC";
            Dx9Radio.Content = "DX9 - High PC";
            ShadowCheckBox.Content = T("Shadow");
            EffectsLowRadio.Content = T("Low");
            EffectsMediumRadio.Content = T("Medium");
            EffectsHighRadio.Content = T("High");
            FullScreenCheckBox.Content = T("FullScreen");
            RetryButton.Content = T("Retry");
            RepairButton.Content = T("Repair");
            OpenFolderButton.Content = T("Folder");
            CheckFilesButton.Content = T("Check");
            ClearCacheButton.Content = T("Clear");
            RefreshPingButton.Content = T("Ping");
            PlayButton.Content = T("Start");
            // The number after the label is fixed here and does not come from the patcher.
            VersionText.Text = T("ClientVersion") + " 6609";
            // The stored raw message is translated again, so a status shown before the switch
            // appears in the new language.
            StatusText.Text = LocalizeStatus(_lastStatusMessage);
            UpdateServerStatusText();

            // News is retranslated only while it still shows a loading text in one of the three
            // languages; loaded news or an error message is left as it is.
            if (NewsText != null && (NewsText.Text == "Loading news..." || NewsText.Text == "جاري تحميل الأخبار..." || NewsText.Text == "Cargando noticias..."))
            {
                NewsText.Text = T("NewsLoading");
            }
        }

        /// <summary>
        /// Builds a new header element per call, using the font for the current language.
        /// </summary>
        private TextBlock CreateGroupHeader(string text, FlowDirection direction)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontFamily = GetUiFont(),
                FontSize = 12,
                FlowDirection = direction
            };
        }

        /// <summary>
        /// WPF reads the comma-separated names as a fallback list; Arabic tries Tahoma first, the
        /// other languages Segoe UI first.
        /// </summary>
        private FontFamily GetUiFont()
        {
            return _language == "ar" ? new FontFamily("Tahoma, Segoe UI, Arial") : new FontFamily("Segoe UI, Tahoma, Arial");
        }

        /// <summary>
        /// Maps the English messages the patcher reports back to translation keys, cutting the
        /// version out from between a known prefix and suffix and inserting it at {0}. Example:
        /// "Downloading patch 12..." loses its 18-character prefix and 3-character suffix, leaving
        /// "12", which fills DownloadingPatch. Null or empty messages are returned as they are, and
        /// a message matching no pattern is shown untranslated.
        /// </summary>
        private string LocalizeStatus(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return message;
            }

            if (message == "Reading launcher settings...")
            {
                return T("ReadingSettings");
            }

            // Example: "Version 12 is ready." drops "Version " and " is ready." to leave "12".
            if (message.StartsWith("Version ", StringComparison.OrdinalIgnoreCase) &&
                message.EndsWith(" is ready.", StringComparison.OrdinalIgnoreCase))
            {
                string version = message.Substring("Version ".Length);
                version = version.Substring(0, version.Length - " is ready.".Length);
                return T("PatchReady").Replace("{0}", version);
            }

            // Only the final period is cut here: "Already up to date: 12." yields "12".
            if (message.StartsWith("Already up to date: ", StringComparison.OrdinalIgnoreCase) &&
                message.EndsWith(".", StringComparison.OrdinalIgnoreCase))
            {
                string version = message.Substring("Already up to date: ".Length);
                version = version.Substring(0, version.Length - 1);
                return T("PatchCurrent").Replace("{0}", version);
            }

            if (message.StartsWith("Downloading patch ", StringComparison.OrdinalIgnoreCase) &&
                message.EndsWith("...", StringComparison.OrdinalIgnoreCase))
            {
                string version = message.Substring("Downloading patch ".Length);
                version = version.Substring(0, version.Length - "...".Length);
                return T("DownloadingPatch").Replace("{0}", version);
            }

            if (message.StartsWith("Extracting patch ", StringComparison.OrdinalIgnoreCase) &&
                message.EndsWith("...", StringComparison.OrdinalIgnoreCase))
            {
                string version = message.Substring("Extracting patch ".Length);
                version = version.Substring(0, version.Length - "...".Length);
                return T("ExtractingPatch").Replace("{0}", version);
            }

            return message;
        }

        /// <summary>
        /// Returns while the control does not exist yet. Example: online with a 42 ms ping shows
        /// "Server: online - 42ms" in English; offline never shows a ping.
        /// </summary>
        private void UpdateServerStatusText()
        {
            if (ServerStatusText == null)
            {
                return;
            }

            if (!_hasServerStatus)
            {
                ServerStatusText.Text = T("ServerChecking");
                return;
            }

            ServerStatusText.Text = _serverOnline ? T("ServerOnline") : T("ServerOffline");
            if (_serverOnline && _serverPingMs >= 0)
            {
                ServerStatusText.Text += " - " + _serverPingMs + "ms";
            }
        }

        /// <summary>
        /// A leading "[IMPORTANT]" tag, in any case, is removed and the rest trimmed and shown in
        /// the highlight colour; any other text uses the normal colour. Example: "[important]
        /// Maintenance tonight" shows "Maintenance tonight".
        /// </summary>
        private void ApplyNews(string news)
        {
            if (news.StartsWith("[IMPORTANT]", StringComparison.OrdinalIgnoreCase))
            {
                NewsText.Text = news.Substring("[IMPORTANT]".Length).Trim();
                NewsText.Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xB8, 0x4B));
            }
            else
            {
                NewsText.Text = news;
                NewsText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xE8, 0xD0));
            }
        }

        /// <summary>
        /// Checks causes in a fixed order and returns the first match: a 403 anywhere in the
        /// inner-exception chain, an HTML answer for version.json, then for news.txt, then a chain
        /// walk for a web-page patch package, an untrusted certificate or a failed TLS channel,
        /// then a missing game folder on the outer exception only, then Windows error 14001
        /// anywhere in the chain, and finally the outer exception's type. Anything else shows its
        /// raw message.
        /// </summary>
        private string FriendlyError(Exception ex)
        {
            if (IsForbidden(ex))
            {
                return ForbiddenMessage();
            }

            if (IsPatchEndpointHtml(ex, "version.json"))
            {
                return PatchEndpointInvalidMessage(false);
            }
            if (IsPatchEndpointHtml(ex, "news.txt"))
            {
                return PatchEndpointInvalidMessage(true);
            }
            // Within one exception the package check comes before the two WebException status
            // checks; the walk continues into inner exceptions until one matches.
            for (Exception cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                InvalidDataException patchPackage = cursor as InvalidDataException;
                if (patchPackage != null && patchPackage.Message.StartsWith("Patch package is a web page, not a ZIP file", StringComparison.OrdinalIgnoreCase))
                {
                    if (_language == "ar")
                    {
                        return "رابط ملف التحديث يرجّع صفحة موقع بدل ZIP. راجع اسم الملف ومساره داخل مجلد patch على الاستضافة.";
                    }
                    if (_language == "es")
                    {
                        return "El enlace del parche devuelve una página web en vez de un ZIP. Revisa el nombre y la ruta del archivo en el servidor.";
                    }
                    return "The patch URL returned a web page instead of a ZIP. Check the package filename and its path on the hosting server.";
                }

                WebException web = cursor as WebException;
                if (web != null && web.Status == WebExceptionStatus.TrustFailure)
                {
                    if (_language == "ar")
                    {
                        return "شهادة الموقع غير موثوقة على هذا الجهاز. اضبط التاريخ والوقت وحدّث شهادات أمان Windows وTLS 1.2.";
                    }
                    if (_language == "es")
                    {
                        return "Este equipo no confía en el certificado del sitio. Revisa la fecha y actualiza Windows y sus certificados de seguridad/TLS 1.2.";
                    }
                    return "This PC does not trust the site's certificate. Check the system date and install current Windows security, root-certificate, and TLS 1.2 updates.";
                }

                if (web != null && web.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    if (_language == "ar")
                    {
                        return "تعذر إنشاء اتصال TLS آمن. حدّث Windows و.NET وثبّت دعم TLS 1.2.";
                    }
                    if (_language == "es")
                    {
                        return "No se pudo establecer una conexión TLS segura. Actualiza Windows y .NET e instala la compatibilidad con TLS 1.2.";
                    }
                    return "A secure TLS connection could not be established. Update Windows and .NET and install TLS 1.2 support.";
                }
            }

            if (ex is DirectoryNotFoundException && ex.Message.StartsWith("Game folder was not found", StringComparison.OrdinalIgnoreCase))
            {
                return T("GameFolderMissing");
            }
            for (Exception cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                Win32Exception native = cursor as Win32Exception;
                // 14001 is treated as a side-by-side activation failure and logged with a hint;
                // only Arabic and English texts exist here, so Spanish shows English.
                if (native != null && native.NativeErrorCode == 14001)
                {
                    LegacyPatcher.Log("Windows side-by-side activation failed (14001). Use sxstrace.exe on the affected PC to identify the missing or mismatched client runtime.");
                    return _language == "ar"
                        ? "ويندوز منع تشغيل اللعبة بسبب اعتماد جانبي مفقود أو غير متوافق. افحص سجل SideBySide أو استخدم sxstrace.exe؛ زر Repair يصلح ملفات اللودر فقط."
                        : "Windows could not start the game because a side-by-side dependency is missing or mismatched. Check the SideBySide event log or run sxstrace.exe; Repair only replaces Loader files.";
                }
            }
            // These type checks look at the outer exception only, not its inner exceptions.
            if (ex is WebException)
            {
                return T("PatchOffline");
            }
            if (ex is FileNotFoundException)
            {
                return T("MissingFile") + " " + ex.Message;
            }
            if (ex is UnauthorizedAccessException)
            {
                return T("AccessDenied");
            }
            return ex.Message;
        }

        /// <summary>
        /// Matches on message text anywhere in the chain, ignoring case, so it depends on an
        /// exception message containing the endpoint name followed by " URL returned a web page
        /// instead of patch data".
        /// </summary>
        private static bool IsPatchEndpointHtml(Exception error, string endpoint)
        {
            for (Exception cursor = error; cursor != null; cursor = cursor.InnerException)
            {
                if (cursor.Message.IndexOf(endpoint + " URL returned a web page instead of patch data", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private string PatchEndpointInvalidMessage(bool news)
        {
            if (_language == "ar")
            {
                return news
                    ? "مسار الأخبار يرجّع صفحة الموقع بدل news.txt. راجع رفع الملف ومجلد patch على الاستضافة."
                    : "مسار التحديث يرجّع صفحة الموقع بدل version.json. راجع مسار مجلد patch وملف version.json على الاستضافة.";
            }
            if (_language == "es")
            {
                return news
                    ? "La ruta de noticias devuelve la página del sitio en vez de news.txt. Revisa el archivo y la carpeta patch en el servidor."
                    : "La ruta de actualización devuelve la página del sitio en vez de version.json. Revisa la carpeta patch en el servidor.";
            }
            return news
                ? "The news path returned the website instead of news.txt. Check the uploaded file and patch folder on the server."
                : "The update path returned the website instead of version.json. Check the patch folder and version.json on the server.";
        }

        /// <summary>
        /// True when any WebException in the chain carries an HTTP response with status 403; a
        /// WebException without a response does not match.
        /// </summary>
        private static bool IsForbidden(Exception error)
        {
            for (Exception cursor = error; cursor != null; cursor = cursor.InnerException)
            {
                WebException web = cursor as WebException;
                HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return true;
                }
            }
            return false;
        }

        private string ForbiddenMessage()
        {
            if (_language == "ar")
            {
                return "سيرفر الباتش رفض الطلب (HTTP 403). راجع سجل اللانشر وقواعد الحماية.";
            }
            if (_language == "es")
            {
                return "El servidor rechazó la solicitud (HTTP 403). Revisa el registro y las reglas de acceso.";
            }
            return "Patch access denied (HTTP 403). Check launcher log and server access rules.";
        }

        /// <summary>
        /// Looks the key up in the blocks for _language in order, and the first matching case
        /// returns. Keys absent from a language's blocks fall through to the English switch at the
        /// end, which returns the key itself when nothing matches, so an unknown key such as "Foo"
        /// is shown as "Foo".
        /// </summary>
        private string T(string key)
        {
            if (_language == "ar")
            {
                switch (key)
                {
                    case "PrivateServer": return "سيرفر خاص";
                    case "DirectX": return "إصدار دايركت إكس";
                    case "Resolution": return "مقاس الشاشة";
                    case "ShadowSettings": return "إعدادات الظل";
                    case "Shadow": return "الظل";
                    case "ShadowOn": return "تم تشغيل الظل.";
                    case "ShadowOff": return "تم إيقاف الظل.";
                    case "Effects": return "التأثيرات";
                    case "Low": return "منخفض";
                    case "Medium": return "متوسط";
                    case "High": return "عالي";
                    case "Tools": return "الأدوات";
                    case "Folder": return "المجلد";
                    case "Check": return "فحص";
                    case "Clear": return "تنظيف";
                    case "Ping": return "الاتصال";
                    case "CacheCleared": return "تم تنظيف الملفات:";
                    case "FilesOk": return "كل الملفات الأساسية سليمة.";
                    case "FilesMissing": return "ملفات ناقصة:";
                    case "PatchOffline": return "تعذر الاتصال بسيرفر التحديث. حاول مرة أخرى.";
                    case "GameFolderMissing": return "مجلد اللعبة غير محدد. اضغط Folder واختر جذر الكلينت.";
                    case "MissingFile": return "ملف ناقص:";
                    case "AccessDenied": return "اللانشر يحتاج صلاحية كتابة داخل فولدر الكلينت.";
                    case "FullScreen": return "ملء الشاشة";
                    case "Retry": return "إعادة";
                    case "Repair": return "إصلاح";
                    case "Start": return "تشغيل";
                    case "ClientVersion": return "إصدار اللعبة:";
                    case "ReadingSettings": return "جاري قراءة إعدادات اللانشر...";
                    case "PatchReady": return "الإصدار {0} جاهز.";
                    case "PatchCurrent": return "لا يوجد تحديث جديد؛ إصدارك الحالي {0}.";
                    case "DownloadingPatch": return "جاري تحميل التحديث {0}...";
                    case "ExtractingPatch": return "جاري فك التحديث {0}...";
                    case "NewsLoading": return "جاري تحميل الأخبار...";
                    case "NewsEmpty": return "لا توجد أخبار حالياً.";
                    case "NewsOffline": return "تعذر تحميل الأخبار.";
                    case "ServerChecking": return "السيرفر: جاري الفحص...";
                    case "ServerOnline": return "السيرفر: متصل";
                    case "ServerOffline": return "السيرفر: غير متصل";
                    case "LinkMissing": return "الرابط غير متاح حالياً.";
                }
            }

            if (_language == "es")
            {
                switch (key)
                {
                    case "PrivateServer": return "Servidor privado";
                    case "DirectX": return "Versión de DirectX";
                    case "Resolution": return "Resolución del juego";
                    case "ShadowSettings": return "Ajustes de sombra";
                    case "Shadow": return "Sombra";
                    case "ShadowOn": return "Sombra activada.";
                    case "ShadowOff": return "Sombra desactivada.";
                    case "Effects": return "Efectos";
                    case "Low": return "Bajo";
                    case "Medium": return "Medio";
                    case "High": return "Alto";
                    case "Tools": return "Herramientas";
                    case "Folder": return "Carpeta";
                    case "Check": return "Revisar";
                    case "Clear": return "Limpiar";
                    case "Ping": return "Conexión";
                    case "CacheCleared": return "Archivos limpiados:";
                    case "FilesOk": return "Todos los archivos principales estan bien.";
                    case "FilesMissing": return "Faltan archivos:";
                    case "PatchOffline": return "No se pudo conectar al servidor de actualizaciones. Inténtalo de nuevo.";
                    case "GameFolderMissing": return "Falta la carpeta del juego. Pulsa Folder y elige el cliente.";
                    case "MissingFile": return "Archivo faltante:";
                    case "AccessDenied": return "El launcher necesita permiso para escribir en la carpeta del cliente.";
                    case "FullScreen": return "Pantalla completa";
                    case "Retry": return "Reintentar";
                    case "Repair": return "Reparar";
                    case "Start": return "INICIAR";
                    case "ClientVersion": return "Versión del juego:";
                    case "ReadingSettings": return "Leyendo ajustes del launcher...";
                    case "PatchReady": return "Versión {0} lista.";
                    case "PatchCurrent": return "El cliente ya está actualizado: versión {0}.";
                    case "DownloadingPatch": return "Descargando actualización {0}...";
                    case "ExtractingPatch": return "Extrayendo actualización {0}...";
                    case "NewsLoading": return "Cargando noticias...";
                    case "NewsEmpty": return "No hay noticias ahora.";
                    case "NewsOffline": return "No se pudieron cargar las noticias.";
                    case "ServerChecking": return "Servidor: comprobando...";
                    case "ServerOnline": return "Servidor: conectado";
                    case "ServerOffline": return "Servidor: desconectado";
                    case "LinkMissing": return "Este enlace aún no está configurado.";
                }
            }

            if (_language == "en")
            {
                switch (key)
                {
                    case "PrivateServer": return "Private Server";
                    case "DirectX": return "DirectX Version";
                    case "Resolution": return "Game Resolution";
                    case "ShadowSettings": return "Shadow Settings";
                    case "Shadow": return "Shadow";
                    case "ShadowOn": return "Shadow enabled.";
                    case "ShadowOff": return "Shadow disabled.";
                    case "Effects": return "Effects Preset";
                    case "Low": return "Low";
                    case "Medium": return "Medium";
                    case "High": return "High";
                    case "Tools": return "Tools";
                    case "Folder": return "Folder";
                    case "Check": return "Check";
                    case "Clear": return "Clear";
                    case "Ping": return "Ping";
                    case "CacheCleared": return "Cleaned files:";
                    case "FilesOk": return "Main files are OK.";
                    case "FilesMissing": return "Missing files:";
                    case "PatchOffline": return "Patch server is unreachable. Please try again.";
                    case "GameFolderMissing": return "Game folder missing. Click Folder and select the client root.";
                    case "MissingFile": return "Missing file:";
                    case "AccessDenied": return "Need write permission in the client folder.";
                    case "FullScreen": return "FullScreen";
                    case "Retry": return "Retry";
                    case "Repair": return "Repair";
                    case "Start": return "S T A R T";
                    case "ClientVersion": return "Version:";
                    case "ReadingSettings": return "Reading launcher settings...";
                    case "PatchReady": return "Version {0} is ready.";
                    case "PatchCurrent": return "Already up to date (version {0}).";
                    case "DownloadingPatch": return "Downloading patch {0}...";
                    case "ExtractingPatch": return "Extracting patch {0}...";
                    case "NewsLoading": return "Loading news...";
                    case "NewsEmpty": return "No news right now.";
                    case "NewsOffline": return "Could not load news.";
                    case "ServerChecking": return "Server: checking...";
                    case "ServerOnline": return "Server: online";
                    case "ServerOffline": return "Server: offline";
                    case "LinkMissing": return "This link is not configured yet.";
                }
            }

            if (_language == "ar")
            {
                switch (key)
                {
                    case "PrivateServer": return "سيرفر خاص";
                    case "DirectX": return "إصدار DirectX";
                    case "Resolution": return "مقاس الشاشة";
                    case "ShadowSettings": return "إعدادات الظل";
                    case "Shadow": return "الظل";
                    case "ShadowOn": return "تم تشغيل الظل.";
                    case "ShadowOff": return "تم إيقاف الظل.";
                    case "Effects": return "التأثيرات";
                    case "Low": return "قليل";
                    case "Medium": return "متوسط";
                    case "High": return "عالي";
                    case "Tools": return "أدوات";
                    case "Folder": return "الفولدر";
                    case "Check": return "فحص";
                    case "Clear": return "تنضيف";
                    case "Ping": return "Ping";
                    case "CacheCleared": return "تم تنظيف الملفات:";
                    case "FilesOk": return "كل الملفات الأساسية موجودة.";
                    case "FilesMissing": return "ملفات ناقصة:";
                    case "PatchOffline": return "تعذر الاتصال بسيرفر الباتش. حاول مرة أخرى.";
                    case "GameFolderMissing": return "مجلد اللعبة غير محدد. اضغط Folder واختر جذر الكلينت.";
                    case "MissingFile": return "ملف ناقص:";
                    case "AccessDenied": return "محتاج صلاحية كتابة على فولدر الكلينت.";
                    case "FullScreen": return "ملء الشاشة";
                    case "Retry": return "إعادة";
                    case "Repair": return "إصلاح";
                    case "Start": return "تشغيل";
                    case "NewsLoading": return "جاري تحميل الأخبار...";
                    case "NewsEmpty": return "لا توجد أخبار حالياً.";
                    case "NewsOffline": return "تعذر تحميل الأخبار.";
                    case "ServerChecking": return "السيرفر: جاري الفحص...";
                    case "ServerOnline": return "السيرفر: متصل";
                    case "ServerOffline": return "السيرفر: غير متصل";
                }
            }

            if (_language == "es")
            {
                switch (key)
                {
                    case "PrivateServer": return "Servidor privado";
                    case "DirectX": return "Version de DirectX";
                    case "Resolution": return "Resolucion";
                    case "ShadowSettings": return "Sombras";
                    case "Shadow": return "Sombra";
                    case "ShadowOn": return "Sombra activada.";
                    case "ShadowOff": return "Sombra desactivada.";
                    case "Effects": return "Efectos";
                    case "Low": return "Bajo";
                    case "Medium": return "Medio";
                    case "High": return "Alto";
                    case "Tools": return "Herramientas";
                    case "Folder": return "Carpeta";
                    case "Check": return "Revisar";
                    case "Clear": return "Limpiar";
                    case "Ping": return "Ping";
                    case "CacheCleared": return "Archivos limpiados:";
                    case "FilesOk": return "Archivos principales OK.";
                    case "FilesMissing": return "Faltan archivos:";
                    case "PatchOffline": return "No se pudo conectar al servidor de patch.";
                    case "GameFolderMissing": return "Falta la carpeta del juego. Pulsa Folder y elige el cliente.";
                    case "MissingFile": return "Archivo faltante:";
                    case "AccessDenied": return "Sin permiso para escribir en la carpeta del cliente.";
                    case "FullScreen": return "Pantalla completa";
                    case "Retry": return "Reintentar";
                    case "Repair": return "Reparar";
                    case "Start": return "INICIAR";
                    case "NewsLoading": return "Cargando noticias...";
                    case "NewsEmpty": return "No hay noticias ahora.";
                    case "NewsOffline": return "No se pudieron cargar las noticias.";
                    case "ServerChecking": return "Servidor: comprobando...";
                    case "ServerOnline": return "Servidor: online";
                    case "ServerOffline": return "Servidor: offline";
                }
            }

            // Final fallback for keys not found in the current language's blocks; unknown keys
            // come back unchanged.
            switch (key)
            {
                case "PrivateServer": return "Private Server";
                case "DirectX": return "DirectX Version";
                case "Resolution": return "Game Resolution";
                case "ShadowSettings": return "Shadow Settings";
                case "Shadow": return "Shadow";
                case "ShadowOn": return "Shadow enabled.";
                case "ShadowOff": return "Shadow disabled.";
                case "Effects": return "Effects Preset";
                case "Low": return "Low";
                case "Medium": return "Medium";
                case "High": return "High";
                case "Tools": return "Tools";
                case "Folder": return "Folder";
                case "Check": return "Check";
                case "Clear": return "Clear";
                case "Ping": return "Ping";
                case "CacheCleared": return "Cleaned files:";
                case "FilesOk": return "Main files are OK.";
                case "FilesMissing": return "Missing files:";
                case "PatchOffline": return "Patch server is unreachable. Please try again.";
                case "GameFolderMissing": return "Game folder missing. Click Folder and select the client root.";
                case "MissingFile": return "Missing file:";
                case "AccessDenied": return "Need write permission in the client folder.";
                case "FullScreen": return "FullScreen";
                case "Retry": return "Retry";
                case "Repair": return "Repair";
                case "Start": return "S T A R T";
                case "NewsLoading": return "Loading news...";
                case "NewsEmpty": return "No news right now.";
                case "NewsOffline": return "Could not load news.";
                case "ServerChecking": return "Server: checking...";
                case "ServerOnline": return "Server: online";
                case "ServerOffline": return "Server: offline";
                default: return key;
            }
        }

        /// <summary>
        /// Null, empty or "#" after trimming counts as an unconfigured link. Otherwise the URL is
        /// started through the shell so Windows opens it with the default handler; any failure
        /// shows the exception message in the status line.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (String.IsNullOrEmpty(url) || String.Equals(url.Trim(), "#", StringComparison.Ordinal))
            {
                StatusText.Text = T("LinkMissing");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops presence whenever the window closes, including the close after the game exits.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (_discordPresence != null)
            {
                _discordPresence.Stop();
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is pressed, since WPF throws when it is
        /// called otherwise; this lets the window be dragged by pressing on its surface.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
