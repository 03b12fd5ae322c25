/*
 * Code-behind for a grid cell editor built around a single TextEditor. When it is loaded inside
 * the grid, the TextEditor takes keyboard focus with its whole text selected. Of the keys handed
 * to it, navigation keys, Tab and Escape always go to the caret handler, Return goes only while
 * the editor is valid, and all other keys are ignored.
 */
using System.Windows;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// Interaction logic for FBCommonCellEditor.xaml
	/// </summary>
	public partial class FBCommonCellEditor
	{
		public FBCommonCellEditor()
		{
			InitializeComponent();
		}

		/// <inheritdoc />
		protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
		{
			this.TextEditor.Focus();

			// Select all text in the TextEditor.
			this.TextEditor.SelectAll();

			// The inner TextEditor, not this control, is passed on as the sender.
			base.OnLoadedInsideGrid(this.TextEditor, e);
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
					this.MoveTextEditCaretIndex(this.TextEditor, keyEventArgs);
					break;
				case System.Windows.Input.Key.Return:
					if (this.IsValid)
					{
						this.MoveTextEditCaretIndex(this.TextEditor, keyEventArgs);
					}
					break;
			}
		}
	}
}
