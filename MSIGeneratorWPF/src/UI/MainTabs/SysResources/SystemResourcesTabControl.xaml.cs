using System.Windows.Controls;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.EventsArgs;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for SystemResourcesTabControl.xaml: the system resources tab over
    /// SystemResourcesTabWrapper.
    /// </summary>
    public partial class SystemResourcesTabControl : UserControl
    {
        /// <summary>The variable types in EnvironmentVariableItemWrapper.SelectedType's order (Machine 0, User 1).</summary>
        public static readonly string[] VariableTypes = { "Machine", "User" };

        private object newEnvVar;

        public SystemResourcesTabControl()
        {
            InitializeComponent();
        }

        private void EnvVarGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            newEnvVar = e.NewItem;
        }

        // A committed new row of the grid is added to the project (AddNewEnvVarCommand).
        private void EnvVarGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item != newEnvVar)
            {
                return;
            }
            newEnvVar = null;
            (DataContext as SystemResourcesTabWrapper)?.AddNewEnvVarCommand.Execute(new AddedRowEventArgs(null, e.Row.Item));
        }
    }
}
