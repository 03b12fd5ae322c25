using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The general settings (ConfigurationWrapper): folders, language, profiles, exclusion lists, ThinApp, snapshot limits.
    /// </summary>
    public partial class GeneralSettingsTabWindow : Window
    {
        public GeneralSettingsTabWindow()
        {
            InitializeComponent();
            Closed += (s, e) => (DataContext as ConfigurationWrapper)?.CloseWindowCommand.Execute(null);
        }
    }
}
