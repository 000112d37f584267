using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MuLauncher;

/// <summary>
/// Entry point; leftovers from a previous self-update are cleared before any window or WebView2
/// instance exists.
/// </summary>
internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Runs first so files from a launcher swap are removed before the new process starts
        // loading UI.
        Updater.CleanupSelfUpdateLeftovers();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

// =====================================================================
//  HOST WINDOW  (custom frameless window, all UI is HTML/CSS inside)
// =====================================================================
public class MainForm : Form
{
    // ----- window-drag helpers (for the frameless window) -----
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HTCAPTION after releasing capture makes Windows treat the
    /// press as a title-bar drag, which moves the frameless window.
    /// </summary>
    [DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, int wp, int lp);
    const int WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 0x2;

    // The game lives in the "files" subfolder when the client is there;
    // otherwise it sits next to the launcher.
    readonly string _rootDir = AppContext.BaseDirectory;
    /// <summary>
    /// Decided once at construction; if Main.exe is placed in "files" later, the launcher keeps
    /// using its own folder until it restarts.
    /// </summary>
    readonly string _gameDir = File.Exists(Path.Combine(AppContext.BaseDirectory, "files", Config.ClientExe))
        ? Path.Combine(AppContext.BaseDirectory, "files")
        : AppContext.BaseDirectory;
    readonly Updater _updater;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    Manifest? _manifest;

