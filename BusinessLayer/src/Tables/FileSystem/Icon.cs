/*
 * Keeps Icon table rows keyed by names made unique from file names. AddRecord derives each key
 * through NewUniqueKey, which appends counters held in _fileCounters. Fill only resets those
 * counters, so numbering restarts on each fill.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// The Icon table.
    /// </summary>
    internal class Icon : IdentifierTable<IconRecord>, IFillable
    {
        #region Fields

        /// <summary>
        /// Holds the next suffix number for each base name and is shared across NewUniqueKey calls
        /// until Fill clears it.
        /// </summary>
        private readonly Dictionary<string, int> _fileCounters = new Dictionary<string, int>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets name of table
        /// </summary>
        public override string TableName
        {
            get { return "Icon"; }
        }

        #endregion

        #region Methods

        public Identifier AddRecord(string path)
        {
            var record = new IconRecord(NewUniqueKey(ZlpPathHelper.GetFileNameFromFilePath(path)), path);
            this[record.Name] = record;
            return record.Name;
        }

        public void Fill()
        {
            var sw = new System.Diagnostics.Stopwatch();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Main, "Processing data for the " + TableName + " table", ""));
            sw.Start();

            this._fileCounters.Clear();

            sw.Stop();
            
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }

        public Identifier NewUniqueKey(string fromName)
        {
            var name = FileSystemHelper.GetFileNameWithoutExtension(fromName);
            // The extension is what remains after removing the base name, so setup.ico gives the
            // name setup and the extension .ico.
            var extension = fromName.Replace(name, string.Empty);

            // Base names are cut to 50 characters before any suffix is added.
            if (name.Length > 50)
            {
                name = name.Substring(0, 50);
            }
            var anotherIdentifier = new Identifier(name + extension, false);
            // Each collision appends the counter for the current name, so the name keeps growing:
            // with app.ico taken the next try is app1.ico, and if that is taken too the counter
            // for app1 starts at 1, giving app11.ico.
            while (ContainsKey(anotherIdentifier))
            {
                if (!this._fileCounters.ContainsKey(name))
                {
                    this._fileCounters[name] = 1;
                }
                name = name + (this._fileCounters[name]++);
                anotherIdentifier = new Identifier(name + extension, false);
            }
            return anotherIdentifier;
        }

        #endregion
    }
}
