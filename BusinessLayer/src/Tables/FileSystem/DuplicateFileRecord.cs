/*
 * Holds one row of the DuplicateFile table: its key, owning component, source file key and an
 * optional destination name and folder. The constructors reject null required identifiers.
 * GetString and IsCorrectConvert expose only the destination name for code-page checks.
 * WriteToMSIDB turns the five columns into SqlConstructor entries and hands them to
 * DataHelper.SetData for the "DuplicateFile" table.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using WindowsInstaller;

namespace BusinessLayer.Tables.FileSystem
{
    // ReSharper disable once InconsistentNaming
    internal class DuplicateFileRecord : RecordBase, IRecord
    {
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
        /// File
        /// </summary>
        public Identifier File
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
        /// DestFolder
        /// </summary>
        public Identifier DestFolder
        {
            get;
            set;
        }

        /// <summary>
        /// DuplicateFileRecord constructor
        /// </summary>
        /// <param name="fileKey">FileKey</param>
        /// <param name="component">Component</param>
        /// <param name="file">File</param>
        public DuplicateFileRecord(Identifier fileKey, Identifier component, Identifier file)
        {
            // This constructor leaves DestName and DestFolder null. GetString, IsCorrectConvert
            // and WriteToMSIDB turn them into empty strings.
            if (fileKey == null)
            {
                throw new ArgumentNullException("fileKey");
            }

            if (component == null)
            {
                throw new ArgumentNullException("component");
            }

            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            FileKey = fileKey;
            Component = component;
            File = file;
        }

        /// <summary>
        /// DuplicateFileRecord constructor
        /// </summary>
        /// <param name="fileKey">FileKey</param>
        /// <param name="component">Component</param>
        /// <param name="file">File</param>
        /// <param name="destName">DestName</param>
        /// <param name="destFolder">DestFolder</param>
        public DuplicateFileRecord(Identifier fileKey, Identifier component, Identifier file, Filename destName, Identifier destFolder)
        {
            // All five arguments are checked in parameter order, so the ArgumentNullException
            // names the first null one.
            if (fileKey == null)
            {
                throw new ArgumentNullException("fileKey");
            }

            if (component == null)
            {
                throw new ArgumentNullException("component");
            }

            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            if (destName == null)
            {
                throw new ArgumentNullException("destName");
            }

            if (destFolder == null)
            {
                throw new ArgumentNullException("destFolder");
            }

            FileKey = fileKey;
            Component = component;
            File = file;
            DestName = destName;
            DestFolder = destFolder;
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>FileKey, Component, File</returns>
        public override string ToString()
        {
            // Only the three identifiers are shown; the destination name and folder are left out.
            return string.Format("{0}, {1}, {2}", FileKey, Component, File);
        }

        public override string GetString()
        {
            // Only DestName is returned, so it is the only text the code-page checks see. It is
            // empty when DestName is null.
            return DestName != null ? DestName.ToString() : string.Empty;
        }

        public override bool IsCorrectConvert(int codePage)
        {
            var dest = DestName != null ? DestName.ToString() : string.Empty;
            // An empty destination is checked as an empty string. The method returns exactly what
            // FitCodePage returns.
            if (CodePageChecker.FitCodePage(dest, codePage))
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
            // FileKey is the only key column. The first three values call ToString() without a
            // null check, so they rely on the constructors' checks and on the public setters not
            // being set to null later.
            DataHelper.SqlConstructor[] sqlConstructor = new[]
            {
                new DataHelper.SqlConstructor { Field = "FileKey", IsKey = true, Type = "Str", Value = FileKey.ToString() },
                new DataHelper.SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() },
                new DataHelper.SqlConstructor { Field = "File_", IsKey = false, Type = "Str", Value = File.ToString() },
                new DataHelper.SqlConstructor { Field = "DestName", IsKey = false, Type = "Str", Value = DestName != null ? DestName.ToString() : string.Empty },
                new DataHelper.SqlConstructor { Field = "DestFolder", IsKey = false, Type = "Str", Value = DestFolder != null ? DestFolder.ToString() : string.Empty }
            };

            // The MSIERROR from SetData is returned unchanged to the caller.
            return DataHelper.SetData(hDatabase, "DuplicateFile", sqlConstructor);
        }
        #endregion
    }
}
