namespace BasicRemote;

using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;

// ---------------------------------------------------------------------------
// PongSounds.cs -- the match's noises: a paddle hit, the ball off a wall, and
// the point tone. They're short square-wave blips generated in memory rather
// than shipped as files, each preloaded so Play() does not block.
// ---------------------------------------------------------------------------
internal sealed class PongSounds : IDisposable
{
	private const double Peak = 0.18;

	private readonly PongSettings _settings;
	private readonly Dictionary<string, SoundPlayer> _players = new();

	public PongSounds(PongSettings settings)
	{
		_settings = settings;
		Rebuild();
	}

	public void Rebuild()
	{
		Clear();
		double vol = _settings.Volume;
		// At zero volume no players are built, so Play finds no key and stays silent.
		if (vol <= 0.001) return;
		try
		{
			// The volume is baked into the samples, so a change in volume only takes effect after
			// Rebuild.
			_players["paddle"] = Make(459, 0.030, vol);
			_players["wall"] = Make(226, 0.025, vol * 0.5);
			// The score tone is long enough to be heard over the other two: 0.14 s at 22050 Hz
			// gives 3087 samples.
			_players["score"] = Make(490, 0.140, vol);
		}
		catch { /* a machine without audio stays silent, not broken */ }
	}

	public void Play(string name)
	{
		try
		{
			// An unknown name, or a sound missing because building it failed, is ignored rather
			// than thrown.
			if (_players.TryGetValue(name, out SoundPlayer? s)) s.Play();
		}
		catch { }
	}

	public void Dispose() => Clear();

	private void Clear()
	{
		foreach (SoundPlayer p in _players.Values) p.Dispose();
		_players.Clear();
	}

	private static SoundPlayer Make(double hz, double seconds, double volume)
	{
		const int rate = 22050;
		// For example, 0.030 s gives 661 samples, which is 1322 bytes of 16-bit mono data.
		int n = (int)(rate * seconds);
		// Samples per cycle, which need not be whole: 22050 / 459 is about 48.04.
		double period = rate / hz;
		double peak = Peak * short.MaxValue * Math.Clamp(volume, 0, 1);
		var stream = new MemoryStream();
		using (var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
		{
			// The RIFF size counts everything after this field, which is the 36 header bytes plus
			// the data.
			w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
			// PCM format, one channel, the sample rate, then the byte rate at two bytes per
			// sample.
			w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
			w.Write((short)2); w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
			for (int i = 0; i < n; i++)
			{
				// The last 0.008 s, about 176 samples, ramp linearly down to zero; every earlier
				// sample stays at full amplitude.
				double env = Math.Min(1.0, (n - i) / (rate * 0.008)); // fade out, no click
				w.Write((short)((i % period < period / 2 ? peak : -peak) * env));
			}
		}
		// Rewound so that SoundPlayer reads the WAV from its start.
		stream.Position = 0;
		var player = new SoundPlayer(stream);
		player.Load();
		return player;
	}
}
