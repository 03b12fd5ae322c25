using System.Collections.Generic;

namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// A captured folder (or, in Files, a captured file) by its full path, with what it holds.
    /// </summary>
    public class ProjectDataFilesystem
    {
        public string Path { get; set; }

        public List<ProjectDataFilesystem> Files { get; set; } = new List<ProjectDataFilesystem>();

        public List<ProjectDataFilesystem> Folders { get; set; } = new List<ProjectDataFilesystem>();
    }
}
