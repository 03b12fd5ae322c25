/*
 * Holds one merge module (msm) found for a package: its name, enabled flag, correspondence
 * percentage, pool path, and the files and registry entries that make it up. Name, IsEnabled and
 * Correspondence raise PropertyChanged only when the value actually changes. The four count
 * properties walk Files or Registries and split the children by their IsInMsm flag, and they raise
 * no change notifications of their own. Assigning Files also rebuilds GroupedFiles, a grouped view
 * over the same collection for binding.
 */
using MSIGeneratorWPF.Collections;
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// Класс, описывающий Msm файл и составляющие его файлы и разделы реестра
    /// </summary>
    public class FoundMsmItem : INotifyPropertyChanged
    {
        private string name;
        private bool isEnabled;
        private uint correspondence;
        private DispatchedObservableCollection<FoundMsmFile> files;
        private DispatchedObservableCollection<FoundMsmReg> registries;
        /// <summary>
        /// Files and Registries set this to false whenever either is replaced; the count getters
        /// recount only while it is false and otherwise return the stored value.
        /// </summary>
        private bool actual;
        /// <summary>
        /// Last computed counts, kept between reads; they start at 0 and are returned unchanged
        /// while the matching collection is null.
        /// </summary>
        private int filesInPackage;
        private int filesInMsm;
        private int regsInPackage;
        private int regsInMsm;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Название
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name == value) return;
                name = value;
                OnPropertyChanged("Name");
            }
        }
        /// <summary>
        /// Количество разделов реестра пакета, не входящих в msm
        /// </summary>
        public int RegistriesInPackage
        {
            get
            {
                // Counts registry children whose IsInMsm is false; with 4 entries of which 1 is in
                // the msm, this gives 3 and RegistriesInMsm gives 1, so after a recount the two
                // add up to the collection size.
                if ((!actual) && (registries != null))
                {
                    regsInPackage = 0;

                    foreach (FoundMsmReg child in registries)
                    {
                        if (!child.IsInMsm)
                            regsInPackage++;
                    }
                }
                return regsInPackage;
            }
        }
        public int FilesInPackage
        {
            get
            {
                // Same split as the registry counts, applied to Files: children outside the msm
                // are counted here and the rest by FilesInMsm.
                if ((!actual) && (files != null))
                {
                    filesInPackage = 0;

                    foreach (FoundMsmFile child in files)
                    {
                        if (!child.IsInMsm)
                            filesInPackage++;
                    }
                }
                return filesInPackage;
            }
        }
        public int RegistriesInMsm
        {
            get
            {
                if ((!actual) && (registries != null))
                {
                    regsInMsm = 0;

                    foreach (FoundMsmReg child in registries)
                    {
                        if (child.IsInMsm)
                            regsInMsm++;
                    }
                }
                return regsInMsm;
            }
        }
        public int FilesInMsm
        {
            get
            {
                // For example, 5 files with 3 marked IsInMsm give FilesInMsm 3 and FilesInPackage
                // 2.
                if ((!actual) && (files != null))
                {
                    filesInMsm = 0;

                    foreach (FoundMsmFile child in files)
                    {
                        if (child.IsInMsm)
                            filesInMsm++;
                    }
                }
                return filesInMsm;
            }
        }
        /// <summary>
        /// Путь к папке, содержащей pool
        /// </summary>
        public string PoolPath { get; set; }
        /// <summary>
        /// Отметка Msm как включенного
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        /// <summary>
        /// Процент соотвествия между пакетом и данным msm
        /// </summary>
        public uint Correspondence
        {
            get
            {
                return correspondence;
            }
            set
            {
                if (correspondence == value) return;
                correspondence = value;
                OnPropertyChanged("Correspondence");
            }
        }
        public DispatchedObservableCollection<FoundMsmFile> Files
        {
            get
            {
                return files;
            }
            set
            {
                // Setting Files stores the collection, marks the counts for recounting and
                // replaces GroupedFiles, so a view bound to the old GroupedFiles no longer follows
                // the new collection; no PropertyChanged is raised for Files or GroupedFiles.
                files = value;
                actual = false;
                GroupedFiles = new ListCollectionView(value);
                if (GroupedFiles.GroupDescriptions != null)
                {
                    // nameof(Name) yields the string "Name", so files are grouped by their own
                    // Name property, compared case-insensitively with the invariant culture; names
                    // differing only in case fall into one group.
                    GroupedFiles.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Name), null, StringComparison.InvariantCultureIgnoreCase));
                }
            }
        }

        /// <summary>
        /// The public setter lets it be replaced apart from Files; it is rebuilt automatically only
        /// when Files is set.
        /// </summary>
        public ListCollectionView GroupedFiles { get; set; }

        public DispatchedObservableCollection<FoundMsmReg> Registries
        {
            get
            {
                return registries;
            }
            set
            {
                // Only resets the count state; unlike Files, no grouped view is built for
                // registries.
                registries = value;
                actual = false;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local before the null check stops a subscriber removed on
            // another thread from causing a call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
