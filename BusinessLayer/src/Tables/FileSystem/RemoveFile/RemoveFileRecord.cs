using System;
using System.Globalization;

using DataLayer;
using static DataLayer.DataHelper;

using MSILayer.ColumnDataTypes;

using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem.RemoveFile
{
    /// <summary>
    /// RemoveFile table:
    /// Column                                   Nullable Primary Key Type
    /// FileKey                                                  Yes Identifier
    /// Component_                                               No  Identifier
    /// FileName                                         Yes     No  Filename
    /// DirProperty                                              No  Identifier
    /// InstallMode                                      Yes     No  Integer
    /// </summary>
    internal class RemoveFileRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Every identifier argument and fileName must be non-null. The constructor throws
        /// ArgumentNullException otherwise.
        /// </summary>
        public RemoveFileRecord(
            Identifier fileKey,
            Identifier component,
            Filename fileName,
            Identifier dirProperty,
            RemoveFileInstallMode installMode)
        {
            if (fileKey == null)
                throw new ArgumentNullException(nameof(fileKey));
            if (component == null)
                throw new ArgumentNullException(nameof(component));
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));
            if (dirProperty == null)
                throw new ArgumentNullException(nameof(dirProperty));
            FileKey = fileKey;
            Component = component;
            FileName = fileName;
            DirProperty = dirProperty;
            InstallMode = installMode;
        }

        /// <summary>
        /// Auto generated primary key field. Must contain a token.
        /// </summary>
        public Identifier FileKey { get; set; }

        /// <summary>
        /// Required foreign key into the Component Table.
        /// </summary>
        public Identifier Component { get; set; }

        /// <summary>
        /// Name of the file or directory to remove. Long or a pair 8.3/Long.
        /// </summary>
        public Filename FileName { get; set; }

        /// <summary>
        /// A string. If not Null, should match the Property column of one of the other rows in the
        /// CreateFolder, RemoveFile or Registry table. If Null the directory containing the file
        /// or registry key will be will be removed when the component is removed.
        /// </summary>
        public Identifier DirProperty { get; set; }
        /// <summary>
        /// Integer indicating the circumstances the file should be removed
        /// </summary>
		public RemoveFileInstallMode InstallMode { get; set; }

        /// <summary>
        /// Shows the key and the component only, which identifies the row without its file name.
        /// </summary>
        public override string ToString() => string.Format("{0}, {1}", FileKey, Component);

        /// <summary>
        /// Returns the file name, or an empty string when none is set. Directory-removal rows use
        /// an empty file name.
        /// </summary>
        public override string GetString() => FileName?.ToString() ?? string.Empty;

        /// <summary>
        /// Writes this row to the RemoveFile table of the open database handle and returns the
        /// result of the write.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] sqlConstructors = new SqlConstructor[]
            {
                new SqlConstructor
                {
                    // FileKey is the only key column, so it identifies the row being written.
                    Field = "FileKey",
                    IsKey = true,
                    Type = "Str",
                    Value = FileKey.ToString()
                },
                new SqlConstructor
                {
                    Field = "Component_",
                    IsKey = false,
                    Type = "Str",
                    Value = Component.ToString()
                },
                new SqlConstructor
                {
                    Field = "FileName",
                    IsKey = false,
                    Type = "Str",
                    Value = FileName != null ? FileName.ToString() : string.Empty
                },
                new SqlConstructor
                {
                    Field = "DirProperty",
                    IsKey = false,
                    Type = "Str",
                    Value = DirProperty.ToString()
                },
                new SqlConstructor
                {
                    Field = "InstallMode",
                    IsKey = false,
                    Type = "Num",
                    Value = ((int) InstallMode).ToString(CultureInfo.InvariantCulture)
                }
            };

            return DataHelper.SetData(hDatabase, "RemoveFile", sqlConstructors);
        }
    }
}
