/*
 * Builds Font table rows for font files already in the File table. Fill picks files by extension
 * and passes each to AddRecord. AddRecord uses the collected registry values and the machine's
 * FontsFolder location to decide whether the file gets a Font row. When a matching font
 * registration is found among the registry values, that value is flagged for removal, so the font
 * is registered through the Font table instead of the Registry table.
 */
namespace BusinessLayer.Tables.FileSystem
{
    using System;
    using System.IO;
    using System.Linq;
    using MSILayer.ColumnDataTypes;
    using Registry;
    using Common;
    using Common.Constants;
    using Common.Events;
    using Configurations;
    using GalaSoft.MvvmLight.Messaging;
    using VALVINEX.Common.Logging;
    using VALVINEX.Common.MsiDllWrapper;
    using Utils;
    using ZetaLongPaths;

    /// <summary>
    /// The Font table.
    /// </summary>
    internal class Font : IdentifierTable<FontRecord>, IFillable
    {
        #region Properties

        /// <summary>
        /// Gets name of table
        /// </summary>
        public override string TableName
        {
            get { return "Font"; }
        }

        #endregion

        #region Methods

        public Identifier AddRecord(FileRecord file, bool checkRegistry, string fontsFolder)
        {
            // With fontsFolder null the comparison is false, so a missing FontsFolder entry means
            // no file counts as being in the fonts folder.
            bool isFontFolder = string.Equals(fontsFolder, ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.SetPath), StringComparison.InvariantCultureIgnoreCase);
            if (checkRegistry)
            {
                // Check Windows Registry fontslocation
                RegistryRecord regRecord = (from rec in DB.Registry.Values
                                            where rec.Root == RegistryRoots.HKLM && string.Equals(rec.Key.ToString(),
                                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", StringComparison.InvariantCultureIgnoreCase)
                                            select rec).Where(registryRecord =>
                                            string.Equals(registryRecord.RealValueCut, file.SetPath, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (regRecord != null)
                {
                    regRecord.ToRemove = true;
                }
                else
                {
                    // A font that is neither registered nor installed to the fonts folder is not
                    // treated as a font and gets no row, shown to the caller as a null result.
                    if (!isFontFolder)
                    {
                        return null;
                    }
                }
            }
            var extension = ZlpPathHelper.GetExtension(file.FileName.PathName).ToLower();
            // TrueType files (.ttf, .ttc) get an empty title, and other fonts get the file name
            // without extension, so a file small.fon gives the title small.
            FontRecord fontRecord = extension == ".ttf" || extension == ".ttc" ? new FontRecord(file.File, string.Empty) : new FontRecord(file.File, FileSystemHelper.GetFileNameWithoutExtension(file.FileName.PathName));
            // The row is keyed by the file key, so adding the same file twice replaces the earlier
            // row.
            this[fontRecord.File] = fontRecord;
            return fontRecord.File;
        }

        public void Fill()
        {
            var sw = new System.Diagnostics.Stopwatch();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, "Processing data for the " + TableName + " table", ""));
            sw.Start();

            Utils.MachineConfiguration.MachineDirectory fontsFolder = GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories.FirstOrDefault(
                directory => directory.DirId == "FontsFolder");
            // Nothing is added unless the AddFiles transform option is applied, even though the
            // FontsFolder lookup above has already run.
            if (!DB.IsOptionApplied(Configurations.TransformUpdate.AddFiles))
            {
                return;
            }
            foreach (FileRecord fileRecord in
                from record in DB.File.Values
                let extension = ZlpPathHelper.GetExtension(record.FileName.PathName).ToLower()
                where extension == ".ttf" || extension == ".ttc" || extension == ".otf" || extension == ".fon"
                select record)
            {
                DB.Font.AddRecord(fileRecord, true, fontsFolder == null ? null : fontsFolder.FullPath);
            }

            sw.Stop();

            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }

        #endregion
    }
}
