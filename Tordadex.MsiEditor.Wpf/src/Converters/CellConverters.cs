using System;
using System.Globalization;
using System.Windows.Data;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>Shows a cell's value: a null cell as empty text.</summary>
    public class CellConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is MsiNull ? string.Empty : value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>Hands a command the values of a multi-binding (the cell's parameters) as one array.</summary>
    public class CellParametersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values?.Clone();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
