using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Asks for a new directory name in the project lists (CreateDirectoryForListViewWrapper).
    /// </summary>
    public partial class CreateDirectoryForListViewWindow : Window
    {
        public CreateDirectoryForListViewWindow()
        {
            InitializeComponent();
        }
    }
}
