/*
 * An entry in the recent-template list with the same data as its base class.
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
    public class RecentTemplate : RecentFileBase
    {
    }
}
