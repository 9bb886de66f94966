namespace BasicRemote;

using System;
using System.Drawing;
using QRCoder;

// ---------------------------------------------------------------------------
// PongPainter.cs -- what the court looks like: the court, the paddles, the
// ball, the scores and names above the top wall, and the QR code in the
// right-hand margin. It also says which parts of the screen a new frame
// changed, so the court repaints only those.
// ---------------------------------------------------------------------------
internal static class PongPainter
{
	// Made again only when the scale changes, not on every paint.
	private static double _fontScale;
	private static Font? _big, _small;
	private static readonly StringFormat Centred = new() { Alignment = StringAlignment.Center };

	// The link as a QR code: dark modules on a light quiet zone, as a phone's camera expects.
	public static Bitmap MakeQr(string link)
	{
		using var gen = new QRCodeGenerator();
		using QRCodeData data = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
		using var code = new QRCode(data);
		return code.GetGraphic(8, Color.Black, Color.White, true);
	}

	// On for a quarter second, off for a quarter second.
	public static bool Blink() => Environment.TickCount64 / 250 % 2 == 0;

	/// <summary>
	/// Null when the whole court must be repainted: nothing drawn yet, or anything but the ball and
	/// paddle positions changed. Otherwise the old and new places of the ball and both paddles.
	/// </summary>
	public static Rectangle[]? Dirty(PongLayout layout, PongGame.Frame? drawn, PongGame.Frame now, bool drawnBlink, bool blink)
	{
		if (drawn is not PongGame.Frame d || drawnBlink != blink) return null;
		if (d with { BallX = now.BallX, BallY = now.BallY, Pad0 = now.Pad0, Pad1 = now.Pad1 } != now) return null;
		return new[]
		{
			layout.Ball(d.BallX, d.BallY), layout.Ball(now.BallX, now.BallY),
			layout.Paddle(0, d.Pad0, d.PadH), layout.Paddle(0, now.Pad0, now.PadH),
			layout.Paddle(1, d.Pad1, d.PadH), layout.Paddle(1, now.Pad1, now.PadH),
		};
	}

	public static void Paint(Graphics g, PongLayout layout, PongGame.Frame f, Bitmap? qr, bool blink)
	{
		g.Clear(Color.Black);
		Brush white = Brushes.White;
		g.FillRectangle(white, layout.R(0, PongGame.WallTop - PongGame.WallThickness, PongGame.Width, PongGame.WallThickness));
		g.FillRectangle(white, layout.R(0, PongGame.WallBottom, PongGame.Width, PongGame.WallThickness));
		for (double dash = PongGame.WallTop + 8; dash < PongGame.WallBottom - 8; dash += 32)
			g.FillRectangle(Brushes.Gray, layout.R(PongGame.Width / 2 - 2, dash, 4, 16));

		if (f.Human0) g.FillRectangle(white, layout.Paddle(0, f.Pad0, f.PadH));
		if (f.Human1) g.FillRectangle(white, layout.Paddle(1, f.Pad1, f.PadH));
		if (f.Phase is PongGame.Phase.Serve or PongGame.Phase.Play)
			g.FillRectangle(white, layout.Ball(f.BallX, f.BallY));

		if (_big == null || _small == null || _fontScale != layout.S)
		{
			_big?.Dispose(); _small?.Dispose();
			_big = new Font(FontFamily.GenericMonospace, (float)Math.Max(1, 56 * layout.S), FontStyle.Bold, GraphicsUnit.Pixel);
			_small = new Font(FontFamily.GenericSansSerif, (float)Math.Max(1, 22 * layout.S), GraphicsUnit.Pixel);
			_fontScale = layout.S;
		}
		Font big = _big, small = _small;
		Text(g, f.Score0.ToString(), big, white, layout, PongGame.Width / 4, 44);
		Text(g, f.Score1.ToString(), big, white, layout, PongGame.Width * 3 / 4, 44);
		Text(g, f.Name0, small, Brushes.Gray, layout, PongGame.Width / 4, 90);
		Text(g, f.Name1, small, Brushes.Gray, layout, PongGame.Width * 3 / 4, 90);

		double middle = (PongGame.WallTop + PongGame.WallBottom) / 2;
		if (f.Phase == PongGame.Phase.Waiting && blink)
			Text(g, "Waiting for players", small, white, layout, PongGame.Width / 2, middle - 60);
		if (f.Phase == PongGame.Phase.Over && f.Winner is 0 or 1)
			Text(g, (f.Winner == 0 ? f.Name0 : f.Name1) + " wins", big, white, layout, PongGame.Width / 2, middle - 80);

		if (qr == null) return;
		double margin = layout.W - layout.CourtRight;
		int side = (int)Math.Min(margin * 0.8, layout.H * 0.4);
		if (side < 8) return;
		int x = (int)(layout.CourtRight + (margin - side) / 2), y = (layout.H - side) / 2;
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
		g.DrawImage(qr, new Rectangle(x, y, side, side));
		if (f.OpenSeat)
		{
			var under = new RectangleF(x - side / 4f, y + side + 8, side * 1.5f, small.Height * 3);
			g.DrawString("Scan to play", small, white, under, Centred);
		}
	}

	// Centred on a court point.
	private static void Text(Graphics g, string s, Font font, Brush brush, PongLayout layout, double x, double y)
	{
		if (s.Length == 0) return;
		SizeF size = g.MeasureString(s, font);
		g.DrawString(s, font, brush, (float)(layout.Ox + x * layout.S - size.Width / 2), (float)(layout.Oy + y * layout.S - size.Height / 2));
	}
}
