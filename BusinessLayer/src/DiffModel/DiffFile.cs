/*
 * Holds the XML-serialized model of a captured machine difference: drives, registry, permissions,
 * network, environment, printers, services, products and packaging settings. It also offers
 * queries over the directory tree. After XmlSerializer fills it, PostDeserialized must run, so the
 * trees finish loading before AppSettings is relinked to them and the AppV and AppX sections are
 * bound back to this instance. The static IsChanged flag is a dirty marker shared by all
 * instances: ProductInfo and PropertyFound setters raise it, and PostDeserialized clears it last.
 * FillInstallDirs and FillPrimaryVirtualAppDirs build path lists that start with an empty entry,
 * and return the index of the selected path.
 */
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel.AppSettings;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.DiffModel.EnvVars;
using BusinessLayer.DiffModel.NetConn;
using BusinessLayer.DiffModel.Printers;
using BusinessLayer.DiffModel.ThinApp;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.DiffModel
{
    [XmlRoot("diffFile")]
    public class DiffFile : IPostDeserialize
    {
        /// <summary>
        /// DirId values of the machine folders whose paths FillDirs prefers when it chooses a
        /// default install directory.
        /// </summary>
        private const string Programfilesfolder = "ProgramFilesFolder";
        private const string Programfiles64Folder = "ProgramFiles64Folder";

        /// <summary>
        /// Creates empty sections for most parts. LocalDrives, Registry, Permissions and Summary
        /// stay null until deserialization or the caller sets them, so the directory queries below
        /// need LocalDrives to be set first.
        /// </summary>
        public DiffFile()
        {
            AppSettings = new AppSettings.AppSettings();
            NetworkConnectionsAndAdapters = new NetworkConnectionsAndAdapters();
            MappedNetworkDrives = new List<NetworkDrive>();
            EnvironmentVariables = new EnvironmentVariables();
            PrintersAndPrinterDrivers = new PrintersAndPrinterDrivers();
            Services = new List<Service>();
            Products = new List<ProductInfo>();
            MachineConfig = new MachineConfiguration();
            ThinAppParams = new ThinAppParams();
            AppVGenerator = new AppV5PackageConfiguration();
            // Gives the AppV configuration a reference back to this file; PostDeserialized repeats
            // the call for the instance that deserialization creates.
            AppVGenerator.Initialize(this);
            AppXProperties = new AppXPackageProperties();
        }

        /// <summary>
        /// Static, so one flag serves every DiffFile in the process; setters in ProductInfo and
        /// PropertyFound set it, and PostDeserialized resets it.
        /// </summary>
        public static bool IsChanged { get; set; }

        [XmlAttribute("machineArch")]
        public MachineArchitecture Architecture { get; set; }

        [XmlIgnore]
        public bool Is64Bit
        {
            get
            {
                return Architecture == MachineArchitecture.x64;
            }
            set
            {
                // Writing false stores x86 whatever the previous architecture was, and reading is
                // true only for x64.
                Architecture = value ? MachineArchitecture.x64 : MachineArchitecture.x86;
            }
        }

        private string installDir;

        [XmlElement("localdrives")]
        public TLocalDrives LocalDrives { get; set; }

        [XmlElement("registry")]
        public TRegistry Registry { get; set; }

        [XmlElement("permissions")]
        public PermissionDifferenceList Permissions { get; set; }

        [XmlElement("networkConnectionsAndAdapters")]
        public NetworkConnectionsAndAdapters NetworkConnectionsAndAdapters { get; set; }

        [XmlArray("mappedNetworkDrives")]
        [XmlArrayItem("drive")]
        public List<NetworkDrive> MappedNetworkDrives { get; set; }

        [XmlElement("env_vars")]
        public EnvironmentVariables EnvironmentVariables { get; set; }

        [XmlElement("printers")]
        public PrintersAndPrinterDrivers PrintersAndPrinterDrivers { get; set; }

        [XmlArray("services")]
        [XmlArrayItem("service")]
        public List<Service> Services { get; set; }

        [XmlElement("product")]
        public List<ProductInfo> Products { get; set; }

        [XmlElement("thinAppParams")]
        public ThinAppParams ThinAppParams { get; set; }

        [XmlElement("AppV5PackageConfiguration")]
        public AppV5PackageConfiguration AppVGenerator { get; set; }

        [XmlElement("AppXPackageProperties")]
        public AppXPackageProperties AppXProperties { get; set; }

        [XmlElement("AppVPacketFile")]
        public string AppVPacketFile { get; set; }

        [XmlElement("INSTALLDIR")]
        public string InstallDir
        {
            get
            {
                return this.installDir;
            }

            // Sends a DiffFileEvent on every assignment, including an unchanged value and the
            // assignment XmlSerializer makes while loading; unlike the ProductInfo setters, it
            // does not touch IsChanged.
            set
            {
                this.installDir = value;
                Messenger.Default.Send(new DiffFileEvent
                    {
                    ChangedPropertyName = "InstallDir"
                });
            }
        }

        [XmlElement("AppSettings")]
        public AppSettings.AppSettings AppSettings { get; set; }

        [XmlElement("targetconfig")]
        public MachineConfiguration MachineConfig { get; set; }

        [XmlElement("summary")]
        public MSILayer.SummaryInfo Summary { get; set; }

        /// <summary>
        /// Order matters. The drive and registry trees finish their own post-deserialization before
        /// AppSettings.ReLink connects the settings to them. IsChanged is cleared only at the end,
        /// because setters that run during loading set it.
        /// </summary>
        public void PostDeserialized()
        {
            if (LocalDrives != null)
            {
                LocalDrives.PostDeserialized();
            }
            if (Registry != null)
            {
                Registry.PostDeserialized();
            }

            if (AppSettings != null)
            {
                AppSettings.ReLink(Registry, LocalDrives);
            }

            EnvironmentVariables?.PostDeserialized();

            ThinAppParams?.PostDeserialized();
            if (AppVGenerator != null)
            {
                // XmlSerializer assigns a newly created AppV5PackageConfiguration that never went
                // through Initialize, so it is bound to this file before its own post-processing.
                AppVGenerator.Initialize(this);
                AppVGenerator.PostDeserialized();
            }

            if (AppXProperties != null)
            {
                AppXProperties.Initilize(this);
                AppXProperties.PostDeserialized();
            }

            // For example, loading a product element runs the ProductInfo.Name setter, which sets
            // IsChanged to true; this reset makes a freshly loaded file count as unchanged.
            IsChanged = false;
            if (Summary != null)
            {
                Summary.IsChanged = false;
            }
        }

        /// <summary>
        /// Discards any existing AppSettings and builds a new one from the profile, the registry
        /// and drive trees, and the MSI log dictionaries.
        /// </summary>
        public void FillAppSettings(ProfileConfiguration profile, IEnumerable<Dictionary<string, string>> msiLogs)
        {
            AppSettings = new AppSettings.AppSettings();
            AppSettings.Fill(profile, this.Registry, this.LocalDrives, msiLogs);
        }

        /// <summary>
        /// Collects, across each included drive not marked Removed, the directories that are not
        /// known machine folders, with depth bounding how far the private overload descends; each
        /// drive counts as depth 1. If no UserProfileFolder custom directory exists, an empty path
        /// is passed and the user-profile limit is off.
        /// </summary>
        public List<TDirectory> GetNonStandardSubdirs(int depth)
        {
            var userProfile = MachineConfig.CustomDirectories.FirstOrDefault(
                directory =>
                {
                    return directory.DirId == "UserProfileFolder";
                });

            List<TDirectory> subdirs = new List<TDirectory>();
            foreach (var drive in LocalDrives.Drives.Where(drive => drive.IsIncluded && drive.State != State.Removed))
            {
                subdirs.AddRange(GetNonStandardSubdirs(drive, 1, depth, userProfile == null ? string.Empty : userProfile.FullPath));
            }

            return subdirs;
        }

        /// <summary>
        /// Returns early when Permissions is null, but otherwise needs LocalDrives and Registry.
        /// Gathers every excluded directory, file and registry key so the permission list can drop
        /// entries for them.
        /// </summary>
        public void ExcludePermsForExclResources()
        {
            if (Permissions == null)
                return;

            var dirs = LocalDrives.GetAllDirectories(directory => !directory.IsIncluded);
            var files = LocalDrives.GetAllFiles(file => !file.IsIncluded);
            var keys = Registry.GetAllKeys(key => !key.IsIncluded);

            Permissions.ExcludePermsForExclResources(dirs, files, keys);
        }

        /// <summary>
        /// Uses a depth limit of 2 and, when no current directory is given, picks a Program Files
        /// path as the default.
        /// </summary>
        public int FillInstallDirs(ref List<string> installDirsList, string currentInstalldir = null)
        {
            return FillDirs(ref installDirsList, 2, true, currentInstalldir);
        }

        /// <summary>
        /// Unlike FillInstallDirs, this walks every included, non-removed directory at any depth
        /// with an explicit stack, keeps known machine folders, and sorts the paths. Entries are
        /// appended to any list the caller passes in, so the returned index counts from that list's
        /// start; a currentDir that is not in the list gives -1.
        /// </summary>
        public int FillPrimaryVirtualAppDirs(ref List<string> primaryVirtualAppDirs, string currentDir = null)
        {
            if (primaryVirtualAppDirs == null)
            {
                primaryVirtualAppDirs = new List<string>();
            }

            var primaryVirtualAppDirsInFileSystem = new List<TDirectory>();
            var directoriesToProceed = new Stack<TDirectory>();
            // Drives seed the stack but are not added themselves; only their descendants are.
            LocalDrives.Drives.Where(drive => drive.IsIncluded && drive.State != State.Removed).ToList().ForEach(drive => directoriesToProceed.Push(drive));
            while (directoriesToProceed.Count > 0)
            {
                var current = directoriesToProceed.Pop();

                // Excluded or removed directories are skipped together with their whole subtree,
                // since they are never pushed.
                var subdirsToConsider = current.SubDirectories.Where(directoryToCheck => directoryToCheck.IsIncluded && directoryToCheck.State != State.Removed);
                foreach (var subdir in subdirsToConsider)
                {
                    primaryVirtualAppDirsInFileSystem.Add(subdir);
                    directoriesToProceed.Push(subdir);
                }
            }

            // The empty entry always comes before the sorted paths, so in a fresh list the first
            // real path sits at index 1.
            primaryVirtualAppDirs.Add(string.Empty);
            primaryVirtualAppDirs.AddRange(primaryVirtualAppDirsInFileSystem.OrderBy(dir => dir.FullPath).Select(dir => dir.FullPath));
            return primaryVirtualAppDirs.IndexOf(currentDir);
        }

        /// <summary>
        /// Appends an empty entry, then the non-standard subdirectory paths in traversal order.
        /// With no current directory and setDefaultCurrentInstalldir set, the first entry under a
        /// ProgramFilesFolder or ProgramFiles64Folder path wins; this prefix test is
        /// case-sensitive, unlike the one in the private GetNonStandardSubdirs.
        /// </summary>
        private int FillDirs(ref List<string> installDirsList, int maxDepth, bool setDefaultCurrentInstalldir, string currentInstalldir = null)
        {
            if (installDirsList == null)
            {
                installDirsList = new List<string>();
            }
            var subdirsInFileSystem = GetNonStandardSubdirs(maxDepth);
            installDirsList.Add(string.Empty);
            installDirsList.AddRange(subdirsInFileSystem.Select(dir => dir.FullPath));
            if ((null == currentInstalldir) && setDefaultCurrentInstalldir)
            {
                var progFilesDirs = from x in MachineConfig.CustomDirectories where (x.DirId == Programfilesfolder) || (x.DirId == Programfiles64Folder) select x;
                var defaultInstallDir = installDirsList.FirstOrDefault(x => progFilesDirs.Any(y => x.StartsWith(y.FullPath)));
                // Example: with entries "", C:\Data\Tool and C:\Program Files\Vendor, and a
                // ProgramFilesFolder of C:\Program Files, index 2 is returned. With no match, the
                // first real path (index 1) is chosen, or 0 when the list holds only the empty
                // entry.
                return (defaultInstallDir != null) ? installDirsList.IndexOf(defaultInstallDir) : (installDirsList.Count > 1 ? 1 : 0);
            }
            return installDirsList.IndexOf(currentInstalldir);
        }

        /// <summary>
        /// Returns the included, non-removed descendants of dir that are neither a known machine
        /// folder nor an ancestor of one, because the test asks whether any CustomDirectories path
        /// starts with the candidate's path (ignoring case). Known folders are not listed but reset
        /// the depth to 1, so counting restarts beneath them. A directory is added before the depth
        /// check, so one level past maxDepth is still listed but not descended.
        /// </summary>
        private List<TDirectory> GetNonStandardSubdirs(TDirectory dir, int depth, int maxDepth, string userProfile = null)
        {
            List<TDirectory> dirs = new List<TDirectory>();
            foreach (var directory in dir.SubDirectories.Where(directory => directory.IsIncluded && directory.State != State.Removed))
            {
                int localDepth = depth + 1;
                if (!MachineConfig.CustomDirectories.Any(machineDirectory => (machineDirectory.FullPath.StartsWith(directory.FullPath, StringComparison.InvariantCultureIgnoreCase))))
                {
                    dirs.Add(directory);
                }
                else
                {
                    // The reset holds for this folder only; each sibling counts its own depth.
                    localDepth = 1;
                }

                // With maxDepth 2 and C:\Program Files as a known folder: that folder resets to
                // depth 1; C:\Program Files\Vendor reaches 2 and is added and descended;
                // C:\Program Files\Vendor\App reaches 3 and is added but not descended.
                if (localDepth <= maxDepth)
                {
                    // The test uses the parent's path, so the user profile folder itself is
                    // entered and its direct children can be listed, but nothing below them is
                    // searched.
                    if (!string.IsNullOrEmpty(userProfile) && dir.FullPath.StartsWith(userProfile, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    dirs.AddRange(GetNonStandardSubdirs(directory, localDepth, maxDepth, userProfile));
                }
            }
            return dirs;
        }
    }
}
