/*
 * Window over the shared InstallationMonitoring wrapper from Pools, so its state outlives the
 * window. A close while visible is cancelled and replaced by wrapper.HideForm. The window is then
 * hidden and reused, not destroyed. Each time it becomes visible again, the wrapper refreshes its
 * properties. Files dropped on the text box go to the wrapper's drag command.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System.ComponentModel;
using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for CreateSnapshotWindow.xaml
    /// </summary>
    public partial class CreateSnapshotWindow : Window
    {
        public CreateSnapshotWindow()
        {
            InitializeComponent();

            var wrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
            this.DataContext = wrapper;

            this.IsVisibleChanged += CreateSnapshotWindow_IsVisibleChanged;
            Closing += (sender, args) =>
            {
                if(IsVisible)
                {
                    if (args != null)
                    {
                        args.Cancel = true;
                    }
                    wrapper.HideForm();
                }
            };
        }

        private void CreateSnapshotWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == false)
                return;

            (this.DataContext as InstallationMonitoringWrapper)?.UpdatePropertiesAfterVisibleChange();
        }
        /// <summary>
        /// base.OnClosing raises the Closing event, so ActualizeSnapshotName runs before the
        /// constructor's handler. It therefore also runs when that handler turns the close into a
        /// hide.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
           
            var wrapper = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
            wrapper?.ActualizeSnapshotName();

            base.OnClosing(e);
        }
        private void TextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get a copy cursor. Marking the event handled keeps the text box's
            // own drag handling from replacing this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void TextBox_Drop(object sender, DragEventArgs e)
        {
            (DataContext as InstallationMonitoringWrapper)?.DragInstallationFileCommand.Execute(e);
        }
    }
}
