/*
 * Runs the built launcher as a child process from a copy of its output folder, pointed at a local
 * HTTP server through the MULAUNCHER_BASE_URL environment variable. The server provides
 * launcher.json, news.json, manifest.json and the client files. Each line the process writes is
 * kept as a message posted to the page, and the test plays the page by writing JSON lines to its
 * standard input, starting with the ready message. One Install can start several runs in turn, so
 * later runs see what earlier ones downloaded, deleted or saved in config.ini.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>MuLauncher.exe as built, with the page's side played over the WebView2 stand-in's console.</summary>
    public class MuLauncherTests
    {
        private sealed class Install : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            public readonly LocalHttpServer Http = new LocalHttpServer();
            public readonly string Folder;
            private readonly List<string> _files = new List<string>();

            public Install()
            {
                Folder = Path.Combine(Dir.Path, "client");
                Directory.CreateDirectory(Folder);
                // Copying everything beside the built launcher brings its dependencies along, and
                // lets tests overwrite MuLauncher.exe and config.ini without touching the build.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Programs.Built("MuLauncher.exe"))))
                {
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
                }

                // Main.exe is the recorder program, so pressing Play leaves a record of what was
                // started.
                Programs.Install("StartRecorder.exe", Folder, "Main.exe");
                // Baseline launcher entry with an empty hash and URL; one test later republishes
                // it as 1.0.1 to trigger self-replacement.
                Http.Add("launcher.json", "{\"version\":\"1.0.0\",\"sha256\":\"\",\"url\":\"\"}");
                Http.Add("news.json", "{\"items\":[{\"title\":\"Season 2\",\"date\":\"2026-12-01\"}]}");
            }

            public static string Sha(byte[] data)
            {
                // Uppercase hex with the dashes removed, used for both manifest.json and
                // launcher.json.
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }

            /// <summary>Publishes manifest.json listing these client files (path, text), each served under client/.</summary>
            public void Manifest(params string[] pathsAndTexts)
            {
                // Arguments come in pairs of path then content, so an odd count throws on the
                // missing text; no arguments publish an empty file list.
                var entries = new List<string>();
                for (var i = 0; i < pathsAndTexts.Length; i += 2)
                {
                    var bytes = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                    Http.Add("client/" + pathsAndTexts[i], bytes);
                    // The literal holds two backslashes, which is one JSON-escaped backslash, so
                    // "Data/a.bmd" is listed as Data\a.bmd while being served at
                    // client/Data/a.bmd.
                    entries.Add("{\"path\":\"" + pathsAndTexts[i].Replace("/", "\\\\") + "\",\"sha256\":\"" + Sha(bytes) + "\",\"size\":" + bytes.Length + "}");
                }

                // Version 1.2 shows up in the page's version text, and connectIp and connectPort
                // end up in config.ini when Play is pressed.
                Http.Add("manifest.json", "{\"version\":\"1.2\",\"connectIp\":\"127.0.0.1\",\"connectPort\":55901,\"files\":[" + string.Join(",", entries) + "]}");
            }

            public Run Start(string baseUrl = null)
            {
                // The trailing slash is trimmed; tests may pass another base, such as one where
                // nothing listens.
                return new Run(this, baseUrl ?? Http.BaseUrl.TrimEnd('/'));
            }

            public string Read(string path) => File.ReadAllText(Path.Combine(Folder, path));

            public void Dispose()
            {
                Http.Dispose();
                Dir.Dispose();
            }
        }

        /// <summary>One run of the launcher: what it posted to the page, and a way to post to it.</summary>
        private sealed class Run
        {
            /// <summary>
            /// The output callback fills this list from another thread, so every access takes the
            /// lock.
            /// </summary>
            private readonly List<string> _posted = new List<string>();
            public readonly Process Process;

            public Run(Install install, string baseUrl)
            {
                Process = Programs.Start(Path.Combine(install.Folder, "MuLauncher.exe"), install.Folder, "",
                    new Dictionary<string, string> { { "MULAUNCHER_BASE_URL", baseUrl } },
                    line => { lock (_posted) _posted.Add(line); });
            }

            /// <summary>
            /// Returns a copy, which callers can enumerate while output keeps arriving.
            /// </summary>
            public List<string> Posted { get { lock (_posted) return _posted.ToList(); } }

            public void Send(string json)
            {
                Process.StandardInput.WriteLine(json);
                // Flushing sends the line to the launcher at once instead of leaving it in the
                // buffer.
                Process.StandardInput.Flush();
            }

            /// <summary>Waits for a posted line containing the text, and returns everything posted so far.</summary>
            public List<string> WaitFor(string text, int milliseconds = 30000)
            {
                // Polls every 100 ms until the text appears, time runs out or the process exits,
                // so a launcher that quits fails the wait early.
                var stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (DateTime.UtcNow < stop && !Posted.Any(l => l.Contains(text)) && !Process.HasExited) Thread.Sleep(100);
                // The extra 300 ms lets messages that follow the awaited one arrive before the
                // snapshot is taken.
                Thread.Sleep(300);
                var posted = Posted;
                Assert.True(posted.Any(l => l.Contains(text)), "no " + text + " in:\n" + string.Join("\n", posted));
                return posted;
            }

            public void Stop()
            {
                if (!Process.HasExited) Process.Kill();
            }
        }

        private const string Ready = "{\"action\":\"ready\"}";

        [Fact]
        public void StartUpdatesTheClientThenFindsItCurrent()
        {
            using (var install = new Install())
            {
                // A fullscreen 1920 x 1080 config must come back in the first init message as
                // windowMode false and resolutionIndex 7.
                File.WriteAllText(Path.Combine(install.Folder, "config.ini"), "[Window]\nWindowed=0\nWidth=1920\nHeight=1080\n");
                install.Manifest("Data/a.bmd", "model data", "readme.txt", "hello");
                var run = install.Start();
                run.Send(Ready);
                run.WaitFor("Update complete");
                run.WaitFor("\"action\":\"server\"");
                var posted = run.WaitFor("\"action\":\"news\"");
                run.Stop();

                Assert.StartsWith("{\"action\":\"init\",\"windowMode\":false,\"resolutionIndex\":7,", posted[0]);
                Assert.Contains("{\"action\":\"server\",\"online\":false}", posted);
                Assert.Contains("{\"action\":\"news\",\"items\":[{\"title\":\"Season 2\",\"date\":\"2026-12-01\"}]}", posted);
                // The version label is built from the manifest's version 1.2, with the middle dot
                // sent JSON-escaped.
                Assert.Contains(posted, l => l.Contains("\"version\":\"Bravoza MU \\u00B7 v1.2\""));
                Assert.Contains("{\"action\":\"progress\",\"percent\":100}", posted);
                // The ready line must appear, followed by nothing but progress, server and news
                // messages.
                Assert.Equal(Ready, posted.Last(l => !l.Contains("progress") && !l.Contains("server") && !l.Contains("news")));
                Assert.Equal("model data", install.Read("Data/a.bmd"));
                Assert.Equal("hello", install.Read("readme.txt"));

                // 1600 x 1200 shares its width with 1600 x 900 and is read back as itself.
                File.WriteAllText(Path.Combine(install.Folder, "config.ini"), "[Window]\nWindowed=1\nWidth=1600\nHeight=1200\n");
                var again = install.Start();
                again.Send(Ready);
                var current = again.WaitFor("Up to date");
                Assert.Contains("{\"action\":\"status\",\"text\":\"Up to date \\u2713\",\"ok\":true}", current);
                Assert.StartsWith("{\"action\":\"init\",\"windowMode\":true,\"resolutionIndex\":4,", current[0]);
                again.Stop();
                // The total of 2 means each file was fetched once, by the first run; the second
                // matched the hashes on disk and downloaded nothing.
                Assert.Equal(2, install.Http.Requests.Count(r => r == "/client/readme.txt") + install.Http.Requests.Count(r => r == "/client/Data/a.bmd"));
            }
        }

        [Fact]
        public void RemovedFilesAreDeletedAndANewerLauncherIsSwappedIn()
        {
            using (var install = new Install())
            {
                install.Manifest("Data/a.bmd", "model data", "Data/old.bmd", "old");
                var first = install.Start();
                first.Send(Ready);
                first.WaitFor("Update complete");
                first.Stop();
                // The old file exists after the first run, so its removal below comes from the
                // second manifest leaving it out.
                Assert.True(File.Exists(Path.Combine(install.Folder, "Data", "old.bmd")));

                install.Manifest("Data/a.bmd", "model data");
                var second = install.Start();
                second.Send(Ready);
                second.WaitFor("Up to date");
                second.Stop();
                // A file the new manifest no longer lists is deleted, while a listed one stays.
                Assert.False(File.Exists(Path.Combine(install.Folder, "Data", "old.bmd")));
                Assert.True(File.Exists(Path.Combine(install.Folder, "Data", "a.bmd")));

                var newLauncher = File.ReadAllBytes(Programs.Built("StartRecorder.exe"));
                // With url empty, the bytes that end up in MuLauncher.exe are the ones served as
                // PLAY.exe and hashed into launcher.json.
                install.Http.Add("PLAY.exe", newLauncher);
                install.Http.Add("launcher.json", "{\"version\":\"1.0.1\",\"sha256\":\"" + Install.Sha(newLauncher) + "\",\"url\":\"\"}");
                var third = install.Start();
                third.Send(Ready);
                third.WaitFor("restarting");
                // Finish waits for the old launcher to exit after announcing the restart.
                Programs.Finish(third.Process);
                Assert.Equal(newLauncher, File.ReadAllBytes(Path.Combine(install.Folder, "MuLauncher.exe")));
                Assert.Equal("exe=MuLauncher.exe", Assert.Single(Programs.Started(install.Folder))[0]);
                // The self-update ran before, and instead of, the client update check.
                Assert.DoesNotContain(third.Posted, l => l.Contains("Checking for updates"));
            }
        }

        [Fact]
        public void SettingsAreSavedAndPlayStartsTheClient()
        {
            using (var install = new Install())
            {
                // Contains a comment, a key with spaces around "=", an extra key and a second
                // section, all of which the save must keep.
                File.WriteAllText(Path.Combine(install.Folder, "config.ini"), "; client settings\n[Window]\nWidth = 800\nColor=32\n\n[Sound]\nVolume=5\n");
                install.Manifest();
                var run = install.Start();
                run.Send(Ready);
                run.WaitFor("Up to date");
                // resolutionIndex 5 is 1024 x 768; the sleep gives the launcher time to write the
                // file.
                run.Send("{\"action\":\"setSettings\",\"windowMode\":false,\"resolutionIndex\":5}");
                Thread.Sleep(1500);
                // Width is rewritten in place without spaces, Height and Windowed are appended to
                // [Window], and the comment, Color and [Sound] are unchanged.
                Assert.Equal("; client settings\n[Window]\nWidth=1024\nColor=32\nHeight=768\nWindowed=0\n\n[Sound]\nVolume=5\n", install.Read("config.ini").Replace("\r", ""));

                // Play saves its own choice first: index 6 is 1600 x 900, windowed.
                run.Send("{\"action\":\"play\",\"windowMode\":true,\"resolutionIndex\":6}");
                Programs.Finish(run.Process);
                Assert.Contains("[Window]\nWidth=1600\nColor=32\nHeight=900\nWindowed=1\n", install.Read("config.ini").Replace("\r", ""));
                // The manifest's connect address goes into a [CONNECTION SETTINGS] section at the
                // end of the file.
                Assert.EndsWith("[CONNECTION SETTINGS]\nServerIP=127.0.0.1\nServerPort=55901\n", install.Read("config.ini").Replace("\r", ""));
                Assert.Equal(new[] { "exe=Main.exe", "cwd=" + install.Folder }, Assert.Single(Programs.Started(install.Folder)));

                File.Delete(Path.Combine(install.Folder, "Main.exe"));
                var missing = install.Start();
                missing.Send(Ready);
                missing.WaitFor("Up to date");
                missing.Send("{\"action\":\"play\",\"windowMode\":true,\"resolutionIndex\":2}");
                // With Main.exe gone, Play shows a "Client not found" window, which is awaited for
                // up to 15 s.
                Assert.NotNull(Programs.WaitForWindow("Client not found", 15000, missing.Process));
                missing.Stop();
            }
        }

        [Fact]
        public void WindowMessagesWorkAndAFailedCheckStillOffersPlay()
        {
            using (var install = new Install())
            {
                int closedPort;
                // Disposing the probe right after taking its port leaves nothing listening there,
                // so every request the launcher makes fails.
                using (var probe = new LocalTcpServer(_ => "")) closedPort = probe.Port;
                var run = install.Start("http://127.0.0.1:" + closedPort);
                run.Send(Ready);
                var posted = run.WaitFor("Update check failed");
                // After the failed check the ready line is followed only by server and news
                // messages, and the launcher keeps running.
                Assert.Equal(Ready, run.WaitFor(Ready).Last(l => !l.Contains("server") && !l.Contains("news")));

                run.Send("{\"action\":\"drag\"}");
                run.Send("{\"action\":\"minimize\"}");
                Thread.Sleep(1000);
                // Drag and minimize leave the process running; close ends it within 15 s.
                Assert.False(run.Process.HasExited);
                run.Send("{\"action\":\"close\"}");
                Programs.Finish(run.Process, 15000);
            }
        }
    }
}
