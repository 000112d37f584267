/*
 * Runs the built play.exe and a second starter program as real processes inside a temporary
 * folder, then checks what they did. Each test builds a Game, which installs play.exe and a
 * recorder renamed PlayMain.exe, writes version.dat, and can start PatchServer.exe under mono with
 * AutoPatch.dat pointed at the port it prints. Tests run play.exe, answer any message window by
 * pressing Enter, wait for it to exit, and then inspect the files, the HTTP requests, the server
 * log and the recorded launches. Dispose stops the server and the HTTP host and deletes the marker
 * files play.exe leaves in the system temp folder for this game folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>play.exe (src/PlayCheck.cs) and the Habbo starter, run as built, against the stand-ins.</summary>
    public class PlayCheckTests
    {
        /// <summary>A game folder with play.exe, version.dat and the stand-in patch server and HTTP host.</summary>
        private sealed class Game : IDisposable
        {
            /// <summary>
            /// Root of everything a test creates; the game lives in its game subfolder and the
            /// published archives in server/patches beside it.
            /// </summary>
            public readonly TempDir Dir = new TempDir();
            public readonly LocalHttpServer Http = new LocalHttpServer();
            public readonly string Patches;
            /// <summary>
            /// Set only by StartServer, so Dispose must tolerate it being null.
            /// </summary>
            private Process _server;
            /// <summary>
            /// Filled by a background reader thread, so every access to it is meant to go through a
            /// lock on the builder itself.
            /// </summary>
            public readonly StringBuilder ServerLog = new StringBuilder();

            public Game(string version = "1000")
            {
                // Patches sits outside the game folder, so published archives never show up among
                // the game's own files.
                Patches = Dir.File("server/patches");
                Directory.CreateDirectory(Patches);
                Directory.CreateDirectory(Folder);
                Programs.Install("play.exe", Folder);
                // The recorder takes the name PlayMain.exe, so the launch play.exe makes ends in a
                // record that Programs.Started can read back.
                Programs.Install("StartRecorder.exe", Folder, "PlayMain.exe");
                // A null version leaves version.dat absent, which the no-version test depends on.
                if (version != null) File.WriteAllText(Path.Combine(Folder, "version.dat"), version);
            }

            public string Folder => Path.Combine(Dir.Path, "game");

            public void StartServer(string options)
            {
                // Port 0 lets the server choose a free port; --host and --path make it advertise
                // archives on the local HTTP host under patches/.
                var info = new ProcessStartInfo("mono", "\"" + Programs.Built("PatchServer.exe") + "\" --port 0 --patches \"" + Patches + "\" --host 127.0.0.1:" + Http.Port + " --path patches " + options)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                _server = Process.Start(info);
                // Blocks until the server writes its first line and keeps the text after the last
                // colon, so a line ending in ":50123" yields "50123".
                var port = _server.StandardOutput.ReadLine().Split(':').Last();
                // The rest of the output is drained so the server never stalls on a full pipe and
                // tests can search the log; IsBackground stops the thread from keeping the test
                // process alive.
                new System.Threading.Thread(() =>
                {
                    string line;
                    while ((line = _server.StandardOutput.ReadLine()) != null) lock (ServerLog) ServerLog.AppendLine(line);
                }) { IsBackground = true }.Start();
                // Written after the port is known; play.exe reads the host and port from this
                // file, separated by a space.
                File.WriteAllText(Path.Combine(Folder, "AutoPatch.dat"), "127.0.0.1 " + port);
            }

            public void AddSevenZip()
            {
                // Only tests that call this have an extractor at AutoPatch/7z/7z.exe; without it
                // an update cannot be applied in place.
                var wrapper = Path.Combine(Folder, "AutoPatch", "7z", "7z.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(wrapper));
                File.Copy(Programs.Built("7z-wrapper.sh"), wrapper, true);
                // The copied script is not executable until chmod finishes, hence the wait before
                // any test runs play.exe.
                Process.Start("chmod", "+x \"" + wrapper + "\"").WaitForExit();
            }

            /// <summary>A 7z archive holding the given files, published under patches/NAME.</summary>
            public void Publish(string name, params string[] pathsAndTexts)
            {
                var source = Dir.File("build/" + name);
                // Arguments come in pairs of relative path then content, so ("version.dat",
                // "1001") writes build/NAME/version.dat containing 1001; an odd count throws on
                // the missing content.
                for (var i = 0; i < pathsAndTexts.Length; i += 2)
                {
                    Dir.File("build/" + name + "/" + pathsAndTexts[i], pathsAndTexts[i + 1]);
                }

                var archive = Path.Combine(Patches, name);
                // Archiving "." from inside the build folder keeps the stored paths relative to
                // it, and -bd turns off the progress indicator.
                var info = new ProcessStartInfo("7z", "a -bd \"" + archive + "\" .") { WorkingDirectory = source, UseShellExecute = false, RedirectStandardOutput = true };
                // Output is read to the end before WaitForExit so a full pipe cannot hang 7z.
                using (var process = Process.Start(info)) { process.StandardOutput.ReadToEnd(); process.WaitForExit(); }
                // The same bytes are served over HTTP at the path the server advertises.
                Http.Add("patches/" + name, File.ReadAllBytes(archive));
            }

            public Process Run(string arguments = "")
            {
                return Programs.Start(Path.Combine(Folder, "play.exe"), Folder, arguments);
            }

            public string Read(string relative) => File.ReadAllText(Path.Combine(Folder, relative));

            public void Dispose()
            {
                try { _server?.Kill(); } catch { }
                Http.Dispose();
                // Only conquer_*.txt files ending in one of this folder's suffixes are removed, so
                // markers belonging to other folders stay.
                foreach (var file in Directory.GetFiles(Path.GetTempPath(), "conquer_*.txt").Where(f => TempNames(Folder).Any(f.EndsWith))) File.Delete(file);
                Dir.Dispose();
            }
        }

        /// <summary>The temp-file suffixes play.exe derives from a folder (the folder and its Env_DX8, Env_DX9).</summary>
        private static string[] TempNames(string folder)
        {
            // The trailing separator is part of the hashed text, so a folder path gives a
            // different suffix with it than without it.
            var dir = folder + Path.DirectorySeparatorChar;
            // A 17/31 polynomial hash over the lower-cased path that wraps on overflow; for the
            // text "a/" it gives 17*31+97 = 624, then 624*31+47 = 19391, giving "_00004BBF.txt".
            return new[] { dir, Path.Combine(dir, "Env_DX8") + Path.DirectorySeparatorChar, Path.Combine(dir, "Env_DX9") + Path.DirectorySeparatorChar }
                .Select(d => { unchecked { var h = 17; foreach (var c in d.ToLowerInvariant()) h = h * 31 + c; return "_" + h.ToString("X8") + ".txt"; } })
                .ToArray();
        }

        private static string Sha(string text)
        {
            // Uppercase hex without dashes, 64 characters, in the form the repair manifest lines
            // use.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        [Fact]
        public void MaintenanceShowsTheMessageAndStartsNothing()
        {
            // With the server in maintenance, play.exe must show a message, stay open until it is
            // dismissed, and launch nothing afterwards.
            using (var game = new Game())
            {
                game.StartServer("--maintenance");
                var play = game.Run();
                var message = Programs.WaitForWindow("Conquer Online", 20000, play);
                Assert.NotNull(message);
                // Shows that play.exe is waiting on the user, not merely flashing the window on
                // its way out.
                Assert.False(play.HasExited);
                Programs.PressEnter(message);
                Programs.Finish(play);
                Assert.Empty(Programs.Started(game.Folder, 1, 2000));
            }
        }

        [Fact]
        public void UpdateIsDownloadedExtractedAndTheLauncherStarted()
        {
            // The extractor is present, so the 1001 archive is applied in place, replacing
            // version.dat and adding data/a.txt.
            using (var game = new Game())
            {
                game.AddSevenZip();
                game.Publish("1001.7z", "data/a.txt", "patched", "version.dat", "1001");
                game.StartServer("");
                game.Read("version.dat");

                // The quoted "two words" must arrive at the game as one argument.
                Programs.Finish(game.Run("-fast \"two words\""));

                Assert.Equal("1001", game.Read("version.dat").Trim());
                Assert.Equal("patched", game.Read("data/a.txt"));
                // Exactly one request, the archive itself, proves nothing else was fetched over
                // HTTP.
                Assert.Equal(new[] { "/patches/1001.7z" }, game.Http.Requests.ToArray());
                Assert.Contains("1001 -> READY", game.ServerLog.ToString());
                // The staging folder used during extraction must be gone once the update is
                // applied.
                Assert.False(Directory.Exists(Path.Combine(game.Folder, "AutoPatch", "update", "stage")));
                var run = Assert.Single(Programs.Started(game.Folder));
                // A recorder record lists the executable, the working folder and then each
                // argument on its own line.
                Assert.Equal(new[] { "exe=PlayMain.exe", "cwd=" + game.Folder, "arg=-fast", "arg=two words" }, run);
            }
        }

        [Fact]
        public void UnappliedUpdateGoesToAutoPatchThenWarnsAndStartsTheGame()
        {
            // Without an extractor, play.exe hands the update to AutoPatch.exe and writes a guard
            // file whose text starts with the current version 1000 and a bar.
            using (var game = new Game())
            {
                Programs.Install("StartRecorder.exe", game.Folder, "AutoPatch.exe");
                game.Publish("1001.7z", "version.dat", "1001");
                game.StartServer("");

                Programs.Finish(game.Run());
                Assert.Equal("exe=AutoPatch.exe", Assert.Single(Programs.Started(game.Folder))[0]);
                var guard = Directory.GetFiles(Path.GetTempPath(), "conquer_autopatch" + TempNames(game.Folder)[0]);
                Assert.StartsWith("1000|", File.ReadAllText(Assert.Single(guard)));

                // On a second run the guard is found, so a warning window appears; until it is
                // dismissed only the first launch exists, and afterwards PlayMain.exe starts and
                // the guard is deleted.
                var again = game.Run();
                var message = Programs.WaitForWindow("Conquer Online", 20000, again);
                Assert.NotNull(message);
                Assert.Single(Programs.Started(game.Folder, 2, 1000));
                Programs.PressEnter(message);
                Programs.Finish(again);
                Assert.Equal("exe=PlayMain.exe", Programs.Started(game.Folder, 2)[1][0]);
                Assert.False(File.Exists(guard[0]));
            }
        }

        [Fact]
        public void RepairReplacesDamagedFilesInsideTheFolderOnly()
        {
            using (var game = new Game())
            {
                File.WriteAllText(Path.Combine(game.Folder, "good.txt"), "good");
                Directory.CreateDirectory(Path.Combine(game.Folder, "data"));
                File.WriteAllText(Path.Combine(game.Folder, "data", "bad.txt"), "damaged");
                var playBefore = File.ReadAllBytes(Path.Combine(game.Folder, "play.exe"));
                // The manifest has a comment line, then hash|size|path rows: one intact file, one
                // damaged file, one missing file, one path that leaves the folder, and two entries
                // naming the program files.
                var manifest = string.Join("\n",
                    "# hash|size|path",
                    Sha("good") + "|4|good.txt",
                    Sha("fixed") + "|5|data/bad.txt",
                    Sha("fresh") + "|5|data/new/fresh.txt",
                    Sha("evil") + "|4|../outside.txt",
                    Sha("x") + "|1|play.exe",
                    Sha("x") + "|1|PlayMain.exe");
                game.Http.Add("repair/en/manifest.txt", manifest);
                // The 4 second delay keeps play.exe busy with repair while the test waits for its
                // window to appear.
                game.Http.Add("repair/en/data/bad.txt", Encoding.UTF8.GetBytes("fixed"), delayMilliseconds: 4000);
                game.Http.Add("repair/en/data/new/fresh.txt", "fresh");
                game.Http.Add("repair/en/outside.txt", "evil");
                // {lang} in the manifest URL is filled in as en, as the recorded request paths
                // show.
                game.StartServer("--repair " + game.Http.BaseUrl + "repair/{lang}/manifest.txt");

                var play = game.Run();
                Assert.NotNull(Programs.WaitForWindow("Conquer Online", 10000, play));
                Programs.Finish(play);

                Assert.Equal("fixed", game.Read("data/bad.txt"));
                Assert.Equal("fresh", game.Read("data/new/fresh.txt"));
                // A file taken from ../outside.txt would land in the parent folder, which must
                // stay without it.
                Assert.False(File.Exists(Path.Combine(game.Dir.Path, "outside.txt")));
                Assert.Equal(playBefore, File.ReadAllBytes(Path.Combine(game.Folder, "play.exe")));
                // Only the damaged and missing files are fetched: nothing for the intact file, the
                // outside path or either program file.
                Assert.Equal(new[] { "/repair/en/manifest.txt", "/repair/en/data/bad.txt", "/repair/en/data/new/fresh.txt" }, game.Http.Requests.ToArray());
                Assert.Equal("exe=PlayMain.exe", Assert.Single(Programs.Started(game.Folder))[0]);
            }
        }

        [Fact]
        public void WithoutVersionTheLauncherStartsWithTicketsAndWithoutItTheErrorShows()
        {
            // With no version.dat, patching is skipped and the game is launched at once with the
            // given arguments.
            using (var game = new Game(version: null))
            {
                Programs.Finish(game.Run("/server \"A B\""));
                // Skip(2) drops the executable and working-folder lines, leaving only the
                // arguments.
                Assert.Equal(new[] { "arg=/server", "arg=A B" }, Assert.Single(Programs.Started(game.Folder)).Skip(2));
                // A success marker must exist for the folder and for each of its Env_DX8 and
                // Env_DX9 subfolders.
                foreach (var suffix in TempNames(game.Folder))
                {
                    Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "conquer_play_ok" + suffix)), suffix);
                }

                // With PlayMain.exe deleted the launch fails, and an error window has to appear
                // instead.
                File.Delete(Path.Combine(game.Folder, "PlayMain.exe"));
                var play = game.Run();
                var message = Programs.WaitForWindow("Conquer Online", 20000, play);
                Assert.NotNull(message);
                Programs.PressEnter(message);
                Programs.Finish(play);
            }
        }

        [Fact]
        public void NoServerAnsweringGoesStraightToTheLauncher()
        {
            using (var game = new Game())
            {
                int closedPort;
                // The probe's port is taken and the probe closed at once, so nothing listens there
                // when play.exe connects.
                using (var probe = new LocalTcpServer(_ => "")) closedPort = probe.Port;
                File.WriteAllText(Path.Combine(game.Folder, "AutoPatch.dat"), "127.0.0.1 " + closedPort);
                Programs.Finish(game.Run());
                Assert.Single(Programs.Started(game.Folder));
                // An unreachable patch server means no HTTP traffic at all, and the game is still
                // launched once.
                Assert.Empty(game.Http.Requests);
            }
        }

        [Fact]
        public void ProjectorStarterPassesTheMovieAndParameters()
        {
            using (var dir = new TempDir())
            {
                // The starter is expected to launch PJ101/SPR.exe from the parent folder with a
                // movie path and a fixed list of switches.
                var habbo = Programs.Install("Habbo.exe", dir.Path);
                Programs.Install("StartRecorder.exe", Path.Combine(dir.Path, "PJ101"), "SPR.exe");
                Programs.Finish(Programs.Start(habbo, dir.Path, ""));

                var run = Assert.Single(Programs.Started(Path.Combine(dir.Path, "PJ101")));
                Assert.Equal("cwd=" + dir.Path, run[1]);
                Assert.Equal("arg=" + Path.Combine("..", "v14", "habbo.dcr"), run[2]);
                Assert.Equal(new[] { "arg=--setExternalParam", "arg=sw2", "arg=connection.info.host=hotel.example;connection.info.port=12321" }, run.Skip(9).Take(3));
                Assert.Equal(6, run.Count(line => line == "arg=--setExternalParam"));
                // The last five arguments are the run-mode and exit-lock switches, in this order.
                Assert.Equal(new[] { "arg=--setTheRunMode", "arg=Plugin", "arg=--disableGoToNetPage", "arg=--forceTheExitLock", "arg=0" }, run.Skip(run.Length - 5));
            }
        }
    }
}
