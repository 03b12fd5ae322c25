using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;
using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for AppxApplicationEditControl.xaml
    /// </summary>
    public partial class AppxApplicationEditControl : UserControl
    {
        public AppxApplicationEditControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Application edited by this control; it defaults to null. Keep the accessors as plain
        /// GetValue and SetValue, because XAML bindings set the dependency property directly and
        /// bypass them.
        /// </summary>
        public AppxApplicationWrapper TargetApplication
        {
            get { return (AppxApplicationWrapper)GetValue(TargetApplicationProperty); }
            set { SetValue(TargetApplicationProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TargetApplication.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TargetApplicationProperty =
            DependencyProperty.Register("TargetApplication", typeof(AppxApplicationWrapper), typeof(AppxApplicationEditControl), new PropertyMetadata(null));
    }
}
