/*
 * Wizard step view for patch creation that, each time it raises Loaded, activates its data context
 * if that object implements IActivateable.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CreatePatch
{
    public partial class CreatingPatchStepView : UserControl
    {
        public CreatingPatchStepView()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                var vm = DataContext as IActivateable;
                vm?.Activate();
            };
        }
    }
}
