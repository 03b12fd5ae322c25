using System;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    /// <summary>
    /// Specifies the extended SFT creation parameters. Adds to basic <see cref="T:SftPackageCreationInfo"/> some not-always-needed
    /// parameters like package GUID to provide more flexible encoding control.
    /// </summary>
    public class SftPackageAdvancedCreationInfo : SftPackageCreationInfo
    {
        /// <summary>
        /// PackageId is Guid.Empty unless it is set, because no default is assigned here.
        /// </summary>
        private Guid fPackageId;
        /// <summary>
        /// The short name is stored as given, with no length or character checks here.
        /// </summary>
        private string fRootDirectoryShortName;

        /// <summary>
        /// Gets or sets the package id.
        /// </summary>
        /// <value>The package id.</value>
        public Guid PackageId
        {
            get { return fPackageId; }
            set { fPackageId = value; }
        }

        /// <summary>
        /// Gets or sets the short name for the root directory. Useful for native LiveXP applications.
        /// </summary>
        /// <value>The short name for the root directory. If value is not specified, full <see cref="SftPackageCreationInfo.RootDirectoryName"/> will be used.
        /// Example, for [42DB833A-50CD-49B7-A06F-440D38E8145C] both long and short folder names would be the same.
        /// </value>
        public string RootDirectoryShortName
        {
            get { return fRootDirectoryShortName; }
            set { fRootDirectoryShortName = value; }
        }
    }
}
