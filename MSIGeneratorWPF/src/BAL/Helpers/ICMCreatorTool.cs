/*
 * Finds and launches an external recorder program through one shared instance, and later asks it
 * to close. The executable is looked up in two places each time it is needed, and Start keeps the
 * process handle that StopRecording acts on, so both calls must go through the same instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using VALVINEX.Common.Logging;

namespace BusinessLayer.ExternalTools
{
    /// <summary>
    /// The documentation recorder (DocuGenerator, GeneralConfiguration.DocuGeneratorExe) that runs
    /// beside a capture, found beside this program or in the DocuGeneratorDirName folder beside
    /// this program's folder.
    /// </summary>
    public class ICMCreatorTool
    {
        private Process process;

        public static ICMCreatorTool Instance { get; } = new ICMCreatorTool();

        public bool IsAvailible
        {
            get { return ExePath != null; }
        }

        private static string ExePath
        {
            get
            {
                // With no executable name configured, the recorder counts as unavailable and Start
                // only logs a warning.
                if (string.IsNullOrEmpty(GeneralConfiguration.DocuGeneratorExe))
                {
                    return null;
                }
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The first candidate that exists wins: for a base directory C:\App\bin\ they are
                // C:\App\bin\<exe>, then C:\App\<dir>\<exe>; a null folder name drops that
                // segment.
                return new[]
                    {
                        Path.Combine(baseDirectory, GeneralConfiguration.DocuGeneratorExe),
                        Path.Combine(Path.GetDirectoryName(baseDirectory.TrimEnd(Path.DirectorySeparatorChar)) ?? baseDirectory,
                            GeneralConfiguration.DocuGeneratorDirName ?? string.Empty, GeneralConfiguration.DocuGeneratorExe)
                    }
                    .FirstOrDefault(File.Exists);
            }
        }

        /// <summary>Starts recording; without the recorder nothing starts (logged).</summary>
        public void Start()
        {
            var exe = ExePath;
            if (exe == null)
            {
                Logger.Log(LogLevel.Warning, "DocuGenerator not found: " + GeneralConfiguration.DocuGeneratorExe);
                return;
            }
            process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        }

        /// <summary>Asks the running recorder to end.</summary>
        public void StopRecording()
        {
            // Only a process that is still running gets the close request; the handle is cleared
            // either way, so a second call does nothing.
            if (process != null && !process.HasExited)
            {
                process.CloseMainWindow();
            }
            process = null;
        }
    }
}
