/*
 * Models one row of the MSI Media table and, while writing it, decides where the row's cabinet
 * file ends up. The cab beside the MSI file is imported as an internal stream when all of these
 * hold: the profile asks for internal cabs, the package is not a transform, and the running total
 * in DB.Media.InternalCabsSize stays under CabsInsideMaxSize. Otherwise the cab stays external.
 * The Cabinet value written to the table reflects that outcome. Because the running total is
 * shared through DB.Media, the order in which media rows are written decides which cabs fit.
 */
using System;
using System.ComponentModel;
using ZetaLongPaths;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiGenerator.Configuration;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Record in "Media"
    /// </summary>
    class MediaRecord : RecordBase, IRecord
    {
        #region properties
        [NotNullable]
        public int DiskId { get; set; }
        [NotNullable]
        public int LastSequence { get; set; }
        public string DiskPrompt { get; set; }
        public Cabinet Cabinet { get; set; }
        public string VolumeLabel { get; set; }
        public Property Source { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// New rows default to RecordAction.Insert; the state is passed on only when writing a
        /// transform.
        /// </summary>
        public MediaRecord(int diskId, int lastSequence, string diskPrompt, Cabinet cabinet, string volumeLabel, Property source, RecordAction state = RecordAction.Insert)
		{
			DiskId = diskId;
			LastSequence = lastSequence;
			DiskPrompt = diskPrompt;
			Cabinet = cabinet;
			VolumeLabel = volumeLabel;
			Source = source;
			PersistAction = state;
        }
        #endregion

        #region methods

        public override string ToString()
        {
            return string.Format("{0} {1}", DiskId, LastSequence);
        }

        public override string GetString()
        {
            return DiskPrompt + Cabinet + VolumeLabel;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // A leading '#' marks an embedded cab in the MSI Media table; stripping it gives the
            // plain file name, which also serves as the stream name. The cab is expected beside
            // the MSI file.
            var cabName = Cabinet == null ? string.Empty : Cabinet.ToString().TrimStart('#');
            
            var cabPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName), cabName);
            var fileInfo = new ZlpFileInfo(cabPath);

            if (!string.IsNullOrEmpty(cabName))
            {
                Logger.Log(LogLevel.Verbose, string.Format("Processing cab file : {0}; size: {1}", cabName, fileInfo.Length));
            }

            // Internal import needs all four conditions. With 40 already embedded, a cab of 30 and
            // a limit of 100, the total is 70, which is under 100, so the cab is imported. The
            // comparison is strict, so a total exactly at the limit sends the cab outside.
            if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab && Cabinet != null &&
                DB.PackageType != PackageType.Mst &&
                DB.Media.InternalCabsSize + fileInfo.Length < GeneralConfiguration.CabsInsideMaxSize)
            {
                Logger.Log(LogLevel.Verbose, "Importing \"" + cabName + "\" cabinet file to the MSI as internal cab; Binary path: " + cabPath + ";");                
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.BASIC,
                    "Importing cabinet (CAB) file into the MSI - \"" + cabName + "\""));
                // On success the stream holds the cab, so the running total grows and the file on
                // disk is deleted; a failed delete is only reported as an error event.
                if (DataHelper.ExecuteBinary(hDatabase, "SELECT * FROM _Streams", cabName, cabPath) == MSIERROR.ERROR_SUCCESS)
                {
                    DB.Media.InternalCabsSize += fileInfo.Length;
                    try
                    {
                        ZlpIOHelper.DeleteFile(cabPath);
                    }
                    catch (Win32Exception e)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, e.Message));
                    }
                }                
                else
                {
                    // If the import fails, Cabinet is replaced by the bare name, so the row points
                    // to the external file.
                    Cabinet = new Cabinet(cabName);
                }
            }
            else if (Cabinet != null)
            {
                Logger.Log(LogLevel.Verbose,
                    "Importing \"" + cabName + "\" cabinet file to MSI as external cab");
                // Reaching this branch with the internal-cab profile on means the first branch was
                // not taken, and that is reported as lack of space.
                if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR,
                        "Not enough space in the MSI to import cabinet (CAB) file - \"" + cabName + "\""));
                }
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.BASIC,
                        "Saving external cabinet (CAB) file - \"" + cabName + "\""));
                // The bare name without '#' marks the cab as external in the written row.
                Cabinet = new Cabinet(cabName);                
            }

            var columns = new DataHelper.SqlConstructor[]
            {
                new DataHelper.SqlConstructor()
                {
                    // Only a cab imported successfully keeps its original Cabinet value, '#'
                    // included; DiskPrompt and VolumeLabel are written as given.
                    Field = "DiskId", IsKey = true, Type = "Str", Value = DiskId.ToString()                    
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "LastSequence", IsKey = false, Type = "Num", Value = LastSequence.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "DiskPrompt", IsKey = false, Type = "Str", Value = DiskPrompt
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Cabinet", IsKey = false, Type = "Str", Value = Cabinet != null ? Cabinet.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "VolumeLabel", IsKey = false, Type = "Str", Value = VolumeLabel
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Source", IsKey = false, Type = "Str", Value = Source != null ? Source.ToString() : string.Empty
                }
            };

            // Transform packages pass PersistAction to SetData; other packages use the overload
            // without it.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Media", columns, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "Media", columns);
        }
        #endregion
    }
}
