/*
 * Zips a folder into one archive with Ionic.Zip, logging the three paths first. The output folder
 * is created when missing, and the archive is saved to that folder joined with the output file
 * name.
 */
using System.IO;
using Ionic.Zip;
using VALVINEX.Common.Logging;

namespace VALVINEX.Common.UI.Feedback
{
    public static class ArchiveHelper
    {
        public static void ArchiveFolder(string sourceFolder, string outputFile, string outputFolder)
        {
            Logger.Log(LogLevel.Info, $"sourceFolder<{sourceFolder}>, outputFile<{outputFile}>, outputFolder<{outputFolder}>");

            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            using (var zip = new ZipFile())
            {
                zip.AddDirectory(sourceFolder);
                zip.Save(Path.Combine(outputFolder, outputFile));
            }
        }
    }
}