    public MainForm()
    {
        _updater = new(_gameDir);

        Text = "Bravoza MU";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 600);
        BackColor = Color.FromArgb(3, 2, 3);
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { Icon = SystemIcons.Application; }
        Controls.Add(_web);
        // Async void handler; exceptions from InitAsync outside its try block reach the UI thread
        // unobserved by any caller.
        Load += async (_, _) => await InitAsync();
    }

    async Task InitAsync()
    {
        // WebView2 needs a writable user-data folder; %LocalAppData% always works.
        try
        {
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BravozaMU", "WebView2");
            // Any failure here or in EnsureCoreWebView2Async is treated as a missing runtime,
            // including an unwritable data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception)
        {
            MessageBox.Show(this,
                "This launcher needs the Microsoft Edge WebView2 runtime, which is missing.\n\n" +
                "Install it (free) from:\n" +
                "https://developer.microsoft.com/microsoft-edge/webview2/\n" +
                "then start the launcher again.",
                "WebView2 required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Closing from Load ends the app, because this is the only form run by
            // Application.Run.
            Close();
            return;
        }

        var s = _web.CoreWebView2.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.IsZoomControlEnabled = false;
        // Also stops F5 from reloading, which would drop the string-loaded page state.
        s.AreBrowserAcceleratorKeysEnabled = false; // no F5/ctrl+p browser junk
        _web.CoreWebView2.WebMessageReceived += OnWebMessage; // HTML buttons -> C#

        // Load UI from EMBEDDED HTML (Launcher/wwwroot gets compiled into the
        // exe). Using NavigateToString instead of a folder mapping avoids the
        // blank-window trap where a wrong relative path silently fails.
        _web.CoreWebView2.NavigateToString(LoadHtml());
    }

    static string LoadHtml()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Picks the first resource ending in index.html; it throws if none is embedded, and the
        // choice is arbitrary when several match.
        var name = asm.GetManifestResourceNames().First(n => n.EndsWith("index.html"));
        using var stream = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // ---------------- messages HTML -> C# ----------------
    async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch { return; }
        // Only object messages carry an action; strings or arrays posted from the page are
        // ignored.
        if (msg.ValueKind != JsonValueKind.Object) return;

        var action = msg.TryGetProperty("action", out var a) ? a.GetString() : null;
        switch (action)
        {
            case "ready":
                // Sent before any network call so the page can show saved settings at once; the
                // version label is only a name until the manifest arrives.
                SendInit();
                // 1) self-update the launcher first. If a new exe is staged it
                //    swaps + restarts, and everything below is skipped.
                if (await TrySelfUpdateAsync()) break;
                // 2) then news, the game-client update and server status.
                _ = FetchNewsAsync();
                // News runs unawaited; the server status starts once the manifest has loaded (see
                // CheckForUpdatesAsync), so it probes the manifest's connect target and port.
                await CheckForUpdatesAsync();
                break;
            case "setSettings": SaveSettings(msg); break;
            case "minimize":    WindowState = FormWindowState.Minimized; break;
            case "close":       Close(); break;
            case "drag":
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
                break;
            case "play":
                // Settings are saved before launch so config.ini holds the chosen mode and
                // resolution when the client reads it.
                SaveSettings(msg);
                LaunchGame();
                break;
        }
    }

    void SendInit()
    {
        var res = ClientSettings.Resolutions.Select(r => new { index = r.Index, label = r.Label });
        // the full version text is filled in once the manifest loads
        Post(new
        {
            action = "init",
            windowMode = ClientSettings.GetWindowMode(_gameDir),
            resolutionIndex = ClientSettings.GetResolutionIndex(_gameDir),
            resolutions = res,
            version = "Bravoza MU",
        });
    }

    void SaveSettings(JsonElement msg)
    {
        bool window = msg.TryGetProperty("windowMode", out var wm) && wm.ValueKind == JsonValueKind.True;
        // A missing or non-integer index falls back to 2, which is 1024 x 768.
        int res = msg.TryGetProperty("resolutionIndex", out var ri) && ri.TryGetInt32(out var n) ? n : 2;
        ClientSettings.Save(_gameDir, window, res);
    }

    // Update the launcher itself if launcher.json points at a new build.
    // Returns true if an update was staged (caller bails — app restarts).
    async Task<bool> TrySelfUpdateAsync()
    {
        try
        {
            PostStatus("Checking launcher…");
            // A no-op reporter; self-update progress is not shown on the page.
            var mainProgress = new Progress<long>(_ => { });
            bool updated = await _updater.TrySelfUpdateAsync(mainProgress);
            if (updated)
            {
                // status text stays visible through the move; the new exe
                // relaunches automatically after this process exits.
                PostStatus("Updating launcher — restarting…");
                // Short pause so the posted status reaches the page before the process exits.
                await Task.Delay(500);
                Application.Exit();
                return true;
            }
        }
        catch { /* never block startup on a self-update failure */ }
        return false;
    }

    async Task CheckForUpdatesAsync()
    {
        try
        {
            PostStatus("Checking for updates…");
            _manifest = await _updater.FetchManifestAsync();
            _ = CheckServerAsync();

            Post(new
            {
                action = "init",
                version = "Bravoza MU · v" + _manifest.Version,
                windowMode = ClientSettings.GetWindowMode(_gameDir),
                resolutionIndex = ClientSettings.GetResolutionIndex(_gameDir),
                resolutions = ClientSettings.Resolutions.Select(r => new { index = r.Index, label = r.Label }),
            });

            // Manifest version is posted again together with settings, so the page can replace the
            // name-only label.
            var outdated = _updater.GetOutdatedFiles(_manifest);
            if (outdated.Count == 0)
            {
                PostProgress(100);
                PostStatus("Up to date ✓", true);
                Post(new { action = "ready" });
                return;
            }

            // Total bytes for a smooth overall percentage.
            long total = outdated.Sum(f => f.Size);
            long done = 0;
            for (int i = 0; i < outdated.Count; i++)
            {
                var f = outdated[i];
                PostStatus($"Downloading {f.Path} ({i + 1}/{outdated.Count})…");
                long fileBase = done;
                // fileBase is captured per file, so late progress callbacks from one file do not
                // pick up the next file's offset. Example: total 200, earlier files 100, 50 bytes
                // into this one gives 75%. Math.Max(1, total) prevents division by zero when every
                // size is 0.
                var progress = new Progress<long>(b => PostProgress((int)((fileBase + b) * 100 / Math.Max(1, total))));
                await _updater.DownloadAsync(f, progress);
                done += f.Size;
                PostProgress((int)(done * 100 / Math.Max(1, total)));
            }
            PostStatus("Update complete ✓", true);
            Post(new { action = "ready" });
        }
        catch (Exception ex)
        {
            PostStatus($"Update check failed — {ex.Message}");
            // Without a manifest the server status falls back to the default connect target and port.
            if (_manifest == null) _ = CheckServerAsync();
            // Buttons are shown even on failure, so the game can start with files that are partly
            // updated.
            Post(new { action = "ready" }); // show buttons so the player can still play
        }
    }

    // ---------------- server presence ----------------
    async Task CheckServerAsync()
    {
        string ip = _manifest?.ConnectIp ?? Config.DefaultConnectIp;
        int port = _manifest?.ConnectPort ?? Config.DefaultConnectPort;
        bool online = false;
        try
        {
            using var client = new TcpClient();
            var t = client.ConnectAsync(ip, port);
            // Counts as online only if the connect finishes within 4 s; a slower connect is
            // abandoned when the client is disposed.
            online = (await Task.WhenAny(t, Task.Delay(4000))) == t && client.Connected;
        }
        catch { online = false; }
        Post(new { action = "server", online });
    }

    // ---------------- news ----------------
    async Task FetchNewsAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(Config.NewsUrl);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("items", out var items) &&
                items.ValueKind == JsonValueKind.Array)
            {
                // Clone is needed because doc is disposed on leaving this block, but the element
                // is serialized later in Post.
                Post(new { action = "news", items = items.Clone() });
            }
        }
        catch { /* keep built-in placeholder news */ }
    }

    // ---------------- launch ----------------
    void LaunchGame()
    {
        string exe = Path.Combine(_gameDir, Config.ClientExe);
        if (!File.Exists(exe))
        {
            MessageBox.Show(this,
                $"{Config.ClientExe} was not found next to the launcher.\n" +
                "Place MuLauncher.exe inside your Bravoza MU client folder.",
                "Client not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // 1) Write the connect target into config.ini.
        string ip = _manifest?.ConnectIp ?? Config.DefaultConnectIp;
        int port = _manifest?.ConnectPort ?? Config.DefaultConnectPort;
        // Rewritten on every launch, so a manual edit to ServerIP or ServerPort is always
        // overwritten.
        ClientSettings.ApplyConnection(_gameDir, ip, port);

        // 2) Start the game plainly — the client reads config.ini on its own.
        //    No special command line.
        try
        {
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = _gameDir,
                UseShellExecute = false
            });
            // The launcher exits only after the process starts; on failure it stays open so the
            // player can retry.
            Application.Exit();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "The game couldn't start.\n\n" +
                "If Windows showed a \"Windows protected your PC\" message, click " +
                "\"More info\" then \"Run anyway\". You can also right-click Main.exe in " +
                "the client folder, open Properties, tick \"Unblock\", and press OK.\n\n" +
                $"Details: {ex.Message}",
                "Couldn't start the game", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------- C# -> HTML ----------------
    void Post(object o)
    {
        // Progress callbacks and continuations may run off the UI thread; WebView2 calls must be
        // made on the UI thread.
        if (InvokeRequired) { BeginInvoke(() => Post(o)); return; }
        // Null-conditional because messages can arrive before WebView2 initializes or after it
        // fails.
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(o));
    }
    void PostStatus(string text, bool ok = false) => Post(new { action = "status", text, ok });
    void PostProgress(int percent) => Post(new { action = "progress", percent });
}
