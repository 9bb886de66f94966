/*
 * Checks PongPainter against a 1280×800 PongLayout and one Play frame. In that frame the ball is
 * at (300, 400), the paddles are at 300 and 600 and the paddle height is 120. The tests find which
 * changes make Dirty return null, so that everything is repainted, and check that Paint draws
 * white shapes on black where the layout places them.
 */
using System.Drawing;
using Xunit;

namespace BasicRemote.Tests;

public class PongPainterTests
{
    static readonly PongLayout Layout = new(1280, 800);
    static readonly PongGame.Frame Play = new(PongGame.Phase.Play, 300, 400, 300, 600, 120,
        2, 1, "Ann", "Bob", true, true, -1, false);

    [Fact]
    public void DirtyRepaintsAllUnlessOnlyBallAndPaddlesMoved()
    {
        Assert.Null(PongPainter.Dirty(Layout, null, Play, true, true));
        Assert.Null(PongPainter.Dirty(Layout, Play, Play with { Score0 = 3 }, true, true));
        Assert.Null(PongPainter.Dirty(Layout, Play, Play with { Phase = PongGame.Phase.Serve }, true, true));
        // Identical frames still get a full repaint when the last argument is false.
        Assert.Null(PongPainter.Dirty(Layout, Play, Play, true, false));

        var moved = Play with { BallX = 320, BallY = 410, Pad1 = 500 };
        var dirty = PongPainter.Dirty(Layout, Play, moved, true, true);
        Assert.NotNull(dirty);
        // Dirty includes the old and new rectangles of each shape that moved, and also the paddle
        // of seat 0, which did not move.
        foreach (var r in new[] { Layout.Ball(300, 400), Layout.Ball(320, 410),
                                  Layout.Paddle(1, 600, 120), Layout.Paddle(1, 500, 120), Layout.Paddle(0, 300, 120) })
            Assert.Contains(r, dirty);
    }

    [Fact]
    public void PaintDrawsBallAndPaddlesWhereTheLayoutPutsThem()
    {
        using var bmp = new Bitmap(Layout.W, Layout.H);
        using (var g = Graphics.FromImage(bmp))
            PongPainter.Paint(g, Layout, Play, null, true);
        Point Centre(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
        foreach (var p in new[] { Centre(Layout.Ball(300, 400)), Centre(Layout.Paddle(0, 300, 120)), Centre(Layout.Paddle(1, 600, 120)) })
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(p.X, p.Y).ToArgb());
        var empty = Centre(Layout.Ball(900, 300));
        Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(empty.X, empty.Y).ToArgb());
    }
}
