namespace BasicRemote;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
// PongWindow.cs -- the full-screen takeover.
//
// A solid-black form on every monitor, fading in over a quarter second; the
// one the pointer is on carries the game. The cursor is hidden inside it
// through an explicit blank cursor.
//
// It reports back one way only: Esc, a double-click, a closed window or an
// error becomes Quit(reason).
// ---------------------------------------------------------------------------
internal sealed class PongWindow : IDisposable
{
	/// <summary>
	/// Fade makes Opacity go from 0.02 up to FullOpacity over this many seconds.
	/// </summary>
	private const double FadeSeconds = 0.25;

	// Just under full alpha, so the form keeps rendering as a layered window.
	private const double FullOpacity = 254.0 / 255.0;

	private readonly PongGame _game;
	private readonly Action<string> _quit;
	private readonly Func<bool> _settingsOpen;  // true while the settings dialog lives
	private readonly string? _localId;     // null when this seat has no paddle
	private CourtForm? _court;
	private string _link;
	private readonly List<Form> _forms = new();
	/// <summary>
	/// At about 60 ticks a second, the fade takes about 15 steps.
	/// </summary>
	private readonly System.Windows.Forms.Timer _fade = new() { Interval = 16 };
	private readonly Stopwatch _fadeClock = new();
	private bool _disposed;

	public PongWindow(PongGame game, string link, string? localId, Action<string> quit, Func<bool> settingsOpen)
	{
		_game = game; _link = link; _localId = localId; _quit = quit; _settingsOpen = settingsOpen;
		_fade.Tick += (_, _) => Fade();
	}

	// Swap the QR code in mid-game: ball and score survive, the court disposes
	// the old image itself.
	public void SetLink(string link)
	{
		_link = link;
		_court?.SetLink(link);
	}

	// --- win32 ---

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
	[DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

	// An all-transparent hardware cursor.
	[DllImport("user32.dll")]
	private static extern IntPtr CreateCursor(
		IntPtr hInst, int xHotSpot, int yHotSpot, int width, int height,
		byte[] andPlane, byte[] xorPlane);

	// AND=0xFF over XOR=0x00 composes to "keep the bits underneath".
	private static Cursor Blank
	{
		get
		{
			if (_blank == null)
			{
				// 32x32 pixels at one bit each makes 128 bytes per plane.
				byte[] and = new byte[128]; Array.Fill(and, (byte)0xFF);
				IntPtr h = CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, new byte[128]);
				// If the cursor cannot be created, the default arrow is used, so the pointer stays
				// visible.
				_blank = h != IntPtr.Zero ? new Cursor(h) : Cursors.Default;
			}
			return _blank;
		}
	}
	private static Cursor? _blank;

	// --- lifecycle ---

	public void Show()
	{
		// Raises the system timer resolution to 1 ms for the 16 ms timers; Dispose undoes it with
		// the matching timeBeginPeriod/timeEndPeriod pair.
		timeBeginPeriod(1);
		// The court goes on the monitor under the pointer; screens are compared by device name.
		Screen active = Screen.FromPoint(Cursor.Position);
		foreach (Screen s in Screen.AllScreens)
			if (s.DeviceName != active.DeviceName)
			{
				Form curtain = new Curtain();
				Place(curtain, s.Bounds);
				_forms.Add(curtain);
			}

		_court = new CourtForm(_game, _link, _localId, r => Quit(r), _settingsOpen);
		Place(_court, active.Bounds);
		_forms.Add(_court);

		foreach (Form f in _forms)
			f.FormClosed += (_, _) => Quit("window closed");

		// This sends a synthetic press and release of an unused key before Activate and
		// SetForegroundWindow.
		Win32.Send(new[] { Win32.Key(0x87, false, false), Win32.Key(0x87, true, false) }); // VK_F24
		_court.Activate();
		SetForegroundWindow(_court.Handle);
		// The game clock starts only after the forms are placed, so the first dt does not include
		// setup time.
		_court.Start();
		_fadeClock.Restart();
		_fade.Start();
	}

