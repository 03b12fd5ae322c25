/*
 * Turns the process's command-line arguments into one command object for the program to run. Parse
 * scans the arguments for a known switch, and the first one found picks a branch. That branch
 * checks the total argument count, then copies the following arguments into the static
 * GeneralConfiguration and SnapshotConfiguration settings and profileName. Where the branch uses
 * them, it deletes stale result.ok and result.failed markers, then returns a command. All
 * look-ahead goes through GetArgOrDefault, so each branch's use of i++ or ++i decides which
 * argument fills which setting. With no switch, a single existing file path opens that file;
 * otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Utils;
using MSIGeneratorWPF.Configurations.Commands;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Configurations
{
    /// <summary>
    /// Apart from profileName, every parsed value goes into static configuration classes, so each
    /// Parse call overwrites what an earlier call set for the same settings.
    /// </summary>
    public static class CmdArgs
    {
        /// <summary>
        /// Profile chosen by the last Parse: a profile path for -p, the next argument (possibly
        /// null) for -s2, and DefaultProfileName for -a1, -snapshot and -a2. For -a3 it is args[3]
        /// or the default; the other branches leave it as it was.
        /// </summary>
        public static string profileName { get; private set; }

        /// <summary>
        /// Count checks use args.Length, not the number of arguments after the switch, so "x -p a
        /// b" passes the 3-to-5 check for -p. Throws ArgumentOutOfRangeException on a bad count.
        /// </summary>
        public static ICmdLineCommand Parse(string[] args)
        {
            // Positions are tested in order and every switch branch returns, so the lowest-indexed
            // switch wins and any later switch is only read as a value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-p")
                {
                    // Form: -p DIFF MSI, then optionally -s, or a profile path optionally followed
                    // by -s.
                    if (args.Length < 3 || args.Length > 5)
                        throw new ArgumentOutOfRangeException();

                    // ++i moves past the switch before reading, so these two lines take the two
                    // arguments right after -p and leave i on the MSI name for the look-ahead
                    // below.
                    GeneralConfiguration.DiffFileLocation = args[++i];
                    GeneralConfiguration.MsiFileName = args[++i];
                    bool silentmode = false;
                    // Example: "-p d.xml o.msi -s" gives silent mode with no profile. "-p d.xml
                    // o.msi C:\p\x.prof -s" sets profileName to that path, ProfilesFolder to C:\p
                    // and silent mode on.
                    if (GetArgOrDefault(i, args) == "-s")
                    {
                        silentmode = true;
                    }
                    else if (GetArgOrDefault(i, args) != null)
                    {
                        profileName = args[++i];
                        GeneralConfiguration.ProfilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(profileName);
                        // Only a "-s" directly after the profile path turns on silent mode.
                        silentmode = GetArgOrDefault(i, args) == "-s";
                    }
                    GeneralConfiguration.IsSilenceMode = silentmode;

                    // Option is "2" in the -p, -a3 and -mst branches and "1" in -s2, -a1,
                    // -snapshot, -a2 and -a4; -std, -m and -o leave it unchanged.
                    GeneralConfiguration.Option = "2";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;

                    // The command gets the values just stored in GeneralConfiguration, plus the
                    // local silent flag.
                    return new CreateMsiFromExisting(GeneralConfiguration.DiffFileLocation, GeneralConfiguration.MsiFileName, profileName, silentmode);
                }

                if (args[i] == "-s2")
                {
                    // -s2 [PROFILE]: any count from 1 to 5 passes, and only the argument after the
                    // switch is read; a missing one leaves profileName null.
                    if (args.Length < 1 || args.Length > 5)
                        throw new ArgumentOutOfRangeException();

                    // Passing i++ reads args[i + 1] and then advances i; i is not used again
                    // before the return.
                    profileName = GetArgOrDefault(i++, args);
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.AutoCompare;
                    GeneralConfiguration.Option = "1";

                    // -s2 does not assign SnapShotFolder, so the snapshot1.xml lookup uses
                    // whatever folder SnapshotConfiguration already holds.
                    SetProcessTimeStart();

                    return new WaitingUserAction();
                }

                // Three spellings of the same command; nothing else is read or set.
                if (args[i] == "-o" || args[i] == "/config" || args[i] == "-config")
                {
                    return new ShowConfig();
                }

                if (args[i] == "-a1")
                {
                    // -a1 [FOLDER] [COPYFILES]: 2 or 3 arguments in all.
                    if (args.Length < 2 || args.Length > 3)
                        throw new ArgumentOutOfRangeException();

                    profileName = GeneralConfiguration.DefaultProfileName;

                    // Reads args[i + 1] and leaves i on it, so the CopyFiles look-ahead below
                    // reads the argument after the folder. An empty folder argument keeps the
                    // current SnapShotFolder.
                    string SnapShotFolder = GetArgOrDefault(i++, args);
                    if (!string.IsNullOrEmpty(SnapShotFolder))
                        SnapshotConfiguration.SnapShotFolder = SnapShotFolder;

                    GeneralConfiguration.CopyFiles = true;

                    // CopyFiles defaults to true, but any further argument replaces it.
                    // bool.TryParse yields true only for "true" in any letter case and false for
                    // anything else, so "yes" turns copying off.
                    if (GetArgOrDefault(i, args) != null)
                    {
                        bool copyFilesOption;
                        bool.TryParse(GetArgOrDefault(i, args), out copyFilesOption);

                        GeneralConfiguration.CopyFiles = copyFilesOption;
                    }

                    // Any result.ok or result.failed left in the snapshot folder is deleted up
                    // front. -snapshot, -a2, -a3, -a4, -std and -mst clear the same two markers,
                    // each in the folder that branch uses.
                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    GeneralConfiguration.AutoMode = true;
                    GeneralConfiguration.AutoInstall = false;
                    GeneralConfiguration.Option = "1";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Snapshot;
                    // Here DiffFileLocation points at the snapshot folder itself, not at a file.
                    GeneralConfiguration.DiffFileLocation = SnapshotConfiguration.SnapShotFolder;

                    // Cleanup runs once the folder is final; -snapshot and -a2 pass an extra
                    // argument (1 and 2) to the same call.
                    SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder);

                    return new AutoSnapShot1();
                }

                if (args[i] == "-snapshot")
                {
                    // -snapshot [COPYFILES]: 2 or 3 arguments in all. No folder is taken from the
                    // command line, so the current SnapShotFolder is used.
                    if (args.Length < 2 || args.Length > 3)
                        throw new ArgumentOutOfRangeException();

                    GeneralConfiguration.CopyFiles = true;

                    // GetArgOrDefault(i, args) reads the argument after -snapshot without moving
                    // i; it is parsed with the same true-only rule as in -a1.
                    if (GetArgOrDefault(i, args) != null)
                    {
                        bool copyFilesOption;
                        bool.TryParse(GetArgOrDefault(i, args), out copyFilesOption);

                        GeneralConfiguration.CopyFiles = copyFilesOption;
                    }

                    profileName = GeneralConfiguration.DefaultProfileName;

                    string PackageFolder = SnapshotConfiguration.SnapShotFolder;
                    SnapshotConfiguration.SnapShotFolder = PackageFolder;

                    string SnapShotFolder = SnapshotConfiguration.SnapShotFolder;
                    SnapshotConfiguration.SnapShotFolder = SnapShotFolder;

                    // The package name returned here is also the base name of the .mgsn path on
                    // the next line, so these two steps must stay in this order.
                    GeneralConfiguration.PackageName = BAL.Wrappers.Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName, null);
                    GeneralConfiguration.LastSysTracerSavedSnapshotPath = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolderSysTracer, GeneralConfiguration.PackageName + ".mgsn");

                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    GeneralConfiguration.AutoMode = true;
                    GeneralConfiguration.AutoInstall = false;
                    GeneralConfiguration.Option = "1";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Snapshot;
                    GeneralConfiguration.DiffFileLocation = SnapshotConfiguration.SnapShotFolder;

                    SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 1);

                    return new AutoSnapshoting();
                }

                if (args[i] == "-a2")
                {
                    // -a2 FOLDER DIFFDIR [COMPONENT] [FILTER...]: at least 4 arguments and no
                    // upper limit; arguments from index 4 on are exclusion filters.
                    if (args.Length < 4)
                        throw new ArgumentOutOfRangeException();

                    profileName = GeneralConfiguration.DefaultProfileName;

                    // GetArgOrDefault(i, args) reads args[i + 1] without moving i, so the two ++i
                    // calls below read args[i + 2] and args[i + 3].
                    string SnapShotFolder = GetArgOrDefault(i, args);
                    if (!string.IsNullOrEmpty(SnapShotFolder))
                        SnapshotConfiguration.SnapShotFolder = SnapShotFolder;

                    // Cleanup happens before the diff location is settled and uses only the
                    // snapshot folder.
                    SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 2);

                    GeneralConfiguration.AutoMode = true;
                    GeneralConfiguration.AutoInstall = false;
                    GeneralConfiguration.Option = "1";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.AutoCompare;

                    string DiffFileLocation = GetArgOrDefault(++i, args);
                    if (!string.IsNullOrEmpty(DiffFileLocation))
                        GeneralConfiguration.DiffFileLocation = DiffFileLocation;

                    // Example: "-a2 C:\snap C:\out App" gives PackageName App and DiffFileLocation
                    // C:\out\App.xml. With an empty component, the diff location stays C:\out as
                    // given.
                    string ComponentName = GetArgOrDefault(++i, args);
                    if (!string.IsNullOrEmpty(ComponentName))
                    {
                        GeneralConfiguration.PackageName = ComponentName;
                        GeneralConfiguration.DiffFileLocation = ZlpPathHelper.Combine(GeneralConfiguration.DiffFileLocation, ComponentName + ".xml");
                    }

                    // The diff file's directory is created if missing, and the markers are then
                    // cleared there rather than in the snapshot folder.
                    if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)))
                        ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation));

                    string autoInstallResultsOk = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    ZlpFileInfo[] files;
                    XDocument exclusionList = null;
                    var filters = new List<string>();

                    // Filters start at absolute index 4, not at i, and are lower-cased so they
                    // compare with the lower-cased file titles below.
                    if (args.Length > 4)
                    {
                        for (var index = 4; index < args.Length; index++)
                        {
                            filters.Add(args[index].ToLower());
                        }
                    }

                    // This reduces to: unless some filter equals #nofilters (in any case),
                    // exclusion files are loaded. Example: filters office and #nofilters give no
                    // exclusion list; office alone loads only office.exl.
                    if (filters.Count == 0 || (filters.Count > 0 && !filters.Contains("#nofilters")))
                    {
                        string configPath = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                        // Only *.exl files in StandardExclusionFilesFolder are read, and the
                        // folder path is lower-cased first.
                        files = ZlpIOHelper.GetFiles(configPath, "*.exl");

                        for (var fileIndex = 0; fileIndex < files.Length; fileIndex++)
                        {
                            ZlpFileInfo file = files[fileIndex];
                            if (filters.Count > 0)
                            {
                                // The title is the file name without ".exl", lower-cased as the
                                // filters are. Filters must match it exactly.
                                string fileTitle = FileSystemHelper.GetFileNameWithoutExtension(file.Name).ToLower();
                                if (!filters.Contains(fileTitle))
                                    continue;
                            }
                            using (XmlTextReader reader = new XmlTextReader(file.FullName))
                            {
                                // With no resolver, the reader does not fetch external entities or
                                // DTDs that the file refers to.
                                reader.XmlResolver = null;
                                XDocument doc = XDocument.Load(reader);
                                reader.Close();
                                // The first file read becomes the base document; each later file
                                // adds only the item children of its items element to the base's
                                // items element. Two files of 3 items each give one document with
                                // 6 items. If no file is read, ExclusionList ends up null.
                                if (exclusionList == null)
                                    exclusionList = doc;
                                else
                                {
                                    if (exclusionList.Root.Element("items") != null &&
                                        doc.Root.Element("items").HasElements)
                                        exclusionList.Root.Element("items").Add(doc.Root.Element("items").Elements("item"));
                                }
                            }
                        }

                        GeneralConfiguration.ExclusionList = exclusionList;
                    }
                    else
                    {
                        GeneralConfiguration.ExclusionList = null;
                    }

                    // The command gets the snapshot folder and Pools.BackgroundWorker; all other
                    // inputs stay in the static settings.
                    return new AutoSnapShot2(SnapshotConfiguration.SnapShotFolder, Pools.BackgroundWorker);
                }

                if (args[i] == "-a3")
                {
                    // -a3 DIFF [MSI] [PROFILE]: 3 or 4 arguments in all.
                    if (args.Length < 3 || args.Length > 4)
                        throw new ArgumentOutOfRangeException();

                    // The diff file's directory becomes the snapshot folder, but a non-empty MSI
                    // argument then replaces it with the MSI's directory. Example: "-a3 C:\d\x.xml
                    // C:\m\x.msi" uses C:\m.
                    string DiffFileLocation = GetArgOrDefault(i, args);
                    if (!string.IsNullOrEmpty(DiffFileLocation))
                    {
                        GeneralConfiguration.DiffFileLocation = DiffFileLocation;
                        SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                    }

                    string MsiFileLocation = GetArgOrDefault(++i, args);
                    if (!string.IsNullOrEmpty(MsiFileLocation))
                    {
                        GeneralConfiguration.MsiFileName = MsiFileLocation;
                        SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);
                    }

                    // The markers are deleted from the snapshot folder as set above (the MSI's
                    // folder when given), where the build's marker is written.
                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    GeneralConfiguration.AutoMode = true;

                    // The profile is read from absolute index 3, not relative to i. It also
                    // becomes DefaultProfileName, and the ProfileConfiguration built from it is
                    // not kept.
                    if (args.Length > 3 && !string.IsNullOrEmpty(args[3]))
                    {
                        profileName = args[3];
                        GeneralConfiguration.DefaultProfileName = profileName;
                        new ProfileConfiguration(profileName);
                    }
                    else
                    {
                        profileName = GeneralConfiguration.DefaultProfileName;
                    }

                    GeneralConfiguration.Option = "2";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.AutoCreateMsi;

                    return new AutoCreateMSI();
                }

                if (args[i] == "-a4")
                {
                    // -a4 FOLDER INSTALLPATH PACKAGE, then RESULTTYPE or PROFILEPATH RESULTTYPE,
                    // then an optional vendor MSI: 5 to 7 arguments in all.
                    if (args.Length < 5 || args.Length > 7)
                        throw new ArgumentOutOfRangeException();

                    // Starting value only; the result type parsed below overwrites it.
                    GeneralConfiguration.RezultType = 1;

                    // Three i++ reads take args[i + 1] to args[i + 3] in order and leave i on the
                    // package name.
                    SnapshotConfiguration.SnapShotFolder = GetArgOrDefault(i++, args);
                    GeneralConfiguration.InstallPath = GetArgOrDefault(i++, args);
                    GeneralConfiguration.PackageName = GetArgOrDefault(i++, args);
                    GeneralConfiguration.DiffFileLocation =
                        ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder,
                            GeneralConfiguration.PackageName + ".xml");

                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    // If the argument after the package parses as int, it is the result type and
                    // the profile path stays "default". Otherwise it is a profile path, and the
                    // next argument must parse, or int.Parse throws. Example: "... Pkg 2 v.msi"
                    // gives type 2; "... Pkg C:\prof\p1.xml 1" sets ProfilesFolder to C:\prof and
                    // type 1.
                    string profilePath = "default";
                    if (int.TryParse(GetArgOrDefault(i, args), out var resultType))
                    {
                        GeneralConfiguration.RezultType = resultType;
                        i++;
                    }
                    else
                    {
                        profilePath = GetArgOrDefault(i++, args);
                        GeneralConfiguration.ProfilesFolder =
                            ZlpPathHelper.GetDirectoryPathNameFromFilePath(profilePath);
                        GeneralConfiguration.RezultType = int.Parse(GetArgOrDefault(i++, args));
                    }

                    // The profile name is derived from profilePath, which is the literal "default"
                    // when no profile path was given.
                    GeneralConfiguration.DefaultProfileName = FileSystemHelper.GetFileNameWithoutExtension(profilePath);
                    new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);

                    // A vendor MSI argument is used only when the result type is not 1; with type
                    // 1, any further argument is ignored.
                    if (GetArgOrDefault(i, args) != null &&
                        GeneralConfiguration.RezultType != 1)
                    {
                        GeneralConfiguration.VendorMsiFileName = GetArgOrDefault(i, args);
                    }

                    GeneralConfiguration.IsSilenceMode = true;

                    // Unlike the other snapshot branches, -a4 runs with AutoMode off, AutoInstall
                    // on and silent mode set.
                    GeneralConfiguration.AutoMode = false;
                    GeneralConfiguration.AutoInstall = true;
                    GeneralConfiguration.Option = "1";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.Snapshot;

                    ZlpFileInfo[] files;
                    XDocument exclusionList = null;
                    var filters = new List<string>();

                    // filters is empty here, so every .exl file is merged by the same rules as in
                    // -a2.
                    if (filters.Count == 0 || (filters.Count > 0 && !filters.Contains("#nofilters")))
                    {
                        string configPath = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                        files = ZlpIOHelper.GetFiles(configPath, "*.exl");

                        for (var fileIndex = 0; fileIndex < files.Length; fileIndex++)
                        {
                            ZlpFileInfo file = files[fileIndex];
                            if (filters.Count > 0)
                            {
                                string fileTitle = FileSystemHelper.GetFileNameWithoutExtension(file.Name).ToLower();
                                if (!filters.Contains(fileTitle))
                                    continue;
                            }

                            using (XmlTextReader reader = new XmlTextReader(file.FullName))
                            {
                                reader.XmlResolver = null;
                                XDocument doc = XDocument.Load(reader);
                                reader.Close();
                                if (exclusionList == null)
                                    exclusionList = doc;
                                else
                                {
                                    if (exclusionList.Root.Element("items") != null &&
                                        doc.Root.Element("items").HasElements)
                                        exclusionList.Root.Element("items").Add(doc.Root.Element("items").Elements("item"));
                                }
                            }
                        }

                        GeneralConfiguration.ExclusionList = exclusionList;
                    }
                    else
                    {
                        GeneralConfiguration.ExclusionList = null;
                    }

                    // Cleanup of the snapshot folder comes last, after the profile and exclusions
                    // are set.
                    SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder);

                    return new FullCircleForMsiGenerator();
                }

                if (args[i] == "-std")
                {
                    // -std FOLDER1 FOLDER2 DIFF: 3 or 4 arguments in all; the three i++ reads take
                    // args[i + 1] to args[i + 3].
                    if (args.Length < 3 || args.Length > 4)
                        throw new ArgumentOutOfRangeException();

                    SnapshotConfiguration.SySTracerSnapShotFolder1 = GetArgOrDefault(i++, args);
                    SnapshotConfiguration.SySTracerSnapShotFolder2 = GetArgOrDefault(i++, args);
                    GeneralConfiguration.DiffFileLocation = GetArgOrDefault(i++, args);
                    // The snapshot folder is the diff file's directory and is created if missing,
                    // so the markers below are cleared beside the diff file.
                    SnapshotConfiguration.SnapShotFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                    if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
                        ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);

                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    ZlpFileInfo[] files;
                    XDocument exclusionList = null;
                    var filters = new List<string>();

                    // As in -a4, filters is empty, so all .exl files are merged.
                    if (filters.Count == 0 || (filters.Count > 0 && !filters.Contains("#nofilters")))
                    {
                        string configPath = GeneralConfiguration.StandardExclusionFilesFolder.ToLower();
                        files = ZlpIOHelper.GetFiles(configPath, "*.exl");

                        for (var fileIndex = 0; fileIndex < files.Length; fileIndex++)
                        {
                            ZlpFileInfo file = files[fileIndex];
                            if (filters.Count > 0)
                            {
                                string fileTitle = FileSystemHelper.GetFileNameWithoutExtension(file.Name).ToLower();
                                if (!filters.Contains(fileTitle))
                                    continue;
                            }
                            using (XmlTextReader reader = new XmlTextReader(file.FullName))
                            {
                                reader.XmlResolver = null;
                                XDocument doc = XDocument.Load(reader);
                                reader.Close();
                                if (exclusionList == null)
                                    exclusionList = doc;
                                else
                                {
                                    if (exclusionList.Root.Element("items") != null &&
                                        doc.Root.Element("items").HasElements)
                                        exclusionList.Root.Element("items").Add(doc.Root.Element("items").Elements("item"));
                                }
                            }
                        }

                        GeneralConfiguration.ExclusionList = exclusionList;
                    }
                    else
                    {
                        GeneralConfiguration.ExclusionList = null;
                    }

                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.SysTracer;
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.AutoMode = true;

                    return new SysTrace();
                }

                if (args[i] == "-m")
                {
                    // -m FOLDER: exactly 2 arguments. The folder is read with index 0, that is
                    // args[1], whatever position -m has.
                    if (args.Length != 2)
                        throw new ArgumentOutOfRangeException();

                    SnapshotConfiguration.SnapShotFolder = GetArgOrDefault(0, args);

                    if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
                        ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);

                    return new AutoMonitoring();
                }

                if (args[i] == "-mst")
                {
                    // -mst [-u] DIFF VENDORMSI MSI [LOGFILE] [PROFILE]: 4 to 7 arguments in all.
                    if (args.Length < 4 || args.Length > 7)
                        throw new ArgumentOutOfRangeException();


                    // A -u right after the switch is only skipped; it sets nothing in this method.
                    if (GetArgOrDefault(i, args) == "-u")
                        i++;

                    GeneralConfiguration.DiffFileLocation = GetArgOrDefault(i++, args);
                    GeneralConfiguration.VendorMsiFileName = GetArgOrDefault(i++, args);
                    GeneralConfiguration.MsiFileName = GetArgOrDefault(i++, args);

                    // The markers are cleared in the output MSI's directory.
                    SnapshotConfiguration.SnapShotFolder =
                        ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);

                    string autoInstallResultsOk = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.ok");
                    string autoInstallResultsFailed = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "result.failed");
                    if (ZlpIOHelper.FileExists(autoInstallResultsOk))
                        ZlpIOHelper.DeleteFile(autoInstallResultsOk);
                    if (ZlpIOHelper.FileExists(autoInstallResultsFailed))
                        ZlpIOHelper.DeleteFile(autoInstallResultsFailed);

                    // An optional argument containing ':' is taken as the vendor MSI log file,
                    // with any argument after it as the profile; one without ':' is the profile
                    // itself. Example: "-mst -u d.xml v.msi C:\o\o.msi C:\log.txt prof" gives log
                    // C:\log.txt and profile prof.
                    if (GetArgOrDefault(i, args) != null)
                    {
                        if (GetArgOrDefault(i, args).Contains(":"))
                        {
                            GeneralConfiguration.LogFileForVendoMsi = GetArgOrDefault(i++, args);
                            if (GetArgOrDefault(i, args) != null)
                                GeneralConfiguration.DefaultProfileName = GetArgOrDefault(i, args);
                        }
                        else
                        {
                            GeneralConfiguration.DefaultProfileName = GetArgOrDefault(i, args);
                        }
                    }

                    // Built from DefaultProfileName whether or not a profile argument was given;
                    // the instance is not kept.
                    new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);

                    GeneralConfiguration.Option = "2";
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
                    GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.AutoCreateMsi;
                    GeneralConfiguration.AutoMode = true;
                    GeneralConfiguration.IsSilenceMode = true;
                    // The result type is fixed at 2 here, unlike -a4, where it comes from the
                    // arguments.
                    GeneralConfiguration.RezultType = 2;

                    return new AutoCreateMSI();
                }
            }

            // Reached only when no argument matched a switch. IsAccessDenied is cleared first, so
            // a true left by an earlier call does not stay.
            if (args.Length == 1)
            {
                string argpath = args[0];
                GeneralConfiguration.IsAccessDenied = false;

                if (ZlpIOHelper.FileExists(argpath))
                {
                    // .appv files (matched case-insensitively) go to AppvFileLocation, and
                    // anything else is opened as a diff file. The other location is nulled, so
                    // exactly one of the two is set.
                    if (args[0].EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
                    {
                        GeneralConfiguration.AppvFileLocation = args[0];
                        GeneralConfiguration.DiffFileLocation = null;
                    }
                    else
                    {
                        GeneralConfiguration.AppvFileLocation = null;
                        GeneralConfiguration.DiffFileLocation = args[0];
                    }

                    return new OpenDiffFile();
                }
                else
                {
                    // A path for which FileExists is false is reported through these two settings
                    // rather than by an exception, and Parse then returns null.
                    GeneralConfiguration.IsAccessDenied = true;
                    GeneralConfiguration.PathToFileIsAccessDenied = argpath;
                }
            }

            // Null also results for no arguments, and for two or more arguments with no recognised
            // switch.
            return null;
        }

        /// <summary>
        /// Returns the argument after position i, or null when i is the last index. i is a copy, so
        /// the caller's i moves only through the i++ or ++i it passes. With i = 0,
        /// GetArgOrDefault(i++, args) reads args[1] and leaves i at 1; GetArgOrDefault(++i, args)
        /// sets i to 1 and reads args[2].
        /// </summary>
        private static string GetArgOrDefault(int i, string[] args)
        {
            return i + 1 < args.Length ? args[++i] : null;
        }

        /// <summary>
        /// Takes ProccesStartTime from the created attribute on the root of snapshot1.xml in
        /// SnapShotFolder; without the file, a root or the attribute, the current time is used.
        /// </summary>
        private static void SetProcessTimeStart()
        {
            string snapshot1Path = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "snapshot1.xml");
            if (ZlpIOHelper.FileExists(snapshot1Path))
            {
                XDocument snapshotDocument;

                using (XmlTextReader reader = new XmlTextReader(snapshot1Path))
                {
                    reader.XmlResolver = null;
                    snapshotDocument = XDocument.Load(reader);
                    reader.Close();
                }

                // Convert.ToDateTime parses with the current culture and throws FormatException on
                // a value it cannot read.
                if (snapshotDocument.Root != null && snapshotDocument.Root.Attribute("created") != null)
                    GeneralConfiguration.ProccesStartTime = Convert.ToDateTime(snapshotDocument.Root.Attribute("created").Value);
                else
                    GeneralConfiguration.ProccesStartTime = DateTime.Now;
            }
            else
            {
                GeneralConfiguration.ProccesStartTime = DateTime.Now;
            }
        }
    }
}
