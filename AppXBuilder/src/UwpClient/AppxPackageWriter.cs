/*
 * Packs the files under a source directory into a single package file through the Windows AppX
 * packaging COM API. WritePackage creates the factory, an output file stream, a SHA-256 hash
 * setting and a package writer. WriteContent then walks the directory tree, and WriteFile adds
 * each file as payload. The manifest is skipped as payload and passed last to the writer's Close,
 * which completes the package, and the finally block releases the COM objects. HRESULT failures go
 * through UwpHelper, which turns them into AppXPackageWriterException using event log entries
 * written since the build start time.
 */
using System;
using System.Collections.Generic;

using BusinessLayer.Common;
using BaseConverter = BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Messaging;

using VALVINEX.Common.Logging;

using ZetaLongPaths;

namespace AppXBuilder.UwpClient
{
    /// <summary>
    /// Pack/Unpack AppX (MSIX) or AppXBundle (MSIXBundle)
    /// </summary>
    public class AppxPackageWriter
    {
        private const string manifestFileName = "AppxManifest.xml";

        /// <summary>
        /// Root of the tree being packed. Payload names are built by cutting this prefix off each
        /// enumerated full path, so it must match the form of those paths.
        /// </summary>
        private string packageRoot;

        private readonly string outputFileName;

        private Action<BaseConverter.ConversionProgressEventArgs> onConversionProgressChanged;

        public AppxPackageWriter(string sourceDirectory, string outputFileName, Action<BaseConverter.ConversionProgressEventArgs> onProgressChangedCallBack)
        {
            this.packageRoot = sourceDirectory;
            this.outputFileName = outputFileName;
            this.onConversionProgressChanged = onProgressChangedCallBack;
        }

        /// <summary>
        /// Returns true when packaging completes. Every failure surfaces as an exception, so false
        /// is never returned. The order matters: the writer needs the output stream and hash method
        /// before payload is added, and Close with the manifest must come after all payload.
        /// </summary>
        public bool WritePackage()
        {
            System.Runtime.InteropServices.ComTypes.IStream outputStream = null;
            IAppxFactory appxFactory = null;
            IAppxPackageWriter packageWriter = null;
            object packageFactory = null;
            System.Runtime.InteropServices.ComTypes.IStream manifestStream = null;

            try
            {
                // UwpHelper uses this time to ignore event log errors recorded before this build.
                DateTime buildStart = DateTime.Now;

                // Create IAppxFactory object
                NativeMethods.CoCreateInstance(
                    Guids.AppxFactory,
                    null,
                    (uint)ClsCtx.CLSCTX_INPROC_SERVER,
                    Guids.IAppxFactory,
                    out packageFactory);
                appxFactory = (IAppxFactory)packageFactory;

                // Create output stream
                var fileInfo = new ZlpFileInfo(this.outputFileName);
                // Removes any earlier output before the stream is opened with create semantics.
                fileInfo.Delete();

                int errorResult = (int)NativeMethods.SHCreateStreamOnFileEx(
                    this.outputFileName,
                    STGM_CONSTANTS.STGM_WRITE | STGM_CONSTANTS.STGM_SHARE_EXCLUSIVE | STGM_CONSTANTS.STGM_CREATE,
                    0,
                    true,  /* create new instance of file (file won't be created until stream is operated on) */
                    null,
                    ref outputStream);

                if (errorResult != 0)
                {
                    throw new Exception(string.Format(
                        "SHCreateStreamOnFileEx failed on {0}; HResult: {1}", this.outputFileName, errorResult));
                }

                // Create hashMethod instance (Sha256)
                object hashInstance;
                // The packaging API takes the hash algorithm as an IUri, and this XML Encryption
                // identifier selects SHA-256.
                errorResult = (int)NativeMethods.CreateUri(
                    "http://www.w3.org/2001/04/xmlenc#sha256",
                    CreateUriFlags.CREATE_CANONICALIZE,
                    IntPtr.Zero,
                    out hashInstance);

                if (errorResult != 0)
                {
                    throw new Exception(string.Format("CreateUri failed; HResult: {0}", errorResult));
                }

                IUri hashMethod = hashInstance as IUri;

                // Create new package
                APPX_PACKAGE_SETTINGS appxSettings = new APPX_PACKAGE_SETTINGS()
                {
                    forceZip32 = true,
                    hashMethod = hashMethod,
                };

                // The settings request a 32-bit ZIP container and the SHA-256 hash method. The
                // writer keeps writing into outputStream until Close.
                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => appxFactory.CreatePackageWriter(outputStream, ref appxSettings, out packageWriter),
                    $"CreatePackageWriter failed;",
                    buildStart);

                // Adds every payload file from packageRoot down, with the manifest excluded.
                this.WriteContent(packageWriter, packageRoot, buildStart);

                // Write footprint files
                errorResult = (int)NativeMethods.SHCreateStreamOnFileEx(
                    ZlpPathHelper.Combine(packageRoot, manifestFileName),
                    STGM_CONSTANTS.STGM_SHARE_EXCLUSIVE,
                    0,
                    false,  // file should already exist
                    null,
                    ref manifestStream);

                if (errorResult != 0)
                {
                    throw new Exception(string.Format(
                        "SHCreateStreamOnFileEx failed on {0}; HResult: {1}", ZlpPathHelper.Combine(packageRoot, manifestFileName), errorResult));
                }

                // Close takes the manifest as a stream and finishes the package. Until it
                // succeeds, the output file is incomplete.
                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => packageWriter.Close(manifestStream),
                    $"Close package writer failed on {ZlpPathHelper.Combine(packageRoot, manifestFileName)};",
                    buildStart);
            }
            finally
            {
                // COM objects are released in reverse order of creation. Each null check skips an
                // object that was never created because an earlier step threw.
                if (manifestStream != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(manifestStream);
                }

                if (packageWriter != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(packageWriter);
                }

                if (outputStream != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(outputStream);
                }

                if (appxFactory != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(appxFactory);
                }

                if (packageFactory != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(packageFactory);
                }
            }

