/*
 * Collects included files that could not be read or copied during diff processing and lets the
 * user retry them. Updating runs the drive scan on a worker thread while the calling thread polls
 * progress every 100 ms and aborts the scan on cancellation. Each entry added to Errlist fires
 * ErrlistCollectionChanged, which wraps it as a LockedFile and adds it to LockedFiles on the
 * stored dispatcher. Retry later re-tests the checked entries and removes the resolved ones on
 * that same dispatcher. Updating or Retry must set the dispatcher field before Errlist gains
 * items, because the handler invokes through it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.UI.Windows;
using VALVINEX.Common.Logging;
using System.Threading;
using BusinessLayer.Utils;
using ZetaLongPaths;
using BusinessLayer.Common;
using System.Collections.ObjectModel;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class LockedFileListWrapper : BasicWrapper
    {
        /// <summary>
        /// Used only by Save to write the diff model that Updating loaded.
        /// </summary>
        private readonly TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
        /// <summary>
        /// Raw error entries from the scan; the string is whatever the producer supplies, and
        /// CheckCopiedFilesIsLocked stores the expanded source path there.
        /// </summary>
        public ObservableCollection<KeyValuePair<TFile, string>> Errlist = new ObservableCollection<KeyValuePair<TFile, string>>();
        private bool selectAll = true;
        private uint maxCount;
        /// <summary>
        /// Set at the start of Updating and Retry, preferring the locked-file window's dispatcher,
        /// so that bound collections are changed on that window's thread.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Assigned inside Updating's worker thread, so Save writes nothing meaningful until an
        /// Updating scan has run.
        /// </summary>
        private DiffFile diff;
        private TLocalDrives localdrives;
        public LockedFileListWrapper()
        {
            LockedFiles = new DispatchedObservableCollection<LockedFile>();
            // The subscription is made on this initial collection, so additions to it are what
            // feed LockedFiles.
            Errlist.CollectionChanged += ErrlistCollectionChanged;
        }
        static LockedFileListWrapper()
        {
            CopyCancelsed = false;
        }

        /// <summary>
        /// Proxies the CreateMSI wrapper's CopyFilesToDiff flag; it reads false and ignores writes
        /// when no such wrapper is registered.
        /// </summary>
        public bool CopyFiles
        {
            get
            {
                var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                return wrapper == null ? false : wrapper.CopyFilesToDiff;
            }
            set
            {
                var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (wrapper == null)
                    return;
                wrapper.CopyFilesToDiff = value;
            }
        }
        public static bool CopyCancelsed { get; set; }
        public DispatchedObservableCollection<LockedFile> LockedFiles { get; set; }
        public uint MaxCount { get { return maxCount; } set { maxCount = value; OnPropertyChanged(new PropertyChangedEventArgs("MaxCount")); } }
        /// <summary>
        /// Reads the shared static counter in TLocalDrives, which both Updating and Retry reset
        /// before counting.
        /// </summary>
        public uint CurrentCount { get { return TLocalDrives.FilesProcessed; } }
        /// <summary>
        /// Counts entries whose IsIncl is true; Retry uses this as the progress maximum.
        /// </summary>
        public uint LockedUncheckedFilesCount
        {
            get
            {
                uint lockedUncheckedCount = 0;
                foreach (LockedFile lockedFile in LockedFiles)
                {
                    if (lockedFile.IsIncl)
                        lockedUncheckedCount++;
                }
                return lockedUncheckedCount;
            }
        }
        public bool SelectAll
        {
            get { return selectAll; }
            set
            {
                selectAll = value;
                foreach (LockedFile lockedFile in LockedFiles)
                {
                    lockedFile.IsIncl = selectAll;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SelectAll"));
            }
        }
        public void Save()
        {
            serializer.Save(diff, GeneralConfiguration.DiffFileLocation);
        }
        /// <summary>
        /// Returns true when at least one checked entry still fails and false when all pass or on
        /// cancellation. For example, with three entries where two are checked and one of those
        /// fails, failed is 1 and the result is true, while the unchecked entry and the passing
        /// entry are removed.
        /// </summary>
        public bool Retry(IProgressContext lockedFileListForm, BackgroundWorker bg)
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            if (Pools.Forms.ContainsKey(FormName.LockedFileList))
            {
                var form = Pools.Forms[FormName.LockedFileList] as LockedFileListWindow;
                if (form != null)
                {
                    dispatcher = form.LockedFilesFormDispatcher;
                }
            }
            MaxCount = LockedUncheckedFilesCount;
            uint failed = 0;
            TLocalDrives.FilesProcessed_Reset();
            var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            var resolvedFiles = new DispatchedObservableCollection<LockedFile>();
            foreach (LockedFile lockedFile in LockedFiles)
            {
                // Cancelling returns before the removal step, so entries already resolved stay in
                // the list.
                if (bg != null && bg.CancellationPending)
                    return false;
                // In silent or auto mode every entry is unchecked, so all of them count as
                // resolved and are removed without a retry.
                if (GeneralConfiguration.IsSilenceMode || GeneralConfiguration.AutoMode)
                {
                    lockedFile.IsIncl = false;
                }
                if (lockedFile.IsIncl)
                {
                    // In copy mode, LockedFile.Retry decides success; otherwise the file must be
                    // unlocked and its path short enough.
                    if (wrapper.CopyFilesToDiff)
                    {
                        if (lockedFile.Retry())
                        {
                            resolvedFiles.Add(lockedFile);
                        }
                        else
                        {
                            failed++;
                            lockedFile.Info();
                        }
                    }
                    else
                    {
                        if (lockedFile.IsLocked())
                        {
                            failed++;
                            lockedFile.Info();
                        }
                        else
                        {
                            if (TFile.PathIsTooLong(lockedFile.Path))
                            {
                                failed++;
                                lockedFile.Info();
                            }
                            else
                            {
                                resolvedFiles.Add(lockedFile);
                            }
                        }
                    }
                }
                else
                {
                    // Unchecked entries are treated as resolved and dropped from the list.
                    resolvedFiles.Add(lockedFile);
                }
                if (lockedFileListForm != null)
                {
                    lockedFileListForm.UpdateProgress(CurrentCount);
                }
            }
            // Removal goes through the dispatcher because LockedFiles is changed on the window's
            // thread.
            System.Action action = () => RemoveLockedFiles(resolvedFiles);
            dispatcher.Invoke(action);
            if (failed == 0)
                return false;
            return true;
        }
        public void Updating(IProgressContext lockedFileListForm, BackgroundWorker bg)
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            if (Pools.Forms.ContainsKey(FormName.LockedFileList))
            {
                var form = Pools.Forms[FormName.LockedFileList] as LockedFileListWindow;
                if (form != null)
                {
                    dispatcher = form.LockedFilesFormDispatcher;
                }
            }
            TLocalDrives.FilesProcessed_Reset();
            var thread = new Thread(() =>
            {
                // Loads the diff model and its drives here; localdrives stays null until this
                // runs, which the polling loop checks.
                diff = GeneralConfiguration.DiffFileModel;
                localdrives = diff.LocalDrives;
                MaxCount = localdrives.IncludedFilesCount;

                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                if (createMsiWrapper != null && createMsiWrapper.CopyFilesToDiff)
                {
                    // Copies the included files into a folder named after the diff file plus
                    // "_files" under the current directory, so "pkg.diff" gives ".\pkg_files".
                    // Failures land in Errlist.
                    localdrives.MoveTo(".\\" + FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation) + "_files", true, false, Errlist);
                }
                else
                {
                    localdrives.GetLockedFiles(Errlist, IncExcl.Include);
                }
                //search copied to _files locked files.
                CheckCopiedFilesIsLocked(localdrives);
            });
            thread.Start();
            // Polls the worker thread so progress is reported and cancellation is honoured while
            // the scan runs.
            while (thread.IsAlive)
            {
                if (bg != null && bg.CancellationPending)
                {
                    // Aborts the scan and returns without the final progress update.
                    thread.Abort();
                    return;
                }
                Thread.Sleep(100);
                if (localdrives != null)
                {
                    if (lockedFileListForm != null)
                    {
                        lockedFileListForm.UpdateProgress(CurrentCount);
                    }
                }
            }
            // A last update after the thread ends reports the final count, which can change after
            // the last poll.
            if (lockedFileListForm != null)
            {
                lockedFileListForm.UpdateProgress(CurrentCount);
            }
        }
        private void CheckCopiedFilesIsLocked(TLocalDrives localDrives)
        {
            // Only included files whose state is not Unsifted are checked. A path already in
            // Errlist, compared case-insensitively, is skipped so an entry is not listed twice.
            Errlist = Errlist ?? new ObservableCollection<KeyValuePair<TFile, string>>();
            foreach (var drive in localDrives.Drives)
            {
                foreach (var file in drive.GetAllFiles())
                {
                    if (file.Included == IncExcl.Include && file.State != State.Unsifted)
                    {
                        if (IsFileLocked(file.SourcePathExpanded) && !Errlist.Any(o => o.Key.SourcePathExpanded.Equals(file.SourcePathExpanded, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            Errlist.Add(new KeyValuePair<TFile, string>(file, file.SourcePathExpanded));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens the file for generic read while letting others only read it, so any other handle
        /// with write access makes the open fail. Any exception, including a missing file, is
        /// logged and counts as locked.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                using (new FileStream(ZlpIOHelper.CreateFileHandle(filePath, ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read)) { }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, ex, $"Binary file {filePath} is locked or missed.");
            }
            return true;
        }
        /// <summary>
        /// Only additions are mirrored. The loop runs from the first new index to the end of the
        /// list, so one item appended at index 4 of five items is added once. Invoke is
        /// synchronous, so the captured index is still current when each item is added.
        /// </summary>
        private void ErrlistCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            var action = args.Action;
            if (action != NotifyCollectionChangedAction.Add)
                return;
            var errorList = sender as ObservableCollection<KeyValuePair<TFile, string>>;
            if (errorList == null)
                return;
            for (int i = args.NewStartingIndex; i < errorList.Count; i++)
            {
                System.Action addLockedFile = () => AddLockedFiles(Errlist[i]);
                dispatcher.Invoke(addLockedFile);
            }
        }
        /// <summary>
        /// Wraps one error entry as a LockedFile row.
        /// </summary>
        private void AddLockedFiles(KeyValuePair<TFile, string> item)
        {
            LockedFiles.Add(new LockedFile(item));
        }
        /// <summary>
        /// Removes each resolved entry from the bound list; Retry calls this on the dispatcher
        /// thread.
        /// </summary>
        private void RemoveLockedFiles(DispatchedObservableCollection<LockedFile> resolvedFiles)
        {
            foreach (LockedFile lockedFile in resolvedFiles)
            {
                LockedFiles.Remove(lockedFile);
            }
        }
    }
}
