/*
 * Removes the minimize button from a WPF window by clearing WS_MINIMIZEBOX in its Win32 window
 * style. The maximize button and every other style bit stay as they were.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    internal static class WindowExtensions
    {
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// Hides the minimize button.
        /// </summary>
        internal static void DisableMinimizeButton(this Window window)
        {
            // The handle is zero until the window's source is initialized, so call this from
            // SourceInitialized on.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_MINIMIZEBOX);
        }
    }
}
