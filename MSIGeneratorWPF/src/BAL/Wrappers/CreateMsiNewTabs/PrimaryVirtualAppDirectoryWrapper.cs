using System.Collections.Generic;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The primary virtual application directory choice (App-V, AppX root folder): the project's folders (DiffFile.FillPrimaryVirtualAppDirs)
    /// and the chosen one (the App-V configuration's PrimaryVirtualAppDir).
    /// </summary>
    public class PrimaryVirtualAppDirectoryWrapper : BasicWrapper
    {
        private readonly CreatePackageContext context;

        public PrimaryVirtualAppDirectoryWrapper(CreatePackageContext context)
        {
            this.context = context;
        }

        public List<string> DirectoryList { get; private set; } = new List<string>();

        public string SelectedDirectory
        {
            get { return context.DiffModel.AppVGenerator.PrimaryVirtualAppDir; }
            set
            {
                context.DiffModel.AppVGenerator.PrimaryVirtualAppDir = value;
                OnPropertyChanged(nameof(SelectedDirectory));
            }
        }

        public void RefreshDirectoryList()
        {
            var list = new List<string>();
            context.DiffModel.FillPrimaryVirtualAppDirs(ref list, SelectedDirectory);
            DirectoryList = list;
            OnPropertyChanged(nameof(DirectoryList));
        }
    }
}
