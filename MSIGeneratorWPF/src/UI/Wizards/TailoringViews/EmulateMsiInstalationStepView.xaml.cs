/*
 * A WPF view registered as the template for EmulateMsiInstalationStep; once it is loaded, it
 * activates its data context if that context implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Interaction logic for EmulateMsiInstalationStepView.xaml
    /// </summary>
    [ViewModelDataTemplate(typeof(EmulateMsiInstalationStep))]
    public partial class EmulateMsiInstalationStepView : UserControl
    {
        public EmulateMsiInstalationStepView()
        {
            InitializeComponent();
            // This waits for Loaded because a template sets DataContext after construction. Loaded
            // can fire again when re-added, repeating Activate.
            Loaded += (s, e) =>
            {
                if (DataContext is IActivateable activateable)
                    activateable.Activate();
            };
        }
    }
}
