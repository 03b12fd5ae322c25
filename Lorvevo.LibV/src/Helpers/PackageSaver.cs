/*
 * Prepares a package for saving and then writes it: it makes sure five metadata files exist at the
 * filesystem root, renews the package identifiers, encodes the registry, manifest, filesystem
 * metadata, stream map and history into those files, and hands the root to AppVFile.WriteContents.
 * Progress goes to an optional callback through ReportProgress. The manifest and filesystem
 * encoders also get this saver instance. The identifiers held before the save are kept in fields
 * so that RestoreIdentifiers can put them back. Those fields only hold real values after
 * SavePackage has run.
 */
using System;
using System.Security.Cryptography;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.PackageFiles;
using Lorvevo.LibV.Exceptions;
using System.Runtime.InteropServices;

namespace Helpers
{
    internal sealed class PackageSaver
    {
        /// <summary>
        /// These fields hold the values from before the last SavePackage call. They stay at
        /// Guid.Empty and 0 until SavePackage runs, so calling RestoreIdentifiers earlier writes
        /// those defaults onto the package.
        /// </summary>
        private Guid originalPackageId = Guid.Empty;
        private Guid originalVersionId = Guid.Empty;
        private int originalPackageVersion;

        /// <summary>
        /// This may be null, in which case ReportProgress does nothing. It is also passed unchanged
        /// to WriteContents.
        /// </summary>
        private AppVPackageSaveProgressCallback progressCallback;

        /// <summary>
        /// The callback takes the phase first and the percent second, which is the reverse of this
        /// method's parameter order.
        /// </summary>
        internal void ReportProgress(int percent, AppVPackageSavePhase phase)
        {
            if (progressCallback == null)
            {
                return;
            }
            // If the callback throws, the exception is logged and swallowed, so a faulty callback
            // cannot abort the save.
            try
            {
                progressCallback(phase, percent);
            }
            catch (Exception exception)
            {
                InternalLogStore.Record(exception);
            }
        }

        public PackageSaver(AppVPackageSaveProgressCallback callback)
        {
            progressCallback = callback;
        }

