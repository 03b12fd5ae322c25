/*
 * Turns a complexity level, read from the first value of a multi-binding, into a solid background
 * brush, one fixed colour per level, and returns null when there is no level or when the level has
 * no colour.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Tordadex.MsiEditor.Configurations;
using VALVINEX.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public class ComplexityBackgroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only values[0] is checked; any further bound values are ignored. Anything that is
            // not a level, such as DependencyProperty.UnsetValue, is logged as a warning and gives
            // null.
            if (!(values[0] is ComplexityConfig.ComplexityLevel))
            {
                Logger.Log(LogLevel.Warn, "[Complexity Gradient Converter] Could not set brush for backgound.");
                return null;
            }

            var complexity = (ComplexityConfig.ComplexityLevel) values[0];
            switch (complexity)
            {
                // Disabled gets no brush, the same as an enum value not listed below.
                case ComplexityConfig.ComplexityLevel.Disabled:
                    return null;
                case ComplexityConfig.ComplexityLevel.Low:
                    // Every call builds a new brush.
                    return new SolidColorBrush(Color.FromRgb(166, 227, 224));
                case ComplexityConfig.ComplexityLevel.Medium:
                    return new SolidColorBrush(Color.FromRgb(167, 214, 177));
                case ComplexityConfig.ComplexityLevel.High:
                    return new SolidColorBrush(Color.FromRgb(224, 186, 89));
                case ComplexityConfig.ComplexityLevel.VeryHigh:
                    return new SolidColorBrush(Color.FromRgb(216, 158, 158));
                default:
                    return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding can only be one-way, because converting back always throws.
            throw new NotImplementedException();
        }
    }
}
