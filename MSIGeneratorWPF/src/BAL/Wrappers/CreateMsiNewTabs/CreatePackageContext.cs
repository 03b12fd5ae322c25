/*
 * Holds the state of one package build and loads the project model on demand from the path held in
 * GeneralConfiguration. The wrappers built in the constructor keep a reference to this context and
 * read DiffModel through it on every access, so they always see the project currently loaded.
 * DiffModel reloads only when the configured path differs from the cached one, or when an App-V
 * package path is set. In that case it converts the package to an .mgp file beside it and clears
 * that path, so the conversion runs once. Each loaded model is also stored back into
 * GeneralConfiguration.DiffFileModel.
 */
using System.Collections.Generic;
using AppV5Builder;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.ThinApp;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.Collections;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The package being made: the project (diff file) opened in GeneralConfiguration, the MSIs
    /// the capture found, the output names and the build state.
    /// </summary>
    public class CreatePackageContext
    {
        private DiffFile diffModel;
        private string diffModelPath;

        public CreatePackageContext()
        {
            FoundFiles = new SynchronizedObservableCollection<MonitoringFile>();
            DetectedMsi = new DispatchedObservableCollection<MonitoringFile>();
            InstallDirectoryViewModel = new InstallDirectoryWrapper(this);
            // Both this wrapper and the AppX root folder wrapper read and write the same
            // AppVGenerator.PrimaryVirtualAppDir of the project.
            PrimaryVirtualAppDirectoryViewModel = new PrimaryVirtualAppDirectoryWrapper(this);
            AppxRootFolderViewModel = new PrimaryVirtualAppDirectoryWrapper(this);
        }

        /// <summary>
        /// The project of GeneralConfiguration.DiffFileLocation, read again when another project is
        /// opened; an .appv package (AppvFileLocation) is first turned into a project beside it.
        /// </summary>
        public DiffFile DiffModel
        {
            get
            {
                // The App-V check comes first, so a pending package wins over any cached project.
                // For example, C:\pkg\app.appv becomes C:\pkg\app.mgp.
                if (!string.IsNullOrEmpty(GeneralConfiguration.AppvFileLocation))
                {
                    string mgpPath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.AppvFileLocation, "mgp");
                    diffModel = new AppVToDiffFileConverter().Convert(GeneralConfiguration.AppvFileLocation, mgpPath);
                    diffModelPath = mgpPath;
                    // Clearing the App-V path and pointing DiffFileLocation at the new .mgp makes
                    // later reads use the cache, because diffModelPath now equals the configured
                    // path.
                    GeneralConfiguration.AppvFileLocation = null;
                    GeneralConfiguration.DiffFileLocation = mgpPath;
                    GeneralConfiguration.DiffFileModel = diffModel;
                }
                else if (diffModel == null || diffModelPath != GeneralConfiguration.DiffFileLocation)
                {
                    diffModelPath = GeneralConfiguration.DiffFileLocation;
                    // A path to a missing file yields an empty DiffFile rather than an error.
                    // Nothing is written to disk here.
                    diffModel = ZlpIOHelper.FileExists(diffModelPath) ? new TSerializer<DiffFile>().Load(diffModelPath) : new DiffFile();
                    GeneralConfiguration.DiffFileModel = diffModel;
                }
                return diffModel;
            }
        }

        public List<EntryPointModel> EntryPointList
        {
            // Each read goes through DiffModel, so it can trigger a reload or a conversion first.
            get { return DiffModel.ThinAppParams.EntryPointList; }
        }

        public SynchronizedObservableCollection<MonitoringFile> FoundFiles { get; set; }

        public DispatchedObservableCollection<MonitoringFile> DetectedMsi { get; set; }

        public InstallDirectoryWrapper InstallDirectoryViewModel { get; private set; }

        public PrimaryVirtualAppDirectoryWrapper PrimaryVirtualAppDirectoryViewModel { get; private set; }

        public PrimaryVirtualAppDirectoryWrapper AppxRootFolderViewModel { get; private set; }

        public bool CreatePackageIsRunning { get; set; }

        public bool IsIncorrectMsiFileName { get; set; }

        public bool IsIncorrectMstFileName { get; set; }

        public string MsiFilePath { get; set; }

        public string MstFilePath { get; set; }

        public string MstFileName { get; set; }
    }
}
