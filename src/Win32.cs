namespace BasicRemote;

using System;
using System.Runtime.InteropServices;

// ---------------------------------------------------------------------------
// Win32.cs -- the user32 calls the court makes: placing a window on top, and
// handing synthetic keys to SendInput.
// ---------------------------------------------------------------------------
internal static class Win32
{
	public static readonly IntPtr HWND_TOPMOST = new(-1);
	public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
	public const int VK_ESCAPE = 0x1B, VK_UP = 0x26, VK_DOWN = 0x28;

	private const uint INPUT_KEYBOARD = 1, KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern uint SendInput(uint count, INPUT[] inputs, int size);

	[StructLayout(LayoutKind.Sequential)]
	public struct KEYBDINPUT
	{
		public ushort wVk, wScan;
		public uint dwFlags, time;
		public IntPtr dwExtraInfo;
	}

	// The union in INPUT is as large as its mouse member, eight bytes more than the keyboard one.
	[StructLayout(LayoutKind.Sequential)]
	public struct INPUT
	{
		public uint type;
		public KEYBDINPUT ki;
		private long _mouseTail;
	}

	public static INPUT Key(int vk, bool up, bool extended) => new()
	{
		type = INPUT_KEYBOARD,
		ki = new KEYBDINPUT
		{
			wVk = (ushort)vk,
			dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (extended ? KEYEVENTF_EXTENDEDKEY : 0),
		},
	};

	public static uint Send(INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
}
