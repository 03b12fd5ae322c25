using System.Windows.Controls;

namespace MSIGeneratorWPF.Controls
{
    /// <summary>
    /// The generator's data grid: tells whether a cell or row is being edited (the delete commands wait for the edit to end).
    /// </summary>
    public class MsiGenDataGrid : DataGrid
    {
        public bool IsEditing { get; private set; }

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);
            IsEditing = !e.Cancel;
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            IsEditing = e.Cancel;
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            IsEditing = e.Cancel;
        }
    }
}
