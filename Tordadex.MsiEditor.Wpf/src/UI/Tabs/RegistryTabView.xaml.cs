/*
 * Code-behind for the registry tab, using the same pattern as the files tab. It returns its view
 * model, pulling the DataContext binding when needed. Return or Tab ends an inline rename of any
 * TreeItemBase, keeping the text only when it has no validation error. The filter button opens
 * FilterMenu with the view's data.
 */
#region

using System.Windows.Controls;
using System.Windows.Input;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

#endregion

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for RegistryTabView.xaml
    /// </summary>
    public partial class RegistryTabView : UserControl, IMainTabItemControl
    {
        public RegistryTabView()
        {
            this.InitializeComponent();
        }

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            if (this.DataContext == null)
                this.GetBindingExpression(DataContextProperty).UpdateTarget();

            return this.DataContext as IMainTabItemViewModel;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var control = sender as ContentControl;

            if (control == null)
                return;

            var treeItem = control.DataContext as TreeItemBase;

            if (treeItem == null || !treeItem.IsInEdit)
                return;

            var nameEditor = Helper.FindFirstChild<CustomValidationControl>(control);

            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                treeItem.IsInEdit = false;
                if (!nameEditor.HasError)
                    treeItem.EditedName = nameEditor.MainText;

                // Name is raised whether or not EditedName was set, so bindings on Name read it
                // again once edit mode ends.
                treeItem.OnPropertyChanged("Name");
            }
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // FilterMenu gets the view's DataContext before opening, so its bindings resolve
            // against the tab's view model.
            this.FilterMenu.DataContext = this.DataContext;
            this.FilterMenu.IsOpen = true;
        }
    }
}
