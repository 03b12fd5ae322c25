/*
 * Tracks one logo image: the user's source file and the place it must be copied to under
 * AppX\Assets\<application id> beside the diff file. Assigning AbsolutePath computes the target
 * name and its relative path. CopyImage later copies the source there and points both paths at the
 * copy. CheckNeedToCopy compares the current absolute path with the one derived from the stored
 * relative path, so an unchanged logo is not copied again.
 */
using BusinessLayer.Configurations;
using DataLayer;
using VALVINEX.Common.Logging;
using System;
using System.Linq;
using ZetaLongPaths;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppxLogoFilesNameContainer
    {
        private string _relativePath;
        private string _absolutePath;
        private LogoTypeInfo _logoType;
        private string _applicationId;
        public readonly string assetsFolderPath;
        public readonly string applicationFolderPath;
        private string extension;
        private string targetFilePath;
        private string targetFileRelativePath;


        public AppxLogoFilesNameContainer(
            string relativePath,
            LogoTypeInfo logoType,
            string applicationId)
        {
            _relativePath = relativePath;
            // Sets the field directly rather than through AbsolutePath. As a result targetFilePath
            // and targetFileRelativePath stay null, and CheckNeedToCopy is false until a new path
            // is assigned. A null or empty relative path gives a null absolute path.
            _absolutePath = CreateAbsolutePath(_relativePath);
            _logoType = logoType;
            _applicationId = applicationId;
            assetsFolderPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "AppX/Assets");
            applicationFolderPath = ZlpPathHelper.Combine(assetsFolderPath, _applicationId);
        }

        public LogoTypeInfo LogoTypeInfo
        {
            get { return _logoType; }
        }

        public string CreateVFSFileName()
        {
            return CreateVFSFileNameByFileName(AbsolutePath);
        }

        private string CreateVFSFileNameByFileName(string fileName)
        {
            var sourceFileInfo = new ZlpFileInfo(fileName);
            // The name is the logo type's file name, then the scale suffix, then the source's
            // extension. For example, LogoFileName "Logo" with a ".png" source gives
            // "Logo.scale-100.png".
            return _logoType.LogoFileName + _logoType.ScaleInfo.FileSuffix + sourceFileInfo.Extension;
        }

        public string CreateManifestFileName()
        {
            return CreateVFSFileName();
        }

        private string CreateAbsolutePath(string relativePath)
        {
            string result = null;
            if (!string.IsNullOrEmpty(relativePath))
            {
                result = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), relativePath);
            }
            return result;
        }


        public string AbsolutePath
        {
            get
            {
                return _absolutePath;
            }
            // Empty input clears the target values. Otherwise the target is Assets\<application
            // id>\<VFS name>, and its relative path is taken from the diff file's folder.
            set
            {
                _absolutePath = value;

                if (string.IsNullOrEmpty(_absolutePath))
                {
                    extension = null;
                    targetFilePath = null;
                    targetFileRelativePath = null;
                    return;
                }
                string targetFileName = CreateVFSFileNameByFileName(AbsolutePath);
                targetFilePath = ZlpPathHelper.Combine(applicationFolderPath, targetFileName);
                targetFileRelativePath =
                    ZlpPathHelper.GetRelativePath(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), targetFilePath);
            }
        }

        public string TargetFileRelativePath
        {
            get { return targetFileRelativePath; }
        }

        public bool CheckNeedToCopy()
        {
            return !string.Equals(_absolutePath, CreateAbsolutePath(_relativePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public bool CopyImage()
        {
            if (!CheckNeedToCopy())
            {
                return true;
            }

            // An empty path means the logo was removed. The container forgets its relative path
            // and reports success without touching any file.
            if (string.IsNullOrEmpty(_absolutePath))
            {
                _relativePath = null;
                return true;
            }

            try
            {
                var assetsFolder = new ZlpDirectoryInfo(assetsFolderPath);
                if (!assetsFolder.Exists)
                {
                    assetsFolder.Create();
                }

                var applicationFolder = new ZlpDirectoryInfo(applicationFolderPath);

                if (!applicationFolder.Exists)
                {
                    applicationFolder.Create();
                }
                else
                {
                    try
                    {
                        // Deletes every file in the application folder with the target's base name
                        // and any extension, so replacing a .png with a .jpg does not leave the
                        // old image behind. Failures here are logged at Debug, and the copy still
                        // goes ahead.
                        var existFileName = ZlpPathHelper.GetFileNameWithoutExtension(targetFilePath);

                        applicationFolder.GetFiles(existFileName + ".*").ToList().ForEach(fileToDelete =>
                        {
                            fileToDelete.Delete();
                        });
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Debug, e, "Unable to delete logo files!");
                    }
                }

                // Overwrites any existing target. Afterwards both paths point at the copy, so
                // CheckNeedToCopy returns false until AbsolutePath changes again.
                ZlpIOHelper.CopyFile(_absolutePath, targetFilePath, true);
                _absolutePath = targetFilePath;
                _relativePath = TargetFileRelativePath;
                return true;
            }
            catch (Exception e)
            {
                // Folder creation and the copy report failure here as false. Both paths keep their
                // old values because they are updated only after a successful copy.
                Logger.Log(LogLevel.Debug, e, "Unable to copy '" + AbsolutePath + "' file to '" + targetFilePath + "' path!");
                return false;
            }
        }
    }
}
