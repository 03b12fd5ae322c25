namespace Tordadex.MsiEditor.Wpf.Converters
{
    using MsiEditor.MsiDataModel;

    /// <summary>
    /// FilterBindingParamters class, holds a filter item and the column it applies to.
    /// </summary>
    public class FilterBindingParamters
    {
        /// <summary>
        /// Gets or sets FilterItem.
        /// </summary>
        public FilterItem FilterItem { get; set; }

        /// <summary>
        /// Gets or sets ColumnName.
        /// </summary>
        public string ColumnName { get; set; }
    }
}
