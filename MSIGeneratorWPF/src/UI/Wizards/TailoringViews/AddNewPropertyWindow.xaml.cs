using System.Windows;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Adds a property to the tailoring result (DataContext: AddNewPropertyViewModel).
    /// </summary>
    public partial class AddNewPropertyWindow : Window
    {
        public AddNewPropertyWindow()
        {
            InitializeComponent();
        }
    }
}
