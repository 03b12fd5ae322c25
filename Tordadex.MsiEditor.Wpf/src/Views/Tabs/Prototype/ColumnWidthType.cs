/*
 * How a prototype tab column is sized: auto-fit, default, changed, partial or not resizable.
 */
namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public enum ColumnWidthType
    {
        AutoFit,
        DefaultSize,
        ChangedSize,
        Partial,
        NoResize
    };
}
