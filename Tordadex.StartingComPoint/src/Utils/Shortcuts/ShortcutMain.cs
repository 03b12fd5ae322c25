using System.IO;

namespace Tordadex.MsiEditor.Utils.Shortcuts
{
    public class ShortcutMain
    {
        /// <summary>
        /// Where the starting point writes the shortcuts list for the editor to read back.
        /// </summary>
        public static string TempShortcutsListFile => Path.Combine(Path.GetTempPath(), "TordadexShortcutsList.xml");

        public ShortcutsList Shotrcuts { get; set; } = new ShortcutsList();
    }
}
