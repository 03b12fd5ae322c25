/*
 * Focuses the right-clicked tree or list item before its context menu opens; a sender of any other
 * type is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	/// Interaction logic for FilesManageListViewControl.xaml
	/// </summary>
	public partial class FilesManageListViewControl : UserControl
	{
		public FilesManageListViewControl()
		{
			InitializeComponent();
		}

		private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			var item = sender as TreeViewItem;
			if (item != null)
			{
				item.Focus();
				return;
			}

			var lvitem = sender as ListViewItem;
			lvitem?.Focus();
		}
	}
}
