/*
 * Holds one WiseReleaseMedia row and writes it to the MSI database. Release and media name are the
 * key columns; disk id, size and attribute flags are written as numbers.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    internal class WiseReleaseMediaRecord : RecordBase
    {
        public Identifier Release_ { get; set; }
        public String MediaName { get; set; }
        public int DiskId { get; set; }
        public int Size { get; set; }
        public WiseMediaAttributes Attributes { get; set; }

        public WiseReleaseMediaRecord(Identifier release, string name, int diskId, int size, WiseMediaAttributes attr)
        {
            Release_ = release;
            MediaName = name;
            DiskId = diskId;
            Size = size;
            Attributes = attr;
        }

        /// <summary>
        /// Returns only the media name, for example Basic for the row that WiseReleaseMedia.Fill
        /// adds.
        /// </summary>
        public override string GetString()
        {
            return MediaName;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Attributes are sent as the int value of the combined flags, so the OneCab flag and
            // the chosen placement flag end up in one number.
            var mainSql = new[]
                {
                    new DataHelper.SqlConstructor() {Field = "Release_", IsKey = true, Type = "Str", Value = Release_.ToString()},
                    new DataHelper.SqlConstructor() {Field = "MediaName", IsKey = true, Type = "Str", Value = MediaName},
                    new DataHelper.SqlConstructor() {Field = "DiskId", IsKey = false, Type = "Num", Value = DiskId.ToString()},
                    new DataHelper.SqlConstructor() {Field = "Size", IsKey = false, Type = "Num", Value = Size.ToString()},
                    new DataHelper.SqlConstructor() {Field = "Attributes", IsKey = false, Type = "Num", Value = ((int)Attributes).ToString()}
                };

            return DataHelper.SetData(hDatabase, "WiseReleaseMedia", mainSql, true);
        }
    }
}
