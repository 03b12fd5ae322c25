/*
 * Fills the WiseRelease table with a single release row keyed Default, but only when the package
 * is Wsi; other package types leave the table empty. The start and the elapsed time are logged
 * around the work.
 */
using System.Diagnostics;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.Core;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    internal class WiseRelease : IdentifierTable<WiseReleaseRecord>, IFillable
    {
        public override string TableName
        {
            get
            {
                return "WiseRelease";
            }
        }

        public void Fill()
        {
            var timeOuter = new Stopwatch();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.SubHead, string.Format("Processing data for the {0} table", TableName)));

            timeOuter.Start();

            if (DB.PackageType == PackageType.Wsi)
            {
                // WiseReleaseMedia.Fill uses the same Default identifier as the release of its
                // media row. Running Fill again writes to this same key and does not add a second
                // row.
                var uniqueKey = new Identifier("Default", false);
                this[uniqueKey] = new WiseReleaseRecord(uniqueKey);
            }

            timeOuter.Stop();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetCompletedTag("[FillTable]", timeOuter.Elapsed, "Table: " + TableName));
        }
    }
}
