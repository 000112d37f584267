/*
 * Gates the start of PlayMain.exe on a version check with a patch server. It reads the numeric
 * version from version.dat and sends it over TCP to the hosts listed in AutoPatch.dat and
 * AutoPatch\SocketConfig.ini, then acts on the reply: FAIL stops, UPDATE first runs an in-process
 * download-and-extract loop and, if still behind, hands off to AutoPatch.exe. A temp-folder guard
 * file, keyed by a hash of the game folder, records the version and time of each hand-off so that
 * a repeat within five minutes is caught. When nothing is handed off, a repair pass fixes files
 * whose SHA-256 differs from a server manifest, then marker files are written and the real
 * launcher starts. No message loop runs, so PatchForm and RepairForm are kept alive by
 * Application.DoEvents calls, and the repair worker reports through volatile static fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Launcher for Conquer Online. Checks the configured patch server before
// starting the real launcher, so an installed AutoPatch cannot mask a newer
// server version and cause a same-version restart loop.
internal static class PlayCheck
{
    /// <summary>
    /// File name of the launcher started at the end, looked up next to this executable; RepairWork
    /// also skips it so a running launcher is never overwritten.
    /// </summary>
    private const string RealLauncher = "PlayMain.exe";
    private const string Title = "Conquer Online";
    /// <summary>
    /// Maximum age of the guard file for a new UPDATE reply to count as the same hand-off repeating
    /// rather than a fresh one.
    /// </summary>
    private static readonly TimeSpan ChainWindow = TimeSpan.FromMinutes(5);

    [STAThread]
    private static void Main(string[] args)
    {
        // The working directory is pinned to the executable's folder so relative paths used by
        // child processes resolve there, whatever folder the shortcut started from.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        Directory.SetCurrentDirectory(dir);

        string version = ReadVersion(dir);
        // A missing or non-numeric version.dat leaves both version and reply null, which skips the
        // update and repair steps and goes straight to starting the game.
        string reply = version == null ? null : AskServer(dir, version);

        if (reply == "FAIL")
        {
            // Server temporarily unavailable. Opening on the old version would
            // require an extra patch right afterward, so make the player try
            // again in a moment instead.
            Message("السيرفر في صيانة دلوقتي.\r\nجرب تفتح اللعبة كمان شوية.",
                    MessageBoxIcon.Warning);
            return;
        }

        // Try to apply the update from this launcher first, before falling
        // back to AutoPatch.
        if (reply != null && reply.StartsWith("UPDATE"))
        {
            // SelfPatch returns the newest version it installed or null; only on success is the
            // server asked again, so reply reflects the new version.
            string patched = SelfPatch(dir, version, reply);
            if (patched != null)
            {
                version = patched;
                reply = AskServer(dir, version);
            }
        }

        // Reached with UPDATE when self-patching was not possible (no archiver, game running) or
        // stopped early, or when the server still wants more.
        if (reply != null && reply.StartsWith("UPDATE"))
        {
            string guard = GuardFile(dir);
            string tagged;
            DateTime lastTime;
            ReadGuard(guard, out tagged, out lastTime);
            // ReadGuard yields DateTime.MinValue when there is no guard file, so the difference is
            // huge and chaining stays false; e.g. guard "1820|ticks" written two minutes ago with
            // version still "1820" means AutoPatch did not move the version.
            bool chaining = (DateTime.Now - lastTime) < ChainWindow && tagged == version;

            if (chaining)
            {
                // AutoPatch was already started for this version a moment ago
                // and the update still did not apply.
                TryDelete(guard);
                // The guard is deleted before this message so the next start treats an UPDATE
                // reply as a fresh hand-off again.
                Message("التحديث مااتطبقش.\r\nاقفل اللعبة وافتح AutoPatch.exe بنفسك، ولو المشكلة فضلت كلم الإدارة.",
                        MessageBoxIcon.Error);
                // Launch the game anyway, otherwise the player is locked out.
                WritePlayTickets(dir);
                StartReal(dir, args);
                return;
            }

            string ap = Path.Combine(dir, "AutoPatch.exe");
            if (File.Exists(ap))
            {
                // The guard stores local DateTime.Now ticks after a "|", matching what ReadGuard
                // parses and how Main compares it.
                try { File.WriteAllText(guard, version + "|" + DateTime.Now.Ticks); }
                catch { }
                // Hand the update over to AutoPatch and do not wait for it.
                Process.Start(new ProcessStartInfo(ap)
                {
                    WorkingDirectory = dir,
                    UseShellExecute = true,
                });
                // Returning here means neither the repair pass nor the real launcher runs in this
                // process; if AutoPatch.exe is missing, control falls through to both instead.
                return;
            }
        }
        // The repair pass only runs when no update was handed to AutoPatch.
        if (version != null)
        {
            // RepairCheck blocks for at most about 61 seconds before the game is started.
            RepairCheck(dir, version);
        }

        WritePlayTickets(dir);
        StartReal(dir, args);
    }

    // Marker files in the temp folder for the game folder and its Env_DX8 and
    // Env_DX9 subfolders.
    private static void WritePlayTickets(string dir)
    {
        // The game folder path ends with a separator (BaseDirectory), and the two subfolder paths
        // get one appended, so all three hash in the same form.
        WritePlayTicket(dir);
        WritePlayTicket(Path.Combine(dir, "Env_DX8") + Path.DirectorySeparatorChar);
        WritePlayTicket(Path.Combine(dir, "Env_DX9") + Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Writes the current UTC file time as text into a temp file whose name carries a hash of the
    /// lower-cased folder path; any failure is ignored so launching is never blocked.
    /// </summary>
    private static void WritePlayTicket(string dir)
    {
        try
        {
            unchecked
            {
                // Same 17/31 string hash as GuardFile, wrapped in unchecked so overflow wraps;
                // e.g. "a" gives 17*31+97 = 624, formatted by "X8" as 00000270.
                int hash = 17;
                string normalized = dir.ToLowerInvariant();
                foreach (char ch in normalized) hash = hash * 31 + ch;
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "conquer_play_ok_" + hash.ToString("X8") + ".txt"),
                                  DateTime.UtcNow.ToFileTimeUtc().ToString());
            }
        }
        catch { }
    }

    // Temp file that records which version was handed to AutoPatch and when.
    private static string GuardFile(string dir)
    {
        // Hashing the lower-cased folder makes the guard per installation and independent of path
        // casing, so two game folders do not share a guard.
        unchecked
        {
            int hash = 17;
            string normalized = dir.ToLowerInvariant();
            foreach (char ch in normalized) hash = hash * 31 + ch;
            return Path.Combine(Path.GetTempPath(), "conquer_autopatch_" + hash.ToString("X8") + ".txt");
        }
    }

    /// <summary>
    /// Returns the trimmed text of version.dat only if it parses as an int, else null; the string
    /// is kept as written, so " 1820\n" returns "1820".
    /// </summary>
    private static string ReadVersion(string dir)
    {
        try
        {
            string v = File.ReadAllText(Path.Combine(dir, "version.dat")).Trim();
            int dummy;
            return int.TryParse(v, out dummy) ? v : null;
        }
        catch { return null; }
    }

    // Asks the configured server(s). Returns null only when no server could be
    // reached at all – never when a server explicitly says the client is current
    // or needs an update.
    private static string AskServer(string dir, string version)
    {
        // 1) AutoPatch.dat first.
        try
        {
            // AutoPatch.dat is read as whitespace-separated tokens: the first is the host, the
            // second must parse as the port; further tokens are ignored.
            string[] parts = File.ReadAllText(
                Path.Combine(dir, "AutoPatch.dat")).Split(
                new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int port;
            if (parts.Length >= 2 && int.TryParse(parts[1], out port))
            {
                // A null from Query means unreachable or silent, so the next source is tried; any
                // non-null text, including FAIL, is returned as is.
                string r = Query(parts[0], port, version);
                if (r != null) return r;
            }
        }
        catch { }
        // 2) Then the launcher's own socket list.
        string ini = Path.Combine(dir, @"AutoPatch\SocketConfig.ini");
        if (!File.Exists(ini)) return null;
        foreach (string raw in File.ReadAllLines(ini))
        {
            string line = raw.Trim();
            // Only lines like "ServerN=name host port" are used: after the '=', token 0 is
            // skipped, token 1 is the host and token 2 the port.
            if (!line.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string[] parts = line.Substring(eq + 1).Split(new[] { ' ', '\t' },
                                StringSplitOptions.RemoveEmptyEntries);
            int port;
            if (parts.Length < 3 || !int.TryParse(parts[2], out port)) continue;
            string r = Query(parts[1], port, version);
            if (r != null) return r;
        }
        // Null here means every configured server failed, which Main treats as "no answer" and
        // launches normally.
        return null;
    }

    // Sends the request text to host:port and returns the trimmed reply, or
    // null when the server cannot be reached within three seconds or says nothing.
    private static string Query(string host, int port, string request)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // BeginConnect plus WaitOne bounds the connect wait to 3000 ms; on timeout the
                // using block disposes the client, abandoning the pending connect.
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(3000)) return null;
                client.EndConnect(ar);
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 5000;
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.ASCII.GetBytes(request);
                stream.Write(data, 0, data.Length);
                byte[] buf = new byte[256];
                // A single Read of at most 256 bytes is taken as the whole reply; NUL padding and
                // line endings are trimmed off.
                int n = stream.Read(buf, 0, buf.Length);
                return n > 0 ? Encoding.ASCII.GetString(buf, 0, n).Trim('\0', ' ', '\r', '\n') : null;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Versions of 1800 and above select the "REPAIR ar" request; lower or unparsable versions
    /// select "REPAIR en".
    /// </summary>
    private static bool IsArabic(string version)
    {
        int ver;
        return int.TryParse(version, out ver) && ver >= 1800;
    }

    // All {host, port} pairs from both config files, AutoPatch.dat first.
    private static System.Collections.Generic.List<string[]> GetServers(string dir)
    {
        // Same parsing rules as AskServer, but every valid entry is collected as {host, port} text
        // so RepairWork can send a different request to each in order.
        var list = new System.Collections.Generic.List<string[]>();
        try
        {
            string[] parts = File.ReadAllText(Path.Combine(dir, "AutoPatch.dat")).Split(
                new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int p;
            if (parts.Length >= 2 && int.TryParse(parts[1], out p))
                list.Add(new[] { parts[0], parts[1] });
        }
        catch { }
        try
        {
            string ini = Path.Combine(dir, @"AutoPatch\SocketConfig.ini");
            if (File.Exists(ini))
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string line = raw.Trim();
                    if (!line.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string[] parts = line.Substring(eq + 1).Split(new[] { ' ', '\t' },
                                        StringSplitOptions.RemoveEmptyEntries);
                    int p;
                    // The port was already checked to parse, so int.Parse on sv[1] in RepairWork
                    // cannot throw for these entries.
                    if (parts.Length >= 3 && int.TryParse(parts[2], out p))
                        list.Add(new[] { parts[1], parts[2] });
                }
        }
        catch { }
        return list;
    }

    // Status line shown on the repair window while REPAIR runs.
    private static volatile string repairStatus = "جاري فحص الملفات...";
    /// <summary>
    /// Files handled so far and total to repair, written by the worker and read by the UI loop;
    /// volatile so the loop sees fresh values without locks.
    /// </summary>
    private static volatile int repairDone;
    private static volatile int repairTotal;
    /// <summary>
    /// Upper bound on how long Main waits with the repair window; the worker itself is not stopped
    /// when it passes.
    /// </summary>
    private static readonly TimeSpan RepairTimeLimit = TimeSpan.FromSeconds(60);

    // Runs the repair in the background. A progress window appears only when
    // it takes longer than one second, and waiting is capped at RepairTimeLimit.
    private static void RepairCheck(string dir, string version)
    {
        // A foreground thread, so if the wait below times out the process stays alive until the
        // repair finishes, even after Main has started the game.
        var t = new Thread(delegate() { RepairWork(dir, version); });
        t.IsBackground = false;
        t.Start();
        // Fast repairs, including the common case where nothing needs fixing, finish within a
        // second and never show a window.
        if (t.Join(1000)) return;

        using (var rf = new RepairForm())
        {
            rf.Show();
            DateTime stop = DateTime.Now + RepairTimeLimit;
            // Polls every 100 ms, pushing the shared status into the form and pumping messages,
            // until the worker ends or the 60-second limit passes.
            while (!t.Join(100) && DateTime.Now < stop)
            {
                rf.Show(repairStatus, repairDone, repairTotal);
                Application.DoEvents();
            }
        }
    }

    /// <summary>
    /// Finds the first server that replies with "REPAIR &lt;url&gt;", downloads the manifest at
    /// that URL, and re-downloads each listed file whose hash does not match; every failure ends
    /// quietly.
    /// </summary>
    private static void RepairWork(string dir, string version)
    {
        try
        {
            string request = IsArabic(version) ? "REPAIR ar" : "REPAIR en";
            string reply = null;
            foreach (string[] sv in GetServers(dir))
            {
                reply = Query(sv[0], int.Parse(sv[1]), request);
                // Replies not starting with REPAIR (for example FAIL) are discarded so the next
                // server is tried.
                if (reply != null && reply.StartsWith("REPAIR", StringComparison.OrdinalIgnoreCase)) break;
                reply = null;
            }
            if (reply == null) return;
            string manifestUrl = reply.Substring("REPAIR".Length).Trim();
            if (manifestUrl.Length == 0) return;

            string body = HttpGetString(manifestUrl);
            if (body == null) return;
            string baseUrl = manifestUrl.Substring(0, manifestUrl.LastIndexOf('/') + 1);

            // Collect only files whose real hash differs from the manifest.
            var work = new System.Collections.Generic.List<string[]>();
            foreach (string raw in body.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Manifest lines are "hash|field|relative path"; the middle field is not used, and
                // lines with other field counts are skipped.
                string[] f = line.Split('|');
                if (f.Length != 3) continue;
                string hex = f[0].Trim();
                string rel = f[2].Trim();
                if (hex.Length == 0 || rel.Length == 0) continue;
                string local = SafeLocal(dir, rel.Replace('/', '\\'));
                if (local == null) continue;          // never leave the folder
                string fileName = Path.GetFileName(local);
                // The two launcher executables are never repaired, since this process or its
                // launcher may be holding them.
                if (fileName.Equals("play.exe", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals(RealLauncher, StringComparison.OrdinalIgnoreCase)) continue;
                // A missing file or one that cannot be read counts as a mismatch, because
                // HashEquals returns false on any error.
                if (File.Exists(local) && HashEquals(local, hex)) continue;
                work.Add(new[] { hex, local, baseUrl + rel.TrimStart('/') });
            }
            if (work.Count == 0) return;

            // Total is published before the first item so the window switches from marquee to a
            // sized bar.
            repairTotal = work.Count;
            int n = 0;
            foreach (string[] wf in work)
            {
                repairDone = ++n;
                repairStatus = "جاري إصلاح الملفات (" + n + "/" + work.Count + ")\r\n" +
                               Path.GetFileName(wf[1]);
                string tmp = wf[1] + ".repairing";
                try { Directory.CreateDirectory(Path.GetDirectoryName(wf[1])); }
                catch { }
                if (HttpDownload(wf[2], tmp) && HashEquals(tmp, wf[0]))
                {
                    try
                    {
                        // File.Replace swaps the verified temp file over the existing one; a
                        // failure removes the temp file and leaves the old file in place.
                        if (File.Exists(wf[1])) File.Replace(tmp, wf[1], null, true);
                        else File.Move(tmp, wf[1]);
                    }
                    catch { TryDelete(tmp); }
                }
                else TryDelete(tmp);
            }
        }
        catch { }
    }

    /// <summary>
    /// Resolves rel under dir and returns the full path only if it stays inside dir, else null;
    /// e.g. dir C:\Game and rel "..\x" resolve to C:\x and are rejected.
    /// </summary>
    private static string SafeLocal(string dir, string rel)
    {
        try
        {
            // The trailing separator stops a sibling such as C:\GameX from passing the prefix test
            // against C:\Game.
            string basePath = Path.GetFullPath(dir).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(basePath, rel));
            return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the SHA-256 of the file as 64 upper-case hex digits without dashes; FileShare.Read
    /// lets other readers keep the file open meanwhile.
    /// </summary>
    private static string Sha256Hex(string path)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
    }

    private static bool HashEquals(string path, string hex)
    {
        // Comparison ignores case and trims the manifest value, and any read error counts as not
        // equal.
        try { return string.Equals(Sha256Hex(path), (hex ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Fetches a URL as UTF-8 text with a 10 s connect and 15 s read timeout, returning null on any
    /// failure.
    /// </summary>
    private static string HttpGetString(string url)
    {
        try
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Timeout = 10000; rq.ReadWriteTimeout = 15000; rq.UserAgent = "PlayCheck";
            using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
            using (StreamReader sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>
    /// Streams the response body into path in 64 KB chunks; true means the stream ended without an
    /// exception, with no length check, so callers verify the hash themselves.
    /// </summary>
    private static bool HttpDownload(string url, string path)
    {
        try
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Timeout = 10000; rq.ReadWriteTimeout = 30000; rq.UserAgent = "PlayCheck";
            using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
            using (Stream input = rs.GetResponseStream())
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    output.Write(buf, 0, n);
            }
            return true;
        }
        catch { return false; }
    }

    // Downloads, tests and applies each pending update archive in turn while
    // the server keeps answering UPDATE. Returns the newest installed version,
    // or null when nothing was applied.
    private static string SelfPatch(string dir, string version, string reply)
    {
        // Without the archiver there is no way to test or extract archives, so the whole update is
        // left to AutoPatch.
        string sevenZip = Path.Combine(dir, @"AutoPatch\7z\7z.exe");
        if (!File.Exists(sevenZip)) return null;
        // Patching is skipped while a process with this name is running, since its files would be
        // in use.
        if (Process.GetProcessesByName("Conquer").Length > 0) return null;

        string lastVersion = null;
        // Caps the loop at 50 archives so a server that keeps answering UPDATE cannot loop
        // forever.
        int guard = 0;
        PatchForm patchForm = null;
        try
        {
            while (reply != null && reply.StartsWith("UPDATE") && guard++ < 50)
            {
                // The reply is read as "UPDATE host path"; fewer than three tokens stops the loop
                // with whatever was already installed.
                string[] parts = reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) break;
                string host = parts[1];
                string rel = parts[2].TrimStart('/');
                string name = Path.GetFileName(rel);
                if (patchForm == null) { patchForm = new PatchForm(); patchForm.Show(); }
                patchForm.SetStatus("جاري تحميل التحديث " + name, 0);

                string updDir = Path.Combine(dir, @"AutoPatch\update\play");
                Directory.CreateDirectory(updDir);
                string arc = Path.Combine(updDir, name);

                bool got = false;
                foreach (string url in PatchUrls(dir, host, rel))
                {
                    // Each URL gets up to three attempts, every second one
                    // bypassing the proxy.
                    for (int attempt = 0; attempt < 3 && !got; attempt++)
                    {
                        // A download only counts when the archiver's test ("t") of the archive
                        // exits with code 0.
                        got = DownloadResume(url, arc, attempt % 2 == 1, patchForm, name)
                              && RunHidden(sevenZip, "t -y \"" + arc + "\"") == 0;
                        if (!got)
                        {
                            // A corrupt archive is deleted only after the first attempt, so the
                            // first failure keeps the partial file for a Range resume and later
                            // ones start over.
                            if (File.Exists(arc) && RunHidden(sevenZip, "t -y \"" + arc + "\"") != 0
                                && attempt > 0) TryDelete(arc);
                            System.Threading.Thread.Sleep(1500);
                        }
                    }
                    if (got) break;
                }
                if (!got) break;

                // Progress 100 bypasses the form's 100 ms throttle, so this status is always
                // shown.
                patchForm.SetStatus("جاري تثبيت التحديث " + name, 100);
                if (!ApplyArchive(dir, sevenZip, arc)) break;
                TryDelete(arc);

                string v = ReadVersion(dir);
                // An unchanged or unreadable version.dat after extraction means the archive did
                // not move the version, so looping would fetch the same archive again.
                if (v == null || v == version) break;       // nothing changed
                version = lastVersion = v;
                reply = AskServer(dir, version);
            }
        }
        catch { }
        finally
        {
            if (patchForm != null)
                patchForm.Dispose();
        }
        return lastVersion;
    }

    /// <summary>
    /// Builds the ordered list of full URLs for one archive path across every known host, without
    /// duplicates.
    /// </summary>
    private static System.Collections.Generic.List<string> PatchUrls(string dir, string host, string path)
    {
        // The server's host comes first, then the entries of Mirrors.txt,
        // then the fixed fallbacks.
        var hosts = new System.Collections.Generic.List<string> { host };
        try
        {
            string f = Path.Combine(dir, @"AutoPatch\Mirrors.txt");
            if (File.Exists(f))
                foreach (string line in File.ReadAllLines(f))
                {
                    string m = line.Trim();
                    if (m.Length > 0 && !m.StartsWith("#")) hosts.Add(m);
                }
        }
        catch { }
        // Two fixed fallback hosts are always appended after the mirrors.
        hosts.Add("updates.example");
        hosts.Add("203.0.113.10");

        var result = new System.Collections.Generic.List<string>();
        foreach (string h in hosts)
        {
            string u = h.TrimEnd('/');
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "http://" + u;
            string url = u + "/" + path;
            if (!result.Contains(url)) result.Add(url);
            // Plain HTTP is tried first; for named hosts https follows as a
            // fallback.
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !char.IsDigit(u[7]))
            {
                string alt = "https://" + u.Substring(7) + "/" + path;
                if (!result.Contains(alt)) result.Add(alt);
            }
        }
        return result;
    }

    // ---- resumable HTTP download ----------------------------------------
    // An interrupted archive keeps its partial file and the next attempt
    // continues with an HTTP Range request.
    private static bool DownloadResume(string url, string path, bool noProxy, PatchForm ui, string name)
    {
        try
        {
            // TLS 1.2 is ORed into the allowed protocols so https mirrors can be reached on
            // runtimes that do not enable it by default.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            long offset = File.Exists(path) ? new FileInfo(path).Length : 0;
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Timeout = 15000; rq.ReadWriteTimeout = 30000; rq.UserAgent = "PlayCheck";
            if (noProxy) rq.Proxy = null;
            if (offset > 0) rq.AddRange(offset);
            using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
            {
                // A server that ignores the Range header answers 200 with the full body, so offset
                // resets and the file is recreated instead of appended.
                bool resumed = rs.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) offset = 0;
                // Total counts the bytes already on disk; e.g. 4 MB on disk plus a 6 MB partial
                // response gives 10 MB, and the bar starts at 40%.
                long total = rs.ContentLength > 0 ? rs.ContentLength + offset : -1;
                using (Stream input = rs.GetResponseStream())
                using (FileStream output = new FileStream(path,
                    resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    long got = offset;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        got += n;
                        if (total > 0)
                            ui.SetStatus("جاري تحميل التحديث " + name +
                                         "  (" + (got >> 10) + " / " + (total >> 10) + " KB)",
                                         (int)(got * 100 / total));
                    }
                    // An unknown length (ContentLength not positive) is accepted, since the
                    // archive test afterwards decides whether the file is whole.
                    return total <= 0 || got >= total;
                }
            }
        }
        catch (WebException we)
        {
            // nothing left to fetch (offset already at EOF)
            HttpWebResponse wr = we.Response as HttpWebResponse;
            // 416 Range Not Satisfiable is taken as success, since the local file already has
            // every byte; the archive test then confirms it.
            return wr != null && wr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable;
        }
        catch { return false; }
    }

    // Extracts into a staging folder and copies each file into place; a locked
    // file is renamed aside. version.dat is written last.
    private static bool ApplyArchive(string dir, string sevenZip, string archive)
    {
        // The staging folder is emptied before extraction and removed in finally, so leftovers
        // from an earlier run never get copied.
        string stage = Path.Combine(dir, @"AutoPatch\update\stage");
        try
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            // "x" extracts with full paths into the staging folder; any non-zero exit code, or -1
            // from RunHidden, aborts the install.
            if (RunHidden(sevenZip, "x -y -o\"" + stage + "\" \"" + archive + "\"") != 0)
                return false;

            string basePath = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            string versionSource = null;
            foreach (string src in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
            {
                string rel = src.Substring(stage.Length).TrimStart('\\', Path.DirectorySeparatorChar);
                // Archive entries that would resolve outside the game folder are dropped.
                string dst = SafeLocal(dir, rel);
                if (dst == null) continue;
                if (rel.Equals("version.dat", StringComparison.OrdinalIgnoreCase)) { versionSource = src; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (!ReplaceFile(src, dst)) return false;
            }
            // version.dat is copied only after every other file, so a failed copy leaves the old
            // version and the next run fetches the same archive again.
            if (versionSource != null &&
                !ReplaceFile(versionSource, Path.Combine(basePath, "version.dat")))
                return false;
            return true;
        }
        catch { return false; }
        finally
        {
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            catch { }
        }
    }

    /// <summary>
    /// Copies src over dst; a dst that cannot be deleted (for example, in use) is renamed to
    /// "&lt;dst&gt;.old", replacing any older .old, so the new copy can take its name.
    /// </summary>
    private static bool ReplaceFile(string src, string dst)
    {
        try
        {
            if (File.Exists(dst))
            {
                // Clears read-only and similar attributes so the delete is not refused for that
                // reason.
                try { File.SetAttributes(dst, FileAttributes.Normal); } catch { }
                try { File.Delete(dst); }
                catch
                {
                    string old = dst + ".old";
                    TryDelete(old);
                    File.Move(dst, old);
                }
            }
            File.Copy(src, dst, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs a program with no window and returns its exit code, or -1 if it could not be started;
    /// messages are pumped every 100 ms so open forms stay responsive meanwhile.
    /// </summary>
    private static int RunHidden(string exe, string arguments)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process proc = Process.Start(psi))
            {
                while (!proc.WaitForExit(100)) Application.DoEvents();
                return proc.ExitCode;
            }
        }
        catch { return -1; }
    }

    /// <summary>
    /// Parses "version|ticks"; a missing file or any other shape leaves version null and time
    /// DateTime.MinValue.
    /// </summary>
    private static void ReadGuard(string file, out string version, out DateTime time)
    {
        version = null;
        time = DateTime.MinValue;
        try
        {
            string[] parts = File.ReadAllText(file).Split('|');
            long ticks;
            if (parts.Length == 2 && long.TryParse(parts[1], out ticks))
            {
                version = parts[0];
                time = new DateTime(ticks);
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts the real launcher from the game folder, passing every argument wrapped in quotes;
    /// e.g. args {a, b c} become "a" "b c".
    /// </summary>
    private static void StartReal(string dir, string[] args)
    {
        string real = Path.Combine(dir, RealLauncher);
        if (!File.Exists(real))
        {
            // A missing launcher only shows a message; the process then ends without starting
            // anything.
            Message("الملف PlayMain.exe مش موجود جنب play.exe.", MessageBoxIcon.Error);
            return;
        }
        ProcessStartInfo psi = new ProcessStartInfo(real);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = true;
        if (args.Length > 0) psi.Arguments = "\"" + string.Join("\" \"", args) + "\"";
        try { Process.Start(psi); }
        catch (Win32Exception) { /* cancelled */ }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch { }
    }

    /// <summary>
    /// Right-aligned, right-to-left reading options, because every message shown is in Arabic.
    /// </summary>
    private static void Message(string text, MessageBoxIcon icon)
    {
        MessageBox.Show(text, Title, MessageBoxButtons.OK, icon,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }
}

