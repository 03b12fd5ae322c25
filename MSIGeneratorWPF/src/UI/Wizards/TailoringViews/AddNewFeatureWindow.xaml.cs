using System.Windows;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Adds a feature state to the tailoring result (DataContext: AddNewFeatureViewModel).
    /// </summary>
    public partial class AddNewFeatureWindow : Window
    {
        public AddNewFeatureWindow()
        {
            InitializeComponent();
        }
    }
}
