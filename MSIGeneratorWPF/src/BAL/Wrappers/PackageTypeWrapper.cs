/*
 * Lets the user pick an MSI package in a file dialog, adds it to the list of detected packages and
 * derives the matching transform path from it. AddNewBasicMsiFile opens the chosen file through
 * the MSI layer and fills its product data with FillPropertiesForFoundFile. It then inserts the
 * file at the top of the list unless an entry with that path is already there, stores it as the
 * vendor MSI in the general configuration and returns the .mst path, the name and the list index
 * through its ref parameters. It returns false when the dialog is cancelled or the facade comes
 * back null.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
  using Microsoft.Win32;
  using MSIGeneratorWPF.Collections;
  using System;
  using BusinessLayer.Configurations;
  using BusinessLayer.Common.Messaging;
  using BusinessLayer.Utils;
  using MSILayer;
  using System.Linq;
  using BusinessLayer.Helpers;
  using BusinessLayer;
  using Helpers;
  using ZetaLongPaths;

  public class PackageTypeWrapper : BasicWrapper
    {


        public bool AddNewBasicMsiFile(DispatchedObservableCollection<MonitoringFile> detectedMsi, ref string mstFilePath, ref string mstFileName, ref int selectedDetectedMsi, bool needAddErrorinLog = true)
        {
            // The dialog starts in the folder of the last vendor MSI, or in the folder of the diff
            // file location if none is set.
            var vendorMsiPath = string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) ? string.Empty : ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.VendorMsiFileName);
            if (string.IsNullOrEmpty(vendorMsiPath))
                vendorMsiPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);

            // A start folder longer than 250 characters is dropped, leaving the initial directory
            // empty.
            if (vendorMsiPath.Length > 250)
                vendorMsiPath = string.Empty;

            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                InitialDirectory = vendorMsiPath,
                Filter = "MSI Files(*.msi)|*.msi|All files(*.*)|*.*",
                Title = Messages.GetText("MST_FILE_DIALOG_DESCRIPTION")
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The chosen file is used in place, so the temp path and the original path are the
                // same.
                var foundMsiFile = new FileSystemMonitor.FoundFile
                {
                    IsMsi = true,
                    IsCopied = true,
                    TempPath = openFileDialog.FileName,
                    OriginalPath = openFileDialog.FileName,
                    OriginalName = ZlpPathHelper.GetFileNameFromFilePath(openFileDialog.FileName)
                };

                // The facade is disposed once the properties are read; when it is null, nothing is
                // added and the method returns false.
                using (var msi = MSILayer.Facade.CreateFacade(foundMsiFile.TempPath, true))
                {
                    if (msi == null)
                        return false;

                    FillPropertiesForFoundFile(foundMsiFile, msi);
                }

                // Looks for an entry whose temp path equals the chosen path, using a
                // case-sensitive comparison.
                var msiFile = detectedMsi.FirstOrDefault(el => string.Equals(el.TempMsiPath, foundMsiFile.TempPath));
                if (msiFile == null)
                    detectedMsi.Insert(0, new MonitoringFile{IsAddedDuringMonitoring = false, IsChecked = true, FoundMsiFile = foundMsiFile});

                // Either the new entry, now at index 0, or the existing entry becomes the vendor
                // MSI.
                GeneralConfiguration.VendorMsiFileName = msiFile == null ? detectedMsi[0].FoundMsiFile.TempPath : msiFile.FoundMsiFile.TempPath;

                // For example, C:\Pkg\App.msi gives C:\Pkg\App.mst and the name App.mst.
                mstFilePath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.VendorMsiFileName, ".mst");
                mstFileName = ZlpPathHelper.GetFileNameFromFilePath(mstFilePath);
                selectedDetectedMsi = msiFile == null ? 0 : detectedMsi.IndexOf(msiFile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads each property by name from the package, but only fills those still null, so values
        /// set earlier are kept.
        /// </summary>
        public void FillPropertiesForFoundFile(FileSystemMonitor.FoundFile foundMsiFile, Facade msiFacade)
        {
            if (foundMsiFile.ProductCode == null)
                foundMsiFile.ProductCode = msiFacade.GetProperty("ProductCode");

            if (foundMsiFile.UpgradeCode == null)
                foundMsiFile.UpgradeCode = msiFacade.GetProperty("UpgradeCode");

            if (foundMsiFile.ProductName == null)
                foundMsiFile.ProductName = msiFacade.GetProperty("ProductName");

            if (foundMsiFile.Manufacturer == null)
                foundMsiFile.Manufacturer = msiFacade.GetProperty("Manufacturer");

            if (foundMsiFile.ProductVersion == null)
                foundMsiFile.ProductVersion = msiFacade.GetProperty("ProductVersion");

            if (foundMsiFile.ProductLanguage == null)
                foundMsiFile.ProductLanguage = msiFacade.GetProperty("ProductLanguage");
        }
    }
}
