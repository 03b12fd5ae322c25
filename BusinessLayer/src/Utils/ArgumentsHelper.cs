using MSILayer;
using System;
using System.Runtime.InteropServices;

namespace BusinessLayer.Utils
{
    public static class ArgumentsHelper
    {
        /// <summary>
        /// Receives command line arguments as a single string with spaces and converts them to array.
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns>array</returns>
        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            // Splits the string with the Windows shell's quoting rules, so quoted arguments keep
            // their spaces.
            IntPtr argv = Win32Imports.CommandLineToArgvW(commandLine, out argc);
            // Returns null when the native split fails.
            if (argv == IntPtr.Zero)
                return null;
            try
            {
                string[] args = new string[argc];
                for (int i = 0; i < args.Length; i++)
                {
                    // argv is a native array of pointers to wide strings, read one pointer width
                    // at a time.
                    IntPtr temp = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(temp);
                }

                return args;
            }
            finally
            {
                // The block is freed with LocalFree semantics, which FreeHGlobal uses.
                Marshal.FreeHGlobal(argv);
            }
        }
    }
}
