using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The start screen (SelectModeWrapper): capture, open or create a project, tailor an MSI.
    /// </summary>
    public partial class SelectModeWindow : Window
    {
        public SelectModeWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as SelectModeWrapper)?.SelectModeNewFormIsLoadedCommand.Execute(this);
        }
    }
}
