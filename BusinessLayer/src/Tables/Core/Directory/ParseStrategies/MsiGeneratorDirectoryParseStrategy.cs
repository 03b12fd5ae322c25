/*
 * Builds directory and file table records from an XML diff document whose "dir" and "file"
 * elements carry inclusion (incl), state (si) and directory attributes. OnParse runs a fixed
 * sequence. It registers included empty folders, turns included dirs into DirInfo objects and adds
 * those not already in DB.Directory, adds dirs whose subdirectories are switched off, then pulls
 * missing parent directories from the MSI template. It finishes with custom actions, user-part
 * removals and pruning of empty ancestors of MSI dirs. CheckIfFolderIsNeeded and
 * HasMiddleNotEmptyDirs decide, for transform packages and per-user folders, whether a folder must
 * be written. Directories from the document are added only when the AddFiles transform option is
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory.CustomDirParsing;
using BusinessLayer.Tables.Core.Directory.CustomDirParsing.Factories;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
    /// <summary>
    /// Overrides OnParse from DirectoryBase; the constructor installs
    /// MsiGeneratorCustomDirParserFactory as _customDirParserFactory, and OnParse hands it the
    /// document before any dir query runs.
    /// </summary>
    internal class MsiGeneratorDirectoryParseStrategy : DirectoryBase
    {
        public MsiGeneratorDirectoryParseStrategy()
        {
            _customDirParserFactory = new MsiGeneratorCustomDirParserFactory();
        }

        /// <summary>
        /// The stage order matters: the orphan pass needs every addition made before it, and
        /// RemoveRedundantDirs runs last so HasSubDirs sees the final directory table.
        /// </summary>
        protected override void OnParse(XDocument document)
        {
            Logger.Log(LogLevel.Perfomance, Common.Constants.PerfomanceTag.GetStartTag("[ParseDirectoriesAndFiles]"));

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Every query below starts from document.Root, so a rootless document is rejected
            // before any table is touched.
            if (document.Root == null)
            {
                throw new InvalidOperationException(Messages.GetText("EXCEPTION_DIFFFILE_ROOT"));
            }

            DirectoryParser.Parsing(document);

            _customDirParserFactory.SetParseDocument(document);

            Logger.Log(LogLevel.Debug, "--->>> before initialize dirsToCreate variable ------->>>>>>");
            var dirsToCreate = from element in document.Root.Descendants("dir")
                              let incl = element.Attribute("incl")
                              let si = element.Attribute("si")
                              let hasIncludedFiles = element.Elements("file").Any(xElement => ((xElement.Attribute("incl") ?? new XAttribute("incl", "0")).Value == "1"))
                              let hasIncludedDirs = element.Elements("dir").Any(xElement => ((xElement.Attribute("incl") ?? new XAttribute("incl", "0")).Value == "1"))
                              where
                                  incl != null && incl.Value == "1" && si != null && si.Value == "2" && !hasIncludedFiles && !hasIncludedDirs
                              select element;
            Logger.Log(LogLevel.Debug, "--->>> after initialize dirsToCreate variable ------->>>>>>");

            Logger.Log(LogLevel.Debug, "--->>> before \"foreach (var dir in dirsToCreate)\" ------->>>>>>");
            foreach (var dir in dirsToCreate)
            {
                // The option is tested per element, so with AddFiles off the query is still
                // enumerated but nothing is added.
                if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                {
                    // Directory_id, Directory_Parent, DefaultDir and FullPath are required here; a
                    // missing one throws outside any try and ends OnParse.
                    var directoryId = dir.Attribute("Directory_id").Value;
                    var directoryParent = dir.Attribute("Directory_Parent").Value;
                    var defaultDir = dir.Attribute("DefaultDir").Value;
                    var filePath = dir.Attribute("FullPath").Value;
                    // PerUser is true for any present value other than "0", while msi_dir counts
                    // only when it is exactly "1".
                    var perUser = dir.Attribute("PerUser") != null && dir.Attribute("PerUser").Value != "0";
                    var isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value.CompareTo("1") == 0;

                    // Per-user folders are skipped when the current profile sets
                    // ExcludeEmptyUserFolder; all other qualifying folders are added.
                    if (!perUser || !ProfileConfiguration.CurrentProfile.ExcludeEmptyUserFolder)
                    {
                        AddEmptyFolder(directoryId, directoryParent, defaultDir, filePath, perUser, isMsiDir);
                    }
                }
            }
            Logger.Log(LogLevel.Debug, "--->>> after \"foreach (var dir in dirsToCreate)\" ------->>>>>>");

            // The next query takes included dirs whose SubDir is absent or "1" and whose CustomDir
            // is not "2". Optional text attributes default to "" and CompAttr to "0" before
            // Convert.ToInt16, so a non-numeric or out-of-range CompAttr throws. DirState parses
            // si into State and falls back to State.NA when si is missing.
            Logger.Log(LogLevel.Debug, "--->>> before Create directories region ------->>>>>>");
            // Create directories
            var xDirs = (from dir in document.Root.Descendants("dir")
                         let incl = dir.Attribute("incl")
                         let subDir = dir.Attribute("SubDir")
                         let hasCustomDir = dir.Attribute("CustomDir") != null && dir.Attribute("CustomDir").Value.CompareTo("2") == 0
                         where incl != null && incl.Value.CompareTo("1") == 0 && (subDir == null || subDir.Value == "1") && !hasCustomDir
                         select new { dir, state = dir.Attribute("si") }).Select(
                         a => new DirInfo
                         {
                             Path = a.dir.Attribute("FullPath").Value,
                             DirectoryId = a.dir.Attribute("Directory_id").Value,
                             DirectoryParent = a.dir.Attribute("Directory_Parent").Value,
                             DefDir = a.dir.Attribute("DefaultDir").Value,
                             PerUser = (a.dir.Attribute("PerUser") == null || a.dir.Attribute("PerUser").Value == "0") ? false : true,
                             ShortDirName = a.dir.Attribute("ShortDirName") == null ? "" : a.dir.Attribute("ShortDirName").Value,
                             PropertyName = a.dir.Attribute("PropertyName") == null ? "" : a.dir.Attribute("PropertyName").Value,
                             PropertyValue = a.dir.Attribute("PropertyValue") == null ? "" : a.dir.Attribute("PropertyValue").Value,
                             CompAttr = (int)(Convert.ToInt16(a.dir.Attribute("CompAttr") == null ? "0" : a.dir.Attribute("CompAttr").Value)),
                             DirCustomAction = new CustomActionStruct
                                                   {
                                                       Action = a.dir.Attribute("CA_Action") == null ? "" : a.dir.Attribute("CA_Action").Value,
                                                       Type = a.dir.Attribute("CA_Type") == null ? "" : a.dir.Attribute("CA_Type").Value,
                                                       Source = a.dir.Attribute("CA_Source") == null ? "" : a.dir.Attribute("CA_Source").Value,
                                                       Target = a.dir.Attribute("CA_Target") == null ? "" : a.dir.Attribute("CA_Target").Value,
                                                       Condition = a.dir.Attribute("CA_Condition") == null ? "" : a.dir.Attribute("CA_Condition").Value,
                                                       Sequence = a.dir.Attribute("CA_Sequence") == null ? "" : a.dir.Attribute("CA_Sequence").Value,
                                                   },
                             IsMsiDir = a.dir.Attribute("msi_dir") != null && a.dir.Attribute("msi_dir").Value.CompareTo("1") == 0,
                             IsCustomDir = a.dir.Attribute("CustomDir") != null ? a.dir.Attribute("CustomDir").Value.CompareTo("1") == 0 : false,
                             DirState = a.dir.Attribute("si") != null ? (State)Enum.Parse(typeof(State), a.dir.Attribute("si").Value) : State.NA,
                             HasIncludedFiles = a.dir.Elements("file").Any(el =>
                             {
                                 // HasIncludedFiles looks only at direct file children with incl
                                 // exactly "1", whatever their si.
                                 var incl = el.Attribute("incl");
                                 return incl != null && incl.Value == "1";
                             }),
                             IsNeededForMST = (!DB.IsOptionApplied(TransformUpdate.AddFiles) || (a.state == null || a.state.Value == "3") && !a.dir.Elements("file").Any(el =>
                             {
                                 // IsNeededForMST depends on the direct child dirs (included with
                                 // si "1" or "2") when AddFiles is off, or when si is "3" or
                                 // absent and there are no included files. Otherwise it is true.
                                 // With AddFiles on: si="2" gives true; si="3" with no included
                                 // files and a child incl="1" si="1" gives true; the same with
                                 // child si="3" gives false.
                                 var incl = el.Attribute("incl");
                                 return incl != null && incl.Value == "1";
                             })) ? a.dir.Elements("dir").Any(el =>
                             {
                                 var incl = el.Attribute("incl");
                                 var si = el.Attribute("si");
                                 return incl != null && si != null && incl.Value == "1" &&
                                        (si.Value == "1" || si.Value == "2");
                             }) : true,
                             Files = from file in a.dir.Elements("file")
                                     let attr = file.Attribute("incl")
                                     let si = file.Attribute("si")
                                     let id = file.Attribute("id")
                                     where attr != null && attr.Value.CompareTo("1") == 0 && si != null && si.Value.CompareTo("1") != 0 && id != null && !id.Value.EndsWith(".lnk")
                                     select new FileInfo
                                     {
                                         // Files is a deferred query: included files whose si is
                                         // present and not "1" and whose id does not end in
                                         // ".lnk"; name and cp are required. A cp starting with
                                         // ".\" loses its dot and gets a base folder in front: the
                                         // directory of DiffFileLocation when set, otherwise
                                         // BaseDirectory\Packages. So ".\x\a.dll" becomes that
                                         // folder followed by "\x\a.dll". Other cp values are kept
                                         // as they are.
                                         Name = file.Attribute("name").Value,
                                         ParsFail =
                                             file.Attribute("parsed") == null || file.Attribute("parsed").Value == "0",
                                         Cp = file.Attribute("cp").Value.IndexOf(".\\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZetaLongPaths.ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value
                                     }
                         });

            // xDirs is a deferred Select, so the as-cast yields null and ToArray runs the query
            // once. dirList is a second array over the same DirInfo objects. Later uses of xDirs
            // re-run the query and build fresh DirInfo objects from the document.
            var dirArray = xDirs as DirInfo[] ?? xDirs.ToArray();

            var dirList = xDirs as DirInfo[] ?? dirArray.ToArray();

            // dirList follows document order, so a parent is handled before its descendants and
            // the reparenting below reaches each child before the child's own iteration.
            foreach (var dir in dirList)
            {
                Logger.Log(LogLevel.Debug, "--->>> Started: {0} ------->>>>>>", dir.Path);
                try
                {
                    // Of the records already stored at this path, the first with IsMsmDir false is
                    // taken as the one this dir maps to.
                    var KnownDirectoryReferences = (from a in DB.Directory.GetDirectoriesByPath(dir.Path) select a).ToArray();
                    var refForDir = (from d in KnownDirectoryReferences where !d.IsMsmDir select d).FirstOrDefault();

                    if (refForDir != null)
                    {
                        // When the path already has a record, every DirInfo whose parent is this
                        // dir's id is repointed to that record's id, because this loop does not
                        // add the dir itself. A child of "dir5" that maps to an existing
                        // "INSTALLDIR" ends up under "INSTALLDIR".
                        foreach (var chDir in dirList.Where(el => string.Equals(el.DirectoryParent, dir.DirectoryId)))
                        {
                            // The child is found again by path; FirstOrDefault returns the first
                            // entry with that path, which is chDir itself unless paths repeat.
                            var changeDir = dirList.FirstOrDefault(el => string.Equals(el.Path, chDir.Path));

                            if (changeDir != null)
                            {
                                changeDir.DirectoryParent = refForDir.DirectoryId.ToString();
                            }
                        }
                    }


                    // Records with PersistAction Create get nothing from this dir: no files and no
                    // new record.
                    if (refForDir != null && refForDir.PersistAction == DataLayer.RecordAction.Create)
                    {
                        continue;
                    }


                    // Reload records keep their id and receive this dir's files; the deferred
                    // Files query is enumerated here.
                    if (refForDir != null && refForDir.PersistAction == DataLayer.RecordAction.Reload)
                    {
                        if (dir.Files != null && dir.Files.Any())
                        {
                            DB.File.AddFiles(dir.Files, refForDir.DirectoryId);
                        }
                    }


                    // A new record is written only when the folder is needed, no record exists for
                    // its path and AddFiles is on. A Reload record passes through here but is not
                    // added again.
                    if (CheckIfFolderIsNeeded(dir, xDirs, DB.PackageType))
                    {

                        if (refForDir == null && DB.IsOptionApplied(TransformUpdate.AddFiles))
                        {
                            DB.Directory.AddDir(dir);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // A failure on one directory is sent as an error log event, and the loop goes
                    // on with the next dir.
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, exc.Message));
                }

                Logger.Log(LogLevel.Debug, "--->>> Finished: {0} ------->>>>>>", dir.Path);
            }
            Logger.Log(LogLevel.Debug, "--->>> after Create directories region ------->>>>>>");

            // Takes included dirs with SubDir exactly "0" and CustomDir not "2", which complements
            // the SubDir rule of the main pass. It also reads the Set* and MsiAssemblyOn
            // attributes, sets SubDirs false and gives each file the dir's FullPath as RealPath.
            // HasIncludedFiles, DirState and IsNeededForMST are left unset.
            Logger.Log(LogLevel.Debug, "--->>> before Create directories where SubDirs is off region ------->>>>>>");
            // Subdir is off
            var dirsSubDirOff = from dir in document.Root.Descendants("dir")
                                let incl = dir.Attribute("incl")
                                let subDir = dir.Attribute("SubDir")
                                let HasCustomDir = dir.Attribute("CustomDir") != null && dir.Attribute("CustomDir").Value.CompareTo("2") == 0
                                where incl != null && incl.Value.CompareTo("1") == 0 && subDir != null && subDir.Value == "0" &&  !HasCustomDir
                                select new DirInfo
                                {
                                    Path = dir.Attribute("FullPath").Value,
                                    DirectoryId = dir.Attribute("Directory_id").Value,
                                    DirectoryParent = dir.Attribute("Directory_Parent").Value,
                                    DefDir = dir.Attribute("DefaultDir").Value,
                                    PerUser = (dir.Attribute("PerUser") == null || dir.Attribute("PerUser").Value == "0") ? false : true,
                                    ShortDirName = dir.Attribute("ShortDirName") == null ? "" : dir.Attribute("ShortDirName").Value,
                                    PropertyName = dir.Attribute("PropertyName") == null ? "" : dir.Attribute("PropertyName").Value,
                                    PropertyValue = dir.Attribute("PropertyValue") == null ? "" : dir.Attribute("PropertyValue").Value,
                                    CompAttr = (int)(Convert.ToInt16(dir.Attribute("CompAttr") == null ? "0" : dir.Attribute("CompAttr").Value)),
                                    DirCustomAction = new CustomActionStruct
                                                          {
                                                              Action = dir.Attribute("CA_Action") == null ? "" : dir.Attribute("CA_Action").Value,
                                                              Type = dir.Attribute("CA_Type") == null ? "" : dir.Attribute("CA_Type").Value,
                                                              Source = dir.Attribute("CA_Source") == null ? "" : dir.Attribute("CA_Source").Value,
                                                              Target = dir.Attribute("CA_Target") == null ? "" : dir.Attribute("CA_Target").Value,
                                                              Condition = dir.Attribute("CA_Condition") == null ? "" : dir.Attribute("CA_Condition").Value,
                                                              Sequence = dir.Attribute("CA_Sequence") == null ? "" : dir.Attribute("CA_Sequence").Value,
                                                          },
                                    
                                    SubDirs = false,
                                    IsMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value.CompareTo("1") == 0,
                                    SetPath = dir.Attribute("SetPath") == null ? "" : dir.Attribute("SetPath").Value,
                                    SetId = dir.Attribute("SetId") == null ? "" : dir.Attribute("SetId").Value,
                                    SetParent = dir.Attribute("SetParent") == null ? "" : dir.Attribute("SetParent").Value,
                                    SetDefDir = dir.Attribute("SetDefDir") == null ? "" : dir.Attribute("SetDefDir").Value,
                                    MsiAssemblyOn = dir.Attribute("MsiAssemblyOn") == null ? "" : dir.Attribute("MsiAssemblyOn").Value,
                                    IsCustomDir = dir.Attribute("CustomDir") != null ? dir.Attribute("CustomDir").Value.CompareTo("1") == 0 : false,
                                    Files = from file in dir.Elements("file")
                                            let attr = file.Attribute("incl")
                                            let si = file.Attribute("si")
                                            let id = file.Attribute("id")
                                            where attr != null && attr.Value.CompareTo("1") == 0 && si != null && si.Value.CompareTo("1") != 0 && id != null && !id.Value.EndsWith(".lnk")
                                            select new FileInfo
                                            {
                                                Name = file.Attribute("name").Value,
                                                ParsFail =
                                                    file.Attribute("parsed") == null || file.Attribute("parsed").Value == "0",
                                                RealPath = dir.Attribute("FullPath").Value,
                                                Cp = file.Attribute("cp").Value.IndexOf(".\\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZetaLongPaths.ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value
                                            }
                                };

            // These dirs are added without the existing-record lookup or the CheckIfFolderIsNeeded
            // test used in the main pass.
            if (DB.IsOptionApplied(Configurations.TransformUpdate.AddFiles))
            {
                foreach (DirInfo dir in dirsSubDirOff)
                {
                    DB.Directory.AddDirNoSubs(dir);
                }
            }

            // Runs whether or not AddFiles is applied.
            IsUserPartNoSubs();
            Logger.Log(LogLevel.Debug, "--->>> after Create directories where SubDirs is off region ------->>>>>>");

            Logger.Log(LogLevel.Debug, "--->>> before second Create directories region ------->>>>>>");
            // Second cycle for add unknown nested directories
            MSILayer.ColumnDataTypes.Identifier emptyDir = MSILayer.ColumnDataTypes.Identifier.NULL;
            // Orphans are records whose parent is not NULL and matches no DirectoryId in the
            // table. The query is deferred, so each Any or FirstOrDefault sees the table as it is
            // at that moment.
            var unmanagedDirs = from dirRecord in DB.Directory.Values
                                let parentTemp = dirRecord.Directory_Parent
                                where parentTemp != emptyDir && !DB.Directory.Values.Any(dirP => dirP.DirectoryId == parentTemp)
                                select dirRecord;
            // limitWhile is the starting orphan count, and cyclesWhile counts iterations since the
            // last template hit. With two orphans and neither parent in the template, the first
            // two passes mark both unresolved, and the third finds no candidate and stops.
            int limitWhile = unmanagedDirs.Count();
            int cyclesWhile = 0;
            var unresolvedDirs = new HashSet<DirectoryRecord>();
            while (unmanagedDirs.Any())
            {
                // Orphans already known to lack a template parent are passed over; once every
                // orphan is in unresolvedDirs, the first one is reported and the loop ends.
                var dir = unmanagedDirs.FirstOrDefault(d => !unresolvedDirs.Contains(d));
                if (dir == null)
                {
                    var lastDir = unmanagedDirs.First();
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, string.Format("No parent directory_id found for directory {0} ({1})", lastDir.DirectoryId, lastDir.Path)));
                    break;
                }

                MSILayer.ColumnDataTypes.Identifier dirParentTemp = dir.Directory_Parent;
                // Looks for msi_dir elements in the MSI template whose Directory_id, compared as
                // an Identifier, equals the missing parent id.
                var dirsProperties = from dirT in BusinessLayer.Common.Utils.SystemData.MsiTemplate.Descendants("msi_dir")
                                     let attr = dirT.Attribute("Directory_id")
                                     where attr != null && new MSILayer.ColumnDataTypes.Identifier(attr.Value, false) == dirParentTemp
                                     select dirT;
                if (dirsProperties.Any())
                {
                    var parentDirPropertyFromMsiTemplate = dirsProperties.FirstOrDefault();
                    // The first match goes to DirectoryParser.MsiTemplateDir. If that adds a
                    // parent whose own parent is missing, it becomes the next orphan, so
                    // successive passes climb the template hierarchy; a hit resets the cycle
                    // counter.
                    DirectoryParser.MsiTemplateDir(parentDirPropertyFromMsiTemplate);
                    cyclesWhile = 0;
                }
                else
                {
                    unresolvedDirs.Add(dir);
                }

                // Reassigns the same orphan query, evaluated against the table after this pass's
                // changes.
                unmanagedDirs = from dirRecord in DB.Directory.Values
                                let parentTemp = dirRecord.Directory_Parent
                                where parentTemp != emptyDir && !DB.Directory.Values.Any(dirP => dirP.DirectoryId == parentTemp)
                                select dirRecord;
                cyclesWhile++;

                // Stops after more consecutive misses than there were orphans at the start,
                // warning with the last dir tried.
                if (cyclesWhile > limitWhile)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, string.Format("No parent directory_id found for directory {0} ({1})", dir.DirectoryId, dir.Path)));
                    break;
                }
            }
            Logger.Log(LogLevel.Debug, "--->>> after second Create directories region ------->>>>>>");

            Logger.Log(LogLevel.Debug, "--->>> before calling AddCustomActions(); method ------->>>>>>");
            AddCustomActions();
            Logger.Log(LogLevel.Debug, "--->>> after calling AddCustomActions(); method ------->>>>>>");

            Logger.Log(LogLevel.Debug, "--->>> before calling UserPartDirsToRemove(); method ------->>>>>>");
            UserPartDirsToRemove();
            Logger.Log(LogLevel.Debug, "--->>> after calling UserPartDirsToRemove(); method ------->>>>>>");

            RemoveRedundantDirs(xDirs);

            sw.Stop();
            Logger.Log(LogLevel.Perfomance, Common.Constants.PerfomanceTag.GetCompletedTag("[ParseDirectoriesAndFiles]", sw.Elapsed));
        }

        /// <summary>
        /// For each MSI dir, walks up the filesystem parents of its path, collects the ancestor
        /// records found in the table, and deletes those that carry no files, are not Removed and
        /// have no child records, together with their custom actions.
        /// </summary>
        private void RemoveRedundantDirs(IEnumerable<DirInfo> dirs)
        {
            foreach (var dir in dirs.Where(d => d.IsMsiDir))
            {
                var parents = new List<DirectoryRecord>();
                var path = dir.Path;
                while (true)
                {
                    // C:\A\B\C yields C:\A\B, then C:\A; a root path has no parent and ends the
                    // walk.
                    var parent = System.IO.Directory.GetParent(path);
                    if (parent == null) break;
                    var parentDir = DB.Directory.GetDirectoriesByPath(parent.FullName).FirstOrDefault();
                    // The walk stops at a path with no record or at TARGETDIR. It also stops when
                    // the found record's Path equals the current path, so a lookup that returns
                    // the same record cannot loop.
                    if (parentDir == null || string.Equals(parentDir.DirectoryId, "TARGETDIR") || string.Equals(path, parentDir.Path)) break;
                    path = parentDir.Path;
                    parents.Add(parentDir);
                }

                foreach (var d in parents)
                {
                    // The MSI dir's own DirectoryParent is always kept.
                    if (!string.Equals(d.DirectoryId, dir.DirectoryParent))
                    {
                        // The ancestor must also appear in dirs. parents runs nearest-first, so
                        // removing a near ancestor can leave the next one childless and let it be
                        // removed in the same pass.
                        if (dirs.FirstOrDefault(el => string.Equals(d.DirectoryId, el.DirectoryId) && !el.HasIncludedFiles && el.DirState != State.Removed && !HasSubDirs(d.DirectoryId)) != null)
                        {
                            DB.Directory.Remove(d.DirectoryId);

                            // d still holds the removed record, so its custom action is read after
                            // removal and dropped from InstallExecuteSequence and CustomAction
                            // where present.
                            var customAction = d.CustomAction.Action;
                            if (!string.IsNullOrEmpty(customAction))
                            {
                                if (DB.InstallExecuteSequence.ContainsKey(customAction))
                                {
                                    DB.InstallExecuteSequence.Remove(customAction);
                                }
                                if (DB.CustomAction.ContainsKey(customAction))
                                {
                                    DB.CustomAction.Remove(customAction);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when any record in the table names directoryId as its Directory_Parent.
        /// </summary>
        private bool HasSubDirs(string directoryId)
        {
            return DB.Directory.Any(d => string.Equals(d.Value.Directory_Parent, directoryId));
        }

        /// <summary>
        /// Starts as needed. For Mst packages a folder is needed if IsNeededForMST or IsMsiDir is
        /// set, or if HasMiddleNotEmptyDirs holds for its descendants. The per-user rule below
        /// applies to every package type and can turn a true result into false. dirs is enumerated
        /// afresh on each call.
        /// </summary>
        private bool CheckIfFolderIsNeeded(DirInfo dir, IEnumerable<DirInfo> dirs, PackageType packageType)
        {
            var result = true;
            List<DirInfo> subdirs = null;

            if (packageType == PackageType.Mst)
            {
                result = false;
                if (dir.IsNeededForMST)
                {
                    result = true;
                }

                if (dir.IsMsiDir)
                {
                    result = true;
                }

                if (!result)
                {
                    // Strict descendants by path prefix: for C:\App the prefix is "C:\App\", which
                    // matches C:\App\Bin but not C:\Application.
                    subdirs = dirs.Where(
                        item =>
                        !item.Path.Equals(dir.Path, StringComparison.InvariantCultureIgnoreCase) &&
                        item.Path.StartsWith(dir.Path.TrimEnd('\\') + "\\")).ToList();
                    result = HasMiddleNotEmptyDirs(subdirs);
                }
            }

            // With ExcludeEmptyUserFolder set, a per-user folder stays only if it has included
            // files or has a descendant with included files or in the Removed state.
            if (result && dir.PerUser && ProfileConfiguration.CurrentProfile.ExcludeEmptyUserFolder)
            {
                result = dir.HasIncludedFiles;
                if (!result)
                {
                    // Reuses the descendant list when the Mst branch already built it.
                    if (subdirs == null)
                    {
                        subdirs = dirs.Where(
                            item =>
                            !item.Path.Equals(dir.Path, StringComparison.InvariantCultureIgnoreCase) &&
                            item.Path.StartsWith(dir.Path.TrimEnd('\\') + "\\")).ToList();
                    }
                    result = subdirs.Any(el => el.HasIncludedFiles || el.DirState == State.Removed);
                }
            }

            return result;
        }

        /// <summary>
        /// True when some descendant needed for MST is not an MSI dir and does not lie under an MSI
        /// dir. For C:\A with C:\A\M (MSI) and C:\A\M\X (needed), X starts with "C:\A\M\", so the
        /// result is false; a needed C:\A\Y would make it true. With no needed descendants, All is
        /// true and the result is false.
        /// </summary>
        private bool HasMiddleNotEmptyDirs(List<DirInfo> subdirs)
        {
            var neededDirs = subdirs.Where(subdir => subdir.IsNeededForMST && !subdir.IsMsiDir).Select(subdir => subdir.Path).ToList();
            var msiDirs = subdirs.Where(subdir => subdir.IsMsiDir).Select(subdir => subdir.Path.TrimEnd('\\') + "\\").ToList();

            return !neededDirs.All(neededDir => msiDirs.Any(neededDir.StartsWith));
        }

    }
}
