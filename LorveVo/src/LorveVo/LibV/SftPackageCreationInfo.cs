using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    /// <summary>
    /// Specifies the information required to create an SFT Package.
    /// </summary>
    public class SftPackageCreationInfo
    {
        /// <summary>
        /// This is a plain holder. No value is validated here, and each string stays null until it
        /// is set.
        /// </summary>
        private SftFileformatVersion fFileformatVersion;
        private string fRootDirectoryName;
        private string fRootDirectoryPath;
        private string fScratchRoot;

        /// <summary>
        /// Gets or sets the format of the SFT file when encoding.
        /// </summary>
        /// <value>The SFT format to use when encoding a file.</value>
        public SftFileformatVersion FileformatVersion
        {
            get { return fFileformatVersion; }
            set { fFileformatVersion = value; }
        }


        /// <summary>
        /// Gets or sets the root directory containing source data for SFT package. Required for
        /// encoding. If you want to specify a custom name for ROOT folder, use <see cref="SftPackageAdvancedCreationInfo.RootDirectoryShortName"/> property.
        /// </summary>
        /// <value>The source root directory path</value>
        public string RootDirectoryName
        {
            get { return fRootDirectoryName; }
            set { fRootDirectoryName = value; }
        }

        /// <summary>
        /// Gets or sets the directory where package will be created in. That folder will be parent folder for <see cref="SftPackageCreationInfo.RootDirectoryName"/>  
        /// and output SFT file (make <see cref="SftPackageCreationInfo.RootDirectoryName"/> path exists).  Required for encoding.
        /// </summary>
        /// <value>
        /// The root directory path.
        /// </value>
        public string RootDirectoryPath
        {
            get { return fRootDirectoryPath; }
            set { fRootDirectoryPath = value; }
        }

        /// <summary>
        /// Gets or sets the directory where SFT-package will be created.
        /// </summary>
        /// <value>The Directory where SFT-package will be created</value>
        public string ScratchRoot
        {
            get { return fScratchRoot; }
            set { fScratchRoot = value; }
        }
    }
}
