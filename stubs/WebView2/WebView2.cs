// Stand-in for the WebView2 control (Microsoft.Web.WebView2), whose browser runtime does not run
// here. It keeps the page it is given and plays the page's side of the web-message channel over
// the console: every message the program posts to the page is written as one line on standard
// output, and every JSON line read from standard input is raised as WebMessageReceived on the UI
// thread, as if the page had posted it. Only the members MuLauncher uses are here.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private readonly object _outputLock = new object();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>The HTML of the page last navigated to.</summary>
        public string PageHtml { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void NavigateToString(string htmlContent)
        {
            PageHtml = htmlContent;
            Console.Error.WriteLine("[webview] page loaded (" + htmlContent.Length + " characters)");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_outputLock)
            {
                Console.Out.WriteLine(webMessageAsJson);
                Console.Out.Flush();
            }
        }

        internal void Raise(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                var core = CoreWebView2;
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        var json = line.Trim();
                        if (json.Length == 0 || IsDisposed) continue;
                        try { BeginInvoke(new Action(() => core.Raise(json))); }
                        catch (InvalidOperationException) { return; }
                    }
                }) { IsBackground = true }.Start();
            }

            return Task.CompletedTask;
        }
    }
}
