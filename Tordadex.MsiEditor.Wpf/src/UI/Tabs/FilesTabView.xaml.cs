/*
 * Code-behind for the files tab, which hands its view model to the main window and handles a few
 * input events itself. GetMainTabItemViewModel reads the view model from DataContext, pulling the
 * binding first if DataContext is still empty. Pressing Return or Tab ends an inline directory
 * rename and keeps the new name only when the editor shows no validation error. Two click handlers
 * open context menus after setting their data or placement.
 */
#region

using System.Windows.Controls;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.Tree;

#endregion

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for FilesTabView.xaml
    /// </summary>
    public partial class FilesTabView : UserControl, IMainTabItemControl
    {
        public FilesTabView()
        {
            this.InitializeComponent();
        }

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            // An empty DataContext means the binding hasn't pushed its value yet, so it is updated
            // here to let callers get the view model early.
            if (this.DataContext == null)
                this.GetBindingExpression(DataContextProperty).UpdateTarget();
            return this.DataContext as IMainTabItemViewModel;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var control = sender as ContentControl;
            if (control == null)
                return;
            var directoryItem = control.DataContext as UIDirectoryTreeItem;

            // Keys are ignored unless the row is a directory item in edit mode, so normal typing
            // goes through untouched.
            if (directoryItem == null || !directoryItem.IsInEdit)
                return;

            var nameEditor = Helper.FindFirstChild<CustomValidationControl>(control);

            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                // Edit mode ends even when the text is invalid, and the old name is kept in that
                // case.
                directoryItem.IsInEdit = false;
                if (!nameEditor.HasError)
                    directoryItem.EditedName = nameEditor.MainText;
            }
        }

        private void FilterBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The view's DataContext is copied to the menu first, so the menu's bindings find the
            // view model when it opens.
            ContextMenu.DataContext = DataContext;
            ContextMenu.IsOpen = true;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var arg = e as MouseButtonEventArgs;
            var button = sender as Button;

            if (button == null)
                return;

            var menu = button.ContextMenu;

            // A right-button press hides the button's menu instead of opening it.
            if (arg != null && arg.ChangedButton == MouseButton.Right)
                menu.Visibility = System.Windows.Visibility.Hidden;
            else
            {
                menu.Visibility = System.Windows.Visibility.Visible;
                // The menu opens just above the button, shifted 2 units to the right.
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                menu.HorizontalOffset = 2;
                menu.VerticalOffset = 0;
                menu.IsOpen = true;
            }
        }
    }
}
