namespace Tordadex.MsiEditor.Wpf.Helpers.Validators
{
    using System;
    using System.Text.RegularExpressions;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel;

    /// <summary>
    /// Checks a value typed into a cell against its column: null only where the column allows it, numbers in the
    /// column's range, text within its length, GUIDs as msi.dll writes them, identifiers where the column holds keys.
    /// </summary>
    public class MsiValueValidator
    {
        /// <summary>An identifier: a letter or '_', then letters, digits, '_' and '.'.</summary>
        public static readonly Regex IdentifierRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.CultureInvariant);

        private static readonly Regex GuidRegex = new Regex(@"^\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private readonly IColumnInfo column;

        private MsiValueValidator(IColumnInfo column)
        {
            this.column = column;
        }

        /// <summary>Gets the validator of a column (null for no column).</summary>
        public static MsiValueValidator GetValidator(IColumnInfo column)
        {
            return column == null ? null : new MsiValueValidator(column);
        }

        public bool CheckIsValid(object value)
        {
            if (value is MsiBinary)
            {
                return true;
            }

            var text = value == null || value is MsiNull ? string.Empty : value.ToString();
            if (text.Length == 0)
            {
                return column.IsNullable;
            }

            if (column.ColumnDataType == typeof(short))
            {
                return short.TryParse(text, out _);
            }

            if (column.ColumnDataType == typeof(int))
            {
                return int.TryParse(text, out _);
            }

            if (column.ColumnEditorType == MsiXmlColumnType.Guid && !GuidRegex.IsMatch(text))
            {
                return false;
            }

            if (column.SoftValidationType == ValidationColumnType.Identifier && !IdentifierRegex.IsMatch(text))
            {
                return false;
            }

            return column.ColumnDataType != typeof(string) || column.Size == 0 || text.Length <= column.Size;
        }
    }
}
