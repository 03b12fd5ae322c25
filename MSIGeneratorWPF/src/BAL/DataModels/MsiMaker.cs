/*
 * Builds an MSI package, and optionally an MST transform, from a saved diff file: either on the
 * shared background worker, with cancellation checks and log events, or synchronously in silent
 * mode. The asynchronous path keeps its inputs in static fields and starts the worker. The worker
 * first marks the resources of enabled merge modules as excluded in the diff file and records each
 * one in temporaryExcluded. The tables manager then parses the diff, fills the tables and persists
 * the output. On completion the recorded items are included again and the diff file is saved, so
 * only exclusions made here are undone.
 */
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using BusinessLayer;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using VALVINEX.Common.ThinAppBuilder.BuilderByVersion;
using VALVINEX.Common.ThinAppBuilder.Common;
using VALVINEX.Common.ThinAppBuilder.Core;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using VALVINEX.Common.ThinAppBuilder.Project;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class MsiMaker
    {
        /// <summary>
        /// Property overrides passed to tablesManager.Fill; set by BuildMsi before the worker
        /// starts, because the static DoWork handler gets no argument.
        /// </summary>
        private static Dictionary<string, string> properties;

        /// <summary>
        /// Shared with the completion handler, which clears its CreatePackageIsRunning flag; it
        /// must be set before RunWorkerAsync.
        /// </summary>
        private static CreatePackageContext createPackageContext;

        /// <summary>
        /// The files, keys and values that ExcludeResources excluded, so that only those are
        /// included again once the build ends.
        /// </summary>
        private static readonly HashSet<string> temporaryExcluded = new HashSet<string>();

        private static string TemporaryExcludedKey(TNode node)
        {
            // The item type prefix keeps a file and a registry entry with the same full path
            // apart, e.g. a file's type, a colon and its path.
            return node.ItemType + ":" + node.FullPath;
        }

        /// <summary>
        /// Runs on the worker thread in a fixed order: load the target config, exclude merge-module
        /// resources, then parse, fill and persist. Cancellation is checked between the steps, and
        /// e.Cancel is set for the completion handler.
        /// </summary>
        private static void BackgroundWorkerBuildMsiDoWork(object sender, DoWorkEventArgs e)
        {
            var timer = new Stopwatch();
            try
            {
                Logger.Log(LogLevel.Debug, PerfomanceTag.GetStartTag("[BuildMsi]"));
                timer.Start();
                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
                // Must run before Parse so that the tables are built from the diff file with the
                // merge-module resources already excluded.
                ExcludeSelectedMsmResources(GeneralConfiguration.DiffFileLocation);
                var tablesManager = new TablesManager();
                tablesManager.Parse(GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Fill(Pools.BackgroundWorker, properties);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Persist(GeneralConfiguration.MsiFileName, Pools.BackgroundWorker);

                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                }
                // Result type 3 also produces a transform: the vendor MSI is parsed first, then
                // the diff on top of it, and the difference is written as an MST.
                if (GeneralConfiguration.RezultType == 3)
                {
                    if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, Messages.GetText("EMPTY_VENDOR_MSI_PATH")));
                        return;
                    }

                    // Changes the configured output name, so that later readers of MsiFileName see
                    // the .mst path, e.g. out\app.msi becomes out\app.mst.
                    GeneralConfiguration.MsiFileName = ZlpPathHelper.ChangeExtension(GeneralConfiguration.MsiFileName, ".mst");
                    var vendorMsi = GeneralConfiguration.VendorMsiFileName;
                    var outputMstFile = GeneralConfiguration.MsiFileName;
                    TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
 
                    // A fresh manager, so the MST tables start from the vendor MSI and not from
                    // the MSI just built.
                    tablesManager = new TablesManager();
                    tablesManager.ParseMsi(vendorMsi, null, Pools.BackgroundWorker, GeneralConfiguration.LogFileForVendoMsi);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    tablesManager.Parse(GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    tablesManager.Fill(Pools.BackgroundWorker);
                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    tablesManager.PersistMst(vendorMsi, outputMstFile,   Pools.BackgroundWorker);

                    if (Pools.BackgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }

                }

                timer.Stop();

                Logger.Log(LogLevel.Debug, PerfomanceTag.GetCompletedTag("[BuildMsi]", timer.Elapsed));
            }
            catch (AggregateException ex)
            {
                timer.Stop();

                // Joins all inner messages into one log line, e.g. inner messages "A" and "B" give
                // "A; B".
                var message = ex.InnerExceptions.Select(o => o.Message).Aggregate((i, j) => i + "; " + j);
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, message));
            }
            catch (Exception ex)
            {
                timer.Stop();

                // Other exceptions get a generic text for the user, with the real message and
                // exception attached for the log.
                Messenger.Default.Send(new CreateMsiLogEvent(
                    BasicLogEvent.LogType.Error,
                    "Some error occured. See log for details.",
                    ex.Message,
                    ex));
            }
        }

        private static void BackgroundWorkerBuildMsiRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The flags are reset first so that the UI leaves the running state even if restoring
            // the exclusions throws.
            DiffFile.IsChanged = false;
            createPackageContext.CreatePackageIsRunning = false;
            try
            {
                // Skips loading and saving the diff file when nothing was excluded.
                if (temporaryExcluded.Count > 0)
                {
                    IncludeTemporaryExcludedResources(GeneralConfiguration.DiffFileLocation);
                }
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message));
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
            var player = new System.Media.SoundPlayer();
            player.Play();
        }

        /// <summary>
        /// Asynchronous entry point: it stores its inputs in static fields and returns at once; a
        /// new worker replaces Pools.BackgroundWorker, which the DoWork handler polls for
        /// cancellation.
        /// </summary>
        public static void BuildMsi(Dictionary<string, string> propsList, CreatePackageContext context)
        {
            try
            {
                properties = propsList;
                createPackageContext = context;

                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerBuildMsiDoWork;
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildMsiRunWorkerCompleted;
                Pools.BackgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message));
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// Synchronous, silent variant: it sets the global configuration from its arguments and
        /// runs parse, fill and persist with no worker, so nothing can cancel it and merge-module
        /// resources are not excluded.
        /// </summary>
        public static void BuildMsi(string profilePath, string diffFileLocation, string msiFileName, string templatesPath = null,  Dictionary<string, string> propsList = null)
        {
            try
            {
                BusinessLayer.Configurations.GeneralConfiguration.IsSilenceMode = true;
                GeneralConfiguration.PackageType = BusinessLayer.PackageType.Msi;
                if (!string.IsNullOrEmpty(profilePath))
                {
                    // The profile folder and name come from the path, e.g. C:\p\Default.xml gives
                    // folder C:\p and profile Default; with no path the configured default profile
                    // is used.
                    GeneralConfiguration.ProfilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(profilePath);
                    GeneralConfiguration.DefaultProfileName = FileSystemHelper.GetFileNameWithoutExtension(profilePath);
                }
                GeneralConfiguration.DiffFileLocation = diffFileLocation;
                GeneralConfiguration.MsiFileName = msiFileName;
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(GeneralConfiguration.DefaultProfileName));

                TargetConfig.Load(GeneralConfiguration.DiffFileLocation);

                TablesManager tablesManager = new TablesManager();
                tablesManager.Parse(diffFileLocation, null, null);
                tablesManager.Fill(null, propsList);
                tablesManager.Persist(msiFileName, null, templatesPath);
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message));
                Logger.Log(LogLevel.Error, ex, ex.Message);
                // Rethrows after logging, so the caller sees the failure.
                throw;
            }
        }

        public static void CreateMsi(CreateMSIInput input)
        {
            try
            {
                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerDoWork;
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
                // The input is passed as the worker argument.
                Pools.BackgroundWorker.RunWorkerAsync(input);
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    ex.Message));
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        { 
        }

        private static void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Unlike the MSI build handler, this restores without checking the count, so the diff
            // file is always loaded and saved again.
            IncludeTemporaryExcludedResources(GeneralConfiguration.DiffFileLocation);
        }

        /// <summary>
        /// Excludes the diff-file entries for merge-module files that are neither in the module nor
        /// kept in the package. Paths are matched exactly, including case, as Location plus a
        /// backslash plus Name.
        /// </summary>
        private static void ExcludeFiles(FoundMsmItem msm, DiffFile diff)
        {
            var files = diff.LocalDrives.GetFiles();
            foreach (var file in msm.Files)
            {
                if (!file.IsInMsm && !file.IsLeavedInPackage)
                {
                    var found = files.FirstOrDefault(item => item.FullPath.Equals(file.Location + @"\" + file.Name));
                    // Only entries that are still included are changed and recorded, so an
                    // exclusion the user made earlier is never undone later.
                    if (found != null && found.IsIncluded)
                    {
                        found.Included = IncExcl.Excluded;
                        temporaryExcluded.Add(TemporaryExcludedKey(found));
                    }
                }
            }
        }

        private static void ExcludeRegistries(FoundMsmItem msm, DiffFile diff)
        {
            var keys = diff.Registry.GetAllKeys();
            var values = diff.Registry.GetValues();
            foreach (var reg in msm.Registries)
            {
                if (!reg.IsInMsm && !reg.IsLeavedInPackage)
                {
                    if (!reg.IsValue)
                    {
                        // The first path segment, the root, is replaced by each candidate's own
                        // root name, and the rest is compared ignoring case. For example,
                        // HKLM\Software\X keeps Software\X and matches a key whose FullPath equals
                        // its Root.Name plus \Software\X. A key with no backslash gives index -1
                        // and is kept whole.
                        var firstBackslashIndex = reg.Key.IndexOf(@"\");
                        var path = reg.Key.Substring(firstBackslashIndex + 1);
                        var found = keys.FirstOrDefault(item => item.FullPath.Equals(item.Root.Name + @"\" + path, StringComparison.InvariantCultureIgnoreCase));
                        if (found != null && found.IsIncluded)
                        {
                            found.Included = IncExcl.Excluded;
                            temporaryExcluded.Add(TemporaryExcludedKey(found));
                        }
                    }
                    else
                    {
                        var firstBackslashIndex = reg.Key.IndexOf(@"\"); var path = reg.Key.Substring(firstBackslashIndex + 1);
                        // A value matches when its parent key passes the same root-relative
                        // comparison and its name equals reg.Name, both ignoring case.
                        var found = values.FirstOrDefault(item => item.ParentKey.FullPath.Equals(item.ParentKey.Root.Name + @"\" + path, StringComparison.InvariantCultureIgnoreCase) && item.Name.Equals(reg.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (found != null && found.IsIncluded)
                        {
                            found.Included = IncExcl.Excluded;
                            temporaryExcluded.Add(TemporaryExcludedKey(found));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the diff file, changes it in memory and saves it back to the same path, so the
        /// later Parse reads the exclusions.
        /// </summary>
        private static void ExcludeResources(FoundMsmItem msm, string diffFile)
        {
            var serializer = new TSerializer<DiffFile>();
            var diff = serializer.Load(diffFile);
            ExcludeFiles(msm, diff);
            ExcludeRegistries(msm, diff);
            serializer.Save(diff, diffFile);
        }

        private static void ExcludeSelectedMsmResources(string diffFile)
        {
            // Runs only when the profile enables scanning for merge modules, and only for the
            // enabled items.
            if (IsScanForMsmEnabled())
            {
                foreach (var msm in MsmWrapper.MsmItems)
                {
                    if (msm.IsEnabled)
                    {
                        ExcludeResources(msm, diffFile);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the key tree recursively and includes every key and value that ExcludeResources
        /// excluded; the user's own exclusions stay.
        /// </summary>
        private static void IncludeTemporaryExcluded(TRegKey key)
        {
            // Both conditions are needed: the item must still be excluded and must have been
            // recorded by this class.
            if (key.Included == IncExcl.Excluded && temporaryExcluded.Contains(TemporaryExcludedKey(key)))
            {
                key.IsIncluded = true;
            }

            foreach (TRegValue val in key.Values)
            {
                if (val.Included == IncExcl.Excluded && temporaryExcluded.Contains(TemporaryExcludedKey(val)))
                {
                    val.IsIncluded = true;
                }
            }
            // Recurses into every subkey, so exclusions recorded at any depth are restored.
            foreach (TRegKey subkey in key.SubKeys)
            {
                IncludeTemporaryExcluded(subkey);
            }
        }

        private static void IncludeTemporaryExcludedFiles(DiffFile diff)
        {
            var files = diff.LocalDrives.GetFiles();
            foreach (var item in files)
            {
                if (item.Included == IncExcl.Excluded && temporaryExcluded.Contains(TemporaryExcludedKey(item)))
                {
                    item.IsIncluded = true;
                }
            }
        }

        private static void IncludeTemporaryExcludedRegistries(DiffFile diff)
        {
            foreach (var key in diff.Registry.RootKeys)
            {
                IncludeTemporaryExcluded(key);
            }
        }


        /// <summary>
        /// Counterpart to ExcludeResources: loads the diff file, includes what it excluded and
        /// saves it back.
        /// </summary>
        private static void IncludeTemporaryExcludedResources(string diffFile)
        {
            var serializer = new TSerializer<DiffFile>();
            var diff = serializer.Load(diffFile);
            IncludeTemporaryExcludedFiles(diff);
            IncludeTemporaryExcludedRegistries(diff);
            serializer.Save(diff, diffFile);
            // Cleared only after the save succeeds; if the load or save throws, the set keeps its
            // entries.
            temporaryExcluded.Clear();
        }

        /// <summary>
        /// Reads the ScanForMsm setting from the profile settings wrapper. A missing wrapper gives
        /// false, and any exception is logged as an error and also gives false, so the build goes
        /// on without exclusions.
        /// </summary>
        private static bool IsScanForMsmEnabled()
        {
            try
            {
                var profile = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
                return profile != null && profile.ScanForMsm;
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(
                     BasicLogEvent.LogType.Error,
                    string.Format(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace)));
                return false;
            }
        }
    }
}
