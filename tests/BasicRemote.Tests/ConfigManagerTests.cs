/*
 * Writes a config.ini with values that Load has to repair, then checks the repaired values and
 * that a second Load returns the same code, computer id and settings and no longer reports IsNew.
 */
using System.IO;
using Xunit;

namespace BasicRemote.Tests;

[Collection("settings folder")]
public class ConfigManagerTests : Sandboxed
{
    [Fact]
    public void LoadRepairsABadCodeAndSaveRoundTrips()
    {
        Directory.CreateDirectory(ConfigManager.Dir);
        File.WriteAllLines(ConfigFile, new[] { "Code=ABC0", "Speed=1.5", "Halo=0", "PongWin=99", "PongMouse=0", "PhoneUrl=https://x.vercel.app/r" });
        var cfg = ConfigManager.Load();
        Assert.True(ConfigManager.IsCode(cfg.Code));
        Assert.Equal((1.5, false, PongSettings.MaxWin, false, "https://remote.example/remote"),
            (cfg.Speed, cfg.Halo, cfg.Pong.WinScore, cfg.Pong.PlayWithMouse, cfg.PhoneUrl));
        // The file has no computer id, and Load supplies one twelve characters long.
        Assert.Equal(12, cfg.ComputerId.Length);

        var again = ConfigManager.Load();
        Assert.Equal((cfg.Code, cfg.ComputerId, 1.5, PongSettings.MaxWin), (again.Code, again.ComputerId, again.Speed, again.Pong.WinScore));
        Assert.False(again.IsNew);
    }
}
