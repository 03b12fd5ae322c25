/*
 * Runner.Run launches a built executable from the test's base folder with its standard input
 * closed and returns its exit code, with stdout and stderr captured as one string. NewFolder makes
 * a fresh, uniquely named temp folder. A test can pass that folder back to Run as the child's
 * TMPDIR, so each run's temp files stay apart.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ConsolePrograms.Tests
{
    /// <summary>Starts a built program under Mono as a user does, with MONO_IOMAP=all.</summary>
    internal static class Runner
    {
        public static int Run(string exe, string arguments, out string output, string tempFolder = null)
        {
            // Only the executable path is quoted, because the base folder may contain spaces;
            // arguments are appended as given, so callers quote their own.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (tempFolder != null)
            {
                // the program's temp files land here, apart from other test runs'
                info.EnvironmentVariables["TMPDIR"] = tempFolder;
            }
            using (var process = Process.Start(info))
            {
                // Closing stdin at once means a program that reads input sees end of stream
                // instead of waiting for it.
                process.StandardInput.Close();
                // Stderr is drained in the background while stdout is read, so neither pipe can
                // fill and stall the child; the stderr text goes after the stdout text.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
