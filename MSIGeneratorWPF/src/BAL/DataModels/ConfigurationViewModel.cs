/*
 * Backs a settings window, judged by what it does. The constructor copies stored values from
 * GeneralConfiguration and SnapshotConfiguration into its own fields. It turns the three
 * RegExpData lists into observable RegularExpression collections and scans the profile and
 * exclusion folders for files. Edits made through bindings stay in this object until Save, except
 * ThinAppFolderPath and IsCustomThinAppFolder, whose setters write straight into
 * GeneralConfiguration. Save writes the fields back, switches the UI culture, turns the edited
 * collections back into RegExpData lists and persists both per-user configurations, in that order.
 */
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Configurations;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Diagnostics;
using ZetaLongPaths;
using System.Configuration;
using BusinessLayer.Common;
using System.Windows.Controls;
using VALVINEX.Common.UI;
using static BusinessLayer.Common.Configurations.SnapshotConfiguration;
using BusinessLayer.Common.Messaging;
using RegExpType = BusinessLayer.Common.RegExpType;
using VALVINEX.Common;


namespace MSIGeneratorWPF.BAL.DataModels
{
    public class ConfigurationViewModel : BaseModel
    {
        /// <summary>
        /// Cleared in the constructor; as a plain field it raises no change notification when
        /// assigned.
        /// </summary>
        public bool InvalidPathes;

        private DispatchedObservableCollection<Profile> profiles;
        /// <summary>
        /// The setter swaps the collection without notification; UpdateProfiles clears and refills
        /// whichever instance is current, so a null assignment would make it fail and log.
        /// </summary>
        public DispatchedObservableCollection<Profile> Profiles
        {
            get
            {
                return profiles;
            }
            set
            {
                profiles = value;
            }
        }