// Small progress dialog shown while this launcher downloads and installs a
// pending update.
internal sealed class PatchForm : Form
{
    private readonly Label label;
    private readonly ProgressBar bar;
    /// <summary>
    /// Time of the last repaint, used to throttle SetStatus.
    /// </summary>
    private DateTime lastPaint = DateTime.MinValue;

    public PatchForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 110);
        Text = "Conquer Online";
        RightToLeft = RightToLeft.Yes;
        label = new Label { Left = 14, Top = 14, Width = 392, Height = 44, Text = "جاري التحديث..." };
        bar = new ProgressBar { Left = 14, Top = 66, Width = 392, Height = 20, Minimum = 0, Maximum = 100 };
        Controls.Add(label);
        Controls.Add(bar);
    }

    /// <summary>
    /// Updates at most once per 100 ms unless percent is 100 or more, clamps percent to 0..100,
    /// then repaints and pumps messages because the caller is busy on the UI thread.
    /// </summary>
    public void SetStatus(string text, int percent)
    {
        if ((DateTime.Now - lastPaint).TotalMilliseconds < 100 && percent < 100) return;
        lastPaint = DateTime.Now;
        label.Text = text;
        bar.Value = Math.Max(0, Math.Min(100, percent));
        Refresh();
        Application.DoEvents();
    }
}

