using System.Windows;
using System.Windows.Controls;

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
	}
}
