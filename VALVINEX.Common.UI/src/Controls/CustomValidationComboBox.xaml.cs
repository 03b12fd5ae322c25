/*
 * A WPF user control holds a text value and checks it against two collections of ValidationRule,
 * one for warnings and one for errors, and exposes the outcome as flag and tooltip dependency
 * properties. Changing MainText or replacing either rule collection runs Validate, which clears
 * the flags and then records the first failing warning rule and the first failing error rule. The
 * focus handlers share the oldValue field: gaining focus records the text, and losing focus while
 * DisallowInvalidValue is set and an error is present puts that text back. Opening the popup
 * refreshes a bound ItemsSource.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VALVINEX.Common.UI.Controls
{
    public partial class CustomValidationComboBox
    {
        #region Public Properties

        /// <summary>
        /// IsEditable defaults to true and IsReadOnly defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty =
            DependencyProperty.Register("IsEditable", typeof(bool), typeof(CustomValidationComboBox), new PropertyMetadata(true));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(CustomValidationComboBox), new PropertyMetadata(false));

        /// <summary>
        /// The tooltip and flag properties below have private CLR setters, and Validate is the only
        /// code here that writes them.
        /// </summary>
        public static readonly DependencyProperty WarningToolTipProperty =
            DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ErrorToolTipProperty =
            DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty HasWarningProperty =
            DependencyProperty.Register("HasWarning", typeof(bool), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register("HasError", typeof(bool), typeof(CustomValidationComboBox));

        /// <summary>
        /// WPF calls the change callback only when the value really changes, so the coerce callback
        /// also validates on null. Assigning null while MainText is already null still clears and
        /// rechecks the flags.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty =
            DependencyProperty.Register("MainText", typeof(string), typeof(CustomValidationComboBox), new PropertyMetadata(default(string), MainTextPropertyChangedCallback, CoerceValueCallback));

        /// <summary>
        /// Both rule collections share the MainText change callback, so assigning a new collection
        /// revalidates. Adding a rule to the existing Collection does not change the property
        /// value, so it does not revalidate.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty =
            DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>),
                typeof(CustomValidationComboBox), new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty ErrorValidationRulesProperty =
            DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>),
                typeof(CustomValidationComboBox), new PropertyMetadata(null, MainTextPropertyChangedCallback));

        /// <summary>
        /// Defaults to false. When true, text that fails an error rule is rolled back to oldValue
        /// on focus loss.
        /// </summary>
        public static readonly DependencyProperty DisallowInvalidValueProperty =
            DependencyProperty.Register("DisallowInvalidValue", typeof(bool), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CustomValidationComboBox));

        /// <summary>
        /// Only the change callback is given here, so the default value is false.
        /// </summary>
        public static readonly DependencyProperty IsPopUpOpenedProperty =
            DependencyProperty.Register("IsPopUpOpened", typeof(bool), typeof(CustomValidationComboBox), new PropertyMetadata(IsPopUpOpenedPropertyChanged));

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public bool IsPopUpOpened
        {
            get { return (bool)GetValue(IsPopUpOpenedProperty); }
            set { SetValue(IsPopUpOpenedProperty, value); }
        }

        public string WarningToolTip
        {
            get { return (string)GetValue(WarningToolTipProperty); }
            private set { SetValue(WarningToolTipProperty, value); }
        }

        public string ErrorToolTip
        {
            get { return (string)GetValue(ErrorToolTipProperty); }
            private set { SetValue(ErrorToolTipProperty, value); }
        }

        public bool HasWarning
        {
            get { return (bool)GetValue(HasWarningProperty); }
            private set { SetValue(HasWarningProperty, value); }
        }

        public bool HasError
        {
            get { return (bool)GetValue(HasErrorProperty); }
            private set { SetValue(HasErrorProperty, value); }
        }

        public string MainText
        {
            get { return (string)GetValue(MainTextProperty); }
            set { SetValue(MainTextProperty, value); }
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get { return (Collection<ValidationRule>)GetValue(WarningValidationRulesProperty); }
            set { SetValue(WarningValidationRulesProperty, value); }
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
            get { return (Collection<ValidationRule>)GetValue(ErrorValidationRulesProperty); }
            set { SetValue(ErrorValidationRulesProperty, value); }
        }

        public bool DisallowInvalidValue
        {
            get { return (bool)GetValue(DisallowInvalidValueProperty); }
            set { SetValue(DisallowInvalidValueProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Holds the text captured on the last GotFocus. It starts empty, so a rollback before any
        /// focus gives an empty string.
        /// </summary>
        private string oldValue;
        #endregion

        public CustomValidationComboBox()
        {
            // Each instance gets its own collections here, because a mutable Collection default in
            // static metadata would be shared by every instance. These assignments already run
            // Validate, while MainText is still null.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();
            oldValue = string.Empty;
            InitializeComponent();
        }

        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool newValue;
            // if we're opening it (newValue == true)
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out newValue) && newValue)
            {
                var customControl = (dependencyObject as CustomValidationComboBox);
                if (customControl == null)
                {
                    return;
                }

                // Re-reads the ItemsSource binding each time the list opens, but only
                // if ItemsSource is bound rather than set directly.
                var comboBoxBindingExpression = customControl.GetBindingExpression(CustomValidationComboBox.ItemsSourceProperty);
                if (comboBoxBindingExpression != null)
                {
                    // Copies the current source value into ItemsSource again, so the list shows
                    // source data that changed without notification.
                    comboBoxBindingExpression.UpdateTarget();
                }
            }
        }

        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            Validate(dependencyObject);
        }

        /// <summary>
        /// Works out HasWarning, WarningToolTip, HasError and ErrorToolTip from MainText. For
        /// example, with warning rules [A passes, B fails with "Too long", C fails], HasWarning
        /// becomes true and WarningToolTip becomes "Too long", and C is never run because
        /// Select/Where are lazy and the loop stops at the first failure.
        /// </summary>
        private static void Validate(DependencyObject dependencyObject)
        {
            var customControl = (dependencyObject as CustomValidationComboBox);
            if (customControl == null)
            {
                return;
            }

            // The flags are reset first so that text that is now valid clears flags left by an
            // earlier check.
            customControl.HasError = false;
            customControl.HasWarning = false;
            customControl.WarningToolTip = string.Empty;

            // When the control is disabled, no rule runs and the flags stay cleared.
            if (!customControl.IsEnabled)
            {
                return;
            }

            if (customControl.WarningValidationRules != null)
            {
                // Each rule receives the raw MainText string, which may be null, together with the
                // current culture.
                foreach (var result in customControl.WarningValidationRules.Select(warningValidationRule => warningValidationRule.Validate(customControl.MainText, CultureInfo.CurrentCulture)).Where(result => (!result.IsValid)))
                {
                    // Where lets only invalid results through, so this always sets HasWarning to
                    // true. A null ErrorContent gives an empty tooltip.
                    customControl.HasWarning = (!result.IsValid);
                    customControl.WarningToolTip = (result.ErrorContent != null) ? result.ErrorContent.ToString() : string.Empty;
                    break;
                }
            }

            if (customControl.ErrorValidationRules != null)
            {
                // Error rules are checked whether or not a warning was found, so both flags can be
                // true at once.
                foreach (var result in customControl.ErrorValidationRules.Select(errorValidationRule => errorValidationRule.Validate(customControl.MainText, CultureInfo.CurrentCulture)).Where(result => (!result.IsValid)))
                {
                    customControl.HasError = (!result.IsValid);
                    customControl.ErrorToolTip = (result.ErrorContent != null) ? result.ErrorContent.ToString() : string.Empty;
                    // Stops at the first failing error rule. Since this is the last step, it acts
                    // like break.
                    return;
                }
            }
        }

        private void CustomValidationComboBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Assigning MainText runs the change callback, so the restored text is validated again
            // and HasError updates.
            if (DisallowInvalidValue && HasError)
            {
                MainText = oldValue;
            }
        }

        private void CustomValidationComboBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // Records the text that a later rollback restores. If focus returns after an invalid
            // edit that was not rolled back, the invalid text becomes the restore point.
            oldValue = MainText;
        }

        private void CustomValidationComboBoxOnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only when keyboard focus leaves the whole control, not when it moves between
            // its inner parts.
            if ((bool)e.NewValue)
            {
                return;
            }

            var comboBoxBindingExpression = this.GetBindingExpression(CustomValidationComboBox.MainTextProperty);
            // Only a MainText binding that updates its source on LostFocus is handled here. Other
            // triggers push values on their own schedule.
            if (comboBoxBindingExpression == null || comboBoxBindingExpression.ParentBinding.UpdateSourceTrigger != UpdateSourceTrigger.LostFocus)
            {
                return;
            }

            // The rollback runs before UpdateSource, so the source receives the earlier text and
            // not the text that failed an error rule.
            if (DisallowInvalidValue && HasError)
            {
                MainText = oldValue;
            }

            // Pushes MainText to the bound source explicitly once focus has left the control.
            comboBoxBindingExpression.UpdateSource();
        }

        private static object CoerceValueCallback(DependencyObject dependencyObject, object value)
        {
            // The value is never changed. Coercion only adds the null-triggered validation
            // described at the registration.
            if (value == null)
            {
                Validate(dependencyObject);
            }
            return value;
        }
    }
}
