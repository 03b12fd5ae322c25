/*
 * Annotates the directory tree under the document's "localdrives" element with Windows Installer
 * Directory-table data, and turns annotated directory elements into DirectoryRecord entries.
 * Parsing runs four passes in a fixed order. It first strips old annotations from included dirs.
 * It then matches template paths, resolved for the current OS version and bitness, to included
 * dirs by full path. For transform packages it matches existing Directory records. Finally it
 * gives drive roots fixed ids and their subdirectories generated ids. The static uniqueIDs set is
 * shared: Parsing clears it and every pass, UniqueName included, adds to it, so generated names
 * stay distinct within one run. PathParser turns an environment-variable or registry path into a
 * real path; SetPath and MsiTemplateDir reuse it, and both read the path_id values Parsing caches
 * on template elements.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils;
using DataLayer;
using Microsoft.Win32;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;
using FileInfo = BusinessLayer.Tables.Core.Directory.FileInfo;
using File = ZetaLongPaths.ZlpFile;

namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// Holds state between calls: uniqueIDs survives from one call to the next and is reset only at
    /// the start of Parsing.
    /// </summary>
    internal static class DirectoryParser
    {
        /// <summary>
        /// Missing attributes are a no-op through the null-conditional call, so the cleanup list in
        /// Parsing can name attributes a dir may never have had.
        /// </summary>
        private static void RemoveAttribute(this XElement element, XName name)
        {
            element.Attribute(name)?.Remove();
        }

        private static readonly Regex ShortNameInvalidCharsRe = new Regex("[+,;=\\[\\] .]");

        /// <summary>
        /// Ids issued in the current run, stored lower-cased with the invariant culture so that
        /// Contains works as a case-insensitive lookup; every Add in this class lower-cases first.
        /// </summary>
        private static readonly HashSet<string> uniqueIDs = new HashSet<string>();

        /// <summary>
        /// Every pass treats a dir without Directory_id as not yet assigned and skips dirs that
        /// already have one, so the passes must run in this order on a tree whose old annotations
        /// were removed.
        /// </summary>
        public static void Parsing(XDocument document)
        {
            // Clearing here keeps ids from an earlier document from forcing numeric suffixes onto
            // names in this one.
            uniqueIDs.Clear();

            // Without a localdrives element nothing is annotated and uniqueIDs is left empty.
            var localdrives = document.Root.Element("localdrives");
            if (localdrives == null)
            {
                return;
            }

            // Only dirs whose incl is exactly "1" take part. ToList fixes the set of elements
            // before attributes are added to them, while later filters on this list still see the
            // new attributes.
            var incl1Dirs = localdrives.Descendants("dir").Where(dir => dir.Attribute("incl") != null && dir.Attribute("incl").Value.Equals("1")).ToList();

            foreach (var dir in incl1Dirs)
            {
                // Removes every attribute the later passes write, so running Parsing again on the
                // same document starts fresh instead of keeping stale ids that would make dirs
                // look already assigned.
                dir.RemoveAttribute("Directory_id");
                dir.RemoveAttribute("Directory_Parent");
                dir.RemoveAttribute("DefaultDir");
                dir.RemoveAttribute("FullPath");
                dir.RemoveAttribute("ShortDirName");
                dir.RemoveAttribute("CompAttr");
                dir.RemoveAttribute("CompAttrSubdir");
                dir.RemoveAttribute("MsiAssemblyOn");
                dir.RemoveAttribute("CustomDir");
                dir.RemoveAttribute("custom_action");
                dir.RemoveAttribute("subdir");
                dir.RemoveAttribute("msi_dir");
                dir.RemoveAttribute("per_user");
                dir.RemoveAttribute("SubDir");
                dir.RemoveAttribute("SetPath");
                dir.RemoveAttribute("SetId");
                dir.RemoveAttribute("SetParent");
                dir.RemoveAttribute("SetDefDir");
                dir.RemoveAttribute("PerUser");
                dir.RemoveAttribute("CA_Action");
                dir.RemoveAttribute("CA_Type");
                dir.RemoveAttribute("CA_Source");
                dir.RemoveAttribute("CA_Target");
                dir.RemoveAttribute("CA_Condition");
                dir.RemoveAttribute("CA_Sequence");
                dir.RemoveAttribute("PropertyName");
                dir.RemoveAttribute("PropertyValue");
            }

            Logger.Log(LogLevel.Verbose, "Parse standard MSI directories - msi_template.xml");
            // These are lazy Descendants queries over the template, so each use inside the loop
            // re-scans the template and sees any path_id attributes added during this call.
            var paths = SystemData.MsiTemplate.Descendants("path");
            var dirs = SystemData.MsiTemplate.Descendants("dir");
            var mergedPaths = SystemData.MsiTemplate.Descendants("merged_path");

            // Each template path element is one candidate location for the directory described by
            // its parent element.
            foreach (XElement path in paths)
            {
                if (path.Attribute("path") == null)
                {
                    continue;
                }

                var osMinAttr = path.Attribute("os_min_ver");
                // When os_min_ver or os_max_ver is absent, the range defaults to 0..10, the same
                // values passed to OsVersionCalc as its second argument.
                long osMin = (osMinAttr != null) ? SystemData.OsVersionCalc(osMinAttr.Value, 0) : 0;
                var osMaxAttr = path.Attribute("os_max_ver");
                long osMax = (osMaxAttr != null) ? SystemData.OsVersionCalc(osMaxAttr.Value, 10) : 10;
                var systemTypeAttr = path.Attribute("SystemType");
                // A missing SystemType counts as x86. The value is lower-cased, so "X64" on a
                // 64-bit target compares equal to "x64".
                string systemType = (systemTypeAttr != null) ? systemTypeAttr.Value.ToLower() : "x86";

                // The bounds are inclusive: a path is kept when osMin <= OsVersion <= osMax.
                if (!(osMin <= SystemData.OsVersion && osMax >= SystemData.OsVersion))
                {
                    continue;
                }

                if (systemType != ((GeneralConfiguration.IsDiff64Bit) ? "x64" : "x86"))
                {
                    continue;
                }

                var setPathAttr = path.Attribute("SetPath");
                bool setPath = setPathAttr != null && setPathAttr.Value.Equals("1");
                var pathId = path.Attribute("path_id");
                var parent = path.Parent;

                // The parent template element must carry Directory_id, Directory_Parent and
                // DefaultDir; a path under a parent missing any of them is skipped.
                if (parent == null)
                {
                    continue;
                }

                var dirId = parent.Attribute("Directory_id");

                if (dirId == null)
                {
                    continue;
                }

                var dirParent = parent.Attribute("Directory_Parent");

                if (dirParent == null)
                {
                    continue;
                }

                var dirDefaultAttr = parent.Attribute("DefaultDir");

                if (dirDefaultAttr == null)
                {
                    continue;
                }

                // A cached path_id wins. Otherwise the path comes from an unused custom directory
                // in the machine configuration, and failing that from PathParser.
                string dirPath = string.Empty;
                if (pathId != null)
                {
                    dirPath = pathId.Value;
                }
                else
                {
                    if (TargetConfig.IsLoaded && TargetConfig.MachineConfig.CustomDirectories != null)
                    {
                        // re-assign MSI dir to one of the unused dir ids in MachineConfig                        
                        var unusedCustomDir = TargetConfig.MachineConfig.CustomDirectories.Find(customDir => customDir.DirId.ToLower() == dirId.Value.ToLower() && !customDir.AlreadyUsed);
                        // Looks for a merged_path entry whose msi_dir equals this directory id,
                        // compared case-insensitively.
                        var mergedPath = mergedPaths.FirstOrDefault(mp => mp.Attribute("msi_dir").Value.ToLower() == dirId.Value.ToLower());


                        // When both a free custom directory and a merged path exist, the merged
                        // path's parent is looked up among the custom directories, also by id.
                        if (unusedCustomDir != null && mergedPath != null)
                        {
                            var mergedPathParent = TargetConfig.MachineConfig.CustomDirectories.FirstOrDefault(d => d.DirId.ToLower() == mergedPath.Attribute("parent").Value.ToLower());

                            // If the free custom directory lies under that parent (a
                            // case-insensitive prefix test), the template path is used instead.
                            // For example, with parent C:\Apps and custom C:\Apps\Tool, the prefix
                            // matches and the custom directory is dropped.
                            if (mergedPathParent != null && unusedCustomDir.FullPath.ToLower().StartsWith(mergedPathParent.FullPath.ToLower()))
                            {
                                unusedCustomDir = null;
                                dirPath = PathParser(path.Attribute("path").Value);
                            }
                        }

                        // Marking it used makes a second template path with the same id take the
                        // next free custom directory or fall back to PathParser.
                        if (unusedCustomDir != null)
                        {
                            dirPath = unusedCustomDir.FullPath;
                            unusedCustomDir.AlreadyUsed = true;
                        }
                        else
                        {
                            dirPath = PathParser(path.Attribute("path").Value);
                        }
                    }
                    else
                    {
                        dirPath = PathParser(path.Attribute("path").Value);
                    }

                    // PathParser returns its input unchanged when a registry lookup fails, so
                    // equality means unresolved and the path is skipped. An unset environment
                    // variable instead yields an empty dirPath, which passes this check.
                    if (path.Attribute("path").Value.Equals(dirPath, StringComparison.InvariantCulture))
                    {
                        Logger.Log(LogLevel.Verbose, "Path parsing fail: dir = '{0}'; OS Min={1}; OS Max={2}; Sys={3}; path='{4}'",
                                        path.Parent.Attribute("Directory_id").Value, osMin, osMax, systemType, path.Attribute("path").Value);
                        continue;
                    }

                    // Caches the resolved path on the template element itself, so later use of
                    // this element here, in MsiTemplateDir and in SetPath reads path_id instead of
                    // resolving again.
                    path.Add(new XAttribute("path_id", dirPath));
                }

                string dirDefault = dirDefaultAttr.Value;
                // DefaultDir may be "target:short|long". Text after the first ":" is taken (the
                // whole string when there is no colon, since IndexOf gives -1), and with a "|" the
                // short part is upper-cased. For example, "x:short~1|Long Name" gives "SHORT~1".
                bool isShortNameOn = dirDefault.Contains("|");

                string shortDirName = dirDefault.Substring(dirDefault.IndexOf(":") + 1);
                if (isShortNameOn)
                {
                    shortDirName = shortDirName.Substring(0, shortDirName.IndexOf("|")).ToUpper();
                }

                var subdirAttr = parent.Attribute("subdir");
                // Only subdir="0" switches the subdirectory flag off; a missing attribute or any
                // other value leaves it on.
                bool add_subdir = subdirAttr == null || !subdirAttr.Value.Equals("0");

                var msiAssemblyOnAttr = parent.Attribute("MsiAssemblyOn");
                string msiAssemblyOn = (msiAssemblyOnAttr == null) ? string.Empty : parent.Attribute("MsiAssemblyOn").Value;

                var customDirAttr = parent.Attribute("CustomDir");
                bool isCustomDir = customDirAttr != null && customDirAttr.Value.Equals("1");
                var customActions = parent.Elements("custom_action");
                // Only the first custom_action child is used.
                bool customActionExists = (customActions.Count() > 0);
                var customAction = customActionExists ? customActions.FirstOrDefault() : null;

                // Template dir entries whose msi_dir equals this id under a case-sensitive
                // comparison; they supply component attributes when any exist.
                var msiDirs = dirs.Where(dir => 
                {
                    var attr = dir.Attribute("msi_dir");
                    return attr != null && attr.Value.Equals(dirId.Value, StringComparison.InvariantCulture); 
                });

                bool parsedBefore = msiDirs.Any();

                // Recomputed for each template path, so a dir matched by an earlier path already
                // has Directory_id and cannot be matched again.
                var customDirs = incl1Dirs.Where(dir => dir.Attribute("Directory_id") == null).ToList();

                if (customDirs.Any())
                {
                    foreach (var dir in customDirs)
                    {
                        // Builds the dir's full path from the root down by joining the path
                        // attribute of each dir ancestor, with trailing backslashes trimmed, then
                        // lower-cases it. For example, "C:\" and "Program Files" give "c:\program
                        // files"; a lone drive gives "c:", and the next step turns that into
                        // "c:\".
                        string fullDir = string.Join("\\", dir.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower();
                        if (!fullDir.Contains("\\"))
                        {
                            fullDir += "\\";
                        }
                        // The comparison uses lower-cased strings, so case differences between the
                        // resolved path and the captured tree do not prevent a match.
                        if (dirPath.ToLower().CompareTo(fullDir) == 0)
                        {
                            // FullPath stores the lower-cased joined path, which the subdirectory
                            // pass later extends with ZlpPathHelper.Combine.
                            dir.Add(new XAttribute("Directory_id", dirId.Value),
                                    new XAttribute("Directory_Parent", dirParent.Value),
                                    new XAttribute("DefaultDir", dirDefault),
                                    new XAttribute("FullPath", fullDir)
                            );
                            uniqueIDs.Add(dirId.Value.ToLowerInvariant());

                            if (isShortNameOn)
                            {
                                dir.Add(new XAttribute("ShortDirName", shortDirName));
                            }

                            // Copies component_attr and subdir from the first matching template
                            // dir, or empty strings when they are missing. Children inherit them
                            // later only when CompAttrSubdir is "1".
                            if (parsedBefore)
                            {
                                dir.Add(new XAttribute("CompAttr", msiDirs.FirstOrDefault().Attribute("component_attr") != null ? msiDirs.FirstOrDefault().Attribute("component_attr").Value : string.Empty),
                                        new XAttribute("CompAttrSubdir", msiDirs.FirstOrDefault().Attribute("subdir") != null ? msiDirs.FirstOrDefault().Attribute("subdir").Value : string.Empty));
                            }

                            // PerUser set here is inherited by subdirectories in the last pass and
                            // tested by prefix in the transform pass.
                            if (parent.Attribute("per_user") != null && parent.Attribute("per_user").Value == "1")
                            {
                                dir.Add(new XAttribute("PerUser", "1"));
                            }

                            // Missing custom_action attributes are written as empty strings, so
                            // all six CA_ attributes are present together.
                            if (customActionExists)
                            {
                                dir.Add(new XAttribute("CA_Action", customAction.Attribute("Action") != null ? customAction.Attribute("Action").Value : string.Empty),
                                        new XAttribute("CA_Type", customAction.Attribute("Type") != null ? customAction.Attribute("Type").Value : string.Empty),
                                        new XAttribute("CA_Source", customAction.Attribute("Source") != null ? customAction.Attribute("Source").Value : string.Empty),
                                        new XAttribute("CA_Target", customAction.Attribute("Target") != null ? customAction.Attribute("Target").Value : string.Empty),
                                        new XAttribute("CA_Condition", customAction.Attribute("Condition") != null ? customAction.Attribute("Condition").Value : string.Empty),
                                        new XAttribute("CA_Sequence", customAction.Attribute("Sequence") != null ? customAction.Attribute("Sequence").Value : string.Empty));
                            }
                            
                            // SubDir="0" is always written together with the four Set attributes,
                            // which the subdirectory pass reads from the parent without null
                            // checks. SetPath is this path when it has SetPath="1"; otherwise it
                            // is whatever SetPath finds among the parent's other path elements.
                            if (!add_subdir)
                            {
                                dir.Add(new XAttribute("SubDir", "0"),
                                        new XAttribute("SetPath", (setPath) ? dirPath : SetPath(parent)),
                                        new XAttribute("SetId", dirId.Value),
                                        new XAttribute("SetParent", dirParent.Value),
                                        new XAttribute("SetDefDir", dirDefault));
                            }

                            if (msiAssemblyOnAttr != null)
                            {
                                dir.Add(new XAttribute("MsiAssemblyOn", msiAssemblyOn));
                            }

                            if (isCustomDir)
                            {
                                // Template custom directories get 1; their subdirectories get 2 in
                                // the last pass.
                                dir.SetAttributeValue("CustomDir", 1);                            
                            }

                            // Marks the dir as matched from the template; MsiTemplateDir reads
                            // msi_dir="1" as a flag.
                            dir.Add(new XAttribute("msi_dir", 1));

                            // Only the first included dir with the same full path takes this
                            // template id.
                            break;
                        }
                    }
                }
            }
                
            Logger.Log(LogLevel.Verbose, "Standard MSI directories were parsed successfully - msi_template.xml");

            // For transform packages, included dirs still without an id are matched to Directory
            // records whose PersistAction is Create and which are not merge-module dirs, comparing
            // full paths without regard to case.
            if (DB.PackageType == PackageType.Mst)
            {
                var msiDirs = incl1Dirs.Where(dir => dir.Attribute("Directory_id") == null).ToList();            
                foreach (XElement dir in msiDirs)
                {
                    string fullDir = string.Join("\\", dir.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower();
                    if (!fullDir.Contains("\\"))
                    {
                        fullDir += "\\";
                    }
                    var item = DB.Directory.Values.FirstOrDefault(record => record.PersistAction == RecordAction.Create &&
                                                                          record.Path.Equals(fullDir, StringComparison.InvariantCultureIgnoreCase) &&
                                                                          record.IsMsmDir == false);                
                    if (item != null)
                    {
                        // The dir is per-user when any included dir marked PerUser has a full path
                        // that is a prefix of this one.
                        if (incl1Dirs.Any(x => x.Attribute("PerUser") != null && x.Attribute("PerUser").Value == "1" && fullDir.StartsWith(string.Join("\\", x.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower())))
                        {
                            dir.Add(new XAttribute("PerUser", "1"));
                        }

                        dir.Add(new XAttribute("Directory_id", item.DirectoryId.ToString()),
                                new XAttribute("Directory_Parent", item.Directory_Parent.ToString() ?? string.Empty),
                                new XAttribute("DefaultDir", item.DefaultDir.Dir),
                                new XAttribute("FullPath", fullDir)
                                );
                        uniqueIDs.Add(item.DirectoryId.ToString().ToLowerInvariant());
                    }
                }
            }

            Logger.Log(LogLevel.Verbose, "Creating directory entries for localdrives.");
            // Only top-level dirs under localdrives that are included and still unassigned become
            // drive roots. The id comes from the first character of path, so "d:\" gives DDRIVE
            // and the property D_DRIVE. FullPath and PropertyValue get a trailing backslash when
            // theirs has none, so "D:" becomes "D:\".
            foreach (var drive in localdrives.Elements("dir").Where(dir => dir.Attribute("Directory_id") == null && dir.Attribute("incl") != null && dir.Attribute("incl").Value.Equals("1")))
            {
                // creates unique ids for parent dirs
                string dirId = drive.Attribute("path").Value.Substring(0, 1).ToUpper() + "DRIVE";
                string propertyName = drive.Attribute("path").Value.Substring(0, 1).ToUpper() + "_DRIVE";
                drive.Add(new XAttribute("Directory_id", dirId),
                          new XAttribute("Directory_Parent", string.Empty),
                          new XAttribute("DefaultDir", dirId),
                          new XAttribute("FullPath", drive.Attribute("id").Value.Contains("\\") ? drive.Attribute("id").Value : drive.Attribute("id").Value + "\\"),
                          new XAttribute("PropertyName", propertyName),
                          new XAttribute("PropertyValue", drive.Attribute("path").Value.Contains("\\") ? drive.Attribute("path").Value : drive.Attribute("path").Value + "\\")
                );
                uniqueIDs.Add(dirId.ToLowerInvariant());
            }

            Logger.Log(LogLevel.Verbose, "Creating directory entries for non-MSI directories");
            // Baseline for the progress check in the last pass: the number of ids issued before
            // any generated subdirectory ids.
            int issuedIdCount = uniqueIDs.Count;
            

            // The filter runs lazily in document order, and a parent comes before its children. A
            // child given an id in this loop therefore qualifies as a parent when the enumeration
            // reaches it, so one pass walks nested levels. Dirs without an id, such as excluded
            // ones, never become parents, and their subtrees stay unassigned.
            foreach (XElement parent in localdrives.Descendants("dir").Where(dir => dir.Attribute("Directory_id") != null && dir.HasElements && dir.Elements("dir").Any(row => row.Attribute("Directory_id") == null)))
            {
                var compAttr = parent.Attribute("CompAttr");
                var compAttrSubdir = parent.Attribute("CompAttrSubdir");

                // Component attributes pass to children only when both are non-empty and
                // CompAttrSubdir is exactly "1".
                bool isCompAttributesPresent = (compAttr != null && compAttrSubdir != null) && !string.IsNullOrEmpty(compAttr.Value) && !string.IsNullOrEmpty(compAttrSubdir.Value) && compAttrSubdir.Value.Equals("1", StringComparison.Ordinal);

                var subdirs = parent.Elements("dir").Where(row => row.Attribute("Directory_id") == null && row.Attribute("incl") != null && row.Attribute("incl").Value.Equals("1", StringComparison.Ordinal));

                foreach (XElement subDir in subdirs)
                {
                    var subdirAttr = parent.Attribute("SubDir");
                    bool add_subdir = subdirAttr == null || !subdirAttr.Value.Equals("0");
                    var setPath = parent.Attribute("SetPath");
                    var msiAssemblyOnAttr = parent.Attribute("MsiAssemblyOn");
                    string msiAssemblyOn = (msiAssemblyOnAttr == null) ? string.Empty : parent.Attribute("MsiAssemblyOn").Value;
                    // Uses the child's id attribute rather than its path attribute, joined to the
                    // parent's FullPath with the long-path-capable combine.
                    string fullDir = ZlpPathHelper.Combine(parent.Attribute("FullPath").Value, subDir.Attribute("id").Value);
                    // Registers the generated name in uniqueIDs, so siblings with the same path
                    // get suffixed ids.
                    string dirId = UniqueName(subDir.Attribute("path").Value);                    
                    // ShortNamesHelper derives the DefaultDir value and the optional short name
                    // from the child's and the parent's path attributes.
                    DefaultDir defDir = ShortNamesHelper.GetComplexDirectoryName(subDir.Attribute("path").Value, parent.Attribute("path").Value);
                    bool isShortNameOn = defDir.Dir.IsShort;
                    string shortDirName = defDir.Dir.Short;
                    string dirDefault = defDir.ToString();
                    
                    subDir.Add(new XAttribute("Directory_id", dirId),
                               new XAttribute("Directory_Parent", parent.Attribute("Directory_id").Value),
                               new XAttribute("DefaultDir", dirDefault),
                               new XAttribute("FullPath", fullDir)
                    );

                    if (isShortNameOn)
                    {
                        subDir.Add(new XAttribute("ShortDirName", shortDirName));
                    }

                    if (isCompAttributesPresent)
                    {
                        subDir.Add(new XAttribute("CompAttr", compAttr.Value),
                                   new XAttribute("CompAttrSubdir", compAttrSubdir.Value));
                    }

                    if (parent.Attribute("PerUser") != null && parent.Attribute("PerUser").Value == "1")
                    {
                        subDir.Add(new XAttribute("PerUser", "1"));
                    }

                    // The Set attributes are copied down unchanged, so every descendant of a
                    // SubDir="0" dir points at the same SetPath and SetId.
                    if (!add_subdir)
                    {
                        subDir.Add(new XAttribute("SubDir", "0"),
                                   new XAttribute("SetPath", setPath.Value),
                                   new XAttribute("SetId", parent.Attribute("SetId").Value),
                                   new XAttribute("SetParent", parent.Attribute("SetParent").Value),
                                   new XAttribute("SetDefDir", parent.Attribute("SetDefDir").Value)
                        );
                    }
                    if (msiAssemblyOnAttr != null)
                    {
                        subDir.Add(new XAttribute("MsiAssemblyOn", msiAssemblyOn));
                    }

                    var customDirAttr = parent.Attribute("CustomDir");
                    if (customDirAttr != null)
                    {
                        // Both 1 and 2 map to 2, so the marker carries through every nested level
                        // below a custom directory.
                        if (customDirAttr.Value.Equals("1", StringComparison.Ordinal) || customDirAttr.Value.Equals("2", StringComparison.Ordinal))
                        {
                            subDir.SetAttributeValue("CustomDir", 2); 
                        }
                    }

                    // Re-scans the whole localdrives tree for each child. When unassigned dirs
                    // remain and no id was issued since the last check, they are logged and this
                    // parent's child loop ends; the outer loop goes on with the next parent.
                    var hasUnparsedDirs = localdrives.Descendants("dir").Any(dir => dir.Attribute("Directory_id") == null);                    

                    if (hasUnparsedDirs && uniqueIDs.Count == issuedIdCount)
                    {
                        Logger.Log(LogLevel.Verbose, "Stuck in parsing. Unparsed dirs = {0}", localdrives.Descendants("dir").Count(dir => dir.Attribute("Directory_id") == null));

                        foreach (var stuckDir in localdrives.Descendants("dir").Where(dir => dir.Attribute("Directory_id") == null))
                        {
                            Logger.Log(LogLevel.Verbose, "Stuck in parsing. Unparsed dir: {0}", stuckDir.Attribute("path").Value);
                        }

                        break;
                    }
                    else if(hasUnparsedDirs && uniqueIDs.Count != issuedIdCount)
                    {
                        // Moves the baseline forward so the next child is judged only on ids
                        // issued after this one.
                        issuedIdCount = uniqueIDs.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one DirectoryRecord from a directory element and stores it in DB.Directory under
        /// its Directory_id.
        /// </summary>
        public static void MsiTemplateDir(XElement msiDir)
        {
            Logger.Log(LogLevel.Verbose, "Parse directory by MsiTemplate. DirPath: {0}", msiDir.Attribute("path"));

            // Without Directory_id, Directory_Parent or DefaultDir the method returns and no
            // record is written.
            var dirIdAttr = msiDir.Attribute("Directory_id");
            if (dirIdAttr == null)
            {
                return;
            }

            var dirParentAttr = msiDir.Attribute("Directory_Parent");
            if (dirParentAttr == null)
            {
                return;
            }

            var dirDefaultAttr = msiDir.Attribute("DefaultDir");
            if (dirDefaultAttr == null)
            {
                return;
            }

            string dirDefault = dirDefaultAttr.Value;
            bool isShortNameOn = dirDefault.Contains("|");
            // Same DefaultDir parsing as in Parsing, except that the short name is empty when
            // there is no "|".
            string shortDirName = dirDefault.Substring(dirDefault.IndexOf(":") + 1);
            shortDirName = isShortNameOn ? shortDirName.Substring(0, shortDirName.IndexOf("|")).ToUpper() : string.Empty;

            bool perUser = (msiDir.Attribute("per_user") != null && msiDir.Attribute("per_user").Value == "1");

            var customActions = msiDir.Elements("custom_action");
            bool customActionExists = customActions.Count() > 0;
            var customAction = customActionExists ? customActions.FirstOrDefault() : null;
            // When there is no custom_action child, the record gets a default CustomActionStruct.
            CustomActionStruct dirCustomAction = new CustomActionStruct();
            if (customActionExists)
            {
                dirCustomAction.Action = customAction.Attribute("Action") != null ? customAction.Attribute("Action").Value : string.Empty;
                dirCustomAction.Condition = customAction.Attribute("Condition") != null ? customAction.Attribute("Condition").Value : string.Empty;
                dirCustomAction.Sequence = customAction.Attribute("Sequence") != null ? customAction.Attribute("Sequence").Value : string.Empty;
                dirCustomAction.Source = customAction.Attribute("Source") != null ? customAction.Attribute("Source").Value : string.Empty;
                dirCustomAction.Target = customAction.Attribute("Target") != null ? customAction.Attribute("Target").Value : string.Empty;
                dirCustomAction.Type = customAction.Attribute("Type") != null ? customAction.Attribute("Type").Value : string.Empty;
            }

            // True only for msi_dir exactly "1", the value Parsing writes on dirs matched from the
            // template.
            bool msiDirAttr = msiDir.Attribute("msi_dir") != null && msiDir.Attribute("msi_dir").Value.Equals("1", StringComparison.Ordinal);

            var dirs = SystemData.MsiTemplate.Descendants("dir").Where(dir =>
            {
                var attr = dir.Attribute("msi_dir");
                return attr != null && attr.Value.Equals(dirIdAttr.Value, StringComparison.InvariantCulture);
            });

            // Takes component_attr of the first template dir whose msi_dir equals this id, for
            // example "8" becomes 8, and "0" when none match. Convert.ToInt16 throws for a
            // non-numeric value or one outside -32768..32767.
            Int16 attribute = Convert.ToInt16((dirs.Count() > 0) 
                                               ? dirs.FirstOrDefault().Attribute("component_attr").Value
                                               : "0");

            string pathId = string.Empty;
            var pathes = msiDir.Elements("path");
            // The first path element that passes the OS and bitness filters decides pathId. If
            // none pass, pathId stays empty.
            foreach (XElement path in pathes)
            {
                var osMinAttr = path.Attribute("os_min_ver");
                long osMin = (osMinAttr != null) ? SystemData.OsVersionCalc(osMinAttr.Value, 0) : 0;
                var osMaxAttr = path.Attribute("os_max_ver");
                long osMax = (osMaxAttr != null) ? SystemData.OsVersionCalc(osMaxAttr.Value, 10) : 10;
                var systemTypeAttr = path.Attribute("SystemType");
                string systemType = (systemTypeAttr != null) ? systemTypeAttr.Value.ToLower() : "x86";

                if (!(osMin <= SystemData.OsVersion && osMax >= SystemData.OsVersion))
                {
                    continue;
                }

                if (systemType != ((GeneralConfiguration.IsDiff64Bit) ? "x64" : "x86"))
                {
                    continue;
                }
                
                var pathIdAttr = path.Attribute("path_id");
                // Reuses the path_id cached by Parsing when present; otherwise resolves the path
                // now without caching it.
                pathId = (pathIdAttr != null) ? pathIdAttr.Value : PathParser(path.Attribute("path").Value);

                break;
            }

            // An empty Directory_Parent, as written for drive roots, becomes Identifier.NULL.
            var parent = (string.IsNullOrEmpty(dirParentAttr.Value)) 
                        ? Identifier.NULL 
                        : new Identifier(dirParentAttr.Value, false);

            var key = new Identifier(dirIdAttr.Value, false);
            var record = new DirectoryRecord(key,
                                             parent,
                                             new DefaultDir(dirDefaultAttr.Value, true),
                                             pathId,
                                             perUser,
                                             dirIdAttr.Value,
                                             dirCustomAction,
                                             attribute,
                                             msiDirAttr
            );

            // The indexer replaces any record already stored under the same key.
            DB.Directory[key] = record;
            BusinessLayer.Tables.Core.Directory.ParseStrategies.DirectoryBase.IsUserPart(dirIdAttr.Value, perUser);
            Logger.Log(LogLevel.Verbose, "MsiTemplate directory parsed. Asigned key: {0}, parent: {1}", key, parent);
        }

        /// <summary>
        /// Derives a Directory id from a directory name that is unique among template msi_dir ids,
        /// template property names and ids already issued, and at most 72 characters long. On each
        /// collision a counter is appended to the base. For example, "Data" taken gives "Data1",
        /// then "Data2".
        /// </summary>
        public static string UniqueName(string dirName)
        {
            var dirId = new Identifier(dirName, "dir", false);
            string uniqueName = dirId.ToString();
            string baseName = uniqueName;
            int uniqueId = 0;
            bool isUnique = false;
            // With 71 characters kept, a one-digit suffix gives 72. For example, an 80-character
            // base and counter 0 give base[0..71] + "0", which is 72 characters.
            int firstBite = 71;

            do
            {
                // firstBite drops on each pass where the counter exceeds 9, and by one more where
                // it exceeds 99, so a two- or three-digit suffix still fits. The drops add up
                // across passes.
                if (uniqueName.Length > 72)
                {
                    if (uniqueId > 9)
                    {
                        firstBite--;
                        if (uniqueId > 99)
                        {
                            firstBite--;
                        }
                    }
                    uniqueName = baseName.Substring(0, firstBite) + uniqueId;                    
                }

                // A name reported by MSITemplate.ContainsSpec moves the counter on before the
                // template and issued-id checks.
                if (GeneralConfiguration.MSITemplate.ContainsSpec(uniqueName, false))
                {
                    Logger.Log(LogLevel.Verbose, "{0}: '{1}'", Messages.GetText("DIR_FOUND"), uniqueName);
                    uniqueId++;
                    // DirID must not exceed 72 characters
                    if (baseName.Length > 71)
                    {
                        if (uniqueId > 9)
                        {
                            firstBite--;
                            if (uniqueId > 99)
                            {
                                firstBite--;
                            }
                        }
                        uniqueName = baseName.Substring(0, firstBite) + uniqueId;
                    }
                    else
                    {
                        uniqueName = baseName + uniqueId;
                    }
                }

                // The comparisons below ignore case, but uniqueIDs holds lower-cased strings, so
                // the key must be lower-cased too.
                string dirCheck = uniqueName.ToLowerInvariant();

                bool isUniqueNameAndDirIdMsiTemplate = SystemData.MsiTemplate.Descendants("msi_dir").Any(row =>
                {
                    var attr = row.Attribute("Directory_id");
                    return attr != null && attr.Value.Equals(dirCheck, StringComparison.OrdinalIgnoreCase);
                });

                bool isUniqueNameAndPropertyMsiTemplate = SystemData.MsiTemplate.Descendants("property").Any(row =>
                {
                    var attr = row.Attribute("name");
                    return attr != null && attr.Value.Equals(dirCheck, StringComparison.OrdinalIgnoreCase);
                });

                if (isUniqueNameAndDirIdMsiTemplate || isUniqueNameAndPropertyMsiTemplate || uniqueIDs.Contains(dirCheck))
                {
                    uniqueId++;
                    // The suffix goes on the full base. If that exceeds 72 characters, the length
                    // check at the top of the next pass truncates it.
                    uniqueName = baseName + uniqueId;
                }
                else
                {
                    isUnique = true;
                }
            } while (!isUnique);

            // Registering the result makes later calls in the same Parsing run avoid it.
            uniqueIDs.Add(uniqueName.ToLowerInvariant());

            return uniqueName;
        }

        /// <summary>
        /// Resolves a template path in two steps: environment-variable substitution, then a
        /// registry lookup for paths starting with "HK". It returns the input unchanged when
        /// nothing resolves through the registry.
        /// </summary>
        public static string PathParser(string path)
        {
            Logger.Log(LogLevel.Verbose, "Inside PathParse procedure(begin): path = '{0}'; ", path);

            string dirPath = path;
            //[1]. Substitute all environment variables in path (ie. dirPath = %SystemDrive%\Program Files\Common)
            Regex varRegex = new Regex(@"%([\(\)\w]+)%");
            
            var result = varRegex.Match(path);
            if (result.Success && result.Value != null)
            {
                string variableValue = Environment.GetEnvironmentVariable(result.Groups[1].Value);
                if (!string.IsNullOrEmpty(variableValue))
                {
                    // A bare drive such as "C:" gets a backslash so that GetFullPath yields the
                    // root rather than a current directory. The trailing backslash is trimmed
                    // again, so "%SystemDrive%\Program Files" becomes "C:\Program Files".
                    if (variableValue.EndsWith(":"))
                    {
                        variableValue += "\\";
                    }
                    dirPath = path.Replace(result.Value, ZlpPathHelper.GetFullPath(variableValue).TrimEnd('\\'));
                }
                else
                {
                    // An unset or empty variable makes the result empty, unless the registry
                    // branch below resolves the path.
                    dirPath = string.Empty;
                }
            }
            // Uses the original path, not dirPath, and expects "HIVE\sub\key\ValueName". For
            // example, "HKLM\SOFTWARE\X\InstallDir" gives hive HKLM, subKey "SOFTWARE\X" and value
            // name "InstallDir". A path with a single backslash makes Substring throw, and the
            // catch returns dirPath.
            if (path.StartsWith("HK"))
            {
                try
                {
                    string hive = path.Substring(0, path.IndexOf("\\", StringComparison.Ordinal)).ToUpper();
                    string subKey = path.Substring(path.IndexOf("\\", StringComparison.Ordinal) + 1);
                    subKey = subKey.Substring(0, subKey.LastIndexOf("\\", StringComparison.Ordinal));
                    string valueName = path.Substring(path.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                    RegistryKey baseKey;

                    // Short forms are accepted for three hives; HKEY_USERS is matched only by its
                    // full name. Any other hive leaves the path unresolved.
                    switch (hive)
                    {
                        case "HKEY_LOCAL_MACHINE":
                        case "HKLM":
                            baseKey = Microsoft.Win32.Registry.LocalMachine;
                            break;

                        case "HKEY_CURRENT_USER":
                        case "HKCU":
                            baseKey = Microsoft.Win32.Registry.CurrentUser;
                            break;

                        case "HKEY_CLASSES_ROOT":
                        case "HKCR":
                            baseKey = Microsoft.Win32.Registry.ClassesRoot;
                            break;

                        case "HKEY_USERS":
                            baseKey = Microsoft.Win32.Registry.Users;
                            break;

                        default:
                            baseKey = null;
                            break;
                    }

                    if (baseKey == null)
                    {
                        return dirPath;
                    }

                    RegistryKey key = baseKey.OpenSubKey(subKey);

                    // A missing key or value name returns dirPath as it stood after substitution.
                    if ((key == null) || !key.GetValueNames().Contains(valueName))
                    {
                        return dirPath;
                    }

                    // A value that is not a string makes the cast throw before dirPath is
                    // assigned, so the catch returns the earlier dirPath.
                    dirPath = (string)key.GetValue(valueName);
                    // Only the first variable in the registry value is expanded, and an unset one
                    // is replaced with an empty string.
                    result = varRegex.Match(dirPath);
                    if (result.Success && result.Value != null)
                    {
                        dirPath = dirPath.Replace(result.Value, Environment.GetEnvironmentVariable(result.Groups[1].Value) ?? string.Empty);
                    }
                    Logger.Log(LogLevel.Verbose, "Inside PathParse procedure(end): pathId = '{0}'; ", dirPath);
                }
                catch (Exception)
                {
                    // Any failure in the registry branch returns dirPath as it was before the
                    // failing step.
                    return dirPath;
                }
            }

            return dirPath;
        }

        /// <summary>
        /// Finds the path an element marks with SetPath="1" for the current OS version and bitness.
        /// Unlike MsiTemplateDir it does not stop at the first match, so the last qualifying path
        /// wins. The result is empty when none qualify.
        /// </summary>
        public static string SetPath(System.Xml.Linq.XContainer msiDir)
        {
            Logger.Log(LogLevel.Verbose, "Inside SetPath procedure(begin)");
            string pathId = string.Empty;
            var paths = msiDir.Elements("path").Where(path =>
            {
                var attr = path.Attribute("SetPath");
                return attr != null && attr.Value == "1";
            });            
            
            foreach (XElement path in paths)
            {
                var osMinAttr = path.Attribute("os_min_ver");
                long osMin = (osMinAttr != null) ? SystemData.OsVersionCalc(osMinAttr.Value, 0) : 0;
                var osMaxAttr = path.Attribute("os_max_ver");
                long osMax = (osMaxAttr != null) ? SystemData.OsVersionCalc(osMaxAttr.Value, 10) : 10;
                var systemTypeAttr = path.Attribute("SystemType");
                string systemType = (systemTypeAttr != null) ? systemTypeAttr.Value.ToLower() : "x86";

                if (!(osMin <= SystemData.OsVersion && osMax >= SystemData.OsVersion))
                {
                    continue;
                }

                if (systemType != ((GeneralConfiguration.IsDiff64Bit) ? "x64" : "x86"))
                {
                    continue;
                }

                var pathIdAttr = path.Attribute("path_id");
                // A path_id cached by Parsing is used as is; otherwise the path is resolved here
                // without being cached.
                if (pathIdAttr != null)
                {
                    pathId = pathIdAttr.Value;
                }
                else
                {
                    pathId =  PathParser(path.Attribute("path").Value);
                    // An unresolved path is only logged, and the raw path text is still returned
                    // as pathId.
                    if (path.Attribute("path").Value.Equals(pathId, StringComparison.InvariantCulture))
                    {
                        Logger.Log(LogLevel.Verbose, "Path parsing fail: dir = '{0}'; OS Min={1}; OS Max={2}; Sys={3}; path='{4}'",
                                    path.Parent.Attribute("Directory_id").Value, osMin, osMax, systemType, path.Attribute("path").Value);
                    }
                }
            }

            Logger.Log(LogLevel.Verbose, "Inside SetPath procedure(end) PathId = {0}", pathId);
            return pathId;
        }
    }
    
}
