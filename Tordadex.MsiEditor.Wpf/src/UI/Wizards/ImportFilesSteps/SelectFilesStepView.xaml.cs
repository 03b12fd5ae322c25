using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportFilesSteps
{
	/// <summary>
	/// Interaction logic for SelectFilesStepView.xaml
	/// </summary>
	public partial class SelectFilesStepView : UserControl
	{
		public SelectFilesStepView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Opens the button's context menu just above it.
		/// </summary>
		private void MenuButton_OnClick(object sender, RoutedEventArgs e)
		{
			// args is null unless a mouse-button event raised this; a right press collapses the
			// menu instead.
			var args = e as System.Windows.Input.MouseButtonEventArgs;
			var button = sender as System.Windows.Controls.Button;
			if (button == null)
			{
				return;
			}
			ContextMenu conMenu = button.ContextMenu;
			if (args != null && args.ChangedButton == System.Windows.Input.MouseButton.Right)
			{
				conMenu.Visibility = System.Windows.Visibility.Collapsed;
				return;
			}
			// Undo any collapse from an earlier right press.
			conMenu.Visibility = System.Windows.Visibility.Visible;
			// Top placement and the 2-unit shift are measured from the button, not the window.
			conMenu.PlacementTarget = button;
			conMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
			conMenu.HorizontalOffset = 2;
			conMenu.VerticalOffset = 0;
			conMenu.IsOpen = true;
		}
	}
}
