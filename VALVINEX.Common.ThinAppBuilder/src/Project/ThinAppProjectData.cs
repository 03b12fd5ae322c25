using System.Collections.Generic;

namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// What one ThinApp build takes: the package settings, the captured files and registry, and
    /// the entry points.
    /// </summary>
    public class ThinAppProjectData
    {
        public ThinAppParams ThinAppParams { get; set; } = new ThinAppParams();

        /// <summary>
        /// Null when no MSI is to be generated; Package.ini then gets no MSI keys.
        /// </summary>
        public BuildMsiParams MsiBuildOptions { get; set; }

        public ProjectDataFilesystem Filesystem { get; set; } = new ProjectDataFilesystem();

        /// <summary>
        /// Its SubKeys are the top-level keys (HKEY_LOCAL_MACHINE, ...), one text file each.
        /// </summary>
        public ProjectDataRegistry Registry { get; set; } = new ProjectDataRegistry();

        public List<EntryPointItem> EntryPointListItems { get; set; } = new List<EntryPointItem>();

        public string DatFileName { get; set; }

        public bool IsUseDatFile { get; set; }
    }
}
