/*
 * Models one row of the MSI Icon table: an icon name plus the path of a file whose bytes fill the
 * row's binary data. The row is written through DataHelper.ExecuteBinary rather than SetData, so
 * no PersistAction is passed.
 */
using System;

using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Logging;

using BusinessLayer.Tables;
using BusinessLayer.Utils;
using BusinessLayer.Configurations;
using DataLayer;
using MsiGenerator.Configuration;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Record into IconTable
    /// </summary>
    class IconRecord : RecordBase, IRecord
    {
        public Identifier Name { get; set; }
        public string IconPath { get; set; }
        #region Constructor
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <c>null</c>.</exception>
        public IconRecord(Identifier name, string path)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

            Name = name;
			IconPath = path;
        }
        #endregion

        #region methods

        public override string ToString()
        {
            return string.Format("{0}", Name);
        }

        /// <summary>
        /// An icon contributes no text, so every icon record gives the same GetString value.
        /// </summary>
        public override string GetString()
        {
            return "";
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Name becomes the row key and the file at IconPath supplies the binary data;
            // MediaRecord uses the same helper to import cabs into _Streams.
            return DataHelper.ExecuteBinary(hDatabase, "SELECT * FROM Icon", Name.ToString(), IconPath);
        }
        #endregion
    }
}
