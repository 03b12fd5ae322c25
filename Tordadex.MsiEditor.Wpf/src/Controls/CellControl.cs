/*
 * Holds one cell of an MSI table as a WPF control, with nearly all of its logic hung off the Value
 * dependency property. A non-null Value change goes through ValuePropertyChanged to
 * OnValuePropertyChanged. That method clears and recomputes ErrorText with ValidateCellValue,
 * refreshes HexValue for numeric types, upper-cases GUID text, runs the configured soft
 * validation, flags the changed cell on CellRow and then calls the SetStyle hook. Every ErrorText
 * change is mirrored into the row's data-validation flag by OnErrorTextPropertyChanged.
 * UnsafeUpdate writes Value through a flag that can make ValuePropertyChanged skip that whole
 * path.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Helpers.SoftValidation;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Converters;
using Tordadex.MsiEditor.Wpf.Models;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class CellControl : UserControl
    {
        /// <summary>
        /// Set to true only for the length of the SetValue call inside UnsafeUpdate;
        /// ValuePropertyChanged reads it to decide whether to skip validation.
        /// </summary>
        private bool isUnsafeMode;

        public CellControl()
        {
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Null until OnLoaded runs SetBindingMode; it then binds to this control's own Value
        /// property.
        /// </summary>
        public Binding Binding { get; set; }

        public string ColumnName
        {
            get { return (string)GetValue(ColumnNameProperty); }
            set { SetValue(ColumnNameProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public bool IsKeyColumn
        {
            get { return (bool)GetValue(IsKeyColumnProperty); }
            set { SetValue(IsKeyColumnProperty, value); }
        }

        public bool IsMultiString
        {
            get { return (bool)GetValue(IsMultiStringProperty); }
            set { SetValue(IsMultiStringProperty, value); }
        }

        /// <summary>
        /// Computed on each read rather than stored, so it raises no change notification when
        /// IsMultiString changes.
        /// </summary>
        public bool IsSingleString => !IsMultiString;

        public bool IsGuid
        {
            get => (bool)GetValue(IsGuidProperty);
            set => SetValue(IsGuidProperty, value);
        }

        public bool IsUnsafeMode => isUnsafeMode;

        /// <summary>
        /// Plain property with no notification. OnValuePropertyChanged stores it with a "0x" prefix
        /// (e.g. "0xFF"), while OnHexValueChanged stores the bare digits (e.g. "FF").
        /// </summary>
        public string HexValue { get; set; }

        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        public CellMode Mode
        {
            get { return (CellMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public int Size
        {
            get { return (int)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public Type Type
        {
            get { return (Type)GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        /// <summary>
        /// Bindings and UnsafeUpdate write through SetValue directly and never reach this setter,
        /// so PreviousValue only follows assignments made in code through this property.
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set
            {
                var prev = Value as string;
                var current = value as string;
                // Records the old text only when the old and new values are both strings and
                // differ: "A" to "B" stores "A", but null to "B" leaves PreviousValue as it was.
                if (prev != null && current != null && prev != current)
                {
                    PreviousValue = prev;
                }

                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        /// Keeps the last replaced string value; nothing in this class ever clears it.
        /// </summary>
        public string PreviousValue { get; set; }

        public MsiTable Table { get; set; }

        public MsiRow CellRow { get; set; }

        public SpecialLookupType SpecialLookupType { get; set; }

        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributes
        {
            get => (ObservableCollection<MaskedAttributeCollectionItem>)GetValue(MaskedAttributesProperty);
            set => SetValue(MaskedAttributesProperty, value);
        }

        public static readonly DependencyProperty ColumnNameProperty = DependencyProperty.Register("ColumnName", typeof(string), typeof(CellControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(CellControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(CellControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register("ErrorText", typeof(string), typeof(CellControl), new FrameworkPropertyMetadata(null, ErrorTextPropertyChanged));
        public static readonly DependencyProperty IsKeyColumnProperty = DependencyProperty.Register("IsKeyColumn", typeof(bool), typeof(CellControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register("IsRequired", typeof(bool), typeof(CellControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("CellMode", typeof(CellMode), typeof(CellControl), new FrameworkPropertyMetadata(CellMode.Display, ModePropertyChanged));
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(int), typeof(CellControl), new UIPropertyMetadata(0));
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type", typeof(Type), typeof(CellControl), new UIPropertyMetadata(null));
        /// <summary>
        /// The change callback on this property drives the whole validation path; because the
        /// callback checks for null, setting Value to null skips validation entirely.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(CellControl), new FrameworkPropertyMetadata(null, ValuePropertyChanged));
        public static readonly DependencyProperty IsMultiStringProperty = DependencyProperty.Register("IsMultiString", typeof(bool), typeof(CellControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsGuidProperty = DependencyProperty.Register("IsGuidProperty", typeof(bool), typeof(CellControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty MaskedAttributesProperty = DependencyProperty.Register("MaskedAttributes", typeof(ObservableCollection<MaskedAttributeCollectionItem>), typeof(CellControl), new UIPropertyMetadata(null));

        protected virtual void OnModePropertyChanged()
        {
        }

        /// <summary>
        /// Precondition: Value is non-null, which ValuePropertyChanged guarantees. For a row in the
        /// Added state the method returns at once, so ErrorText, HexValue, soft validation and cell
        /// state all keep their earlier values.
        /// </summary>
        protected virtual void OnValuePropertyChanged()
        {
            MsiRowView view = DataContext as MsiRowView;
            if (view != null && view.RowState == MsiRowState.Added)
            {
                return;
            }

            // Cleared first so that a message from the previous value does not carry over. Because
            // setting ErrorText fires OnErrorTextPropertyChanged, the row's flag is cleared here
            // and may be set again just below, either by the validation result or by the
            // key-duplicate check.
            ErrorText = null;
            // This method only ever turns IsMultiString on; a later single-line value does not
            // turn it back off.
            if (!string.IsNullOrEmpty(Value.ToString()) && Value.ToString().Contains(Environment.NewLine))
            {
                IsMultiString = true;
            }

            string error;
            if (!ValidateCellValue(out error))
            {
                ErrorText = error;
            }

            string str = Value.ToString();

            // A failed TryParse leaves 0, so unparseable text shows "0x0". "X" formats at the
            // width of the type: int "255" gives "0xFF", and short "-1" gives "0xFFFF".
            if (Type == typeof(short))
            {
                short value;
                short.TryParse(str, out value);

                HexValue = "0x" + value.ToString("X");
            }
            else if (Type == typeof(int))
            {
                int value;
                int.TryParse(str, out value);

                HexValue = "0x" + value.ToString("X");
            }
            else if (Type == typeof(long))
            {
                long value;
                long.TryParse(str, out value);

                HexValue = "0x" + value.ToString("X");
            }

            // Assigning Value re-enters this method through the change callback, this time with
            // upper-case text that has no lower-case letters, so the recursion stops there. The
            // outer call then carries on with the original lower-case str.
            if (IsGuid && Guid.TryParse(str, out _) && str.Any(char.IsLower))
            {
                Value = Value.ToString().ToUpper();
            }

            // In a new-row view model whose lookup type is Guid, non-GUID text is an error whether
            // or not IsGuid is set.
            if (DataContext is NewRowViewModel viewModel && viewModel.LookupType == MsiXmlColumnType.Guid)
            {
                if (!Guid.TryParse(str, out _))
                {
                    ErrorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotGuid");
                }

                if (str.Any(char.IsLower))
                {
                    Value = Value.ToString().ToUpper();
                }
            }

            // Soft validation runs only when the table belongs to a loaded Msi, a soft-validation
            // config exists and a column name is set; the "<null>" marker is never soft-validated.
            if (Table?.Msi != null && GeneralContext.SoftValidationConfig != null && !string.IsNullOrEmpty(ColumnName))
            {
                if (str != "<null>")
                {
                    string msg;

                    // A failure is recorded only when validation also returns a non-empty message.
                    // A failure with no message falls into the else branch and clears the flag,
                    // just as a success does.
                    if (!GeneralContext.SoftValidationConfig.Validate(Table, Table.Columns[ColumnName], str, Table.Columns[ColumnName].SoftValidationColumnType, out msg, Table.Msi) && !string.IsNullOrEmpty(msg))
                    {
                        if (DataContext is MsiRowView msiRowView)
                        {
                            msiRowView.Row.SetSoftValidationError(ColumnName, true);
                            msiRowView[ColumnName].SoftValidationResult = msg;
                        }
                    }
                    else
                    {
                        if (DataContext is MsiRowView rowView && rowView.Row.RowState != MsiRowState.Added)
                        {
                            rowView.Row.SetSoftValidationError(ColumnName, false);
                            rowView[ColumnName].SoftValidationResult = msg;
                        }
                    }
                }
            }

            // When the row's stored value differs from the current text, the cell is flagged
            // through UpdateCellState, and the row's ICE error and warning for this column are
            // cleared.
            if (Table?.Msi != null && !string.IsNullOrEmpty(ColumnName) && CellRow != null)
            {
                MsiRowView msiRowView = DataContext as MsiRowView;

                if (msiRowView != null && msiRowView.RowState != MsiRowState.Deleted && CellRow[ColumnName].ToString() != str)
                {
                    CellRow.UpdateCellState(ColumnName, true);
                    msiRowView.Row.SetIceValidationError(ColumnName, false, string.Empty);
                    msiRowView.Row.SetIceValidationWarning(ColumnName, false, string.Empty);
                }
            }

            // Called last so that any override sees the final ErrorText.
            SetStyle();
        }

        /// <summary>
        /// Accepts hex digits with or without a "0x" prefix and writes the decimal form back to
        /// Value. For example, Type int with "0xFF" becomes "FF" and then Value "255". Non-numeric
        /// Types are ignored.
        /// </summary>
        protected void OnHexValueChanged(string newValue)
        {
            if (Type == typeof(short) || Type == typeof(int) || Type == typeof(long))
            {
                // The prefix is stripped only when the whole string is "0x" followed by hex
                // digits. Text such as "0xZZ" is kept whole, fails to parse, and leaves Value
                // unchanged.
                Regex rx = new Regex("^0x[0-9A-Fa-f]+$");

                if (rx.IsMatch(newValue))
                {
                    newValue = newValue.Remove(0, 2);
                }

                if (HexValue != newValue)
                {
                    HexValue = newValue;

                    // HexNumber parsing reads the digits as two's complement at the width of the
                    // type, so for short "FFFF" gives -1 and Value becomes "-1". Digits too wide
                    // for the type fail to parse and leave Value untouched. Output uses the
                    // invariant culture.
                    if (Type == typeof(short) && short.TryParse(newValue, NumberStyles.HexNumber, null, out short valueShort))
                    {
                        Value = valueShort.ToString(CultureInfo.InvariantCulture);
                    }

                    if (Type == typeof(int) && int.TryParse(newValue, NumberStyles.HexNumber, null, out int valueInt))
                    {
                        Value = valueInt.ToString(CultureInfo.InvariantCulture);
                    }

                    if (Type == typeof(long) && long.TryParse(newValue, NumberStyles.HexNumber, null, out long valueLong))
                    {
                        Value = valueLong.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Checks Value's text against IsRequired, Type, Size and key uniqueness, and returns true
        /// only when errorText ends empty. Later checks assign errorText over earlier ones, so only
        /// the last message set is reported. Value must be non-null.
        /// </summary>
        public bool ValidateCellValue(out string errorText)
        {
            string tmp = Value.ToString();
            errorText = string.Empty;

            // A missing required value does not return here, so the type checks below can replace
            // this message.
            if (IsRequired)
            {
                if (string.IsNullOrEmpty(tmp.Trim()) || tmp == "<null>")
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired");
                }
            }

            // we don't need to check nullable field
            if (!IsRequired && tmp == "<null>")
            {
                return true;
            }

            // Non-numeric text returns false at once. Text that fits an int but not a short, such
            // as "40000", gets the greater-than-short message; any other out-of-range number gets
            // the generic not-short message.
            if (Type == typeof(short))
            {
                // short nullable field
                if (!IsRequired && string.IsNullOrEmpty(tmp))
                {
                    return true;
                }

                bool isNotNumber = ValidationHelper.CheckIntForChars(tmp);
                bool int32 = ValidationHelper.CheckNumForType(tmp, typeof(int));
                bool int16 = ValidationHelper.CheckNumForType(tmp, typeof(short));

                if (isNotNumber)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                if (int32 && !int16)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterShort");
                }
                else if (!int16)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotShort");
                }
            }

            // Same scheme one size up: "3000000000" fits a long but not an int, so it gets the
            // greater-than-int message.
            if (Type == typeof(int))
            {
                // int nullable field
                if (!IsRequired && string.IsNullOrEmpty(tmp))
                {
                    return true;
                }

                bool isNotNumber = ValidationHelper.CheckIntForChars(tmp);
                bool int64 = ValidationHelper.CheckNumForType(tmp, typeof(long));
                bool int32 = ValidationHelper.CheckNumForType(tmp, typeof(int));

                if (isNotNumber)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                if (int64 && !int32)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterInt");
                }
                else if (!int32)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotInt");
                }
            }

            // Only non-numeric text or a value outside the long range is reported here.
            if (Type == typeof(long))
            {
                // long nullable field
                if (!IsRequired && string.IsNullOrEmpty(tmp))
                {
                    return true;
                }

                bool isNotNumber = ValidationHelper.CheckIntForChars(tmp);
                bool int64 = ValidationHelper.CheckNumForType(tmp, typeof(long));

                if (isNotNumber)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                if (!int64)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotLong");
                }
            }

            if (Type == typeof(string))
            {
                MsiRowView msiRowView = DataContext as MsiRowView;

                // A Size of 0 means no length limit. Length is counted in .NET chars, so with Size
                // 72 a 73-character value is too long.
                if (Size != 0 && tmp != "<null>" && !string.IsNullOrEmpty(tmp) && tmp.Length > Size)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsTooLong");
                }

                // add row key validatoin
                if (IsKeyColumn)
                {
                    // edit mode
                    if (DataContext is MsiRowView)
                    {
                        // Builds the candidate key by writing the new Value into this column's
                        // slot of keys, while clonedKeys keeps the old set. Any slot whose text
                        // differs triggers a lookup of the candidate key. A hit sets the ErrorText
                        // property rather than errorText, so the return value is unaffected, and
                        // the message survives because OnValuePropertyChanged cleared ErrorText
                        // before calling this method.
                        MsiRow msiRow = msiRowView.Row;
                        MsiTable msiTable = msiRowView.Row.Table;

                        _ = msiTable.DefaultView;

                        var keys = msiRow.Keys;
                        var clonedKeys = new object[msiRow.Keys.Length];
                        for (var i = 0; i < keys.Length; i++)
                        {
                            clonedKeys[i] = keys[i];
                        }

                        keys[msiTable.KeyColumns.IndexOf(msiTable.Columns[ColumnName])] = Value;

                        // For "<null>" both arrays get the same value, so no slot differs and no
                        // duplicate lookup happens.
                        if (Value.ToString() == "<null>")
                        {
                            clonedKeys[msiTable.KeyColumns.IndexOf(msiTable.Columns[ColumnName])] = Value;
                        }

                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (clonedKeys[i].ToString() != keys[i].ToString())
                            {
                                if (msiTable.Rows.GetByKeys(MsiRow.GetDictionaryKey(keys)) != null)
                                {
                                    ErrorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueSameName");
                                }
                            }
                        }
                    }

                    // add new row mode
                    else if (DataContext is NewRowViewModel)
                    {
                        NewRowViewModel viewModel = DataContext as NewRowViewModel;

                        // Joins the values of the key columns with ".", so "Dir" and "Comp" become
                        // "Dir.Comp". A duplicate is found only if DictionaryOfRows uses that same
                        // dotted form.
                        string key = string.Join(".", viewModel.NewRowViewModels.Where(x => x.IsKeyColumn).Select(x => x.Value));

                        if (viewModel.Table.Rows.DictionaryOfRows.ContainsKey(key))
                        {
                            // A duplicate marks every key column of the new row. The else branch
                            // removes only that exact duplicate message, so other errors on those
                            // rows stay.
                            foreach (NewRowViewModel row in viewModel.NewRowViewModels.Where(x => x.IsKeyColumn))
                            {
                                row.ErrorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorOnAddNewRowDuplicate");
                            }

                            SetStyle();
                        }
                        else
                        {
                            foreach (NewRowViewModel row in viewModel.NewRowViewModels.Where(x => x.IsKeyColumn && x.ErrorText == TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorOnAddNewRowDuplicate")))
                            {
                                row.ErrorText = null;
                            }
                        }
                    }
                }

                // A new SoftValidationConfig is loaded from
                // GeneralConfig.SoftValidationConfigXmlPath on every call. For Identifier and
                // DefaultDir columns with a non-empty value, the result is assigned to errorText
                // and replaces any earlier message, including a too-long error.
                if (DataContext is NewRowViewModel)
                {
                    var viewModel = DataContext as NewRowViewModel;
                    var configuration = new SoftValidationConfig(GeneralConfig.SoftValidationConfigXmlPath, GeneralContext.LookupHelper);

                    var value = viewModel.Value as string;

                    if (!string.IsNullOrEmpty(value))
                    {
                        switch (viewModel.SoftValidationColumnType)
                        {
                            case ValidationColumnType.Identifier:
                                configuration.ValidateIdentifier(viewModel.Value as string, out errorText);
                                break;
                            case ValidationColumnType.DefaultDir:
                                configuration.ValidateDefaultDirValue(value, out errorText);
                                break;
                        }
                    }
                }
            }

            // An optional "<null>" value already returned true above, so only a required binary
            // cell reaches this message, and it replaces the required-value message.
            if (Type == typeof(MsiBinary))
            {
                // binary nullable field
                if (tmp == "<null>" && !string.IsNullOrEmpty(tmp))
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNull");
                }
            }

            return string.IsNullOrEmpty(errorText);
        }

        /// <summary>
        /// A null ErrorText clears the row's data-validation flag for this column, and any other
        /// value, even an empty string, sets it. Rows in the Added state are left alone.
        /// </summary>
        protected virtual void OnErrorTextPropertyChanged()
        {
            MsiRowView view = DataContext as MsiRowView;

            if (view != null && view.Row.RowState != MsiRowState.Added)
            {
                if (ErrorText == null)
                {
                    view.Row.SetDataValidationError(ColumnName, false);
                }
                else
                {
                    view.Row.SetDataValidationError(ColumnName, true);
                }
            }
        }

        /// <summary>
        /// In Insert mode every keystroke is pushed to the source and exception validation is
        /// turned off; in other modes the source updates on lost focus.
        /// </summary>
        protected virtual void SetBindingMode()
        {
            Binding = new Binding("Value")
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                ValidatesOnExceptions = true,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            };

            if (Mode == CellMode.Insert)
            {
                Binding.ValidatesOnExceptions = false;
                Binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }
        }

        protected virtual void SetFocus()
        {
            Focus();
        }

        protected virtual void SetStyle()
        {
        }

        /// <summary>
        /// Forwards every non-null mode change to the virtual hook, which does nothing here.
        /// </summary>
        private static void ModePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is CellControl control && e.NewValue != null)
            {
                control.OnModePropertyChanged();
            }
        }

        private static void ErrorTextPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is CellControl control)
            {
                control.OnErrorTextPropertyChanged();
            }
        }

        /// <summary>
        /// Skips validation for changes made by UnsafeUpdate unless ErrorText is exactly
        /// string.Empty. A null ErrorText counts as different from string.Empty, so with ErrorText
        /// null an unsafe update is not validated.
        /// </summary>
        private static void ValuePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is CellControl control && control.ErrorText != string.Empty && control.isUnsafeMode)
            {
                return;
            }

            if (source is CellControl cell && e.NewValue != null)
            {
                cell.OnValuePropertyChanged();
            }
        }

        /// <summary>
        /// Runs after the control is in the visual tree: focus first, then Binding is created, so
        /// Binding is null before Loaded fires.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SetFocus();
            SetBindingMode();
            SetCommandBinding();
        }

        private void SetCommandBinding()
        {
            MultiBinding multiBinding = new MultiBinding
            {
                Converter = new CellParametersConverter()
            };
        }

        /// <summary>
        /// Change callbacks run synchronously inside SetValue, so ValuePropertyChanged sees the
        /// flag as true. This call also bypasses the Value setter, so PreviousValue is not updated.
        /// </summary>
        public void UnsafeUpdate(object newValue)
        {
            isUnsafeMode = true;
            SetValue(ValueProperty, newValue);
            isUnsafeMode = false;
        }

        /// <summary>
        /// Virtual, so a derived control can react when the column is assigned; the base version
        /// only sets the dependency property.
        /// </summary>
        public virtual void SetColumnName(string value)
        {
            ColumnName = value;
        }
    }
}
