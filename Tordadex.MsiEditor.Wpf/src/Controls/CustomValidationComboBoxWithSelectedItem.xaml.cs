/*
 * Wraps a selection with two independent sets of WPF validation rules and exposes the outcome as
 * HasWarning/HasError flags with tooltip text for the XAML to display. A change to SelectedItem,
 * or the replacement of either rule collection, runs the shared static Validate. Validate clears
 * the flags, then records the first failing warning rule and the first failing error rule. A
 * coercion hook lets validation also run when the same value is assigned again, if
 * ValidateIfValueNotChanged is set. When keyboard focus leaves the control, a SelectedItem binding
 * with a LostFocus trigger is pushed back to its source explicitly.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class CustomValidationComboBoxWithSelectedItem
    {
        #region DependencyProperties

        /// <summary>
        /// Coercion runs on every SetValue, while the changed callback runs only when the stored
        /// value actually differs. Having both callbacks lets ValidateIfValueNotChanged force
        /// validation on repeated assignments.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
                    DependencyProperty.Register("SelectedItem", typeof(object), typeof(CustomValidationComboBoxWithSelectedItem),
                                                new PropertyMetadata(null, SelectedItemPropertyChangedCallback, CoerceValueCallback));

        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CustomValidationComboBoxWithSelectedItem));

        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CustomValidationComboBoxWithSelectedItem));

        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register("HasWarning", typeof(bool), typeof(CustomValidationComboBoxWithSelectedItem));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register("HasError", typeof(bool), typeof(CustomValidationComboBoxWithSelectedItem));

        /// <summary>
        /// Assigning a new collection revalidates through the same callback as SelectedItem. Adding
        /// rules to an existing Collection&lt;ValidationRule&gt; raises no change notification, so
        /// that does not revalidate until the next SelectedItem change.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty =
            DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>), typeof(CustomValidationComboBoxWithSelectedItem),
                                        new PropertyMetadata(null, SelectedItemPropertyChangedCallback));

        public static readonly DependencyProperty ErrorValidationRulesProperty =
            DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>), typeof(CustomValidationComboBoxWithSelectedItem)
                                        , new PropertyMetadata(null, SelectedItemPropertyChangedCallback));

        public static readonly DependencyProperty ItemsSourceProperty =
                    DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomValidationComboBoxWithSelectedItem));

        public static readonly DependencyProperty ItemTemplateProperty =
          DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CustomValidationComboBoxWithSelectedItem));

        /// <summary>
        /// Defaults to false, so assigning an equal SelectedItem normally produces no validation
        /// pass; see CoerceValueCallback.
        /// </summary>
        public static readonly DependencyProperty ValidateIfValueNotChangedProperty =
            DependencyProperty.Register("ValidateIfValueNotChanged", typeof(bool), typeof(CustomValidationComboBoxWithSelectedItem), new PropertyMetadata(false));

        #endregion

        #region Common properties

        public object SelectedItem
        {
            get
            {
                return GetValue(SelectedItemProperty);
            }

            set
            {
                SetValue(SelectedItemProperty, value);
            }
        }

        public bool ValidateIfValueNotChanged
        {
            get
            {
                return (bool)GetValue(ValidateIfValueNotChangedProperty);
            }

            set
            {
                SetValue(ValidateIfValueNotChangedProperty, value);
            }
        }

        /// <summary>
        /// This and the three result properties below are written by Validate in this class;
        /// callers read them to show the warning or error state.
        /// </summary>
        public string WarningToolTip
        {
            get
            {
                return (string)GetValue(WarningToolTipProperty);
            }

            private set
            {
                SetValue(WarningToolTipProperty, value);
            }
        }

        public string ErrorToolTip
        {
            get
            {
                return (string)GetValue(ErrorToolTipProperty);
            }

            private set
            {
                SetValue(ErrorToolTipProperty, value);
            }
        }

        public bool HasWarning
        {
            get
            {
                return (bool)GetValue(HasWarningProperty);
            }

            private set
            {
                SetValue(HasWarningProperty, value);
            }
        }

        public bool HasError
        {
            get
            {
                return (bool)GetValue(HasErrorProperty);
            }

            private set
            {
                SetValue(HasErrorProperty, value);
            }
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)GetValue(WarningValidationRulesProperty);
            }
            set
            {
                SetValue(WarningValidationRulesProperty, value);
            }
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)GetValue(ErrorValidationRulesProperty);
            }
            set
            {
                SetValue(ErrorValidationRulesProperty, value);
            }
        }

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }
        #endregion

        /// <summary>
        /// Each instance gets its own rule collections. Assigning them here fires the changed
        /// callback, so a first validation runs against the null default SelectedItem before
        /// InitializeComponent builds the visual tree.
        /// </summary>
        public CustomValidationComboBoxWithSelectedItem()
        {
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();

            InitializeComponent();
        }

        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool newValue;
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out newValue) && newValue)
            {
                CustomValidationComboBoxWithSelectedItem control = dependencyObject as CustomValidationComboBoxWithSelectedItem;
                if (control != null)
                {
                    var bindingExpression = control.GetBindingExpression(ItemsSourceProperty);
                    if (bindingExpression != null)
                        bindingExpression.UpdateTarget();
                }
            }
        }

        private static void SelectedItemPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            Validate(dependencyObject);
        }

        /// <summary>
        /// Returns the value unchanged and uses coercion only as a hook. When
        /// ValidateIfValueNotChanged is true it validates here, so reassigning the same item, for
        /// example selecting the already selected entry again, still refreshes the flags. When the
        /// value does differ, the changed callback validates a second time after the new value is
        /// stored.
        /// </summary>
        private static object CoerceValueCallback(DependencyObject dependencyObject, object value)
        {
            if (!(dependencyObject is CustomValidationComboBoxWithSelectedItem control))
            {
                return value;
            }

            if (control.ValidateIfValueNotChanged)
            {
                Validate(dependencyObject);
            }

            return value;
        }

        /// <summary>
        /// Resets the state, then evaluates the warning rules and the error rules against
        /// SelectedItem with the current culture. Each rule list is filtered lazily and the loop
        /// breaks on the first failure, so rules after the first failing one are never run and only
        /// that rule's message is shown. Warning and error results are independent, so one item can
        /// set both flags.
        /// </summary>
        private static void Validate(DependencyObject dependencyObject)
        {
            if (!(dependencyObject is CustomValidationComboBoxWithSelectedItem control))
            {
                return;
            }

            control.HasError = false;
            control.HasWarning = false;
            control.WarningToolTip = string.Empty;

            // A disabled control reports neither warning nor error; its flags stay cleared from
            // the reset above.
            if (!control.IsEnabled)
            {
                return;
            }

            if (control.WarningValidationRules != null)
            {
                var validationWarningResults = control.WarningValidationRules
                                                        .Select(warningValidationRule => warningValidationRule.Validate(control.SelectedItem, CultureInfo.CurrentCulture))
                                                        .Where(result => !result.IsValid);

                foreach (var validationResult in validationWarningResults)
                {
                    // The Where filter guarantees IsValid is false here, so this always sets the
                    // flag to true. ErrorContent may be null, which gives an empty tooltip.
                    control.HasWarning = !validationResult.IsValid;
                    control.WarningToolTip = validationResult.ErrorContent != null ? validationResult.ErrorContent.ToString() : string.Empty;
                    break;
                }
            }

            if (control.ErrorValidationRules != null)
            {

                var validationResults = control.ErrorValidationRules
                                                        .Select(errorValidationRule => errorValidationRule.Validate(control.SelectedItem, CultureInfo.CurrentCulture))
                                                        .Where(result => !result.IsValid);
                foreach (var validationResult in validationResults)
                {
                    // As with warnings, only the first failing error rule is recorded; with two
                    // failing error rules, ErrorToolTip shows the message of the one listed first.
                    control.HasError = !validationResult.IsValid;
                    control.ErrorToolTip = validationResult.ErrorContent != null ? validationResult.ErrorContent.ToString() : string.Empty;
                    break;
                }
            }

        }

        /// <summary>
        /// Ignores focus arriving inside the control and acts only when keyboard focus leaves it
        /// entirely. A SelectedItem binding with UpdateSourceTrigger LostFocus is pushed to its
        /// source here. Bindings with other triggers are left to WPF's own update timing.
        /// </summary>
        private void CustomValidationComboBoxWithSelectedItemOnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newValue = (bool)e.NewValue;
            if (newValue)
            {
                return;
            }

            var bindingExpression = GetBindingExpression(SelectedItemProperty);
            if (bindingExpression != null && bindingExpression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                bindingExpression.UpdateSource();
            }
        }
    }
}
