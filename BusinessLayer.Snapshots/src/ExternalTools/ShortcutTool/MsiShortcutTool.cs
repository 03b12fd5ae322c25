/*
 * Runs an external reader program over a list of .lnk files and turns the XML list it writes into
 * one MsiShortcutTargetParseInfo per ShellLink element. ParseShortcuts starts the reader, waits
 * for it, and moves the list from the temp folder into the shortcuts folder. It then maps each
 * element's child values onto a result and calls ExtractIcon. ExtractIcon saves the icon of the
 * icon file, or of the target, into the icons folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Helpers;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Snapshots.ExternalTools.ShortcutTool
{
    /// <summary>
    /// What the shortcut reader found in one .lnk file
    /// </summary>
    public class MsiShortcutTargetParseInfo
    {
        public string ShortcutPath { get; set; }
        public bool IsParsed { get; set; }
        public bool IsLocal { get; set; }
        /// <summary>
        /// Set when the list gives no target text. Such an entry gets no extracted icon unless it
        /// has an icon path.
        /// </summary>
        public bool IsAdvertized { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string HotKey { get; set; }
        /// <summary>
        /// The icon file and its index, joined with a comma, e.g. C:\app.exe,0; empty when the list
        /// has no icon path.
        /// </summary>
        public string IconPath { get; set; }
        public string WorkingDir { get; set; }
        public string WindowStyle { get; set; }
        public string ExtractedIconPath { get; set; }
    }

    /// <summary>
    /// Reads shortcuts with the shortcut reader program (Tordadex.StartingComPoint.exe beside the
    /// program), keeps its list in the shortcuts folder and extracts each target's icon.
    /// </summary>
    public class MsiShortcutTool
    {
        private const string ReaderName = "Tordadex.StartingComPoint.exe";

        /// <summary>One result per shortcut read; null when the reader fails</summary>
        public List<MsiShortcutTargetParseInfo> ParseShortcuts(List<string> shortcutPaths, string shortcutsDirName, string iconDirName)
        {
            string listFile = Path.Combine(Path.GetTempPath(), "TordadexShortcutsList.xml");
            // All shortcut paths go as one quoted argument joined by ';', e.g. "a.lnk;b.lnk".
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ReaderName), "\"" + string.Join(";", shortcutPaths) + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process reader = Process.Start(info))
            {
                reader.WaitForExit();
                // A zero exit code is not enough on its own: without the list file there is
                // nothing to read, and the call returns null.
                if (reader.ExitCode != 0 || !File.Exists(listFile))
                {
                    Logger.Log(LogLevel.Error, "Shortcut reader failed with exit code {0}", reader.ExitCode);
                    return null;
                }
            }
            Directory.CreateDirectory(shortcutsDirName);
            string keptList = Path.Combine(shortcutsDirName, "shortcuts.xml");
            // The list is kept as shortcuts.xml, overwriting an earlier one, and the temp copy is
            // removed.
            File.Copy(listFile, keptList, true);
            File.Delete(listFile);

            // Casting a missing child element to string yields null, so absent fields stay null
            // unless ?? gives them a default.
            return XDocument.Load(keptList).Descendants("ShellLink").Select(link =>
            {
                string target = (string)link.Element("Target") ?? string.Empty;
                string iconPath = (string)link.Element("IconPath");
                var result = new MsiShortcutTargetParseInfo
                {
                    ShortcutPath = (string)link.Element("ShortcutFile"),
                    IsParsed = (string)link.Element("HasError") != "true",
                    IsAdvertized = target.Length == 0,
                    IsLocal = Regex.IsMatch(target, @"^[A-Za-z]:\\"),
                    Target = target,
                    Arguments = (string)link.Element("Arguments") ?? string.Empty,
                    Description = (string)link.Element("Description"),
                    HotKey = (string)link.Element("Hotkey") == "0" ? null : (string)link.Element("Hotkey"),
                    IconPath = string.IsNullOrEmpty(iconPath) ? string.Empty : iconPath + "," + (string)link.Element("IconIndex"),
                    WorkingDir = (string)link.Element("WorkingDirectory"),
                    WindowStyle = (string)link.Element("ShowCommand")
                };
                // The icon comes from the icon path when one is given, else from the target. A
                // missing IconIndex means index 0.
                result.ExtractedIconPath = ExtractIcon(string.IsNullOrEmpty(iconPath) ? target : iconPath, (int?)link.Element("IconIndex") ?? 0, iconDirName);
                return result;
            }).ToList();
        }

        /// <summary>The icon saved as an .ico file in the icons folder, null when it can't be extracted</summary>
        private static string ExtractIcon(string file, int index, string iconDirName)
        {
            if (!File.Exists(file))
                return null;
            // The icon is saved as the file name plus the index, e.g. app.exe with index 2 gives
            // app_2.ico.
            string iconFile = Path.Combine(iconDirName, Path.GetFileNameWithoutExtension(file) + "_" + index + ".ico");
            try
            {
                IconExtractorHelper.ExtractBestFitIconAndSaveToFile(index, file, iconFile);
                // The path is returned only when the helper actually wrote the file.
                return File.Exists(iconFile) ? iconFile : null;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, "No icon from " + file);
                return null;
            }
        }
    }
}
