/*
 * Only loads the source settings XAML. All behaviour comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.Drivers
{
	/// <summary>
	/// Interaction logic for SourceSettingsView.xaml
	/// </summary>
	public partial class SourceSettingsView : System.Windows.Controls.UserControl
	{
		public SourceSettingsView()
		{
			this.InitializeComponent();
		}
	}
}
