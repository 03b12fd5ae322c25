/*
 * Reads a package-generator XML document and turns the directories and files it marks into
 * directory, empty-directory and file-removal entries on the RemoveFileBase tables. A dir or file
 * counts when its "incl" attribute is "1"; "si" = "1" picks the entries handled in the first pass.
 * If SubDir is present it must also be "1" for a directory to count. For non-MST packages,
 * matching directories under "localdrives" are saved with their files, and those with no included
 * files are also recorded as empty. For MST packages, the files in those directories are passed to
 * removal handling instead. A second pass, run for every package type, handles directories whose
 * si is not "1" but which still hold included files with si = "1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;

using VALVINEX.Common.MsiDllWrapper;

using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies
{
    /// <summary>
    /// Parse strategy that reads the generator XML document instead of an existing MSI table.
    /// </summary>
    class MsiGeneratorRemoveFileParseStrategy : RemoveFileBase, IRemoveFileParseStrategy
    {
        public void Parse(XDocument document)
        {
            // An empty document has no root element, so there is nothing to parse.
            if (document.Root == null) return;

            //#1 
            //Save removed files in persed directories in table to overwrite it late
            if (DB.PackageType != PackageType.Mst)
            {
                // Selects only dir elements under root/localdrives with si = "1", incl = "1" and
                // SubDir missing or "1". FullPath, Directory_id, Directory_Parent and DefaultDir
                // are read straight through .Value, so they must be present. PerUser is true
                // unless it is missing or "0", and every other optional attribute falls back to
                // "".
                IEnumerable<DirInfo> parsedDirs = document.Root.Element("localdrives").Descendants("dir")
                    .Select(dir => new { Dir = dir, SiAttr = dir.Attribute("si") })
                    .Select(a => new { a, InclAttr = a.Dir.Attribute("incl") })
                    .Select(a => new { a, SubDir = a.a.Dir.Attribute("SubDir") })
                    .Where(a => a.a.a.SiAttr != null && a.a.a.SiAttr.Value == "1" && a.a.InclAttr != null && a.a.InclAttr.Value == "1" && (a.SubDir == null || a.SubDir.Value == "1"))
                    .Select(a => new DirInfo
                                    {
                                        Path = a.a.a.Dir.Attribute("FullPath").Value,
                                        DirectoryId = a.a.a.Dir.Attribute("Directory_id").Value,
                                        DirectoryParent = a.a.a.Dir.Attribute("Directory_Parent").Value,
                                        DefDir = a.a.a.Dir.Attribute("DefaultDir").Value,
                                        PerUser = !(a.a.a.Dir.Attribute("PerUser") == null || a.a.a.Dir.Attribute("PerUser").Value == "0"),
                                        ShortDirName = a.a.a.Dir.Attribute("ShortDirName") == null ? "" : a.a.a.Dir.Attribute("ShortDirName").Value,
                                        PropertyName = a.a.a.Dir.Attribute("PropertyName") == null ? "" : a.a.a.Dir.Attribute("PropertyName").Value,
                                        PropertyValue = a.a.a.Dir.Attribute("PropertyValue") == null ? "" : a.a.a.Dir.Attribute("PropertyValue").Value,
                                        DirCustomAction = new CustomActionStruct
                                        {
                                            Action = a.a.a.Dir.Attribute("CA_Action") == null ? "" : a.a.a.Dir.Attribute("CA_Action").Value,
                                            Type = a.a.a.Dir.Attribute("CA_Type") == null ? "" : a.a.a.Dir.Attribute("CA_Type").Value,
                                            Source = a.a.a.Dir.Attribute("CA_Source") == null ? "" : a.a.a.Dir.Attribute("CA_Source").Value,
                                            Target = a.a.a.Dir.Attribute("CA_Target") == null ? "" : a.a.a.Dir.Attribute("CA_Target").Value,
                                            Condition = a.a.a.Dir.Attribute("CA_Condition") == null ? "" : a.a.a.Dir.Attribute("CA_Condition").Value,
                                            Sequence = a.a.a.Dir.Attribute("CA_Sequence") == null ? "" : a.a.a.Dir.Attribute("CA_Sequence").Value
                                        },
                                        Files = a.a.a.Dir
                                                        .Elements("file")
                                                        .Where(row =>
                                                                   {
                                                                       // Only file children with incl = "1" become FileInfo
                                                                       // entries; a file without an incl attribute is
                                                                       // skipped.
                                                                       XAttribute fileInclAttr = row.Attribute("incl");
                                                                       return fileInclAttr != null && fileInclAttr.Value == "1";
                                                                   })
                                                        .Select(file => new FileInfo { Name = file.Attribute("name").Value, ParsFail = false, Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0
                                                        ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value })
                                    }
                    );
                // The query is lazy and only runs when AddPersedDirs enumerates it. A cp value
                // that starts with ".\" keeps everything after the dot and gains a base folder in
                // front: for ".\a\b.txt" with base "C:\Pkg", Remove(0, 1) gives "\a\b.txt", and
                // Insert then gives "C:\Pkg\a\b.txt". The base is the folder of
                // GeneralConfiguration.DiffFileLocation when that value is set, and otherwise the
                // Packages folder under the application base directory.
                AddPersedDirs(parsedDirs);

                //Find specified empty directories
                foreach (XElement dir in document.Root.Descendants("dir")
                    .Where(element =>
                               {
                                   //Find persed directory by si, incl = 1

                                   //#1.1 where si = 1
                                   XAttribute siAttr = element.Attribute("si");

                                   //#2
                                   XAttribute inclAttr = element.Attribute("incl");

                                   //...and SubDir = 1 (can be non-exist)
                                   XAttribute subDirAttr = element.Attribute("SubDir");

                                   // Unlike the query above, this search covers every dir under
                                   // the root, not only those under localdrives.
                                   IEnumerable<XElement> files = element.Elements("file")
                                       .Where(el => { XAttribute attr = el.Attribute("incl"); return attr != null && attr.Value.CompareTo("1") == 0; });

                                   if (inclAttr != null && inclAttr.Value.CompareTo("1") == 0 && siAttr != null && siAttr.Value.CompareTo("1") == 0)
                                   {
                                       // A dir with no child elements also has no included files,
                                       // so the condition comes down to "no file child with incl =
                                       // 1". A dir that holds only subdirectories therefore counts
                                       // as empty too.
                                       if (subDirAttr == null || subDirAttr.Value == "1")
                                           return !element.HasElements || element.HasElements && !files.Any();
                                   }

                                   return false;
                               })
                )
                {
                    // Each directory that matches is recorded as an empty directory.
                    AddEmptyDir(dir);
                }
            }
            else
            {
                //Clear new dirs in case of MST package

                //#1
                foreach (XElement dir in document.Root.Element("localdrives").Descendants("dir")
                    .Select(dir => new { Dir = dir, SiAttr = dir.Attribute("si") })
                    .Select(a => new { a, InclAttr = a.Dir.Attribute("incl") })
                    .Select(a => new { a, SubDir = a.a.Dir.Attribute("SubDir") })
                    .Where(a => a.a.a.SiAttr != null && a.a.a.SiAttr.Value == "1" && a.a.InclAttr != null && a.a.InclAttr.Value == "1" && (a.SubDir == null || a.SubDir.Value == "1"))
                    .Select(a => a.a.a.Dir)
                    )
                {
                    // For MST packages the same localdrives directories are not stored through
                    // AddPersedDirs. Their included si = "1" files go straight to
                    // CheckRemovedFilesInDirectory.
                    CheckRemovedFilesInDirectory(dir);
                }
            }

            //#2
            //Get all directory that is not new and incl and have incl files with si == 1
            //and remove files
            foreach (XElement dir in document.Root.Descendants("dir")
                    .Where(element =>
                               {
                                   //Find persed directory by si != 1, incl = 1

                                   //#2.1 where si is not 1
                                   XAttribute siAttr = element.Attribute("si");

                                   //#2.2
                                   XAttribute inclAttr = element.Attribute("incl");

                                   //...and SubDir = 1 (can be non-exist)
                                   XAttribute subDirAttr = element.Attribute("SubDir");

                                   // A file counts here only when both its incl and si attributes
                                   // are "1". A file with either attribute missing is ignored.
                                   IEnumerable<XElement> files = element.Elements("file")
                                       .Where(el =>
                                                  {
                                                      XAttribute fileInclAttr = el.Attribute("incl");
                                                      XAttribute siFileAttr = el.Attribute("si");
                                                      return (fileInclAttr != null && fileInclAttr.Value.CompareTo("1") == 0) && (siFileAttr != null && siFileAttr.Value.CompareTo("1") == 0);
                                                  }
                                       );

                                   // The directory's si attribute must be present and not "1"; a
                                   // dir with no si attribute is skipped. Its incl must be "1".
                                   if (inclAttr != null && inclAttr.Value.CompareTo("1") == 0 && siAttr != null && siAttr.Value.CompareTo("1") != 0)
                                   {
                                       if (subDirAttr == null || subDirAttr.Value == "1")
                                           return element.HasElements && files.Any();
                                   }

                                   return false;
                               })
                )
            {
                // Runs for both package types, after the branch above has finished.
                CheckRemovedFilesInDirectory(dir);
            }
        }

        /// <summary>
        /// Sends each file child with incl and si both "1" to DeleteFile, and for non-MST packages
        /// adds it through AddFile when DeleteFile returns false.
        /// </summary>
        private void CheckRemovedFilesInDirectory(XElement dir)
        {
            foreach (XElement file in dir
                .Elements("file")
                .Select(file => new { file, SiAttr = file.Attribute("si") })
                .Select(a => new { a, ActionIncl = a.file.Attribute("incl") })
                .Where(a => a.a.SiAttr != null && a.ActionIncl != null)
                .Where(a => a.ActionIncl.Value == "1" && a.a.SiAttr.Value == "1")
                .Where(a => !(DeleteFile(dir, a.a.file) || DB.PackageType == PackageType.Mst))
                .Select(a => a.a.file))
                AddFile(dir, file);
        }
    }
}
