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
    /// <summary>src/Launcher.cs as built, with its embedded updater run by the real PowerShell against a local file list.</summary>
    public class LauncherTests
    {
        /// <summary>
        /// Titles are matched as patterns. The bar is escaped, and the anchors keep the message box
        /// title from matching the main window, whose title starts with the same text.
        /// </summary>
        private const string MessageTitle = "^Lorrovio-co$";
        private const string WindowTitle = "Lorrovio-co \\| Atualizador";

        private sealed class Client : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            public readonly LocalHttpServer Http = new LocalHttpServer();
            public readonly string Folder;

            public Client()
            {
                Folder = Path.Combine(Dir.Path, "client");
                Programs.Install("Launcher.exe", Folder);
                // Installed as Conquer.exe, so a game start is recorded and read back through
                // Programs.Started.
                Programs.Install("StartRecorder.exe", Folder, "Conquer.exe");
                var wrapper = Programs.Install("powershell-wrapper.sh", Path.Combine(Folder, "System32", "WindowsPowerShell", "v1.0"), "powershell.exe");
                Programs.Run("chmod", "+x \"" + wrapper + "\"");
                // On Linux the backslash path is a single file name in the client folder, and this
                // link makes that name reach the wrapper as well.
                Programs.Run("ln", "-s System32/WindowsPowerShell/v1.0/powershell.exe \"" + Path.Combine(Folder, "System32\\WindowsPowerShell\\v1.0\\powershell.exe") + "\"");
                // Every client starts with these two files listed.
                Publish("data/map.dat", "map data");
                Publish("config.ini", "client config");
            }

            private readonly List<string> _list = new List<string>();

            /// <summary>A file on the update server, listed in files.txt with the hash of listedText (its own text by default).</summary>
            public void Publish(string path, string text, string listedText = null, int delayMilliseconds = 0)
            {
                Http.Add(path, Encoding.UTF8.GetBytes(text), delayMilliseconds: delayMilliseconds);
                using (var sha = SHA256.Create())
                {
                    // Each line is the 64-hex SHA-256 of listedText, two spaces, then the path. A
                    // listedText unlike the served text makes the downloaded file fail its check.
                    _list.Add(string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(listedText ?? text)).Select(b => b.ToString("x2"))) + "  " + path);
                }

                // The list is republished whole, so it always holds every file published so far.
                Http.Add("files.txt", string.Join("\n", _list) + "\n");
            }

            public void Local(string path, string text)
            {
                Dir.File("client/" + path, text);
            }

            public string Read(string path) => File.ReadAllText(Path.Combine(Folder, path));

            public Process Start(string arguments = "", string server = null)
            {
                // LAUNCHER_UPDATE_URL points the launcher at the local server, and PWSH falls back
                // to "pwsh".
                return Programs.Start(Path.Combine(Folder, "Launcher.exe"), Folder, arguments, new Dictionary<string, string>
                {
                    { "LAUNCHER_UPDATE_URL", server ?? Http.BaseUrl },
                    { "PWSH", Environment.GetEnvironmentVariable("PWSH") ?? "pwsh" },
                });
            }

            public string Smoke(string server = null)
            {
                var result = Path.Combine(Dir.Path, "smoke.txt");
                Programs.Finish(Start("--smoke \"" + result + "\"", server), 90000);
                return File.ReadAllText(result);
            }

            /// <summary>Waits until the launcher's updater has been asked for the list the given number of times and has exited.</summary>
            public void WaitForUpdater(int lists = 1)
            {
                var stop = DateTime.UtcNow.AddSeconds(60);
                // The loop stops once the list has been asked for often enough and no process
                // command line names Atualizar.ps1. It also stops after 60 seconds, without
                // failing, and then one more second passes.
                while (DateTime.UtcNow < stop && (Http.Requests.Count(r => r == "/files.txt") < lists || Programs.Run("pgrep", "-f \"" + Folder + "/Atualizar.ps1\"").Trim().Length > 0))
                {
                    Thread.Sleep(200);
                }

                Thread.Sleep(1000);
            }

            public void Dispose()
            {
                Http.Dispose();
                Dir.Dispose();
            }
        }

        [Fact]
        public void UpdaterDownloadsMissingAndDamagedFilesThenFindsTheClientCurrent()
        {
            using (var client = new Client())
            {
                client.Local("config.ini", "damaged");
                // config.ini is damaged and data/map.dat is missing, so the first run fetches the
                // list and then both files in list order.
                Assert.Equal("PASS hidden GUI updater", client.Smoke());
                Assert.Equal("map data", client.Read("data/map.dat"));
                Assert.Equal("client config", client.Read("config.ini"));
                Assert.Equal(new[] { "/files.txt", "/data/map.dat", "/config.ini" }, client.Http.Requests.ToArray());

                Assert.Equal("PASS hidden GUI updater", client.Smoke());
                // Only the list is fetched again, giving 3 + 1 = 4 requests.
                Assert.Equal(4, client.Http.Requests.Count);
                Assert.Empty(Programs.Started(client.Folder, 1, 500));
            }
        }

        [Fact]
        public void FailedUpdateKeepsTheReasonAndTheOldFile()
        {
            using (var client = new Client())
            {
                client.Local("config.ini", "old");
                client.Publish("extra.dat", "tampered", listedText: "genuine");
                Assert.Equal("FAIL Nao foi possivel verificar extra.dat: o arquivo baixado nao confere com o SHA-256 da lista", client.Smoke());
                Assert.False(File.Exists(Path.Combine(client.Folder, "extra.dat")));
                Assert.False(File.Exists(Path.Combine(client.Folder, "extra.dat.download")));

                int closedPort;
                // The probe's port is closed once it is disposed, so the list request there fails.
                using (var probe = new LocalTcpServer(_ => "")) closedPort = probe.Port;
                Assert.StartsWith("FAIL Nao foi possivel baixar a lista de arquivos de http://127.0.0.1:" + closedPort + "/", client.Smoke("http://127.0.0.1:" + closedPort + "/"));
            }
        }

        [Fact]
        public void AfterAFailurePlayStaysOffAndUpdateRunsAgain()
        {
            using (var client = new Client())
            {
                client.Publish("extra.dat", "tampered", listedText: "genuine");
                var launcher = client.Start();
                var window = Programs.WaitForWindow(WindowTitle, 20000, launcher);
                client.WaitForUpdater();
                // 639,498 is Play. After a failed update it starts nothing and the launcher stays
                // open.
                Programs.Click(window, 639, 498);
                Assert.Empty(Programs.Started(client.Folder, 1, 1000));
                Assert.False(launcher.HasExited);

                // 99,498 runs the update again, which asks for the list a second time.
                Programs.Click(window, 99, 498);
                client.WaitForUpdater(2);
                Assert.Equal(2, client.Http.Requests.Count(r => r == "/files.txt"));
                Programs.Close(window);
                Programs.Finish(launcher);
            }
        }

        [Fact]
        public void PlayStartsTheGameFromTheLauncherFolderAndCloses()
        {
            using (var client = new Client())
            {
                var launcher = client.Start();
                var window = Programs.WaitForWindow(WindowTitle, 20000, launcher);
                client.WaitForUpdater();
                Programs.Click(window, 639, 498);
                Programs.Finish(launcher);
                Assert.Equal(new[] { "exe=Conquer.exe", "cwd=" + client.Folder }, Assert.Single(Programs.Started(client.Folder)));
            }
        }

        [Fact]
        public void ClosingWhileUpdatingIsRefused()
        {
            using (var client = new Client())
            {
                // The 15-second delay keeps the update running while the window is being closed.
                client.Publish("slow.dat", "slow", delayMilliseconds: 15000);
                var launcher = client.Start();
                var window = Programs.WaitForWindow(WindowTitle, 20000, launcher);
                var stop = DateTime.UtcNow.AddSeconds(30);
                while (!client.Http.Requests.Contains("/files.txt") && DateTime.UtcNow < stop) Thread.Sleep(200);

                Programs.Close(window);
                var refusal = Programs.WaitForWindow(MessageTitle, 10000);
                Assert.NotNull(refusal);
                Programs.PressEnter(refusal);
                Thread.Sleep(500);
                Assert.False(launcher.HasExited);

                // The launcher is still updating, so it is killed.
                launcher.Kill();
            }
        }

        [Fact]
        public void PreviewWritesThePictureOfTheFirstStateWithoutUpdating()
        {
            using (var client = new Client())
            {
                var picture = Path.Combine(client.Dir.Path, "preview.png");
                Programs.Finish(client.Start("--preview \"" + picture + "\""));
                using (var image = System.Drawing.Image.FromFile(picture))
                {
                    // Only a lower bound on the size is checked: at least 760x535.
                    Assert.True(image.Width >= 760 && image.Height >= 535);
                }

                // No request at all is made, so preview never starts the updater.
                Assert.Empty(client.Http.Requests);
            }
        }

        [Fact]
        public void AnExistingUpdaterScriptIsUsedAsItIs()
        {
            using (var client = new Client())
            {
                // The script exits non-zero, and its output line becomes the FAIL reason. The file
                // must stay exactly as written.
                const string script = "Write-Output 'Nao foi possivel usar o script do editor'\nexit 3\n";
                client.Local("Atualizar.ps1", script);
                Assert.Equal("FAIL Nao foi possivel usar o script do editor", client.Smoke());
                Assert.Equal(script, client.Read("Atualizar.ps1"));
            }
        }
    }
}
