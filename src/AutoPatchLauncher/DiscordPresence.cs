using System;
using DiscordRPC;

namespace AutoPatchLauncher
{
    /// <summary>
    /// Shows "In game" as the player's Discord rich presence while the game runs, through the
    /// DiscordRichPresence package. Without a DiscordApplicationId in the config it does nothing.
    /// </summary>
    public sealed class DiscordPresence
    {
        private DiscordRpcClient _client;

        public void Start(LauncherConfig config)
        {
            if (_client != null || config == null || string.IsNullOrEmpty(config.DiscordApplicationId))
            {
                return;
            }

            try
            {
                _client = new DiscordRpcClient(config.DiscordApplicationId);
                _client.Initialize();
                _client.SetPresence(new RichPresence
                {
                    Details = "In game",
                    Timestamps = Timestamps.Now
                });
            }
            catch (Exception ex)
            {
                LegacyPatcher.Log("Discord presence failed: " + ex.GetType().Name + ": " + ex.Message);
                Stop();
            }
        }

        public void Stop()
        {
            if (_client == null)
            {
                return;
            }

            try
            {
                _client.ClearPresence();
                _client.Dispose();
            }
            catch
            {
            }
            _client = null;
        }
    }
}
