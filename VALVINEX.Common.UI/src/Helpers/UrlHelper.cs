using VALVINEX.Common.MessageBox;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace VALVINEX.Common.UI.Helpers
{
    /// <summary>
    /// Perform urls calling
    /// </summary>
    static public class UrlHelper
    {
        #region Methods

        /// <summary>
        /// Open links
        /// </summary>
        /// <param name="url">link or path</param>
        static public void OpenLink(string url)
        {
            // Does nothing for null, empty, or a local path that does not exist.
            if (!CheckUri(ref url)) { return; }

            // Shell execute lets Windows choose the browser, mail client or file handler.
            var processStartInfo = new ProcessStartInfo(url) { UseShellExecute = true };
            try
            {
                var process = Process.Start(processStartInfo);
                if (process != null)
                {
                    // Frees only this handle; the started program keeps running.
                    process.Close();
                }
            }
            catch (Win32Exception ex)
            {
                // Raised when no application is registered for the link or file type.
                ValvinexMessageBox.Show("Install application", ex.Message + "\n" + url);
            }
        }

        /// <summary>
        /// Checking url link on emptiness and availability
        /// </summary>
        /// <param name="url">link or path</param>
        /// <returns>Result of checking</returns>
        static private bool CheckUri(ref string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Anything not http, https or mailto is treated as a file system path.
            if (!url.StartsWith(@"http://") && !url.StartsWith(@"https://") && !url.StartsWith(@"mailto:"))
            {
                // Relative paths resolve against the application folder, not the current working
                // directory. A path whose text the resolver rejects cannot exist either.
                try
                {
                    url = NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                {
                    return false;
                }
                if (!File.Exists(url) && !Directory.Exists(url))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Transformation of links in paths
        /// </summary>
        /// <param name="path">url</param>
        /// <param name="defaultRelative">default relative path</param>
        /// <param name="defaultRoot">deafult default root path</param>
        /// <returns></returns>
        static private string NormilizePath(string path, string defaultRelative, string defaultRoot)
        {
            if (string.IsNullOrEmpty(path))
            {
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\")))
                {
                    path = Path.Combine(defaultRoot, defaultRelative);
                }
                else
                {
                    path = Environment.CurrentDirectory;
                }
            }
            else if (!Path.IsPathRooted(path) && !path.StartsWith(@"\\"))
            {
                // Path.GetFullPath resolves against the process working directory, so it is
                // switched to the root for the call and restored afterwards, also when GetFullPath
                // throws.
                var savedCurrentDir = Environment.CurrentDirectory;
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\")))
                {
                    Environment.CurrentDirectory = defaultRoot;
                }
                try
                {
                    path = Path.GetFullPath(path);
                }
                finally
                {
                    Environment.CurrentDirectory = savedCurrentDir;
                }
            }
            return path;
        }
        #endregion
    }
}
