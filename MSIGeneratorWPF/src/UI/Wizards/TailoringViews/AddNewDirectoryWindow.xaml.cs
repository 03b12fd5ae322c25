using System.Windows;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Adds a directory to the tailoring result (DataContext: AddNewDirectoryViewModel).
    /// </summary>
    public partial class AddNewDirectoryWindow : Window
    {
        public AddNewDirectoryWindow()
        {
            InitializeComponent();
        }
    }
}
