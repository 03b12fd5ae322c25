using System.Windows;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// The window every wizard is shown in (DataContext: a WizardViewModelBase); each step is shown
    /// through the view its ViewModelDataTemplate attribute names, and the wizard closes it through RequestClose.
    /// </summary>
    public partial class WizardWindowCore : Window
    {
        public WizardWindowCore()
        {
            ViewModelDataTemplateAttribute.RegisterTemplates(Resources);
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is IRequestCloseViewModel model)
                    model.RequestClose += (sender, args) => Close();
            };
        }
    }
}