	// Smoothstep over 0.25 s; the timer stops the instant it lands.
	private void Fade()
	{
		double t = Math.Min(1.0, _fadeClock.Elapsed.TotalSeconds / FadeSeconds);
		// Smoothstep 3t²−2t³ scaled to FullOpacity. At t = 0.5 the opacity is about 0.498. The
		// 0.02 floor keeps the forms from reaching zero opacity.
		double o = Math.Max(0.02, FullOpacity * t * t * (3 - 2 * t));
		foreach (Form f in _forms)
			try { f.Opacity = o; } catch { }
		if (t >= 1) _fade.Stop();
	}

	private void Quit(string why)
	{
		// Dispose closes the forms, which raises FormClosed, and this guard keeps that from
		// reporting a second quit.
		if (!_disposed) _quit(why);
	}

	private static void Place(Form f, Rectangle bounds)
	{
		// Opacity is set before Show so the form never appears opaque, even for one frame.
		f.Opacity = 0.02;              // effectively invisible until handed over to Fade()
		f.Show();
		Win32.SetWindowPos(f.Handle, Win32.HWND_TOPMOST, bounds.X, bounds.Y,
			bounds.Width, bounds.Height, Win32.SWP_SHOWWINDOW | Win32.SWP_NOACTIVATE);
	}

	public void Dispose()
	{
		// Safe to call more than once; the second call does nothing.
		if (_disposed) return;
		_disposed = true;
		_fade.Stop(); _fade.Dispose();
		// The court is stopped before the forms close, so no Tick runs against a form that is
		// closing.
		_court?.Stop();
		foreach (Form f in _forms)
			try { f.Close(); f.Dispose(); } catch { }
		_forms.Clear(); _court = null;
		timeEndPeriod(1);
	}

	// --- curtains ---

