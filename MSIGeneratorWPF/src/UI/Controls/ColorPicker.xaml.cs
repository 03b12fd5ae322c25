using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Controls
{
	/// <summary>
	/// Interaction logic for ColorPicker.xaml
	/// </summary>
	public partial class ColorPicker : UserControl
	{
		/// <summary>
		/// A 24-high control holding a single ComboBox named cboColors.
		/// </summary>
		public ColorPicker()
		{
			InitializeComponent();
		}
	}
}
