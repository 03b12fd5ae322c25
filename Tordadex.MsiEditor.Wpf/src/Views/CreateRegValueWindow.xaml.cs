/*
 * Window code-behind that builds its XAML content and closes the window when Cancel is clicked,
 * without setting a dialog result.
 */
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for CreateRegValueWindow.xaml
    /// </summary>
    public partial class CreateRegValueWindow : Window
    {
        public CreateRegValueWindow()
        {
            this.InitializeComponent();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
