/*
 * View tagged with ViewModelDataTemplate for TypeStep; each Loaded event calls Activate on its
 * data context.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
    [ViewModelDataTemplate(typeof(TypeStep))]
    public partial class TypeStepView : UserControl
    {
        public TypeStepView()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // A missing or non-IActivateable data context gives null, so activation is
                // skipped.
                var vm = DataContext as IActivateable;
                vm?.Activate();
            };
        }
    }
}
