using System.IO;
using Xunit;

namespace BasicRemote.Tests;

[Collection("settings folder")]
public class TrayTests : Sandboxed
{
    [Fact]
    public void APongSettingRaisedThroughTheSettingsIsSavedAndLoadsBack()
    {
        var cfg = ConfigManager.Load();
        var tray = new Tray(cfg, new[] { "--tray" });
        try
        {
            cfg.Pong.PaddleSize = 1.75;
            cfg.Pong.Raise(nameof(PongSettings.PaddleSize));
            Assert.Contains("PongPaddle=1.75", File.ReadAllLines(ConfigFile));
            Assert.Equal(1.75, ConfigManager.Load().Pong.PaddleSize);
        }
        finally { tray.ExitThread(); }
    }
}
