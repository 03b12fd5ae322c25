/*
 * Folder-picking window. Each selection in the folder tree is written to the
 * SelectFileForAppxWrapper data context as its SelectedDirectory. A selected item that is not a
 * TDirectory becomes null. On load the window grows by one unit each way to force a new layout.
 */
using System.Windows;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;

namespace MSIGeneratorWPF.UI.Windows
{
    public partial class SelectFileWindow : Window
    {
        public SelectFileWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.InvalidateVisual();
            // I don't know why, but the resize will fix the vertical scrollbar showing all the time:
            this.Width += 1;
            this.Height += 1;
        }

        private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is SelectFileForAppxWrapper wrapper)
            {
                wrapper.SelectedDirectory = e.NewValue as TDirectory;
            }
        }
    }
}
