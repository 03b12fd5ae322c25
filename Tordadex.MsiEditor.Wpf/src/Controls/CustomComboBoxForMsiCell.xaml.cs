/*
 * Wraps an editable combo box and checks its typed text against two sets of WPF validation rules
 * as the user edits. Once the inner combo box has loaded, the editable text box inside its
 * template is hooked, so every text change runs the warning rules and then the error rules against
 * the current text. The first failing rule in each set decides HasWarning or HasError and the
 * matching tooltip. The error outcome is also copied into the inner combo box's IsValid. The
 * remaining dependency properties hold context and display options that bindings in the markup
 * read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class CustomComboBoxForMsiCell 
    {
        #region Fields

        /// <summary>
        /// Properties registered without metadata start at their type's default, so the warning and
        /// error flags start false, and the tooltips and rule collections start null until the
        /// constructor assigns the rule lists.
        /// </summary>
        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CustomComboBoxForMsiCell));
        /// <summary>
        /// IsEditableValue is the exception among the bool properties and defaults to true rather
        /// than false.
        /// </summary>
        public static readonly DependencyProperty IsEditableValueProperty = DependencyProperty.Register("IsEditableValue", typeof(bool), typeof(CustomComboBoxForMsiCell), new PropertyMetadata(true));
        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register("HasWarning", typeof(bool), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register("HasError", typeof(bool), typeof(CustomComboBoxForMsiCell));
        /// <summary>
        /// Both rule collections default to null, so each instance gets its own list from the
        /// constructor instead of sharing one default object.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty = DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty ErrorValidationRulesProperty = DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty DisallowInvalidValueProperty = DependencyProperty.Register("DisallowInvalidValue", typeof(bool), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(string), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty TableNameProperty = DependencyProperty.Register("TableName", typeof(string), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty KeysValuesProperty = DependencyProperty.Register("KeysValues", typeof(string), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty MsiProperty = DependencyProperty.Register("Msi", typeof(Msi), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty AddRemoveRowProperty = DependencyProperty.Register("AddRemoveRow", typeof(bool), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CustomComboBoxForMsiCell));
        public static readonly DependencyProperty ShowSpinnerProperty = DependencyProperty.Register("ShowSpinner", typeof(bool), typeof(CustomComboBoxForMsiCell), new UIPropertyMetadata(false));

        #endregion

        

        #region Construction

        public CustomComboBoxForMsiCell()
        {
            // Fresh rule lists are assigned before InitializeComponent, so rules the markup adds
            // land in per-instance collections. The validation loops only see null if a binding
            // later replaces a list with null.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();

            InitializeComponent();
            // The template's text box does not exist until the inner combo box has applied its
            // template, so hooking it waits for that control's Loaded event.
            MsiCellComboBoxControl.Loaded += MsiCellComboBoxControlLoaded;
        }
        #region Properties

        public bool ShowSpinner
        {
            get => (bool)GetValue(ShowSpinnerProperty);

            set => SetValue(ShowSpinnerProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);

            set => SetValue(IsReadOnlyProperty, value);
        }

        public string WarningToolTip
        {
            get => (string) GetValue(WarningToolTipProperty);

            private set => SetValue(WarningToolTipProperty, value);
        }

        public bool IsEditableValue
        {
            get => (bool) GetValue(IsEditableValueProperty);

            set => SetValue(IsEditableValueProperty, value);
        }

        public string ErrorToolTip
        {
            get => (string) GetValue(ErrorToolTipProperty);

            private set => SetValue(ErrorToolTipProperty, value);
        }

        public string FieldName
        {
            get => (string) GetValue(FieldNameProperty);

            set => SetValue(FieldNameProperty, value);
        }

        public string TableName
        {
            get => (string) GetValue(TableNameProperty);

            set => SetValue(TableNameProperty, value);
        }

        public string KeysValues
        {
            get => (string) GetValue(KeysValuesProperty);

            set => SetValue(KeysValuesProperty, value);
        }

        public Msi Msi
        {
            get => (Msi) GetValue(MsiProperty);

            set => SetValue(MsiProperty, value);
        }

        public bool AddRemoveRow
        {
            get => (bool) GetValue(AddRemoveRowProperty);

            set => SetValue(AddRemoveRowProperty, value);
        }

        /// <summary>
        /// HasWarning and HasError have private setters, so they change only through validation;
        /// bindings can read them but cannot drive them.
        /// </summary>
        public bool HasWarning
        {
            get => (bool) GetValue(HasWarningProperty);

            private set => SetValue(HasWarningProperty, value);
        }

        public bool HasError
        {
            get => (bool) GetValue(HasErrorProperty);

            private set => SetValue(HasErrorProperty, value);
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get => (Collection<ValidationRule>) GetValue(WarningValidationRulesProperty);
            set => SetValue(WarningValidationRulesProperty, value);
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
            get => (Collection<ValidationRule>) GetValue(ErrorValidationRulesProperty);
            set => SetValue(ErrorValidationRulesProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable) GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate) GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        #endregion

        private void MsiCellComboBoxControlLoaded(object sender, RoutedEventArgs e)
        {
            // PART_EditableTextBox is the standard name of the text box inside an editable
            // ComboBox template. The cast yields null if the part is missing or is another type,
            // and then no validation is wired.
            var editableTextBox = MsiCellComboBoxControl.Template.FindName("PART_EditableTextBox", MsiCellComboBoxControl) as TextBox;
            if (editableTextBox != null)
            {
                // Removing before adding keeps exactly one subscription, because Loaded can fire
                // again, for example when the control is re-added to the visual tree.
                editableTextBox.TextChanged -= TextBoxTextChanged;
                editableTextBox.TextChanged += TextBoxTextChanged;
            }
        }

        private void ValidateCurrentText()
        {
            // The flags and the warning tooltip are reset first, so text that now passes every
            // rule shows no state left over from an earlier check.
            HasError = false;
            HasWarning = false;
            WarningToolTip = string.Empty;

            if (WarningValidationRules != null)
            {
                // Select is lazy and FirstOrDefault stops at the first failing result, so rules
                // after the first failure are not run. If every rule passes, or the list is empty,
                // the result is null.
                var firstInvalidWarningValidationResult = WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(MsiCellComboBoxControl.Text, System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid)
                    .FirstOrDefault();

                // Example: with rule A passing and rule B failing with ErrorContent "Too long",
                // B's result is taken, HasWarning becomes true and the tooltip reads "Too long".
                if (firstInvalidWarningValidationResult != null)
                {
                    HasWarning = !firstInvalidWarningValidationResult.IsValid;
                    // A failure without ErrorContent still sets the flag but leaves the tooltip
                    // empty.
                    WarningToolTip = firstInvalidWarningValidationResult.ErrorContent != null
                        ? firstInvalidWarningValidationResult.ErrorContent.ToString()
                        : string.Empty;
                }
            }

            // Error rules run whatever the warning outcome was, so one text can raise both flags
            // at once.
            if (ErrorValidationRules != null)
            {
                var firstInvalidErrorValidationResult = ErrorValidationRules
                    .Select(errorValidationRule => errorValidationRule.Validate(MsiCellComboBoxControl.Text, System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid)
                    .FirstOrDefault();

                if (firstInvalidErrorValidationResult != null)
                {
                    HasError = !firstInvalidErrorValidationResult.IsValid;
                    ErrorToolTip = firstInvalidErrorValidationResult.ErrorContent != null
                        ? firstInvalidErrorValidationResult.ErrorContent.ToString()
                        : string.Empty;
                }
            }
        }

        /// <summary>
        /// Runs on every change in the inner text box, so validation follows each keystroke or
        /// paste.
        /// </summary>
        private void TextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateCurrentText();
            // The inner combo box's IsValid mirrors only the error result; warnings never make it
            // false.
            MsiCellComboBoxControl.IsValid = !HasError;
        }

        #endregion

    }
}
