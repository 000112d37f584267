/*
 * Plain holder for the game's DirectX choice, screen size and screen modes, with no logic of its
 * own.
 */
namespace Play.Models
{
    public sealed class GameSettings
    {
        public bool UseDx9 { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool FullScreen { get; set; }
        public int ScreenModeRecord { get; set; }
        public int GameModeRecord { get; set; }
    }
}
