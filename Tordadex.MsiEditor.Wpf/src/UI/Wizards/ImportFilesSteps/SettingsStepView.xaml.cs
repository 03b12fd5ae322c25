/*
 * Only loads the import settings XAML. All behaviour comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportFilesSteps
{
	/// <summary>
	/// Interaction logic for SettingsStepView.xaml
	/// </summary>
	public partial class SettingsStepView : System.Windows.Controls.UserControl
	{
		public SettingsStepView()
		{
			this.InitializeComponent();
		}
	}
}
