/*
 * Runs MainViewModel end to end inside one temporary game folder, with a local TCP control server
 * answering version queries and a local HTTP server serving patches and manifests. Each test sets
 * what the servers return, then calls Start, which builds the view model and starts its background
 * work. The outcome is checked through the recorded property changes, the PatchCheck and News
 * tasks, and the version file, log and state ini read back from disk. Several tests call Start
 * again on the same config to show that choices, first-start steps and the tutorial carry over to
 * a new instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using OpenAutoPatchCompat.Core;
using Play;
using PrivaZo.Services;
using PrivaZo.ViewModels;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>PrivaZo's MainViewModel under Mono (no WPF), against a patch server and HTTP host on 127.0.0.1.</summary>
    public class MainViewModelTests
    {
        private sealed class Game : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            public readonly LocalHttpServer Http = new LocalHttpServer();
            public readonly LocalTcpServer Control;
            public readonly LauncherConfig Config;
            public readonly List<string> Changes = new List<string>();

            public Game(int newest = 1001)
            {
                Control = new LocalTcpServer(request => int.Parse(request) < newest ? "UPDATE 127.0.0.1:" + Http.Port + " patches/" + (int.Parse(request) + 1) + ".exe" : "READY");
                // Loaded from the temporary folder, so the version file, log directory and patch
                // temp directory derived from it all lie inside Dir.
                Config = LauncherConfig.Load(Dir.Path);
                Config.PatchControlHost = "127.0.0.1";
                Config.PatchControlPort = Control.Port;
                File.WriteAllText(Config.VersionFilePath, "1000");
            }

            public MainViewModel Start()
            {
                // Without a UI context the view model raises its change events on the thread that
                // sets the value, in order (the test's own context would post them to the pool).
                var context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                var vm = new MainViewModel(Config);
                SynchronizationContext.SetSynchronizationContext(context);
                // Stores each change as "Name=value", reading the current value by reflection. The
                // lock is needed because changes arrive on background threads. Being attached
                // after construction, the handler misses changes raised inside the constructor.
                vm.PropertyChanged += (s, e) => { lock (Changes) Changes.Add(e.PropertyName + "=" + s.GetType().GetProperty(e.PropertyName).GetValue(s)); };
                // As the window does once it listens (RunFirstStartExperienceAsync from OnLoaded).
                vm.StartBackgroundServices();
                return vm;
            }

            /// <summary>
            /// Empty until the first log line is written, so Contains and DoesNotContain checks
            /// never hit a missing file.
            /// </summary>
            public string Log => File.Exists(Path.Combine(Config.LauncherLogDirectory, "launcher.log")) ? File.ReadAllText(Path.Combine(Config.LauncherLogDirectory, "launcher.log")) : "";

            public string State => File.ReadAllText(Path.Combine(Config.AutoPatchTempDirectory, "launcher_state.ini"));

            public void Dispose()
            {
                Control.Dispose();
                Http.Dispose();
                Dir.Dispose();
            }
        }

        [Fact]
        public void PatchIsDownloadedRunAndFollowedUntilTheServerIsReady()
        {
            using (var game = new Game())
            {
                // The served patch is the recorder program, so running it leaves a record of the
                // file started and its working directory.
                game.Http.Add("patches/1001.exe", File.ReadAllBytes(Programs.Built("StartRecorder.exe")));
                var vm = game.Start();

                var run = Assert.Single(Programs.Started(game.Config.AutoPatchTempDirectory, 1, 20000));
                Assert.Equal(new[] { "exe=1001.exe", "cwd=" + game.Dir.Path }, run);
                // The version file still says 1000, so after the patch returns the view model
                // queries again, gets the same UPDATE and is still patching.
                Thread.Sleep(500);
                Assert.True(vm.IsPatching);
                // The next query now gets READY, which ends the loop.
                File.WriteAllText(game.Config.VersionFilePath, "1001");

                Assert.True(vm.PatchCheck.Wait(20000));
                Assert.False(vm.IsPatching);
                Assert.Contains("HasNewPatch=True", game.Changes);
                Assert.False(vm.HasNewPatch);
                Assert.Equal(100, vm.PatchPercent);
                Assert.Contains("IsPatching=True", game.Changes);
                // The last IsPatching change must be False, so the flag does not come back on
                // after completion.
                Assert.Equal("IsPatching=False", game.Changes.Last(c => c.StartsWith("IsPatching")));
                Assert.Contains("Patch server answered: READY", game.Log);
            }
        }

        [Fact]
        public void APackageThatFailsItsManifestIsNeverRun()
        {
            using (var game = new Game())
            {
                // In required mode the view model fetches "<patch name>.ini" beside the patch and
                // must verify the download before running it.
                game.Config.PatchManifestMode = "required";
                game.Config.PatchManifestExtension = ".ini";
                game.Http.Add("patches/1001.exe", File.ReadAllBytes(Programs.Built("StartRecorder.exe")));
                // The manifest names the right file but gives a SHA-256 that the served bytes do
                // not match.
                game.Http.Add("patches/1001.exe.ini", "[package]\nfile_name=1001.exe\nsha256=" + new string('0', 64) + "\n");
                Assert.True(game.Start().PatchCheck.Wait(20000));
                Assert.Contains("Patch SHA-256 checksum mismatch.", game.Log);

                // A 404 now replaces the manifest, so a second instance on the same config finds
                // none published.
                game.Http.Add("patches/1001.exe.ini", "missing", 404);
                Assert.True(game.Start().PatchCheck.Wait(20000));
                Assert.Contains("No package manifest was published for 1001.exe.", game.Log);
                // Neither attempt left a start record, so a failed or missing manifest blocks the
                // run.
                Assert.Empty(Programs.Started(game.Config.AutoPatchTempDirectory, 1, 500));
            }
        }

        [Fact]
        public void StoppingTheBackgroundServicesEndsAPatchDownload()
        {
            using (var game = new Game())
            {
                // Holding back a 10-byte body for 30 s keeps the download in flight until it is
                // cancelled.
                game.Http.Add("patches/1001.exe", new byte[10], delayMilliseconds: 30000);
                var vm = game.Start();
                var stop = DateTime.UtcNow.AddSeconds(10);
                while (!vm.IsPatching && DateTime.UtcNow < stop) Thread.Sleep(100);
                Assert.True(vm.IsPatching);
                vm.DisposeBackgroundServices();
                // Finishing within 5 s, well under the 30 s delay, shows the download was
                // cancelled and not waited out.
                Assert.True(vm.PatchCheck.Wait(5000));
                Assert.False(vm.IsPatching);
            }
        }

        [Fact]
        public void NewsComesFromThePatchHostAndNotFoundMeansNone()
        {
            // The second server is bound to port 80 on the patch host, where the view model's news
            // request lands.
            using (var game = new Game(newest: 1000))
            using (var web = new LocalHttpServer(80))
            {
                web.Add("news.txt", "[b]Season 2[/b]\nNew maps");
                var vm = game.Start();
                Assert.True(vm.News.Wait(10000));
                Assert.Equal("[b]Season 2[/b]\nNew maps", vm.NewsContent);

                // With news.txt at 404 a fresh instance ends News with empty content and logs no
                // failure.
                web.Add("news.txt", "gone", 404);
                var none = game.Start();
                Assert.True(none.News.Wait(10000));
                Assert.Equal("", none.NewsContent);
                Assert.DoesNotContain("News download failed", game.Log);
            }
        }

        [Fact]
        public void FirstStartInstallsPrerequisitesInOrderThenAsksOnce()
        {
            // This folder sits beside the test binaries, outside Dir, so the finally block deletes
            // it.
            var prerequisites = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prerequisites");
            using (var game = new Game(newest: 1000))
            {
                // Installed in reverse name order; the expected start order below shows they run
                // sorted by file name.
                Programs.Install("StartRecorder.exe", prerequisites, "2_runtime.exe");
                Programs.Install("StartRecorder.exe", prerequisites, "1_directx.exe");
                try
                {
                    var vm = game.Start();
                    var asked = 0;
                    // Checks that installing has ended before the prompt appears.
                    vm.AskNotificationOptIn = () => { asked++; Assert.False(vm.IsInstallingPrerequisites); return true; };
                    vm.RunFirstStartExperienceAsync().Wait(30000);

                    Assert.Equal(new[] { "exe=1_directx.exe", "exe=2_runtime.exe" }, Programs.Started(prerequisites, 2).Select(r => r[0]));
                    Assert.Contains("IsInstallingPrerequisites=True", game.Changes);
                    Assert.Equal(1, asked);
                    Assert.True(vm.NotificationsEnabled);

                    // A second instance on the same config neither asks again nor reruns the
                    // installers; three starts are awaited, but after half a second only two
                    // exist.
                    var again = game.Start();
                    again.AskNotificationOptIn = () => { asked++; return false; };
                    again.RunFirstStartExperienceAsync().Wait(30000);
                    Assert.Equal(1, asked);
                    Assert.Equal(2, Programs.Started(prerequisites, 3, 500).Count);
                }
                finally
                {
                    Directory.Delete(prerequisites, true);
                }
            }
        }

        [Fact]
        public void TutorialWalksTheSixSectionsOnceOnly()
        {
            using (var game = new Game(newest: 1000))
            {
                var vm = game.Start();
                vm.OnConfigTabOpened();
                vm.OnConfigTabOpened();
                var stop = DateTime.UtcNow.AddSeconds(30);
                while (!game.Changes.Contains("IsTutorialActive=False") && DateTime.UtcNow < stop) Thread.Sleep(200);

                var steps = game.Changes.Where(c => c.StartsWith("TutorialStep=") || c.StartsWith("IsTutorialActive=")).ToArray();
                Assert.Equal(new[] { "IsTutorialActive=True", "TutorialStep=1", "TutorialStep=2", "TutorialStep=3", "TutorialStep=4", "TutorialStep=5", "TutorialStep=6", "TutorialStep=0", "IsTutorialActive=False" }, steps);

                game.Changes.Clear();
                // Once the tutorial has run, a new instance on the same config does not start it
                // again.
                game.Start().OnConfigTabOpened();
                Thread.Sleep(500);
                Assert.DoesNotContain(game.Changes, c => c.StartsWith("IsTutorialActive"));
            }
        }

        [Fact]
        public void ChoicesAreKeptAndDxGoesToTheGamesIni()
        {
            using (var game = new Game(newest: 1000))
            {
                var vm = game.Start();
                Assert.True(vm.MinimizeOnClose);
                Assert.True(vm.Dx9Enabled);
                var changed = 0;
                Action onChange = () => changed++;
                // LanguageChanged is static, so the handler is removed in finally before later
                // tests run.
                LangService.LanguageChanged += onChange;
                try
                {
                    vm.MinimizeOnClose = false;
                    vm.Dx9Enabled = false;
                    vm.Language = "en";
                    Assert.Equal(1, changed);
                    Assert.Equal("Exit", vm.GetStr("tray_MenuExit"));
                    vm.Language = "es";
                    Assert.Equal("Salir", vm.GetStr("tray_MenuExit"));
                    vm.Language = "en";
                }
                finally
                {
                    LangService.LanguageChanged -= onChange;
                }

                // Turning DX9 off writes [startDX9] enable=0 to ini/startFail.ini in the game
                // folder; carriage returns are stripped so either line ending passes.
                Assert.Equal("[startDX9]\nenable=0\n", File.ReadAllText(Path.Combine(game.Dir.Path, "ini", "startFail.ini")).Replace("\r", ""));
                Assert.Contains("language=en", game.State);
                var again = game.Start();
                Assert.False(again.MinimizeOnClose);
                Assert.False(again.Dx9Enabled);
                Assert.Equal("no_such_key", again.GetStr("no_such_key"));
                // The language lives in static LangService state, so this reset affects whatever
                // runs next.
                LangService.SetLanguage("es");
            }
        }
    }
}
