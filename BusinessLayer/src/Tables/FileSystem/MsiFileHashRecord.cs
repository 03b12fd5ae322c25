/*
 * Models one row of the MSI MsiFileHash table: a File table key plus a hash split into four 32-bit
 * parts, with Options set to 0 by the constructor. WriteToMSIDB writes File_ as the key and the
 * other fields as numeric columns. It passes PersistAction only for transform packages.
 */
using System;

using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using BusinessLayer.Configurations;
using DataLayer;

namespace BusinessLayer.Tables.FileSystem
{
    class MsiFileHashRecord : RecordBase, IRecord
    {
        #region properties
        public Identifier File { get; set; }
        /// <summary>
        /// Set to 0 by the constructor and never changed anywhere in this class.
        /// </summary>
        public int Options { get; set; }
        public uint HashPart1 { get; set; }
        public uint HashPart2 { get; set; }
        public uint HashPart3 { get; set; }
        public uint HashPart4 { get; set; }
        #endregion

        #region constructor
        /// <exception cref="ArgumentNullException"><paramref name="file"/> is <c>null</c>.</exception>
        public MsiFileHashRecord(Identifier file, uint hashPart1, uint hashPart2, uint hashPart3, uint hashPart4)
        {
            // Only the file key is checked; any hash values, zero included, are accepted.
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            this.File = file;
            Options = 0;
            HashPart1 = hashPart1;
            HashPart2 = hashPart2;
            HashPart3 = hashPart3;
            HashPart4 = hashPart4;
        }
        #endregion

        #region methods
        /// <summary>
        /// Shows the key followed by the four parts joined with hyphens, so key f1 with parts 1, 2,
        /// 3 and 4 gives "f1 1-2-3-4".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}-{2}-{3}-{4}", File, HashPart1, HashPart2, HashPart3, HashPart4); ;
        }

        public override string GetString()
        {
            // Returns an empty string, so every hash record gives the same GetString value.
            return "";
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var columns = new DataHelper.SqlConstructor[]
            {
                new DataHelper.SqlConstructor()
                {
                    Field = "File_", IsKey = true, Type = "Str", Value = File.ToString()                    
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Options", IsKey = false, Type = "Num", Value = Options.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "HashPart1", IsKey = false, Type = "Num", Value = HashPart1.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "HashPart2", IsKey = false, Type = "Num", Value = HashPart2.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "HashPart3", IsKey = false, Type = "Num", Value = HashPart3.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "HashPart4", IsKey = false, Type = "Num", Value = HashPart4.ToString()
                }
            };

            // Transform packages pass PersistAction; other packages use the plain SetData
            // overload.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "MsiFileHash", columns, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "MsiFileHash", columns);
        }
        #endregion
    }
}
