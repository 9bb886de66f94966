using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
namespace BasicRemote;

/// <summary>
/// One pong match. The court is <c>1200 x 800</c>, with walls at <c>y = 108..792</c> and the two
/// paddles at <c>x = 40..56</c> and <c>1144..1160</c>. Paddle position is therefore independent of
/// monitor size: windows and screens are renderers, not physics spaces.
///
/// Threading. <see cref="Update"/> is called from a step loop and
/// <see cref="Join"/> / <see cref="SetPad"/> / <see cref="Leave"/> from network callbacks; everything
/// is under <c>_gate</c>. Consumers observe a value <see cref="Frame"/>, and the events fire
/// <em>after</em> the lock is released.
/// </summary>
internal sealed class PongGame
{
    public const double Width = 1200, Height = 800;
    public const double WallTop = 108, WallBottom = 792, WallThickness = 8;
    public const double PaddleHBase = 120, PaddleW = 16, PaddleInset = 40;
    public const double BallSize = 16;
    public const double ServeDelay = 1.0, OverDelay = 4.0;
    const double StartSpeed = 520, TopSpeed = 1150;
    const double SpeedUp = 1.06, MaxBounce = 1.0;
    const double PadFollow = 26, PadTopSpeed = 3200;

    public enum Phase { Waiting, Serve, Play, Over }

    // Value equality: two snapshots of the same state compare equal.
    public readonly record struct Frame(Phase Phase, double BallX, double BallY,
        double Pad0, double Pad1, double PadH,
        int Score0, int Score1, string Name0, string Name1, bool Human0, bool Human1,
        int Winner, bool OpenSeat);

    readonly System.Random _rng;
    readonly PongSettings _set;
    readonly object _gate = new();

    readonly List<(string Id, string Name)> _roster = [];
    readonly string?[] _seat = new string?[2];
    readonly int[] _score = new int[2];
    readonly double[] _pad = { 400, 400 };
    readonly double[] _want = { .5, .5 };       // 0..1 of the travel range

    Phase _phase = Phase.Waiting;
    double _timer, _bx = 600, _by = 400, _vx, _vy, _speed = StartSpeed;
    int _serveTo = 1, _winner = -1;
    readonly List<string> _sounds = [];
    double _lastPadH = -1;          // PaddleH tracking: a settings change keeps pads inside the court
    bool _changed;

    public event Action? Changed;
    public event Action<string>? Sound;

    public PongGame(System.Random? rng = null, PongSettings? settings = null)
    {
        _rng = rng ?? new System.Random();
        _set = settings ?? new PongSettings();
    }

    /// <summary>Current paddle height from the settings.</summary>
    public double PaddleH => PaddleHBase * _set.PaddleSize;
    public int Humans { get { lock (_gate) return (_seat[0] != null ? 1 : 0) + (_seat[1] != null ? 1 : 0); } }

    // ---- members -------------------------------------------------------------------------------

    /// <summary>Join, or refresh the display name at the same seat.</summary>
    public void Join(string id, string name)
    {
        lock (_gate)
        {
            int i = _roster.FindIndex(r => r.Id == id);
            if (i < 0) { _roster.Add((id, name)); Reseat(); }
            else if (_roster[i].Name != name) { _roster[i] = (id, name); _changed = true; }
        }
        Flush();
    }

    public void Leave(string id)
    {
        lock (_gate) if (_roster.RemoveAll(r => r.Id == id) > 0) Reseat();
        Flush();
    }

    /// <summary>Every phone leaves the court at once, so no seat is handed on and the match goes
    /// back to waiting.</summary>
    public void LeaveAll()
    {
        lock (_gate) { _roster.Clear(); Reseat(); }
        Flush();
    }

    /// <summary>Paddle target for a session, as a fraction 0..1 of the travel range; the paddle
    /// follows it smoothly.</summary>
    public void SetPad(string id, double y01)
    {
        // NaN or infinity from the network is dropped rather than clamped, because Math.Clamp
        // would pass NaN through.
        if (!double.IsFinite(y01)) return;
        lock (_gate)
        {
            // Ids without a seat are ignored, so spectators cannot move a paddle.
            for (int s = 0; s < 2; s++)
                if (_seat[s] == id) _want[s] = Math.Clamp(y01, 0, 1);
        }
    }

