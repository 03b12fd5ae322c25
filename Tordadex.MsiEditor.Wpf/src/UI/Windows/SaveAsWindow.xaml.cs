using Tordadex.MsiEditor.Constants;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for SaveAsWindow.xaml
    /// </summary>
    public partial class SaveAsWindow
    {
        /// <summary>
        /// Builds the window from XAML; no DataContext is set here.
        /// </summary>
        public SaveAsWindow()
        {
            InitializeComponent();
        }
       
    }
}
