using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AutoPatchLauncher;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AutoPatchLauncher's LegacyPatcher against a version.json host on 127.0.0.1. The client folder
    /// is found through the current directory, as when the launcher runs from the game folder.
    /// </summary>
    public class LegacyPatcherTests
    {
        private sealed class Client : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            public readonly LocalHttpServer Http = new LocalHttpServer();
            /// <summary>
            /// The current directory is process-wide, so it is saved here and restored in Dispose.
            /// </summary>
            private readonly string _previousDirectory = Environment.CurrentDirectory;
            public readonly List<string> Progress = new List<string>();

            public Client(bool gameFolder = true)
            {
                // Without Env_DX8 and Env_DX9 holding Conquer.exe, the folder is reported as "Game
                // folder was not found."
                if (gameFolder)
                {
                    Programs.Install("StartRecorder.exe", Path.Combine(Folder, "Env_DX8"), "Conquer.exe");
                    Programs.Install("StartRecorder.exe", Path.Combine(Folder, "Env_DX9"), "Conquer.exe");
                }

                Directory.CreateDirectory(Folder);
                // The patcher finds the client through this directory.
                Environment.CurrentDirectory = Folder;
            }

            public string Folder => Path.Combine(Dir.Path, "game");

            public LegacyPatcher Patcher(string extraConfig = "")
            {
                // Saved as "UTF-8 with BOM": the mark is encoded with the text and must not reach the first key.
                var text = "\uFEFFPatchVersionUrl=" + Http.BaseUrl + "patch/version.json\n# launcher settings\nRepairPackageUrl=" + Http.BaseUrl + "patch/repair.zip\n" + extraConfig;
                // RepairPackageUrl comes after the comment line, and Repair later downloads
                // repair.zip, so the comment must not end the keys. extraConfig lines are appended
                // after it.
                var config = LauncherConfig.Parse(ConfigProtector.Unprotect(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
                return new LegacyPatcher(config);
            }

            /// <summary>Publishes a ZIP of the given entries (name, text) under patch/NAME and returns its bytes.</summary>
            public byte[] Zip(string name, params string[] namesAndTexts)
            {
                using (var memory = new MemoryStream())
                {
                    // leaveOpen keeps memory usable once the archive is disposed. The archive is
                    // complete only after disposal, so ToArray comes after this block.
                    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    {
                        // Names and texts alternate, so an odd count runs past the end. Names are
                        // stored as given, including "../" and absolute ones.
                        for (var i = 0; i < namesAndTexts.Length; i += 2)
                        {
                            using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open())) writer.Write(namesAndTexts[i + 1]);
                        }
                    }

                    var bytes = memory.ToArray();
                    Http.Add("patch/" + name, bytes);
                    return bytes;
                }
            }

            public static string Entry(int version, string package, byte[] bytes)
            {
                using (var sha = SHA256.Create())
                {
                    // For example {"version":2,"package":"2.zip","sha256":"<64 hex>","size":N},
                    // where N is the byte count.
                    return "{\"version\":" + version + ",\"package\":\"" + package + "\",\"sha256\":\"" + string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))) + "\",\"size\":" + bytes.Length + "}";
                }
            }

            public void VersionJson(string json) => Http.Add("patch/version.json", json, contentType: "application/json");

            public void Marker(int version) => File.WriteAllText(Path.Combine(Folder, "patch.version"), version.ToString());

            public string Read(string relative) => File.ReadAllText(Path.Combine(Folder, relative));

            /// <summary>
            /// Only the messages are kept; the percent is dropped.
            /// </summary>
            public void Update(LegacyPatcher patcher) => patcher.Update((message, percent) => Progress.Add(message));

            public void Dispose()
            {
                // The directory is restored before the folder is deleted, so later tests do not
                // run from a deleted directory.
                Environment.CurrentDirectory = _previousDirectory;
                Http.Dispose();
                Dir.Dispose();
            }
        }

        [Fact]
        public void UpdateAppliesEachMissingPatchInOrderOrASinglePackage()
        {
            using (var client = new Client())
            {
                var first = client.Zip("1.zip", "data/a.txt", "one");
                var second = client.Zip("2.zip", "data/a.txt", "two", "data/b.txt", "bee");
                var third = client.Zip("3.zip", "ini/c.ini", "sea");
                // The patches are listed out of order (2, 1, 3) with marker 1. Patch 1 is skipped,
                // and 2 then 3 are fetched in version order.
                client.VersionJson("{\"version\":3,\"patches\":[" + Client.Entry(2, "2.zip", second) + "," + Client.Entry(1, "1.zip", first) + "," + Client.Entry(3, "3.zip", third) + "]}");
                client.Marker(1);

                client.Update(client.Patcher());
                Assert.Equal("two", client.Read("data/a.txt"));
                Assert.Equal("bee", client.Read("data/b.txt"));
                Assert.Equal("sea", client.Read("ini/c.ini"));
                Assert.Equal("3", client.Read("patch.version"));
                Assert.Equal(new[] { "/patch/version.json", "/patch/2.zip", "/patch/3.zip" }, client.Http.Requests.ToArray());
                Assert.Equal("Version 3 is ready.", client.Progress.Last());

                // A second run finds version 3 and fetches only version.json.
                client.Update(client.Patcher());
                Assert.Equal("Already up to date: 3.", client.Progress.Last());
                Assert.Equal(4, client.Http.Requests.Count);

                var full = client.Zip("full.zip", "data/a.txt", "full");
                // A single package with no patch list, size or hash is applied in one step.
                client.VersionJson("{\"version\":4,\"package\":\"full.zip\"}");
                client.Update(client.Patcher());
                Assert.Equal("full", client.Read("data/a.txt"));
                Assert.Equal("4", client.Read("patch.version"));

                // The patch list may come before the top-level version.
                var five = client.Zip("5.zip", "data/a.txt", "five");
                var six = client.Zip("6.zip", "data/b.txt", "six");
                client.VersionJson("{\"patches\":[" + Client.Entry(5, "5.zip", five) + "," + Client.Entry(6, "6.zip", six) + "],\"version\":6}");
                client.Update(client.Patcher());
                Assert.Equal("five", client.Read("data/a.txt"));
                Assert.Equal("six", client.Read("data/b.txt"));
                Assert.Equal("6", client.Read("patch.version"));
            }
        }

        [Fact]
        public void UpdateRefusesStaleListsGapsWebPagesAndBadPackages()
        {
            using (var client = new Client())
            {
                var two = client.Zip("2.zip", "a.txt", "two");
                var three = client.Zip("3.zip", "a.txt", "three");
                client.VersionJson("{\"version\":3,\"patches\":[" + Client.Entry(3, "3.zip", three) + "]}");
                // A marker of 5 against version 3 is refused.
                client.Marker(5);
                Assert.StartsWith("The local patch marker (5) is newer than version.json (3).", Assert.Throws<InvalidDataException>(() => client.Update(client.Patcher())).Message);

                client.Marker(1);
                // With marker 1, patch 2 is due but the list begins at 3.
                Assert.StartsWith("Patch list is incomplete: expected patch 2 but version.json lists 3.", Assert.Throws<InvalidDataException>(() => client.Update(client.Patcher())).Message);

                // Entry 3 carries the hash of 2.zip with the size of 3.zip, so the size agrees and
                // only the hash fails. Patch 2 is applied first, which leaves the marker at 2.
                client.VersionJson("{\"version\":3,\"patches\":[" + Client.Entry(2, "2.zip", two) + "," + Client.Entry(3, "3.zip", two).Replace("\"size\":" + two.Length, "\"size\":" + three.Length) + "]}");
                Assert.StartsWith("Patch SHA-256", Assert.ThrowsAny<Exception>(() => client.Update(client.Patcher())).Message);
                Assert.Equal("2", client.Read("patch.version"));

                // An HTML page is served in place of version.json.
                client.Http.Add("patch/version.json", "<!DOCTYPE html><html><body>Not here</body></html>", contentType: "text/html");
                Assert.StartsWith("version.json URL returned a web page instead of patch data", Assert.Throws<InvalidDataException>(() => client.Update(client.Patcher())).Message);

                client.Http.Add("patch/3.zip", "<html><body>moved</body></html>", contentType: "text/html");
                // Even with no hash or size listed, the HTML body must be refused as a package.
                // ToString covers the whole exception chain, so the message may be wrapped.
                client.VersionJson("{\"version\":3,\"patches\":[{\"version\":3,\"package\":\"3.zip\"}]}");
                var error = Assert.ThrowsAny<Exception>(() => client.Update(client.Patcher()));
                Assert.Contains("Patch package is a web page, not a ZIP file", error.ToString());
                // The failed patch leaves both the marker and the files from patch 2 in place.
                Assert.Equal("2", client.Read("patch.version"));
                Assert.Equal("two", client.Read("a.txt"));
            }
        }

        [Fact]
        public void RepairReappliesEveryPatchThenTheRepairPackage()
        {
            using (var client = new Client())
            {
                var one = client.Zip("1.zip", "a.txt", "one", "b.txt", "bee");
                var two = client.Zip("2.zip", "a.txt", "two");
                client.Zip("repair.zip", "loader.dll", "loader");
                client.VersionJson("{\"version\":2,\"patches\":[" + Client.Entry(1, "1.zip", one) + "," + Client.Entry(2, "2.zip", two) + "]}");
                // The marker is already current and b.txt is damaged. Repair still fetches every
                // patch from 1 up, then repair.zip from RepairPackageUrl.
                client.Marker(2);
                File.WriteAllText(Path.Combine(client.Folder, "b.txt"), "damaged");

                client.Patcher().Repair((message, percent) => client.Progress.Add(message));
                Assert.Equal("two", client.Read("a.txt"));
                Assert.Equal("bee", client.Read("b.txt"));
                Assert.Equal("loader", client.Read("loader.dll"));
                Assert.Equal("2", client.Read("patch.version"));
                Assert.Equal(new[] { "/patch/version.json", "/patch/1.zip", "/patch/2.zip", "/patch/repair.zip" }, client.Http.Requests.ToArray());
                Assert.Equal("Repair complete.", client.Progress.Last());
            }
        }

        [Fact]
        public void NewsAndServerPing()
        {
            using (var client = new Client())
            using (var game = new LocalTcpServer(_ => ""))
            {
                // The default news file lies beside version.json, and its BOM and trailing newline
                // are trimmed. NewsUrl replaces that address.
                client.Http.Add("patch/news.txt", "\uFEFFDouble XP this weekend\n");
                client.Http.Add("news/today.txt", "Maintenance at noon");
                Assert.Equal("Double XP this weekend", client.Patcher().LoadNews());
                Assert.Equal("Maintenance at noon", client.Patcher("NewsUrl=" + client.Http.BaseUrl + "news/today.txt").LoadNews());

                // A listening port gives a ping of 0 or more, and a closed one gives -1 and
                // offline.
                Assert.True(client.Patcher("ServerHost=127.0.0.1\nServerPort=" + game.Port).GetServerPingMs() >= 0);
                int closedPort;
                using (var probe = new LocalTcpServer(_ => "")) closedPort = probe.Port;
                var offline = client.Patcher("ServerHost=127.0.0.1\nServerPort=" + closedPort);
                Assert.Equal(-1, offline.GetServerPingMs());
                Assert.False(offline.IsServerOnline());
            }
        }

        [Fact]
        public void GameSettingsAreWrittenAndReadBack()
        {
            using (var client = new Client())
            {
                var patcher = client.Patcher();
                // With no GameSetup.Ini yet, the setup reads as null and the effects preset is
                // Medium.
                Assert.Null(patcher.ReadGameSetup());
                Assert.Equal("Medium", patcher.ReadEffectsPreset());

                patcher.WriteGameSetup(1280, 1024, false);
                var setup = patcher.ReadGameSetup();
                Assert.Equal(new object[] { 1280, 1024, false }, new object[] { setup.Width, setup.Height, setup.FullScreen });

                patcher.WriteEffectsPreset("High");
                // High sets VisualSense=2 in PlaySetUP.ini and GameModeRecord=2 in GameSetup.Ini,
                // and the resolution written earlier stays. The names' casing matters on a
                // case-sensitive file system.
                Assert.Contains("VisualSense=2", client.Read("ini/PlaySetUP.ini"));
                Assert.Contains("GameModeRecord=2", client.Read("ini/GameSetup.Ini"));
                Assert.Contains("ScrWidth=1280", client.Read("ini/GameSetup.Ini"));
                Assert.Equal("High", patcher.ReadEffectsPreset());

                Directory.CreateDirectory(Path.Combine(client.Folder, "data", "pic", "Shadow"));
                File.WriteAllText(Path.Combine(client.Folder, "data", "pic", "Shadow", "simpleShadow.dds"), "dds");
                // Disabling renames the shadow file with a ".disabled" suffix.
                patcher.SetShadowEnabled(false);
                Assert.False(patcher.IsShadowEnabled());
                Assert.True(File.Exists(Path.Combine(client.Folder, "data", "pic", "Shadow", "simpleShadow.dds.disabled")));
                patcher.SetShadowEnabled(true);
                Assert.True(patcher.IsShadowEnabled());

                patcher.SaveUserSettings(new LauncherUserSettings { Language = "ar", DirectX = "DX9", Effects = "Low", Width = 800, Height = 600, FullScreen = false, Shadow = false });
                var user = patcher.LoadUserSettings();
                Assert.Equal(new object[] { "ar", "DX9", "Low", 800, 600, false, false }, new object[] { user.Language, user.DirectX, user.Effects, user.Width, user.Height, user.FullScreen, user.Shadow });
            }
        }

        [Fact]
        public void ToolsCheckFilesClearCacheAndFindTheClientFolder()
        {
            using (var client = new Client())
            {
                var patcher = client.Patcher();
                // Missing files are listed with backslash paths, separated by commas. Below, the
                // disabled shadow name counts as present.
                Assert.Equal("ini\\GameSetup.Ini, data\\pic\\Shadow\\simpleShadow.dds", patcher.CheckClientFiles());
                patcher.WriteGameSetup(1024, 768, true);
                Directory.CreateDirectory(Path.Combine(client.Folder, "data", "pic", "Shadow"));
                File.WriteAllText(Path.Combine(client.Folder, "data", "pic", "Shadow", "simpleShadow.dds.disabled"), "dds");
                Assert.Equal("OK", patcher.CheckClientFiles());

                // The Log, debug and debug2 folders (nested ones included) plus the .download and
                // .tmp files make five entries, and a second pass finds nothing.
                foreach (var junk in new[] { "Log/a.log", "debug/b.txt", "debug2/c/d.txt", "x.download", "y.tmp" }) client.Dir.File("game/" + junk, "junk");
                Assert.Equal(5, patcher.ClearCache());
                Assert.Equal(0, patcher.ClearCache());
            }

            using (var client = new Client(gameFolder: false))
            {
                // Neither Env folder exists here, so no game folder is found.
                var ex = Assert.Throws<DirectoryNotFoundException>(() => client.Patcher().CheckClientFiles());
                Assert.StartsWith("Game folder was not found.", ex.Message);

                using (var game = new Client())
                {
                    Environment.CurrentDirectory = client.Folder;
                    // launcher-client.path beside the test assembly names the game folder when the
                    // current directory is not one. Every test using this output folder shares it,
                    // so it is deleted in finally.
                    var marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-client.path");
                    File.WriteAllText(marker, game.Folder);
                    try
                    {
                        Assert.Equal("ini\\GameSetup.Ini, data\\pic\\Shadow\\simpleShadow.dds", client.Patcher().CheckClientFiles());
                    }
                    finally
                    {
                        File.Delete(marker);
                    }
                }
            }
        }

        [Fact]
        public void PlayStartsTheChosenExecutableFromItsFolder()
        {
            using (var client = new Client())
            {
                // The path is relative to the client folder and the argument is passed through;
                // the process starts in Env_DX9.
                using (var process = client.Patcher().Play("Env_DX9\\Conquer.exe", "blacknull"))
                {
                    process.WaitForExit(15000);
                }

                var dx9 = Path.Combine(client.Folder, "Env_DX9");
                Assert.Equal(new[] { "exe=Conquer.exe", "cwd=" + dx9, "arg=blacknull" }, Assert.Single(Programs.Started(dx9)));
                // Env_DX8 holds the same program, but no start is recorded there.
                Assert.Empty(Programs.Started(Path.Combine(client.Folder, "Env_DX8"), 1, 200));
            }
        }

        [Fact]
        public void ExtractionRefusesUnsafeEntries()
        {
            // The cases are parent traversal, an absolute path, the reserved device name "con",
            // and two names that differ only in case.
            var unsafeEntries = new[]
            {
                new[] { "../outside.txt", "x" },
                new[] { "/etc/absolute.txt", "x" },
                new[] { "data/con.txt", "x" },
                new[] { "a.txt", "x", "A.TXT", "y" },
            };
            foreach (var entries in unsafeEntries)
            {
                // A fresh client for each case means each check starts from an empty folder.
                using (var client = new Client())
                {
                    client.Zip("1.zip", entries);
                    client.VersionJson("{\"version\":1,\"package\":\"1.zip\"}");
                    var error = Assert.ThrowsAny<Exception>(() => client.Update(client.Patcher()));
                    Assert.Contains("Unsafe", error.Message);
                    Assert.False(File.Exists(Path.Combine(client.Dir.Path, "outside.txt")));
                    Assert.False(File.Exists(Path.Combine(client.Folder, "a.txt")));
                    // A refused package writes none of its entries and no marker.
                    Assert.False(File.Exists(Path.Combine(client.Folder, "patch.version")));
                }
            }

            // A link above the game folder is not inside it: the folder is reached through "link"
            // (a link to the temporary folder) and patched; a link inside the folder is refused.
            using (var client = new Client())
            {
                // "link" points to "." inside the temporary folder, so link/game is the game
                // folder.
                System.Diagnostics.Process.Start("ln", "-s . \"" + Path.Combine(client.Dir.Path, "link") + "\"").WaitForExit();
                Environment.CurrentDirectory = client.Dir.Path;
                var marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-client.path");
                File.WriteAllText(marker, Path.Combine(client.Dir.Path, "link", "game"));
                try
                {
                    client.Zip("1.zip", "data/a.txt", "one");
                    client.VersionJson("{\"version\":1,\"package\":\"1.zip\"}");
                    client.Update(client.Patcher());
                    Assert.Equal("one", client.Read("data/a.txt"));

                    // ini becomes a link to the temporary folder, so ini/b.ini would land there as
                    // b.ini.
                    System.Diagnostics.Process.Start("ln", "-s \"" + client.Dir.Path + "\" \"" + Path.Combine(client.Folder, "ini") + "\"").WaitForExit();
                    client.Zip("2.zip", "ini/b.ini", "bee");
                    client.VersionJson("{\"version\":2,\"package\":\"2.zip\"}");
                    Assert.Contains("symbolic link", Assert.ThrowsAny<Exception>(() => client.Update(client.Patcher())).ToString());
                    Assert.False(File.Exists(Path.Combine(client.Dir.Path, "b.ini")));
                }
                finally
                {
                    File.Delete(marker);
                }
            }
        }
    }
}