    // ---- simulation ----------------------------------------------------------------------------

    public void Update(double dt)
    {
        if (!double.IsFinite(dt) || dt <= 0) return;
        // A stall stepped as one lump could let the ball clear a paddle entirely.
        dt = Math.Min(dt, 0.05);
        lock (_gate)
        {
            // A paddle size change clamps both pads back inside the court.
            double h = PaddleH;
            // The first Update always enters, because _lastPadH starts at -1; later it fires only
            // when PaddleSize changes.
            if (Math.Abs(h - _lastPadH) > 1e-9)
            {
                if (_lastPadH >= 0) _changed = true;   // first pass just records
                _lastPadH = h;
                _pad[0] = PadLimit(_pad[0]);
                _pad[1] = PadLimit(_pad[1]);
            }

            for (int s = 0; s < 2; s++)
                if (_seat[s] != null) FollowFinger(s, dt);

            switch (_phase)
            {
                case Phase.Serve:
                    _timer -= dt;
                    if (_timer <= 0) Launch();
                    break;

                case Phase.Play:
                    StepBall(dt);
                    break;

                case Phase.Over:
                    _timer -= dt;
                    if (_timer <= 0) NewMatch();
                    break;
            }
        }
        Flush();
    }

    public Frame GetFrame()
    {
        lock (_gate)
            return new Frame(_phase, _bx, _by, _pad[0], _pad[1], PaddleH,
                _score[0], _score[1], NameOf(0), NameOf(1), _seat[0] != null, _seat[1] != null,
                _winner, _seat[0] == null || _seat[1] == null);
    }

    /// <summary>Machine-readable state for the host UI.</summary>
    public object Describe(string host)
    {
        lock (_gate) return new
        {
            game = "pong", host, running = true,
            phase = _phase.ToString().ToLowerInvariant(),
            seats = _seat.Select(s => s ?? "").ToArray(),
            names = new[] { NameOf(0), NameOf(1) },
            score = new[] { _score[0], _score[1] },
            winScore = _set.WinScore,
            paddleSize = Math.Round(PaddleH / (WallBottom - WallTop), 4)
        };
    }

    /// <summary>
    /// A seated id missing from the roster shows as "Phone"; an empty seat shows as "".
    /// </summary>
    string NameOf(int s) => _seat[s] is string id
        ? (_roster.FindIndex(r => r.Id == id) is int i && i >= 0 ? _roster[i].Name : "Phone") : "";

    // ---- game logic ----------------------------------------------------------------------------

    /// <summary>First come, first served. When a seat frees while someone else is still waiting on
    /// a phone, that waiter takes it and a fresh match starts -- nobody is told to leave, and 1-v-1
    /// is always two players where they exist.</summary>
    void Reseat()
    {
        bool promoted = false;
        // Seats held by ids no longer in the roster are cleared first, so the fill loop below can
        // give them to waiting phones in join order.
        for (int s = 0; s < 2; s++)
            if (_seat[s] != null && !_roster.Any(r => r.Id == _seat[s])) _seat[s] = null;

        foreach (var r in _roster)
        {
            if (_seat[0] == r.Id || _seat[1] == r.Id) continue;
            // Seat 0 fills before seat 1; the loop stops once both are taken, and later roster
            // entries wait.
            int free = _seat[0] == null ? 0 : _seat[1] == null ? 1 : -1;
            if (free < 0) break;
            _seat[free] = r.Id;
            promoted = true;
        }

        // A new match starts only when this call seated someone. A name refresh or a departing
        // spectator leaves the running score alone.
        if (_seat[0] != null && _seat[1] != null)
        {
            if (promoted) NewMatch();
        }
        else
        {
            // With fewer than two players the score resets and the ball parks, even mid-match.
            _phase = Phase.Waiting;
            _score[0] = _score[1] = 0; _winner = -1;
            ParkBall();
        }
        _changed = true;
    }

