using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.UI.MainTabs.Package
{
    /// <summary>
    /// Interaction logic for ApplicationTabControl.xaml: the application tab over ApplicationTabWrapper.
    /// </summary>
    public partial class ApplicationTabControl : UserControl
    {
        public ApplicationTabControl()
        {
            InitializeComponent();
        }

        // A click on the GUID check box runs the view model's checked or unchecked command (the
        // box's value is already in IsCheckedGenerateGUID, which the commands record).
        private void GenerateGuid_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = DataContext as ApplicationTabWrapper;
            if (wrapper == null)
            {
                return;
            }
            (((CheckBox)sender).IsChecked == true ? wrapper.CheckedGenerateGUIDCommand : wrapper.UnChekedGenerateGUIDCommand).Execute(null);
        }
    }
}
