/*
 * Window bound to the pooled WaitingForUserAction wrapper, which receives the window's Loaded
 * event. While the window is visible, the wrapper also handles its Closing through
 * BackToHomeScreen. Each time the window becomes visible, it resets the filter/detect tab control
 * to its first tab. It then tells the wrapper to start monitoring.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System.ComponentModel;
using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    public partial class InstallAndConfigureWindow : Window
    {
        public InstallAndConfigureWindow()
        {
            InitializeComponent();

            var wrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
            this.DataContext = wrapper;

            this.IsVisibleChanged += InstallAndConfigureWindow_IsVisibleChanged;

            this.Loaded += (sender, args) =>
            {
                wrapper.WindowLoaded(sender, args);
            };

            wrapper.PropertyChanged += OnDataContextPropChange;

            Closing += (sender, args) =>
            {
                // A window that is already hidden closes without involving the wrapper.
                if (IsVisible)
                {
                    wrapper.BackToHomeScreen(args);
                }
            };
        }

        private void InstallAndConfigureWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == false)
                return;

            var tab = tcFilterDetectMsi;

            if(tab != null)
            {
                // Items[0] needs at least one tab in the control.
                tab.SelectedItem = tab.Items[0];
            }
            ((WaitingForUserActionWrapper)this.DataContext).StartMonitoring();
        }

        private void OnDataContextPropChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsProcessStarted")
            {
                var vm = this.DataContext as WaitingForUserActionWrapper;
            }
        }
    }
}