    void NewMatch()
    {
        _score[0] = _score[1] = 0;
        _winner = -1;
        _serveTo = _rng.Next(2);
        StartServe();
    }

    void StartServe()
    {
        _phase = Phase.Serve;
        _timer = ServeDelay;
        _speed = StartSpeed * _set.BallSpeed;
        _vx = _vy = 0;
        ParkBall();
        _changed = true;
    }

    void ParkBall()
    {
        _bx = Width / 2; _by = (WallTop + WallBottom) / 2;
        _vx = _vy = 0;
    }

    void Launch()
    {
        // Serve angle is uniform in plus or minus 0.45 rad (about 26 degrees) so a serve never
        // starts near vertical.
        double angle = (_rng.NextDouble() * 2 - 1) * 0.45;
        double dir = _serveTo == 1 ? 1 : -1;
        _speed = StartSpeed * _set.BallSpeed;
        _vx = dir * _speed * Math.Cos(angle);
        _vy = _speed * Math.Sin(angle);
        _phase = Phase.Play;
        _changed = true;
    }

    double PadLimit(double y) => Math.Clamp(y, WallTop + PaddleH / 2, WallBottom - PaddleH / 2);

    void FollowFinger(int s, double dt)
    {
        // Maps 0..1 onto the paddle centre's travel, so 0 puts the paddle top on WallTop and 1
        // puts its bottom on WallBottom.
        double target = WallTop + PaddleH / 2 + _want[s] * (WallBottom - WallTop - PaddleH);
        // Exponential approach: each step closes the fraction 1 - e^(-26 dt) of the gap,
        // independent of frame rate. At dt = 1/60 that is about 35%. The clamp below keeps it
        // under PadTopSpeed.
        double want = (target - _pad[s]) * (1 - Math.Exp(-PadFollow * dt));
        double max = PadTopSpeed * dt;
        _pad[s] = PadLimit(_pad[s] + Math.Clamp(want, -max, max));
    }

    /// <summary>Sub-stepped so a long stall cannot tunnel the ball through a paddle.</summary>
    void StepBall(double dt)
    {
        // Sub-steps of at most 4 ms. At the 0.05 s cap that is 13 steps, so even at 1150 units/s
        // the ball moves under 5 units per step, less than the 16-unit paddle width.
        int steps = Math.Max(1, (int)Math.Ceiling(dt / 0.004));
        double h = dt / steps;
        double r = BallSize / 2;

        // The phase check stops stepping once a point is scored, so a parked ball is not moved
        // again in the same Update.
        for (int i = 0; i < steps && _phase == Phase.Play; i++)
        {
            _bx += _vx * h;
            _by += _vy * h;

            if (_by - r < WallTop) { _by = WallTop + r; if (_vy < 0) _vy = -_vy; _sounds.Add("wall"); }
            else if (_by + r > WallBottom) { _by = WallBottom - r; if (_vy > 0) _vy = -_vy; _sounds.Add("wall"); }

            if (_vx < 0 && Touches(0)) Bounce(0);
            else if (_vx > 0 && Touches(1)) Bounce(1);

            if (_bx + r < 0) Point(1);
            else if (_bx - r > Width) Point(0);
        }
    }

    bool Touches(int s)
    {
        double r = BallSize / 2;
        // Seat 0 spans x 40..56 and seat 1 spans 1144..1160; the front is the face the ball meets.
        double front = s == 0 ? PaddleInset + PaddleW : Width - PaddleInset - PaddleW,
               back = s == 0 ? PaddleInset : Width - PaddleInset;
        bool inX = s == 0 ? (_bx - r <= front && _bx + r >= back) : (_bx + r >= front && _bx - r <= back);
        return inX && Math.Abs(_by - _pad[s]) <= PaddleH / 2 + r;
    }

