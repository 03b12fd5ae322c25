using System;

namespace Tordadex.VALVINEX.LicenseChecking
{
    /// <summary>
    /// Stands in for the maker's licence-key library, which is not part of this source. The licence
    /// a key carries; keys are issued and decoded by that library alone, so here no key is restored
    /// and every key is refused.
    /// </summary>
    public class RestoredLicenseInfo
    {
        public string OrderId { get; private set; }
        public string LicenseType { get; private set; }
        public DateTime LicenseStartDate { get; private set; }
        public DateTime? LicenseEndDate { get; private set; }
        public DateTime MaintenanceEndDate { get; private set; }
        public string HolderOrganizationName { get; private set; }
        public string HolderFirstName { get; private set; }
        public string HolderLastName { get; private set; }

        /// <summary>
        /// The licence of the key, or null when the key can't be restored (always, here).
        /// </summary>
        public static RestoredLicenseInfo Restore(string key)
        {
            return null;
        }
    }
}
