/*
 * Runs the capture in two steps: taking one snapshot, and comparing two snapshots into a diff
 * file, each either synchronously or on a BackgroundWorker, with an INotifySnapshotProcess told of
 * the start, the result, a cancel or an error. CreateSnapshot and CompareSnapshots both go through
 * Run, which resets the static cancel event, calls the matching started callback and leaves the
 * outcome to Completed. MakeSnapshot writes a sections file beside each snapshot for what WMI
 * reads. Compare later has CompareSections diff those files, merges in the tool's diff, marks
 * entries included, applies shortcut rules and exclusions, and adds the machine data. Options and
 * the exclusion list are read during the compare, so they must be set before it reaches those
 * steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Constants;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Attributes;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Snapshots.Snapshots.ManagmentObjects;
using BusinessLayer.Snapshots.Snapshots.Parsing;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// Told how a snapshot or compare run goes (the screens waiting for it).
    /// </summary>
    public interface INotifySnapshotProcess
    {
        void SnapshotStarted(int snapshotId);
        /// <summary>
        /// The worker overloads are called only for asynchronous runs; calling CancelAsync on that
        /// worker makes the run end with ProcessCanceled once the work returns.
        /// </summary>
        void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker);
        void SnapshotCreated(int snapshotId);
        void CompareStarted();
        void CompareStarted(BackgroundWorker compareWorker);
        void DiffFileCreated(string diffFilePath);
        /// <summary>
        /// Reached both from a cancelled worker and from an OperationCanceledException thrown by
        /// the work.
        /// </summary>
        void ProcessCanceled();
        void ProcessError(Exception error);
    }

    /// <summary>
    /// The capture: snapshots and their compare into the diff file, with the capture method
    /// ExternalSnapshotTool.Current.
    /// </summary>
    public class SnapshotFacade
    {
        private readonly INotifySnapshotProcess notify;
        /// <summary>
        /// Null means Compare applies no profile list, only the cmeFile when one is given.
        /// </summary>
        private ExclusionList exclusionList;

        public SnapshotFacade(INotifySnapshotProcess notify)
        {
            this.notify = notify;
        }

        public AppSettingsOptions AppSettingsOptions { get; private set; }

        public ShortcutExclusionOptions ShortcutExclusionOptions { get; private set; }

        /// <summary>
        /// Compare reads the field when it reaches the exclusion step, so a change made during an
        /// asynchronous compare can still affect that compare.
        /// </summary>
        public void SetExclusionList(ExclusionList list)
        {
            exclusionList = list;
        }

        public void SetAppSettingsOptions(AppSettingsOptions options)
        {
            AppSettingsOptions = options;
        }

        public void SetShortcutExclusionOptions(ShortcutExclusionOptions options)
        {
            ShortcutExclusionOptions = options;
        }

        /// <summary>
        /// SnapshotCreated follows only when the snapshot finished without error or cancel.
        /// </summary>
        public void CreateSnapshot(string snapshotDirPath, int snapshotId, bool isAsync)
        {
            Run(isAsync, worker =>
                {
                    if (worker == null)
                        notify.SnapshotStarted(snapshotId);
                    else
                        notify.SnapshotStarted(snapshotId, worker);
                },
                () => SnapshotMaker.MakeSnapshot(snapshotDirPath, snapshotId),
                () => notify.SnapshotCreated(snapshotId));
        }

        /// <summary>
        /// Compares the snapshots of snapshotDirPath (and secondSnapshotDirPath for the second
        /// one, when given) and writes the diff file, in the background when isAsync; exclusions of
        /// the list and of the machine's cmeFile leave resources out (incl="0").
        /// </summary>
        public void CompareSnapshots(string snapshotDirPath, string diffFilePath, string cmeFile, string secondSnapshotDirPath, string secondDiffFilePath, bool isAsync = true)
        {
            Run(isAsync, worker =>
                {
                    if (worker == null)
                        notify.CompareStarted();
                    else
                        notify.CompareStarted(worker);
                },
                () => Compare(snapshotDirPath, diffFilePath, cmeFile, secondSnapshotDirPath),
                () => notify.DiffFileCreated(diffFilePath));
        }

        /// <summary>Deletes the snapshot (both when snapshotId is 0)</summary>
        public static void CleanUp(string snapshotDirPath, int snapshotId = 0)
        {
            // Example: CleanUp(dir) removes snapshots 1 and 2; CleanUp(dir, 2) removes only
            // snapshot 2.
            foreach (int id in snapshotId == 0 ? new[] { 1, 2 } : new[] { snapshotId })
            {
                ExternalSnapshotTool.Current.CleanUp(snapshotDirPath, id);
                // The sections file is written by MakeSnapshot, not by the tool, so it is deleted
                // here.
                string sections = SnapshotMaker.SectionsFile(snapshotDirPath, id);
                if (File.Exists(sections))
                    File.Delete(sections);
            }
        }

        private void Compare(string snapshotDirPath, string diffFilePath, string cmeFile, string secondSnapshotDirPath)
        {
            ISnapshotTool tool = ExternalSnapshotTool.Current;
            var progress = SnapshotConfiguration.ProgressState;
            // Three steps are counted: the tool's compare, building the summary, and saving the
            // file.
            progress.TotalCompareNum = 3;
            progress.FinishedCompareNum = 0;
            // A failed tool compare becomes an exception with the text for the tool's ErrorKey,
            // which Run reports through ProcessError.
            if (!tool.Compare(snapshotDirPath, secondSnapshotDirPath))
                throw new InvalidOperationException(Messages.GetText(tool.ErrorKey));
            progress.FinishedCompareNum++;
            var summary = new XDocument(new XDeclaration("1.0", "utf-8", null),
                SnapshotMaker.CompareSections(snapshotDirPath, secondSnapshotDirPath ?? snapshotDirPath));
            // Passed by ref, so the tool may put a different document in summary.
            tool.MergeDiffFile(ref summary, snapshotDirPath);
            // Every captured folder, file, key and value is included (incl="1", as the builds read
            // it) until the shortcut rules or an exclusion leave it out
            foreach (XElement element in summary.Root.Descendants().Where(e => e.Attribute("incl") == null && new[] { "dir", "file", "key", "value" }.Contains(e.Name.LocalName)).ToList())
                element.Add(new InclAttribute());

            ShortcutParser.ParseMultistringAppended(summary);
            // txt_files is taken under this snapshot's folder, not under SnapshotHelper.TempPath.
            string snapshotFolder = SnapshotMaker.Folder(snapshotDirPath);
            string textFilesPath = Path.Combine(snapshotFolder, "txt_files");
            // ToList fixes the set of file elements before the parsers run.
            foreach (XElement file in summary.Descendants("file").ToList())
            {
                ShortcutParser.ParseIniFile(file, textFilesPath);
                ShortcutParser.ParseAppendedFile(file, textFilesPath);
            }
            // The exclusion lists run after the shortcut step and only ever write incl="0", so
            // they can add exclusions to its result but never undo one.
            ShortcutParser.ParseShortcuts(summary.Descendants("file").ToList(), ShortcutExclusionOptions, snapshotFolder, diffFilePath);
            // The profile's list is applied first, then the machine's cmeFile; a missing cmeFile
            // loads as an empty list and changes nothing.
            exclusionList?.Apply(summary);
            if (!string.IsNullOrEmpty(cmeFile))
                ExclusionList.Load(cmeFile).Apply(summary);
            // The capturing machine's folders (as GeneralConfiguration.CurrentMachineCustomDirectories
            // fills them) and its architecture, which the builds read from the diff
            var machine = new MachineConfiguration();
            machine.Fill();
            // The serialized machine configuration becomes the first child of the diff root.
            summary.Root.AddFirst(XDocument.Parse(new TSerializer<MachineConfiguration>().GetString(machine)).Root);
            summary.Root.SetAttributeValue("machineArch", SystemData.SystemType);
            progress.FinishedCompareNum++;

            // GetFullPath makes a bare file name resolve against the current directory, so
            // GetDirectoryName has a folder to create; an existing folder is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(diffFilePath)));
            summary.Save(diffFilePath);
            progress.FinishedCompareNum++;
        }

        /// <summary>
        /// Runs the work, on a background worker when isAsync; a cancelled run ends with
        /// ProcessCanceled, a failed one with an error log event and ProcessError.
        /// </summary>
        private void Run(bool isAsync, Action<BackgroundWorker> started, Action work, Action done)
        {
            // The event is static and shared by every run; resetting it keeps a cancel from an
            // earlier run from stopping this one.
            SnapshotMaker.ResetEventCancelled.Reset();
            if (!isAsync)
            {
                // Passing null selects the notify overloads without a worker.
                started(null);
                Exception error = null;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // The exception is caught, so a synchronous caller never sees it thrown;
                    // Completed reports it instead.
                    error = ex;
                }
                Completed(error, false, done);
                return;
            }
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += (sender, e) =>
            {
                // An exception here reaches RunWorkerCompleted as e.Error, through
                // BackgroundWorker.
                work();
                // Cancellation is only recorded after the work returns; the work itself is stopped
                // through ResetEventCancelled.
                e.Cancel = worker.CancellationPending;
            };
            // A run counts as cancelled only when it also has no error.
            worker.RunWorkerCompleted += (sender, e) => Completed(e.Error, e.Error == null && e.Cancelled, done);
            // The receiver gets the worker before RunWorkerAsync, so it holds it before the work
            // can finish.
            started(worker);
            worker.RunWorkerAsync();
        }

        private void Completed(Exception error, bool cancelled, Action done)
        {
            // An OperationCanceledException, as thrown by MakeSnapshot, counts as a cancel and is
            // not logged.
            if (cancelled || error is OperationCanceledException)
            {
                notify.ProcessCanceled();
            }
            else if (error != null)
            {
                Logger.Log(LogLevel.Error, error, error.Message);
                Messenger.Default.Send(new InstallationMonitoringLogEvent(BasicLogEvent.LogType.Error, error.Message));
                notify.ProcessError(error);
            }
            else
            {
                // Only a run that ended without error or cancel reaches the done callback.
                done();
            }
        }
    }

    /// <summary>
    /// Takes one snapshot: the tool's categories through the tool, the others (services,
    /// printers, network adapters and connections) through WMI into the sections file beside the
    /// snapshot file. A snapshot path is the snapshot folder (snapshot&lt;id&gt;.mgsn in it) or a
    /// .mgsn file (a snapshot saved on its own).
    /// </summary>
    public static class SnapshotMaker
    {
        /// <summary>Set to cancel the running snapshot</summary>
        public static readonly ManualResetEvent ResetEventCancelled = new ManualResetEvent(false);

        internal static string SnapshotFile(string snapshotPath, int snapshotId)
        {
            // Example: ("D:\snaps", 2) gives "D:\snaps\snapshot2.mgsn"; "D:\x\a.mgsn" is returned
            // as is for any id.
            return snapshotPath.EndsWith(".mgsn", StringComparison.OrdinalIgnoreCase) ? snapshotPath : Path.Combine(snapshotPath, "snapshot" + snapshotId + ".mgsn");
        }

        /// <summary>The folder of the snapshot (where txt_files and the diff of the tool are)</summary>
        internal static string Folder(string snapshotPath)
        {
            // Example: "D:\x\a.mgsn" gives "D:\x"; "D:\snaps" is returned unchanged.
            return snapshotPath.EndsWith(".mgsn", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(snapshotPath) : snapshotPath;
        }

        internal static string SectionsFile(string snapshotPath, int snapshotId)
        {
            // "snapshot2.mgsn" becomes "snapshot2.sections.xml"; for a .mgsn path the id is not
            // part of the name.
            return Path.ChangeExtension(SnapshotFile(snapshotPath, snapshotId), ".sections.xml");
        }

        public static void MakeSnapshot(string snapshotDirPath, int snapshotId)
        {
            ISnapshotTool tool = ExternalSnapshotTool.Current;
            Directory.CreateDirectory(Folder(snapshotDirPath));
            var semaphor = new SnapshotSemaphor(ResetEventCancelled);
            // The snapshot folder exists before the tool writes into it.
            bool created = tool.CreateMultiSnapshot(snapshotDirPath, snapshotId, snapshotId == 1, semaphor);
            // Cancel is checked before the success flag, so a cancelled capture ends as a cancel
            // even when the tool also reports failure.
            if (semaphor.IsCancelled)
                throw new OperationCanceledException();
            if (!created)
                throw new InvalidOperationException(Messages.GetText(tool.ErrorKey));

            var sections = new XElement("snapshot");
            // Services are read here only when the tool does not capture them and the services
            // scan is selected; their scan state goes Running, then Finished.
            if (!tool.IsServicesSnapshotExternal && SnapshotConfiguration.ServicesSnapshot.IsSelected)
            {
                SnapshotConfiguration.ServicesSnapshot.State = SnapshotConfiguration.ScanState.Running;
                // Read catches WMI failures, so an unreadable section becomes empty instead of
                // failing the snapshot.
                EnumerationHelper.EnumServices(snapshotId, Section(sections, "services"), Read(SnapSectionType.SNAP_SERVICES));
                SnapshotConfiguration.ServicesSnapshot.State = SnapshotConfiguration.ScanState.Finished;
            }
            if (!tool.IsPrintersSnapshotExternal)
                EnumerationHelper.EnumPrinters(snapshotId, Section(sections, "printers"), Read(SnapSectionType.SNAP_PRINTERS));
            if (!tool.IsNetworkAdaptersSnapshotExternal)
            {
                // Adapters and connections share one section element.
                XElement network = Section(sections, "networkConnectionsAndAdapters");
                EnumerationHelper.EnumNetworkAdapters(snapshotId, network, Read(SnapSectionType.SNAP_NET_ADAPTERS));
                EnumerationHelper.EnumNetworkConnections(snapshotId, network, Read(SnapSectionType.SNAP_NET_CONNS));
            }
            // Saved even when no section was added, so the file exists for CompareSections.
            sections.Save(SectionsFile(snapshotDirPath, snapshotId));
        }

        /// <summary>The objects of a section; none (logged) where WMI can't be read</summary>
        private static List<CustomManagmentObject> Read(SnapSectionType section)
        {
            try
            {
                // A new data-access object is created for each section read.
                return new ManagmentObjectDataAccess().GetObjects(section);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, section + " not read");
                return new List<CustomManagmentObject>();
            }
        }

        private static XElement Section(XElement snapshot, string name)
        {
            var section = new XElement(name);
            snapshot.Add(section);
            return section;
        }

        /// <summary>
        /// The sections' changes from snapshot 1 to snapshot 2 (by element and id): si 2 added,
        /// 1 removed, 3 changed; each marked included.
        /// </summary>
        internal static XElement CompareSections(string snapshotDirPath, string secondSnapshotDirPath)
        {
            // A missing sections file loads as an empty snapshot, so every item of the other side
            // counts as added or removed.
            XElement before = Load(SectionsFile(snapshotDirPath, 1));
            XElement after = Load(SectionsFile(secondSnapshotDirPath, 2));
            var comparer = new ServiceNodeComparer();
            var diff = new XElement("diffFile");
            // Section names are taken from both snapshots, so a section found on one side only
            // still appears in the diff.
            foreach (string name in before.Elements().Concat(after.Elements()).Select(e => e.Name.LocalName).Distinct())
            {
                // A copy of the old items; each matched one is removed, so what is left at the end
                // was removed.
                var oldItems = before.Elements(name).Elements().ToList();
                var section = new XElement(name);
                foreach (XElement item in after.Elements(name).Elements())
                {
                    // Items pair up by element name and id; Remove with no match does nothing.
                    XElement old = oldItems.FirstOrDefault(o => o.Name == item.Name && (string)o.Attribute("id") == (string)item.Attribute("id"));
                    oldItems.Remove(old);
                    // Services go through ServiceNodeComparer; other items must have the same
                    // attributes, other than si, in the same order. Example: old id="a" state="on"
                    // and new id="a" state="off" are reported as changed.
                    bool same = old != null && (item.Name == "service" ? comparer.Equals(old, item)
                        : old.Attributes().Where(a => a.Name != "si").Select(a => a.ToString()).SequenceEqual(item.Attributes().Where(a => a.Name != "si").Select(a => a.ToString())));
                    // Unchanged items are left out of the diff.
                    if (!same)
                        section.Add(Changed(item, old == null ? (int)State.Added : (int)State.Changed));
                }
                section.Add(oldItems.Select(old => Changed(old, (int)State.Removed)));
                // A section is added even when it holds no changes.
                diff.Add(section);
            }
            return diff;
        }

        private static XElement Load(string path)
        {
            return File.Exists(path) ? XElement.Load(path) : new XElement("snapshot");
        }

        private static XElement Changed(XElement item, int state)
        {
            // The copy keeps the loaded snapshot trees unaltered while si and incl are set.
            var changed = new XElement(item);
            changed.SetAttributeValue("si", state);
            changed.Add(new InclAttribute());
            return changed;
        }
    }
}