        /// <summary>
        /// Returns false only when WriteContents fails. Any encoding step that fails throws
        /// instead, and the renewed identifiers and any added placeholder files stay on the
        /// package.
        /// </summary>
        internal bool SavePackage(AppVPackage package, AppVFile appvFile, AppVSaveOptions saveOptions)
        {
            ReportProgress(0, AppVPackageSavePhase.PackageSavingStart);

            ReportProgress(0, AppVPackageSavePhase.PackagePrepareStart);
            // All five files must exist before the GetFile lookups below, so any missing one is
            // added as a new VirtualizedFile entry for the encoders to fill.
            if (!package.VirtualEnvironment.Filesystem.Root.ContainsFile("Registry.dat"))
            {
                package.VirtualEnvironment.Filesystem.Root.AddEntry(new Lorvevo.LibV.Data.VirtualizedFile("Registry.dat", package));
            }
            if (!package.VirtualEnvironment.Filesystem.Root.ContainsFile("FilesystemMetadata.xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.AddEntry(new Lorvevo.LibV.Data.VirtualizedFile("FilesystemMetadata.xml", package));
            }
            if (!package.VirtualEnvironment.Filesystem.Root.ContainsFile("StreamMap.xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.AddEntry(new Lorvevo.LibV.Data.VirtualizedFile("StreamMap.xml", package));
            }
            if (!package.VirtualEnvironment.Filesystem.Root.ContainsFile("AppxManifest.xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.AddEntry(new Lorvevo.LibV.Data.VirtualizedFile("AppxManifest.xml", package));
            }
            if (!package.VirtualEnvironment.Filesystem.Root.ContainsFile("PackageHistory.xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.AddEntry(new Lorvevo.LibV.Data.VirtualizedFile("PackageHistory.xml", package));
            }
            // PackageId is captured before the branch because only the new-package branch changes
            // it, yet RestoreIdentifiers writes it back in both cases.
            originalPackageId = package.Properties.PackageId;

            // With MakeAsNewPackage, the package gets a new PackageId and VersionId and
            // PackageVersion resets to 1. Otherwise PackageId stays, VersionId is renewed and
            // PackageVersion goes up by one, so 3 becomes 4.
            if ((saveOptions & AppVSaveOptions.MakeAsNewPackage) == AppVSaveOptions.MakeAsNewPackage)
            {
                package.Properties.PackageId = Guid.NewGuid();
                originalVersionId = package.Properties.VersionId;
                package.Properties.VersionId = Guid.NewGuid();
                originalPackageVersion = package.Properties.PackageVersion;
                package.Properties.PackageVersion = 1;
            }
            else
            {
                originalVersionId = package.Properties.VersionId;
                package.Properties.VersionId = Guid.NewGuid();
                originalPackageVersion = package.Properties.PackageVersion;
                package.Properties.PackageVersion += 1;
            }
            // The percentages split the run into fixed bands: prepare 0 to 10, registry 11 to 30,
            // manifest 31 to 50, filesystem 51 to 70, streams 71 to 90 and history 91 to 100. Each
            // start value is one above the previous end.
            ReportProgress(10, AppVPackageSavePhase.PackagePrepareEnd);

            ReportProgress(11, AppVPackageSavePhase.RegistryEncodingStart);

            Lorvevo.LibV.Data.VirtualizedFile registryFile = package.VirtualEnvironment.Filesystem.Root.GetFile("Registry.dat");
            if (!VirtualRegistryHelper.SaveRegistryToVirtualFile(registryFile, package))
            {
                throw new EncodingException("Virtual registry export failed, check that SE_BACKUP_NAME and SE_RESTORE_NAME privileges are held by the caller.");
            }
            ReportProgress(30, AppVPackageSavePhase.RegistryEncodingEnd);

            ReportProgress(31, AppVPackageSavePhase.ManifestEncodingStart);
            Lorvevo.LibV.Data.VirtualizedFile manifestFile = package.VirtualEnvironment.Filesystem.Root.GetFile("AppxManifest.xml");
            // The manifest and filesystem metadata encoders are passed this saver, which gives
            // them access to ReportProgress.
            if (!PackageSaveExtensions.SaveAppxManifest(package, manifestFile, this))
            {
                throw new EncodingException("AppxManifest encoding failed");
            }
            ReportProgress(50, AppVPackageSavePhase.ManifestEncodingEnd);

            ReportProgress(51, AppVPackageSavePhase.FilesystemEncodingStart);
            Lorvevo.LibV.Data.VirtualizedFile metadataFile = package.VirtualEnvironment.Filesystem.Root.GetFile("FilesystemMetadata.xml");
            if (!PackageSaveExtensions.SaveFilesystemMetadata(package, metadataFile, this))
            {
                throw new EncodingException("Filesystem metadata encoding failed");
            }
            ReportProgress(70, AppVPackageSavePhase.FilesystemEncodingEnd);

            ReportProgress(71, AppVPackageSavePhase.StreamEncodingStart);

            VirtualizedFile streamMapFile = package.VirtualEnvironment.Filesystem.Root.GetFile("StreamMap.xml");            
            if (!PackageSaveExtensions.SaveStreamMap(package, streamMapFile))
            {
                throw new EncodingException("Streaming information metadata encoding failed");
            }
            ReportProgress(90, AppVPackageSavePhase.StreamEncodingEnd);

            ReportProgress(91, AppVPackageSavePhase.HistoryEncodingStart);

            Lorvevo.LibV.Data.VirtualizedFile historyFile = package.VirtualEnvironment.Filesystem.Root.GetFile("PackageHistory.xml");
            // Only the history encoder receives saveOptions, so its output can vary with the save
            // flags.
            if (!PackageSaveExtensions.SavePackageHistory(package, historyFile, saveOptions))
            {
                throw new DecodingException("Packaging history encoding failed");
            }
            ReportProgress(100, AppVPackageSavePhase.HistoryEncodingEnd);

            // Both of these files are removed if present, so neither one is in the root handed to
            // WriteContents.
            if (package.VirtualEnvironment.Filesystem.Root.ContainsFile("AppxBlockMap.xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.RemoveEntry("AppxBlockMap.xml");
            }

            if (package.VirtualEnvironment.Filesystem.Root.ContainsFile("[Content_Types].xml"))
            {
                package.VirtualEnvironment.Filesystem.Root.RemoveEntry("[Content_Types].xml");
            }

            // WriteContents gets the raw callback as well as this saver, so progress during
            // writing can arrive by either route. PackageSavingEnd is reported whether the write
            // succeeds or fails.
            if (!appvFile.WriteContents(package.VirtualEnvironment.Filesystem.Root, this, saveOptions, progressCallback))
            {
                ReportProgress(100, AppVPackageSavePhase.PackageSavingEnd);
                return false;
            }
            ReportProgress(100, AppVPackageSavePhase.PackageSavingEnd);

            return true;
        }

        /// <summary>
        /// Undoes the identifier changes of the last SavePackage. PackageId is written back even
        /// when that save did not change it.
        /// </summary>
        internal void RestoreIdentifiers(AppVPackage package)
        {
            package.Properties.PackageId = originalPackageId;
            package.Properties.VersionId = originalVersionId;
            package.Properties.PackageVersion = originalPackageVersion;
        }
    }
}
