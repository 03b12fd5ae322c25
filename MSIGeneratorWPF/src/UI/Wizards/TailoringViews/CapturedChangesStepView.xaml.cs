/*
 * Shows CapturedChangesStep in three data grids for properties, features and directories. It
 * activates the step once the view is loaded. On every selection change it hands that grid's
 * SelectedItems to the matching property of the step.
 */
using System.Windows.Controls;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// The tailoring wizard's view of CapturedChangesStep (activated when shown).
    /// </summary>
    [ViewModelDataTemplate(typeof(CapturedChangesStep))]
    public partial class CapturedChangesStepView : UserControl
    {
        public CapturedChangesStepView()
        {
            InitializeComponent();
            // Loaded fires each time the view enters the visual tree, so Activate can run more
            // than once.
            Loaded += (s, e) => (DataContext as IActivateable)?.Activate();
        }

        private CapturedChangesStep Step => DataContext as CapturedChangesStep;

        private void Properties_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItems is the grid's own collection rather than a snapshot, and it is
            // reassigned on each change.
            Step.SelectedProperties = ((DataGrid)sender).SelectedItems;
        }

        private void Features_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Step.SelectedFeatures = ((DataGrid)sender).SelectedItems;
        }

        private void Directories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Step.SelectedDirectories = ((DataGrid)sender).SelectedItems;
        }
    }
}
