using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.CaptureInstallationViews
{
    /// <summary>
    /// The step-by-step capture wizard's view of its step.
    /// </summary>
    [ViewModelDataTemplate(typeof(CaptureInstallationStep))]
    public partial class CaptureInstallationStepView : UserControl
    {
        public CaptureInstallationStepView()
        {
            InitializeComponent();
        }
    }
}
