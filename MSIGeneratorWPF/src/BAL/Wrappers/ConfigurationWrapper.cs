using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.UI.Settings;
using MSIGeneratorWPF.UI.Windows;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI;
using ZetaLongPaths;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Wrapper class for the Configuration form.
    /// </summary>
    public class ConfigurationWrapper : BasicWrapper
    {
        #region Variables
        private bool isBusy;
        private string progressMessage;

        private string defaultProfileName;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationWrapper" /> class.
        /// </summary>
        public ConfigurationWrapper()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationWrapper" /> class.
        /// </summary>
        /// <param name="model">Configuration view model.</param>
        public ConfigurationWrapper(ConfigurationViewModel model)
        {
            ConfigModel = model;
            model.PropertyChanged += WrapperPropertyChanged;
            // Captured once, at construction, and compared on OK to decide whether the main
            // window's profile list needs refreshing.
            defaultProfileName = model?.SelectedDefaultProfile?.Name;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; OnPropertyChanged("IsBusy"); }
        }

        /// <summary>
        /// Gets or sets the progress message.
        /// </summary>
        /// <value>
        /// The progress message.
        /// </value>
        public string ProgressMessage
        {
            get { return progressMessage; }
            set { progressMessage = value; OnPropertyChanged("ProgressMessage"); }
        }

        /// <summary>
        /// Gets the run explorer at command.
        /// </summary>
        /// <value>
        /// The run explorer at command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand RunExplorerAtCommand => new BaseCommand(RunExplorerAt);

        /// <summary>
        /// Gets the select ThinApp folder command.
        /// </summary>
        /// <value>
        /// The select ThinApp folder command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand ButtonSelectThiAppExeCommand => new BaseCommand(ButtonSelectThiAppExe);

        /// <summary>
        /// Gets the select package folder command.
        /// </summary>
        /// <value>
        /// The select package folder command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand SelectPackageFolderCommand => new BaseCommand(SelectPackageFolder);

        /// <summary>
        /// Gets the edit profile command.
        /// </summary>
        /// <value>
        /// The edit profile command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand EditProfileCommand => new BaseCommand(EditProfileButtonClick);

        /// <summary>
        /// Gets the remove profile command.
        /// </summary>
        /// <value>
        /// The remove profile command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand RemoveProfileCommand => new BaseCommand(RemoveProfileButtonClick);

        /// <summary>
        /// Gets the copy profile command.
        /// </summary>
        /// <value>
        /// The copy profile command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand CopyProfileCommand => new BaseCommand(CopyProfileButtonClick);

        /// <summary>
        /// Gets the add profile command.
        /// </summary>
        /// <value>
        /// The add profile command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand AddProfileCommand => new BaseCommand(AddProfileButtonClick);

        /// <summary>
        /// Gets the add exlcution list command.
        /// </summary>
        /// <value>
        /// The add exlcution list command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand AddExcCommand => new BaseCommand(AddExcButtonClick);

        /// <summary>
        /// Gets the rename exlcution list command.
        /// </summary>
        /// <value>
        /// The rename exlcution list command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand RenameExcCommand => new BaseCommand(RenameExcButtonClick);

        /// <summary>
        /// Gets the remove exlcution list command.
        /// </summary>
        /// <value>
        /// The remove exlcution list command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand RemoveExcCommand => new BaseCommand(RemoveExcButtonClick);

        /// <summary>
        /// Gets the edit exlcution list command.
        /// </summary>
        /// <value>
        /// The edit exlcution list command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand EditExcCommand => new BaseCommand(EditExcButtonClick);

        /// <summary>
        /// Gets the select snapshot folder command.
        /// </summary>
        /// <value>
        /// The select snapshot folder command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand SelectSnapshotFolderCommand => new BaseCommand(SelectSnapshotFolderButtonClick);

        /// <summary>
        /// Gets the select profiles folder command.
        /// </summary>
        /// <value>
        /// The select profiles folder command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By desing")]
        public ICommand SelectProfilesFolderCommand => new BaseCommand(SelectProfilesFolderButtonClick);

        /// <summary>
        /// Gets the os select exclusion files folder command.
        /// </summary>
        /// <value>
        /// The os select exclusion files folder command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand OsSelectExcFilesFolderCommand => new BaseCommand(OsSelectExcFilesFolderButtonClick);

        /// <summary>
        /// Gets the application setting reg exp command.
        /// </summary>
        /// <value>
        /// The application setting reg exp command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand AppSettingRegExpCommand => new BaseCommand(AppSettingRegExpButtonClick);

        /// <summary>
        /// Gets the ini files reg exp command.
        /// </summary>
        /// <value>
        /// The ini files reg exp command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand IniFilesRegExpCommand => new BaseCommand(IniFilesRegExpButtonClick);

        /// <summary>
        /// Gets the cancel button command.
        /// </summary>
        /// <value>
        /// The cancel button command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand CancelButtonCommand => new BaseCommand(CancelButtonClick);

        /// <summary>
        /// Gets the apply button command.
        /// </summary>
        /// <value>
        /// The apply button command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand ApplyButtonCommand => new BaseCommand(ApplyButtonClick);

        /// <summary>
        /// Gets the ok button command.
        /// </summary>
        /// <value>
        /// The ok button command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand OkButtonCommand => new BaseCommand(OkButtonClick);

        /// <summary>
        /// Gets the close window command.
        /// </summary>
        /// <value>
        /// The close window command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand CloseWindowCommand => new BaseCommand(CloseWindow);

        /// <summary>
        /// Gets the profile folder lost focus command.
        /// </summary>
        /// <value>
        /// The profile folder lost focus command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand ProfileFolderLostFocusCommand => new BaseCommand(ProfileFolderLostFocus);

        /// <summary>
        /// Gets the max ini file size lost focus command.
        /// </summary>
        /// <value>
        /// The max ini file size lost focus command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand MaxIniFileSizeLostFocusCommand => new BaseCommand(MaxIniFileSizeLostFocus);

        /// <summary>
        /// Gets the max registry string lost focus command.
        /// </summary>
        /// <value>
        /// The max registry string lost focus command.
        /// </value>
        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers", Justification = "By design")]
        public ICommand MaxRegLostFocusCommand => new BaseCommand(MaxRegLostFocus);

        #region ConfigurationViewModel
        /// <summary>
        /// Gets the configuration model.
        /// </summary>
        /// <value>
        /// The configuration model.
        /// </value>
        public ConfigurationViewModel ConfigModel { get; private set; }
        #endregion ConfigurationViewModel
        #endregion Properties

        #region Command methods

        private void AddExcButtonClick(object arg)
        {
            // Exit if folder doesn't exist
            if (!ExclusionFolderExist())
            {
                return;
            }

            // Prepare the subdialog for creating an exclusion file
            ConfigModel.SelectedExcList = null;
            // The cleared selection and IsAdd stay set even if the name dialog is cancelled.
            ConfigModel.IsAdd = true;
            ValueEditWindow win = new ValueEditWindow(
                Messages.GetText("CRTEXLLIST_TITLE"),
                Messages.GetText("CRTEXLLIST_LABEL"),
                "",
                Messages.GetText("MessageBtnCreate"))
            {
                IsFileNameChecked = true,
                IsExclNameChecked = true
            };

            // Open the subdialog for entering an exclusion file name
            if (!win.ShowDialog().GetValueOrDefault() ||
                string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
            {
                // Cancel or an empty name ends here, before any file is written.
                return;
            }

            string name = GeneralConfiguration.EditedValue;
            // Any ".exl" suffix is stripped ignoring case, so "Foo.EXL" and "Foo" both give name
            // "Foo" and file "Foo.exl", never "Foo.exl.exl".
            if (name.ToLower().EndsWith(".exl"))
            {
                name = name.Substring(0, name.Length - ".exl".Length);
            }
            string excfileName = name + ".exl";

            // Create empty exclusion file
            XDocument xDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            // A new list starts with priority "0" and an empty items element.
            XElement xElm = new XElement("excl_incl", new XAttribute("priority", "0"));
            xElm.Add(new XElement("items"));
            xDoc.AddFirst(xElm);

            // CreateAlways replaces an existing file of the same name with the empty list. The
            // long-path handle allows paths beyond the usual length limit.
            using (FileStream outStream = new FileStream(ZlpIOHelper.CreateFileHandle(
                ZlpPathHelper.Combine(ConfigModel.ExclusionFolder, excfileName),
                ZetaLongPaths.Native.CreationDisposition.CreateAlways,
                ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite,
                ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write), FileAccess.Write))
            {
                xDoc.Save(outStream);
            }

            // Update the list
            ConfigModel.UpdateExcList();
            // This relies on UpdateExcList having picked up the new file; First throws if no entry
            // has that name.
            ConfigModel.SelectedExcList = ConfigModel.ExcLists.First(exlList => exlList.Name == name);
            // The shared edited value is reset, so the emptiness check in the next add or rename
            // does not see this name.
            GeneralConfiguration.EditedValue = "";

            // Open the subdialog for editing paths for includes and excludes
            Pools.Show(FormName.StandardExclusionFileAddEdit);
        }

        private void RenameExcButtonClick(object arg)
        {
            if (ConfigModel.SelectedExcList == null)
            {
                return;
            }

            // Exit if folder doesn't exist
            if (!ExclusionFolderExist())
            {
                return;
            }

            // Prepare the subdialog for renaming an exclusion file
            ConfigModel.IsAdd = false;
            ValueEditWindow win = new ValueEditWindow(
                Messages.GetText("RENEXLLIST_TITLE"),
                Messages.GetText("RENEXLLIST_LABEL"),
                ConfigModel.SelectedExcList.Name,
                Messages.GetText("valueedit_btnSave"))
            {
                IsFileNameChecked = true,
                IsExclNameChecked = true
            };

            // Open the subdialog for entering a new exclusion file name
            if (!win.ShowDialog().GetValueOrDefault() ||
                string.IsNullOrEmpty(GeneralConfiguration.EditedValue))
            {
                return;
            }

            string name = GeneralConfiguration.EditedValue;
            // The same suffix handling as in add: "Old.exl" and "Old" both become name "Old".
            if (name.ToLower().EndsWith(".exl"))
            {
                name = name.Substring(0, name.Length - ".exl".Length);
            }
            string excfileName = name + ".exl";

            // The collection entry is looked up by the selected name; this entry is the one whose
            // path and name are updated.
            ExcList exlist = ConfigModel.ExcLists.First(exlList => exlList.Name == ConfigModel.SelectedExcList.Name);
            ZlpDirectoryInfo old = new ZlpDirectoryInfo(ConfigModel.SelectedExcList.Path);
            string excPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(ConfigModel.SelectedExcList.Path),
                excfileName);

            // Compared ignoring case, so a name that differs only in case (e.g. "Base" to "base")
            // gives equal paths. The file then keeps its old name on disk and only the list entry
            // changes. Otherwise the file is copied over any existing target, and the old file is
            // deleted afterwards.
            if (excPath.ToLower().CompareTo(exlist.Path.ToLower()) != 0)
            {
                ZlpIOHelper.CopyFile(old.FullName, excPath, true);
                ZlpIOHelper.DeleteFile(old.FullName);
            }

            exlist.Path = excPath;
            exlist.Name = name;
            GeneralConfiguration.EditedValue = "";
        }

        /// <summary>
        /// The confirmation is asked before the folder check, so a missing folder is only flagged
        /// after the user confirms.
        /// </summary>
        private void RemoveExcButtonClick(object arg)
        {
            // Open the warning confirmation popup to confirm profile deletion
            if (MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"),
                    Messages.GetText("CONFIRMATIO_REQUEST"),
                    false, true).ButtonClicked != MessageBoxResult.OK)
            {
                return;
            }

            // Exit if folder doesn't exist
            if (ConfigModel.SelectedExcList != null && ExclusionFolderExist())
            {
                // The file is deleted before the entry is removed from the list.
                ZlpIOHelper.DeleteFile(ConfigModel.SelectedExcList.Path);
                ConfigModel.ExcLists.Remove(ConfigModel.SelectedExcList);
            }
        }

        private void EditExcButtonClick(object arg)
        {
            if (ExclusionFolderExist())
            {
                Pools.Show(FormName.StandardExclusionFileAddEdit);
            }
        }

        /// <summary>
        /// This check has side effects: a missing folder shows the path hint and requests focus on
        /// the field, and an existing folder hides the hint.
        /// </summary>
        private bool ExclusionFolderExist()
        {
            ZlpDirectoryInfo dirOrigin = new ZlpDirectoryInfo(ConfigModel.ExclusionFolder);

            if (!dirOrigin.Exists)
            {
                ConfigModel.ExclPathVisible = true;
                ConfigModel.ExclusionFolderSetFocus = true;
                return false;
            }

            ConfigModel.ExclPathVisible = false;
            return true;
        }

        private void AddProfileButtonClick(object arg)
        {
            // Exit if folder doesn't exist
            if (ProfileFolderExist())
            {
                // Prepare the sub dialog for creating a new profile
                ConfigModel.SelectedProfile = null;
                // A null selection together with IsAdd opens the profile dialog for a new profile.
                ConfigModel.IsAdd = true;

                // Open the sub dialog for creating a new profile
                Pools.Show(FormName.ProfileSettings);
            }
        }

        private void CopyProfileButtonClick(object arg)
        {
            // Exit if folder doesn't exist
            if (ProfileFolderExist())
            {
                // Prepare the sub dialog for creating a new profile
                ConfigModel.IsCopy = true;

                // Open the sub dialog for creating a new profile
                Pools.Show(FormName.ProfileSettings);
            }
        }

        private void RemoveProfileButtonClick(object arg)
        {
            // Exit if folder doesn't exist
            if (ConfigModel.SelectedProfile != null && ProfileFolderExist())
            {
                // Open the warning confirmation popup to confirm profile deletion
                if (MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"),
                Messages.GetText("CONFIRMATIO_REQUEST"),
                false, true).ButtonClicked != MessageBoxResult.OK)
                {
                    return;
                }

                // Delete the profile
                ZlpIOHelper.DeleteFile(ConfigModel.SelectedProfile.Path);
                ConfigModel.Profiles.Remove(ConfigModel.SelectedProfile);
            }
        }

        private void EditProfileButtonClick(object arg)
        {
            // Exit if folder doesn't exist
            if (ProfileFolderExist())
            {
                // Prepare the sub dialog for editing a profile
                ConfigModel.IsCopy = false;
                // Both flags are cleared, so the dialog edits the currently selected profile.
                ConfigModel.IsAdd = false;

                // Open the sub dialog for editing a profile
                Pools.Show(FormName.ProfileSettings);
            }
        }

        /// <summary>
        /// Unlike the exclusion check, this only requests focus and shows no path hint.
        /// </summary>
        private bool ProfileFolderExist()
        {
            ZlpDirectoryInfo dirOrigin = new ZlpDirectoryInfo(ConfigModel.ProfileFolder);
            if (!dirOrigin.Exists)
            {
                ConfigModel.IsProfileFolderSetFocus = true;
                return false;
            }

            return true;
        }

        private void SelectSnapshotFolderButtonClick(object arg)
        {
            // If the Configuration.AppcpSnapshotFolder isn't set, then
            // Select the AppCapture Folder
            string initialFolder = ConfigModel.SnapShotFolder;
            if (string.IsNullOrEmpty(initialFolder))
            {
                // An unset snapshot folder starts the dialog at the application's Packages folder.
                initialFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            }

            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                InitialDirectory = initialFolder,
                Title = Messages.GetText("SNAP_FOLDER")
            };

            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            // The confirmation is asked only when the folder really changes, the old folder
            // exists, and it holds *.mgsn files either directly or in the setup-capture subfolder.
            // Cancelling keeps the old folder; nothing is moved here.
            if (!string.Equals(ConfigModel.SnapShotFolder, folderDialog.FileName) &&
                ZlpIOHelper.DirectoryExists(ConfigModel.SnapShotFolder) &&
                (ZlpIOHelper.GetFiles(ConfigModel.SnapShotFolder, "*.mgsn").Any() ||
                    ZlpIOHelper.GetFiles(ZlpPathHelper.Combine(ConfigModel.SnapShotFolder,
                        SnapshotConfiguration.SetupCaptureFolderName), "*.mgsn").Any()) &&
                ValvinexMessageBox.Show(
                    Messages.GetText("APP_NAME"), Messages.GetText("MoveSnapShotMessage"),
                    ValvinexMessageBoxButtons.OKCancel, ValvinexMessageBoxImage.Information) !=
                ValvinexMessageBoxResult.OK)
            {
                return;
            }

            // The chosen folder is created if it does not exist yet.
            ConfigModel.SnapShotFolder = folderDialog.FileName;
            if (!ZlpIOHelper.DirectoryExists(ConfigModel.SnapShotFolder))
            {
                ZlpIOHelper.CreateDirectory(ConfigModel.SnapShotFolder);
            }
        }

        private void SelectProfilesFolderButtonClick(object arg)
        {
            // If the Configuration.ProfileFolder isn't set, then
            // use the default Profiles folder
            string initialFolder = ConfigModel.ProfileFolder;
            if (string.IsNullOrEmpty(initialFolder))
            {
                initialFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            }
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                InitialDirectory = initialFolder,
                Title = Messages.GetText("PROF_FOLDER")
            };

            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            // The move prompt appears on every folder change, even if the same folder is picked
            // again. Only OK copies the profiles, and the new folder is set either way.
            if (ValvinexMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("PROF_FOLDER_MOVE"),
                                 ValvinexMessageBoxButtons.OKCancel, ValvinexMessageBoxImage.Information) ==
                ValvinexMessageBoxResult.OK &&
                !string.IsNullOrEmpty(ConfigModel.ProfileFolder) &&
                ZlpIOHelper.DirectoryExists(ConfigModel.ProfileFolder))
            {
                //Move all existing profiles to a Profile folder
                foreach (ZlpFileInfo fileData in ZlpIOHelper.GetFiles(ConfigModel.ProfileFolder, "*.profile"))
                {
                    // Profiles already present in the destination under the same file name are
                    // skipped, so the destination copy wins and the overwrite flag never takes
                    // effect. The originals stay in the old folder.
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(folderDialog.FileName, ZlpPathHelper.GetFileNameFromFilePath(fileData.FullName))))
                    {
                        ZlpIOHelper.CopyFile(fileData.FullName,
                                          ZlpPathHelper.Combine(folderDialog.FileName, ZlpPathHelper.GetFileNameFromFilePath(fileData.FullName)), true);
                    }
                }
            }


            ConfigModel.ProfileFolder = folderDialog.FileName;

            // Cleared before the reload, so the profile list starts without a default name from
            // the previous folder.
            GeneralConfiguration.DefaultProfileName = "";
            ConfigModel.UpdateProfiles();
        }

        private void OsSelectExcFilesFolderButtonClick(object arg)
        {
            // If the exclusion folder isn't set, then
            // use the default Filters folder
            string initialFolder = ConfigModel.ExclusionFolder;
            if (string.IsNullOrEmpty(initialFolder))
            {
                initialFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            }

            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                InitialDirectory = initialFolder,
                Title = Messages.GetText("OSEXCL_FOLDER")
            };

            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            // The move prompt is shown only when the folder changes and at least one exclusion
            // list is loaded. A cancelled prompt still switches the folder, with nothing copied.
            if ((ConfigModel.ExclusionFolder.CompareTo(folderDialog.FileName) != 0) &&
                 (ConfigModel.ExcLists.Count > 0) &&
                (ValvinexMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("OSEXCL_FOLDER_MOVE"),
                                 ValvinexMessageBoxButtons.OKCancel, ValvinexMessageBoxImage.Information) ==
                 ValvinexMessageBoxResult.OK))
            {
                //Move all existing exclusion files to a Exlusion folder
                foreach (ZlpFileInfo fileData in ZlpIOHelper.GetFiles(ConfigModel.ExclusionFolder, "*.exl"))
                {
                    if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(folderDialog.FileName, ZlpPathHelper.GetFileNameFromFilePath(fileData.FullName))))
                    {
                        // A failed copy is logged and reported per file, and the loop continues
                        // with the remaining files.
                        try
                        {
                            ZlpIOHelper.CopyFile(fileData.FullName, ZlpPathHelper.Combine(folderDialog.FileName,
                                ZlpPathHelper.GetFileNameFromFilePath(fileData.FullName)), true);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(LogLevel.Error, ex, ex.Message);
                            CommonDialogService dlgService = new CommonDialogService();
                            dlgService.ShowErrorMessageDialog(ex.Message);
                        }
                    }
                }
            }

            //Save the exclusion folder value
            ConfigModel.ExclusionFolder = folderDialog.FileName;
            // The path hint is hidden because a folder was just chosen.
            ConfigModel.ExclPathVisible = false;

            // The lists are reloaded from the newly set folder.
            ConfigModel.UpdateExcList();
        }

        /// <summary>
        /// Called when [click] event fires.
        /// </summary>
        /// <param name="arg">The arg.</param>
        private void AppSettingRegExpButtonClick(object arg)
        {
            // The list and type are set on the pooled wrapper before Show, so the dialog edits the
            // app-setting patterns.
            RegularExpressionListWrapper listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            if (listWrapper != null)
            {
                listWrapper.RegExps = ConfigModel.AppSettingRegExps;
                listWrapper.FormType = RegExpType.AppSetting;
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// Called when [click] event fires.
        /// </summary>
        /// <param name="arg">The arg.</param>
        private void IniFilesRegExpButtonClick(object arg)
        {
            // The same as the app-setting button, but for the INI file patterns.
            RegularExpressionListWrapper listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
            if (listWrapper != null)
            {
                listWrapper.RegExps = ConfigModel.IniFileRegExps;
                listWrapper.FormType = RegExpType.IniFile;
            }
            Pools.Show(FormName.RegularExpressionList);
        }

        /// <summary>
        /// Okay Button Click - applies and persists the configuration.
        /// </summary>
        /// <param name="arg"></param>
        private void OkButtonClick(object arg)
        {
            // A custom ThinApp path left blank falls back to the standard path. This runs before
            // the default-profile check, so it sticks even when OK then returns early.
            if(GeneralConfiguration.IsUseStandartThinAppPath == false && string.IsNullOrWhiteSpace(GeneralConfiguration.SelectedThinAppFolderPath))
            {
                GeneralConfiguration.IsUseStandartThinAppPath = true;
            }

            // Without a default profile, OK neither saves nor closes, and the window stays open.
            if (ConfigModel.SelectedDefaultProfile == null)
            {
                return;
            }
            // The pooled wrapper for this form is used, which ends in ConfigModel.Save.
            Pools.GetWrapper(FormName.Configuration).Persist();

            //Check here for restart
            if (ConfigModel.RestartOnExit)
            {
                //Restart
                try
                {
                    // The new instance is started before this one closes. If the start fails, a
                    // message is shown and the window is still closed. The profile-list refresh
                    // below is skipped on this path.
                    Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                }
                catch
                {
                    //Unable to restart
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                                        string.Format(Messages.GetText("RestartAppError"), Messages.GetText("APP_NAME")),
                                        false, false);
                }
                Pools.Close(null);
                return;
            }

            // If the configuration form has a access to instance of the AppCapture form
            // then need to update the  profile list display
            // If the selected default profile didn't change no need to update the UI.
            if ((Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper createMsiWrapper) &&
                (createMsiWrapper.ApplicationWrapper != null) &&
                (!string.Equals(defaultProfileName, ConfigModel.SelectedDefaultProfile.Name)))
            {
                // The profile list is refreshed only when the default profile name differs from
                // the one captured at construction.
                createMsiWrapper.ApplicationWrapper.UpdateProfileList(true);
            }
            Pools.Close(FormName.Configuration);
        }

        /// <summary>
        /// Apply button click.
        /// Persist the data.
        /// </summary>
        /// <param name="arg">The arg.</param>
        private void ApplyButtonClick(object arg)
        {
            if (ConfigModel.SelectedDefaultProfile == null)
            {
                return;
            }
            // Like OK, Apply saves nothing while no default profile is selected.
            Pools.GetWrapper(FormName.Configuration).Persist();
        }

        /// <summary>
        /// Called when [click] event fires.
        /// </summary>
        /// <param name="arg">The arg.</param>
        private void CancelButtonClick(object arg)
        {
            Pools.Close(FormName.Configuration);
        }

        private void ProfileFolderLostFocus(object arg)
        {
        }

        private void CloseWindow(object arg)
        {
            // Closing always refreshes the main profile list and the waiting form's exclusion
            // lists, whether or not anything was saved.
            if ((Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper createMsiWrapper) &&
                (createMsiWrapper.ApplicationWrapper != null))
            {
                createMsiWrapper.ApplicationWrapper.UpdateProfileList(false);
            }

            if (Pools.GetWrapper(FormName.WaitingForUserAction) is WaitingForUserActionWrapper waitWrap)
            {
                waitWrap.Context.UpdateExcList();
            }

            Pools.Close(FormName.Configuration);
        }

        private void MaxIniFileSizeLostFocus(object arg)
        {
            // Both size checks share FileSizeErrorVisible and IsSaveButtonEnabled with PathCheck,
            // so whichever check ran last decides. For example, a size of 0 disables saving, but a
            // later path change re-enables it if the paths are valid.
            ConfigModel.FileSizeErrorVisible = (ConfigModel.MaxIniFileSize == 0);
            ConfigModel.IsSaveButtonEnabled = (ConfigModel.MaxIniFileSize > 0);
        }

        private void MaxRegLostFocus(object arg)
        {
            ConfigModel.FileSizeErrorVisible = (ConfigModel.MaxRegStringVal == 0);
            ConfigModel.IsSaveButtonEnabled = (ConfigModel.MaxRegStringVal > 0);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Wrappers the property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void WrapperPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events without arguments are ignored.
            if (e == null)
            {
                return;
            }

            // Only the folder paths and the default profile trigger revalidation.
            switch (e.PropertyName)
            {
                case "SnapShotFolder":
                case "PackageFolder":
                case "ProfileFolder":
                case "SelectedDefaultProfile":
                case "ExclusionFolder":
                    PathCheck();
                    break;
            }
        }

        /// <summary>
        /// Checks the error conditions.
        /// </summary>
        public void PathCheck()
        {
            //Condition 1: If path is incorrect or not found, then display error message.
            bool isValid = true;

            // Every check runs even after an earlier failure, so each error flag reflects its own
            // field. Saving is enabled only if all of them pass.
            ConfigModel.IsSnapshotFolderError = !new ZlpDirectoryInfo(ConfigModel.SnapShotFolder).Exists;
            isValid &= ValidateControlData(ConfigModel.IsSnapshotFolderError, 2);

            ConfigModel.IsExclusionFolderError = !new ZlpDirectoryInfo(ConfigModel.ExclusionFolder).Exists;
            isValid &= ValidateControlData(ConfigModel.IsExclusionFolderError, 1);

            ConfigModel.IsProfileFolderError = !new ZlpDirectoryInfo(ConfigModel.ProfileFolder).Exists;
            isValid &= ValidateControlData(ConfigModel.IsProfileFolderError, 0);

            // A missing default profile counts as an error alongside the missing folders.
            ConfigModel.IsSelectedDefaultProfileError = (ConfigModel.SelectedDefaultProfile == null);
            isValid &= ValidateControlData(ConfigModel.IsSelectedDefaultProfileError, 0);

            ConfigModel.IsPackageFolderError = !new ZlpDirectoryInfo(ConfigModel.PackageFolder).Exists;
            isValid &= ValidateControlData(ConfigModel.IsPackageFolderError, 0);

            ConfigModel.IsSaveButtonEnabled = isValid;
        }

        /// <summary>
        /// Returns false when the error condition holds, true otherwise.
        /// </summary>
        private bool ValidateControlData(bool conditionValue, int tabIndexToSelect)
        {
            if (conditionValue)
            {
                return false;
            }

            return true;
        }
        #endregion

        private void ButtonSelectThiAppExe(object arg)
        {
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog
                                                {
                                                    IsFolderPicker = true,
                                                    InitialDirectory = ConfigModel.ThinAppFolderPath,
                                                    Title = Messages.GetText("SelectThinAppFolder")
                                                };


            if (folderDialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                ConfigModel.ThinAppFolderPath = folderDialog.FileName;
                // The folder is kept even without the executable; the user only gets a warning.
                if (!File.Exists(Path.Combine(ConfigModel.ThinAppFolderPath, ConfigModel.ThinAppExeFileName)))
                {
                    MsgBoxWPFWrapper.ShowMessage(
                        "Warning",
                        "The selected foldes does not contain the \"vregtool.exe\" file.",
                         false, false);
                }
                // These are raised on this wrapper because the derived ThinApp values depend on
                // the path just set on the model.
                OnPropertyChanged("ThinAppPathWithName");
                OnPropertyChanged("IsThinAppExefileNotExists");
            }
        }

        /// <summary>
        /// A non-string argument arrives as null.
        /// </summary>
        private void RunExplorerAt(object args)
        {
            ProcessHelper.RunExplorerAt(args as string);
        }

        private void SelectPackageFolder(object args)
        {
            // The default is written to the model before the dialog opens, so it stays set even if
            // the dialog is cancelled.
            if (string.IsNullOrEmpty(ConfigModel.PackageFolder))
            {
                ConfigModel.PackageFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            }
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                InitialDirectory = ConfigModel.PackageFolder,
                Title = Messages.GetText("PACKAGE_BROWSE")
            };

            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            // Confirmation is required only when the folder changes and the old folder exists and
            // contains subfolders.
            if (ConfigModel.PackageFolder.CompareTo(folderDialog.FileName) != 0 &&
                ZlpIOHelper.DirectoryExists(ConfigModel.PackageFolder) &&
                ZlpIOHelper.GetDirectories(ConfigModel.PackageFolder, "*").Any() &&
                ValvinexMessageBox.Show(
                    Messages.GetText("APP_NAME"), Messages.GetText("SettingsMessageChangeProjectFolder"),
                    ValvinexMessageBoxButtons.OKCancel, ValvinexMessageBoxImage.Information) != ValvinexMessageBoxResult.OK)
            {
                return;
            }

            // The chosen folder is created if missing.
            ConfigModel.PackageFolder = folderDialog.FileName;
            if (!ZlpIOHelper.DirectoryExists(ConfigModel.PackageFolder))
            {
                ZlpIOHelper.CreateDirectory(ConfigModel.PackageFolder);
            }
        }

        public override void Persist()
        {
            GeneralSettingsTabWindow wnd = Pools.Forms[FormName.Configuration] as GeneralSettingsTabWindow;

            // Apply and OK both reach this save through the pooled Configuration wrapper.
            ConfigModel.Save();
        }
    }
}
