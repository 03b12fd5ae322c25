/*
 * View for the wizard's destination step, tied to its view model type by the attribute. Each time
 * the control loads, it activates its DataContext if that context supports activation.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.ImportFiles;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportFilesSteps
{
    [ViewModelDataTemplate(typeof(DestinationStep))]
    public partial class DestinationStepView : UserControl
    {
        public DestinationStepView()
        {
            InitializeComponent();
            this.Loaded += (s, e) =>
            {
                var activeableViewModel = DataContext as IActivateable;
                if (activeableViewModel != null)
                {
                    activeableViewModel.Activate();
                }
            };
        }
    }
}
