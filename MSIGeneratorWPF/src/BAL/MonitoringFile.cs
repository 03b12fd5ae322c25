/*
 * Wraps an MSI package found during monitoring, its install log, or both, and exposes their
 * details to a bound view with change notifications. Most metadata properties pass through to the
 * shared FoundFile objects and return an empty string when the MSI side is absent. The class
 * compares properties parsed from the install log with those read from the MSI through Facade, and
 * keeps the differences in ModifiedProperties after dropping directory ids, configured avoided
 * names and entries rejected by MsiLogParser. LoadProperties reads the log's temp copy and also
 * works out which features the install left out. GetPropertiesBeforeCopying reads the original log
 * and returns a name-to-value map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.Serialization;
using BusinessLayer.Utils;
using BusinessLayer.Configurations;
using MSILayer;
using VALVINEX.Common.Logging;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One monitored entry: an MSI with an optional log, or a log on its own when FoundMsiFile is
    /// null.
    /// </summary>
    public class MonitoringFile : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Null means this entry is log-only; most derived properties below branch on this.
        /// </summary>
        private FileSystemMonitor.FoundFile foundMsiFile;
        private FileSystemMonitor.FoundFile foundLogFile;
        private bool isChecked;
        private MsiState state;
        private ICommand openLogFileCommand;
        private ICommand runExplorerAtCommand;

        #endregion

        #region Constructors

        /// <summary>
        /// Both collections are created here so the property loaders can call Clear and Count
        /// without null checks; DisabledFeatures stays empty until LoadProperties sees ADDLOCAL.
        /// </summary>
        public MonitoringFile()
        {
            ModifiedProperties = new DispatchedObservableCollection<MsiProperty>();
            DisabledFeatures = new List<string>();
        }

        #endregion

        #region Public Properties

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Raises only on a real change, so re-assigning the same value does not refresh
                // bindings.
                if (value != isChecked)
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public FileSystemMonitor.FoundFile FoundMsiFile
        {
            get { return foundMsiFile; }
            set
            {
                // There is no equality check here, and every property that reads foundMsiFile is
                // re-announced, because all of them may change when the file object is swapped.
                foundMsiFile = value;

                OnPropertyChanged("FoundMsiFile");
                OnPropertyChanged("OriginalMsiPath");
                OnPropertyChanged("IsLog");
                OnPropertyChanged("HasLog");
                OnPropertyChanged("IsMsi");
                OnPropertyChanged("IsCopied");
                OnPropertyChanged("MsiName");
                OnPropertyChanged("ProductName");
                OnPropertyChanged("Manufacturer");
                OnPropertyChanged("ProductVersion");
                OnPropertyChanged("ProductLanguage");
                OnPropertyChanged("ProductCode");
                OnPropertyChanged("UpgradeCode");
            }
        }

        public FileSystemMonitor.FoundFile FoundLogFile
        {
            get { return foundLogFile; }
            set
            {
                // Re-announces the properties that depend on foundLogFile, including IsLog, which
                // reads both fields.
                foundLogFile = value;
                OnPropertyChanged("FoundLogFile");
                OnPropertyChanged("OriginalLogPath");
                OnPropertyChanged("IsLog");
                OnPropertyChanged("HasLog");
            }
        }

        public MsiState State
        {
            get { return state; }
            set
            {
                if (state != value)
                {
                    state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Replaced as a whole by LoadProperties when the log holds ADDLOCAL; otherwise it keeps
        /// its last value.
        /// </summary>
        [XmlIgnore]
        public List<string> DisabledFeatures { get; private set; }

        [XmlIgnore]
        public bool IsAddedDuringMonitoring { get; set; }

        [XmlIgnore]
        public bool IsCopied
        {
            // A log-only entry, with no MSI, counts as copied.
            get { return (this.foundMsiFile == null) || (this.foundMsiFile.IsCopied); }
        }

        [XmlIgnore]
        public bool IsCorrupted
        {
            get { return (this.foundMsiFile != null) && (this.foundMsiFile.IsCorrupted); }
        }

        public bool IsLog
        {
            get
            {
                // True only for log-only entries; an entry holding both files reports IsMsi and
                // HasLog instead.
                return (this.foundLogFile != null) && (this.foundMsiFile == null);
            }
        }

        public bool IsMsi
        {
            get
            {
                return (this.foundMsiFile != null);
            }
        }

        public bool HasLog
        {
            get { return (this.foundLogFile != null); }
        }

        [XmlIgnore]
        public string ProductName
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.ProductName; }
            set
            {
                // Writes into the shared FoundFile object, so other holders of that object see the
                // new name. The value is silently dropped when no MSI is attached.
                if ((this.foundMsiFile != null) && (this.foundMsiFile.ProductName != value))
                {
                    this.foundMsiFile.ProductName = value;
                    OnPropertyChanged("ProductName");
                }
            }
        }

        [XmlIgnore]
        public string Manufacturer
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.Manufacturer; }
            set
            {
                if ((this.foundMsiFile != null) && (this.foundMsiFile.Manufacturer != value))
                {
                    this.foundMsiFile.Manufacturer = value;
                    OnPropertyChanged("Manufacturer");
                }
            }
        }

        [XmlIgnore]
        public string ProductVersion
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.ProductVersion; }
            set
            {
                if ((this.foundMsiFile != null) && (this.foundMsiFile.ProductVersion != value))
                {
                    this.foundMsiFile.ProductVersion = value;
                    OnPropertyChanged("ProductVersion");
                }
            }
        }

        [XmlIgnore]
        public string ProductLanguage
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.ProductLanguage; }
            set
            {
                if ((this.foundMsiFile != null) && (this.foundMsiFile.ProductLanguage != value))
                {
                    this.foundMsiFile.ProductLanguage = value;
                    OnPropertyChanged("ProductLanguage");
                }
            }
        }

        [XmlIgnore]
        public string ProductCode
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.ProductCode; }
            set
            {
                if ((this.foundMsiFile != null) && (this.foundMsiFile.ProductCode != value))
                {
                    this.foundMsiFile.ProductCode = value;
                    OnPropertyChanged("ProductCode");
                }
            }
        }

        [XmlIgnore]
        public string UpgradeCode
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.UpgradeCode; }
            set
            {
                if ((this.foundMsiFile != null) && (this.foundMsiFile.UpgradeCode != value))
                {
                    this.foundMsiFile.UpgradeCode = value;
                    OnPropertyChanged("UpgradeCode");
                }
            }
        }
        /// <summary>
        /// The MSI copy that Facade opens in both property loaders.
        /// </summary>
        public string TempMsiPath
        {
            get { return (this.foundMsiFile == null) ? string.Empty : this.foundMsiFile.TempPath; }
        }

        public string OriginalMsiPath
        {
            get
            {
                return (this.foundMsiFile == null) ?
                    string.Empty :
                    this.foundMsiFile.OriginalPath;
            }
        }
        /// <summary>
        /// The log copy that LoadProperties parses; GetPropertiesBeforeCopying uses OriginalLogPath
        /// instead.
        /// </summary>
        public string ModifiedLogPath
        {
            get { return (this.foundLogFile == null) ? string.Empty : this.foundLogFile.TempPath; }
        }

        public string OriginalLogPath
        {
            get { return (this.foundLogFile == null) ? string.Empty : this.foundLogFile.OriginalPath; }
        }

        public string MsiName
        {
            get { return (this.foundMsiFile != null) ? this.foundMsiFile.OriginalName : string.Empty; }
        }

        public string Name
        {
            // Falls back to the log's name for log-only entries.
            get { return (this.foundMsiFile != null) ? this.foundMsiFile.OriginalName : this.foundLogFile.OriginalName; }
        }

        [XmlIgnore]
        public DispatchedObservableCollection<MsiProperty> ModifiedProperties { get; set; }

        public ICommand OpenLogFileCommand
        {
            get
            {
                // Created on first access, and the same command instance is returned after that.
                return openLogFileCommand ??
                    (
                        openLogFileCommand = new BaseCommand(OpenLogFile)
                    );
            }
        }

        public ICommand RunExplorerAtCommand
        {
            get
            {
                return runExplorerAtCommand ??
                    (
                    runExplorerAtCommand = new BaseCommand(RunExplorerAt)
                    );
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds the modified and added property list from the original log and the temp MSI, then
        /// returns each name with its new value. When overwrite is false and entries already exist,
        /// the list is kept and an empty map is returned. setupIsFinishedCalled is passed as the
        /// isCaptureInprogress flag of the filter.
        /// </summary>
        public SortedDictionary<string, string> GetPropertiesBeforeCopying(bool setupIsFinishedCalled, bool overwrite = true)
        {
            var result = new SortedDictionary<string, string>();

            if (overwrite)
                ModifiedProperties.Clear();
            else if (ModifiedProperties.Count > 0)
                return result;

            if (!IsMsi || !HasLog)
                return result;

            // Both files must still exist on disk; note that this checks the original log but the
            // temp MSI.
            if (!File.Exists(FoundLogFile.OriginalPath) || !File.Exists(FoundMsiFile.TempPath))
                return result;

            var logProperties = MsiLogParser.GetMsiProperties(FoundLogFile.OriginalPath);
            // A null facade means the MSI could not be opened; that is logged as a warning, not an
            // error as in LoadProperties.
            var msiFacade = Facade.CreateFacade(FoundMsiFile.TempPath, true);

            if (msiFacade == null)
            {
                Logger.Log(LogLevel.Warning, Messages.GetText("FAILED_OPEN_MSI"), FoundMsiFile.TempPath);
                return result;
            }

            var msiDirectories = msiFacade.GetAllDirectoriesId();
            var msiAllProperties = msiFacade.GetAllProperties();

            // Disposed as soon as the directory ids and properties have been read; nothing after
            // this touches the package.
            msiFacade.Dispose();

            // Filtering must run before FillProperties, or directory ids and avoided names would
            // turn up as added properties.
            FilterLogProperties(ref logProperties, msiDirectories, GeneralConfiguration.MSITemplate.AvoidedProperties, setupIsFinishedCalled);
            FillProperties(logProperties, msiAllProperties);

            // The map is built from the whole list, which was cleared first when overwrite is
            // true. If a name repeats, the later entry wins.
            foreach (var msiProperty in ModifiedProperties)
            {
                result[msiProperty.Name] = msiProperty.NewValue;
            }

            return result;
        }

        /// <summary>
        /// Fills ModifiedProperties from the log's temp copy. By default, a list that is already
        /// filled is kept, and the method returns without doing anything.
        /// </summary>
        public void LoadProperties(bool overwrite = false)
        {
            if (overwrite)
                ModifiedProperties.Clear();
            else if (ModifiedProperties.Count > 0)
                return;

            if (!IsMsi || !HasLog)
                return;

            if (!File.Exists(FoundLogFile.TempPath) || !File.Exists(FoundMsiFile.TempPath))
                return;

            var logProperties = MsiLogParser.GetMsiProperties(FoundLogFile.TempPath);
            List<string> msiDirectories;
            Dictionary<string, string> msiAllProperties;

            // The using block disposes the facade on the early return as well.
            using (var msiFacade = Facade.CreateFacade(FoundMsiFile.TempPath, true))
            {
                if (msiFacade == null)
                {
                    Logger.Log(LogLevel.Error, Messages.GetText("FAILED_OPEN_MSI"), FoundMsiFile.TempPath);
                    return;
                }
                
                // Features not named in ADDLOCAL become DisabledFeatures. For example, ADDLOCAL
                // "A,B" with features A, B and C gives [C]. The split does not trim, so " B" would
                // not match B, and names that are not in the Feature table are ignored.
                if (logProperties.ContainsKey("ADDLOCAL"))
                {
                    var addLocalFeatures = logProperties["ADDLOCAL"].Split(',');
                    var allFeatures = msiFacade.Select("Feature").Select(rec => rec["Feature"].StringData).ToList();
                    foreach (var addLocalFeature in addLocalFeatures)
                        allFeatures.Remove(addLocalFeature);
                    DisabledFeatures = allFeatures;
                }
                
                msiDirectories = msiFacade.GetAllDirectoriesId();
                msiAllProperties = msiFacade.GetAllProperties();
            }
            
            // isCaptureInprogress is left at its default of false here.
            FilterLogProperties(ref logProperties, msiDirectories, GeneralConfiguration.MSITemplate.AvoidedProperties);
            FillProperties(logProperties, msiAllProperties);

        }
        #endregion
        #region Helper Methods

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that callers can raise notifications for this entry; it does nothing when no
        /// handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

        private void OpenLogFile(object args)
        {
            // Expects a Uri; any other argument, or a path that does not exist, is ignored.
            Uri parameter = args as Uri;
            if (parameter == null)
                return;

            if (File.Exists(parameter.LocalPath))
            {
                Process p = new Process();
                p.StartInfo.FileName = parameter.LocalPath;
                p.Start();
                // Close releases this object's handle on the started process without ending it.
                p.Close();
            }
        }
        /// <summary>
        /// Trims the parsed log properties in place, in three passes: MSI directory ids, the
        /// configured avoided names, then any entry that MsiLogParser.IsIncludePropertyMst rejects
        /// for the given capture flag.
        /// </summary>
        private void FilterLogProperties(ref Dictionary<string, string> allProperties, IEnumerable<string> msiDirectories, IEnumerable<BusinessLayer.Utils.MsiTemplate.AvoidedProperty> avoidedProperties, bool isCaptureInprogress = false)
        {
            //remove Directory Properties
            foreach (var directoryId in msiDirectories)
                if (allProperties.ContainsKey(directoryId))
                    allProperties.Remove(directoryId);

            //remove Avoided Properties
            foreach (var avoidedProperty in avoidedProperties)
                if (allProperties.ContainsKey(avoidedProperty.Name))
                    allProperties.Remove(avoidedProperty.Name);

            // Collected into a list first, because removing keys while enumerating the dictionary
            // itself would throw.
            var excludedProperties = allProperties.Where(x => !MsiLogParser.IsIncludePropertyMst(x.Key, x.Value, isCaptureInprogress)).ToList();
            foreach (var item in excludedProperties)
                allProperties.Remove(item.Key);
        }
        /// <summary>
        /// Consumes allProperties. Each MSI property whose log value differs becomes a modified
        /// entry and is removed, and an equal one is removed silently. Whatever remains exists only
        /// in the log and is added with a null OldValue. For example, MSI {A=1,B=2} and log
        /// {A=1,B=3,C=4} give B modified from 2 to 3, and C added. Entries are appended, and the
        /// ordinal string comparison is case-sensitive.
        /// </summary>
        private void FillProperties(Dictionary<string, string> allProperties, Dictionary<string, string> msiProperties)
        {
            foreach (var item in msiProperties)
            {
                //modified property
                if (allProperties.ContainsKey(item.Key) && item.Value.Equals(allProperties[item.Key]) == false)
                {
                    ModifiedProperties.Add(new MsiProperty()
                    {
                        IsAdded = false,
                        IsChecked = true,
                        Name = item.Key,
                        NewValue = allProperties[item.Key],
                        OldValue = item.Value
                    });
                    allProperties.Remove(item.Key);
                }
                //unmodified property
                else if (allProperties.ContainsKey(item.Key) && item.Value.Equals(allProperties[item.Key]))
                {
                    //just remove
                    allProperties.Remove(item.Key);
                }
            }

            //fill added properties
            foreach (var item in allProperties)
            {
                ModifiedProperties.Add(new MsiProperty()
                {
                    IsAdded = true,
                    IsChecked = true,
                    Name = item.Key,
                    NewValue = item.Value,
                    OldValue = null
                });
            }
        }
        /// <summary>
        /// Opens Explorer at a path, selecting the file when one exists. Empty or non-string
        /// arguments are ignored.
        /// </summary>
        public void RunExplorerAt(object args)
        {
            var path = args as string;
            if (String.IsNullOrEmpty(path))
                return;

            var objectName = ZlpPathHelper.GetFileNameFromFilePath(path);
            string folderPath;
            if (String.IsNullOrEmpty(objectName))
            {
                objectName = string.Empty;
                folderPath = path;
            }
            else
            {
                // The folder is everything up to and including the last backslash. Without one,
                // the folder holding DiffFileLocation is used.
                var lastBackslashIndex = path.LastIndexOf('\\');
                if (lastBackslashIndex != -1)
                    folderPath = path.Substring(0, lastBackslashIndex + 1);
                else
                    folderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + @"\";
            }

            // A name without an extension is treated as a folder and appended. For example,
            // "C:\a\b" gives folderPath "C:\a\b", so the later file check on "C:\a\b\b" fails and
            // the folder opens.
            if (objectName == FileSystemHelper.GetFileNameWithoutExtension(path))
                folderPath = ZlpPathHelper.Combine(folderPath, objectName);

            // Walks up to the nearest folder that exists, and stops at the root, where the parent
            // equals the path itself.
            while (!ZlpIOHelper.DirectoryExists(folderPath))
            {
                folderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(folderPath);
                if (string.Equals(folderPath, ZlpPathHelper.GetDirectoryPathNameFromFilePath(folderPath)))
                    break;
            }

            //open explorer
            if (ZlpIOHelper.DirectoryExists(path) ||
                ZlpIOHelper.DirectoryExists(folderPath) ||
                ZlpIOHelper.FileExists(path))
            {
                var explorer = new Process();
                explorer.StartInfo.FileName = "explorer.exe";

                //expected to be the file path
                var fullPath = ZlpPathHelper.Combine(folderPath, objectName);
                if (objectName != string.Empty
                    && ZlpIOHelper.FileExists(fullPath))
                {
                    // Explorer's /select switch opens the parent folder with the file highlighted.
                    explorer.StartInfo.Arguments = "/select,\"" + fullPath + "\"";
                }
                else
                {
                    explorer.StartInfo.Arguments = "\"" + folderPath + "\"";
                }
                explorer.Start();
                explorer.Close();
            }
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// Install progress of the entry; the State setter notifies only when the value changes.
        /// </summary>
        public enum MsiState
        {
            Found,
            Installing,
            Installed,
        }
        #endregion
    }
    #region MsiProperty
    /// <summary>
    /// One row of the property comparison. IsAdded marks a property found only in the log, whose
    /// OldValue is then null, and FillProperties sets IsChecked to true on every row. Unlike
    /// MonitoringFile, these setters notify even when the value does not change.
    /// </summary>
    public class MsiProperty : INotifyPropertyChanged
    {
        private string name;
        private string oldValue;
        private string newValue;
        private bool isAdded;
        private bool isChecked;

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Property Name
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Property Old value
        /// </summary>
        public string OldValue
        {
            get { return oldValue; }
            set
            {
                oldValue = value;
                OnPropertyChanged("OldValue");
            }
        }

        /// <summary>
        /// Property modified value
        /// </summary>
        public string NewValue
        {
            get { return newValue; }
            set
            {
                newValue = value;
                OnPropertyChanged("NewValue");
            }
        }

        /// <summary>
        /// Is Property added
        /// </summary>
        public bool IsAdded
        {
            get { return isAdded; }
            set
            {
                isAdded = value;
                OnPropertyChanged("IsAdded");
            }
        }

        /// <summary>
        /// Is Property checked
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        #endregion

        #region Helpers Methods

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion
    }
    #endregion
}
