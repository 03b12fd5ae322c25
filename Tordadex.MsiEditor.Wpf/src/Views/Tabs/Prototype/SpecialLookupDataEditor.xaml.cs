/*
 * A grid cell editor like the plain lookup editor, except that its combo box items are
 * SpecialLookupCollectionItem objects and it has its own validation. ValidateData turns the edited
 * value into text and checks it with Validator. The result is stored in both IsValid and the event
 * args. ProcessKeyEvent reads IsValid, so the editor forwards Return only after the last
 * validation passed. A failed check marks the error as critical and attaches a translated message.
 */
using System.Collections.Generic;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;
using System.Windows;
using System.Windows.Input;
using DevExpress.XtraEditors.DXErrorProvider;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Interaction logic for SpecialLookupDataEditor.xaml
    /// </summary>
    public partial class SpecialLookupDataEditor : GridCellControl
    {
        public static readonly DependencyProperty SpecialLookupCollectionProperty =
            DependencyProperty.Register("SpecialLookupCollection", typeof(IEnumerable<SpecialLookupCollectionItem>), 
                typeof(SpecialLookupDataEditor));

        public IEnumerable<SpecialLookupCollectionItem> SpecialLookupCollection
        {
            get => (IEnumerable<SpecialLookupCollectionItem>) GetValue(SpecialLookupCollectionProperty);
            set => SetValue(SpecialLookupCollectionProperty, value);
        }

        public SpecialLookupDataEditor()
        {
            InitializeComponent();
        }
        
        protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            ComboBoxEdit.Focus();
            ComboBoxEdit.SelectAll();
            base.OnLoadedInsideGrid(ComboBoxEdit, e);
        }

        public override void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
            switch (keyEventArgs.Key)
            {
                case Key.Escape:
                case Key.Tab:
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    MoveTextEditCaretIndex(ComboBoxEdit, keyEventArgs);
                    break;
                case Key.Return:
                    if (IsValid)
                        MoveTextEditCaretIndex(ComboBoxEdit, keyEventArgs);
                    break;
            }
        }

        protected override void ValidateData(object sender, DevExpress.Xpf.Editors.ValidationEventArgs e)
        {
            // The validator is read once so that the same instance is both null-checked and used.
            var validator = Validator;

            if (validator == null)
            {
                // Without a validator every value is accepted, and the editor state and the event
                // result are both set to valid.
                IsValid = e.IsValid = true;
                return;
            }

            string str = string.Empty;
            if (e.Value != null)
            {
                // Example: an item with Text "abc" gives "abc". An item whose Text is null falls
                // back to the item's ToString. A plain string "x" gives "x". A null value stays an
                // empty string.
                str = (e.Value as SpecialLookupCollectionItem)?.Text ?? (!string.IsNullOrEmpty(e.Value.ToString()) ? e.Value.ToString() : string.Empty);
            }

            // IsValid is stored on the editor because ProcessKeyEvent checks it before forwarding
            // Return.
            IsValid = validator.CheckIsValid(str);
            e.IsValid = IsValid;

            if (!IsValid)
            {
                // The message comes from the "ValidationError" resource entry and is translated
                // through the shared provider.
                e.ErrorType = ErrorType.Critical;
                e.ErrorContent = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ValidationError");
            }
        }
    }
}
