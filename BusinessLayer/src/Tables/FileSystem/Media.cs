/*
 * Builds and parses Media table rows, which tie file sequence ranges to disks and cabinets.
 * StartCreateCab runs MakeCabDoWork on a background delegate. MakeCabDoWork either compresses
 * added or updated files into cabinets, reporting each cabinet through AddCabDefinition into
 * _cabinetData, or lays the files out uncompressed. AddRecord blocks on that same async result,
 * turns each collected cabinet and each entry of filesNotCompressed into a Media row, and then
 * drops the list. Parse loads rows from an existing package as unchanged.
 */
namespace BusinessLayer.Tables.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BusinessLayer.MsmPool;
    using Common;
    using Common.Constants;
    using Common.Events;
    using Configurations;
    using DataLayer;
    using Factories;
    using Interfaces;
    using MsiParser;
    using MSILayer.ColumnDataTypes;
    using MsiDataModel;
    using GalaSoft.MvvmLight.Messaging;
    using VALVINEX.Common.Logging;
    using Utils;
    using ZetaLongPaths;

    /// <summary>
    /// The Media table.
    /// </summary>
    internal class Media : TableBase<int, MediaRecord, IntFactory>, IFillable, IParseMsiStrategy
    {
        #region Fields

        [Obsolete]
        public long CabsSize { get; private set; }

        public long InternalCabsSize { get; set; }

        /// <summary>
        /// Holds the cabinets produced by the background build in callback order; it is set to null
        /// once AddRecord has turned them into rows.
        /// </summary>
        private List<CabinetData> _cabinetData;

        /// <summary>
        /// The async handle and the delegate of the running cabinet build must both be set by
        /// StartCreateCab before AddRecord runs.
        /// </summary>
        private IAsyncResult _makeCabResult;
        
        private Func<bool> _makeCabAction;

        /// <summary>
        /// Each entry becomes its own Media row with no cabinet, on disk ids that follow the last
        /// cabinet.
        /// </summary>
        public List<FileRecord> filesNotCompressed = new List<FileRecord>();
        #endregion

        #region Constructors

        public Media()
        {
            IsNotCompressedFile = false;
            this._cabinetData = new List<CabinetData>();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets name of table
        /// </summary>
        public override string TableName
        {
            get { return "Media"; }
        }

        public int LastNonMSMSequence { get; set; }

        public bool IsNotCompressedFile { get; set; }

        #endregion

        #region Methods

        public void Fill()
        {
            var sw = new System.Diagnostics.Stopwatch();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, "Processing data for the " + TableName + " table", ""));
            sw.Start();

            if (DB.PackageType == PackageType.Wsi)
            {
                return;
            }
            //cab contains unpacked files from msm after call this method
            if (DB.PackageType == PackageType.Mst)
            {
                DB.Media.StartCreateCab();
            }
            // For package types other than Mst, StartCreateCab must already have been called,
            // because AddRecord blocks on its async result.
            AddRecord();

            sw.Stop();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }

        public void StartCreateCab()
        {
            if (DB.PackageType == PackageType.Wsi)
            {
                return;
            }
            if (ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab || ProfileConfiguration.CurrentProfile.IsCompress2InternalCab)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, BusinessLayer.Common.Messaging.Messages.GetText("MSI_CAB"), ""));
            }
            else
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, BusinessLayer.Common.Messaging.Messages.GetText("MSI_COPYING_FILES"), ""));
            }

            _makeCabAction = MakeCabDoWork;
            // BeginInvoke runs MakeCabDoWork on a thread-pool thread and returns at once;
            // AddRecord collects the result later through EndInvoke.
            _makeCabResult = _makeCabAction.BeginInvoke(null, null);
        }

        /// <summary>
        /// Blocks while a cabinet build started by StartCreateCab is still running.
        /// </summary>
        public void WaitCabsReady()
        {
            // Returns at once when no build was started or when it has already finished.
            if (_makeCabResult != null && !_makeCabResult.IsCompleted)
            {
                _makeCabResult.AsyncWaitHandle.WaitOne();
            }
        }

        public void Parse(MsiParsed msi)
        {
            MsiTable media = msi.Msi.GetTable("media");
            if (media == null)
            {
                return;
            }

            foreach (MsiRow record in media.Rows)
            {
                int diskId = record.GetInteger(media.Columns["DiskId"]);
                int lastSequence = record.GetInteger(media.Columns["LastSequence"]);

                string diskPrompt = record["DiskPrompt"] as string;
                string cabinet = record["Cabinet"] as string;
                string volumeLabel = record["VolumeLabel"] as string;
                string source = record["Source"] as string;

                var cabinetId = new Cabinet(cabinet);
                var sourceId = new Property(source);

                var mediaRecord = new MediaRecord(diskId, lastSequence, diskPrompt, cabinetId, volumeLabel, sourceId, RecordAction.Unchanged);

                // Each parsed row becomes an Unchanged record keyed by DiskId, and a repeated
                // DiskId replaces the earlier row.
                this[diskId] = mediaRecord;
            }
        }

        private bool MakeCabDoWork()
        {
            CabsSize = 0;

            // Work happens only if an added or updated file goes into a cabinet or merge modules
            // supplied extracted files; otherwise the build reports success with nothing done.
            if (DB.File.Any(row => (row.Value.PersistAction == RecordAction.Add || row.Value.PersistAction == RecordAction.Update) && !row.Value.IsNotInCab)
                || MsmApply.SelectedMsmItems.ExtractedFilesCount > 0)
            {
                int diskId = 1;
                // A transform appends after the existing media, so with disks 1 and 2 already
                // present the first new cabinet starts from disk 3.
                if (DB.PackageType == PackageType.Mst)
                {
                    MediaRecord max = DB.Media.Values.OrderBy(media => media.DiskId).LastOrDefault();
                    if (max != null) diskId = max.DiskId + 1;

                    if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, BusinessLayer.Common.Messaging.Messages.GetText("MST_INAPPROPRIATE_COMPRESSION")));
                    }
                }

                if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab 
                    || ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
                {
                    if (MsmApply.SelectedMsmItems.Msms.Count > 0)
	                {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, BusinessLayer.Common.Messaging.Messages.GetText("MSI_EXTRACT_MSM"), ""));
                        var extractFolder = GeneralConfiguration.TempMsmExtractFolder;
                        if (!ZlpIOHelper.DirectoryExists(extractFolder))
                        {
                            ZlpIOHelper.CreateDirectory(extractFolder);
                        }
                        // A failed merge module extraction only logs a warning, and the cabinet
                        // build still goes on.
                        if (!MsmApply.SelectedMsmItems.ExtractCAB())
                        {
                            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, BusinessLayer.Common.Messaging.Messages.GetText("ErrorExtractMSMs")));
                        }
                    }
                    // MakeFewCabs receives the first disk id and reports produced cabinets through
                    // the callback; a false result fails the whole build, which AddRecord turns
                    // into an exception.
                    if (!CABHelper.MakeFewCabs(diskId, cabs =>
                    {
                        foreach (CabinetData cabinetData in cabs)
                        {
                            DB.Media.AddCabDefinition(cabinetData);
                        }
                    }))
                    {
                        return false;
                    }
                    if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab
                        && CabsSize > GeneralConfiguration.CabsInsideMaxSize
                        && DB.PackageType != PackageType.Mst)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, BusinessLayer.Common.Messaging.Messages.GetText("TOO_LARGE_CABS")));
                    }
                }
                else
                {
                    CABHelper.CreateFilesAndFolders();
                }
            }
            return true;
        }

        private void AddCabDefinition(CabinetData cabinetData)
        {
            // The list is recreated here because AddRecord sets it to null after writing the rows.
            if (this._cabinetData == null)
            {
                this._cabinetData = new List<CabinetData>();
            }
            this._cabinetData.Add(cabinetData);
        }

        private void AddRecord()
        {
            if (DB.PackageType == PackageType.Wsi)
            {
                throw new ApplicationException("Unsupported table for this package type");
            }

            if (!this._makeCabResult.IsCompleted)
            {
                this._makeCabResult.AsyncWaitHandle.WaitOne();
            }
            
            // EndInvoke returns MakeCabDoWork's result and rethrows any exception it raised, and a
            // false result is reported with CABHelper's last error text.
            if (!this._makeCabAction.EndInvoke(this._makeCabResult))
            {
                throw new ApplicationException(CABHelper.LastExceptionText);
            }

            // With no added or updated files the table is left as it is.
            if (DB.File.Any(row => row.Value.PersistAction == RecordAction.Add || row.Value.PersistAction == RecordAction.Update))
            {
                if (ProfileConfiguration.CurrentProfile.IsCompress2InternalCab
                    || ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
                {
                    bool external = ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;
                    // Transforms always reference cabinets externally, whatever the
                    // internal-cabinet setting.
                    if (DB.PackageType == PackageType.Mst)
                    {
                        external = true;
                    }
                    // Keeps the last cabinet disk id so uncompressed files continue after it; with
                    // no cabinets the first such file gets disk 1.
                    int diskId = 0;
                    foreach (CabinetData cabinetData in this._cabinetData)
                    {
                        Logger.Log(LogLevel.Perfomance, string.Format("[WritingMediaTable] {0}, {1}", cabinetData.DiskId, cabinetData.Sequence));
                        var mediaRecord = new MediaRecord(cabinetData.DiskId, cabinetData.Sequence, string.Empty, null, string.Empty, new Property(string.Empty), RecordAction.Add);
                        // In the MSI format a leading # marks a cabinet stored as a stream inside
                        // the package, so data1.cab becomes #data1.cab for internal compression.
                        mediaRecord.Cabinet = new Cabinet(string.Format(external ? "{0}" : "#{0}", cabinetData.CabName));
                        this[cabinetData.DiskId] = mediaRecord;
                        diskId = cabinetData.DiskId;
                    }
                    foreach(var file in this.filesNotCompressed)
                    {
                        diskId++;
                        Logger.Log(LogLevel.Perfomance, string.Format("[WritingMediaTable] {0}, {1}", diskId, file.Sequence));
                        var mediaRecord = new MediaRecord(diskId, file.Sequence, string.Empty, null, string.Empty, new Property(string.Empty), RecordAction.Add);
                        this[diskId] = mediaRecord;
                    }
                    // Clearing the list keeps a later call from writing the same cabinets again.
                    this._cabinetData = null;
                }
                else
                {
                    // The Any check above guarantees at least one file, so Max has a value.
                    // LastSequence covers every file plus the extracted merge module files: a
                    // maximum sequence of 40 with 5 extracted files gives 45.
                    int sequence = DB.File.Values.Max(item => item.Sequence);
                    sequence += MsmApply.SelectedMsmItems.ExtractedFilesCount;
                    // The disk id starts after the row count and skips ids already taken: with
                    // disks 1 and 3 present the count gives 3, which is taken, so disk 4 is used.
                    int diskId = DB.Media.Count + 1;
                    while (DB.Media.ContainsKey(diskId))
                    {
                        diskId++;
                    }
                    var mediaRecord = new MediaRecord(diskId, sequence, string.Empty, null, string.Empty, new Property(string.Empty), RecordAction.Add);
                    this[diskId] = mediaRecord;
                    
                    return;
                }
            }
        }

        #endregion
    }
}
