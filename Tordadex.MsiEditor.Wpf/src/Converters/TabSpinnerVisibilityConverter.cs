namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using Tordadex.MsiEditor.Lookup;

    /// <summary>
    /// A converter to switch spinner visibility true/false values to visibility values - hidden or visible
    /// </summary>
    public class TabSpinnerVisibilityConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                // A special lookup list or a string list with no items while the flag is true
                // hides the spinner; any list with items always hides it.
                if (values[0] is IEnumerable<SpecialLookupCollectionItem>)
                {
                    var collection = values[0] as IEnumerable<SpecialLookupCollectionItem>;
                    // A missing or non-bool flag counts as true.
                    var isLoading = values[1] is bool ? (bool)values[1] : true;
                    // Any() runs before the null checks that follow; it cannot be null here
                    // because the type test has already passed.
                    var collectionNotEmpty = collection.Any();

                    // If collection is empty and the flag is set, hide spinner.
                    if (collection != null && !collectionNotEmpty && isLoading)
                    {
                        return Visibility.Hidden;
                    }

                    // If collection is already loaded then do not display spinner under any circumstances to avoid infinite spinner situation.
                    if (collection != null && collectionNotEmpty)
                    {
                        return Visibility.Hidden;
                    }
                }
                else if (values[0] is IEnumerable<string>)
                {
                    var collection = values[0] as IEnumerable<string>;
                    var isLoading = values[1] is bool ? (bool)values[1] : true;
                    var collectionNotEmpty = collection.Any();

                    // If collection is empty and the flag is set, hide spinner.
                    if (collection != null && !collectionNotEmpty && isLoading)
                    {
                        return Visibility.Hidden;
                    }

                    // If collection is already loaded then do not display spinner under any circumstances to avoid infinite spinner situation.
                    if (collection != null && collectionNotEmpty)
                    {
                        return Visibility.Hidden;
                    }
                }

                // In every other case, a true or non-bool flag hides the spinner and false shows
                // it.
                if (values[1] != null)
                {
                    /* Hide spinner in all other cases (like tree loaded. no need to display spinner)
                       If parameter is true, hide spinner else display spinner. If no
                     * parameter is passed hide spinner*/
                    return (values[1] is bool ? (bool)values[1] : true) ? Visibility.Hidden : Visibility.Visible;
                }
            }

            // A null values array, or a null flag when no list hid the spinner, shows the spinner.
            return Visibility.Visible;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
