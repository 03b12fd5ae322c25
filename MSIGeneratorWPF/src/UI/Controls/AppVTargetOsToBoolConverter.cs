using System;
using System.Globalization;
using System.Windows.Data;

namespace MSIGeneratorWPF.UI.Controls
{
    /// <summary>
    /// A radio button is checked when the bound target OS equals its ConverterParameter; checking it selects that OS.
    /// </summary>
    public class AppVTargetOsToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? parameter : Binding.DoNothing;
        }
    }
}
