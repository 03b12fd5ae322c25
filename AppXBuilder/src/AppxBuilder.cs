/*
 * Runs external tools to package a prepared folder and to sign the resulting package, reporting
 * progress through a caller-supplied callback. Pack calls makeappx.exe and forwards the lines of
 * its output that contain errors. Sign checks the certificate input, starts SignerSignEx2.exe with
 * a quoted password, and turns a nonzero exit code into an error message. Pack is expected to run
 * first, since Sign takes the package path that Pack produces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BusinessLayer.Common;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Utils;
using VALVINEX.Common.Logging;

namespace AppXBuilder
{
    public class AppxBuilder
    {
        private Action<string, ProgressMessageType> onConversionProgressChanged;

        public AppxBuilder(Action<string, ProgressMessageType> onConversionProgressChanged)
        {
            this.onConversionProgressChanged = onConversionProgressChanged;
        }

        public bool Pack(string installDir, string packageName)
        {
            Logger.Log(LogLevel.Info, "Starting makeappx.exe for " + installDir + " folder.");

            this.onConversionProgressChanged("Creating package for for " + installDir + " folder.",
                ProgressMessageType.Plain);

            // The path is relative, so it resolves against the current working directory. Sign, by
            // contrast, resolves its tool from the assembly's folder.
            var pathToExe = @"lib\makeappx.exe";
            // The pack command overwrites the output (/o), prints verbose output (/v), hashes with
            // SHA256, reads from the /d folder and writes the /p package.
            var args = $"pack /o /v /h SHA256 /d \"{installDir}\" /p \"{packageName}\"";

            var processErrors = "";


            var processOutput = "";
            if (ExternalAppRunner.Run(pathToExe, args, ref processOutput, ref processErrors, 90000) == false)
            {
                this.onConversionProgressChanged("makeappx.exe returned with error:", ProgressMessageType.Plain);

                // On failure, only standard output is scanned. Lines containing "error:" go out as
                // Error messages; all other lines are dropped.
                foreach (var line in processOutput.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Contains("error:"))
                    {
                        this.onConversionProgressChanged(line, ProgressMessageType.Error);
                    }
                }
                return false;
            }

            return true;
        }

        public bool Sign(string appPath, string certPath, string certPassword)
        {
            if (string.IsNullOrWhiteSpace(certPassword))
            {
                onConversionProgressChanged("Please provide certificate password.", ProgressMessageType.Plain);
                return false;
            }

            if (!File.Exists(certPath))
            {
                onConversionProgressChanged("Certificate " + certPath + " does not exist.", ProgressMessageType.Error);
                return false;
            }

            var process = new Process();
            process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"lib\SignerSignEx2.exe");
            // The password is escaped with QuoteArgument, while the two paths are only wrapped in
            // quotes.
            process.StartInfo.Arguments= "\"" + certPath + "\" " + QuoteArgument(certPassword) + " \"" + appPath + "\"";
            // The logged arguments show *** in place of the password.
            Logger.Log(LogLevel.Debug, "Signing tool filename: " + process.StartInfo.FileName + "; Signing arguments: "
                                       + "\"" + certPath + "\" *** \"" + appPath + "\"");

            // We wait until signing ends.
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            // WaitForExit has no timeout here, so a tool that hangs blocks this call.
            process.WaitForExit();

            var exitCode = process.ExitCode;

            if (exitCode != 0)
            {
                // The code is printed in hex, so an exit code of 255 is reported as "0xFF".
                var errorMessage = "Signing method failed with 0x" + exitCode.ToString("X") + " error code.";
                Logger.Log(LogLevel.Info, errorMessage);
                onConversionProgressChanged(errorMessage, ProgressMessageType.Error);
            }

            return exitCode == 0;
        }

        /// <summary>
        /// Quotes a value for the Windows command-line parser. Backslashes that precede a quote are
        /// doubled and the quote is escaped, so ab"c becomes "ab\"c". Trailing backslashes are
        /// doubled so they cannot escape the closing quote, so x\ becomes "x\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
