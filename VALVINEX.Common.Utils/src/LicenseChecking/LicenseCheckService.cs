using System.IO;
using MSIGeneratorWPF.Licensing;
using Tordadex.VALVINEX.LicenseChecking;

namespace VALVINEX.Common.Utils.LicenseChecking
{
    /// <summary>
    /// Checks licence keys through RestoredLicenseInfo; the saved key is the text of the licence
    /// file.
    /// </summary>
    public class LicenseCheckService : ILicenseCheckService
    {
        private readonly string licensePath;
        private readonly LicenseDetails details = new LicenseDetails();

        public LicenseCheckService(string licensePath)
        {
            this.licensePath = licensePath;
        }

        /// <summary>
        /// Refreshed from the saved key on each read, so a key saved meanwhile shows.
        /// </summary>
        public LicenseDetails Details
        {
            get
            {
                details.SetRestoredLicenseInfo(RestoredLicenseInfo.Restore(SavedKey));
                return details;
            }
        }

        public string SavedKey
        {
            get { return IsSavedLicenseExists() ? File.ReadAllText(licensePath).Trim() : string.Empty; }
        }

        public bool IsSavedLicenseExists()
        {
            return !string.IsNullOrEmpty(licensePath) && File.Exists(licensePath);
        }

        public bool IsLicenseStructureValid(string key)
        {
            return RestoredLicenseInfo.Restore(key) != null;
        }

        /// <summary>
        /// Active: no end date, or an end date not before the licensing date.
        /// </summary>
        public bool IsLicenseStructureValidAndLicenseIsActive(string key)
        {
            var info = RestoredLicenseInfo.Restore(key);
            return info != null && (info.LicenseEndDate == null || info.LicenseEndDate.Value >= LicensingContext.DateForLicensing);
        }

        public bool IsSavedKeyValid()
        {
            return IsLicenseStructureValid(SavedKey);
        }

        public bool IsSavedKeyValidAndLicenseIsActive()
        {
            return IsLicenseStructureValidAndLicenseIsActive(SavedKey);
        }
    }
}
