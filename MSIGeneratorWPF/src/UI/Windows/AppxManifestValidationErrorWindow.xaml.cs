/*
 * Shows a given error message in a text box, and its button closes the window with a positive
 * result.
 */
using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for AppxManifestValidationErrorWindow.xaml
    /// </summary>
    public partial class AppxManifestValidationErrorWindow : Window
    {
        public AppxManifestValidationErrorWindow(string errorMessage)
        {
            InitializeComponent();
            errorMessageTextBox.Text = errorMessage;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Valid only when the window was opened with ShowDialog, which then returns true.
            DialogResult = true;
            Close();
        }
    }
}
