/*
 * Only loads the installation options XAML. All behaviour comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.Drivers
{
	/// <summary>
	/// Interaction logic for InstallationOptionsView.xaml
	/// </summary>
	public partial class InstallationOptionsView : System.Windows.Controls.UserControl
	{
		public InstallationOptionsView()
		{
			this.InitializeComponent();
		}
	}
}
