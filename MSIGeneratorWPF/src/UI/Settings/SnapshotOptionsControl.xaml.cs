/*
 * Hosts the snapshot options and limits typed input in numeric boxes to digits.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.Settings
{
	public partial class SnapshotOptionsControl : UserControl
	{
		public SnapshotOptionsControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Typed text with any non-digit matches, and Handled then discards it.
		/// </summary>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			var regex = new Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}

	}
}
