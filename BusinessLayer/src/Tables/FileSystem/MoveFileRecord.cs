/*
 * Holds one row of the MoveFile table: its key, component, source and destination names and
 * folders, and move options. The first constructor only requires FileKey, while the second
 * requires everything except SourceName. GetString and IsCorrectConvert check both names together
 * against a code page. WriteToMSIDB maps the seven columns to SqlConstructor entries, writing
 * Options as a number. It needs Component and DestFolder to be set, because it calls ToString() on
 * them without a null check.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using VALVINEX.Common.MsiDllWrapper;
using WindowsInstaller;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    // ReSharper disable once InconsistentNaming
    internal class MoveFileRecord : RecordBase, IRecord
    {
        #region Properties

        /// <summary>
        /// FileKey
        /// </summary>
        public Identifier FileKey
        {
            get;
            set;
        }

        /// <summary>
        /// Component
        /// </summary>
        public Identifier Component
        {
            get;
            set;
        }

        /// <summary>
        /// SourceName
        /// </summary>
        public string SourceName
        {
            get;
            set;
        }

        /// <summary>
        /// DestName
        /// </summary>
        public Filename DestName
        {
            get;
            set;
        }

        /// <summary>
        /// SourceFolder
        /// </summary>
        public Identifier SourceFolder
        {
            get;
            set;
        }

        /// <summary>
        /// DestFolder
        /// </summary>
        public Identifier DestFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Options
        /// </summary>
        public MoveFileOptions Options
        {
            get;
            set;
        }
        #endregion

        #region MoveFileRecord constructors
        /// <summary>
        /// MoveFileRecord constructor
        /// </summary>
        /// <param name="fileKey">FileKey</param>
        /// <param name="component">Component</param>
        /// <param name="destFolder">DestFolder</param>
        /// <param name="options">Options</param>
        public MoveFileRecord(Identifier fileKey, Identifier component, Identifier destFolder, MoveFileOptions options)
        {
            // Only fileKey is checked here. Component and destFolder may be null, and SourceName,
            // DestName and SourceFolder stay unset.
            if (fileKey == null)
            {
                throw new ArgumentNullException("fileKey");
            }

            FileKey = fileKey;
            Component = component;
            DestFolder = destFolder;
            Options = options;
        }

        /// <summary>
        /// MoveFileRecord constructor
        /// </summary>
        /// <param name="fileKey">FileKey</param>
        /// <param name="component">Component</param>
        /// <param name="sourceName">SourceName</param>
        /// <param name="destName">DestName</param>
        /// <param name="sourceFolder">SourceFolder</param>
        /// <param name="destFolder">DestFolder</param>
        /// <param name="options">Options</param>
        public MoveFileRecord(Identifier fileKey, Identifier component, string sourceName, Filename destName, Identifier sourceFolder, Identifier destFolder, MoveFileOptions options)
        {
            // SourceName is the one reference argument not checked, so it may be null. Options is
            // a value type and needs no check.
            if (fileKey == null)
            {
                throw new ArgumentNullException("fileKey");
            }

            if (component == null)
            {
                throw new ArgumentNullException("component");
            }
            
            if (destName == null)
            {
                throw new ArgumentNullException("destName");
            }

            if (sourceFolder == null)
            {
                throw new ArgumentNullException("sourceFolder");
            }

            if (destFolder == null)
            {
                throw new ArgumentNullException("destFolder");
            }

            FileKey = fileKey;
            Component = component;
            SourceName = sourceName;
            DestName = destName;
            SourceFolder = sourceFolder;
            DestFolder = destFolder;
            Options = options;
        }
        #endregion

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>FileKey, Component</returns>
        public override string ToString()
        {
            // Only the key and the component are shown.
            return string.Format("{0}, {1}", FileKey, Component);
        }

        public override string GetString()
        {
            // A null SourceName adds nothing to the concatenation, and a null DestName adds an
            // empty string.
            return SourceName + (DestName != null ? DestName.ToString() : string.Empty);
        }

        public override bool IsCorrectConvert(int codePage)
        {
            var source = SourceName;
            var dest = DestName != null ? DestName.ToString() : string.Empty;
            // Both names are checked as one joined string. For example, "a.txt" and "b.txt" are
            // checked as "a.txtb.txt".
            if (CodePageChecker.FitCodePage(source + dest, codePage))
            {
                return true;
            }

            return false;
        }

        #region WriteToMSIDB
        /// <summary>
        /// Write Table Row to MSI.
        /// </summary>
        /// <returns>Returns an success trigger</returns>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // SourceName is passed as it is, even when null. SourceFolder and DestName become
            // empty strings when null. Options is sent as its integer value with type "Num".
            DataHelper.SqlConstructor[] sqlConstructor = new[]
            {
                new DataHelper.SqlConstructor { Field = "FileKey", IsKey = true, Type = "Str", Value = FileKey.ToString() },
                new DataHelper.SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() },
                new DataHelper.SqlConstructor { Field = "SourceName", IsKey = false, Type = "Str", Value = SourceName },
                new DataHelper.SqlConstructor { Field = "DestName", IsKey = false, Type = "Str", Value = DestName != null ? DestName.ToString() : string.Empty },
                new DataHelper.SqlConstructor { Field = "SourceFolder", IsKey = false, Type = "Str", Value = SourceFolder != null ? SourceFolder.ToString() : string.Empty },
                new DataHelper.SqlConstructor { Field = "DestFolder", IsKey = false, Type = "Str", Value = DestFolder.ToString() },
                new DataHelper.SqlConstructor { Field = "Options", IsKey = false, Type = "Num", Value = ((int)Options).ToString() }
            };
            // The MSIERROR from SetData is returned unchanged to the caller.
            return DataHelper.SetData(hDatabase, "MoveFile", sqlConstructor);
        }
        #endregion
    }
}
