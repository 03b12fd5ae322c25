namespace Tordadex.MsiEditor.MsiDataModel
{
    using System;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <summary>
    /// What a cell validator needs to know of a column (a table column, or a grid column's view model).
    /// </summary>
    public interface IColumnInfo
    {
        string ColumnName { get; }

        Type ColumnDataType { get; }

        MsiXmlColumnType ColumnEditorType { get; }

        ValidationColumnType SoftValidationType { get; }

        bool IsNullable { get; }

        int Size { get; }
    }

    /// <summary>
    /// The msi.dll column type of a column: "s72" (string of 72), "L0" (localizable, unlimited), "I2", "i4", "v0" (binary);
    /// a capital letter means the column may be null.
    /// </summary>
    public class MsiColumnInfo
    {
        public MsiColumnInfo(string type)
        {
            Type = type;
            Kind = char.ToLowerInvariant(type[0]);
            IsNullable = char.IsUpper(type[0]);
            Size = int.Parse(type.Substring(1));
        }

        /// <summary>Gets the type as msi.dll writes it.</summary>
        public string Type { get; }

        /// <summary>Gets the kind: 's' string, 'l' localizable string, 'i' integer, 'v' binary.</summary>
        public char Kind { get; }

        public bool IsNullable { get; }

        public bool IsRequired => !IsNullable;

        /// <summary>Gets the string length (0 = unlimited) or the integer's byte count.</summary>
        public int Size { get; }

        /// <summary>Gets the type of the values the column holds.</summary>
        public Type DataType => Kind == 'v' ? typeof(MsiBinary) : Kind != 'i' ? typeof(string) : Size == 2 ? typeof(short) : typeof(int);

        /// <summary>Gets the column's SQL for CREATE TABLE.</summary>
        public string SqlType
        {
            get
            {
                string notNull = IsNullable ? string.Empty : " NOT NULL";
                switch (Kind)
                {
                    case 'i':
                        return (Size == 2 ? "SHORT" : "LONG") + notNull;
                    case 'v':
                        return "OBJECT" + notNull;
                    default:
                        return (Size == 0 ? "LONGCHAR" : "CHAR(" + Size + ")") + notNull + (Kind == 'l' ? " LOCALIZABLE" : string.Empty);
                }
            }
        }
    }

    /// <summary>
    /// A column of a table.
    /// </summary>
    public class MsiColumn : IColumnInfo
    {
        public MsiColumn(MsiTable table, string columnName, string type, int index, bool isKeyColumn)
        {
            Table = table;
            ColumnName = columnName;
            ColumnInfo = new MsiColumnInfo(type);
            Index = index;
            IsKeyColumn = isKeyColumn;
        }

        public MsiTable Table { get; }

        public string ColumnName { get; }

        public MsiColumnInfo ColumnInfo { get; }

        /// <summary>Gets the position of the column in its table (0-based).</summary>
        public int Index { get; }

        public bool IsKeyColumn { get; }

        public Type DataType => ColumnInfo.DataType;

        /// <summary>Gets or sets how the column is edited (from the column-type descriptions).</summary>
        public MsiXmlColumnType LookupType { get; set; }

        /// <summary>Gets or sets the soft-validation rule of the column.</summary>
        public ValidationColumnType SoftValidationColumnType { get; set; }

        /// <summary>Gets or sets whether the column's numbers are shown in hexadecimal too (bit fields).</summary>
        public bool ShowHex { get; set; }

        Type IColumnInfo.ColumnDataType => DataType;

        MsiXmlColumnType IColumnInfo.ColumnEditorType => LookupType;

        ValidationColumnType IColumnInfo.SoftValidationType => SoftValidationColumnType;

        bool IColumnInfo.IsNullable => ColumnInfo.IsNullable;

        int IColumnInfo.Size => ColumnInfo.Size;

        public override string ToString()
        {
            return ColumnName;
        }
    }

    /// <summary>
    /// Binary data of a cell: either kept in the package, or a file to be stored there on save.
    /// </summary>
    public class MsiBinary
    {
        private readonly byte[] data;

        public MsiBinary(string filePath = null)
        {
            FilePath = filePath;
        }

        /// <summary>Data the package holds (read from its stream).</summary>
        internal MsiBinary(byte[] data)
        {
            this.data = data;
        }

        /// <summary>Gets the file whose content is stored on save; null for data already in the package.</summary>
        public string FilePath { get; }

        /// <summary>Writes the data to a file: the content of the file it was loaded from, or the stream the package holds.</summary>
        public void SaveTo(string filePath)
        {
            if (FilePath != null)
            {
                System.IO.File.Copy(FilePath, filePath, true);
            }
            else
            {
                System.IO.File.WriteAllBytes(filePath, data ?? new byte[0]);
            }
        }

        public override string ToString()
        {
            return FilePath == null ? "[Binary Data]" : System.IO.Path.GetFileName(FilePath);
        }
    }
}
