/*
 * View tagged with ViewModelDataTemplate for ResourcesErrorStep that activates its IActivateable
 * data context on Loaded.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
    [ViewModelDataTemplate(typeof(ResourcesErrorStep))]
    public partial class ResourcesErrorStepView : UserControl
    {
        public ResourcesErrorStepView()
        {
            InitializeComponent();
            // Activation waits for Loaded because DataContext is usually not yet assigned in the
            // constructor.
            Loaded += (s, e) =>
            {
                var vm = DataContext as IActivateable;
                vm?.Activate();
            };
        }
    }
}
