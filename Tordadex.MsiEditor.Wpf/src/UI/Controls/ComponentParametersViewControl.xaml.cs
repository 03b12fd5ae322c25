using System.Windows;
using System.Windows.Controls;

using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
	/// <summary>
	/// Interaction logic for ComponentParametersViewControl.xaml
	/// </summary>
	public partial class ComponentParametersViewControl : UserControl
	{
        /// <summary>
        /// Inits the with data context.
        /// </summary>
		public ComponentParametersViewControl()
		{
			InitializeComponent();
			
			// The view makes its own view model, and the feature converter reads it back from
			// DataContext; the converter returns null if a binding swaps in another type.
			DataContext = new ComponentParametersViewModel();
		}
	}
}
