using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.UI.MainTabs.Permissions
{
    /// <summary>
    /// Interaction logic for PermissionsTabControl.xaml: the permissions tab over PermissionsTabWrapper.
    /// </summary>
    public partial class PermissionsTabControl : UserControl
    {
        public PermissionsTabControl()
        {
            InitializeComponent();
        }

        // The selected permission's rules are shown (SetSelectedPermissionCommand).
        private void Permissions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as PermissionsTabWrapper)?.SetSelectedPermissionCommand.Execute(((ListView)sender).SelectedItem);
        }

        /// <summary>
        /// Sorts the permissions list by the clicked column's binding (PermissionsTabWrapper.Sort,
        /// with the direction's arrow that CreateMSIWrapper shows).
        /// </summary>
        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            var binding = header?.Column?.DisplayMemberBinding as Binding;
            var wrapper = DataContext as PermissionsTabWrapper;
            if (binding == null || wrapper == null || !(Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper createMSIWrapper))
            {
                return;
            }
            createMSIWrapper.ShowSortingArrow(header, (ListView)sender, binding.Path.Path, wrapper.Sort);
        }
    }
}
