using System.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.Package
{
	/// <summary>
	/// Interaction logic for AppVTargetOsSelectionWindow.xaml
	/// </summary>
	public partial class AppVTargetOsSelectionWindow : Window
	{
		/// <summary>
		/// The radio buttons bind AppVTargetOsId; OK runs AppVTargetOsDialogCommand.
		/// </summary>
		public AppVTargetOsSelectionWindow()
		{
			InitializeComponent();
		}
	}
}
