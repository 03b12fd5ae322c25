using System.Collections.Generic;

namespace Tordadex.MsiEditor.Utils.Shortcuts
{
    /// <summary>
    /// The shortcuts read by the starting point, serialised to <see cref="ShortcutMain.TempShortcutsListFile"/>.
    /// </summary>
    public class ShortcutsList
    {
        public List<ShellLink> ShortcutList { get; set; } = new List<ShellLink>();
    }
}
