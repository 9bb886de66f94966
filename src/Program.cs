/*
 * Starts the program and keeps it running from the tray. Main lets a freshly unpacked update
 * finish first, then loads the config and hands control to Tray, whose message loop lasts until
 * Quit. Tray owns the shared pieces: the config, the phone relay started at launch, the account,
 * the code card, and a dispatcher thread for the updater. It opens at most one pong court at a
 * time, with its game, sounds and guest code, and tears them down together in CloseCourt. The
 * settings and sign-in windows are reused until they are disposed.
 */
namespace BasicRemote;

using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

// ---------------------------------------------------------------------------
// Program.cs -- the start: the tray icon with its black menu, the card with
// this PC's code, a pong match on the whole screen, and its settings.
// ---------------------------------------------------------------------------
internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		// The copy an update just unpacked only moves the files, then ends.
		if (UpdateService.TryApply(args)) return;
		ConfigManager cfg = ConfigManager.Load();
		Application.EnableVisualStyles();
		// Disposed once Application.Run returns, after the loop has ended.
		using var tray = new Tray(cfg, args);
		Application.Run(tray);
	}
}

internal sealed class Tray : ApplicationContext
{
	private readonly ConfigManager _cfg;
	private readonly Control _ui = new();     // marshals calls from other threads onto this one
	private readonly NotifyIcon _icon;
	private readonly CardForm _card;
	private readonly HmAccount _account = HmAccount.Load();
	private readonly PhoneRelay _relay;
	private SignInForm? _signIn;
	private PongSettingsForm? _settings;
	private PongGame? _game;
	private PongSounds? _sounds;
	private PongWindow? _court;

	public Tray(ConfigManager cfg, string[] args)
	{
		_cfg = cfg;
		// Creating the handle here ties _ui to this thread; BeginInvoke on a control with no
		// handle throws, so calls from the relay, account or court threads could not be marshalled
		// here.
		_ui.CreateControl();
		// Every knob change rewrites the whole config. Volume also rebuilds the sounds, but only
		// while a court is open, since _sounds is null otherwise.
		cfg.Pong.Changed += what =>
		{
			cfg.Save();
			if (what == nameof(PongSettings.Volume)) _sounds?.Rebuild();
		};
		_card = new CardForm(cfg);
		_relay = new PhoneRelay(cfg);
		_relay.Start();

		var menu = new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new BlackMenuColors()), ForeColor = Color.White, ShowImageMargin = false };
		menu.Items.Add("Show code", null, (_, _) => ShowCard());
		menu.Items.Add("Play pong", null, (_, _) => PlayPong());
		menu.Items.Add("Pong settings…", null, (_, _) => ShowSettings());
		ToolStripItem signIn = menu.Items.Add("Sign in…", null, (_, _) => SignIn());
		ToolStripItem signOut = menu.Items.Add("Sign out", null, async (_, _) =>
		{
			// The handler is invoked on the UI thread, so the line after the await resumes there
			// and may touch the card.
			await _account.SignOutAsync(_cfg.ComputerId);
			_card.Status = "Signed out.";
		});
		// Only one of the two items is shown at a time. The account may raise Changed off the UI
		// thread, which is why Follow goes through _ui.
		void Follow() { signIn.Visible = !_account.SignedIn; signOut.Visible = _account.SignedIn; }
		Follow();
		_account.Changed += () => _ui.BeginInvoke(new Action(Follow));
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Quit", null, (_, _) => ExitThread());
		_icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "BasicRemote", ContextMenuStrip = menu, Visible = true };
		_icon.DoubleClick += (_, _) => ShowCard();

		Dispatcher ui = StartDispatcher();
		// The updater is given whether a court is open, a way to quit that is marshalled onto the
		// UI thread, the dispatcher its timers need, and whether the card is showing.
		var updates = new UpdateService(() => _court != null, () => _ui.BeginInvoke(new Action(ExitThread)), ui, () => _card.Visible);
		// Queued so that Start runs on the dispatcher thread and its timers belong to that thread.
		ui.BeginInvoke(DispatcherPriority.Normal, new Action(updates.Start));

		// An account kept from an earlier run saves this computer again at launch, so the card
		// shows the outcome.
		if (_account.SignedIn) SaveComputer();
		// With --tray the program starts with the card hidden.
		if (Array.IndexOf(args, "--tray") < 0) ShowCard();
	}

	private void SignIn()
	{
		if (_signIn == null || _signIn.IsDisposed)
		{
			_signIn = new SignInForm(_account);
			// Subscribed once for each new form, so one sign-in saves the computer once.
			_signIn.Done += SaveComputer;
		}
		_signIn.Show();
		_signIn.Activate();
	}

	// The card says whether the account really holds this computer's code.
	private async void SaveComputer()
	{
		string said;
		try
		{
			// True gives the account's email, false gives LastError, and a throw gives its
			// message; the card always shows one of the three.
			said = await _account.SaveComputerAsync(_cfg.ComputerId, Environment.MachineName, _cfg.Code, UpdateService.Version)
				? "Saved in the account " + _account.Email
				: _account.LastError;
		}
		catch (Exception e) { said = e.Message; }
		_card.Status = said;
	}

	// The updater's DispatcherTimer ticks only on a thread that runs a Dispatcher, which the
	// WinForms loop here does not.
	private static Dispatcher StartDispatcher()
	{
		Dispatcher? dispatcher = null;
		// Main waits on this so that dispatcher is assigned before it is returned.
		using var ready = new ManualResetEventSlim();
		// A background thread, so it does not keep the process alive after the WinForms loop ends.
		var thread = new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); })
		{ IsBackground = true, Name = "updates" };
		thread.Start();
		ready.Wait();
		return dispatcher!;
	}

	private void ShowCard()
	{
		_card.Show();
		_card.Activate();
	}

	private void ShowSettings()
	{
		if (_settings == null || _settings.IsDisposed) _settings = new PongSettingsForm(_cfg.Pong);
		_settings.Show();
		_settings.Activate();
	}

	private void PlayPong()
	{
		// A second Play pong while a court is open does nothing.
		if (_court != null) return;
		// Whoever scans the court gets a guest code for this match, not this PC's own.
		string guest = ConfigManager.NewCode();
		_game = new PongGame(settings: _cfg.Pong);
		_sounds = new PongSounds(_cfg.Pong);
		// Goes through _sounds, which CloseCourt sets to null.
		_game.Sound += s => _sounds?.Play(s);
		string? localId = null;
		// The mouse player joins under "pc-" plus the computer id. With PlayWithMouse off, localId
		// stays null and the court has no local player.
		if (_cfg.Pong.PlayWithMouse) _game.Join(localId = "pc-" + _cfg.ComputerId, Environment.UserName);
		_court = new PongWindow(_game, _cfg.GuestLinkFor(guest), localId,
			why => _ui.BeginInvoke(new Action(() => CloseCourt(why))),
			() => _settings is { IsDisposed: false, Visible: true });
		// Opened before Show, so the relay announces the guest code and state before anyone sees
		// the QR.
		_relay.Open(_game, guest);
		_court.Show();
	}

	private void CloseCourt(string why)
	{
		// With no court open this only clears the fields, which is what quitting with no court
		// relies on.
		if (_game != null) _relay.Close(_game, why);
		_court?.Dispose();
		_sounds?.Dispose();
		_court = null; _sounds = null; _game = null;
	}

	protected override void ExitThreadCore()
	{
		// The court is closed before the relay is disposed, so its closed state is queued while
		// the relay still runs.
		CloseCourt("quit");
		_relay.Dispose();
		_icon.Visible = false;
		// Quit sets the flag that lets the card really close instead of hiding.
		_card.Quit();
		base.ExitThreadCore();
	}
}

