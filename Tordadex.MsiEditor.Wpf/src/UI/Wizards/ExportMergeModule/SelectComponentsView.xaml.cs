/*
 * Only loads the component selection XAML. All behaviour comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ExportMergeModule
{
	/// <summary>
	/// Interaction logic for SelectComponentsView.xaml
	/// </summary>
	public partial class SelectComponentsView : System.Windows.Controls.UserControl
	{
		public SelectComponentsView()
		{
			this.InitializeComponent();
		}
	}
}
