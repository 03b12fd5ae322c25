/*
 * Holds the architecture, manifest file name and package file path that describe one package.
 */
using BusinessLayer.Common.AppX;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;

namespace BusinessLayer.Common.AppX
{
    public class PackageArchitectureInfo
    {
        public AppxArchitectureEnum Architecture { get; set; }
        public string ManifestFileName { get; set; }
        public string PackageFilePath { get; set; }

        #region ToString() Method

        public override string ToString()
        {
            // Only the package path and the architecture appear in the text; the manifest file
            // name is left out.
            return $"{nameof(PackageFilePath)}: {PackageFilePath}, {nameof(Architecture)}: {Architecture}";
        }

        #endregion
    }
}
