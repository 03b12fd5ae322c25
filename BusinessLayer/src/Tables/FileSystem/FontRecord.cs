/*
 * Models one row of the MSI Font table, linking a File table key to a font title. It writes the
 * row through DataHelper.SetData with File_ as the key column and, unlike the File and Media
 * records, never passes PersistAction.
 */
using System;

using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

using BusinessLayer.Tables;
using DataLayer;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Record in "Font"
    /// </summary>
    class FontRecord : RecordBase, IRecord
    {
        public Identifier File { get; set; }
        public string FontTitle { get; set; }

        /// <exception cref="ArgumentNullException"><paramref name="file"/> is <c>null</c>.</exception>
        public FontRecord(Identifier file, string fontTitle)
        {
            // Only the file key is checked; a null fontTitle is stored and written as it is.
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            this.File = file;
            FontTitle = fontTitle;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", File, FontTitle);
        }


        /// <summary>
        /// The record's text form is its title alone.
        /// </summary>
        public override string GetString()
        {
            return FontTitle;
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
                    Field = "FontTitle", IsKey = false, Type = "Str", Value = FontTitle
                }
            };
            return DataHelper.SetData(hDatabase, "Font", columns);
        }

    }
}
