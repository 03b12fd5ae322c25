/*
 * The three states a grid cell can be in: Display, Edit or Insert.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    public enum CellMode
    {
        Display,
        Edit,
        Insert
    }
}
