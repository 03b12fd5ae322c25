/*
 * Dialog for editing a string value; OK closes it and reports acceptance.
 */
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for StringValueEditorWindow.xaml
    /// </summary>
    public partial class StringValueEditorWindow
    {
        public StringValueEditorWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog, which is opened through ShowDialog, and makes that call return
            // true.
            DialogResult = true;
        }
    }
}
