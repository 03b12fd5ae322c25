/*
 * Overrides OnParse to build the directory tree from XML. Default directories are added first.
 * Each Directory element then becomes a DirInfo holding its File children and is passed to
 * AddRoot. Every top-level folder is traversed next, and AuxDebug runs last.
 */
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
    internal class AppDeployDirectoryParseStrategy : DirectoryBase
    {
        #region Protected Methods

        protected override void OnParse(XDocument document)
        {
            AddDefaultDirectories();

            if (document.Root != null)
            {
                foreach (DirInfo dir in document.Root.Descendants("Directory").Select((dir) =>
                {
                    return new
                    {
                        dir = dir,
                        dirPath = dir.Attribute("Name").Value
                    };
                }).Select(a =>
                {
                    return new DirInfo
                    {
                        Path = a.dirPath,
                        Files = a.dir.Elements("File").Select(file =>
                        {
                            // A cp value beginning with .\ is rebased by replacing the leading
                            // dot. The replacement is the folder of DiffFileLocation when that is
                            // set, otherwise the Packages folder under the application base. For
                            // example, .\a\b.msm becomes <base>\Packages\a\b.msm. A File without
                            // Name or cp throws NullReferenceException.
                            return new FileInfo { Name = file.Attribute("Name").Value, ParsFail = false, Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0,  !string.IsNullOrEmpty(Configurations.GeneralConfiguration.DiffFileLocation) ? ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(Configurations.GeneralConfiguration.DiffFileLocation): ZetaLongPaths.ZlpPathHelper.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value };
                        })
                    };
                }))
                {
                    AddRoot(dir);
                }

                // Traversal starts only after every Directory element has been added through
                // AddRoot.
                foreach (var item in Root.Folders.Values)
                {
                    TraverseRootDirectories(item);
                }

                AuxDebug();
            }
        }

        #endregion
    }
}
