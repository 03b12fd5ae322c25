/*
 * Reads the ShortcutList's Shortcut elements into ShortCutInfo objects and stores the resulting
 * sequence in Shortcuts.
 */
namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    using MSILayer.ColumnDataTypes;

    /// <summary>
    /// App-Deploy shortcut parse strategy class
    /// </summary>
    internal class AppDeployShortcutParseStrategy : ShortcutBase, IShortcutParseStrategy
    {
        /// <summary>
        /// Parse the XDocument object
        /// </summary>
        /// <param name="document"></param>
        public void Parse(XDocument document)
        {
            if (document.Root == null)
            {
                return;
            }
            // Shortcuts holds a deferred query, so attributes are read on each enumeration. A
            // missing attribute throws NullReferenceException, and a non-numeric IconIndex makes
            // Convert.ToInt32 throw FormatException. Each entry is marked with the "AppDeploy"
            // strategy, is not advertised and gets an empty DirInfo.
            Shortcuts =
                document.Root.Elements("ShortcutList")
                    .Descendants("Shortcut")
                    .Select(
                        shortcut =>
                            new ShortcutBase.ShortCutInfo
                            {
                                Name = shortcut.Attribute("Name").Value,
                                ExeName = shortcut.Attribute("ExeName").Value,
                                Directory = shortcut.Attribute("Directory").Value,
                                Icon = shortcut.Attribute("Icon").Value,
                                IconIndex = Convert.ToInt32(shortcut.Attribute("IconIndex").Value),
                                Strategy = "AppDeploy",
                                IsAdv = false,
                                DirInfo = new BusinessLayer.Tables.Core.Directory.DirInfo()
                        });
        }
    }
}
