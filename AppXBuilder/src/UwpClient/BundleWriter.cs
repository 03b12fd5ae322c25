/*
 * Builds a bundle from package files that are already built and all sit under one folder. The
 * constructor checks the arguments and parses the version, and BuildBundle does the work.
 * BuildBundle creates the COM bundle factory and replaces any existing output file with a new
 * stream. It then turns the version into a 64-bit value, opens a bundle writer, adds each package
 * through WriteFile and closes the writer. AppXPackageWriterException aborts the build, while
 * other per-file failures only skip that package and are reported through the progress callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using BusinessLayer.Common;
using BaseConverter = BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Messaging;

using VALVINEX.Common.Logging;

using ZetaLongPaths;

namespace AppXBuilder.UwpClient
{
    /// <summary>
    /// Combines already built package files into one bundle with the given bundle version.
    /// </summary>
    public class BundleWriter
    {
        /// <summary>
        /// Full package paths, added to the bundle in list order.
        /// </summary>
        private List<string> packageFileToAdd;
        private string outputBundleFileName;
        /// <summary>
        /// Its length is stripped from the front of each package path to get the package's name
        /// inside the bundle.
        /// </summary>
        private string directoryWithPackages;
        private Action<BaseConverter.ConversionProgressEventArgs> onConversionProgressChanged;
        /// <summary>
        /// Parsed in the constructor, so a malformed version string fails before any file is
        /// touched.
        /// </summary>
        private Version version;

        /// <summary>
        /// Null checks run in parameter order, and a null version string makes the Version
        /// constructor throw as well.
        /// </summary>
        public BundleWriter(List<string> packageFileToAdd, string outputBundleFileName, string directoryWithPackages, Action<BaseConverter.ConversionProgressEventArgs> onProgressChangedCallBack, string version)
        {
            if (packageFileToAdd == null)
            {
                throw new ArgumentNullException(nameof(packageFileToAdd));
            }

            if (outputBundleFileName == null)
            {
                throw new ArgumentNullException(nameof(outputBundleFileName));
            }

            if (directoryWithPackages == null)
            {
                throw new ArgumentNullException(nameof(directoryWithPackages));
            }

            this.packageFileToAdd = packageFileToAdd;
            this.outputBundleFileName = outputBundleFileName;
            this.directoryWithPackages = directoryWithPackages;
            onConversionProgressChanged = onProgressChangedCallBack ?? throw new ArgumentNullException(nameof(onProgressChangedCallBack));
            // Throws if the version string is not a valid System.Version.
            this.version = new Version(version);

            // An empty list passes this check unchanged.
            foreach (var file in packageFileToAdd)
            {
                // This is a substring test, so each file path must include the folder text; the
                // later Remove assumes the folder is the prefix.
                if (!file.Contains(directoryWithPackages))
                {
                    throw new ArgumentException($"All files should be located in {directoryWithPackages} folder!");
                }
            }
        }

        /// <summary>
        /// Throws when the output stream cannot be created or the packaging API reports a failure,
        /// but a package that cannot be opened is only skipped.
        /// </summary>
        public void BuildBundle()
        {
            System.Runtime.InteropServices.ComTypes.IStream outputStream = null;
            IAppxBundleFactory bundleFactory = null;
            IAppxBundleWriter bundleWriter = null;
            object packageFactory = null;

            try
            {
                // Passed to every API call so that error lookup in the event log ignores entries
                // written before this build began.
                DateTime buildStart = DateTime.Now;

                NativeMethods.CoCreateInstance(BundleGuids.AppxBundleFactoryGuid, null, (uint)ClsCtx.CLSCTX_INPROC_SERVER, BundleGuids.IAppxBundleFactoryGuid, out packageFactory);
                bundleFactory = (IAppxBundleFactory)packageFactory;

                // Any previous bundle at the output path is removed before the new stream is
                // opened.
                if (ZlpIOHelper.FileExists(this.outputBundleFileName))
                {
                    ZlpIOHelper.DeleteFile(this.outputBundleFileName);
                }

                // STGM_CREATE together with exclusive write access gives a new, empty output
                // stream.
                uint errorResult = NativeMethods.SHCreateStreamOnFileEx(
                    this.outputBundleFileName,
                    STGM_CONSTANTS.STGM_WRITE | STGM_CONSTANTS.STGM_SHARE_EXCLUSIVE | STGM_CONSTANTS.STGM_CREATE,
                    0,
                    true,  /* create new instance of file (file won't be created until stream is operated on) */
                    null,
                    ref outputStream);

                // A non-zero HRESULT here aborts the build before any bundle writer exists.
                if (errorResult != 0)
                {
                    throw new Exception(string.Format(
                        "SHCreateStreamOnFileEx failed on {0}; HResult: {1}", this.outputBundleFileName, errorResult));
                }

                // A version given with only two or three parts leaves Build or Revision at -1, and
                // those values are then cast to UInt64 in GetVersionForApi.
                ulong versionLong = UwpHelper.GetVersionForApi(new Version(version.ToString()));

                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => bundleFactory.CreatePackageWriter(outputStream, versionLong, out bundleWriter),
                    $"CreatePackageWriter failed;",
                    buildStart);

                // A skipped package leaves it out of the bundle, and the loop carries on with the
                // next one.
                foreach (var file in this.packageFileToAdd)
                {
                    this.WriteFile(bundleWriter, file, buildStart);
                }

                // Close finishes the bundle, so it must run only after every package has been
                // added.
                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => bundleWriter.Close(),
                    $"Close package writer failed;",
                    buildStart);
            }
            finally
            {
                // The writer is released before its output stream and the factories last, and each
                // object only if it was created, so an early failure releases just what exists.
                if (bundleWriter != null)
                {
                    Marshal.FinalReleaseComObject(bundleWriter);
                }

                if (outputStream != null)
                {
                    Marshal.FinalReleaseComObject(outputStream);
                }

                if (bundleFactory != null)
                {
                    Marshal.FinalReleaseComObject(bundleFactory);
                }

                if (packageFactory != null)
                {
                    Marshal.FinalReleaseComObject(packageFactory);
                }
            }
        }

        private void WriteFile(IAppxBundleWriter bundleWriter, string filePath, DateTime bundleLaunchTime)
        {
            System.Runtime.InteropServices.ComTypes.IStream fileInputStream = null;
            try
            {
                // Create input stream for payload file
                ZlpFileInfo fileInfo = new ZlpFileInfo(filePath);
                // Opens the package for shared-exclusive reading and fails instead of creating the
                // file if it is missing.
                uint fileResult = NativeMethods.SHCreateStreamOnFileEx(filePath, STGM_CONSTANTS.STGM_SHARE_EXCLUSIVE, 0, false/* file should already exist */, null, ref fileInputStream);

                // if the file name is too long... Skip adding to the package
                if (fileResult != 0)
                {
                    string logMessage = string.Format("SHCreateStreamOnFileEx failed on file <{0}> with HResult {1}", filePath, fileResult);

                    Logger.Log(LogLevel.Information, logMessage);
                    this.onConversionProgressChanged(new BaseConverter.ConversionProgressEventArgs(string.Format(Messages.GetText("AppXSkipFileWithLongPath"), fileInfo.Name, filePath), BaseConverter.ProgressMessageType.FAILED));
                    return;
                }

                // Add file to the new package
                string fileRelativePath = filePath.Remove(0, this.directoryWithPackages.Length).TrimStart(ZlpPathHelper.DirectorySeparatorChar);
                // For example, folder "C:\out" and file "C:\out\App_x64.appx" give the name
                // "App_x64.appx", since the folder prefix and the leading separator are removed.
                UwpHelper.ProcessAppXActionWithErrorHandling(
                    () => bundleWriter.AddPayloadPackage(fileRelativePath, fileInputStream),
                    $"AddPayloadFile failed on {filePath};",
                    bundleLaunchTime);
            }
            catch (AppXPackageWriterException)
            {
                // An error the event log could explain stops the whole bundle instead of skipping
                // this package.
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the package writer, this also reports the skipped file to the progress
                // callback.
                Logger.Log(LogLevel.Error, ex, "Failed to write file to package: " + filePath);
                this.onConversionProgressChanged(new BaseConverter.ConversionProgressEventArgs($"Failed to write file to package: {filePath}. Error:{ex.Message}", BaseConverter.ProgressMessageType.FAILED));
            }
            finally
            {
                // The per-file stream is released on success, on skip and on error alike.
                if (fileInputStream != null)
                {
                    Marshal.FinalReleaseComObject(fileInputStream);
                }
            }
        }
    }
}
