/*
 * Fills the WiseReleaseMedia table with one media entry for the Default release, with attributes
 * that follow the current profile's compression settings. AddRecord keys rows by release and media
 * name. It does nothing for packages that are not Wsi, so Fill then adds no row.
 */
using System.Diagnostics;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Base;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.NET;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    internal class WiseReleaseMedia : CompositeIdentifierTable<WiseReleaseMediaRecord, string>, IFillable
    {
        public override string TableName
        {
            get { return "WiseReleaseMedia"; }
        }

        public void Fill()
        {
            var timeOuter = new Stopwatch();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.SubHead, string.Format("Processing data for the {0} table", TableName)));

            timeOuter.Start();

            // OneCab is always kept and combined with where the files go.
            var att = WiseMediaAttributes.OneCab; 
            // If both profile flags are set, uncompressed files win over an external cabinet,
            // giving OneCab|Uncompressed. If neither is set, the files go into the MSI as
            // OneCab|ToMsi.
            if (ProfileConfiguration.CurrentProfile.IsUncompressedFiles)
            {
                att |= WiseMediaAttributes.Uncompressed;
            }
            else if (ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab)
            {
                att |= WiseMediaAttributes.ExternalCab;
            }
            else
            {
                att |= WiseMediaAttributes.ToMsi;
            }
            var release = new Identifier("Default", false);
            // The media is named Basic, on disk 1 with size 0, under the release that
            // WiseRelease.Fill creates.
            AddRecord(release, "Basic", 1, 0, att);

            timeOuter.Stop();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetCompletedTag("[FillTable]", timeOuter.Elapsed, "Table: " + TableName));
        }

        /// <summary>
        /// Returns null for packages that are not Wsi. Otherwise it returns the release/name key,
        /// and a later call with the same pair replaces the earlier row.
        /// </summary>
        public Utils.Pair<Identifier, string> AddRecord(Identifier release, string name, int diskId, int size, WiseMediaAttributes attr)
        {
            if (DB.PackageType != PackageType.Wsi)
            {
                return null;
            }

            var uniqueKey = NewCompositeUniqueKey(release.ToString(), name);
            this[uniqueKey] = new WiseReleaseMediaRecord(release, name, diskId, size, attr);
            return uniqueKey;
        }
    }
}