// A small black window with the pairing code and its QR, which a phone opens to pair.
internal sealed class CardForm : Form
{
	private readonly Label _status;
	private bool _quitting;

	public CardForm(ConfigManager cfg)
	{
		Text = "BasicRemote";
		BackColor = Color.Black; ForeColor = Color.White;
		FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(360, 470);
		var code = new Label
		{
			Text = ConfigManager.Pretty(cfg.Code), Dock = DockStyle.Top, Height = 60,
			Font = new Font(FontFamily.GenericMonospace, 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
		};
		// The pairing QR of LinkFor, which carries this PC's own code, unlike the guest link on
		// the court.
		var qr = new PictureBox { Image = PongPainter.MakeQr(cfg.LinkFor()), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill };
		_status = new Label { Dock = DockStyle.Bottom, Height = 50, TextAlign = ContentAlignment.MiddleCenter };
		// The Fill box is added first, so WinForms docks it last and it takes only the space the
		// top and bottom labels leave.
		Controls.Add(qr); Controls.Add(code); Controls.Add(_status);
	}

	public string Status { get => _status.Text; set => _status.Text = value; }

	public void Quit()
	{
		_quitting = true;
		Close();
	}

	// Closing only hides it; Quit ends the program.
	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		if (!_quitting) { e.Cancel = true; Hide(); }
		base.OnFormClosing(e);
	}
}

// The five pong knobs. Each change is raised through the settings, whose listener saves config.ini.
internal sealed class PongSettingsForm : Form
{
	/// <summary>
	/// Two columns: each label, then its control.
	/// </summary>
	private readonly TableLayoutPanel _grid = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
	// The court puts itself back on top every half second; this dialog does the same, more often, to stand over it.
	private readonly System.Windows.Forms.Timer _above = new() { Interval = 40, Enabled = true };