// Small window shown only when the file check takes longer than expected.
// The bar runs as a marquee until the number of files to repair is known.
internal sealed class RepairForm : Form
{
    private readonly Label label;
    private readonly ProgressBar bar;

    /// <summary>
    /// The bar starts with Maximum 1 and Value 0; Show switches it to a real range once a file
    /// count exists.
    /// </summary>
    public RepairForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(360, 110);
        Text = "Conquer Online";
        RightToLeft = RightToLeft.Yes;
        label = new Label { Left = 14, Top = 14, Width = 332, Height = 44, Text = "جاري فحص الملفات..." };
        bar = new ProgressBar { Left = 14, Top = 66, Width = 332, Height = 20,
                                Minimum = 0, Maximum = 1, Value = 0 };
        Controls.Add(label);
        Controls.Add(bar);
    }

    /// <summary>
    /// Assigns the label only when the text changed, and uses a block bar for done out of total
    /// when total is positive, else a marquee; e.g. 3 of 7 sets Maximum 7, Value 3.
    /// </summary>
    public void Show(string text, int done, int total)
    {
        if (label.Text != text) label.Text = text;
        if (total > 0)
        {
            bar.Style = ProgressBarStyle.Blocks;
            bar.Maximum = total;
            bar.Value = Math.Min(done, total);
        }
        else
            bar.Style = ProgressBarStyle.Marquee;
    }
}
