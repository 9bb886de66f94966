/*
 * Checks that Tray saves a Pong setting to config.ini once the setting's change is raised. It also
 * checks that a settings dialog shown without a modal loop and then closed is disposed while
 * messages are pumped.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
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

    [Fact]
    public void AClosedSettingsDialogLeavesTheLoopRunning()
    {
        var dialog = new PongSettingsForm(new PongSettings());
        dialog.Show();
        dialog.Close();
        // Pumps the message queue for 300 ms so the close is processed.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 300; System.Threading.Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(dialog.IsDisposed);
    }
}