	public PongSettingsForm(PongSettings s)
	{
		Text = "Pong settings";
		TopMost = true;
		FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(300, 150);
		Controls.Add(_grid);
		// Puts the dialog back at the top of the topmost band without moving, resizing or
		// activating it.
		_above.Tick += (_, _) => Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
			Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
		// Each callback writes the value and raises the change by property name; Tray's listener
		// then saves it, and rebuilds the sounds for Volume.
		Number("Paddle size", s.PaddleSize, PongSettings.MinSize, PongSettings.MaxSize, 0.1m, 1,
			v => { s.PaddleSize = v; s.Raise(nameof(PongSettings.PaddleSize)); });
		Number("Volume", s.Volume, 0, 1, 0.05m, 2,
			v => { s.Volume = v; s.Raise(nameof(PongSettings.Volume)); });
		Number("Ball speed", s.BallSpeed, PongSettings.MinSpeed, PongSettings.MaxSpeed, 0.1m, 1,
			v => { s.BallSpeed = v; s.Raise(nameof(PongSettings.BallSpeed)); });
		// With no decimal places the box holds whole numbers, so the cast loses nothing.
		Number("Points to win", s.WinScore, PongSettings.MinWin, PongSettings.MaxWin, 1, 0,
			v => { s.WinScore = (int)v; s.Raise(nameof(PongSettings.WinScore)); });
		var mouse = new CheckBox { Text = "Play with mouse", Checked = s.PlayWithMouse, AutoSize = true };
		mouse.CheckedChanged += (_, _) => { s.PlayWithMouse = mouse.Checked; s.Raise(nameof(PongSettings.PlayWithMouse)); };
		_grid.Controls.Add(mouse);
		_grid.SetColumnSpan(mouse, 2);
	}

	// The timer goes with the dialog, or it would raise a closed dialog.
	protected override void Dispose(bool disposing)
	{
		if (disposing) _above.Dispose();
		base.Dispose(disposing);
	}

	private void Number(string label, double value, double min, double max, decimal step, int decimals, Action<double> set)
	{
		var box = new NumericUpDown
		{
			Minimum = (decimal)min, Maximum = (decimal)max, Increment = step, DecimalPlaces = decimals,
			Value = Math.Round((decimal)value, decimals),
		};
		// Fires on every step of the arrows, so each click saves the config.
		box.ValueChanged += (_, _) => set((double)box.Value);
		_grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		_grid.Controls.Add(box);
	}
}

// The device-code sign-in: the letters and the page to type them on, then a poll every two seconds.
internal sealed class SignInForm : Form
{
	private readonly HmAccount _account;
	private readonly Label _text = new() { Dock = DockStyle.Top, Height = 90, TextAlign = ContentAlignment.MiddleCenter };
	private readonly PictureBox _qr = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
	/// <summary>
	/// Started only once a request exists; Stop and closing end it.
	/// </summary>
	private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
	private HmAccount.QrRequest? _request;
	/// <summary>
	/// Ticks keep coming every two seconds while a poll is still awaited; this flag skips them
	/// until it returns.
	/// </summary>
	private bool _polling;

	public event Action? Done;

	public SignInForm(HmAccount account)
	{
		_account = account;
		Text = "Sign in";
		BackColor = Color.Black; ForeColor = Color.White;
		FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(360, 400);
		_text.Text = "Asking for a code…";
		Controls.Add(_qr); Controls.Add(_text);
		_poll.Tick += (_, _) => Poll();
	}

	/// <summary>
	/// Shown is raised only the first time, so each form asks for a single code.
	/// </summary>
	protected override async void OnShown(EventArgs e)
	{
		base.OnShown(e);
		try { _request = await HmAccount.StartAsync(); }
		catch (Exception x) { _text.Text = x.Message; return; }
		_text.Text = "Open this page anywhere and type " + _request.Letters + "\n" + _request.Link;
		_qr.Image = PongPainter.MakeQr(_request.Link);
		_poll.Start();
	}

	private async void Poll()
	{
		// Also returns after OnFormClosed has dropped the request.
		if (_polling || _request == null) return;
		_polling = true;
		try
		{
			switch (await _account.PollAsync(_request))
			{
				// Done makes Tray save the computer before the form closes. Any other answer, such
				// as still waiting, leaves the timer running.
				case "done": Stop("Signed in."); Done?.Invoke(); Close(); break;
				case "denied": Stop("The sign-in was denied."); break;
				case "expired": Stop("The code has expired."); break;
			}
		}
		catch (Exception x) { Stop(x.Message); }
		finally { _polling = false; }
	}

	private void Stop(string said)
	{
		_poll.Stop();
		// A poll can finish after the form is gone; its label is then left alone.
		if (!IsDisposed) _text.Text = said;
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		_poll.Stop();
		// Drops the request so any tick still pending returns at once.
		_request = null;
		base.OnFormClosed(e);
	}
}
