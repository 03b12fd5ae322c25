/*
 * Runs a bundled 7z.exe as a hidden child process to build zip archives and to extract archives,
 * blocking until it exits and mapping its exit code onto SevenZipErrCodes. Each public method
 * builds a command line with a private argument builder, starts the process and waits without a
 * timeout. ZipContent adds a folder's entries one by one into the same archive through repeated
 * Zip calls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    public static class SevenZip
    {
        /// <summary>
        /// Each value is written as the number after -mx, so Fast gives "-mx3".
        /// </summary>
        public enum CompressionLevel
        {
            Copy = 0,
            Fastest = 1,
            Fast = 3,
            Normal = 5,
            Maximum = 7,
            Ultra = 9
        }

        /// <summary>
        /// Values from 0 to 255 are the tool's exit codes. FileNotExists and UnknownExitCode are
        /// produced here, the latter for any exit code not listed.
        /// </summary>
        public enum SevenZipErrCodes
        {
            FileNotExists = -2,
            UnknownExitCode = -1,
            NoError = 0,
            Warning = 1,
            Fatal = 2,
            CMDError = 7,
            NotEnoughMemory = 8,
            StoppedByUser = 255
        }

        /// <summary>
        /// Default adds no -t switch; the other values add one through GetArchiveExtension.
        /// </summary>
        public enum UnZipFormat
        {
            Default = 0,
            TopLevel = 1,
            _7Z = 2,
            Zip = 3,
            Cab = 4,
            Rar = 5
        }

        /// <summary>
        /// Picks the x64 or x32 copy under Tools\7Zip in the application base directory, based on
        /// the bitness of the operating system rather than of the process.
        /// </summary>
        public static string SevenZipPath
        {
            get
            {
                return Environment.Is64BitOperatingSystem
                           ? AppDomain.CurrentDomain.BaseDirectory + @"\Tools\7Zip\x64\7z.exe"
                           : AppDomain.CurrentDomain.BaseDirectory + @"\Tools\7Zip\x32\7z.exe";
            }
        }

        /// <summary>
        /// Adds source to archive in zip format at the given level, using the executable's folder
        /// as the working directory.
        /// </summary>
        public static SevenZipErrCodes Zip(String source, String archive, CompressionLevel level = CompressionLevel.Fastest)
        {
            Logger.Log(LogLevel.Debug, "ZIP. Source: '{0}'. Target: '{1}'. Level: {2}", source, archive, level);

            string workingDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(SevenZipPath);

            Logger.Log(LogLevel.Debug, "WORKING Directory PATH: '{0}'", workingDir);

            // WaitForExit has no timeout, so a hung 7z blocks the caller.
            var process = Process.Start(new ProcessStartInfo(SevenZipPath, ZipArguments(source, archive, level))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                WorkingDirectory = workingDir
            });
            process.WaitForExit();

            // Exit codes outside the enum collapse to UnknownExitCode, so exit code 3 becomes -1.
            var err = (SevenZipErrCodes)(Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode) ? process.ExitCode : (int)SevenZipErrCodes.UnknownExitCode);
            Logger.Log(LogLevel.Debug, "ZIP finished. Return code: {0}", err);
            return err;
        }

        /// <summary>
        /// A file source is zipped directly; a missing source returns FileNotExists without
        /// starting 7z.
        /// </summary>
        public static SevenZipErrCodes ZipContent(string source, string archive, CompressionLevel level = CompressionLevel.Fastest)
        {
            Logger.Log(LogLevel.Debug, "ZIP content. Source: '{0}'. Target: '{1}'. Level: {2}", source, archive, level);

            if (!ZlpIOHelper.DirectoryExists(source))
            {
                if (!ZlpIOHelper.FileExists(source))
                    return SevenZipErrCodes.FileNotExists;

                return Zip(source, archive, level);
            }

            // For a folder, each top-level file and subfolder is passed to Zip separately, so the
            // folder itself is never handed to 7z. An empty folder returns NoError without running
            // anything.
            var srcDirInfo = new ZlpDirectoryInfo(source);

            var exitCode = SevenZipErrCodes.NoError;
            foreach (var file in srcDirInfo.GetFiles())
            {
                var err = Zip(file.FullName, archive, level);
                // The first result other than NoError is kept, except that a Warning can still be
                // replaced: Warning then Fatal gives Fatal, while Fatal then Warning stays Fatal.
                if ((exitCode == SevenZipErrCodes.NoError || exitCode == SevenZipErrCodes.Warning))
                {
                    if (err != SevenZipErrCodes.NoError)
                        exitCode = err;
                }
            }

            foreach (var dir in srcDirInfo.GetDirectories())
            {
                var err = Zip(dir.FullName, archive, level);
                if ((exitCode == SevenZipErrCodes.NoError || exitCode == SevenZipErrCodes.Warning))
                {
                    if (err != SevenZipErrCodes.NoError)
                        exitCode = err;
                }
            }

            Logger.Log(LogLevel.Debug, "ZIP content finished. Return code: {0}", exitCode);

            return exitCode;
        }

        /// <summary>
        /// workDir overrides the working directory, which otherwise is the executable's folder. The
        /// archive is checked first, so a missing file returns FileNotExists without running 7z.
        /// </summary>
        public static SevenZipErrCodes UnZip(String archive, String extractDir, UnZipFormat type = UnZipFormat.Default, string workDir = null)
        {
            Logger.Log(LogLevel.Verbose, "UNZIP. Archive: '{0}'. ExtractDir: '{1}'. ArchiveType: {2}", archive, extractDir, type);

            string workingDir = workDir ?? ZlpPathHelper.GetDirectoryPathNameFromFilePath(SevenZipPath);
            
            Logger.Log(LogLevel.Verbose, "WORKING Directory PATH: '{0}'", workingDir);

            if (!ZlpIOHelper.FileExists(archive))
            {
                Logger.Log(LogLevel.Verbose, "SevenZip.UnZip: File " + archive + " doesn't exist.");
                return SevenZipErrCodes.FileNotExists;
            }

            var process = Process.Start(new ProcessStartInfo(SevenZipPath, UnZipArguments(archive, extractDir, type))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                WorkingDirectory = workingDir
            });

            process.WaitForExit();

            Logger.Log(LogLevel.Verbose, string.Format("Unzip file completed: {0}; Exit code: {1}", archive, process.ExitCode));

            var err = (SevenZipErrCodes)(Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode) ? process.ExitCode : (int)SevenZipErrCodes.UnknownExitCode);
            if (err != SevenZipErrCodes.NoError)
            {
                Logger.Log(LogLevel.Verbose, "Zip return code: {0}", err);
            }

            return err;
        }

        /// <summary>
        /// Unlike UnZip, this neither checks that the archive exists nor sets a working directory,
        /// so the process starts in the caller's current directory.
        /// </summary>
        public static SevenZipErrCodes UnZipSingleFile(String archive, string fileName, String extractDir, UnZipFormat type = UnZipFormat.Default)
        {
            var process = Process.Start(new ProcessStartInfo(SevenZipPath, UnZipSingleFileArguments(archive, fileName, extractDir, type))
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            });

            process.WaitForExit();

            if (!Enum.IsDefined(typeof(SevenZipErrCodes), process.ExitCode))
                return SevenZipErrCodes.UnknownExitCode;

            return (SevenZipErrCodes)process.ExitCode;
        }
        
        /// <summary>
        /// "x" extracts with folder paths into extractDir, and -y answers yes to any prompt, such
        /// as overwriting.
        /// </summary>
        static string UnZipArguments(String archive, String extractDir, UnZipFormat type = UnZipFormat.Default )
        {
            var res = "x \"" + archive + "\" -o\"" + extractDir + "\" -y";
            if (type != UnZipFormat.Default)
            {
                res += " -t" + GetArchiveExtension(type);
            }

            Logger.Log(LogLevel.Debug, "UNZIP arguments: '{0}'", res);
            return res;
        }

        /// <summary>
        /// "e" extracts just fileName into extractDir without its folder path.
        /// </summary>
        static string UnZipSingleFileArguments(string archive, string fileName, string extractDir, UnZipFormat type = UnZipFormat.Default)
        {
            var res = "e \"" + archive + "\" \"" + fileName + "\" -o\"" + extractDir + "\" -y";
            if (type != UnZipFormat.Default)
            {
                res += " -t" + GetArchiveExtension(type);
            }

            Logger.Log(LogLevel.Debug, "UNZIP arguments: '{0}'", res);
            return res;
        }

        /// <summary>
        /// -tzip fixes the format as zip whatever the archive's extension; the level is formatted
        /// with the invariant culture so the digit never depends on the locale.
        /// </summary>
        static string ZipArguments(string source, string archive, CompressionLevel level = CompressionLevel.Fastest )
        {
            var res = "a \"" + archive + "\" -tzip -mx" + ((int)level).ToString(NumberFormatInfo.InvariantInfo) + " -stl -mcu=on \"" + source + "\"";

            Logger.Log(LogLevel.Debug, "UNZIP arguments: '{0}'", res);
            return res;
        }
        
        /// <summary>
        /// The builders above skip Default, so it never reaches here from them; TopLevel and
        /// Default both map to "*".
        /// </summary>
        static string GetArchiveExtension(UnZipFormat type)
        {
            switch (type)
            {
                case UnZipFormat.TopLevel: return "*";
                case UnZipFormat._7Z: return "7z";
                case UnZipFormat.Zip: return "zip";
                case UnZipFormat.Cab: return "cab";
                case UnZipFormat.Rar: return "rar";
                default: return "*";
            }
        }
    }
}
