/*
 * Each capture-step flag's setter raises a change notice, so the waiting screen's bindings follow
 * the capture; derived classes supply GoNext and HandleSnapshottingError. UpdateExcList reads the
 * standard exclusion files into GeneralConfiguration.ExclusionList, and SetExclusions builds
 * ExclusionList from that, so UpdateExcList must run first for the current files to count.
 * StopICMCreator and BackToHomeScreen end the recording tool and the waiting screen.
 */
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Snapshots;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    /// <summary>
    /// The state of a capture while it waits for the user (installation running, snapshots,
    /// compare) shared by the waiting screen's parts; GoNext says where a finished capture goes.
    /// </summary>
    public abstract class ContextWaitForUserActionWizardWrapperBase : PackageTypeWrapper, IContextWaitForUserActionWrapper
    {
        private bool hasError;
        private string errorText;
        private bool isProcessStarted;
        private bool isSnapShotComplited;
        private bool isCompareComplited;

        public bool HasError
        {
            get { return hasError; }
            set { hasError = value; OnPropertyChanged("HasError"); }
        }

        public string ErrorText
        {
            get { return errorText; }
            set { errorText = value; OnPropertyChanged("ErrorText"); }
        }

        public bool IsProcessStarted
        {
            get { return isProcessStarted; }
            set { isProcessStarted = value; OnPropertyChanged("IsProcessStarted"); }
        }

        public bool IsSnapShotComplited
        {
            get { return isSnapShotComplited; }
            set { isSnapShotComplited = value; OnPropertyChanged("IsSnapShotComplited"); }
        }

        public bool IsCompareComplited
        {
            get { return isCompareComplited; }
            set { isCompareComplited = value; OnPropertyChanged("IsCompareComplited"); }
        }

        public bool IsSysTracer
        {
            get { return GeneralConfiguration.IsSysTracer; }
        }

        /// <summary>The exclusions the compare applies (SetExclusions).</summary>
        public ExclusionList ExclusionList { get; private set; }

        public abstract void GoNext();

        /// <summary>
        /// The standard exclusion files (*.exl of the exclusion folder) joined into one list.
        /// </summary>
        public void UpdateExcList()
        {
            // joined stays null when the folder is unset, missing or has no .exl files, and that
            // null is still stored, which replaces any earlier list.
            XDocument joined = null;
            var folder = GeneralConfiguration.StandardExclusionFilesFolder;
            if (!string.IsNullOrEmpty(folder) && ZlpIOHelper.DirectoryExists(folder))
            {
                foreach (var file in ZlpIOHelper.GetFiles(folder, "*.exl"))
                {
                    var document = XDocument.Load(file.FullName);
                    // The first file becomes the base document, and each later file adds only its
                    // "item" elements under "items". A later file's other content is dropped, and
                    // files are skipped whenever either document lacks an "items" element.
                    if (joined == null)
                        joined = document;
                    else if (joined.Root.Element("items") != null && document.Root.Element("items") != null)
                        joined.Root.Element("items").Add(document.Root.Element("items").Elements("item"));
                }
            }
            GeneralConfiguration.ExclusionList = joined;
        }

        public void SetExclusions()
        {
            // A missing configured list leaves ExclusionList null rather than empty, so readers
            // must handle null.
            ExclusionList = GeneralConfiguration.ExclusionList == null ? null : new ExclusionList(GeneralConfiguration.ExclusionList);
        }

        public abstract void HandleSnapshottingError();

        public void StopICMCreator()
        {
            // Recording is stopped only when the configuration turns the tool on.
            if (GeneralConfiguration.StartICMCreator)
            {
                ICMCreatorTool.Instance.StopRecording();
            }
        }

        /// <summary>
        /// Leaves the capture for the start screen.
        /// </summary>
        public void BackToHomeScreen()
        {
            Pools.Show(FormName.SelectMode);
            // The waiting window is hidden, not closed, and only if Pools has registered it.
            if (Pools.Forms.ContainsKey(FormName.WaitingForUserAction))
            {
                Pools.Forms[FormName.WaitingForUserAction].Hide();
            }
        }
    }
}
