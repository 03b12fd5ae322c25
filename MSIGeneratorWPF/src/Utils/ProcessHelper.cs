using System.Diagnostics;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Utils
{
    /// <summary>
    /// Starts the programs the screens open (Windows Explorer).
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// Opens Explorer at the folder, or at a file's folder with the file selected; nothing for
        /// a path that does not exist.
        /// </summary>
        public static void RunExplorerAt(string path)
        {
            string arguments;
            if (ZlpIOHelper.DirectoryExists(path))
                arguments = "\"" + path + "\"";
            else if (ZlpIOHelper.FileExists(path))
                arguments = "/select,\"" + path + "\"";
            else
                return;

            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true })?.Close();
        }
    }
}