    void Bounce(int s)
    {
        double r = BallSize / 2;
        // Hit offset normalised to -1..1 over the paddle half-height plus ball radius. With
        // PaddleH 120, r 8 and an edge hit 68 below centre, rel = 1 and the angle is MaxBounce,
        // about 57 degrees.
        double rel = Math.Clamp((_by - _pad[s]) / (PaddleH / 2 + r), -1.0, 1.0);
        // Each return multiplies speed by 1.06, capped at TopSpeed scaled by the same BallSpeed
        // factor as the serve: from 520 it reaches 1150 after about 14 hits.
        _speed = Math.Min(TopSpeed * _set.BallSpeed, _speed * SpeedUp);
        double angle = rel * MaxBounce;
        double dir = s == 0 ? 1 : -1;
        _vx = dir * _speed * Math.Cos(angle);
        _vy = _speed * Math.Sin(angle);
        // Pushes the ball just clear of the paddle face (x = 64 or 1136) so the next sub-step
        // cannot touch the same paddle again; the velocity sign test in StepBall is a second
        // guard.
        _bx = s == 0 ? (PaddleInset + PaddleW + r) : (Width - PaddleInset - PaddleW - r);
        _sounds.Add("paddle");
    }

    void Point(int scorer)
    {
        _score[scorer]++;
        _sounds.Add("score");
        _changed = true;
        if (_score[scorer] >= _set.WinScore)
        {
            _phase = Phase.Over; _winner = scorer;
            _timer = OverDelay; ParkBall();
        }
        else
        {
            // The player who was scored on serves.
            _serveTo = 1 - scorer;
            StartServe();
        }
    }

    /// <summary>
    /// Events are raised outside the lock, so handlers may call back into the game, for example
    /// GetFrame, without deadlocking.
    /// </summary>
    void Flush()
    {
        bool changed; string[] sounds;
        lock (_gate)
        {
            changed = _changed; _changed = false;
            // Sounds are copied and cleared under the lock, so each cue fires exactly once even
            // when Update and network calls flush concurrently.
            sounds = _sounds.Count == 0 ? System.Array.Empty<string>() : _sounds.ToArray();
            _sounds.Clear();
        }
        foreach (var s in sounds) Sound?.Invoke(s);
        if (changed) Changed?.Invoke();
    }
}

/// <summary>
/// Maps the court onto a screen of <c>W x H</c> pixels with square pixels: the court is centred,
/// leaves a margin band of 13% of the width on each side and uses at most 94% of the height.
/// </summary>
internal readonly struct PongLayout
{
    public readonly int W, H;
    public readonly double S, Ox, Oy;

    public PongLayout(int w, int h)
    {
        W = w; H = h;
        double band = w * 0.13;
        // Scale is the smaller of the width fit, 74% of w, and the height fit, 94% of h. For
        // 1920x1080 that is min(1.184, 1.269) = 1.184.
        S = Math.Min((w - 2 * band) / PongGame.Width, h * 0.94 / PongGame.Height);
        Ox = (w - PongGame.Width * S) / 2;
        Oy = (h - PongGame.Height * S) / 2;
    }
    public double CourtRight => Ox + PongGame.Width * S;
    public double PadFromY(double y, double padH)
    {
        double top = Oy + (PongGame.WallTop + padH / 2) * S;
        double span = (PongGame.WallBottom - PongGame.WallTop - padH) * S;
        // Inverse of FollowFinger's mapping. If the travel span is at most one pixel, it returns
        // the middle to avoid dividing by almost zero.
        return span > 1 ? Math.Clamp((y - top) / span, 0, 1) : .5;
    }
    public Rectangle R(double x, double y, double rw, double rh)
    {
        int x0 = (int)Math.Round(Ox + x * S), y0 = (int)Math.Round(Oy + y * S);
        int x1 = (int)Math.Round(Ox + (x + rw) * S), y1 = (int)Math.Round(Oy + (y + rh) * S);
        // Width and height are at least 1 pixel, so tiny scales still draw something.
        return new Rectangle(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }
    public Rectangle Paddle(int seat, double centerY, double padH)
    {
        double px = seat == 0 ? PongGame.PaddleInset : PongGame.Width - PongGame.PaddleInset - PongGame.PaddleW;
        return R(px, centerY - padH / 2, PongGame.PaddleW, padH);
    }
    public Rectangle Ball(double x, double y) => R(x - PongGame.BallSize / 2, y - PongGame.BallSize / 2, PongGame.BallSize, PongGame.BallSize);
}
