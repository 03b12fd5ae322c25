/*
 * Fills and parses the MsiFileHash table, which stores a file's hash as four 32-bit parts keyed by
 * its File key. Fill runs only when the profile enables file hashes and files are being added. It
 * hashes each unversioned file through AddRecord, which calls the Windows Installer MsiGetFileHash
 * function on the file's CpPath. Parse reads existing rows from a package and marks them
 * Unchanged.
 */
namespace BusinessLayer.Tables.FileSystem
{
    using System;
    using BusinessLayer.Tables.Interfaces;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using BusinessLayer.MsiParser;
    using Common;
    using Common.Constants;
    using Common.Events;
    using Configurations;
    using DataLayer;
    using Exceptions;
    using MSILayer.ColumnDataTypes;
    using MsiDataModel;
    using GalaSoft.MvvmLight.Messaging;
    using VALVINEX.Common.Logging;
    using VALVINEX.Common.MsiDllWrapper;
    using Utils;

    /// <summary>
    /// The MsiFileHash table.
    /// </summary>
    internal class MsiFileHash : IdentifierTable<MsiFileHashRecord>, IFillable, IParseMsiStrategy
    {
        #region Properties

        /// <summary>
        /// Gets name of table
        /// </summary>
        public override string TableName
        {
            get { return "MsiFileHash"; }
        }

        #endregion

        #region Methods

        public Identifier AddRecord(FileRecord file)
        {
            // MsiGetFileHash expects the structure's size field to be set before the call, so it
            // is filled from the marshaled size.
            var msiFileHashInfo = new MSIFILEHASHINFO
            {
                dwFileHashInfoSize = (uint)Marshal.SizeOf(typeof(MSIFILEHASHINFO))
            };

            MSIAPI.MsiGetFileHash(file.CpPath, 0, ref msiFileHashInfo);
            // The four words written into the structure become the record's hash parts, and the
            // row is keyed by the file, so hashing the same file again replaces it.
            var msiFileHashRecord = new MsiFileHashRecord(file.File, msiFileHashInfo.dwData1, msiFileHashInfo.dwData2, msiFileHashInfo.dwData3, msiFileHashInfo.dwData4);

            this[msiFileHashRecord.File] = msiFileHashRecord;
            return msiFileHashRecord.File;
        }

        public void Fill()
        {
            var sw = new System.Diagnostics.Stopwatch();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, "Processing data for the " + TableName + " table", ""));
            sw.Start();
            
            // Both the profile setting and the AddFiles option are required; if either is missing,
            // Fill leaves the table untouched.
            if (!ProfileConfiguration.CurrentProfile.IsUseMsiFileHash)
            {
                return;
            }
            if (!DB.IsOptionApplied(Configurations.TransformUpdate.AddFiles))
            {
                return;
            }
            foreach (FileRecord record in DB.File.Values)
            {
                //Unrecognized files do not have Version, no need to calculate hash code for them
                if (record.Version != null && record.Version.ToString() == string.Empty)
                {
                    DB.MsiFileHash.AddRecord(record);
                }
            }

            sw.Stop();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }

        public void Parse(MsiParsed msi)
        {
            MsiTable msiFileHash = msi.Msi.GetTable("msifilehash");
            if (msiFileHash == null)
            {
                return;
            }
            foreach (MsiRow record in msiFileHash.Rows)
            {
                string file;
                short options;
                uint hashPart1;
                uint hashPart2;
                uint hashPart3;
                uint hashPart4;

                // A missing column surfaces as KeyNotFoundException from the row or column lookup
                // and is rethrown as MsiColumnNotFoundException naming the package file.
                try
                {
                    file = record["File_"] as string;
                    options = (short)record.GetInteger(msiFileHash.Columns["Options"]);
                    // In an unchecked context these casts keep the bits, so a negative stored
                    // integer reads as a large unsigned value: -1 becomes 4294967295.
                    hashPart1 = (uint)record.GetInteger(msiFileHash.Columns["HashPart1"]);
                    hashPart2 = (uint)record.GetInteger(msiFileHash.Columns["HashPart2"]);
                    hashPart3 = (uint)record.GetInteger(msiFileHash.Columns["HashPart3"]);
                    hashPart4 = (uint)record.GetInteger(msiFileHash.Columns["HashPart4"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "MsiFileHash", string.Empty, "Table MsiFileHash does not contains all necessary columns.", ex);
                }

                Identifier fileKey = new Identifier(file, true);

                // Options is set only on parsed rows, since AddRecord leaves it at the record's
                // default.
                var msiFileHashRecord = new MsiFileHashRecord(fileKey, hashPart1, hashPart2, hashPart3, hashPart4)
                {
                    Options = options,
                    PersistAction = RecordAction.Unchanged
                };
                this.Add(fileKey, msiFileHashRecord);
            }
        }

        #endregion
    }
}
