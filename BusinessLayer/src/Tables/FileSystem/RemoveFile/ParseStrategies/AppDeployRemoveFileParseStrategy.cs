/*
 * Reads each Directory under any DeletedItems element, together with its File children, into
 * DirInfo objects and passes them to AddDirs. Each file's cp path is rebased when it starts with
 * ".\" and is otherwise kept as it is. The strategy is marked Obsolete.
 */
namespace BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    using BusinessLayer.Configurations;
    using BusinessLayer.Tables.Core.Directory;

    using MSILayer.ColumnDataTypes;

    using ZetaLongPaths;
    using ZetaLongPaths.Native;

    /// <summary>
    /// App-Deploy remove file parse strategy class
    /// </summary>
    [Obsolete("This strategy is not used anymore.")]
    internal class AppDeployRemoveFileParseStrategy : RemoveFileBase, IRemoveFileParseStrategy
    {
        /// <summary>
        /// Parse the XDocument object
        /// </summary>
        /// <param name="document"></param>
        public void Parse(XDocument document)
        {
            if (document.Root != null)
            {

                // DeletedItems is searched anywhere in the tree. When cp starts with ".\", the
                // leading "." is removed and the rest is placed after the diff file's directory.
                // When no diff location is set, the base folder is "<application base>\Packages"
                // instead. For example, ".\f\a.dll" becomes that directory followed by "\f\a.dll".
                var dirs = document.Root.Descendants("DeletedItems")
                    .Descendants("Directory")
                    .Select(
                        dir =>
                        new DirInfo
                        {
                            Path = dir.Attribute("Name").Value,
                            Files = dir.Elements("File")
                            .Select(
                            file =>
                            new Core.Directory.FileInfo
                            {
                                Name = file.Attribute("Name").Value,
                                ParsFail = false,
                                Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value 
                            })
                        });

                // AddDirs receives a deferred query, so the attributes are read, and can throw for
                // a missing one, only when it is enumerated.
                AddDirs(dirs);
            }
        }
    }
}
