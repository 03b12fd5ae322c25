/*
 * Code-behind of the about window; InitializeComponent loads its XAML layout.
 */
namespace VALVINEX.Common.UI.AboutWindow
{
    public partial class AboutWindowView
    {
        public AboutWindowView()
        {
            InitializeComponent();
        }
    }
}
