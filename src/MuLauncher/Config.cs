namespace MuLauncher;

// =====================================================================
//  EDIT THIS when you publish your own client.
//  The launcher reads a small manifest (manifest.json) on every start:
//    - new files listed there are downloaded automatically
//    - files you remove online are deleted from the player's folder
//  To ship an update: copy your NEW client over this install, double-click
//  "Package client for launcher.bat", upload everything in the output folder
//  to bravoza.mu/updates/ — done.
// =====================================================================
public static class Config
{
    /// <summary>
    /// Every other URL here is built from this base; the MULAUNCHER_BASE_URL environment variable
    /// overrides it.
    /// </summary>
    public static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("MULAUNCHER_BASE_URL") ?? "https://bravoza.mu/updates";
    public static readonly string ManifestUrl = BaseUrl + "/manifest.json";
    public static readonly string NewsUrl     = BaseUrl + "/news.json";

    // To ship a NEW launcher: upload the matching client package (it always
    // contains the latest MuLauncher.exe) + this small launcher.json to
    // bravoza.mu/updates/. It's required when MuLauncher.exe changes.
    public static readonly string LauncherInfoUrl = BaseUrl + "/launcher.json"; // { "version", "sha256", "url" }
    /// <summary>
    /// Download location for the replacement launcher executable.
    /// </summary>
    public static readonly string LauncherExeUrl  = BaseUrl + "/PLAY.exe";

    public const string ClientExe    = "Main.exe";

    // Fallback connect target, used when no manifest has been loaded.
    public const string DefaultConnectIp = "bravoza.mu";
    /// <summary>
    /// Used together with DefaultConnectIp until the manifest supplies ConnectIp and ConnectPort.
    /// </summary>
    public const int    DefaultConnectPort = 44406;

    /// <summary>
    /// Backslashes in manifest paths become forward slashes for the URL. Example: "Data\\a.bmd"
    /// becomes ".../client/Data/a.bmd".
    /// </summary>
    public static string FileUrl(string relPath) =>
        $"{BaseUrl}/client/{relPath.Replace('\\', '/')}";
}

// One file entry in the manifest.
public record ManifestFile(string Path, string Sha256, long Size);
// Root manifest: which version, where to connect, and the file list.
public record Manifest(string Version, string ConnectIp, int ConnectPort,
                       List<ManifestFile> Files);
