/*
 * Extends Window to remove the minimize and maximize buttons by clearing their bits in the native
 * window style through user32.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs.Windows
{
	internal static class WindowExtensions
	{
		private const int GWL_STYLE = -16;
		private const int WS_MAXIMIZEBOX = 0x00010000;
		private const int WS_MINIMIZEBOX = 0x00020000; // Minimize button

		[DllImport("user32.dll")]
		private static extern int GetWindowLong(IntPtr hwnd, int index);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

		internal static void HideMinimizeAndMaximizeButtons(this Window window)
		{
			// The handle is zero until the native window exists, so call this after that, for
			// example from SourceInitialized or later.
			IntPtr hwnd = new WindowInteropHelper(window).Handle;
			int currentStyle = GetWindowLong(hwnd, GWL_STYLE);

			SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
		}
	}
}
