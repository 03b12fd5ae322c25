/*
 * Imports the Win32 GetWindowRect function and the Rect struct it fills with a window's left, top,
 * right and bottom screen edges.
 */
using System;
using System.Runtime.InteropServices;

namespace VALVINEX.Common.UI.Feedback
{
    internal class User32
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
