using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using VALVINEX.Common.Logging;

namespace BusinessLayer.ExternalTools
{
    /// <summary>
    /// Starts the MSI editor (014, GeneralConfiguration.MsiEditorExe) on a package and a transform.
    /// </summary>
    public static class MsiEditorTool
    {
        /// <summary>
        /// Opens the package with the transform in the editor ("-mst &lt;package&gt; &lt;transform&gt;"), found beside
        /// this program or in the MsiEditorDirName folder beside this program's folder; false when there is none.
        /// </summary>
        public static bool StartEditor(string mstPath, string msiPath)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var editor = new[]
                {
                    Path.Combine(baseDirectory, GeneralConfiguration.MsiEditorExe),
                    Path.Combine(Path.GetDirectoryName(baseDirectory.TrimEnd(Path.DirectorySeparatorChar)) ?? baseDirectory,
                        GeneralConfiguration.MsiEditorDirName, GeneralConfiguration.MsiEditorExe)
                }
                .FirstOrDefault(File.Exists);
            if (editor == null)
            {
                Logger.Log(LogLevel.Warning, "MSI editor not found: " + GeneralConfiguration.MsiEditorExe);
                return false;
            }

            Process.Start(new ProcessStartInfo(editor, $"-mst \"{msiPath}\" \"{mstPath}\"") { UseShellExecute = false })?.Dispose();
            return true;
        }
    }
}
