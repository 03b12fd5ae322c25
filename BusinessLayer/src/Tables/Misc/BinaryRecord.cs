/*
 * Holds one Binary table row and writes it by handing its Name and the file at BinaryPath to
 * DataHelper.ExecuteBinary against the Binary table.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using BusinessLayer.Utils;

namespace BusinessLayer.Tables.Misc
{
    internal class BinaryRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Name { get; set; }

        [NotNullable]
        public string BinaryPath { get; set; }

        public override string ToString()
        {
            return string.Format("{0}", Name);
        }

        public override string GetString()
        {
            // Every record returns an empty string here; the Name and file path are not part of
            // this text.
            return string.Empty;
        }

        /// <summary>
        /// Streams the file at BinaryPath into the Binary table under Name.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // A null Name throws here, before ExecuteBinary is called.
            return DataHelper.ExecuteBinary(hDatabase, "SELECT * FROM Binary", 
                Name.ToString(), BinaryPath);
        }
    }
}
