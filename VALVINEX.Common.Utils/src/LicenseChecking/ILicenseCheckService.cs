/*
 * Contract for license checks on a given or saved key: structure only, or structure plus active
 * status, along with the details and the saved key.
 */
using MSIGeneratorWPF.Licensing;

namespace VALVINEX.Common.Utils.LicenseChecking
{
    public interface ILicenseCheckService
    {
        LicenseDetails Details { get; }
        bool IsLicenseStructureValid(string key);
        bool IsLicenseStructureValidAndLicenseIsActive(string key);
        bool IsSavedLicenseExists();
        bool IsSavedKeyValid();
        bool IsSavedKeyValidAndLicenseIsActive();
        string SavedKey { get; }
    }
}
