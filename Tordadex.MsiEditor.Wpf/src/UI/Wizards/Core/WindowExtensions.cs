/*
 * Hides both the minimize and the maximize button of a window: it reads the window's Win32 style
 * and writes it back with those two bits cleared.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.Core
{
    internal static class WindowExtensions
    {
        private const int GWL_STYLE = -16;

        private const int WS_MAXIMIZEBOX = 0x10000;

        private const int WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// Hides the minimize and maximize buttons.
        /// </summary>
        /// <param name="window">The window.</param>
        internal static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            // The native handle exists only once the window's source is initialized; called
            // earlier, the handle is zero and both calls fail.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Every other style bit is kept.
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }
    }
}
