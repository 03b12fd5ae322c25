/*
 * Common data of a recent-item entry: a file path and an integer ExecutionCalculator, shared by
 * each subclass.
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
    public abstract class RecentFileBase
    {
        public string FilePath { get; set; }
        public int ExecutionCalculator { get; set; }
    }
}
