/*
 * An entry in the recent-CUB-file list with the same data as its base class.
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
    public class RecentCubFile : RecentFileBase
    {
    }
}
