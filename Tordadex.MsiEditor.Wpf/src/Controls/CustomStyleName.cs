/*
 * Names of the custom styles used for cells, rows and tables, covering selection, validation
 * results, changes and empty tables, plus a selected data-grid cell style.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    public enum CustomStyleName
    {
        CellStyle,
        CellSelectedStyle,
        CellErrorStyle,
        CellWarningStyle,
        CellSoftValStyle,
        CellModifiedStyle,
        RowAddedStyle,
        RowDeletedStyle,
        RowSelectedStyle,
        TableAddedStyle,
        TableDeletedStyle,
        TableModifiedStyle,
        TableErrorStyle,
        TableWarningStyle,
        TableSelectedStyle,
        TableEmptyStyle,
        DataGridCellSelectedStyle
    }


    /// <summary>
    /// Whether a custom style applies to a cell, a row or a table.
    /// </summary>
    public enum CustomStyleType
    {
        CellStyleType,
        RowStyleType,
        TableStyleType,
    }
}
