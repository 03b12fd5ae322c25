using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	/// Interaction logic for FilesManageListControl.xaml
	/// </summary>
	public partial class FilesManageListControl : UserControl
	{
		/// <summary>
		/// Binds to Capture; the tabs show included and excluded lists as list views.
		/// </summary>
		public FilesManageListControl()
		{
			InitializeComponent();
		}
	}
}
