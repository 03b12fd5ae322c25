using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Models.GridForTabsModels
{
    /// <summary>How a cell of a tab's grid is shown.</summary>
    public enum CellType
    {
        Text,
        Checkbox
    }

    /// <summary>A column of a tab's grid.</summary>
    public class ColumnModel
    {
        public string ColumnName { get; set; }

        public CellType CellType { get; set; }
    }
}

namespace Tordadex.MsiEditor.Wpf.Models.GridForTabsModels.Realization
{
    /// <summary>The grid a tab shows its rows in.</summary>
    public class TabsGridUserControl : UserControl
    {
    }
}
