/*
 * Picks a row background brush from the row state found in the first bound value and ignores any
 * further values. Removed and Added each get their own brush, and every other state shares
 * UnchangedRowBrush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Tordadex.MsiEditor.Constants;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public class MvcRowColorConverter : IMultiValueConverter
    {
        public Brush AddedRowBrush { get; set; }
        public Brush RemovedRowBrush { get; set; }
        public Brush UnchangedRowBrush { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // If the first value is missing or is not a RowStateTypeEnum, Binding.DoNothing leaves
            // the target property's current value unchanged.
            if (values == null || values.Length < 1 || !(values[0] is RowStateTypeEnum))
            {
                return Binding.DoNothing;
            }

            var mvcState = (RowStateTypeEnum) values[0];

            if (mvcState == RowStateTypeEnum.Removed)
            {
                return RemovedRowBrush;
            }

            if (mvcState == RowStateTypeEnum.Added)
            {
                return AddedRowBrush;
            }

            // Any state other than Removed or Added falls through to this brush.
            return UnchangedRowBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
