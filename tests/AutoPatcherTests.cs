/*
 * Runs the built settings form in a fresh copy of its build folder, clicks its check boxes and
 * buttons, and checks what ends up in ini/startFail.ini, ini/GameSetup.ini and Config.cfg. Each
 * Game copies the program and seeds whichever of the three files a test passes. It then starts the
 * form and replays clicks scaled from designer units to the real window size. After Run returns,
 * Read gives back the files with carriage returns removed, so the expected text uses plain \n.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>The AutoPatcher settings form as built, driven with clicks on its check boxes.</summary>
    public class AutoPatcherTests
    {
        // Check boxes and buttons at their designer positions (the form is 399x609 before scaling).
        private static readonly int[] Box800 = { 50, 213 }, Box1024 = { 157, 213 }, BoxFull = { 264, 213 };
        private static readonly int[] BoxDx8 = { 73, 321 }, BoxDx9 = { 239, 321 };
        private static readonly int[] BoxUnlock = { 73, 412 }, BoxLock = { 239, 412 };
        /// <summary>
        /// Run adds 7 to each coordinate before scaling, so each stored value is 7 below the
        /// designer point it clicks: Accept lands at (201, 530) and Cancel at (366, 55).
        /// </summary>
        private static readonly int[] Accept = { 201 - 7, 530 - 7 }, Cancel = { 366 - 7, 55 - 7 };

        /// <summary>
        /// Owns one throwaway game folder; disposing it deletes the folder and everything the form
        /// wrote there.
        /// </summary>
        private sealed class Game : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            public string Folder => Dir.Path;

            /// <summary>The working folder the program is started in; its own folder when null.</summary>
            public string WorkingFolder;

            public Game(string startFail = null, string gameSetup = null, string config = null)
            {
                // Every file beside the built program is copied, so the form runs with its own
                // dependencies from the temp folder rather than from the build output.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Programs.Built("AutoPatcher.exe"))))
                {
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
                }

                Directory.CreateDirectory(Path.Combine(Folder, "ini"));
                if (startFail != null) Dir.File("ini/startFail.ini", startFail);
                if (gameSetup != null) Dir.File("ini/GameSetup.ini", gameSetup);
                if (config != null) Dir.File("Config.cfg", config);
            }

            /// <summary>
            /// Returns null for a file the form never wrote, which the cancel test relies on;
            /// otherwise returns the text with \r stripped.
            /// </summary>
            public string Read(string path)
            {
                var full = Path.Combine(Folder, path);
                return File.Exists(full) ? File.ReadAllText(full).Replace("\r", "") : null;
            }

            /// <summary>Opens the form, clicks the given points (designer coordinates, scaled to the window) and waits for it to close.</summary>
            public void Run(params int[][] clicks)
            {
                // When WorkingFolder is set, the form is started outside its own folder.
                var form = Programs.Start(Path.Combine(Folder, "AutoPatcher.exe"), WorkingFolder ?? Folder, "");
                var window = Programs.WaitForWindow("Caldenix Settings", 20000, form);
                Assert.NotNull(window);
                // The pause gives the window time to settle before its size is read and the clicks
                // begin.
                Thread.Sleep(500);
                var size = Programs.Size(window);
                foreach (var point in clicks)
                {
                    // A null entry stands for pressing Escape instead of clicking.
                    if (point == null) { Programs.PressKey(window, "Escape"); continue; }
                    // On a window twice the designer size, 798x1218, the stored Accept point (194,
                    // 523) becomes (201, 530) and is clicked at (402, 1060); integer division
                    // truncates any fraction.
                    Programs.Click(window, (point[0] + 7) * size[0] / 399, (point[1] + 7) * size[1] / 609);
                    Thread.Sleep(300);
                }

                // The files are read only after this returns, so the test sees what the form wrote
                // before it closed.
                Programs.Finish(form, 15000);
            }

            public void Dispose()
            {
                Dir.Dispose();
            }
        }

        /// <summary>test.sh runs the tests on a 1280x1024 screen, so that size is full screen.</summary>
        [Fact]
        public void OpeningShowsWhatTheFilesSay()
        {
            // Nothing is clicked before Accept, so the expected files show how the form carries
            // the seeded values through: enable=2 comes back as 1, 800x600 gains GameModeRecord=4,
            // and Config.cfg gains FullScreen=1 and FixWhiteScreen=1.
            using (var game = new Game("[startDX9]\nenable=2\n", "[ScreenMode]\nScrWidth=800\nScrHeight=600\nFullScrType=0\n", "[Start]\nFps=0\n"))
            {
                game.Run(Accept);
                Assert.Equal("[startDX9]\nenable=1\n", game.Read("ini/startFail.ini"));
                Assert.Equal("[ScreenMode]\nScrWidth=800\nScrHeight=600\nFullScrType=0\nGameModeRecord=4\n", game.Read("ini/GameSetup.ini"));
                Assert.Equal("[Start]\nFps=0\nFullScreen=1\nFixWhiteScreen=1\n", game.Read("Config.cfg"));
            }

            // With no files seeded, Accept writes the defaults the form opens with: enable=0,
            // 1024x768 and Fps=1.
            using (var game = new Game())
            {
                game.Run(Accept);
                Assert.Equal("[startDX9]\nenable=0\n", game.Read("ini/startFail.ini"));
                Assert.Equal("[ScreenMode]\nScrWidth=1024\nScrHeight=768\nGameModeRecord=4\n", game.Read("ini/GameSetup.ini"));
                Assert.Equal("[Start]\nFps=1\nFullScreen=1\nFixWhiteScreen=1\n", game.Read("Config.cfg"));
            }

            using (var game = new Game(gameSetup: "[ScreenMode]\nScrWidth=1280\nScrHeight=1024\n"))
            {
                game.Run(Accept);
                Assert.Equal("[ScreenMode]\nScrWidth=1280\nScrHeight=1024\nGameModeRecord=4\n", game.Read("ini/GameSetup.ini"));
            }

            // 640x480 is expected back unchanged, without GameModeRecord.
            using (var game = new Game(gameSetup: "[ScreenMode]\nScrWidth=640\nScrHeight=480\n"))
            {
                game.Run(Accept);
                Assert.Equal("[ScreenMode]\nScrWidth=640\nScrHeight=480\n", game.Read("ini/GameSetup.ini"));
            }
        }

        [Fact]
        public void CheckingABoxClearsTheOthersInItsGroup()
        {
            using (var game = new Game("[startDX9]\nenable=0\n", "[ScreenMode]\nScrWidth=1024\nScrHeight=768\n", "[Start]\nFps=0\n"))
            {
                // Dx9, 800 and Unlock are each clicked once, and the expected files show each
                // choice replacing the seeded one in its group.
                game.Run(BoxDx9, Box800, BoxUnlock, Accept);
                Assert.Equal("[startDX9]\nenable=1\n", game.Read("ini/startFail.ini"));
                Assert.Equal("[ScreenMode]\nScrWidth=800\nScrHeight=600\nGameModeRecord=4\n", game.Read("ini/GameSetup.ini"));
                Assert.Equal("[Start]\nFps=1\nFullScreen=1\nFixWhiteScreen=1\n", game.Read("Config.cfg"));
            }

            // Started from another folder, the choices still go to the files beside the program.
            using (var game = new Game("[startDX9]\nenable=0\n", "[ScreenMode]\nScrWidth=1024\nScrHeight=768\n", "[Start]\nFps=1\n"))
            {
                // The form is started from an empty subfolder, which must still be empty
                // afterwards.
                game.WorkingFolder = Directory.CreateDirectory(Path.Combine(game.Folder, "elsewhere")).FullName;
                game.Run(BoxDx9, BoxLock, Accept);
                Assert.Equal("[startDX9]\nenable=1\n", game.Read("ini/startFail.ini"));
                Assert.Equal("[Start]\nFps=0\nFullScreen=1\nFixWhiteScreen=1\n", game.Read("Config.cfg"));
                Assert.Empty(Directory.GetFileSystemEntries(game.WorkingFolder));
            }
        }

        [Fact]
        public void AnEmptyGroupLeavesItsFileAsItWas()
        {
            using (var game = new Game("[startDX9]\nenable=0\n; kept\n", "[ScreenMode]\nScrWidth=1024\nScrHeight=768\n"))
            {
                // Full is clicked twice, so the second click undoes the first. The test expects
                // the seeded ini files, the ; kept line included, to stay as they were, while
                // Config.cfg, which was not seeded, is still written.
                game.Run(BoxDx8, Box1024, BoxFull, BoxFull, Accept);
                Assert.Equal("[startDX9]\nenable=0\n; kept\n", game.Read("ini/startFail.ini"));
                Assert.Equal("[ScreenMode]\nScrWidth=1024\nScrHeight=768\n", game.Read("ini/GameSetup.ini"));
                Assert.Equal("[Start]\nFps=1\nFullScreen=1\nFixWhiteScreen=1\n", game.Read("Config.cfg"));
            }
        }

        [Fact]
        public void CancelAndEscapeCloseWithoutWriting()
        {
            using (var game = new Game("[startDX9]\nenable=0\n"))
            {
                // The same folder is run twice, once ending with Cancel and once with Escape;
                // after both, the seeded file is unchanged and neither missing file exists.
                game.Run(BoxDx9, Cancel);
                game.Run(BoxDx9, null);
                Assert.Equal("[startDX9]\nenable=0\n", game.Read("ini/startFail.ini"));
                Assert.Null(game.Read("Config.cfg"));
                Assert.Null(game.Read("ini/GameSetup.ini"));
            }
        }
    }
}