        Profile selectedProfile;
        /// <summary>
        /// Notifies on every set, even when the same profile is assigned again.
        /// </summary>
        public Profile SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                selectedProfile = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedProfile"));
            }
        }

        ExcList selectedExcList;
        public ExcList SelectedExcList
        {
            get
            {
                return selectedExcList;
            }
            set
            {
                selectedExcList = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedExcList"));
            }
        }

        bool checkCurrentMachineExclusion;
        public bool CheckCurrentMachineExclusion
        {
            get
            {
                return checkCurrentMachineExclusion;
            }
            set
            {
                checkCurrentMachineExclusion = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("CheckCurrentMachineExclusion"));
            }
        }

        /// <summary>
        /// Reads and writes GeneralConfiguration directly, so a change is there as soon as the
        /// binding sets it, not when Save runs.
        /// </summary>
        public string ThinAppFolderPath
        {
            get
            {
                return GeneralConfiguration.SelectedThinAppFolderPath;
            }
            set
            {
                GeneralConfiguration.SelectedThinAppFolderPath = value;
                this.OnPropertyChanged("ThinAppFolderPath");
            }
        }

        public string StandartCheckBoxPath
        {
            get
            {
                return GeneralConfiguration.StandartThinAppFolderPath;
            }
        }

        /// <summary>
        /// True when the ThinApp exe is missing from the standard folder, built from
        /// StandartThinAppFolderPath plus ThinAppExeFileName, and false when it exists.
        /// </summary>
        public bool IsErrorThinAppPathNotVisible
        {
            get
            {
                return
                  (!File.Exists(Path.Combine(GeneralConfiguration.StandartThinAppFolderPath, GeneralConfiguration.ThinAppExeFileName)));
            }
        }

        /// <summary>
        /// Stored inverted: setting true writes IsUseStandartThinAppPath = false, and reading
        /// negates it back.
        /// </summary>
        public bool IsCustomThinAppFolder
        {
            get
            {
                return !GeneralConfiguration.IsUseStandartThinAppPath;
            }
            set
            {
                GeneralConfiguration.IsUseStandartThinAppPath = !value;
                this.OnPropertyChanged("IsCustomThinAppFolder");
            }
        }

        public string ThinAppExeFileName
        {
            get
            {
                return GeneralConfiguration.ThinAppExeFileName;
            }
        }

        private String profileFolder;

        public String ProfileFolder
        {
            get
            {
                return profileFolder;
            }
            set
            {
                // Logs the new and old value at Warn on every set, including sets to the same
                // value and the ones made by the constructor.
                Logger.Log(LogLevel.Warn, "[UserAction] Setting ProfileFolder property to:" + value + " old:" + profileFolder);
                profileFolder = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("ProfileFolder"));
            }
        }

        private String exclusionFolder;

        public String ExclusionFolder
        {
            get
            {
                return exclusionFolder;
            }
            set
            {
                Logger.Log(LogLevel.Warn, "[UserAction] Setting ExclusionFolder property to:" + value + " old:" + exclusionFolder);
                exclusionFolder = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("ExclusionFolder"));
            }
        }

        private String snapShotFolder;

        public String SnapShotFolder
        {
            get
            {
                return snapShotFolder;
            }
            set
            {
                Logger.Log(LogLevel.Warn, "[UserAction] Setting SnapShotFolder property to:" + value + " old:" + snapShotFolder);
                snapShotFolder = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SnapShotFolder"));
            }
        }

        /// <summary>
        /// Backing field for MaxRegStringVal, declared apart from its property further down.
        /// </summary>
        private uint maxRegStringVal;

        private uint maxIniFileSize;

        public uint MaxIniFileSize
        {
            get
            {
                return maxIniFileSize;
            }
            set
            {
                maxIniFileSize = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("MaxIniFileSize"));
            }
        }

        /// <summary>
        /// Recomputed on each read from the current ThinAppFolderPath. Nothing re-raises its
        /// notification when that path changes, apart from the constructor's single call.
        /// Path.Combine throws if either part is null.
        /// </summary>
        public Boolean IsThinAppExefileNotExists
        {
            get
            {
                return !new FileInfo(Path.Combine(ThinAppFolderPath, ThinAppExeFileName)).Exists;
            }
        }

        public uint MaxRegStringVal
        {
            get
            {
                return maxRegStringVal;
            }
            set
            {
                maxRegStringVal = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("MaxRegStringVal"));
            }
        }

        /// <summary>
        /// Working lists taken from SnapshotConfiguration in the constructor; Save clears and
        /// refills them from the edited collections and assigns them back.
        /// </summary>
        private List<RegExpData> _iniFileRegExps;
        private List<RegExpData> _appendedFileRegExps;

        private bool scanPermissions;

        public bool ScanPermissions
        {
            get
            {
                return scanPermissions;
            }
            set
            {
                scanPermissions = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ScanPermissions"));
            }
        }

        private bool monitoringMsi;

        public bool MonitoringMsi
        {
            get
            {
                return monitoringMsi;
            }
            set
            {
                // Notifies only when the value actually changes.
                if (monitoringMsi != value)
                {
                    monitoringMsi = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MonitoringMsi"));
                }
            }
        }

        private List<RegExpData> _appSettingRegExps;

        private String packageFolder;
        public String PackageFolder
        {
            get { return packageFolder; }
            set
            {
                // Unlike the other folder properties, this one logs and notifies only when the
                // value differs, so the constructor's first assignment logs but re-setting the
                // same path does not.
                if (value != packageFolder)
                {
                    Logger.Log(LogLevel.Warn, "[UserAction] Setting PackageFolder property to:" + value + " old:" + packageFolder);
                    packageFolder = value;
                    OnPropertyChanged("PackageFolder");
                }
            }
        }

        /// <summary>
        /// Created once in the constructor and bound for editing; Save reads these collections, not
        /// the RegExpData lists, as the source of truth.
        /// </summary>
        private readonly DispatchedObservableCollection<RegularExpression> appSettingRegExps;
        public DispatchedObservableCollection<RegularExpression> AppSettingRegExps =>
            appSettingRegExps;

        private readonly DispatchedObservableCollection<RegularExpression> iniFileRegExps;
        public DispatchedObservableCollection<RegularExpression> IniFileRegExps =>
            iniFileRegExps;

        private readonly DispatchedObservableCollection<RegularExpression> appendedFileRegExps;
        public DispatchedObservableCollection<RegularExpression> AppendedFileRegExps =>
            appendedFileRegExps;

        /// <summary>
        /// Computed fresh on each read from the Language enum names. Save recognises only "English"
        /// and "German" in SelectedLanguage and treats any other value as en-US.
        /// </summary>
        public String[] Languages { get { return Enum.GetNames(typeof(Language)); } }

        /// <summary>
        /// Plain auto-properties with no change notification.
        /// </summary>
        public Boolean IsCopy { set; get; }
        public Boolean IsAdd { set; get; }

        private readonly DispatchedObservableCollection<ExcList> excLists;
        public DispatchedObservableCollection<ExcList> ExcLists => excLists;

        /// <summary>
        /// Uses the public setters, so loading already logs user-action messages and raises
        /// notifications. ProfileFolder and ExclusionFolder must be set, and the profiles and
        /// excLists collections created, before UpdateProfiles and UpdateExcList run, because both
        /// scan those folders into those collections.
        /// </summary>
        public ConfigurationViewModel()
        {
            InvalidPathes = false;
            // Fill with persistent User Data
            PackageFolder = GeneralConfiguration.PackageFolder;
            SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer;
            MaxIniFileSize = SnapshotConfiguration.MaxIniFileSize;
            MaxRegStringVal = SnapshotConfiguration.MaxRegStringVal;
            ScanPermissions = SnapshotConfiguration.ScanPermissions;
            MonitoringMsi = SnapshotConfiguration.MonitoringMsi;
            ProfileFolder = GeneralConfiguration.ProfilesFolder;
            SelectedLanguage = GeneralConfiguration.CurrentUICulture;
            ExclusionFolder = GeneralConfiguration.StandardExclusionFilesFolder;
            CheckCurrentMachineExclusion = GeneralConfiguration.CheckCurrentMachineExclusion;
            profiles = new DispatchedObservableCollection<Profile>();

            excLists = new DispatchedObservableCollection<ExcList>();

            _iniFileRegExps = SnapshotConfiguration.IniFileRegExps;
            _appendedFileRegExps = SnapshotConfiguration.AppendedFileRegExps;
            _appSettingRegExps = SnapshotConfiguration.AppSettingRegExp;

            appSettingRegExps = new DispatchedObservableCollection<RegularExpression>();
            // Each stored bool becomes the text "Inclusion" or "Exclusion". Save reverses it by
            // comparing with "Inclusion": IsInclusion = true gives "Inclusion" and comes back as
            // true, false gives "Exclusion" and comes back as false.
            foreach (var regExpData in _appSettingRegExps)
            {
                appSettingRegExps.Add(new RegularExpression(RegExpType.AppSetting,
                    regExpData.IsInclusion ? "Inclusion" : "Exclusion",
                    regExpData.AppliedTo,
                    regExpData.Value,
                    regExpData.Description));
            }

            // Same mapping as the app-setting list, tagged as IniFile.
            iniFileRegExps = new DispatchedObservableCollection<RegularExpression>();
            foreach (var regExpData in _iniFileRegExps)
            {
                iniFileRegExps.Add(new RegularExpression(RegExpType.IniFile,
                    regExpData.IsInclusion ? "Inclusion" : "Exclusion",
                    regExpData.AppliedTo,
                    regExpData.Value,
                    regExpData.Description));
            }

            // Same mapping again, tagged as FileAppend.
            appendedFileRegExps = new DispatchedObservableCollection<RegularExpression>();
            foreach (var regExpData in _appendedFileRegExps)
            {
                appendedFileRegExps.Add(new RegularExpression(RegExpType.FileAppend,
                    regExpData.IsInclusion ? "Inclusion" : "Exclusion",
                    regExpData.AppliedTo,
                    regExpData.Value,
                    regExpData.Description));
            }

            // Runs after the folder properties are assigned above, since both scans read them.
            UpdateProfiles();
            UpdateExcList();

            RestartOnExit = false;

            // The only notification this property gets, since it is computed and its inputs raise
            // none for it.
            OnPropertyChanged("IsThinAppExefileNotExists");
        }

        /// <summary>
        /// Rebuilds Profiles from every *.profile file in ProfileFolder, building each Profile from
        /// the file's full path. The default is then picked by matching Name against the stored
        /// DefaultProfileName. When files exist but none matches, FirstOrDefault yields null and
        /// the selection becomes null. When the folder has no profiles, the previous selection is
        /// left as it was.
        /// </summary>
        public void UpdateProfiles()
        {
            try
            {
                //Get all profiles from profile directory
                Profiles.Clear();
                foreach (var file in ZlpIOHelper.GetFiles(ProfileFolder, "*.profile"))
                {
                    Profiles.Add(new Profile(file.FullName));
                }
                if (Profiles.Count > 0)
                {
                    SelectedDefaultProfile = Profiles.FirstOrDefault((profile) => profile.Name == GeneralConfiguration.DefaultProfileName);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Rebuilds the exclusion lists from every *.exl file in ExclusionFolder; no selection is
        /// made. Errors are logged and the partly filled list is kept.
        /// </summary>
        public void UpdateExcList()
        {
            try
            {
                //Get all exclusion lists from exclusion directory
                excLists.Clear();
                foreach (var file in ZlpIOHelper.GetFiles(ExclusionFolder, "*.exl"))
                {
                    excLists.Add(new ExcList(file.FullName));
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Writes general settings first, then switches culture and persists them.
        /// ProfileConfiguration is saved next, and snapshot settings and expression lists last. A
        /// failure in ProfileConfiguration.Save is logged and does not stop the snapshot part. An
        /// exception from GeneralConfiguration.SavePerUserConfig is not caught, so everything after
        /// it would be skipped.
        /// </summary>
        public void Save()
        {
            GeneralConfiguration.PackageFolder = PackageFolder;
            GeneralConfiguration.ProfilesFolder = ProfileFolder;
            // With no default profile selected, the stored default name is left unchanged rather
            // than cleared.
            if (SelectedDefaultProfile != null)
            {
                GeneralConfiguration.DefaultProfileName = SelectedDefaultProfile.Name;
            }
            GeneralConfiguration.CurrentUICulture = SelectedLanguage;

            // Switches on the value just stored, so the message texts and the markup translation
            // manager change together to the same culture; unknown names fall back to en-US.
            switch (GeneralConfiguration.CurrentUICulture)
            {
                case "English":
                    Messages.SetCultureIfno(new System.Globalization.CultureInfo("en-US"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("en-US");
                    break;
                case "German":
                    Messages.SetCultureIfno(new System.Globalization.CultureInfo("de-DE"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("de-DE");
                    break;
                default:
                    Messages.SetCultureIfno(new System.Globalization.CultureInfo("en-US"));
                    TranslationByMarkupExtension.TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo("en-US");
                    break;
            }
            GeneralConfiguration.StandardExclusionFilesFolder = ExclusionFolder;
            GeneralConfiguration.CheckCurrentMachineExclusion = CheckCurrentMachineExclusion;

            GeneralConfiguration.SavePerUserConfig();

            try
            {
                ProfileConfiguration.Save();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, e.Message, e.StackTrace);
            }

            SnapshotConfiguration.SnapShotFolderSysTracer = SnapShotFolder;
            // The capture folder is derived by joining the snapshot folder and
            // SetupCaptureFolderName with a backslash. For example, "D:\Snap" and "Cap" give
            // "D:\Snap\Cap".
            SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer + @"\" + SnapshotConfiguration.SetupCaptureFolderName;
            SnapshotConfiguration.MaxIniFileSize = MaxIniFileSize;
            SnapshotConfiguration.MaxRegStringVal = MaxRegStringVal;
            SnapshotConfiguration.ScanPermissions = ScanPermissions;
            SnapshotConfiguration.MonitoringMsi = MonitoringMsi;

            // Each list is cleared and refilled from its edited collection, so rows removed in the
            // UI disappear from the saved settings. Any Incl text other than "Inclusion" is stored
            // as an exclusion.
            _iniFileRegExps.Clear();
            foreach (var regExp in IniFileRegExps)
            {
                var incl = regExp.Incl.CompareTo("Inclusion") == 0;
                _iniFileRegExps.Add(new RegExpData(incl, regExp.AppliedTo, regExp.RegExp, regExp.Description));
            }

            _appendedFileRegExps.Clear();
            foreach (var regExp in AppendedFileRegExps)
            {
                var incl = regExp.Incl.CompareTo("Inclusion") == 0;
                _appendedFileRegExps.Add(new RegExpData(incl, regExp.AppliedTo, regExp.RegExp, regExp.Description));
            }

            _appSettingRegExps.Clear();
            foreach (var regExp in AppSettingRegExps)
            {
                var incl = regExp.Incl.CompareTo("Inclusion") == 0;
                _appSettingRegExps.Add(new RegExpData(incl, regExp.AppliedTo, regExp.RegExp, regExp.Description));

            }

            // The refilled lists are assigned before ReloadAppSettingsRegExps and
            // SavePerUserConfig, which run last.
            SnapshotConfiguration.IniFileRegExps = _iniFileRegExps;
            SnapshotConfiguration.AppendedFileRegExps = _appendedFileRegExps;
            SnapshotConfiguration.AppSettingRegExp = _appSettingRegExps;
            SnapshotConfiguration.ReloadAppSettingsRegExps();

            SnapshotConfiguration.SavePerUserConfig();
        }

        private Profile selectedDefaultProfile;

        public Profile SelectedDefaultProfile
        {
            get
            {
                return selectedDefaultProfile;
            }
            set
            {
                // Both sides use null-conditional access because UpdateProfiles can assign null
                // when no profile name matches.
                Logger.Log(LogLevel.Warn, "[UserAction] Setting SelectedDefaultProfile property to:" + value?.Name + " old:" + selectedDefaultProfile?.Name);
                selectedDefaultProfile = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedDefaultProfile"));
            }
        }

        private string selectedLanguage;

        public string SelectedLanguage
        {
            get
            {
                return selectedLanguage;
            }
            set
            {
                selectedLanguage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedLanguage"));
            }
        }

        /// <summary>
        /// The error flags below notify only on an actual change, so repeated sets of the same
        /// value raise nothing.
        /// </summary>
        private bool isPackageFolderError;

        public bool IsPackageFolderError
        {
            get
            {
                return isPackageFolderError;
            }
            set
            {
                if (value != this.isPackageFolderError)
                {
                    this.isPackageFolderError = value;
                    this.OnPropertyChanged("IsPackageFolderError");
                }
            }
        }

        private bool isProfileFolderError;

        public bool IsProfileFolderError
        {
            get
            {
                return isProfileFolderError;
            }
            set
            {
                if (value != this.isProfileFolderError)
                {
                    this.isProfileFolderError = value;
                    this.OnPropertyChanged("IsProfileFolderError");
                }
            }
        }

        private bool isSnapshotFolderError;

        public bool IsSnapshotFolderError
        {
            get
            {
                return isSnapshotFolderError;
            }
            set
            {
                if (value != isSnapshotFolderError)
                {
                    isSnapshotFolderError = value;
                    OnPropertyChanged("IsSnapshotFolderError");
                }
            }
        }

        private bool isExclusionFolderError;

        public bool IsExclusionFolderError
        {
            get
            {
                return isExclusionFolderError;
            }
            set
            {
                if (value != isExclusionFolderError)
                {
                    isExclusionFolderError = value;
                    OnPropertyChanged("IsExclusionFolderError");
                }
            }
        }

        private bool isSelectedDefaultProfileError;

        public bool IsSelectedDefaultProfileError
        {
            get
            {
                return isSelectedDefaultProfileError;
            }
            set
            {
                if (value != isSelectedDefaultProfileError)
                {
                    isSelectedDefaultProfileError = value;
                    OnPropertyChanged("IsSelectedDefaultProfileError");
                }
            }
        }

        /// <summary>
        /// Starts true, so saving is enabled until something turns it off.
        /// </summary>
        private bool isSaveButtonEnabled = true;
        public bool IsSaveButtonEnabled
        {
            get
            {
                return isSaveButtonEnabled;
            }
            set
            {
                if (value != this.isSaveButtonEnabled)
                {
                    isSaveButtonEnabled = value;
                    this.OnPropertyChanged("IsSaveButtonEnabled");
                }
            }
        }

        /// <summary>
        /// The focus flags notify on every set, so assigning true again fires another notification
        /// even if the value was already true.
        /// </summary>
        private bool profileFolderSetFocus;
        public bool IsProfileFolderSetFocus
        {
            get { return profileFolderSetFocus; }
            set
            {
                profileFolderSetFocus = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("IsProfileFolderSetFocus"));
            }
        }

        private bool exclusionFolderSetFocus;
        public bool ExclusionFolderSetFocus
        {
            get
            {
                return exclusionFolderSetFocus;
            }
            set
            {
                exclusionFolderSetFocus = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("ExclusionFolderSetFocus"));
            }
        }

        /// <summary>
        /// Public storage for FileSizeErrorVisible; writing this one directly changes the value
        /// without any notification.
        /// </summary>
        public bool fileSizeErrorVisible { get; set; }

        public bool FileSizeErrorVisible
        {
            get
            {
                return fileSizeErrorVisible;
            }
            set
            {
                this.fileSizeErrorVisible = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("FileSizeErrorVisible"));
            }
        }

        private bool exclPathVisible;
        public bool ExclPathVisible
        {
            get
            {
                return exclPathVisible;
            }
            set
            {
                this.exclPathVisible = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("ExclPathVisible"));
            }
        }

        /// <summary>
        /// Plain field with no notification; the constructor resets it to false.
        /// </summary>
        public bool RestartOnExit;
    }
}