	// The plain black form on every other monitor.
	private sealed class Curtain : Form
	{
		public Curtain()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			AutoScaleMode = AutoScaleMode.None;
			BackColor = Color.Black;
			TopMost = true;
			Cursor = Blank;
		}
		/// <summary>
		/// A curtain never takes focus, which leaves the keyboard with the court.
		/// </summary>
		protected override bool ShowWithoutActivation => true;
	}

	// --- the court ---

	// The form that runs and paints the game, repainting only the regions
	// PongPainter.Dirty reports as changed.
	private sealed class CourtForm : Form
	{
		private readonly PongGame _game;
		private readonly string? _localId;
		private readonly Action<string> _quit;
		private readonly Func<bool> _settingsOpen;
		private Bitmap? _qr;
		private double _last;
		private long _topAt;
		private bool _running;
		private PongGame.Frame _frame;
		private PongGame.Frame? _drawn;
		private bool _blink, _drawnBlink;

		// Edge-detected: rising edges only, so a held key quits once.
		[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

		private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
		private readonly Stopwatch _clock = Stopwatch.StartNew();
		// Armed down: an Esc already held when the window appears does not quit.
		private bool _escWasDown = true;
		private double _localY = 0.5;   // this seat's own paddle
		private bool _localMoved = false;

		public CourtForm(PongGame game, string link, string? localId, Action<string> quit, Func<bool> settingsOpen)
		{
			_game = game; _localId = localId; _quit = quit; _settingsOpen = settingsOpen;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			AutoScaleMode = AutoScaleMode.None;
			BackColor = Color.Black;
			TopMost = true;
			Cursor = Blank;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				   | ControlStyles.UserPaint, true);
			DoubleBuffered = true;
			_frame = game.GetFrame();
			SetLink(link);
			_timer.Tick += (_, _) => Tick();
		}

		public void SetLink(string link)
		{
			Bitmap? old = _qr;
			_qr = PongPainter.MakeQr(link);
			old?.Dispose();
			// Clearing _drawn makes the next Dirty call return null, which invalidates the whole
			// form.
			_drawn = null; // force a full repaint: the QR changed
		}

		public void Start()
		{
			// Resets the baseline so the first dt measures only from Start.
			_last = _clock.Elapsed.TotalSeconds;
			_running = true;
			_timer.Start();
		}

		public void Stop()
		{
			_running = false; _timer.Stop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) { _timer.Dispose(); _qr?.Dispose(); }
			base.Dispose(disposing);
		}

		// --- edge detection ---

		private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

		// Esc is polled regardless of focus, unless the settings dialog is open.
		// One sample answers both questions: pressed now (bit 15) or pressed
		// since the last read (bit 0 -- a tap between two ticks).
		private void Tick()
		{
			if (!_running) return;
			try
			{
				double now = _clock.Elapsed.TotalSeconds;
				// dt is the wall time since the last tick; it can be larger than 16 ms whenever
				// ticks are delayed.
				double dt = now - _last; _last = now;

				short esc = GetAsyncKeyState(Win32.VK_ESCAPE);
				bool escDown = (esc & 0x8000) != 0;
				// Bit 0 catches a tap that was pressed and released entirely between two polls.
				bool quit = (escDown && !_escWasDown) || ((esc & 1) != 0);
				_escWasDown = escDown;
				// Returns right away, so this tick neither updates nor paints after quitting.
				if (quit && !_settingsOpen()) { _quit("Esc (polled)"); return; }

				// This seat's paddle: arrow keys or W/S while the court has focus,
				// the mouse through OnMouseMove.
				if (_localId != null)
				{
					// Keys only count while the court is focused, since GetAsyncKeyState reads the
					// keyboard globally.
					if (Form.ActiveForm == this)
					{
						int down = (Down(Win32.VK_DOWN) || Down(0x53)) ? 1 : 0;
						int up = (Down(Win32.VK_UP) || Down(0x57)) ? 1 : 0;
						int axis = down - up;
						if (axis != 0)
						{
							// 1.3 court-heights a second, so a full sweep takes about 0.77 s.
							_localY = Math.Clamp(_localY + axis * dt * 1.3, 0, 1);
							_localMoved = true;
						}
					}
					// Mouse and key moves are merged into at most one SetPad per tick.
					if (_localMoved) { _localMoved = false; _game.SetPad(_localId, _localY); }
				}

				_game.Update(dt);
				PongGame.Frame frame = _game.GetFrame();
				bool blink = PongPainter.Blink();
				// Dirty compares against the last frame painted, and returns null when everything
				// must be repainted.
				Rectangle[]? dirty = PongPainter.Dirty(new PongLayout(ClientSize.Width, ClientSize.Height), _drawn, frame, _drawnBlink, blink);
				_frame = frame; _blink = blink;
				if (dirty == null) Invalidate();
				else foreach (Rectangle r in dirty) Invalidate(r);
				_drawn = frame;
				_drawnBlink = blink;

				// Every 500 ms the court is put back on top, in case another window has covered
				// it.
				if (Environment.TickCount64 - _topAt > 500)
				{
					_topAt = Environment.TickCount64;
					Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
						Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
				}
			}
			catch (Exception ex)
			{
				// _running is cleared first so that later ticks do nothing while the quit is
				// handled.
				_running = false;
				_quit("error: " + ex.Message);
			}
		}

		// The mouse moves this seat's paddle; tiny moves are ignored.
		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_localId == null) return;
			double y = new PongLayout(ClientSize.Width, ClientSize.Height).PadFromY(e.Y, _frame.PadH);
			// Moves smaller than 0.0005 of the range are dropped, to avoid needless SetPad calls.
			if (Math.Abs(y - _localY) < 0.0005) return;
			_localY = y;
			_localMoved = true;
		}

		// A left double-click ends the match. Deferred past the dispatch:
		// disposing a form from inside its own input handler leaves the rest of
		// that dispatch running against a dead window.
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (e.Button == MouseButtons.Left)
				BeginInvoke(new Action(() => _quit("double-click")));
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// While the settings dialog is open, Esc belongs to that dialog.
			if (e.KeyCode == Keys.Escape && !_settingsOpen())
				BeginInvoke(new Action(() => _quit("Esc (key event)")));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			PongPainter.Paint(e.Graphics, new PongLayout(ClientSize.Width, ClientSize.Height),
				_frame, _qr, _blink);
		}
	}
}
