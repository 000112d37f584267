/*
 * Reads and writes the game's display and renderer settings in two ini files under the game root's
 * ini folder, going through IniNative for every value. Load falls back to built-in defaults for
 * any missing or unparsable key. Save writes all six values back to the same sections and keys
 * that Load reads.
 */
using System.IO;
using Play.Models;

namespace Play
{
    public sealed class GameSettingsService
    {
        private readonly string _gameRoot;

        public GameSettingsService(string gameRoot)
        {
            _gameRoot = gameRoot;
        }

        public string StartFailPath => Path.Combine(_gameRoot, "ini", "startFail.ini");

        public string GameSetupPath => Path.Combine(_gameRoot, "ini", "GameSetup.ini");

        public GameSettings Load()
        {
            return new GameSettings
            {
                UseDx9 = IniNative.ReadUInt16(StartFailPath, "startDX9", "enable", 1) > 0,
                Width = IniNative.ReadInt(GameSetupPath, "ScreenMode", "ScrWidth", 1024),
                Height = IniNative.ReadInt(GameSetupPath, "ScreenMode", "ScrHeight", 768),
                FullScreen = IniNative.ReadInt(GameSetupPath, "ScreenMode", "FullScrType", 1) > 0,
                ScreenModeRecord = IniNative.ReadInt(GameSetupPath, "ScreenMode", "ScreenModeRecord", 4),
                GameModeRecord = IniNative.ReadInt(GameSetupPath, "GameMode", "GameModeRecord", 1)
            };
        }

        public void Save(GameSettings settings)
        {
            // Creates the ini folder first so both files have a directory to be written into.
            EnsureIniDirectory();
            IniNative.WriteInt(StartFailPath, "startDX9", "enable", settings.UseDx9 ? 1 : 0);
            IniNative.WriteInt(GameSetupPath, "ScreenMode", "ScrWidth", settings.Width);
            IniNative.WriteInt(GameSetupPath, "ScreenMode", "ScrHeight", settings.Height);
            IniNative.WriteInt(GameSetupPath, "ScreenMode", "FullScrType", settings.FullScreen ? 1 : 0);
            IniNative.WriteInt(GameSetupPath, "ScreenMode", "ScreenModeRecord", settings.ScreenModeRecord);
            IniNative.WriteInt(GameSetupPath, "GameMode", "GameModeRecord", settings.GameModeRecord);
        }

        private void EnsureIniDirectory()
        {
            Directory.CreateDirectory(Path.Combine(_gameRoot, "ini"));
        }
    }
}
