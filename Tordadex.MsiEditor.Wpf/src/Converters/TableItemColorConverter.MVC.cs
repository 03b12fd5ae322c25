namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <inheritdoc/>
    public class MvcTableItemColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// Gets or sets SolidColorBrush for removed column.
        /// </summary>
        public Brush RemovedRowBrush { get; set; }

        /// <summary>
        /// Gets or sets SolidColorBrush for indicating ICE error.
        /// </summary>
        public Brush IceErrorTableBrush { get; set; }

        /// <summary>
        /// Gets or sets SolidColorBrush for indicating ICE warning.
        /// </summary>
        public Brush IceWarningTableBrush { get; set; }

        /// <summary>
        /// Gets or sets SolidColorBrush for indicating row has been modified.
        /// </summary>
        public Brush ModifiedTableBrush { get; set; }

        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 4)
            {
                // The binding must supply at least four values: ICE error, soft ICE error,
                // modified flag and table state.
                throw new ArgumentException("Cell color converter must have multi binding to StandardCellViewModel", nameof(values));
            }

            // Non-bool inputs, such as unset binding values, count as false instead of throwing.
            var isIceError = values[0] is bool && (bool)values[0];
            var isSoftIceError = values[1] is bool && (bool)values[1];
            var isModified = values[2] is bool && (bool)values[2];

            // return removed brush when table is removed
            if (values[3] is MsiTableState && (MsiTableState)values[3] == MsiTableState.Removed)
            {
                // Removed wins over everything else, so a removed table never shows error or
                // modified colouring.
                return RemovedRowBrush;
            }

            // return red brush in case of error
            if (isIceError || isSoftIceError)
            {
                // Hard and soft ICE errors share one brush; IceWarningTableBrush is not used by
                // this method.
                return IceErrorTableBrush;
            }

            // return if cell modified
            if (isModified)
            {
                return ModifiedTableBrush;
            }

            // No state applies, so the row keeps its default background.
            return Brushes.Transparent;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
