using System.Windows.Controls;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// The tailoring wizard's view of SelectMsiStep (activated when shown).
    /// </summary>
    [ViewModelDataTemplate(typeof(SelectMsiStep))]
    public partial class SelectMsiStepView : UserControl
    {
        public SelectMsiStepView()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as IActivateable)?.Activate();
        }
    }
}
