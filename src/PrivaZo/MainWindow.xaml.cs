/*
 * Code-behind for the main window, which drives WPF controls from the MainViewModel held in
 * DataContext and updates them when its properties change. The constructor creates a named
 * auto-reset event and a background thread that waits on it, but only OnLoaded starts that thread
 * and subscribes to the view model, so the view model must be in place before loading. Each time
 * the event is signalled, RestoreAndActivate runs on the UI thread. Closing can be refused,
 * confirmed, or turned into hiding behind a tray icon. A tutorial overlay dims everything around a
 * highlighted section, and a counter stops overlapping redraws from stacking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PrivaZo.Services;
using PrivaZo.ViewModels;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace PrivaZo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gold accent shared by the tutorial highlight border and its glow.
        /// </summary>
        private static readonly Color AccentColor = (Color)ColorConverter.ConvertFromString("#D4A832");
        /// <summary>
        /// Black at alpha 160 of 255 (about 63% opaque), shared by every dim rectangle of the
        /// tutorial overlay.
        /// </summary>
        private static readonly SolidColorBrush DimBrush = new(Color.FromArgb(160, 0, 0, 0));

        /// <summary>
        /// Casts on every access, so it throws if DataContext is not a MainViewModel; Dx_Checked
        /// uses a pattern check instead.
        /// </summary>
        private MainViewModel Vm => (MainViewModel)DataContext;

        private readonly EventWaitHandle _showEvent;
        private readonly Thread _showListenerThread;
        /// <summary>
        /// Loaded can fire more than once, and Thread.Start throws when called on a thread that has
        /// already started, so this flag limits it to one start.
        /// </summary>
        private bool _showListenerStarted;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Set only by the tray Exit item, so that OnClosing skips the hide-to-tray path and really
        /// closes.
        /// </summary>
        private bool _reallyClose;
        /// <summary>
        /// Incremented by each tutorial redraw; a redraw whose number is no longer current abandons
        /// its work.
        /// </summary>
        private int _tutorialRedraw;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Disposes and clears the tray icon so that EnsureTrayIcon rebuilds it with texts in
            // the new language the next time it is needed.
            LangService.LanguageChanged += () =>
            {
                _trayIcon?.Dispose();
                _trayIcon = null;
            };

            // Because the event is named, any process that opens the same name can set it.
            // Auto-reset means each Set releases one WaitOne and then resets.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, App.ShowEventName);
            _showListenerThread = new Thread(() =>
            {
                try
                {
                    // This thread is not the UI thread, so each signal posts RestoreAndActivate to
                    // the Dispatcher with BeginInvoke instead of calling it directly.
                    while (_showEvent.WaitOne())
                    {
                        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                            break;
                        try
                        {
                            Dispatcher.BeginInvoke(new Action(RestoreAndActivate), System.Windows.Threading.DispatcherPriority.Normal);
                        }
                        catch
                        {
                            // A failure to post ends the loop, and the outer catch ends the thread
                            // quietly on any other exception. IsBackground keeps this thread from
                            // holding the process open.
                            break;
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true, Name = "ShowWindowListener" };
        }

        /// <summary>
        /// Checks run in order: an ongoing prerequisite install refuses the close outright,
        /// patching asks Yes/No, and minimize-on-close hides the window unless _reallyClose is set.
        /// Background services are disposed only when all of these let the close through.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (Vm.IsInstallingPrerequisites)
            {
                WpfMessageBox.Show(
                    Vm.GetStr("msg_PrerequisitesCloseBlocked"),
                    Vm.GetStr("str_AppTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }

            if (Vm.IsPatching)
            {
                var r = WpfMessageBox.Show(
                    Vm.GetStr("msg_ExitWarningUpdate"),
                    Vm.GetStr("str_AppTitle"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (r == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (Vm.MinimizeOnClose && !_reallyClose)
            {
                // Cancelling and hiding keeps the window and its state alive; the balloon is asked
                // to show for 3000 ms.
                e.Cancel = true;
                Hide();
                EnsureTrayIcon();
                _trayIcon!.ShowBalloonTip(3000, Vm.GetStr("str_AppTitle"),
                    Vm.GetStr("tray_MinimizeMsg"), System.Windows.Forms.ToolTipIcon.None);
                return;
            }

            // Disposing the icon removes it from the notification area before the window finishes
            // closing.
            Vm.DisposeBackgroundServices();
            _trayIcon?.Dispose();
            _trayIcon = null;
            base.OnClosing(e);
        }

        /// <summary>
        /// Builds the tray icon at most once and reads its texts at creation, which is why a
        /// language change disposes it. The icon is taken from the running executable's file.
        /// </summary>
        private void EnsureTrayIcon()
        {
            if (_trayIcon != null) return;

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = Vm.GetStr("tray_Tooltip"),
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? ""),
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => RestoreAndActivate();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(Vm.GetStr("tray_MenuRestore"), null, (_, _) => RestoreAndActivate());
            menu.Items.Add(Vm.GetStr("tray_MenuExit"), null, (_, _) =>
            {
                // Close re-enters OnClosing, where the prerequisite and patch checks can still
                // cancel the close.
                _reallyClose = true;
                Close();
            });
            _trayIcon.ContextMenuStrip = menu;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_showListenerStarted)
            {
                _showListenerStarted = true;
                _showListenerThread.Start();
            }

            // The DX8 warning is shown exactly when DX9 is off, matching what Dx_Checked does
            // later.
            RbDx9.IsChecked = Vm.Dx9Enabled;
            RbDx8.IsChecked = !Vm.Dx9Enabled;
            DX8Warning.Visibility = Vm.Dx9Enabled ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            Vm.PropertyChanged += Vm_PropertyChanged;

            // Fire-and-forget: the returned task is discarded, so this handler does not wait for
            // it.
            _ = Vm.RunFirstStartExperienceAsync();
        }

        private void RestoreAndActivate()
        {
            try
            {
                // Posted calls can arrive after shutdown has begun, so they do nothing then.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;
                if (!IsVisible)
                    Show();
                WindowState = WindowState.Normal;
                Activate();
                // Setting Topmost on and then off raises the window above other windows without
                // leaving it pinned on top.
                Topmost = true;
                Topmost = false;
                Focus();
            }
            catch { }
        }
        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Vm.PatchPercent):
                    UpdateProgressBar(Vm.PatchPercent);
                    break;
                case nameof(Vm.HasNewPatch):
                    PatchNotificationBanner.Visibility = Vm.HasNewPatch
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                    break;
                case nameof(Vm.NewsContent):
                    UpdateNewsRichBox(Vm.NewsContent);
                    break;
                case nameof(Vm.TutorialStep):
                    _ = UpdateTutorialOverlayAsync(Vm.TutorialStep);
                    break;
                case nameof(Vm.IsTutorialActive):
                    // Ending the tutorial removes the overlay. Starting it redraws for the current
                    // step, because TutorialStep may not change again to trigger a redraw.
                    if (!Vm.IsTutorialActive)
                        TutorialOverlayCanvas.Children.Clear();
                    else
                        _ = UpdateTutorialOverlayAsync(Vm.TutorialStep);
                    break;
            }
        }

        private void UpdateNewsRichBox(string bbcode)
        {
            try
            {
                NewsRichBox.Document = Helpers.BbCodeParser.Parse(bbcode, fontSize: 13);
            }
            catch
            {
                // If parsing throws, the raw text is shown unformatted as a single run.
                NewsRichBox.Document = new System.Windows.Documents.FlowDocument(
                    new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(bbcode)));
            }
        }

        /// <summary>
        /// Steps 1 to 6 map to sections. Any other step, such as 0 or 7, yields null, which makes
        /// the overlay dim the whole window.
        /// </summary>
        private FrameworkElement? GetTutorialTarget(int step) => step switch
        {
            1 => SectionQuality,
            2 => SectionGraphics,
            3 => SectionFPS,
            4 => SectionAccounts,
            5 => SectionAntivirus,
            6 => SectionNotifications,
            _ => null
        };
        private async Task UpdateTutorialOverlayAsync(int step)
        {
            // Every redraw starts from an empty canvas, and one that a newer redraw or the end of
            // the tutorial overtakes during its delays draws nothing, so overlapping calls replace
            // rather than stack.
            var redraw = ++_tutorialRedraw;
            TutorialOverlayCanvas.Children.Clear();
            var target = GetTutorialTarget(step);
            if (target == null)
            {
                DrawFullOverlay();
                return;
            }
            // The two delays and the Render-priority dispatcher round-trips (about 180 ms in all)
            // give the scroll from BringIntoView and the following layout time to settle before
            // positions are read.
            target.BringIntoView();
            await Task.Delay(80);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await Task.Delay(100);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            if (redraw != _tutorialRedraw || !Vm.IsTutorialActive)
                return;
            try
            {
                // The section's corners are converted to window coordinates. If the target is not
                // a descendant of this window, this throws and the catch dims the whole window
                // instead.
                var transform = target.TransformToAncestor(this);
                var topLeft = transform.Transform(new System.Windows.Point(0, 0));
                var botRight = transform.Transform(new System.Windows.Point(target.ActualWidth, target.ActualHeight));
                // The hole is padded by 8 px on each side. For example, a target at (100,50) sized
                // 200×40 gives a rect at (92,42) sized 216×56.
                var r = new Rect(
                    topLeft.X - 8,
                    topLeft.Y - 8,
                    botRight.X - topLeft.X + 16,
                    botRight.Y - topLeft.Y + 16);

                // Four rectangles surround the hole: full-width bands above and below, and side
                // strips at the hole's height. In a window 800 wide with the rect above, the right
                // strip starts at 308 and is 492 wide.
                double w = ActualWidth, h = ActualHeight;
                DrawDimRect(0, 0, w, r.Top);
                DrawDimRect(0, r.Bottom, w, h - r.Bottom);
                DrawDimRect(0, r.Top, r.Left, r.Height);
                DrawDimRect(r.Right, r.Top, w - r.Right, r.Height);

                // The border matches the padded rect exactly and ignores hit testing, so clicks
                // pass through to the highlighted section.
                var border = new System.Windows.Controls.Border
                {
                    Width = r.Width,
                    Height = r.Height,
                    BorderBrush = new SolidColorBrush(AccentColor),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect
                    {
                        Color = AccentColor,
                        BlurRadius = 30,
                        ShadowDepth = 0,
                        Opacity = 0.95
                    }
                };
                System.Windows.Controls.Canvas.SetLeft(border, r.X);
                System.Windows.Controls.Canvas.SetTop(border, r.Y);
                TutorialOverlayCanvas.Children.Add(border);
            }
            catch
            {
                DrawFullOverlay();
            }
        }

        private void DrawDimRect(double x, double y, double w, double h)
        {
            // Zero or negative sizes occur when the hole touches or passes a window edge; such
            // rectangles are skipped.
            if (w <= 0 || h <= 0) return;
            var rect = new System.Windows.Shapes.Rectangle
            {
                Fill = DimBrush,
                Width = w,
                Height = h,
                IsHitTestVisible = false
            };
            System.Windows.Controls.Canvas.SetLeft(rect, x);
            System.Windows.Controls.Canvas.SetTop(rect, y);
            TutorialOverlayCanvas.Children.Add(rect);
        }

        private void DrawFullOverlay() => DrawDimRect(0, 0, ActualWidth, ActualHeight);

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only calls DragMove while the left button is down, which DragMove requires.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Only the panel whose tab raised the click is shown. OnConfigTabOpened runs on every
            // click of the Config tab, not just the first.
            PanelNews.Visibility = sender == TabNews ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PanelConfig.Visibility = sender == TabConfig ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PanelCursors.Visibility = sender == TabCursors ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PanelShadows.Visibility = sender == TabShadows ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PanelMaps.Visibility = sender == TabMaps ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PanelSupport.Visibility = sender == TabSupport ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (sender == TabConfig)
                Vm.OnConfigTabOpened();
        }

        private void OpenUrl_Click(object sender, RoutedEventArgs e)
        {
            // Shell execution opens the URL stored in the button's Tag with the system's default
            // handler.
            if (sender is Button btn && btn.Tag is string url)
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void ProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The fill width is in pixels, so it is recomputed whenever the track is resized.
            UpdateProgressBar(Vm.PatchPercent);
        }

        private void UpdateProgressBar(double percent)
        {
            // The width is clamped to the range 0 to trackWidth. For a 300-wide track, 45% gives
            // 135 and 120% gives 300. A track with zero width leaves the fill unchanged.
            double trackWidth = ProgressTrack.ActualWidth;
            if (trackWidth > 0)
                ProgressFill.Width = Math.Max(0, Math.Min(trackWidth * percent / 100.0, trackWidth));
        }

        private void Dx_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Whichever radio button raised Checked decides the value; any sender other than
                // RbDx9 means DX8.
                bool isDX9 = sender == RbDx9;
                vm.Dx9Enabled = isDX9;
                DX8Warning.Visibility = isDX9 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        private void OpenCursorFolder_Click(object sender, RoutedEventArgs e)
        {
            // The path is resolved from the application base directory. If the folder exists it
            // opens in Explorer; otherwise a message shows the full path.
            string cursorDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Cursor");
            if (Directory.Exists(cursorDir))
                Process.Start("explorer.exe", cursorDir);
            else
                WpfMessageBox.Show("Dir not found:\n" + cursorDir, Vm.GetStr("str_AppTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
