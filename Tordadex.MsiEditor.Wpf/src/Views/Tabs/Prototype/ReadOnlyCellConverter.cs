/*
 * Turns a cell value into one line of display text. A null, DBNull or empty value is shown as
 * "<null>".
 */
using System;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public class ReadOnlyCellConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()))
            {
                return "<null>";
            }

            // Example: "  ab \r\ncd" splits on '\n' into "  ab \r", and TrimEnd then gives "  ab".
            return value.ToString().Split('\n')[0].TrimEnd(); // do not trim left side - empty spaces are valuable there
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
