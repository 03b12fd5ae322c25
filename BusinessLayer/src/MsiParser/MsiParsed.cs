/*
 * Loads a Windows Installer package and works out where its directories, files, components,
 * registry values and INI entries would land on a target machine. The constructor reads the
 * package code, loads the tables through Msi, makes sure TARGETDIR has a target path, and then
 * calls Resolve. Resolve fills the property store held by FormattedResolveHelper, taking values
 * either from an installer log or from the Property table. It then replays the
 * InstallExecuteSequence: property and directory custom actions update the store, and the standard
 * actions CostFinalize, InstallFiles, WriteIniValues and WriteRegistryValues trigger the matching
 * resolve steps, with any of these missing from the sequence run afterwards. Components and
 * directories must be resolved before files, and files before the registry step, because the type
 * library and verb entries read both lists. Two static helpers read and write the database code
 * page by exporting or importing the special _ForceCodepage table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MsiDataModel;
using MSILayer;
using ZetaLongPaths;
using WindowsInstaller;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths.Native;
using File = System.IO.File;
using Path = System.IO.Path;
using Record = WindowsInstaller.Record;
using BusinessLayer.MsiParser.Formatted;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using MachineDirectory = BusinessLayer.Utils.MachineConfiguration.MachineDirectory;
using DataLayer;
using FileAccess = ZetaLongPaths.Native.FileAccess;
using FileShare = ZetaLongPaths.Native.FileShare;

namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// All resolution happens inside the constructor, and the setters are private, so the public
    /// lists are complete once construction returns. Each resolve step builds a new list and
    /// replaces its property, except ParsedDirectories, which is created empty in the constructor
    /// and only appended to.
    /// </summary>
    public class MsiParsed : IMsiParsed
    {
        /// <summary>
        /// When logFilePath is given, the properties parsed from that log replace the Property
        /// table as the source of values. A non-empty log dictionary also makes Resolve skip the
        /// sequence replay and use the fixed resolve order instead.
        /// </summary>
        public MsiParsed(string filePath, MachineConfiguration machineConfig, string logFilePath = null)
        {
            Dictionary<string, string> propsFromLog = null;
            if (!String.IsNullOrEmpty(logFilePath))
            {
                propsFromLog = MsiLogParser.GetMsiProperties(logFilePath);
            }

            // Formatter has to exist before GetPackageCode runs, because GetPackageCode stores the
            // PackageCode property in it. The two lists are created here because Resolve appends
            // to ParsedDirectories and reads both lists.
            Formatter = new FormattedResolveHelper(machineConfig, this);
            ParsedDirectories = new List<MsiDirectory>();
            ParsedIniFiles = new List<MsiIniFileItem>();

            // Opens the package a second time through the installer COM API, separately from the
            // Msi object loaded below, only to read the summary information.
            GetPackageCode(filePath);

            Msi = new Msi();
            Msi.Load(filePath);

            // config refers to the same object as machineConfig, so the default TARGETDIR entry
            // added below ends up in the caller's configuration too.
            MachineConfiguration config = machineConfig;
            if (config == null)
            {
                // No custom targetpath, use default.
                config = new MachineConfiguration();
                // A null configuration becomes a new one whose only custom directory is TARGETDIR
                // at C:\, which ResolveDirectoriesViaFormattedResolve needs in order to proceed.
                config.CustomDirectories.Add(new MachineDirectory("TARGETDIR", "C:\\"));
            }
            else
            {
                if (!machineConfig.IsCustomDir("TARGETDIR"))
                {
                    // No custom targetpath, use default.
                    config.CustomDirectories.Add(new MachineDirectory("TARGETDIR", "C:\\"));
                }
            }
            // Resolve receives the patched configuration, never the raw null, so the TARGETDIR
            // check inside directory resolution finds an entry.
            Resolve(config, propsFromLog);
        }

        /// <summary>
        /// Property store shared by every resolve step. Directory properties set through it end in
        /// a backslash, so a formatted string such as "[TARGETDIR]App" joins without an extra
        /// separator.
        /// </summary>
        public FormattedResolveHelper Formatter { get; private set; }

        /// <summary>
        /// Stays Guid.Empty when the installer object cannot be created or the summary property
        /// does not parse as a GUID.
        /// </summary>
        public Guid PackageCode { get; private set; }

        public Msi Msi { get; private set; }

        /// <summary>
        /// The first entry is TARGETDIR; the others follow in the order their parents became
        /// resolvable, not in Directory table order.
        /// </summary>
        public List<MsiDirectory> ParsedDirectories { get; private set; }

        public List<MsiIniFileItem> ParsedIniFiles { get; private set; }

        /// <summary>
        /// Null until ResolveFiles runs. It holds only the File rows whose component exists in
        /// Components and whose component directory is in ParsedDirectories.
        /// </summary>
        public List<IMsiFileItem> Files { get; private set; }

        /// <summary>
        /// Combines rows from the Registry table with entries built from the AppId, Class, ProgId,
        /// TypeLib, Extension, MIME and Verb tables. Only the Registry table rows get formatted
        /// values from UpdateRegistry.
        /// </summary>
        public List<IMsiRegistryItem> RegKeys { get; private set; }

        /// <summary>
        /// Null until ResolveComponents runs, and ResolveFiles, ResolveRegistryTypeLib and
        /// ResolveRegistryVerb all read it.
        /// </summary>
        public List<MsiComponentItem> Components { get; private set; }

        /// <summary>
        /// Returns the code page of a Windows Installer MSI package
        /// </summary>
        /// <param name="pathToMSI">The complete path and file name of the Windows Installer package for which the code page is to be retrieved</param>
        /// <returns>Returns the code page if successful or -1 if it was unsuccessful</returns>
        public static int GetDataBaseCodePage(String pathToMSI)
        {
            // Every failure inside, whether from COM, file access or parsing, ends in the catch
            // below and becomes -1.
            try
            {
                // GetTempFileName creates an empty file, and the export below writes the table
                // into that same name.
                string tempFile = Path.GetTempFileName();
                string codePageText = String.Empty;
                var installer = WindowsInstaller.InstallerFactory.Create();

                if (installer == null)
                {
                    return -1;
                }

                // Paths longer than 250 characters are converted to their short form before
                // OpenDatabase is given them.
                if (pathToMSI.Length > 250)
                {
                    pathToMSI = FileSystemHelper.GetShortPathName(pathToMSI);
                }
                WindowsInstaller.Database db = installer.OpenDatabase(pathToMSI, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
                // Exporting the _ForceCodepage pseudo-table writes a text file that contains the
                // database code page next to the table name.
                db.Export("_ForceCodepage", ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempFile), ZlpPathHelper.GetFileNameFromFilePath(tempFile));

                // The file is opened through a native handle built from the directory and file
                // name of the temp path, and that handle is wrapped in a read-only FileStream.
                using (FileStream fs = new FileStream(ZlpIOHelper.CreateFileHandle(ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempFile) + "\\" + ZlpPathHelper.GetFileNameFromFilePath(tempFile), CreationDisposition.OpenExisting, FileAccess.GenericRead, FileShare.Read), System.IO.FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.ASCII))
                    {
                        // Only the last non-empty line survives the loop. For the layout that
                        // SetDataBaseCodePage writes (two empty lines, then
                        // "1252\t_ForceCodepage"), codePageText ends as "1252".
                        while (sr.Peek() != -1) //This will read until the end of the file
                        {
                            string line = sr.ReadLine();
                            if (!String.IsNullOrEmpty(line))
                            {
                                // Splitting on both tab and space takes the first token, so
                                // "1252\t_ForceCodepage" yields "1252".
                                codePageText = line.Split('\t', ' ')[0];
                            }
                        }
                    }
                }

                // The COM objects are released before the parse, so a parse failure does not leave
                // them held.
                WindowsInstaller.InstallerFactory.Release(db);
                WindowsInstaller.InstallerFactory.Release(installer);

                // Int32.Parse throws when no line was found (codePageText is still empty) or when
                // the token is not a number, and the outer catch turns that into -1.
                int codePage = Int32.Parse(codePageText);

                // The exported file is deleted only after the code page has parsed, just before
                // the value is returned.
                if (ZlpIOHelper.FileExists(tempFile))
                {
                    ZlpIOHelper.DeleteFile(tempFile);
                }

                return codePage;
            }
            catch
            {
                // Any exception, from opening the database through parsing, is reported only as
                // -1.
                return -1;
            }
        }

        /// <summary>
        /// Sets the code page of a Windows Installer MSI package
        /// </summary>
        /// <param name="pathToMSI">The complete path and filename of the Windows Installer package to refactor</param>
        /// <param name="codePage">The code page to file in the package</param>
        /// <returns>True if the code page has been set successfully; false if it could not be set</returns>
        public static bool SetDataBaseCodePage(String pathToMSI, int codePage)
        {
            // The temp file has a fixed name in the temp folder, so it is deleted both before
            // writing and in the finally block.
            string tempFile = Path.GetTempPath() + "codepage.idt";
            try
            {
                // A null installer returns false, and the finally block still runs the temp-file
                // cleanup.
                var installer = WindowsInstaller.InstallerFactory.Create();
                if (installer == null)
                {
                    return false;
                }

                // The same 250-character short-path conversion as in GetDataBaseCodePage is
                // applied before the database is opened.
                if (pathToMSI.Length > 250)
                {
                    pathToMSI = FileSystemHelper.GetShortPathName(pathToMSI);
                }

                // Transact mode is required for the Commit call below to write the imported code
                // page back to the package.
                WindowsInstaller.Database db = installer.OpenDatabase(pathToMSI, MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

                // A leftover file from an earlier call would otherwise be reopened with OpenAlways
                // and keep any extra bytes beyond what is written now.
                if (ZlpIOHelper.FileExists(tempFile))
                {
                    ZlpIOHelper.DeleteFile(tempFile);
                }

                using (FileStream fs = new FileStream(ZlpIOHelper.CreateFileHandle(tempFile, CreationDisposition.OpenAlways, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.Read), System.IO.FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.ASCII))
                    {
                        // Writes two empty lines and then "<codePage>\t_ForceCodepage", for
                        // example "1252\t_ForceCodepage". This is the same layout
                        // GetDataBaseCodePage reads back by taking the first token of the last
                        // non-empty line.
                        sw.WriteLine(String.Empty);
                        sw.WriteLine(String.Empty);
                        sw.Write(codePage + "\t_ForceCodepage");
                    }
                }

                // Import and commit have their own try so that their failure releases the COM
                // objects before returning false; the outer finally still deletes the temp file.
                try
                {
                    db.Import(ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempFile), ZlpPathHelper.GetFileNameFromFilePath(tempFile));
                    db.Commit();
                }
                catch
                {
                    WindowsInstaller.InstallerFactory.Release(db);
                    WindowsInstaller.InstallerFactory.Release(installer);
                    return false;
                }

                WindowsInstaller.InstallerFactory.Release(db);
                WindowsInstaller.InstallerFactory.Release(installer);

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on success, on the early return and on every failure path, so the
                // fixed-name temp file does not outlive the call.
                if (ZlpIOHelper.FileExists(tempFile))
                {
                    ZlpIOHelper.DeleteFile(tempFile);
                }
            }
        }

        /// <summary>
        /// 35 and 51 are the Windows Installer custom action base types for setting a directory and
        /// setting a property. The values 52 to 55 are used here only as tags for the standard
        /// actions picked out of the execute sequence.
        /// </summary>
        internal enum CustomActionType
        {
            SetDirectory = 35,
            SetProperty = 51,
            CostFinalize = 52,
            InstallFiles = 53,
            WriteIniValues = 54,
            WriteRegistryValues = 55,
        }

        /// <summary>
        /// One replayable step of the execute sequence. Source names the property or directory a
        /// custom action sets, and Target holds the formatted expression it is set to. Both are
        /// empty for the standard-action tags.
        /// </summary>
        private struct ResolvedCustomAction
        {
            public string Name { get; set; }
            public string Source { get; set; }
            public string Target { get; set; }
            public CustomActionType Type { get; set; }
        }

        /// <summary>
        /// For each directory, resolve it to find out where it'll go when installed.
        /// Record Source, Target, Version for each file.
        /// </summary>
        /// <param name="machineConfig"></param>
        private void Resolve(MachineConfiguration machineConfig, Dictionary<string, string> propsFromLog = null)
        {
            // Log values fill the store instead of the Property table. An empty but non-null
            // dictionary therefore loads neither source and still takes the sequence path below.
            if (propsFromLog != null)
            {
                foreach (KeyValuePair<string, string> kvp in propsFromLog)
                {
                    Formatter.SetProp(kvp.Key, kvp.Value);
                }
            }
            else
            {
                //propsFromMsi
                ResolveProperties();
            }

            // See if we can get the sequence logic out of the execute sequences.
            int temp = 0;
            MsiTable instExeSeq = Msi.GetTable("installexecutesequence");
            MsiTable customAction = Msi.GetTable("customaction");
            // Because && binds tighter than ||, the fixed order is used when there is no
            // InstallExecuteSequence table, or when the log supplied at least one property.
            if (instExeSeq == null || propsFromLog != null && propsFromLog.Any())
            {
                // Install Execute Sequence table is empty, do it without execute sequences (old dirty way.)
                ResolveDirectoriesViaFormattedResolve(machineConfig);
                ResolveComponents();
                ResolveFiles();
                ResolveRegistry();
                ResolveIniFiles();
                UpdateDirectories();
                UpdateRegistry();

                return;
            }
            // Rows whose Sequence is not an integer, or is negative, are dropped. The rest are
            // sorted ascending by sequence, so actions replay in install order. temp is copied
            // into each item right after its own TryParse, before OrderBy buffers the items.
            var sortedRows =
                    instExeSeq.Rows.Select(row => new { row, isNum = Int32.TryParse(Convert.ToString(row["Sequence"]), out temp) })
                                        .Where(a => a.isNum)
                                        .Select(a => new { sn = a, sequence = temp })
                                        .Where(a => a.sequence >= 0) // Action must be scheduled
                                        .OrderBy(a => a.sequence)
                                        .Select(a => new { action = a, actionName = Convert.ToString(a.sn.row["Action"]) })
                                        .Select(a => a.actionName);

            List<ResolvedCustomAction> resolvedActions = new List<ResolvedCustomAction>();
            // Only the four standard actions and custom actions of type 51 or 35 become steps;
            // every other action name is ignored.
            foreach (string action in sortedRows)
            {
                if (action == "CostFinalize")
                {
                    resolvedActions.Add(new ResolvedCustomAction
                    {
                        Name = "CostFinalize",
                        Source = String.Empty,
                        Target = String.Empty,
                        Type = CustomActionType.CostFinalize
                    });
                }
                else if (action == "InstallFiles")
                {
                    resolvedActions.Add(new ResolvedCustomAction
                    {
                        Name = "InstallFiles",
                        Source = String.Empty,
                        Target = String.Empty,
                        Type = CustomActionType.InstallFiles
                    });
                }
                else if (action == "WriteIniValues")
                {
                    resolvedActions.Add(new ResolvedCustomAction
                    {
                        Name = "WriteIniValues",
                        Source = String.Empty,
                        Target = String.Empty,
                        Type = CustomActionType.WriteIniValues
                    });
                }
                else if (action == "WriteRegistryValues")
                {
                    resolvedActions.Add(new ResolvedCustomAction
                    {
                        Name = "WriteRegistryValues",
                        Source = String.Empty,
                        Target = String.Empty,
                        Type = CustomActionType.WriteRegistryValues
                    });
                }
                else if (customAction != null)
                {
                    // Action names are compared exactly (case-sensitively), and only the first
                    // CustomAction row with that name is used.
                    var result = customAction.Rows.FirstOrDefault(msiRow => Convert.ToString(msiRow["Action"]) == action);
                    int type;
                    if (result != null && Int32.TryParse(Convert.ToString(result["Type"]), out type))
                    {
                        // Type 51 is tested before 35 because every bit of 35 is also set in 51,
                        // so a type-51 action would pass the 35 test too. Extra option bits still
                        // match: 307 (51 + 256) & 51 gives 51.
                        if ((type & (int)CustomActionType.SetProperty) == (int)CustomActionType.SetProperty)
                        {
                            resolvedActions.Add(new ResolvedCustomAction
                            {
                                Name = action,
                                Source = Convert.ToString(result["Source"]),
                                Target = Convert.ToString(result["Target"]),
                                Type = CustomActionType.SetProperty
                            });
                        }
                        else if ((type & (int)CustomActionType.SetDirectory) == (int)CustomActionType.SetDirectory)
                        {
                            resolvedActions.Add(new ResolvedCustomAction
                            {
                                Name = action,
                                Source = Convert.ToString(result["Source"]),
                                Target = Convert.ToString(result["Target"]),
                                Type = CustomActionType.SetDirectory
                            });
                        }
                    }
                }
            }

            // These flags record which standard steps the replay covered, so the catch-all below
            // can run only the missing ones.
            bool costFinalizeCalled, installFilesCalled, writeIniValuesCalled, writeRegistryValuesCalled;
            costFinalizeCalled = installFilesCalled = writeIniValuesCalled = writeRegistryValuesCalled = false;

            foreach (ResolvedCustomAction action in resolvedActions)
            {
                // Steps run strictly in sequence order. A SetDirectory or SetProperty placed
                // before CostFinalize changes the directory paths computed there; one placed after
                // it reaches the directories only through UpdateDirectories at InstallFiles.
                RunCustomAction(action, machineConfig);

                switch (action.Type)
                {
                    case CustomActionType.CostFinalize:
                        costFinalizeCalled = true;
                        break;
                    case CustomActionType.InstallFiles:
                        installFilesCalled = true;
                        break;
                    case CustomActionType.WriteIniValues:
                        writeIniValuesCalled = true;
                        break;
                    case CustomActionType.WriteRegistryValues:
                        writeRegistryValuesCalled = true;
                        break;
                }
            }

            // In the case of just-in-case catch alls for actions that don't
            // exist within this MSI.
            if (!costFinalizeCalled)
            {
                // Without CostFinalize in the sequence, directories, components and files are
                // resolved here, after all property custom actions have run.
                ResolveDirectoriesViaFormattedResolve(machineConfig);
                ResolveComponents();
                ResolveFiles();
            }
            if (!installFilesCalled)
            {
                // Copies the final directory properties into ParsedDirectories when InstallFiles
                // never triggered that copy.
                UpdateDirectories();
            }
            if (!writeRegistryValuesCalled)
            {
                // ResolveRegistry reads Components and Files, so it must come after the
                // CostFinalize work above.
                ResolveRegistry();
            }
            if (!writeIniValuesCalled)
            {
                ResolveIniFiles();
            }
        }

        /// <summary>
        /// Applies one replayed step to the shared property store or runs the resolve methods that
        /// the standard action stands for.
        /// </summary>
        private void RunCustomAction(ResolvedCustomAction action, MachineConfiguration machineConfig)
        {
            switch (action.Type)
            {
                case CustomActionType.SetDirectory:
                    // The directory's formatted target is expanded with the current properties. An
                    // empty result removes the directory property instead of storing an empty
                    // path.
                    string resolution = Formatter.Resolve(action.Target);
                    if (String.IsNullOrEmpty(resolution))
                    {
                        Formatter.DeleteProp(action.Source);
                    }
                    else
                    {
                        // Forces exactly one trailing backslash, so a resolution of "C:\Program
                        // Files\App" and one of "C:\Program Files\App\" both store "C:\Program
                        // Files\App\".
                        Formatter.SetProp(action.Source, resolution.TrimEnd('\\') + "\\");
                    }
                    break;
                case CustomActionType.SetProperty:
                    // Same rule as the directory case: an empty expansion deletes the property,
                    // and anything else is stored unchanged without a trailing backslash being
                    // added.
                    string propertyValue = Formatter.Resolve(action.Target);
                    if (String.IsNullOrEmpty(propertyValue))
                    {
                        Formatter.DeleteProp(action.Source);
                    }
                    else
                    {
                        Formatter.SetProp(action.Source, propertyValue);
                    }
                    break;
                case CustomActionType.CostFinalize:
                    // Matches the point in a real install where directory paths are fixed, so the
                    // properties set so far decide every directory path.
                    ResolveDirectoriesViaFormattedResolve(machineConfig);
                    ResolveComponents();
                    ResolveFiles();
                    break;
                case CustomActionType.InstallFiles:
                    // Only refreshes ResolvedPath on already parsed directories; no new
                    // directories are created here.
                    UpdateDirectories();
                    break;
                case CustomActionType.WriteIniValues:
                    ResolveIniFiles();
                    break;
                case CustomActionType.WriteRegistryValues:
                    // RegKeys is rebuilt first so that UpdateRegistry has items to format.
                    ResolveRegistry();
                    UpdateRegistry();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Copies every Property table row into the store as text, keyed by the Property column; a
        /// missing table leaves the store unchanged.
        /// </summary>
        private void ResolveProperties()
        {
            MsiTable table = Msi.GetTable("property");
            if (table == null)
            {
                return;
            }
            foreach (MsiRow row in table.Rows)
            {
                Formatter.SetProp(Convert.ToString(row["Property"]), Convert.ToString(row["Value"]));
            }
        }

        /// <summary>
        /// Builds ParsedDirectories from the Directory table and stores each directory's path as a
        /// property ending in a backslash. Parents must be parsed before their children, which the
        /// repeated passes below take care of.
        /// </summary>
        private void ResolveDirectoriesViaFormattedResolve(MachineConfiguration machineConfig)
        {
            MsiTable table = Msi.GetTable("directory");

            if (table == null)
            {
                return;
            }

            // A linked list allows rows to be removed during the walk without breaking it; what
            // remains at any time is the set of directories not yet resolved.
            LinkedList<MsiRow> linkedRows = new LinkedList<MsiRow>(table.Rows);

            if (linkedRows.Count == 0)
            {
                return;
            }

            // TARGETDIR is the root every other directory chains up to; without it nothing can be
            // parented, so nothing is parsed.
            MsiRow rootItem = linkedRows.FirstOrDefault(row => Convert.ToString(row["Directory"]) == "TARGETDIR");
            if (rootItem == null)
            {
                return; //MSI is corrupt, it doesn't have a TARGETDIR, return
            }

            // Continues only when some custom directory has the id TARGETDIR. The constructor adds
            // one when missing, so this return is reached only through other callers.
            if (machineConfig.CustomDirectories.All(directory => directory.DirId != "TARGETDIR") == false)
            {
                // ROOTDRIVE keeps an existing value, for example one taken from the log or the
                // Property table; otherwise it becomes the TARGETDIR target path with one trailing
                // backslash.
                if (!Formatter.PropIsResolved("ROOTDRIVE"))
                {
                    // Root Drive property is standard for all dirs
                    // It ends in a backslash, as every directory property does: "[ROOTDRIVE]x" gives "C:\x".
                    Formatter.SetProp("ROOTDRIVE",
                                      machineConfig.GetTargetPath("TARGETDIR").TrimEnd('\\') + "\\");
                }
            }
            else
            {
                return;
            }

            // TARGETDIR's ResolvedPath is ROOTDRIVE without its trailing backslash, so "C:\"
            // becomes "C:".
            ParsedDirectories.Add(new MsiDirectory("TARGETDIR", null, machineConfig.GetTargetPath("TARGETDIR"), this,
                                                   machineConfig) {ResolvedPath = Formatter.GetProp("ROOTDRIVE").TrimEnd('\\')});

            // TARGETDIR falls back to ROOTDRIVE only when no property already supplied it.
            if (!Formatter.PropIsResolved("TARGETDIR"))
            {
                Formatter.SetProp("TARGETDIR", Formatter.GetProp("ROOTDRIVE"));
            }

            // The root is removed so the passes below handle only child directories.
            linkedRows.Remove(rootItem);

            int count;

            // Each pass walks the remaining rows and resolves those whose parent is already
            // parsed. With rows SUB (parent APP) then APP (parent TARGETDIR), pass one skips SUB
            // and resolves APP, and pass two resolves SUB. The loop stops when nothing is left or
            // when a pass removes no row, which leaves orphans and cycles unparsed.
            do
            {
                count = linkedRows.Count;
                LinkedListNode<MsiRow> rowNode = linkedRows.First;
                while (rowNode != null)
                {
                    string dirId = Convert.ToString(rowNode.Value["Directory"]);
                    string parentDirId = Convert.ToString(rowNode.Value["Directory_Parent"]);

                    // Lookup is by exact id over ParsedDirectories, so a parent becomes visible as
                    // soon as it was added, even earlier in the same pass.
                    MsiDirectory parent = ParsedDirectories.FirstOrDefault(dir => dir.Id == parentDirId);
                    if (parent == null)
                    {
                        //Couldn't resolve parent... parent must be further down, continue to next element
                        //This will continue until we iterate over all elements at least once
                        rowNode = rowNode.Next;
                        continue;
                    }

                    //parent was found, create MsiDirectory and keep a reference to it
                    MsiDirectory currentDirectory = new MsiDirectory(dirId, parent, Convert.ToString(rowNode.Value["DefaultDir"]), this, machineConfig);

                    // The directory is added before its path property is settled, so its children
                    // can find it later in this same pass.
                    ParsedDirectories.Add(currentDirectory);


                    //Work out directory path for Directory e.g. ROOTDRIVE\TARGETDIR\current\
                    if (Formatter.PropIsResolved(dirId))
                    {
                        //Dir path already known
                        LinkedListNode<MsiRow> next = rowNode.Next;
                        // A property already present, from the log, the Property table or a custom
                        // action, wins over the path derived from the parent.
                        linkedRows.Remove(rowNode);
                        rowNode = next;
                    }
                    else
                    {
                        //Resolve Path
                        //i.e. C:\Program Files\ is last part of path
                        if (currentDirectory.IsStandardDir)
                        {
                            // Standard directories take their target path from the MsiDirectory
                            // object, with a backslash appended if missing, rather than being
                            // built from the parent.
                            string path = currentDirectory.TargetPath;
                            if (!path.EndsWith("\\"))
                            {
                                path += "\\";
                            }
                            Formatter.SetProp(dirId, path);
                            LinkedListNode<MsiRow> next = rowNode.Next;
                            linkedRows.Remove(rowNode);
                            rowNode = next;
                            continue;
                        }

                        // DefaultDir is parsed into short and long names for source and target;
                        // only the long target name is used to build the path.
                        var dirname = new MsiDirectoryName(Convert.ToString(rowNode.Value["DefaultDir"]));
                        string currpath = Formatter.GetProp(parentDirId);
                        // A target name of "." means the directory shares its parent's path, so
                        // currpath is left as the parent's value.
                        if ((string) dirname != ".")
                        {
                            // The parent property already ends in a backslash, so a parent of
                            // "C:\App\" with long name "Bin" gives "C:\App\Bin\".
                            currpath = currpath + dirname.Target.Long + "\\";
                        }
                        Formatter.SetProp(dirId, currpath);
                        LinkedListNode<MsiRow> nextNode = rowNode.Next;
                        linkedRows.Remove(rowNode);
                        rowNode = nextNode;
                    }
                }
            }
            while (linkedRows.Count > 0 && linkedRows.Count != count); //Keep doing this process until all directories processed
        }

        /// <summary>
        /// Copies each directory's current property into ResolvedPath without the trailing
        /// backslash, so custom actions that ran after CostFinalize are reflected.
        /// </summary>
        private void UpdateDirectories()
        {
            foreach (MsiDirectory dir in ParsedDirectories)
            {
                dir.ResolvedPath = Formatter.GetProp(dir.Id).TrimEnd('\\');
            }
        }

        /// <summary>
        /// Only items from the Registry table get formatted key, name and value. Entries built from
        /// the other tables keep their raw text, which often already holds resolved file or
        /// directory paths.
        /// </summary>
        private void UpdateRegistry()
        {
            foreach (IMsiRegistryItem item in this.RegKeys)
            {
                if (item.Origin.Source == RegistrySourceType.RegistryTable)
                {
                    item.ResolvedKey = Formatter.Resolve(item.Key);
                    item.ResolvedName = Formatter.Resolve(item.Name);
                    item.ResolvedValue = Formatter.Resolve(item.Value);
                }
            }
        }

        /// <summary>
        /// Builds a fresh list of INI entries, keeping both the raw and the formatted section, key
        /// and value. A missing IniFile table leaves the previous list in place.
        /// </summary>
        private void ResolveIniFiles()
        {
            MsiTable iniFileTable = Msi.GetTable("inifile");

            if (iniFileTable == null)
            {
                return;
            }

            var iniFiles = new List<MsiIniFileItem>();

            foreach (MsiRow row in iniFileTable.Rows)
            {
                string iniFile = Convert.ToString(row["IniFile"]);
                string fileName = Convert.ToString(row["FileName"]);
                string dirProperty = Convert.ToString(row["DirProperty"]);
                string section = Convert.ToString(row["Section"]);
                string key = Convert.ToString(row["Key"]);
                string value = Convert.ToString(row["Value"]);
                int action;
                // An Action value that does not parse becomes 0 through TryParse's default.
                Int32.TryParse(Convert.ToString(row["Action"]), out action);
                //0 = create, 1 = create ex, 2 = add line, 3 = remove line

                string component = Convert.ToString(row["Component_"]);

                // Section, key and value are formatted with the properties known at this point,
                // which depends on where WriteIniValues sits in the sequence.
                iniFiles.Add(new MsiIniFileItem
                {
                    IniFile = iniFile,
                    Action = action,
                    Component = component,
                    DirProperty = dirProperty,
                    FileName = fileName,
                    Section = section,
                    Key = key,
                    Value = value,
                    ResolvedSection = Formatter.Resolve(section),
                    ResolvedKey = Formatter.Resolve(key),
                    ResolvedValue = Formatter.Resolve(value),
                });
            }

            // The new list replaces any earlier result rather than adding to it.
            ParsedIniFiles = iniFiles;
        }

        /// <summary>
        /// Rebuilds Components from the Component table; ResolveFiles and the registry helpers look
        /// components up by name in this list.
        /// </summary>
        private void ResolveComponents()
        {
            Components = new List<MsiComponentItem>();
            foreach (MsiRow row in Msi.GetTable("component").Rows)
            {
                uint attributes = 0;
                // An Attributes value that does not parse as an unsigned integer becomes 0.
                uint.TryParse(Convert.ToString(row["Attributes"]), out attributes);
                Components.Add(new MsiComponentItem(Convert.ToString(row["Component"]), Convert.ToString(row["ComponentId"]),
                                                    Convert.ToString(row["Directory_"]), attributes, Convert.ToString(row["KeyPath"])));
            }
        }

        /// <summary>
        /// Creates a file item for each File row that can be tied to a parsed directory through its
        /// component.
        /// </summary>
        private void ResolveFiles()
        {
            var filesList = new List<IMsiFileItem>();

            foreach (MsiRow row in Msi.GetTable("file").Rows)
            {
                string compDirId = String.Empty;
                string component = Convert.ToString(row["Component_"]);
                // A file whose component is not in Components is skipped. An empty Component_
                // leaves compDirId empty, so the file is kept only if some parsed directory has an
                // empty id.
                if (!String.IsNullOrEmpty(component))
                {
                    MsiComponentItem compObj = Components.FirstOrDefault(item => item.Name == component);
                    if (compObj == null)
                    {
                        continue; //Component table does not contain corresponding Component, skip to next file
                    }
                    compDirId = compObj.DirId;
                }
                // Files whose component directory never resolved, for example an orphaned
                // Directory row, are skipped.
                MsiDirectory directory = ParsedDirectories.FirstOrDefault(parseddir => parseddir.Id == compDirId);

                if (directory != null)
                {
                    string fileId = Convert.ToString(row["File"]);
                    string fileName = Convert.ToString(row["FileName"]);
                    uint fileSize = 0;
                    // FileSize and Attributes that fail to parse become 0.
                    uint.TryParse(Convert.ToString(row["FileSize"]), out fileSize);

                    // The Version text goes through MsiFileVersion and back to a string before
                    // being stored on the item.
                    var version = (MsiFileVersion) Convert.ToString(row["Version"]);

                    string language = Convert.ToString(row["Language"]);
                    uint attributes = 0;
                    uint.TryParse(Convert.ToString(row["Attributes"]), out attributes);

                    filesList.Add(new MsiFileItem(fileId, component, directory, fileName, fileSize, (string) version, language,
                                                  attributes));
                }
            }

            Files = filesList;
        }

        /// <summary>
        /// Builds RegKeys from scratch: first the Registry table, then entries that the class, type
        /// library, extension, MIME and verb tables would register.
        /// </summary>
        private void ResolveRegistry()
        {
            var regList = new List<IMsiRegistryItem>();

            //Get data from Registry table
            MsiTable registryTable = Msi.GetTable("registry");
            if (registryTable != null)
            {
                foreach (MsiRow row in registryTable.Rows)
                {
                    string name = Convert.ToString(row["Name"]);
                    // "-" rows are skipped completely; "+" and "*" rows are kept with an empty
                    // name.
                    switch (name)
                    {
                        case "-":
                            //Registry item has been deleted by this MSI. Ignore.
                            continue;
                        case "+":
                        case "*":
                            //These registry items seem to be common in the .NET4 MSI and marked as Common keys. Set as empty.
                            name = String.Empty;
                            break;
                    }

                    string component = Convert.ToString(row["Component_"]);
                    string regId = Convert.ToString(row["Registry"]);
                    RegistryRoots root = RegistryRoots.msidbRegistryRootNone;
                    // An unparsable root keeps RegistryRoots.msidbRegistryRootNone, since Enum.TryParse sets the
                    // default on failure.
                    Enum.TryParse(Convert.ToString(row["Root"]), out root);
                    string key = Convert.ToString(row["Key"]);
                    string value = Convert.ToString(row["Value"]);

                    // This constructor gives the item a Registry-table origin, as UpdateRegistry
                    // formats only items whose origin source is the Registry table.
                    regList.Add(new MsiRegistryItem(regId, root, key, name, value, component));
                }
            }

            // Get any interesting potential registrations from other tables
            ResolveRegistryAppId(regList);
            // ResolveRegistryTypeLib and ResolveRegistryVerb read Components and Files, so this
            // method needs ResolveComponents and ResolveFiles to have run first.
            ResolveRegistryClass(regList);
            ResolveRegistryProgId(regList);
            ResolveRegistryTypeLib(regList);
            ResolveRegistryExtension(regList);
            ResolveRegistryMIME(regList);
            ResolveRegistryVerb(regList);

            // The new list replaces RegKeys, so repeated calls do not duplicate entries.
            RegKeys = regList;
        }


        /// <summary>
        /// For each MIME row with both a content type and an extension, adds HKCR values under the
        /// content type key. For "text/plain" with extension "txt" the key is
        /// "MIME\Database\Content Type\text/plain", named value "Extension", data ".txt".
        /// </summary>
        private void ResolveRegistryMIME(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("mime");
            MsiTable tableExt = Msi.GetTable("extension");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string contentType = Convert.ToString(row["ContentType"]);
                string extension = Convert.ToString(row["Extension_"]);
                string CLSID = Convert.ToString(row["CLSID"]);

                if (String.IsNullOrEmpty(contentType) || String.IsNullOrEmpty(extension))
                {
                    continue;
                }
                var componentId = String.Empty;

                // The component comes from the Extension row with the same Extension value; the
                // item keeps an empty component when there is none.
                var rowExtension = tableExt.Rows.FirstOrDefault(extensionRow => Convert.ToString(extensionRow["Extension"]).Equals(extension));
                if (rowExtension != null &&
                    !String.IsNullOrEmpty(Convert.ToString(rowExtension["Component_"])))
                {
                    componentId = Convert.ToString(rowExtension["Component_"]);
                }

                // One origin object is shared by both items built from this row.
                var registryOrigin = new MsiRegistryOrigin(RegistrySourceType.MIMETable, new string[] { contentType });

                if (!String.IsNullOrEmpty(extension))
                {
                    // The Extension value gets a leading dot, since MIME rows store the extension
                    // without one.
                    string regPath = "MIME\\Database\\Content Type\\" + contentType;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, "Extension", "." + extension, componentId));
                }

                if (!String.IsNullOrEmpty(CLSID))
                {
                    string regPath = "MIME\\Database\\Content Type\\" + contentType;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, "CLSID", CLSID, componentId));
                }
            }
        }

        /// <summary>
        /// Adds one HKCR key "AppID\&lt;AppId&gt;" per row with an empty name and value. The other
        /// columns are read but do not produce entries.
        /// </summary>
        private void ResolveRegistryAppId(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("appid");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string AppID = Convert.ToString(row["AppId"]);
                string RemoteServerName = Convert.ToString(row["RemoteServerName"]);
                string LocalService = Convert.ToString(row["LocalService"]);
                string ServiceParameters = Convert.ToString(row["ServiceParameters"]);
                string DllSurrogate = Convert.ToString(row["DllSurrogate"]);
                string ActivateAtStorage = Convert.ToString(row["ActivateAtStorage"]);
                string RunAsInteractiveUser = Convert.ToString(row["RunAsInteractiveUser"]);
                var ComponentId = String.Empty;

                // The origin is tagged with the class source type, and the component stays empty
                // because AppId rows carry none here.
                var registryOrigin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, new string[] { AppID });

                if (!String.IsNullOrEmpty(AppID))
                {
                    string regPath = "AppID\\" + AppID;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, String.Empty, ComponentId));
                }
            }
        }

        /// <summary>
        /// Each Class row can produce up to three HKCR items under "CLSID\&lt;clsid&gt;": a ProgID
        /// subkey default, a default description and an AppId named value.
        /// </summary>
        private void ResolveRegistryClass(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("class");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string CLSID = Convert.ToString(row["CLSID"]);
                string context = Convert.ToString(row["Context"]);
                string componentId = Convert.ToString(row["Component_"]);

                string progIdDefault = Convert.ToString(row["ProgId_Default"]);
                string description = Convert.ToString(row["Description"]);
                string appId = Convert.ToString(row["AppId_"]);
                // The origin carries CLSID, context and component, so items can be traced back to
                // their Class row.
                var registryOrigin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, new string[] { CLSID, context, componentId });

                // Each item is added only when its source column is non-empty, so a row with none
                // of the three columns set adds nothing.
                if (!String.IsNullOrEmpty(progIdDefault))
                {
                    string regPath = "CLSID\\" + CLSID + "\\ProgID";
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, progIdDefault, componentId));
                }

                if (!String.IsNullOrEmpty(description))
                {
                    string regPath = "CLSID\\" + CLSID;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, description, componentId));
                }

                if (!String.IsNullOrEmpty(appId))
                {
                    string regPath = "CLSID\\" + CLSID;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, "AppId", appId, componentId));
                }
            }
        }

        /// <summary>
        /// Each ProgId row can produce HKCR items for its CLSID, description and CurVer. The
        /// component is borrowed from the Class row, because ProgId rows do not carry one.
        /// </summary>
        private void ResolveRegistryProgId(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("progid");
            if (table == null)
            {
                return;
            }

            MsiTable classTable = Msi.GetTable("class");
            foreach (MsiRow row in table.Rows)
            {
                string ProgId = Convert.ToString(row["ProgId"]);
                string ProgId_Parent = Convert.ToString(row["ProgId_Parent"]);
                string Class = Convert.ToString(row["Class_"]);
                string Description = Convert.ToString(row["Description"]);
                string Icon = Convert.ToString(row["Icon_"]);
                string IconIndex = Convert.ToString(row["IconIndex"]);
                MsiRegistryOrigin registryOrigin;
                string componentId = String.Empty;
                //get componentId from class , on class=clsid
                if (classTable != null)
                {
                    // CLSIDs are compared after upper-casing with the invariant culture, so GUIDs
                    // written in different letter case still match.
                    MsiRow classRow = classTable.Rows.FirstOrDefault(candidate => Convert.ToString(candidate["CLSID"]).ToUpper(System.Globalization.CultureInfo.InvariantCulture) == Class.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
                    if (classRow != null)
                    {
                        componentId = Convert.ToString(classRow["Component_"]);
                    }
                }
                registryOrigin = new MsiRegistryOrigin(RegistrySourceType.ProgIdTable, new string[] { ProgId });

                if (!String.IsNullOrEmpty(Class))
                {
                    // For ProgId "App.Doc.1" with a class, the key is "App.Doc.1\CLSID" and its
                    // default value is the class CLSID.
                    var regPath = ProgId + "\\" + "CLSID";
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, Class, componentId));
                }

                if (!String.IsNullOrEmpty(Description))
                {
                    string regPath = ProgId;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, Description, componentId));
                }

                // ProgId_Parent becomes the CurVer default value under this ProgId's key.
                if (!String.IsNullOrEmpty(ProgId_Parent))
                {
                    string regPath = ProgId + "\\" + "CurVer";
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, ProgId_Parent, componentId));
                }
            }
        }

        /// <summary>
        /// Adds HKCR "TypeLib" keys per type library: the library key, a description under the
        /// version, the win32 file path and the help directory.
        /// </summary>
        private void ResolveRegistryTypeLib(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("typelib");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string LibID = Convert.ToString(row["LibID"]);
                string Language = Convert.ToString(row["Language"]);
                string component = Convert.ToString(row["Component_"]);
                string versionVal = Convert.ToString(row["Version"]);
                uint packedVersion = 0;
                uint.TryParse(versionVal, out packedVersion);
                // Version is packed with the major in the high part and the minor in the low byte:
                // 258 gives 258 / 256 = 1 and 258 % 256 = 2, so "1.2". A value that fails to parse
                // gives "0.0".
                versionVal = (packedVersion / 256).ToString(CultureInfo.InvariantCulture) + "." + (packedVersion % 256).ToString(CultureInfo.InvariantCulture);
                string description = Convert.ToString(row["Description"]);
                string directory = Convert.ToString(row["Directory_"]);

                var registryOrigin = new MsiRegistryOrigin(RegistrySourceType.TypeLibTable, new string[] { LibID, Language, component });
                if (String.IsNullOrEmpty(versionVal))
                {
                    return;
                }
                // The bare "TypeLib\<LibID>" key is always added, with empty name and value.
                regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, "TypeLib\\" + LibID, String.Empty,
                                             String.Empty, component));

                if (!String.IsNullOrEmpty(description))
                {
                    string regPath = "TypeLib\\" + LibID + "\\" + versionVal;
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, description,
                                                 component));
                }
                // The win32 entry needs the component; its value is the full MSI path of the
                // component's key path file, or the raw KeyPath text when no parsed file has that
                // id.
                MsiComponentItem componentItem =
                    Components.FirstOrDefault(item => item.Name == component);
                if (componentItem != null)
                {
                    IMsiFileItem keyPathFile = Files.FirstOrDefault(item => item.FileId == componentItem.KeyPath);
                    string fileKeyPath = componentItem.KeyPath;
                    if (keyPathFile != null)
                    {
                        fileKeyPath = keyPathFile.MsiFullPath;
                    }
                    // The key is "TypeLib\<LibID>\<major.minor>\<Language>\win32", for example
                    // "TypeLib\{...}\1.2\0\win32".
                    string regPath = "TypeLib\\" + LibID + "\\" + versionVal + "\\" + Language + "\\win32";
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, fileKeyPath,
                                                 component));
                }

                // HELPDIR gets the parsed directory's MSI path, or the raw Directory_ id when that
                // directory was not parsed.
                if (!String.IsNullOrEmpty(directory))
                {
                    string regPath = "TypeLib\\" + LibID + "\\" + versionVal + "\\HELPDIR";
                    string helpDir = directory;
                    MsiDirectory dir = ParsedDirectories.Find(msiDirectory => msiDirectory.Id.Equals(directory));
                    if (dir != null)
                    {
                        helpDir = dir.MsiPath;
                    }
                    regs.Add(new MsiRegistryItem(registryOrigin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, helpDir,
                                                 component));
                }
            }
        }

        /// <summary>
        /// Each Extension row that has a ProgId adds three HKCR keys. For "txt" with ProgId
        /// "App.Doc" they are ".txt" with default "App.Doc", ".txt\App.Doc" and
        /// ".txt\App.Doc\ShellNew".
        /// </summary>
        private void ResolveRegistryExtension(List<IMsiRegistryItem> regs)
        {
            MsiTable table = Msi.GetTable("extension");
            if (table == null)
            {
                return;
            }

            foreach (MsiRow row in table.Rows)
            {
                string extension = Convert.ToString(row["Extension"]);
                string component = Convert.ToString(row["Component_"]);
                string progId = Convert.ToString(row["ProgId_"]);
                string mime = Convert.ToString(row["MIME_"]);
                MsiRegistryOrigin origin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, new string[] { extension, component });

                if (!String.IsNullOrEmpty(progId))
                {
                    string regPath;

                    // The Extension column holds the extension without a dot, so the dot is added
                    // to form the key name.
                    regPath = "." + extension;
                    regs.Add(new MsiRegistryItem(origin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, string.Empty, progId, component));

                    regPath = "." + extension + "\\" + progId;
                    regs.Add(new MsiRegistryItem(origin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, string.Empty, string.Empty, component));

                    regPath = "." + extension + "\\" + progId + "\\ShellNew";
                    regs.Add(new MsiRegistryItem(origin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, String.Empty, component));
                }
            }
        }

        /// <summary>
        /// Builds shell verb commands under the ProgId of each verb's extension; both tables must
        /// exist or nothing is added.
        /// </summary>
        private void ResolveRegistryVerb(List<IMsiRegistryItem> regs)
        {
            MsiTable tableVerb = Msi.GetTable("verb");
            if (tableVerb == null)
            {
                return;
            }

            MsiTable tableExt = Msi.GetTable("extension");
            if (tableExt == null)
            {
                return;
            }

            foreach (MsiRow row in tableVerb.Rows)
            {
                string extension = Convert.ToString(row["Extension_"]);
                string verb = Convert.ToString(row["Verb"]);
                string seq = Convert.ToString(row["Sequence"]);
                string cmd = Convert.ToString(row["Command"]);
                string arg = Convert.ToString(row["Argument"]);

                MsiRegistryOrigin origin = new MsiRegistryOrigin(RegistrySourceType.VerbTable, new string[] { extension, verb });

                // Extension values are compared exactly (case-sensitively), and the first matching
                // Extension row supplies the ProgId and component.
                var rowExtension = tableExt.Rows.FirstOrDefault(extensionRow => Convert.ToString(extensionRow["Extension"]) == extension);

                if (rowExtension != null)
                {
                    string progId = Convert.ToString(rowExtension["ProgId_"]);

                    var component = Convert.ToString(rowExtension["Component_"]);
                    var compObj = Components.FirstOrDefault(item => item.Name == component);
                    if (compObj != null)
                    {
                        // The command target is the first file in Files belonging to the
                        // extension's component; a verb is skipped when that component has no
                        // resolved file.
                        var fileItem = Files.FirstOrDefault(item => item.ComponentId == compObj.Name);
                        if (fileItem != null)
                        {
                            var filePath = fileItem.MsiFullPath;

                            string regPath = progId + "\\shell\\" + verb + "\\" + "command";
                            // The file path is quoted and the argument appended after a space:
                            // "C:\App\app.exe" with argument "%1" gives "\"C:\App\app.exe\" %1"
                            // under "<progId>\shell\<verb>\command".
                            string value = "\"" + filePath + "\"";
                            if (!String.IsNullOrEmpty(arg))
                            {
                                value += " " + arg;
                            }

                            regs.Add(new MsiRegistryItem(origin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, value, component));

                            // A non-empty Command column also becomes the default value of the
                            // verb key itself.
                            if (!String.IsNullOrEmpty(cmd))
                            {
                                regPath = progId + "\\shell\\" + verb;
                                regs.Add(new MsiRegistryItem(origin, RegistryRoots.msidbRegistryRootClassesRoot, regPath, String.Empty, cmd, component));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads the package code from the summary information into PackageCode and the PackageCode
        /// property. It returns quietly when the installer object is unavailable.
        /// </summary>
        private void GetPackageCode(string msiPath)
        {
            var installer = WindowsInstaller.InstallerFactory.Create();
            if (installer == null)
            {
                return;
            }
            // The same short-path conversion as in the code page helpers is applied before
            // opening.
            if (msiPath.Length > 250)
            {
                msiPath = FileSystemHelper.GetShortPathName(msiPath);
            }
            WindowsInstaller.Database db = installer.OpenDatabase(msiPath, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);

            // Summary property 9 is parsed as a GUID; text that is not a GUID leaves PackageCode
            // and the property unset.
            if (Guid.TryParse(Convert.ToString(db.get_SummaryInformation(0).get_Property(9)), out Guid _packageCode))
            {
                PackageCode = _packageCode;
                // Stored in braces and upper case, for example "{12345678-ABCD-...}", so formatted
                // strings that reference [PackageCode] get that form.
                Formatter.SetProp("PackageCode", "{" + _packageCode.ToString().ToUpper() + "}");
            }
            WindowsInstaller.InstallerFactory.Release(installer);
        }
    }
}
