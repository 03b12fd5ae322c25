using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    /// <summary>Dims an item whose flag is set (opacity 0.5), else shows it fully.</summary>
    public class BoolInverseOpacityConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? 0.5 : 1.0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    /// <summary>The export a CUB file is made for.</summary>
    public enum CubExportTypes
    {
        Full,
        Module
    }
}
