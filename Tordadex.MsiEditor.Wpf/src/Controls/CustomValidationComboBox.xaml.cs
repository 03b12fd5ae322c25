/*
 * Wraps a combo box whose text, MainText, is validated whenever it changes or either rule
 * collection is replaced, and can roll back invalid text when focus leaves. Validation clears the
 * flags, skips all rules while the control is disabled, and otherwise takes the first failing
 * warning rule and the first failing error rule to set HasWarning, HasError and their tooltips. On
 * got-focus the text is saved in oldValue. When focus leaves, DisallowInvalidValue is set and the
 * text has an error, the saved value is put back. If the MainText binding updates on lost focus,
 * the source is pushed explicitly once keyboard focus leaves the whole control, and opening the
 * popup refreshes the ItemsSource binding.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class CustomValidationComboBox
    {
        #region Fields

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(CustomValidationComboBox), new PropertyMetadata(true));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(CustomValidationComboBox), new PropertyMetadata(false));
        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CustomValidationComboBox));
        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CustomValidationComboBox));
        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register("HasWarning", typeof(bool), typeof(CustomValidationComboBox));
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register("HasError", typeof(bool), typeof(CustomValidationComboBox));
        /// <summary>
        /// MainText has both a change callback and a coerce callback. The coerce path covers null
        /// values, which the change callback alone would miss whenever the value stays null.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty = DependencyProperty.Register("MainText", typeof(string), typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback, CoerceValueCallback));
        /// <summary>
        /// Replacing either rule collection reruns validation on the current text. Adding rules to
        /// the existing collection is not a property change, so it does not rerun validation.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty = DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>), typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));
        public static readonly DependencyProperty ErrorValidationRulesProperty = DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>), typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));
        public static readonly DependencyProperty DisallowInvalidValueProperty = DependencyProperty.Register("DisallowInvalidValue", typeof(bool), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomValidationComboBox));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CustomValidationComboBox));
        public static readonly DependencyProperty MsiProperty = DependencyProperty.Register("Msi", typeof(Msi), typeof(CustomValidationComboBox));
        /// <summary>
        /// The callback is the only metadata argument, so the default value stays false.
        /// </summary>
        public static readonly DependencyProperty IsPopUpOpenedProperty = DependencyProperty.Register("IsPopUpOpened", typeof(bool), typeof(CustomValidationComboBox),
            new PropertyMetadata(IsPopUpOpenedPropertyChanged));

        #endregion

        /// <summary>
        /// Holds the text saved on got-focus for the rollback paths to restore; it starts as an
        /// empty string.
        /// </summary>
        private string oldValue;

        #region Construction

        public CustomValidationComboBox()
        {
            // Assigning the rule lists fires the change callback, which validates the still-null
            // MainText against empty lists and so leaves every flag false.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();
            oldValue = string.Empty;

            InitializeComponent();
        }

        #endregion

        #region Properties

        public bool IsEditable
        {
            get => (bool) GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool) GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool IsPopUpOpened
        {
            get => (bool) GetValue(IsPopUpOpenedProperty);
            set => SetValue(IsPopUpOpenedProperty, value);
        }

        public Msi Msi
        {
            get => (Msi) GetValue(MsiProperty);
            set => SetValue(MsiProperty, value);
        }

        public string WarningToolTip
        {
            get => (string) GetValue(WarningToolTipProperty);

            private set => SetValue(WarningToolTipProperty, value);
        }

        public string ErrorToolTip
        {
            get => (string) GetValue(ErrorToolTipProperty);

            private set => SetValue(ErrorToolTipProperty, value);
        }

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

        public string MainText
        {
            get => (string) GetValue(MainTextProperty);
            set => SetValue(MainTextProperty, value);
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

        public bool DisallowInvalidValue
        {
            get => (bool) GetValue(DisallowInvalidValueProperty);
            set => SetValue(DisallowInvalidValueProperty, value);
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

        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool parsedNewValue;

            // Only a change to true acts; closing the popup does nothing.
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out parsedNewValue) && parsedNewValue)
            {
                var control = dependencyObject as CustomValidationComboBox;
                if (control == null)
                {
                    return;
                }

                // UpdateTarget pulls the current value from the binding source each time the list
                // opens. With no binding on ItemsSource, nothing is refreshed.
                var expression = control.GetBindingExpression(ItemsSourceProperty);
                if (expression != null)
                {
                    expression.UpdateTarget();
                }
            }
        }

        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            Validate(dependencyObject);
        }

        /// <summary>
        /// Static so that both property-change callbacks and the coerce callback can share it. It
        /// receives the control as a DependencyObject and does nothing for any other type.
        /// </summary>
        private static void Validate(DependencyObject dependencyObject)
        {
            var control = dependencyObject as CustomValidationComboBox;
            if (control == null)
            {
                return;
            }

            control.HasError = false;
            control.HasWarning = false;
            control.WarningToolTip = string.Empty;

            // A disabled control counts as valid: the flags were just cleared and no rule runs.
            if (!control.IsEnabled)
            {
                return;
            }

            if (control.WarningValidationRules != null)
            {
                // Rules receive MainText, which may be null. The first failing rule wins, and
                // later rules are not evaluated because FirstOrDefault stops the lazy sequence.
                var firstInvalidWarningValidationResult = control.WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(control.MainText, System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid)
                    .FirstOrDefault();

                if (firstInvalidWarningValidationResult != null)
                {
                    control.HasWarning = !firstInvalidWarningValidationResult.IsValid;
                    control.WarningToolTip = firstInvalidWarningValidationResult.ErrorContent != null
                        ? firstInvalidWarningValidationResult.ErrorContent.ToString()
                        : string.Empty;
                }
            }

            // Errors are checked even after a warning was found. Example: an empty text that fails
            // one warning rule and one error rule sets both flags, each with its own rule's
            // message.
            if (control.ErrorValidationRules != null)
            {
                var firstInvalidErrorValidationResult = control.ErrorValidationRules
                    .Select(errorValidationRule => errorValidationRule.Validate(control.MainText, System.Globalization.CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid)
                    .FirstOrDefault();

                if (firstInvalidErrorValidationResult != null)
                {
                    control.HasError = !firstInvalidErrorValidationResult.IsValid;
                    control.ErrorToolTip = firstInvalidErrorValidationResult.ErrorContent != null
                        ? firstInvalidErrorValidationResult.ErrorContent.ToString()
                        : string.Empty;
                }
            }
        }

        /// <summary>
        /// Works with the got-focus handler. If focus leaves while the text has an error and
        /// invalid values are disallowed, the text reverts to its value on entry, and that
        /// assignment revalidates it.
        /// </summary>
        private void CustomValidationComboBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (DisallowInvalidValue)
            {
                if (HasError)
                {
                    MainText = oldValue;
                }
            }
        }

        private void CustomValidationComboBoxGotFocus(object sender, RoutedEventArgs e)
        {
            oldValue = MainText;
        }

        /// <summary>
        /// Runs when keyboard focus enters or leaves the control and its children; only leaving
        /// (false) is handled.
        /// </summary>
        private void CustomValidationComboBoxOnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool) e.NewValue)
            {
                return;
            }

            var expression = GetBindingExpression(MainTextProperty);
            // Applies only when the binding updates on lost focus. The rollback runs first, so the
            // source receives the restored text and not the invalid one, and then UpdateSource
            // pushes it explicitly.
            if (expression != null && expression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                if (DisallowInvalidValue)
                {
                    if (HasError)
                    {
                        MainText = oldValue;
                    }
                }

                expression.UpdateSource();
            }
        }

        /// <summary>
        /// Property-change callbacks run only when the effective value changes, so setting null
        /// over null would skip validation. Coercion runs on every set, so this path validates when
        /// null is assigned, then returns the value unchanged.
        /// </summary>
        private static object CoerceValueCallback(DependencyObject dependencyObject, object value)
        {
            if (value == null)
            {
                Validate(dependencyObject);
            }
            return value;
        }
   }
}
