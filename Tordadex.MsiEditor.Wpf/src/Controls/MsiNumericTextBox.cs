/*
 * Extends the text box with a hexadecimal entry mode for short, int and long values. SwitchToHex
 * and SwitchToDec rewrite Text between decimal and 0x-prefixed hex, and leaving focus in hex mode
 * converts the text back to decimal. In hex mode each text change goes to ValidateHexValue, which
 * takes the target type from the bound row's column, uses CheckForType for range tests and opens a
 * tooltip below the box on bad input; that tooltip is discarded on focus loss.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Controls.DataEditors;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiNumericTextBox : MsiTextBox
    {
        /// <summary>
        /// The numeric type used by DecToHex and HexToDec; only short, int and long are handled,
        /// and any other type makes both return an empty string.
        /// </summary>
        public Type Type;
        /// <summary>
        /// Neither switch method changes this. Assigning Text runs OnTextChanged, so the mode in
        /// effect at that moment decides whether the new text gets hex validation or the base
        /// handling.
        /// </summary>
        public NumericMode CurrentMode = NumericMode.Decimal;
        /// <summary>
        /// An error tooltip kept apart from the ToolTip property so it can be opened and closed
        /// directly; it stays null until ValidateHexValue first runs.
        /// </summary>
        private ToolTip ToolTipText { get; set; }

        public void SwitchToDec()
        {
            Text = HexToDec(Text);
        }

        public void SwitchToHex()
        {
            Text = DecToHex(Text);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Hex text is turned back into decimal before the base handling runs, so code that
            // reacts to the focus loss sees decimal; hex that fails to parse becomes an empty
            // string.
            if (CurrentMode == NumericMode.Hex)
            {
                Text = HexToDec(Text);
            }

            if (ToolTipText != null)
            {
                ToolTipText.IsOpen = false;
                ToolTipText = null;
            }

            ToolTip = null;
            base.OnLostFocus(e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // In hex mode the base override is skipped and only hex validation runs; a mode other
            // than these two does nothing.
            switch (CurrentMode)
            {
                case NumericMode.Hex:
                    ValidateHexValue(Text);
                    break;
                case NumericMode.Decimal:
                    base.OnTextChanged(e);
                    break;
            }
        }

        private bool CheckForType(string text, Type type, NumberStyles numberStyles)
        {
            // The 0x prefix is removed only when the whole text is the prefix plus hex digits,
            // because the HexNumber style does not accept the prefix. Example: 0x10000 fails for
            // short but passes for int.
            if (numberStyles == NumberStyles.HexNumber)
            {
                var regex = new Regex("^0x[0-9A-Fa-f]+$");
                if (regex.IsMatch(text))
                {
                    text = text.Remove(0, 2);
                }
            }

            if (type == typeof(short))
            {
                short val;
                return short.TryParse(text, numberStyles, null, out val);
            }
            else if (type == typeof(int))
            {
                int val;
                return int.TryParse(text, numberStyles, null, out val);
            }
            else if (type == typeof(long))
            {
                long val;
                return long.TryParse(text, numberStyles, null, out val);
            }
            return false;
        }

        private string DecToHex(string decValue)
        {
            // A failed parse leaves value at 0, so bad input gives 0x0; negatives print in two's
            // complement. Examples: int 255 gives 0xFF, and short -1 gives 0xFFFF.
            var res = string.Empty;
            if (Type == typeof(short))
            {
                short value;
                short.TryParse(decValue, out value);
                res = "0x" + value.ToString("X");
            }
            else if (Type == typeof(int))
            {
                int value;
                int.TryParse(decValue, out value);
                res = "0x" + value.ToString("X");
            }
            else if (Type == typeof(long))
            {
                long value;
                long.TryParse(decValue, out value);
                res = "0x" + value.ToString("X");
            }

            return res;
        }

        private string HexToDec(string hexValue)
        {
            var res = string.Empty;

            // Accepts text with or without the 0x prefix and prints the result in the invariant
            // culture. For example, 0xFF as int gives 255, and FFFF as short parses to -1; text
            // that fails to parse leaves the result empty.
            if (Type == typeof (short) || Type == typeof (int) || Type == typeof (long))
            {
                var regex = new Regex("^0x[0-9A-Fa-f]+$");
                if (regex.IsMatch(hexValue))
                {
                    hexValue = hexValue.Remove(0, 2);
                }
                short shortValue;
                if (Type == typeof(short) && short.TryParse(hexValue, NumberStyles.HexNumber, null, out shortValue))
                {
                    res = shortValue.ToString(CultureInfo.InvariantCulture);
                }
                int intValue;
                if (Type == typeof (int) && int.TryParse(hexValue, NumberStyles.HexNumber, null, out intValue))
                {
                    res = intValue.ToString(CultureInfo.InvariantCulture);
                }
                long longValue;
                if (Type == typeof (long) && long.TryParse(hexValue, NumberStyles.HexNumber, null, out longValue))
                {
                    res = longValue.ToString(CultureInfo.InvariantCulture);
                }
            }

            return res;
        }

        private void ValidateHexValue(string hexValue)
        {
            // Matches any character that is not a digit, x or hex letter; an x outside the prefix
            // passes this check and is caught later when parsing fails.
            var regex = new Regex("[^0-9xA-Fa-f]");
            if (hexValue == null)
            {
                return;
            }

            if (ToolTipText == null)
            {
                ToolTipText = new ToolTip
                {
                    Content = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorHexNotHex"),
                    PlacementTarget = this,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    IsOpen = false
                };
            }

            // Falls back to int when the data context is not a row view; otherwise the column
            // named by ColumnName supplies the type.
            Type type = typeof(int);

            if (DataContext is MsiEditor.MsiDataModel.MsiRowView)
            {
                type = (DataContext as MsiEditor.MsiDataModel.MsiRowView).Row.Table.Columns[ColumnName].DataType;
            }
            // Illegal characters show the not-a-number message and skip the range checks.
            if (regex.Matches(hexValue).Count > 0)
            {
                ToolTipText.Content = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                ToolTipText.IsOpen = true;
                return;
            }

            var showToolTip = false;
            if (type == typeof(short)) 
            {
                // Parsing as both types separates an out-of-range value from bad text: 0x10000
                // parses as int but not as short and gets the size message. Empty text fails both
                // and still opens the tooltip.
                var isTypeInt = CheckForType(hexValue, typeof(int), NumberStyles.HexNumber);
                var isTypeShort = CheckForType(hexValue, typeof(short), NumberStyles.HexNumber);
                if (isTypeInt && !isTypeShort)
                {
                    ToolTipText.Content = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorHexGreaterThanShort");
                    showToolTip = true;
                }
                else if(!isTypeShort)
                {
                    showToolTip = true;
                }
            }
            else if (type == typeof(int))
            {
                // The same test one size up: 0x100000000 parses as long but not as int.
                var isTypeLong = CheckForType(hexValue, typeof(long), NumberStyles.HexNumber);
                var isTypeInt = CheckForType(hexValue, typeof(int), NumberStyles.HexNumber);
                if (isTypeLong && !isTypeInt)
                {
                    ToolTipText.Content = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorHexGreaterThanShort");
                    showToolTip = true;
                }
                if (!isTypeInt)
                {
                    showToolTip = true;
                }
            }
            else if (type == typeof(long))
            {
                var isTypeLong = CheckForType(hexValue, typeof(long), NumberStyles.HexNumber);
                if (!isTypeLong)
                {
                    showToolTip = true;
                }
            }

            // The tooltip is opened or closed on every change, so correcting the text hides it
            // again.
            if (showToolTip)
            {
                if (ToolTipText != null)
                {
                    ToolTipText.IsOpen = true;
                }
            }
            else
            {
                if (ToolTipText != null)
                {
                    ToolTipText.IsOpen = false;
                }
            }
        }
    }
}
