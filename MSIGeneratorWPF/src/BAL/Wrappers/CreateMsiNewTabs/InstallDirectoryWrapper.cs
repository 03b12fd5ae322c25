/*
 * Exposes the project's install directory for binding; the setter writes straight into the current
 * DiffModel. RefreshInstallDirList rebuilds the candidate folders from the project and picks a
 * default only when none is chosen yet.
 */
using System.Collections.Generic;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The install directory choice: the project's candidate folders (DiffFile.FillInstallDirs) and the chosen one (DiffFile.InstallDir).
    /// </summary>
    public class InstallDirectoryWrapper : BasicWrapper
    {
        private readonly CreatePackageContext context;

        public InstallDirectoryWrapper(CreatePackageContext context)
        {
            this.context = context;
        }

        public List<string> InstallDirList { get; private set; } = new List<string>();

        public string InstallDir
        {
            get { return context.DiffModel.InstallDir; }
            set
            {
                context.DiffModel.InstallDir = value;
                OnPropertyChanged(nameof(InstallDir));
            }
        }

        public void RefreshInstallDirList()
        {
            var list = new List<string>();
            // The returned index is used as the position of the default entry in the filled list.
            int index = context.DiffModel.FillInstallDirs(ref list, context.DiffModel.InstallDir);
            // Assigning a new list object, then notifying, makes bindings read the fresh list.
            InstallDirList = list;
            OnPropertyChanged(nameof(InstallDirList));
            // A default is applied only when the choice is empty and the index is in range. For
            // example, an index of -1, or 3 with two entries, leaves InstallDir empty.
            if (string.IsNullOrEmpty(InstallDir) && index >= 0 && index < list.Count)
            {
                InstallDir = list[index];
            }
        }
    }
}