            return true;
        }

        /// <summary>
        /// Depth-first walk: the files in a folder are added before its subfolders are visited, all
        /// under the same start time.
        /// </summary>
        private void WriteContent(IAppxPackageWriter packageWriter, string sourceDirectory, DateTime packageLaunchTime)
        {
            foreach (var file in ZlpIOHelper.GetFiles(sourceDirectory, "*.*"))
            {
                this.WriteFile(packageWriter, file.FullName, packageLaunchTime);
            }

            foreach (var directory in ZlpIOHelper.GetDirectories(sourceDirectory, "*"))
            {
                this.WriteContent(packageWriter, directory.FullName, packageLaunchTime);
            }
        }

        /// <summary>
        /// Adds one file under its path relative to packageRoot. An open failure or an unexpected
        /// error only skips the file, so the package can still be built without it. Only
        /// AppXPackageWriterException stops the build.
        /// </summary>
        private void WriteFile(IAppxPackageWriter packageWriter, string filePath, DateTime packageLaunchTime)
        {
            // This is a case-insensitive substring match, so any path containing
            // 'appxmanifest.xml', including in a folder name or a longer file name, is skipped.
            if (filePath.ToLower().Contains(manifestFileName.ToLower()))
            {
                // skip old manifest
                return;
            }

            System.Runtime.InteropServices.ComTypes.IStream fileInputStream = null;
            try
            {
                // Create input stream for payload file
                var fileInfo = new ZlpFileInfo(filePath);
                // The mode is read with exclusive sharing (no write flag), and the file must
                // already exist.
                uint fileResult = NativeMethods.SHCreateStreamOnFileEx(filePath, STGM_CONSTANTS.STGM_SHARE_EXCLUSIVE, 0, false/* file should already exist */, null, ref fileInputStream);

                // If the file name is too long... Skip adding to the package
                if (fileResult != 0)
                {
                    string logMessage = string.Format("SHCreateStreamOnFileEx failed on file <{0}> with HResult {1}", filePath, fileResult);

                    Logger.Log(LogLevel.Information, logMessage);
                    // Reports the skip as FAILED to the callback but does not throw.
                    this.onConversionProgressChanged(new BaseConverter.ConversionProgressEventArgs(string.Format(Messages.GetText("AppXSkipFileWithLongPath"), fileInfo.Name, filePath), BaseConverter.ProgressMessageType.FAILED));
                    return;
                }

                // Add file to the new package
                string fileRelativePath = filePath.Remove(0, this.packageRoot.Length).TrimStart(ZlpPathHelper.DirectorySeparatorChar);
                // The relative name cuts packageRoot off the front and trims leading separators.
                // For example, root C:\pkg and file C:\pkg\Assets\logo.png give Assets\logo.png.
                // It is stored as octet-stream with normal compression.
                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => packageWriter.AddPayloadFile(fileRelativePath, "application/octet-stream", APPX_COMPRESSION_OPTION.APPX_COMPRESSION_OPTION_NORMAL, fileInputStream),
                    $"AddPayloadFile failed on {filePath};",
                    packageLaunchTime);
            }
            catch (AppXPackageWriterException)
            {
                // Rethrown so a packaging API failure aborts the whole package instead of being
                // swallowed by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Failed to write file to package: " + filePath);
            }
            finally
            {
                if (fileInputStream != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fileInputStream);
                }
            }
        }
    }
}
