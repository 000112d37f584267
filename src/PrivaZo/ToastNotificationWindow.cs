/*
 * Shows short notices as small topmost windows that stack upward from the bottom-right corner of
 * the work area. The two static Show methods build the title, message, optional footer and border
 * colour from LangService texts and open a window. Each window places itself once it is loaded,
 * closes when clicked and closes itself when its timer fires.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PrivaZo.Services;

namespace PrivaZo
{
    /// <summary>
    /// A small borderless window in the bottom-right corner of the work area, above the toasts
    /// still open, that closes itself after a few seconds.
    /// </summary>
    public sealed class ToastNotificationWindow : Window
    {
        /// <summary>
        /// Each toast closes itself this long after it is created, whether or not the user looked
        /// at it.
        /// </summary>
        private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(6);
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0xD4, 0xA8, 0x32));

        private ToastNotificationWindow(string title, string message, string? footer, Brush border)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // ShowActivated false keeps keyboard focus where it was, in the game or the launcher,
            // when a toast appears.
            ShowActivated = false;
            Width = 320;
            // Only the width is fixed; the height follows the content, so a long wrapped message
            // makes a taller toast.
            SizeToContent = SizeToContent.Height;
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x12, 0x0E));
            BorderBrush = border;
            BorderThickness = new Thickness(1);

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = Accent, FontSize = 14 });
            panel.Children.Add(new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            if (!string.IsNullOrEmpty(footer))
                panel.Children.Add(new TextBlock { Text = footer, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) });
            Content = panel;

            Loaded += (s, e) =>
            {
                var area = SystemParameters.WorkArea;
                // The new toast goes above the highest loaded toast: its bottom is the smallest
                // Top among the others, or the work-area bottom when none is open. Example: with
                // one toast at Top 800, this one ends 12 pixels higher, at 788.
                var bottom = Application.Current.Windows.OfType<ToastNotificationWindow>().Where(t => t != this && t.IsLoaded).Select(t => t.Top).DefaultIfEmpty(area.Bottom).Min();
                Left = area.Right - ActualWidth - 12;
                Top = bottom - ActualHeight - 12;
            };
            MouseLeftButtonUp += (s, e) => Close();
            var timer = new DispatcherTimer { Interval = ShowFor };
            // The timer is stopped on its first tick, so it fires only once.
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
        }

        /// <summary>A patch from the current version to the next is being installed.</summary>
        public static void ShowPatchNotification(int currentVersion, int newVersion)
        {
            // The two version numbers fill {0} and {1} of the current language's text, e.g.
            // "Updating from version 41 to 42."
            new ToastNotificationWindow(
                LangService.GetStr("toast_PatchTitle"),
                string.Format(LangService.GetStr("toast_PatchMessage"), currentVersion, newVersion),
                null,
                Accent).Show();
        }

        /// <summary>An in-game event; a priority above 0 gets the accent border, and startsIn says when it begins.</summary>
        public static void ShowEventNotification(string eventName, string message, int priority, string startsIn)
        {
            // The footer appears only when startsIn is not empty, and the priority only picks the
            // border colour, not the order or how long the toast stays.
            new ToastNotificationWindow(
                eventName,
                message,
                string.IsNullOrEmpty(startsIn) ? null : string.Format(LangService.GetStr("toast_EventStartsIn"), startsIn),
                priority > 0 ? Accent : Brushes.DimGray).Show();
        }
    }
}
