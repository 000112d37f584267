/*
 * Stores one launcher UI flag, whether the user has saved game settings, as 1 or 0 under the ui
 * section of an ini file. Load treats a missing file as false, and MarkUserGameSettingsSaved loads
 * the settings, sets the flag and saves them, in that order.
 */
using System.IO;
using OpenAutoPatchCompat.Core;

namespace Play
{
    public sealed class LauncherUiSettings
    {
        public bool UserGameSettingsSaved { get; set; }
    }

    public sealed class LauncherUiSettingsService
    {
        private const string SectionName = "ui";
        private const string UserGameSettingsKey = "user_game_settings_saved";

        private readonly string _filePath;

        public LauncherUiSettingsService(string filePath)
        {
            _filePath = filePath;
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public LauncherUiSettings Load()
        {
            var ini = File.Exists(_filePath) ? SimpleIni.Load(_filePath) : new SimpleIni();
            return new LauncherUiSettings
            {
                UserGameSettingsSaved = ini.GetBool(SectionName, UserGameSettingsKey, false)
            };
        }

        public void Save(LauncherUiSettings settings)
        {
            // A null argument is saved as false.
            if (settings == null)
            {
                settings = new LauncherUiSettings { UserGameSettingsSaved = false };
            }

            // Builds a new ini holding only this key, rather than loading the existing file first.
            var ini = new SimpleIni();
            ini.Set(SectionName, UserGameSettingsKey, settings.UserGameSettingsSaved ? "1" : "0");
            ini.Save(_filePath);
        }

        public void MarkUserGameSettingsSaved()
        {
            var settings = Load();
            settings.UserGameSettingsSaved = true;
            Save(settings);
        }
    }
}
