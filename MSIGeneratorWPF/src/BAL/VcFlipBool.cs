/*
 * WPF value converter that negates a bool in both directions, shared through the static Instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MSIGeneratorWPF.BAL
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class VcFlipBool : IValueConverter
    {
        public static VcFlipBool Instance = new VcFlipBool();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value makes the cast throw.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
