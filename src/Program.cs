namespace BasicRemote;

using System;

internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		// The copy an update just unpacked only moves the files, then ends.
		if (UpdateService.TryApply(args)) return;
		ConfigManager.Load();
	}
}
