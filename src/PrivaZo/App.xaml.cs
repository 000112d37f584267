using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace PrivaZo
{
    public partial class App : Application
    {
        private static Mutex _instanceMutex;
        private static bool _ownsInstanceMutex;
        private const string MutexName = "JalviLioPlay_SingleInstance";

        // Named event used to signal the running instance to show itself
        internal const string ShowEventName = "JalviLioPlay_ShowWindow";

        // Win32 for bringing an existing window to front (fallback)
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Registering in the static constructor hooks the resolver before any instance code,
        /// including OnStartup, can trigger the load.
        /// </summary>
        static App()
        {
            // Fixes: Could not load file or assembly 'System.Runtime.CompilerServices.Unsafe, Version=6.0.0.0'
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name);
                // Every other failed load is left to the normal binding failure.
                if (!string.Equals(name.Name, "System.Runtime.CompilerServices.Unsafe", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Any requested version is answered with the copy beside the app's assembly, so
                // the file's version must be one callers can bind to.
                var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(App).Assembly.Location),
                    "System.Runtime.CompilerServices.Unsafe.dll");
                return System.IO.File.Exists(path) ? Assembly.LoadFile(path) : null;
            }
            catch
            {
                // A throwing resolve handler would replace the load failure, so every error
                // becomes null.
                return null;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // With initiallyOwned true, this thread owns the mutex only when createdNew is true.
            _instanceMutex = new Mutex(true, MutexName, out var createdNew);
            _ownsInstanceMutex = createdNew;

            if (!createdNew)
            {
                // Another instance is already running — signal it to show, then exit quickly
                NotifyExistingInstance();
                DisposeInstanceMutex(); // release before shutdown so the class doesn't hold it
                Shutdown(0);
                return;
            }

            // The early return skips base.OnStartup, so the Startup event and App_Startup never
            // run in a second instance.
            base.OnStartup(e);

            System.AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                // In .NET Framework the process still terminates after this handler returns; the
                // box is only a last report.
                string msg = "A fatal background error occurred.\n\n" + (ex?.Message ?? "Unknown error");
                if (ex?.InnerException != null) msg += "\n\nInner: " + ex.InnerException.Message;
                MessageBox.Show(msg, "JalviLio — Stability Guard",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                args.SetObserved();
                // Flatten unwraps nested AggregateExceptions; the aggregate itself is used when it
                // has no inner exception.
                var ex = args.Exception.Flatten().InnerException ?? args.Exception;
                string msg = "An unobserved task error occurred (Handled):\n\n" + ex.Message;
                // Raised on the finalizer thread, so the box is shown from the UI thread.
                Current?.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(msg, "JalviLio — Stability Guard",
                    MessageBoxButton.OK, MessageBoxImage.Warning)));
            };
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            Services.LangService.Initialize();
            var window = new MainWindow();
            window.DataContext = new ViewModels.MainViewModel();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DisposeInstanceMutex();
            base.OnExit(e);
        }

        /// <summary>
        /// Signals the already-running instance to bring its window to front.
        /// First tries the named event (works regardless of window state),
        /// then falls back to Win32 FindWindow / ShowWindow.
        /// </summary>
        private static void NotifyExistingInstance()
        {
            // Method 1: named event — the running instance can be minimized/hidden
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // Up to 10 tries with 9 sleeps of 50 ms, about 450 ms, waiting for the running
                    // instance to create the event.
                    using (var eventHandle = EventWaitHandle.OpenExisting(ShowEventName))
                    {
                        eventHandle.Set();
                        break;
                    }
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                    // Event not yet created by running instance — retry
                    if (attempt < 9) Thread.Sleep(50);
                }
                catch
                {
                    // Any other error, such as denied access, makes retrying pointless.
                    break;
                }
            }

            // Method 2: Win32 fallback — bring existing window to foreground
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // This runs after the event loop whether or not Set succeeded, and matches
                    // only a top-level window titled exactly "JalviLio".
                    var hwnd = FindWindow(null, "JalviLio");
                    if (hwnd != IntPtr.Zero)
                    {
                        // Restoring first is needed because SW_SHOW alone leaves a minimized
                        // window minimized.
                        ShowWindow(hwnd, SW_RESTORE); // Restore from minimized
                        ShowWindow(hwnd, SW_SHOW);
                        SetForegroundWindow(hwnd);
                        break;
                    }
                }
                catch
                {
                    break;
                }

                if (attempt < 9) Thread.Sleep(50);
            }
        }

        private static void DisposeInstanceMutex()
        {
            var mutex = _instanceMutex;
            // Clearing the field first makes a second call a no-op, as when Shutdown in OnStartup
            // is followed by OnExit.
            _instanceMutex = null;
            if (mutex == null)
                return;

            try
            {
                if (_ownsInstanceMutex)
                    mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // The calling thread does not own the mutex; nothing to recover.
            }
            catch (ObjectDisposedException)
            {
                // The handle was already disposed.
            }
            finally
            {
                _ownsInstanceMutex = false;
                mutex.Dispose();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Error inesperado:\n\n" + e.Exception.Message,
                "JalviLio PLAY",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking it handled keeps the app running after the message.
            e.Handled = true;
        }
    }
}
