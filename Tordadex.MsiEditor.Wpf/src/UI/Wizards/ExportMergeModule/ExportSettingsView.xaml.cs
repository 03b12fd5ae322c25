using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ExportMergeModule
{
	/// <summary>
	/// Interaction logic for ExportSettingsView.xaml
	/// </summary>
	public partial class ExportSettingsView : UserControl
	{
		/// <summary>
		/// Layout only; unlike the import steps, nothing is activated on load.
		/// </summary>
		public ExportSettingsView()
		{
			this.InitializeComponent();
		}
	}
}
