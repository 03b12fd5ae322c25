/*
 * Loads the file selection step and, when a button's handler fires, opens that button's own
 * context menu above it instead of waiting for a right-click.
 */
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

		private void MenuButton_OnClick(object sender, RoutedEventArgs e)
		{
			// For a Click event the arguments are plain RoutedEventArgs, so args is null and the
			// menu always opens. Only mouse-button events can reach the right-button check.
			var args = e as System.Windows.Input.MouseButtonEventArgs;
			var button = sender as System.Windows.Controls.Button;
			if (button == null)
			{
				return;
			}
			ContextMenu menu = button.ContextMenu;
			// A right-button press collapses the menu, so the usual right-click opening shows
			// nothing. Any other press makes it visible and opens it.
			if (args != null && args.ChangedButton == System.Windows.Input.MouseButton.Right)
			{
				menu.Visibility = System.Windows.Visibility.Collapsed;
				return;
			}
			menu.Visibility = System.Windows.Visibility.Visible;
			menu.PlacementTarget = button;
			// Top placement with a horizontal offset of 2 and no vertical offset puts the menu
			// directly above the button, shifted 2 units right.
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
			menu.HorizontalOffset = 2;
			menu.VerticalOffset = 0;
			menu.IsOpen = true;
		}
	}
}
