using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	/// Interaction logic for FilesManageControl.xaml
	/// </summary>
	public partial class FilesManageControl : UserControl
	{
		/// <summary>
		/// Binds to Capture; the two tabs show the included and excluded lists.
		/// </summary>
		public FilesManageControl()
		{
			InitializeComponent();
		}
	}
}
