/*
 * An entry in the recent-file list with the same data as its base class.
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
    public class RecentFile : RecentFileBase
    {
    }
}
