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
            // Shown again after a capture or a project: the buttons and the recent list come back.
            IsVisibleChanged += (s, e) => (DataContext as SelectModeWrapper)?.VisibleChange(e);
            // Closed by its title bar, as by its Exit button: the hidden capture windows close with it.
            Closed += (s, e) => (DataContext as SelectModeWrapper)?.ClosePoolCommand.Execute(null);
        }

        private void Button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (DataContext as SelectModeWrapper)?.MsiGeneratorInfoCommand.Execute((sender as FrameworkElement)?.Tag);
        }
    }
}
