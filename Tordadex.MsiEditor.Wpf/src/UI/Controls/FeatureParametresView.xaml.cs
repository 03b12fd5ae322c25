using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    /// <summary>
    /// Interaction logic for FeatureParametresView.xaml
    /// </summary>
    public partial class FeatureParametresView : UserControl
    {
        /// <summary>
        /// Инициализация View с ViewModel-ю
        /// </summary>
        public FeatureParametresView()
        {
            InitializeComponent();

            // The feature converter takes this instance back from DataContext, so DataContext must
            // stay a FeatureParametersViewModel.
            DataContext = new FeatureParametersViewModel();
        }
    }
}
