/*
 * Checks the launcher's settings services against ini files in a temporary folder.
 * GameSettingsService must supply defaults when files are missing and write values back without
 * losing unrelated keys; LauncherLinksService seeds default links, keeps user edits and refuses
 * bad links; LauncherUiSettingsService persists a flag recording that game settings were saved.
 * Each test uses its own TempDir, so no file carries over between tests.
 */
using System.IO;
using OpenAutoPatchCompat.Core;
using Play;
using Play.Models;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    public class PlayTests
    {
        [Fact]
        public void GameSettingsLoadDefaultsWhenFilesAreMissing()
        {
            using (var dir = new TempDir())
            {
                // With no ini files present, Load falls back to DX9, 1024x768 fullscreen, screen
                // mode record 4 and game mode record 1.
                var settings = new GameSettingsService(dir.Path).Load();
                Assert.True(settings.UseDx9);
                Assert.Equal(1024, settings.Width);
                Assert.Equal(768, settings.Height);
                Assert.True(settings.FullScreen);
                Assert.Equal(4, settings.ScreenModeRecord);
                Assert.Equal(1, settings.GameModeRecord);
            }
        }

        [Fact]
        public void GameSettingsSaveThenLoadKeepsValuesAndOtherKeys()
        {
            using (var dir = new TempDir())
            {
                // The file mixes a comment, spaces around an equals sign, a key Save does not
                // manage and a whole other section, all of which must survive Save.
                dir.File("ini/GameSetup.ini", "; game file\n[ScreenMode]\nScrWidth = 640\nColor=32\n\n[Sound]\nVolume=5\n");
                var service = new GameSettingsService(dir.Path);
                service.Save(new GameSettings { UseDx9 = false, Width = 1280, Height = 720, FullScreen = false, ScreenModeRecord = 2, GameModeRecord = 4 });

                var back = service.Load();
                Assert.False(back.UseDx9);
                Assert.Equal(1280, back.Width);
                Assert.Equal(720, back.Height);
                Assert.False(back.FullScreen);
                Assert.Equal(2, back.ScreenModeRecord);
                Assert.Equal(4, back.GameModeRecord);

                var setup = SimpleIni.Load(service.GameSetupPath);
                Assert.Equal("32", setup.GetString("ScreenMode", "Color", null));
                Assert.Equal("5", setup.GetString("Sound", "Volume", null));
                // UseDx9 false is written to a second file as enable=0 under startDX9.
                Assert.Equal("0", SimpleIni.Load(service.StartFailPath).GetString("startDX9", "enable", null));
            }
        }

        [Fact]
        public void LinksGetDefaultsOnceAndKeepUserEdits()
        {
            using (var dir = new TempDir())
            {
                var path = dir.File("AutoPatch/temp/launcher_links.ini");
                // A null logger is accepted, and the first load on a missing file gives the
                // default Discord link.
                var links = new LauncherLinksService(path, null);
                Assert.Equal("https://discord.com", links.GetLink(LauncherLinksService.DiscordKey));

                var ini = SimpleIni.Load(path);
                ini.Set("links", LauncherLinksService.DiscordKey, "https://chat.example/invite");
                // An empty value is a user edit and must stay empty, while the removed event key
                // is filled in again with its default on the next load.
                ini.Set("links", LauncherLinksService.StoreKey, "");
                ini.Remove("links", LauncherLinksService.EventKey);
                ini.Save(path);

                var reloaded = new LauncherLinksService(path, null);
                Assert.Equal("https://chat.example/invite", reloaded.GetLink(LauncherLinksService.DiscordKey));
                Assert.Equal("", reloaded.GetLink(LauncherLinksService.StoreKey));
                Assert.Equal("http://game.example/events", SimpleIni.Load(path).GetString("links", LauncherLinksService.EventKey, null));
            }
        }

        [Fact]
        public void LinksRefuseEmptyAndNonHttpLinks()
        {
            using (var dir = new TempDir())
            {
                // Covers an empty link, a non-http file: link and text that is not a URL at all;
                // each is refused with its own message.
                var path = dir.File("links.ini", "[links]\nstore=\nevent=file:///etc/passwd\nfacebook=not a url\n");
                var logger = new FileLogger(dir.File("logs/launcher.log"));
                var links = new LauncherLinksService(path, logger);
                string error;

                Assert.False(links.TryOpen(LauncherLinksService.StoreKey, "Store", out error));
                Assert.Equal("Store link is not configured.", error);
                Assert.False(links.TryOpen(LauncherLinksService.EventKey, "Event", out error));
                Assert.Equal("Event link is not a valid http/https URL.", error);
                Assert.False(links.TryOpen(LauncherLinksService.FacebookKey, "Facebook", out error));
                Assert.Equal("Facebook link is not a valid http/https URL.", error);
                // A key absent from the file is refused as well.
                Assert.False(links.TryOpen("unknown", "Unknown", out error));
                // Refusing an invalid link also writes a line to the log file.
                Assert.Contains("Invalid Event link", File.ReadAllText(logger.FilePath));
            }
        }

        [Fact]
        public void UiSettingsRememberThatUserSettingsWereSaved()
        {
            using (var dir = new TempDir())
            {
                // A stored 0 loads as false; marking the flag must reach a fresh instance, and the
                // rewritten file no longer has the other section.
                var path = dir.File("AutoPatch/temp/launcher_settings.ini", "[ui]\nuser_game_settings_saved=0\n[other]\nkey=1\n");
                var service = new LauncherUiSettingsService(path);
                Assert.False(service.Load().UserGameSettingsSaved);
                service.MarkUserGameSettingsSaved();
                Assert.True(new LauncherUiSettingsService(path).Load().UserGameSettingsSaved);
                Assert.False(SimpleIni.Load(path).Sections.ContainsKey("other"));
                // Saving null resets the flag, so the next load reads false.
                service.Save(null);
                Assert.False(service.Load().UserGameSettingsSaved);
            }
        }
    }
}
