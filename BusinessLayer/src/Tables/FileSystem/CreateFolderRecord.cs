/*
 * Holds one row of the CreateFolder table, pairing a directory with a component, and writes that
 * row into an open MSI database through DataHelper.SetData.
 */
using System;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem
{
    class CreateFolderRecord : RecordBase, IRecord
    {
        #region Properties

        #region Directory
        /// <summary>
        /// Foreign key to Directory table
        /// </summary>
        public Identifier Directory { get; set; }
        #endregion

        #region Component_
        public Identifier Component { get; set; }
        #endregion
        #endregion

        #region Constructors
        public CreateFolderRecord(Identifier directory, Identifier component)
        {
            this.Directory = directory;
            this.Component = component;
        }
        #endregion

        public override string ToString()
        {
            // The text form is the directory, then one space, then the component.
            return string.Format("{0} {1}", Directory, Component);
        }

        public override string GetString()
        {
            return "";
        }

        /// <summary>
        /// Both columns are flagged as keys, so the row is identified by the directory and
        /// component together, and each value is sent as the string from its Identifier's ToString.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] fields =
                        {
                        new SqlConstructor { Field = "Directory_", IsKey = true, Type = "Str", Value = Directory.ToString() },
                        new SqlConstructor { Field = "Component_", IsKey = true, Type = "Str", Value = Component.ToString() },
                        };
            return DataHelper.SetData(hDatabase, "CreateFolder", fields);
        }
    }
}
