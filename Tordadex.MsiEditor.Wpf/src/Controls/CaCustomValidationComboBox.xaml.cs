/*
 * A WPF user control that wraps a combo box and checks its text against two lists of
 * ValidationRule objects: one list for errors and one for warnings. Setting MainText, or replacing
 * either rule collection, runs a shared callback. The callback clears the flags, tries the error
 * rules first and then the warning rules, and publishes the first failure through HasError and
 * ErrorToolTip or through HasWarning and WarningToolTip. Opening the popup re-reads the
 * ItemsSource binding. Losing focus pushes MainText back to its source, and gaining focus opens
 * the drop-down.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Interaction logic for CaCustomValidationCombobox.xaml
    /// </summary>
    public partial class CaCustomValidationComboBox : UserControl
    {
        /// <summary>
        /// Text of the first failing warning rule. The validation callback resets it to an empty
        /// string before each run.
        /// </summary>
        public static readonly DependencyProperty WarningToolTipProperty =
            DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CaCustomValidationComboBox));

        /// <summary>
        /// Text of the first failing error rule. The validation callback sets it only when an error
        /// rule fails.
        /// </summary>
        public static readonly DependencyProperty ErrorToolTipProperty =
            DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CaCustomValidationComboBox));

        public static readonly DependencyProperty HasWarningProperty =
            DependencyProperty.Register("HasWarning", typeof(bool), typeof(CaCustomValidationComboBox));

        /// <summary>
        /// The control only stores this value and hands it back; nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty CurrentSelectedItemProperty =
            DependencyProperty.Register("CurrentSelectedItem", typeof(SpecialLookupCollectionItem), typeof(CaCustomValidationComboBox));

        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register("HasError", typeof(bool), typeof(CaCustomValidationComboBox));

        /// <summary>
        /// Any change to MainText runs the validation callback, so the flags and tooltips follow
        /// the text as it changes.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty =
            DependencyProperty.Register("MainText", typeof(string), typeof(CaCustomValidationComboBox), new PropertyMetadata(null, MainTextPropertyChangedCallback));

        /// <summary>
        /// This uses the same callback as MainText, so assigning a new collection re-runs
        /// validation. Adding rules to the existing collection does not raise a property change, so
        /// it does not re-run validation.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty =
            DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>), typeof(CaCustomValidationComboBox), new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty ErrorValidationRulesProperty =
            DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>), typeof(CaCustomValidationComboBox), new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CaCustomValidationComboBox));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CaCustomValidationComboBox));

        public static readonly DependencyProperty MsiViewModelProperty =
            DependencyProperty.Register("MsiViewModel", typeof(MsiViewModel), typeof(CaCustomValidationComboBox));

        /// <summary>
        /// The default is false. UIPropertyMetadata adds nothing else here.
        /// </summary>
        public static readonly DependencyProperty ShowSpinnerProperty =
            DependencyProperty.Register("ShowSpinner", typeof(bool), typeof(CaCustomValidationComboBox), new UIPropertyMetadata(false));

        /// <summary>
        /// When this changes to true, ItemsSource is refreshed from its binding source.
        /// </summary>
        public static readonly DependencyProperty IsPopUpOpenedProperty =
            DependencyProperty.Register("IsPopUpOpened", typeof(bool), typeof(CaCustomValidationComboBox), new PropertyMetadata(IsPopUpOpenedPropertyChanged));

        /// <summary>
        /// Each control creates its own rule collections because the registered default is null.
        /// Rules declared in markup are then added to these instances.
        /// </summary>
        public CaCustomValidationComboBox()
        {
            // Setting each collection runs the callback. With empty collections no rule fails, so
            // HasError and HasWarning stay false.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();
            InitializeComponent();
        }

        public bool IsPopUpOpened
        {
            get { return (bool)GetValue(IsPopUpOpenedProperty); }
            set
            {
                SetValue(IsPopUpOpenedProperty, value);
            }
        }

        public bool ShowSpinner
        {
            get { return (bool)GetValue(ShowSpinnerProperty); }
            set
            {
                SetValue(ShowSpinnerProperty, value);
            }
        }

        public MsiViewModel MsiViewModel
        {
            get { return (MsiViewModel)GetValue(MsiViewModelProperty); }
            set
            {
                this.SetValue(MsiViewModelProperty, value);
            }
        }

        public SpecialLookupCollectionItem CurrentSelectedItem
        {
            get { return (SpecialLookupCollectionItem)GetValue(CurrentSelectedItemProperty); }
            set
            {
                this.SetValue(CurrentSelectedItemProperty, value);
            }
        }

        public string WarningToolTip
        {
            get
            {
                return (string)GetValue(WarningToolTipProperty);
            }

            // The setter is private, and the validation callback assigns it. The same applies to
            // ErrorToolTip, HasWarning and HasError.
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

        public string MainText
        {
            get
            {
                return (string)GetValue(MainTextProperty);
            }

            set
            {
                SetValue(MainTextProperty, value);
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
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Runs on every change of IsPopUpOpened, but acts only when the new value is true.
        /// </summary>
        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool isTrue;

            // The property is a bool, so NewValue formats as "True" or "False". Parsing it back
            // gives the new open state.
            bool isParsed = bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out isTrue);

            if (isParsed && isTrue)
            {
                var currentCombo = dependencyObject as CaCustomValidationComboBox;
                if (currentCombo == null)
                {
                    return;
                }

                // If ItemsSource was set directly rather than bound, there is no expression and
                // nothing is refreshed.
                BindingExpression bindingExpression = currentCombo.GetBindingExpression(CaCustomValidationComboBox.ItemsSourceProperty);
                if (bindingExpression != null)
                {
                    // Pulls the current source value into ItemsSource again, so the list shown
                    // when the popup opens reflects the source at that moment.
                    bindingExpression.UpdateTarget();
                }
            }
        }

        /// <summary>
        /// Shared by MainText, WarningValidationRules and ErrorValidationRules. Error rules take
        /// priority: if one fails, the callback returns before the warning rules run, so HasWarning
        /// stays false.
        /// </summary>
        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var control = dependencyObject as CaCustomValidationComboBox;

            if (control == null)
            {
                return;
            }

            // Resets the state first, so text that now passes every rule ends with both flags
            // false.
            control.HasError = false;
            control.HasWarning = false;
            control.WarningToolTip = string.Empty;

            // Check for error validation rules
            if (control.ErrorValidationRules != null)
            {
                // Select and Where are lazy, so rules are evaluated one at a time during the
                // foreach. Rules after the first failure are never called. Example: with error
                // rules A (passes) and B (fails with "Required"), A and B run, HasError becomes
                // true, ErrorToolTip becomes "Required", and the warning rules are skipped.
                var errorResults = control.ErrorValidationRules
                    .Select(errorValidationRule => errorValidationRule.Validate(control.MainText, CultureInfo.CurrentCulture)).Where(result => !result.IsValid);
                foreach (ValidationResult tmpResult in errorResults)
                {
                    // The Where filter passes only invalid results, so this always sets HasError
                    // to true.
                    control.HasError = !tmpResult.IsValid;
                    // A failure with null ErrorContent produces an empty tooltip instead of
                    // throwing.
                    control.ErrorToolTip = tmpResult.ErrorContent != null ? tmpResult.ErrorContent.ToString() : string.Empty;
                    // Returning inside the loop limits the control to reporting one message: the
                    // first failing error rule.
                    return;
                }
            }

            // Then warning rules
            if (control.WarningValidationRules != null)
            {
                // Reached only when no error rule failed. It uses the same lazy first-failure
                // pattern as the error rules.
                var warningResults = control.WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(control.MainText, CultureInfo.CurrentCulture)).Where(result => !result.IsValid);
                foreach (ValidationResult tmpResult in warningResults)
                {
                    // This is always true here, for the same reason as the error branch.
                    control.HasWarning = !tmpResult.IsValid;
                    control.WarningToolTip = tmpResult.ErrorContent != null ? tmpResult.ErrorContent.ToString() : string.Empty;
                    return;
                }
            }
        }

        /// <summary>
        /// Pushes the text to its source only for bindings that explicitly request
        /// UpdateSourceTrigger.LostFocus. A binding left at Default does not match this comparison,
        /// so this handler does not update it.
        /// </summary>
        private void CustomValidationComboBoxLostFocus(object sender, RoutedEventArgs e)
        {
            BindingExpression bindingExpression = this.GetBindingExpression(CaCustomValidationComboBox.MainTextProperty);
            if (bindingExpression != null && bindingExpression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                // Writes MainText back to the bound source at the moment focus leaves the control.
                bindingExpression.UpdateSource();
            }
        }

        /// <summary>
        /// Opens the drop-down whenever the control receives focus, so the list appears without a
        /// click.
        /// </summary>
        private void CustomValidationComboBoxGotFocus(object sender, RoutedEventArgs e)
        {
            comboBox.IsDropDownOpen = true;
        }
    }
}
