/*
 * Resolves a shortcut file to the full path of the file it launches, using the Windows Installer
 * API and, when that fails, the tables of the product's cached local package. Advertised shortcuts
 * are answered straight from the installer: shortcut target, then the component's installed path.
 * Otherwise ParseShortcutInstall takes a braced product code from the install path, opens the
 * cached package with any .mst transforms from the install folder applied, and reads the Shortcut,
 * Component and Directory tables into struct lists. GetShortcutFullPath then gives each row a
 * folder, and the lists are kept in OldMsi keyed by package path. The shortcut file is matched by
 * folder and name to a Shortcut row, and that row's component key file gives the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// All members are static. OldMsi is shared across calls, so a package read once is served from
    /// it on every later lookup for the same package path.
    /// </summary>
    internal class MsiShortcutParser
    {
        /// <summary>
        /// Buffer capacities for the native out-parameters; a braced GUID is 38 characters, and the
        /// callers allocate one more for the terminator.
        /// </summary>
        public const int MaxFeatureLength = 38;
        public const int MaxGuidLength = 38;
        public const int MaxPathLength = 1024;

        #region Structures declaration

        /// <summary>
        /// One Shortcut table row joined with its component's ComponentId. Columns that come back
        /// empty stay null, because the readers skip zero-length values. FullPath is the folder
        /// found for the row, first from the installed component path and later from
        /// GetShortcutFullPath.
        /// </summary>
        public struct MsiShortcut
        {
            public string Shortcut { get; set; }
            public string Directory { get; set; }
            public string Name { get; set; }
            public string Component { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
            public string ShowCmd { get; set; }
            public string WkDir { get; set; }
            public string ComponentId { get; set; }
            public string FullPath { get; set; }
        }

        /// <summary>
        /// One component that at least one shortcut uses, with its key-path file's name and size.
        /// FullPath holds whichever path resolution succeeded first for it.
        /// </summary>
        public struct MsiComponent
        {
            public string Component { get; set; }
            public string Directory { get; set; }
            public string FileName { get; set; }
            /// <summary>
            /// Parsed from the File table, and 0 when the text is not a number.
            /// GetFullPathByFileName uses it to choose between several files with the same name.
            /// </summary>
            public long FileSize { get; set; }
            public string ComponentId { get; set; }
            public string FullPath { get; set; }
        }

        /// <summary>
        /// One Directory table row. DefaultDir may hold "short|long" names and a ".:" prefix; the
        /// matchers keep the part after the pipe and strip ".:" before comparing.
        /// </summary>
        public struct MsiDirectory
        {
            public string Directory { get; set; }
            public string DirectoryParent { get; set; }
            public string DefaultDir { get; set; }
        }

        /// <summary>
        /// Cache entry for one local package path, holding its three lists after paths were
        /// resolved.
        /// </summary>
        public struct MsiOld
        {
            public string Path;
            public List<MsiShortcut> Shortcut;
            public List<MsiComponent> Components;
            public List<MsiDirectory> Directories;
        }

        #endregion

        /// <summary>
        /// ParseShortcutInstall looks entries up by Path, ignoring case. It adds one entry per
        /// newly read package and never replaces an existing one, so later changes to a package are
        /// not seen in this list.
        /// </summary>
        public static List<MsiOld> OldMsi = new List<MsiOld>();

        /// <summary>
        /// Gets shortcut entries from .msi package
        /// </summary>
        /// <param name="file">Path to shortcut</param>
        /// <param name="installPath">Install path from Application in ApplicationFile</param>
        /// <returns>Shortcut path and full path to shortcut which points to</returns>
        public static string ParseShortcut(string file, string installPath)
        {
            // Falls back to reading the package tables when the installer API cannot resolve the
            // shortcut.
            return ParseShortcut(file, installPath, true);
        }

        /// <summary>
        /// Tries three stages in order: GetShortcutOld, then the shortcut target's component path,
        /// then the package tables. A null result means the advertised component is not installed
        /// locally. An empty string means nothing was found, or searchMsi was false.
        /// </summary>
        public static string ParseShortcut(string file, string installPath, bool searchMsi)
        {
            string productCode;
            string featureId;
            string componentCode;

            // Stops here only on a non-empty path. A null result (component not local) moves on to
            // the next stage just as an empty one does.
            string targetPath = GetShortcutOld(file);
            if (!string.IsNullOrEmpty(targetPath))
                return targetPath;

            MSIERROR targetError = GetShortcutTarget(file, out productCode, out featureId, out componentCode);
            // An error, or success with no component code, means the installer could not describe
            // the shortcut. Only in that case is the package searched.
            if (targetError != MSIERROR.SUCCESS || (targetError == MSIERROR.SUCCESS && string.IsNullOrEmpty(componentCode)))
            {
                return searchMsi ? ParseShortcutInstall(file, installPath) : String.Empty;
            }

            string componentPath;
            uint componentError = GetComponentPath(productCode, componentCode, out componentPath);

            // Only the Local install state yields the path. Any other state returns null rather
            // than the empty string used by the fallback.
            return componentError == (uint)InstallState.Local ? componentPath : null;
        }

        /// <summary>
        /// installPath is expected to contain a braced product code. The result is the component
        /// key file of the Shortcut row whose folder and name match the shortcut file, or empty
        /// when any step finds nothing.
        /// </summary>
        public static string ParseShortcutInstall(string file, string installPath)
        {
            // Example: installPath "x\{P}\y" gives "{P}\y" here. That does not end with "}", and
            // IndexOf("}") is 2, so the next line cuts it to "{P}".
            string msi = installPath.Substring(installPath.IndexOf("{"));
            if (!msi.EndsWith("}"))
                msi = msi.Substring(0, msi.IndexOf("}") + 1);

            List<MsiShortcut> shortcuts = new List<MsiShortcut>(){};
            List<MsiComponent> components = new List<MsiComponent>(){};
            List<MsiDirectory> directories = new List<MsiDirectory>(){};

            string msiPath = "";
            #region GetShortcut

            // LocalPackage is the path of the product's cached package. An unknown product returns
            // empty here. A package file that does not exist leaves the lists empty, so the check
            // further down returns empty.
            if (MsiGetProductInfo(msi, "LocalPackage", out msiPath).Equals(MSIERROR.SUCCESS))
            {
                if (ZetaLongPaths.ZlpIOHelper.FileExists(msiPath))
                {
                    // On a cache hit the cached List instances themselves are used, not copies, so
                    // nothing below should modify them.
                    var oldOnes = OldMsi.Where(old => old.Path.ToLower().CompareTo(msiPath.ToLower()) == 0);
                    if (oldOnes.Count() > 0)
                    {
                        shortcuts = oldOnes.FirstOrDefault().Shortcut;
                        components = oldOnes.FirstOrDefault().Components;
                        directories = oldOnes.FirstOrDefault().Directories;
                    }
                    else
                    {
                        // A null facade returns before anything is cached, so the next call tries
                        // to open the package again. The using block closes the package before the
                        // path resolution below.
                        using (MSILayer.Facade facadeMsi = MSILayer.Facade.CreateFacade(msiPath))
                        {
                            if (facadeMsi == null)
                                return String.Empty;


                            // append all mst files found in the install folder
                            var allMstInfo =
                                new ZlpDirectoryInfo(installPath).GetFiles()
                                    .Where(f => f.Extension.ToLower().CompareTo(".mst") == 0);
                            foreach (var mstFile in allMstInfo)
                            {
                                string mstPath = mstFile.FullName;
                                MSIAPI.MsiDatabaseApplyTransform(facadeMsi.Handle, mstPath, 63);
                            }

                            // Joins Shortcut to Component to get the ComponentId GUID. The nine
                            // selected columns must stay in the order that GetMsiShortcutData's
                            // switch maps by position.
                            string query =
                                "SELECT `Shortcut`.`Shortcut`, `Shortcut`.`Directory_`, `Shortcut`.`Name`, `Shortcut`.`Component_`, `Shortcut`.`Arguments`, `Shortcut`.`Description`, `Shortcut`.`ShowCmd`, `Shortcut`.`WkDir`, `Component`.`ComponentId` FROM `Shortcut`, `Component` WHERE `Shortcut`.`Component_` = `Component`.`Component`";
                            // The reads are chained: components are read only if the shortcut read
                            // succeeded, and directories only if the component read succeeded as
                            // well.
                            if (GetMsiShortcutData(facadeMsi.Handle, query, 9, ref shortcuts, msi))
                            {
                                // DISTINCT keeps one row per component even when several shortcuts
                                // use it. The join on KeyPath keeps only components whose key path
                                // is a file, and gives that file's name and size.
                                query =
                                    "SELECT DISTINCT `Component`.`Component`, `Component`.`Directory_`, `Component`.`ComponentId`, `File`.`FileName`, `File`.`FileSize` FROM `Component`, `File`, `Shortcut` WHERE `Component`.`Component` = `Shortcut`.`Component_` and `Component`.`KeyPath` = `File`.`File`";
                                if (GetMsiComponentData(facadeMsi.Handle, query, 5, ref components, msi))
                                {
                                    query =
                                        "SELECT DISTINCT `Directory`.`Directory`, `Directory`.`Directory_Parent`, `Directory`.`DefaultDir` FROM `Directory`";
                                    // The whole Directory table is read for the DefaultDir
                                    // fallback in GetShortcutFullPath.
                                    GetMsiDirectoryData(facadeMsi.Handle, query, 4, ref directories, msi);
                                }
                            }
                        }

                        // Runs pending finalizers before GetShortcutFullPath reopens the same
                        // local package through MsiOpenPackage.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Paths are resolved before caching, so a cache hit needs no further
                        // resolution. This also runs, and the result is cached, when a read failed
                        // and a list is empty.
                        GetShortcutFullPath(msi, ref shortcuts, ref components, ref directories);
                        MsiOld msiOne = new MsiOld() {Path = msiPath, Shortcut = shortcuts, Components = components, Directories = directories};
                        OldMsi.Add(msiOne);
                    }

                }
            }
            else
            {
                return String.Empty;
            }

            #endregion

            // Without at least one shortcut that has a folder, no row can match the file.
            var shortcutsWithPath = from d in shortcuts where !string.IsNullOrEmpty(d.FullPath) select d;
            if (shortcutsWithPath.Count() <= 0)
                return String.Empty;

            // Matching key: the shortcut file's folder and its name without extension, both
            // lowercased. Example: "C:\Menu\Tool.lnk" gives "c:\menu" and "tool". A row with Name
            // "TOOL~1|Tool" matches through the part after the pipe; a row with plain Name "Tool"
            // matches whole.
            string filePath = new ZetaLongPaths.ZlpFileInfo(file).DirectoryName.ToLower();
            string fileName = FileSystemHelper.GetFileNameWithoutExtension(file).ToLower();

            MsiShortcut shortcutRow = shortcuts.Find(d => !string.IsNullOrEmpty(d.FullPath) &&
                                            !string.IsNullOrEmpty(d.Name) &&
                                            d.FullPath.ToLower().CompareTo(filePath) == 0 &&
                                           ((d.Name.Contains("|") && d.Name.Substring(d.Name.IndexOf("|") + 1).ToLower().CompareTo(fileName) == 0) ||
                                            (!d.Name.Contains("|") && d.Name.ToLower().CompareTo(fileName) == 0)));

            // List.Find returns default(MsiShortcut) when nothing matches. Its ComponentId is
            // null, so this check also catches the no-match case.
            if (String.IsNullOrEmpty(shortcutRow.ComponentId))
                return String.Empty;


            // Same default-struct rule: no matching component leaves FullPath and FileName null,
            // and the method returns empty.
            var componentRow = components.Find(d => d.ComponentId == shortcutRow.ComponentId);
            if (String.IsNullOrEmpty(componentRow.FullPath) || String.IsNullOrEmpty(componentRow.FileName))
                return String.Empty;

            // The long name after the pipe is joined to the component folder and normalised into a
            // full path.
            var fileNameCom = componentRow.FileName.Contains("|")
                ? componentRow.FileName.Substring(componentRow.FileName.IndexOf("|") + 1)
                : componentRow.FileName;

            return ZetaLongPaths.ZlpPathHelper.GetFullPath(ZetaLongPaths.ZlpPathHelper.Combine(componentRow.FullPath, fileNameCom));

        }

        /// <summary>
        /// Thin wrapper over MsiGetShortcutTarget with GUID-sized buffers. The out strings hold
        /// whatever the buffers contain after the call; a buffer the call does not write to comes
        /// back empty.
        /// </summary>
        public static MSIERROR GetShortcutTarget(string shortcutTarget, out string productCode, out string featureId, out string componentCode)
        {
            var productCodeB = new StringBuilder(MaxGuidLength + 1);
            var featureIdB = new StringBuilder(MaxFeatureLength + 1);
            var componentCodeB = new StringBuilder(MaxGuidLength + 1);
            MSIERROR msiErrorResult = (MSIERROR)MSIAPI.MsiGetShortcutTarget(shortcutTarget, productCodeB, featureIdB, componentCodeB);

            productCode = productCodeB.ToString();
            featureId = featureIdB.ToString();
            componentCode = componentCodeB.ToString();
            return msiErrorResult;
        }

        /// <summary>
        /// Resolves the shortcut target through the component path of the installed product.
        /// </summary>
        /// <param name="file">Path to shortcut</param>
        /// <returns>Shortcut path and full path to shortcut which points to</returns>
        public static string GetShortcutOld(string file)
        {
            // Unlike GetShortcutTarget, this checks for a product code rather than a component
            // code before asking for the component path.
            StringBuilder productCode = new StringBuilder(MaxFeatureLength + 1);
            StringBuilder productFeature = new StringBuilder(MaxFeatureLength + 1);
            StringBuilder productComponent = new StringBuilder(MaxFeatureLength + 1);

            int targetError = MSIAPI.MsiGetShortcutTarget(file, productCode, productFeature, productComponent);
            if (targetError != (int)MSIERROR.SUCCESS || (targetError == (int)MSIERROR.SUCCESS && string.IsNullOrEmpty(productCode.ToString())))
            {
                return string.Empty;
            }

            // pathLength goes in as the buffer capacity (1024 characters) and comes back as the
            // length of the path.
            int pathLength = MaxPathLength;
            StringBuilder sbPath = new StringBuilder(pathLength);
            var errorCode = MSIAPI.MsiGetComponentPath(productCode.ToString(), productComponent.ToString(), sbPath, ref pathLength);

            // Empty string when the shortcut is not advertised, the path when the component is
            // installed locally, otherwise null.
            return errorCode == InstallState.Local ? sbPath.ToString() : null;
        }

        /// <summary>
        /// Returns the raw install state as uint, so callers compare it with
        /// (uint)InstallState.Local. The path is filled in whatever the state is.
        /// </summary>
        public static uint GetComponentPath(string product, string component, out string path)
        {
            int pathLength = MaxPathLength;
            StringBuilder pathValue = new StringBuilder(pathLength);
            uint error = (uint)MSIAPI.MsiGetComponentPath(product, component, pathValue, ref pathLength);
            path = pathValue.ToString();
            return error;
        }

        /// <summary>
        /// Uses the two-call pattern. The first call, with no buffer, reports the value length
        /// without the terminator. The buffer is then allocated one larger. Example: a 40-character
        /// value reports 40, gets a 41-character buffer, and the second call fills it. On any
        /// failure the value is empty and the error from the failing call is returned.
        /// </summary>
        public static MSIERROR MsiGetProductInfo(string szProduct, string szProperty, out string lpValueBuf)
        {
            int pcchValueBuf = 0;

            MSIERROR msiErrorResult = MSIAPI.MsiGetProductInfo(szProduct, szProperty, null, ref pcchValueBuf);

            if (msiErrorResult == MSIERROR.SUCCESS || msiErrorResult == MSIERROR.MORE_DATA)
            {
                StringBuilder lpValueBuffer = new StringBuilder(++pcchValueBuf);

                msiErrorResult = MSIAPI.MsiGetProductInfo(szProduct, szProperty, lpValueBuffer, ref pcchValueBuf);

                if (msiErrorResult == MSIERROR.SUCCESS)
                {
                    lpValueBuf = lpValueBuffer.ToString();
                    return msiErrorResult;
                }
            }
            lpValueBuf = "";
            return msiErrorResult;
        }


        /// <summary>
        /// Gives rows without a FullPath a folder. Shortcuts try the package source path, then the
        /// DefaultDir match. Components try the file-name match first, then the source path, then
        /// DefaultDir. The rows are structs, so each change must be written back through the
        /// indexer. The result is always true.
        /// </summary>
        public static bool GetShortcutFullPath(string product, ref List<MsiShortcut> shortcuts, ref List<MsiComponent> components, ref List<MsiDirectory> directories)
        {
            if (shortcuts.Count > 0)
            {
                for (int i = 0; i < shortcuts.Count; i++)
                {
                    if (string.IsNullOrEmpty(shortcuts[i].FullPath))
                    {
                        // On success GetFullPath writes into shortcuts[i] itself, so re-reading
                        // the element shows whether it worked.
                        GetFullPath(product, shortcuts[i].Directory, "shortcut", i, ref shortcuts, ref components);
                        if (string.IsNullOrEmpty(shortcuts[i].FullPath))
                        {
                            MsiShortcut shortcutRow = shortcuts[i];
                            // Written back only when the fallback found something, so a failed
                            // lookup leaves the row unchanged.
                            shortcutRow.FullPath = GetFullPathByDefDir(shortcuts[i].Directory, ref directories);
                            if (!string.IsNullOrEmpty(shortcutRow.FullPath))
                                shortcuts[i] = shortcutRow;
                        }
                    }
                }
            }

            if (components.Count > 0)
            {
                for (int i = 0; i < components.Count; i++)
                {
                    if (string.IsNullOrEmpty(components[i].FullPath))
                    {
                        // comp is a copy taken before GetFullPath runs. When that call succeeds,
                        // comp.FullPath stays empty, the write-back below is skipped, and the
                        // value GetFullPath stored in components[i] is kept.
                        var comp = components[i];
                        var comPath = GetFullPathByFileName(comp);
                        if (string.IsNullOrEmpty(comPath))
                        {
                            GetFullPath(product, comp.Directory, "component", i, ref shortcuts, ref components);
                            if (string.IsNullOrEmpty(components[i].FullPath))
                                comp.FullPath = GetFullPathByDefDir(comp.Directory, ref directories);
                        }
                        else
                        {
                            comp.FullPath = comPath;
                        }
                        if (!string.IsNullOrEmpty(comp.FullPath))
                            components[i] = comp;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the long part of the component's key file name, lowercased, with every entry of
        /// DB.File.Values. Exactly one match gives the path for its component's directory. With
        /// several matches, the first entry whose FileSize equals the component's wins. With none,
        /// the result is empty. Example: "TOOL~1.EXE|Tool.exe" is compared as "tool.exe".
        /// </summary>
        public static string GetFullPathByFileName(MsiComponent component)
        {
            string fullPath = string.Empty;
            var nameLower = component.FileName.ToLower();
            var fileNameCom = nameLower.Contains("|") ? nameLower.Substring(nameLower.IndexOf("|") + 1) : nameLower;


            var fileRowList = from d in DB.File.Values
                              where
                                  (
                                      (d.FileName.ToString().ToLower().Contains("|") ? d.FileName.ToString().ToLower().Substring(d.FileName.ToString().ToLower().IndexOf("|") + 1) : d.FileName.ToString().ToLower()).CompareTo(fileNameCom) == 0
                                      )
                              select d;

            if (fileRowList.Count() == 1)
                fullPath = DB.Directory.GetPath(DB.Component[fileRowList.FirstOrDefault().Component_].Directory);
            else
            {
                foreach (var item in fileRowList)
                {
                    if (item.FileSize == component.FileSize)
                    {
                        fullPath = DB.Directory.GetPath(DB.Component[item.Component_].Directory);
                        break;
                    }
                }
            }

            return fullPath;
        }

        /// <summary>
        /// Finds the package row for dir (ignoring case), then the DB.Directory.Values entries with
        /// the same normalised DefaultDir. Example: ".:PROGRA~1|Program Files" becomes "program
        /// files". One match gives its path directly.
        /// </summary>
        public static string GetFullPathByDefDir(string dir, ref List<MsiDirectory> directories)
        {
            string fullPath = string.Empty;

            var dirRow = directories.Find(d => d.Directory.ToLower().CompareTo(dir.ToLower()) == 0);
            var defDir = dirRow.DefaultDir.ToLower();
            var defDirFull = defDir.Contains("|") ? defDir.Substring(defDir.IndexOf("|") + 1) : defDir;
            defDirFull = defDirFull.Replace(".:", "");

            var dirRowList = from d in DB.Directory.Values
                             where (
                                 (d.DefaultDir.ToString().Contains("|")
                                     ? d.DefaultDir.ToString().Substring(d.DefaultDir.ToString().IndexOf("|") + 1)
                                     : d.DefaultDir.ToString()).ToLower().Replace(".:", "").CompareTo(defDirFull) == 0)
                             select d;

            if (dirRowList.Count() == 1)
                fullPath = DB.Directory.GetPath(dirRowList.FirstOrDefault().DirectoryId);
            else
            {
                // With several same-named directories, the first one whose parent's normalised
                // DefaultDir equals that of dir's parent in the package is chosen. No parent match
                // leaves the result empty.
                foreach (var record in dirRowList)
                {
                    var parentDirRow = directories.Find(d => d.Directory.ToLower().CompareTo(dirRow.DirectoryParent.ToLower()) == 0);
                    var parentDefDir =
                        (parentDirRow.DefaultDir.Contains("|")
                            ? parentDirRow.DefaultDir.Substring(parentDirRow.DefaultDir.IndexOf("|") + 1)
                            : parentDirRow.DefaultDir).ToLower().Replace(".:", "");

                    var recordParentRows =
                        from d in DB.Directory.Values
                        where d.DirectoryId == record.Directory_Parent
                        select d;

                    var recordParent = recordParentRows.FirstOrDefault();
                    var recordParentDefDir = ((recordParent.DefaultDir.ToString().Contains("|")) ? recordParent.DefaultDir.ToString().Substring(recordParent.DefaultDir.ToString().IndexOf("|") + 1).ToLower() : recordParent.DefaultDir.ToString().ToLower()).Replace(".:", "");

                    if (parentDefDir.CompareTo(recordParentDefDir) == 0)
                    {
                        fullPath = DB.Directory.GetPath(record.DirectoryId);
                        break;
                    }

                }
            }

            return fullPath;
        }

        /// <summary>
        /// Opens the product's cached package and asks MsiGetSourcePath for dir. The result goes
        /// into shortcuts[i] or components[i], depending on type. Any other type, an error or an
        /// empty path changes nothing, and every exception is swallowed, leaving both lists
        /// unchanged.
        /// </summary>
        public static void GetFullPath(string product, string dir, string type, int i, ref List<MsiShortcut> shortcuts, ref List<MsiComponent> components)
        {
            try
            {
                StringBuilder sbPath = new StringBuilder(100);
                uint pathLength = 0;

                IntPtr hPackage;
                string packagePath;
                if (MsiGetProductInfo(product, "LocalPackage", out packagePath) == MSIERROR.SUCCESS &&
                    MSIAPI.MsiOpenPackage(packagePath, out hPackage) == MSIERROR.SUCCESS)
                {
                    // pathLength starts at 0, so a non-empty path first comes back as MORE_DATA
                    // with its length.
                    MSIERROR error = MSIAPI.MsiGetSourcePath(hPackage, dir, sbPath, ref pathLength);
                    if (error == MSIERROR.MORE_DATA)
                    {
                        // Adds room for the terminator before the second call.
                        pathLength++;
                        sbPath = new StringBuilder((int)pathLength);
                        error = MSIAPI.MsiGetSourcePath(hPackage, dir, sbPath, ref pathLength);
                    }
                    if (error != MSIERROR.SUCCESS || sbPath.Length <= 0)
                        return;

                    switch (type)
                    {
                        case "shortcut":
                            MsiShortcut shortcutsRow = shortcuts[i];
                            shortcutsRow.FullPath = sbPath.ToString();
                            shortcuts[i] = shortcutsRow;
                            break;
                        case "component":
                            MsiComponent componentsRow = components[i];
                            componentsRow.FullPath = sbPath.ToString();
                            components[i] = componentsRow;
                            break;
                    }
                }
            }
                // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets shortcut data from .msi package via msi api.
        /// </summary>
        /// <param name="hDatabase">Handle to msi database</param>
        /// <param name="query">SQL query</param>
        /// <param name="rows">Number of rows in output</param>
        /// <param name="table">Datatable to buffer to</param>
        /// <param name="product"></param>
        /// <returns>Query status</returns>
        private static bool GetMsiShortcutData(IntPtr hDatabase, string query, long rows, ref List<MsiShortcut> table, string product)
        {
            // Runs the query and adds one MsiShortcut per fetched record, mapping column i
            // (counting from 1) to a field by position. Returns false only for a database in the
            // error state or a view that will not open; zero rows still returns true. Only
            // OutOfMemoryException is caught, so other exceptions reach ParseShortcutInstall's
            // caller.
            try
            {

                IntPtr hRecord = IntPtr.Zero;
                StringBuilder value = new StringBuilder(100);
                // valueLength is in/out and is carried from one column to the next: it goes in as
                // the capacity and comes back as the string length. A longer value later takes the
                // MORE_DATA path and the buffer is enlarged.
                uint valueLength = 0;

                if (MSIAPI.MsiGetDatabaseState(hDatabase) == MSIDBSTATE.MSIDBSTATE_ERROR)
                    return false;

                IntPtr hView;
                MSIERROR uiStatus = MSIERROR.FUNCTION_FAILED;

                uiStatus = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out hView);
                if (!(uiStatus == MSIERROR.SUCCESS))
                    return false;

                uiStatus = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);

                do
                {
                    uiStatus = MSIAPI.MsiViewFetch(hView, ref hRecord);
                    // Fetching stops at the first call that yields no record handle or reports
                    // NO_MORE_ITEMS.
                    if ((hRecord == IntPtr.Zero) || uiStatus == MSIERROR.NO_MORE_ITEMS)
                        break;

                    MsiShortcut row =new MsiShortcut();
                    for (long i = 1; i <= rows; i++)
                    {
                        // Example: the previous column "ab" left valueLength at 2. "Desktop" then
                        // returns MORE_DATA with 7, which becomes 8 for the new buffer, and the
                        // second call succeeds.
                        uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        if (uiStatus == MSIERROR.MORE_DATA)
                        {
                            valueLength++;
                            value = new StringBuilder((int)valueLength);
                            uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        }
                        if (uiStatus == MSIERROR.SUCCESS)
                        {
                            // Empty cells are skipped, so that field keeps its null default.
                            if (value.Length <= 0)
                                continue;


                            switch (i)
                            {
                                case 1:
                                    row.Shortcut = value.ToString();
                                    break;
                                case 2:
                                    row.Directory = value.ToString();
                                    break;
                                case 3:
                                    row.Name = value.ToString();
                                    break;
                                case 4:
                                    row.Component = value.ToString();
                                    break;
                                case 5:
                                    row.Arguments = value.ToString();
                                    break;
                                case 6:
                                    row.Description = value.ToString();
                                    break;
                                case 7:
                                    row.ShowCmd = value.ToString();
                                    break;
                                case 8:
                                    row.WkDir = value.ToString();
                                    break;
                                case 9:
                                    row.ComponentId = value.ToString();
                                    string compPath;
                                    // FullPath is set here only for a component installed locally
                                    // with a non-empty path; otherwise GetShortcutFullPath fills
                                    // it later.
                                    if (GetComponentPath(product, row.ComponentId, out compPath) == (uint)InstallState.Local)
                                        if (!string.IsNullOrEmpty(compPath))
                                            row.FullPath = compPath;
                            
                                    break;
                            }
                        }
                    }
                    // The row is added even when some columns failed to read, with those fields
                    // left null.
                    table.Add(row);
                    
                } while (true);


                MSIAPI.MsiCloseHandle(hView);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets component data from .msi package via msi api.
        /// </summary>
        /// <param name="hDatabase">Handle to msi database</param>
        /// <param name="query">SQL query</param>
        /// <param name="rows">Number of rows in output</param>
        /// <param name="table">Datatable to buffer to</param>
        /// <param name="product"></param>
        /// <returns>Query status</returns>
        private static bool GetMsiComponentData(IntPtr hDatabase, string query, long rows, ref List<MsiComponent> table, string product)
        {
            // Same read loop as GetMsiShortcutData, with the columns in query order: Component,
            // Directory_, ComponentId, FileName, FileSize. Zero rows still returns true, and only
            // OutOfMemoryException is caught.
            try
            {

                IntPtr hRecord = IntPtr.Zero;
                StringBuilder value = new StringBuilder(100);
                uint valueLength = 0;

                if (MSIAPI.MsiGetDatabaseState(hDatabase) == MSIDBSTATE.MSIDBSTATE_ERROR)
                    return false;

                IntPtr hView;
                MSIERROR uiStatus = MSIERROR.FUNCTION_FAILED;

                uiStatus = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out hView);
                if (!(uiStatus == MSIERROR.SUCCESS))
                    return false;

                uiStatus = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);

                do
                {
                    uiStatus = MSIAPI.MsiViewFetch(hView, ref hRecord);
                    if ((hRecord == IntPtr.Zero) || uiStatus == MSIERROR.NO_MORE_ITEMS)
                        break;

                    MsiComponent row = new MsiComponent();
                    for (long i = 1; i <= rows; i++)
                    {
                        uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        if (uiStatus == MSIERROR.MORE_DATA)
                        {
                            valueLength++;
                            value = new StringBuilder((int)valueLength);
                            uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        }
                        if (uiStatus == MSIERROR.SUCCESS)
                        {
                            if (value.Length <= 0)
                                continue;


                            switch (i)
                            {
                                case 1:
                                    row.Component = value.ToString();
                                    break;
                                case 2:
                                    row.Directory = value.ToString();
                                    break;
                                case 3:
                                    row.ComponentId = value.ToString();
                                    string compPath;
                                    
                                    // The locally installed component path becomes FullPath at
                                    // read time. GetShortcutFullPath resolves only rows left
                                    // without one.
                                    if (GetComponentPath(product, row.ComponentId, out compPath) == (uint)InstallState.Local)
                                        if (!string.IsNullOrEmpty(compPath))
                                            row.FullPath = compPath;
                                
                                    break;
                                case 4:
                                    row.FileName = value.ToString();
                                    break;
                                case 5:
                                    try
                                    {
                                        // FileSize arrives as text. Anything that does not parse
                                        // as Int64 is stored as 0, which can still match a File
                                        // entry of size 0 when file names tie.
                                        row.FileSize = Convert.ToInt64(value.ToString());
                                    }
                                    catch (Exception)
                                    {
                                        row.FileSize = 0;
                                    }

                                    break;

                            }
                        }
                    }
                    // Every fetched record is added, including rows with fields left null.
                    table.Add(row);

                } while (true);


                MSIAPI.MsiCloseHandle(hView);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets directory data from .msi package via msi api.
        /// </summary>
        /// <param name="hDatabase">Handle to msi database</param>
        /// <param name="query">SQL query</param>
        /// <param name="rows">Number of rows in output</param>
        /// <param name="table">Datatable to buffer to</param>
        /// <param name="product"></param>
        /// <returns>Query status</returns>
        private static bool GetMsiDirectoryData(IntPtr hDatabase, string query, long rows, ref List<MsiDirectory> table, string product)
        {
            // Same read loop for the Directory table, with the columns Directory, Directory_Parent
            // and DefaultDir. A root directory has an empty parent, so DirectoryParent stays null.
            try
            {

                IntPtr hRecord = IntPtr.Zero;
                StringBuilder value = new StringBuilder(100);
                uint valueLength = 0;

                if (MSIAPI.MsiGetDatabaseState(hDatabase) == MSIDBSTATE.MSIDBSTATE_ERROR)
                    return false;

                IntPtr hView;
                MSIERROR uiStatus = MSIERROR.FUNCTION_FAILED;

                uiStatus = MSIAPI.MsiDatabaseOpenView(hDatabase, query, out hView);
                if (!(uiStatus == MSIERROR.SUCCESS))
                    return false;

                uiStatus = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);

                do
                {
                    uiStatus = MSIAPI.MsiViewFetch(hView, ref hRecord);
                    if ((hRecord == IntPtr.Zero) || uiStatus == MSIERROR.NO_MORE_ITEMS)
                        break;

                    MsiDirectory row = new MsiDirectory();
                    for (long i = 1; i <= rows; i++)
                    {
                        uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        if (uiStatus == MSIERROR.MORE_DATA)
                        {
                            valueLength++;
                            value = new StringBuilder((int)valueLength);
                            uiStatus = MSIAPI.MsiRecordGetString(hRecord, (uint)i, value, ref valueLength);
                        }
                        if (uiStatus == MSIERROR.SUCCESS)
                        {
                            if (value.Length <= 0)
                                continue;


                            switch (i)
                            {
                                case 1:
                                    row.Directory = value.ToString();
                                    break;
                                case 2:
                                    row.DirectoryParent = value.ToString();
                                    break;
                                case 3:
                                    row.DefaultDir = value.ToString();
                                    break;

                            }
                        }
                    }
                    // The full table is kept, because GetFullPathByDefDir also looks up parent
                    // rows by id.
                    table.Add(row);

                } while (true);


                MSIAPI.MsiCloseHandle(hView);
                return true;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

    }
}
