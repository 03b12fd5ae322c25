/*
 * Formula-bar variant of the GUID editor: it generates GUIDs and takes focus the same way, but
 * hands every key to the caret handler with no validity check, and judges the typed text itself
 * through the control's Validator.
 */
using System.Windows;
using DevExpress.Xpf.Editors;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// Interaction logic for GuidDataEditorFormulaBar.xaml.
	/// </summary>
	public partial class GuidDataEditorFormulaBar
	{
		public GuidDataEditorFormulaBar()
		{
			this.InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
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
			this.MoveTextEditCaretIndex(this.GuidEditor, keyEventArgs);
		}

		private void GuidEditor_OnValidate(object sender, ValidationEventArgs e)
		{
			var validator = this.Validator;

			// With no validator set, any text, even empty, is accepted.
			if (validator == null)
			{
				e.IsValid = true;
				return;
			}

			var isValid = validator.CheckIsValid(e.Value);
			e.IsValid = isValid;

			// Failures are marked Critical and carry the translated ValidationError resource text.
			if (!isValid)
			{
				e.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical;
				e.ErrorContent = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ValidationError");
			}
		}
	}
}
