using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace MuLauncher;

// =====================================================================
//  UPDATER  (launcher self-update + game client files from manifest.json)
//
//  Self-update: launcher.json { "version", "sha256", "url" } names a newer
//  MuLauncher.exe; it is downloaded next to the running exe as .new, checked,
//  the running exe is renamed to .old, the new one put in its place and
//  started. The new process removes the .old/.new leftovers on start.
//
//  Client files: the last manifest applied is kept as manifest.json in the
//  game folder, so files that a new manifest no longer lists are deleted.
// =====================================================================
public class Updater
{
    const string LastManifestName = "manifest.json";

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    readonly string _gameDir;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public Updater(string gameDir)
    {
        _gameDir = gameDir;
    }

    static string LauncherPath => Assembly.GetEntryAssembly()!.Location;

    public static void CleanupSelfUpdateLeftovers()
    {
        foreach (var leftover in new[] { LauncherPath + ".old", LauncherPath + ".new" })
        {
            // The old exe may still be exiting; it is removed on a later start then.
            try { if (File.Exists(leftover)) File.Delete(leftover); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public async Task<bool> TrySelfUpdateAsync(IProgress<long> progress)
    {
        var info = JsonSerializer.Deserialize<LauncherInfo>(await _http.GetStringAsync(Config.LauncherInfoUrl), JsonOptions);
        if (info == null || !Version.TryParse(info.Version, out var offered) ||
            offered <= Assembly.GetEntryAssembly()!.GetName().Version)
            return false;

        var current = LauncherPath;
        var staged = current + ".new";
        await DownloadCheckedAsync(string.IsNullOrWhiteSpace(info.Url) ? Config.LauncherExeUrl : info.Url!, staged, info.Sha256, progress);

        var old = current + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(current, old);
        File.Move(staged, current);
        Process.Start(new ProcessStartInfo(current) { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false });
        return true;
    }

    public async Task<Manifest> FetchManifestAsync()
    {
        var json = await _http.GetStringAsync(Config.ManifestUrl);
        var manifest = JsonSerializer.Deserialize<Manifest>(json, JsonOptions)
                       ?? throw new InvalidDataException("manifest.json is empty");

        var lastPath = Path.Combine(_gameDir, LastManifestName);
        if (File.Exists(lastPath))
        {
            var last = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(lastPath), JsonOptions);
            var listed = new HashSet<string>(manifest.Files.Select(f => Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);
            foreach (var gone in last?.Files.Where(f => !listed.Contains(Normalize(f.Path))) ?? Enumerable.Empty<ManifestFile>())
            {
                var local = LocalPath(gone.Path);
                if (File.Exists(local)) File.Delete(local);
            }
        }

        File.WriteAllText(lastPath, json);
        return manifest;
    }

    public List<ManifestFile> GetOutdatedFiles(Manifest manifest)
    {
        return manifest.Files.Where(f =>
        {
            var local = LocalPath(f.Path);
            return !File.Exists(local) || new FileInfo(local).Length != f.Size ||
                   !string.Equals(Sha256Of(local), f.Sha256, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    public Task DownloadAsync(ManifestFile file, IProgress<long> progress)
    {
        return DownloadCheckedAsync(Config.FileUrl(file.Path), LocalPath(file.Path), file.Sha256, progress);
    }

    // Downloads to a .download file beside the target, reporting the bytes received, and keeps it
    // only when its SHA-256 matches.
    async Task DownloadCheckedAsync(string url, string target, string? sha256, IProgress<long> progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".download";
        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(temp);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await output.WriteAsync(buffer, 0, read);
                received += read;
                progress.Report(received);
            }
        }

        if (!string.Equals(Sha256Of(temp), sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidDataException($"{Path.GetFileName(target)} does not match its SHA-256");
        }

        if (File.Exists(target)) File.Delete(target);
        File.Move(temp, target);
    }

    // A manifest path that would leave the game folder is refused.
    string LocalPath(string relPath)
    {
        var root = Path.GetFullPath(_gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, Normalize(relPath)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? full
            : throw new InvalidDataException($"{relPath} is outside the game folder");
    }

    static string Normalize(string relPath) => relPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

    static string Sha256Of(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    record LauncherInfo(string? Version, string? Sha256, string? Url);
}
