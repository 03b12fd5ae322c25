/*
 * Hosts the text of a registry value and validates it according to the selected RegType, exposing
 * HasWarning/HasError and tooltip text for the XAML to show. Changes to MainText, RegType, any of
 * the three rule collections or IsEnabled all route into one static Validate. Validate clears
 * every flag and tooltip, then runs only the rule set that matches the current type: binary and
 * DWORD rules raise errors, multi-line rules raise warnings. A coercion hook adds validation for
 * repeated or null assignments of MainText. When keyboard focus leaves the control, a MainText
 * binding with a LostFocus trigger is pushed to its source.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.Models.Registry.ValuesParsing;

namespace Tordadex.MsiEditor.Wpf.Controls
{

    /// <summary>
    /// Interaction logic for RegValueValidationControl.xaml
    /// </summary>
    public partial class RegValueValidationControl
    {
        #region DependencyProperties

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(RegValueValidationControl));

        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register("WarningToolTip", typeof(string), typeof(RegValueValidationControl));

        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(RegValueValidationControl));

        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register("HasWarning", typeof(bool), typeof(RegValueValidationControl));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register("HasError", typeof(bool), typeof(RegValueValidationControl));

        /// <summary>
        /// MainText is the string handed to every rule. The coerce callback lets validation also
        /// happen when no change notification would fire.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty =
                    DependencyProperty.Register("MainText", typeof(string), typeof(RegValueValidationControl)
                       , new PropertyMetadata(null, MainTextPropertyChangedCallback, CoerceValueCallback));

        public static readonly DependencyProperty ItemsSourceProperty =
                   DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(RegValueValidationControl));

        public static readonly DependencyProperty ItemTemplateProperty =
           DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(RegValueValidationControl));

        public static readonly DependencyProperty ValidateIfValueNotChangedProperty =
            DependencyProperty.Register("ValidateIfValueNotChanged", typeof(bool), typeof(RegValueValidationControl), new PropertyMetadata(false));

        /// <summary>
        /// The default String matches no branch in Validate, so a control left at this type never
        /// reports a warning or error. Changing the type revalidates the same text against the new
        /// rule set; switching from MultiString to Dword, for example, drops any warning and
        /// applies the DWORD error rules.
        /// </summary>
        public static readonly DependencyProperty RegTypeProperty =
            DependencyProperty.Register("RegType", typeof(RegType), typeof(RegValueValidationControl), new PropertyMetadata(RegType.String, PropertyChangedCallback));

        /// <summary>
        /// Metadata built from a callback alone leaves the default null, and Validate skips any
        /// rule set whose collection is null. Assigning a new collection revalidates, but adding
        /// rules to an existing one does not.
        /// </summary>
        public static readonly DependencyProperty DwordValidationRulesProperty =
                    DependencyProperty.Register("DwordValidationRules", typeof(Collection<ValidationRule>), typeof(RegValueValidationControl), new PropertyMetadata(PropertyChangedCallback));

        public static readonly DependencyProperty BinaryValidationRulesProperty =
            DependencyProperty.Register("BinaryValidationRules", typeof(Collection<ValidationRule>), typeof(RegValueValidationControl), new PropertyMetadata(PropertyChangedCallback));

        public static readonly DependencyProperty MultiLineWarningValidationRulesProperty =
            DependencyProperty.Register("MultiLineWarningValidationRules", typeof(Collection<ValidationRule>), typeof(RegValueValidationControl), new PropertyMetadata(PropertyChangedCallback));

        #endregion

        #region Common properties
        public Collection<ValidationRule> DwordValidationRules
        {
            get { return (Collection<ValidationRule>)GetValue(DwordValidationRulesProperty); }
            set { SetValue(DwordValidationRulesProperty, value); }
        }

        public Collection<ValidationRule> BinaryValidationRules
        {
            get { return (Collection<ValidationRule>)GetValue(BinaryValidationRulesProperty); }
            set { SetValue(BinaryValidationRulesProperty, value); }
        }

        public Collection<ValidationRule> MultiLineWarningValidationRules
        {
            get { return (Collection<ValidationRule>)GetValue(MultiLineWarningValidationRulesProperty); }
            set { SetValue(MultiLineWarningValidationRulesProperty, value); }
        }

        public RegType RegType
        {
            get { return (RegType)GetValue(RegTypeProperty); }
            set { SetValue(RegTypeProperty, value); }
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
        /// Each instance creates its own collections. Every assignment triggers
        /// PropertyChangedCallback, so Validate already runs here on the null text.
        /// </summary>
        public RegValueValidationControl()
        {
            BinaryValidationRules = new Collection<ValidationRule>();
            DwordValidationRules = new Collection<ValidationRule>();
            MultiLineWarningValidationRules = new Collection<ValidationRule>();

            // IsEnabled is inherited from the base class, so its changes are observed through a
            // descriptor subscription rather than through metadata. This lets disabling clear the
            // flags and re-enabling recompute them.
            var dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(IsEnabledProperty, typeof(RegValueValidationControl));
            dependencyPropertyDescriptor.AddValueChanged(this, OnIsEnabledChanged);

            InitializeComponent();
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }
            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }

        /// <summary>
        /// This and the three result properties below are assigned by Validate; the XAML reads them
        /// to show the warning or error state.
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

        /// <summary>
        /// Raised through the IsEnabled descriptor subscription made in the constructor.
        /// </summary>
        private void OnIsEnabledChanged(object sender, EventArgs e)
        {
            Validate(this);
        }

        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            Validate(dependencyObject);
        }

        /// <summary>
        /// Clears both flags and both tooltips first, so an old result never survives a type switch
        /// or a disabled state. The RegType checks are mutually exclusive, so at most one rule set
        /// runs. In each set the rules are evaluated lazily and the loop stops at the first invalid
        /// result, so later rules are not run. A rule that returns null is skipped by the filter.
        /// </summary>
        private static void Validate(DependencyObject dependencyObject)
        {
            if (!(dependencyObject is RegValueValidationControl control))
            {
                return;
            }

            control.HasError = false;
            control.HasWarning = false;
            control.WarningToolTip = string.Empty;
            control.ErrorToolTip = string.Empty;

            if (!control.IsEnabled)
            {
                return;
            }

            // validate multibinary
            if (control.RegType == RegType.MultiBinary && control.BinaryValidationRules != null)
            {
                // MultiBinary text is checked against BinaryValidationRules as errors. With type
                // MultiBinary and a failing first rule, HasError becomes true and ErrorToolTip
                // takes that rule's message, or an empty string if the message is null.
                var validationResults = control.BinaryValidationRules
                                                      .Select(errorValidationRule => errorValidationRule.Validate(control.MainText, CultureInfo.CurrentCulture))
                                                      .Where(result => result != null && !result.IsValid);
                foreach (var validationResult in validationResults)
                {
                    control.HasError = !validationResult.IsValid;
                    control.ErrorToolTip = validationResult.ErrorContent != null ? validationResult.ErrorContent.ToString() : string.Empty;
                    break;
                }
            }

            // validate dword
            if (control.RegType == RegType.Dword && control.DwordValidationRules != null)
            {

                // DWORD text is checked against DwordValidationRules as errors; the first failing
                // result ends Validate immediately.
                var validationResults = control.DwordValidationRules
                                                      .Select(errorValidationRule => errorValidationRule.Validate(control.MainText, CultureInfo.CurrentCulture))
                                                      .Where(result => result != null && !result.IsValid);
                foreach (var validationResult in validationResults)
                {
                    control.HasError = !validationResult.IsValid;
                    control.ErrorToolTip = validationResult.ErrorContent != null ? validationResult.ErrorContent.ToString() : string.Empty;
                   return;
                }
            }

            // validate multistring
            if (control.RegType == RegType.MultiString && control.MultiLineWarningValidationRules != null)
            {
                // Multi-line text produces only warnings, so a MultiString value never sets
                // HasError here.
                var validationWarningResults = control.MultiLineWarningValidationRules
                                        .Select(warningValidationRule => warningValidationRule.Validate(control.MainText, CultureInfo.CurrentCulture))
                                        .Where(result => result != null && !result.IsValid);

                foreach (var validationResult in validationWarningResults)
                {
                    control.HasWarning = !validationResult.IsValid;
                    control.WarningToolTip = validationResult.ErrorContent != null ? validationResult.ErrorContent.ToString() : string.Empty;
                   return;
                }
            }


        }

        /// <summary>
        /// Acts only when keyboard focus leaves the control. A MainText binding using
        /// UpdateSourceTrigger LostFocus is pushed to its source explicitly; bindings with other
        /// triggers are untouched.
        /// </summary>
        private void OnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newValue = (bool)e.NewValue;
            if (newValue)
            {
                return;
            }

            if (!(sender is RegValueValidationControl))
            {
                return;
            }

            var bindingExpression = GetBindingExpression(MainTextProperty);
            if (bindingExpression != null && bindingExpression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                bindingExpression.UpdateSource();
            }
        }

        /// <summary>
        /// Shared by RegType and the three rule collections, so a change to any of them reruns
        /// Validate on the current MainText.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            if (!(dependencyObject is RegValueValidationControl))
            {
                return;
            }

            Validate(dependencyObject);
        }

        /// <summary>
        /// Returns the value unchanged and uses coercion only as a hook. Coercion runs on every
        /// assignment, even when the value is equal, while the changed callback does not. So
        /// assigning null again, or any equal text when ValidateIfValueNotChanged is true, still
        /// refreshes the flags. When the text does differ, the changed callback validates again
        /// after the new value is stored.
        /// </summary>
        private static object CoerceValueCallback(DependencyObject dependencyObject, object value)
        {
            if (!(dependencyObject is RegValueValidationControl control))
            {
                return value;
            }

            if (value == null || control.ValidateIfValueNotChanged)
            {
                Validate(dependencyObject);
            }

            return value;
        }
    }
}
