namespace MsiDataModel
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// A column type as msi gives it, e.g. "s72", "L255", "i2", "I4", "v0": the letter tells the
    /// kind (upper case: the column may be null), the number the size.
    /// </summary>
    public class MsiColumnInfo
    {
        public MsiColumnInfo(string columnType)
        {
            if (string.IsNullOrEmpty(columnType))
            {
                throw new FormatException("Empty msi column type.");
            }

            int size = 0;
            if (columnType.Length > 1 && !int.TryParse(columnType.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out size))
            {
                throw new FormatException("Wrong msi column type: " + columnType);
            }

            this.IsRequired = char.IsLower(columnType[0]);
            switch (char.ToLowerInvariant(columnType[0]))
            {
                // s: string, l: localizable string, g: temporary string.
                case 's':
                case 'l':
                case 'g':
                    this.Type = typeof(string);
                    break;
                // i: integer, j: temporary integer; 2 bytes are a short.
                case 'i':
                case 'j':
                    this.Type = size == 2 ? typeof(short) : typeof(int);
                    break;
                case 'v':
                    this.Type = typeof(Stream);
                    break;
                default:
                    throw new FormatException("Wrong msi column type: " + columnType);
            }
        }

        /// <summary>
        /// string, short, int or Stream.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// False when the column may hold null.
        /// </summary>
        public bool IsRequired { get; private set; }
    }
}
