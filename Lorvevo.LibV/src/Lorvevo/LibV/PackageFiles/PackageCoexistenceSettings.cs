using System;

namespace Lorvevo.LibV.PackageFiles
{
    /// <summary>
    /// Plain holder for two coexistence values. The identifier stays Guid.Empty until it is set.
    /// </summary>
    public class PackageCoexistenceSettings
    {
        /// <summary>
        /// Sets the App-V 5 package to assume that shell extensions defined in an App-V 4.6+ package are installed.
        /// </summary>
        /// <value>
        /// <c>true</c> if [app V5 package assumes extension points from46]; otherwise, <c>false</c>.
        /// </value>
        public bool AppV5PackageAssumesExtensionPointsFrom46
        {
            get { return _appV5PackageAssumesExtensionPointsFrom46; }
            set { _appV5PackageAssumesExtensionPointsFrom46 = value; }
        }

        /// <summary>
        /// Gets or sets the app V46 package identifier that is assumed by the App-V 5 package will be installed.
        /// </summary>
        /// <value>The app V46 package identifier.</value>
        public Guid AppV46PackageId
        {
            get { return _appV46PackageId; }
            set { _appV46PackageId = value; }
        }

        #region Private Fields

        private bool _appV5PackageAssumesExtensionPointsFrom46;
        private Guid _appV46PackageId;

        #endregion
    }
}
