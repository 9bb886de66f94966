namespace BasicRemote;

using System;

// ---------------------------------------------------------------------------
// PongSettings.cs -- the knobs the user can turn. Every setter bounds its
// value to the legal range, so values from any source can be assigned as-is.
// ---------------------------------------------------------------------------
internal sealed class PongSettings
{
	/// <summary>
	/// Each range is inclusive, and a setter snaps any value outside it to the nearest end.
	/// </summary>
	public const double MinSize = 0.5, MaxSize = 2.0;   // paddle height multiplier
	public const double MinSpeed = 0.6, MaxSpeed = 1.6; // ball speed scale
	public const int MinWin = 3, MaxWin = 21;           // points to win the match

	private double _size = 1.0;
	private double _volume = 0.3;
	private double _speed = 1.0;
	private int _win = 11;

	public double PaddleSize
	{
		get => _size;
		// NaN and the infinities would slip through Clamp unchanged, so a non-finite value falls
		// back to the default instead.
		set => _size = double.IsFinite(value) ? Math.Clamp(value, MinSize, MaxSize) : 1.0;
	}
	public double Volume
	{
		get => _volume;
		set => _volume = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.3;
	}
	public double BallSpeed
	{
		get => _speed;
		set => _speed = double.IsFinite(value) ? Math.Clamp(value, MinSpeed, MaxSpeed) : 1.0;
	}
	public int WinScore
	{
		get => _win;
		// An int is always finite, so clamping alone is enough here.
		set => _win = Math.Clamp(value, MinWin, MaxWin);
	}
	public bool PlayWithMouse { get; set; } = true;

	public event Action<string>? Changed;
	/// <summary>
	/// Nothing here fires Changed on its own; a caller that edits a property has to call Raise for
	/// listeners to hear it.
	/// </summary>
	public void Raise(string what) => Changed?.Invoke(what);
}
