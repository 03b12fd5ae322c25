using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.UI.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.Package
{
	/// <summary>
	/// Interaction logic for UwpPackageControl.xaml
	/// </summary>
	public partial class UwpPackageControl : UserControl
	{
		/// <summary>
		/// Hosts an AppxLogoImage bound to LogoImageVM inside a vertical scroller.
		/// </summary>
		public UwpPackageControl()
		{
			InitializeComponent();
		}

		// The signature and the dependencies of the package are edited in their windows, over the
		// same package properties.
		private void Signature_Click(object sender, RoutedEventArgs e)
		{
			ShowEditWindow(new SignatureEditWindow());
		}

		private void Dependencies_Click(object sender, RoutedEventArgs e)
		{
			ShowEditWindow(new DependenciesEditWindow());
		}

		private void ShowEditWindow(Window window)
		{
			if (!(DataContext is UwpWrapper uwp))
			{
				return;
			}
			window.DataContext = uwp.AppXProperties;
			window.Owner = Window.GetWindow(this);
			window.ShowDialog();
		}
	}
}
