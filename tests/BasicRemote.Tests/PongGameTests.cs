/*
 * Steps PongGame directly with fixed time steps and seeded Random instances. The tests cover how
 * players are seated and promoted, a whole match through to a new one, paddle input and size
 * clamping, the range snapping of PongSettings, and the mapping between screen y and paddle
 * position through PongLayout.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace BasicRemote.Tests;

public class PongGameTests
{
    static PongGame.Frame Run(PongGame g, double seconds)
    {
        // Fixed 0.02 s steps make one second about 50 Updates, and the floating-point sum can add
        // one more.
        for (double t = 0; t < seconds; t += 0.02) g.Update(0.02);
        return g.GetFrame();
    }

    [Fact]
    public void SeatsTheFirstTwoAndPromotesAWaitingPhoneWhenASeatFrees()
    {
        var g = new PongGame(new Random(1));
        g.Join("a", "Ann");
        Assert.Equal(PongGame.Phase.Waiting, g.GetFrame().Phase);
        g.Join("b", "Bob");
        // A third player to join gets no seat and waits.
        g.Join("c", "Cid");
        var f = g.GetFrame();
        Assert.Equal((PongGame.Phase.Serve, "Ann", "Bob", false), (f.Phase, f.Name0, f.Name1, f.OpenSeat));

        g.Leave("a");
        f = g.GetFrame();
        // The waiting player takes the freed seat 0, and the match starts over at 0 to 0.
        Assert.Equal((PongGame.Phase.Serve, "Cid", "Bob", 0, 0), (f.Phase, f.Name0, f.Name1, f.Score0, f.Score1));

        g.Leave("b");
        f = g.GetFrame();
        // With one seated player left, the game waits with a seat open.
        Assert.Equal((PongGame.Phase.Waiting, true), (f.Phase, f.OpenSeat));
    }

    [Fact]
    public void ServePlayPointWinThenANewMatch()
    {
        var set = new PongSettings { WinScore = PongSettings.MinWin };
        var g = new PongGame(new Random(7), set);
        var sounds = new List<string>();
        g.Sound += sounds.Add;
        g.Join("a", "Ann"); g.Join("b", "Bob");
        g.SetPad("a", 0); g.SetPad("b", 0);

        Assert.Equal(PongGame.Phase.Play, Run(g, PongGame.ServeDelay + 0.1).Phase);
        // The cap of 200 000 steps, about 4 000 simulated seconds, makes a match that never ends
        // fail the assertion below instead of hanging.
        int steps = 0;
        while (g.GetFrame().Phase != PongGame.Phase.Over && steps++ < 200_000) g.Update(0.02);
        var over = g.GetFrame();
        Assert.Equal(PongGame.Phase.Over, over.Phase);
        Assert.Equal(3, Math.Max(over.Score0, over.Score1));
        Assert.Equal(over.Score0 > over.Score1 ? 0 : 1, over.Winner);
        // Each point plays the score sound once.
        Assert.Equal(over.Score0 + over.Score1, sounds.FindAll(s => s == "score").Count);

        var next = Run(g, PongGame.OverDelay + 0.1);
        // Winner -1 at the new serve means there is no winner yet.
        Assert.Equal((PongGame.Phase.Serve, 0, 0, -1), (next.Phase, next.Score0, next.Score1, next.Winner));
    }

    [Fact]
    public void SetPadIgnoresNaNAndSpectators()
    {
        var g = new PongGame(new Random(3));
        g.Join("a", "Ann"); g.Join("b", "Bob"); g.Join("c", "Cid");
        // The spectator's input and the NaN are both ignored, so after two seconds both paddles
        // are still at 450.
        g.SetPad("c", 1);
        g.SetPad("a", double.NaN);
        var f = Run(g, 2);
        Assert.Equal(450, f.Pad0, 3);
        Assert.Equal(450, f.Pad1, 3);

        g.SetPad("a", 1);
        // Input 1 is the bottom limit, where the paddle centre Pad0 rests half a paddle above
        // WallBottom.
        Assert.Equal(PongGame.WallBottom - g.PaddleH / 2, Run(g, 1).Pad0, 3);
    }

    [Fact]
    public void ALargerPaddleIsKeptInsideTheCourt()
    {
        var set = new PongSettings();
        var g = new PongGame(new Random(3), set);
        g.Join("a", "Ann"); g.Join("b", "Bob");
        g.SetPad("a", 1);
        Run(g, 1);
        set.PaddleSize = PongSettings.MaxSize;
        // One tiny Update applies the new size and pulls the paddle back inside the court.
        g.Update(0.001);
        var f = g.GetFrame();
        Assert.Equal(PongGame.PaddleHBase * PongSettings.MaxSize, f.PadH);
        Assert.Equal(PongGame.WallBottom - f.PadH / 2, f.Pad0, 6);
    }

    [Fact]
    public void SettingsSnapToTheirRanges()
    {
        var s = new PongSettings { PaddleSize = 9, BallSpeed = 0.1, Volume = -1, WinScore = 99 };
        Assert.Equal((PongSettings.MaxSize, PongSettings.MinSpeed, 0.0, PongSettings.MaxWin), (s.PaddleSize, s.BallSpeed, s.Volume, s.WinScore));
        s.PaddleSize = double.NaN; s.Volume = double.PositiveInfinity; s.BallSpeed = double.NaN;
        // Non-finite values still end within range.
        Assert.Equal((1.0, 0.3, 1.0), (s.PaddleSize, s.Volume, s.BallSpeed));
    }

    [Fact]
    public void PadFromYPutsThePaddleUnderThePointer()
    {
        var layout = new PongLayout(1920, 1080);
        var g = new PongGame(new Random(3));
        g.Join("a", "Ann");
        foreach (int y in new[] { 300, 700 })
        {
            g.SetPad("a", layout.PadFromY(y, g.PaddleH));
            var f = Run(g, 1);
            var r = layout.Paddle(0, f.Pad0, f.PadH);
            Assert.InRange(r.Top + r.Height / 2, y - 2, y + 2);
        }
        // The top of the screen maps to 0.
        Assert.Equal(0, layout.PadFromY(0, g.PaddleH));
    }
}
