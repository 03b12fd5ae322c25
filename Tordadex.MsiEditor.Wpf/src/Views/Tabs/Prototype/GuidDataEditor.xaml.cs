/*
 * Code-behind for the grid's GUID cell editor. A button fills the cell with a fresh GUID, and the
 * editor takes focus with all its text selected on load. Keys reach the caret handler by the same
 * rules as FBCommonCellEditor, with Return forwarded only while the value is valid.
 */
using System.Windows;
using DevExpress.Xpf.Editors;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// Interaction logic for GuidDataEditor.xaml.
	/// </summary>
	public partial class GuidDataEditor
	{
		public GuidDataEditor()
		{
			this.InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Format "B" gives braces around hyphenated hex, uppercased here, e.g.
			// {0F8FAD5B-D9CB-469F-A165-70867728950E}.
			this.CurrentValue = System.Guid.NewGuid().ToString("B").ToUpper();
		}

		/// <inheritdoc />
		protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
		{
			this.GuidEditor.Focus();

			// Select all text in the TextEditor.
			this.GuidEditor.SelectAll();

			base.OnLoadedInsideGrid(this.GuidEditor, e);
		}

		/// <inheritdoc/>
		public override void ProcessKeyEvent(System.Windows.Input.KeyEventArgs keyEventArgs)
		{
			switch (keyEventArgs.Key)
			{
				case System.Windows.Input.Key.Tab:
				case System.Windows.Input.Key.Escape:
				case System.Windows.Input.Key.PageUp:
				case System.Windows.Input.Key.PageDown:
				case System.Windows.Input.Key.Down:
				case System.Windows.Input.Key.Up:
				case System.Windows.Input.Key.Left:
				case System.Windows.Input.Key.Right:
				case System.Windows.Input.Key.Home:
				case System.Windows.Input.Key.End:
					this.MoveTextEditCaretIndex(this.GuidEditor, keyEventArgs);
					break;
				case System.Windows.Input.Key.Return:
					// An invalid GUID keeps Return from reaching the caret handler; keys not
					// listed are ignored.
					if (this.IsValid)
					{
						this.MoveTextEditCaretIndex(this.GuidEditor, keyEventArgs);
					}
					break;
			}
		}
	}
}
