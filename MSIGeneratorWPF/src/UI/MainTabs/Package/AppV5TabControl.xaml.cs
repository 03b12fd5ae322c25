using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.Package
{
    /// <summary>
    /// Interaction logic for AppV5TabControl.xaml: the App-V tab over AppV5Wrapper.
    /// </summary>
    public partial class AppV5TabControl : UserControl
    {
        public AppV5TabControl()
        {
            InitializeComponent();
        }
    }
}
