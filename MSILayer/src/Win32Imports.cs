using System;
using System.Runtime.InteropServices;

namespace MSILayer
{
	public static class Win32Imports
	{
		/// <summary>
		/// Splits a command line as the shell does. The returned block is one allocation that the
		/// caller frees.
		/// </summary>
		[DllImport("shell32.dll", SetLastError = true)]
		public static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);
	}
}
