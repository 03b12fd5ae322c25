using System.Windows.Controls;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// The tailoring wizard's view of MstCreationStep (activated when shown).
    /// </summary>
    [ViewModelDataTemplate(typeof(MstCreationStep))]
    public partial class MstCreationStepView : UserControl
    {
        public MstCreationStepView()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as IActivateable)?.Activate();
        }
    }
}
