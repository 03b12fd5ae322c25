namespace LorveVo.LibV
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    using LorveVo.LibV.Exceptions;
    using LorveVo.LibV.Utility;

    using App.SftEncoding;

    /// <summary>
    /// Contains main Lib-V functionality
    /// </summary>
    public class LibV
    {
        static SecureString secureLicenseKey;

        internal static SecureString License
        {
            get
            {
                return secureLicenseKey;
            }
            set
            {
                secureLicenseKey = value;
            }
        }

        /// <summary>
        /// Provides a license information to the Lib-V. This license information will be validated. As a result, Lib-V functionality will only work with properly validated licenses. This function should be called before any interaction with Lib-V functions.
        /// </summary>
        /// <param name="licenseKey">Lorvevo's license key string</param>
        /// <exception cref="InvalidLicenseException">Is thrown when specified license cannot be validated or is in deprecated format</exception>
        public static void SupplyLicense(string licenseKey)
        {
            License = new SecureString();
            string inputLicenseKeyString = licenseKey;

            for (int li = 0; li < inputLicenseKeyString.Length; li++)
            {
                char inputKeyChar = inputLicenseKeyString[li];

                if (inputKeyChar.Equals('-'))
                {
                    continue;
                }

                License.AppendChar(inputKeyChar);
            }

            LicenseHolder.Current.Payload = GetLicenseBytes();
            if (LicenseHolder.Current.Tier >= 3)
            {
                return;
            }
            throw new InvalidLicenseException("Supplied license cannot be validated or is in old deprecated format, please check that proper license key has been supplied to the Lib-V before usage. If the problem persists, please contact Lorvevo support at support@vendor.example for further assistance.");
        }

        static string GetLicenseKeyFromInternalStorage()
        {
            IntPtr unmanagedLicenseString = IntPtr.Zero;

            if (License == null)
            {
                throw new InvalidLicenseException("License key is not set");
            }

            try
            {
                unmanagedLicenseString = Marshal.SecureStringToGlobalAllocUnicode(License);
                return Marshal.PtrToStringUni(unmanagedLicenseString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedLicenseString);
            }
        }

        internal static byte[] GetLicenseBytes()
        {
            byte[] result = null;

            if (License != null)
            {
                result = KeyTextConverter.DecodeLicenseString(GetLicenseKeyFromInternalStorage());
            }

            return result;
        }

        /// <summary>
        /// Releases all cached resources and cleans up residual data from sft in global exraction folder.
        /// </summary>
        public static void Dispose()
        {
            FilesystemHelper.DeleteScratchRoot();
        }
    }
}
