/*
 * Fills the WiseSourcePath table for Wsi packages only, mapping each file row to a source path on
 * disk with its last write time and an attributes value. Fill walks every file, builds its path
 * from the owning component's directory and the file's name, and hands it to AddRecord. AddRecord
 * checks that the file exists, converts its write time to Unix seconds and stores one record keyed
 * by the file id. Each record later writes its four columns, with date and attributes as numbers.
 */
using System;
using System.Diagnostics;
using System.IO;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    /// <summary>
    ///     Represents the WiseSourcePath table.
    /// </summary>
    internal class WiseSourcePath : IdentifierTable<WiseSourcePathRecord>, IFillable
    {
        public override string TableName => TableNames.WiseSourcePath;

        public void Fill()
        {
            Stopwatch sw = new Stopwatch();

            Logger.Log(LogLevel.Debug, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));

            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Trace,
                "Processing data for the " + TableName + " table", ""));

            sw.Start();

            // Any package type other than Wsi returns after the start messages, so no completion
            // tag is logged for it.
            if (DB.PackageType != PackageType.Wsi)
                return;

            // Called once before the loop, ahead of the existence checks AddRecord makes for each
            // file.
            CABHelper.CreateFilesAndFolders();

            foreach (var file in DB.File.Values)
            {
                // Directory path of the file's component joined with the file's PathName; every
                // record from Fill gets attributes 16.
                var sourcePath = ZetaLongPaths.ZlpPathHelper.Combine(
                    DB.Directory.GetDirectoryIdPath(DB.Directory[DB.Component[file.Component_].Directory].DirectoryId),
                    file.FileName.PathName);

                AddRecord(file.File, sourcePath, 16);
            }
            
            sw.Stop();

            Logger.Log(LogLevel.Debug, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }



        /// <summary>
        /// Returns the file id when a record was stored, or Identifier.NULL for a non-Wsi package
        /// or a file not found on disk.
        /// </summary>
        public Identifier AddRecord(Identifier file, string sourcePath, int attributes)
        {
            if (DB.PackageType != PackageType.Wsi)
                return Identifier.NULL;

            var tmpPath = sourcePath;
            
            // A relative path is checked against the package path but stored prefixed with .\,
            // e.g. bin\a.dll is looked up under the package path and saved as .\bin\a.dll.
            if (!Path.IsPathRooted(sourcePath))
            {
                tmpPath = ZetaLongPaths.ZlpPathHelper.Combine(CABHelper.CreatePackagePath(), sourcePath);
                sourcePath = @".\" + sourcePath;
            }

            var fileInfo = new ZetaLongPaths.ZlpFileInfo(tmpPath);

            if (!fileInfo.Exists)
                return Identifier.NULL;

            // FILETIME ticks minus the Unix epoch offset, divided by ten million, give seconds
            // since the Unix epoch; a write 10 seconds after the epoch gives (116444736100000000 -
            // 116444736000000000) / 10000000 = 10.
            var dateTimePack = (fileInfo.LastWriteTime.ToFileTimeUtc() - 116444736000000000L)/10000000L;

            this[file] = new WiseSourcePathRecord(file, sourcePath, dateTimePack, attributes);

            return file;
        }
    }

    /// <summary>
    ///     Represents the WiseSourcePath file record.
    /// </summary>
    internal class WiseSourcePathRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier File_ { get; set; }
        [NotNullable]
        public string SourcePath { get; set; }
        public long Date { get; set; }
        public int Attributes { get; set; }

        public WiseSourcePathRecord(Identifier file, string path, long date, int attribute)
        {
            File_ = file;
            SourcePath = path;
            Date = date;
            Attributes = attribute;
        }

        public override string GetString()
        {
            return SourcePath;
        }

        /// <summary>
        /// File_ is the key; File_ and SourcePath go out as text, Date and Attributes as numbers.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] sqlList = new SqlConstructor[4];

            sqlList[0] = new SqlConstructor
            {
                Field = ColumnNames.File_,
                IsKey = true,
                Type = DataTypes.Str,
                Value = File_.ToString()
            };

            sqlList[1] = new SqlConstructor
            {
                Field = ColumnNames.SourcePath,
                IsKey = false,
                Type = DataTypes.Str,
                Value = SourcePath
            };

            sqlList[2] = new SqlConstructor
            {
                Field = ColumnNames.Date,
                IsKey = false,
                Type = DataTypes.Num,
                Value = Date.ToString()
            };

            sqlList[3] = new SqlConstructor
            {
                Field = ColumnNames.Attributes,
                IsKey = false,
                Type = DataTypes.Num,
                Value = Attributes.ToString()
            };

            return DataHelper.SetData(hDatabase, TableNames.WiseSourcePath, sqlList);
        }
    }
}
