/*
 * Plain-text counterpart of the integer editor. It binds the inner text box's Text to the
 * inherited Binding, focuses it, and forwards the column name. When the control loses focus, it
 * also ends editing on its hosting grid cell.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for StringDataEditor.xaml
    /// </summary>
    public partial class StringDataEditor
    {
        public StringDataEditor()
        {
            InitializeComponent();
        }

        protected override void SetFocus()
        {
            base.SetFocus();
            tbText.Focus();
        }

        protected override void SetBindingMode()
        {
            base.SetBindingMode();
            tbText.SetBinding(System.Windows.Controls.TextBox.TextProperty, Binding);
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            tbText.ColumnName = columnName;
        }

        /// <summary>
        /// Lets code in this assembly run the base lost-focus handling on this editor.
        /// </summary>
        internal void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
        }

        void CellControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Parent is the logical parent only. If the editor is nested deeper than directly
            // inside a DataGridCell, the cast gives null and the cell stays in edit mode.
            DataGridCell cell = (this.Parent as DataGridCell);

            if (cell != null)
            {
                cell.IsEditing = false;
            }
        }
    }
}
