/*
 * Temporarily turns on Windows Installer logging through the machine-wide Installer policy key,
 * later puts that key back as it was, and checks the OS build against a client or server minimum.
 * EnableMsiLogging and DisableMsiLogging share static fields: whether logging is on, whether the
 * key existed before, and the prior Logging value. Disable does nothing unless an Enable succeeded
 * first. A repeated Enable returns early, so the saved prior state is not overwritten. All
 * registry access is under HKEY_LOCAL_MACHINE.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BusinessLayer.Utils
{
    public static class RegistryHelper
    {
        private const string MsiLoggingRegKey = @"SOFTWARE\Policies\Microsoft\Windows\Installer";
        /// <summary>
        /// Holds the prior Logging value, read as a string. It is null when the value was absent or
        /// was not a string, and then Disable deletes the value instead of restoring it.
        /// </summary>
        private static String originalMsiLoggingValue;
        private static Boolean isMsiLoggingEnabled;
        /// <summary>
        /// True when the policy key existed before Enable. False means Enable created the key, so
        /// Disable removes the whole key tree.
        /// </summary>
        private static Boolean isMsiLoggingExists;

        private const string OSVersionRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";


        public static Boolean EnableMsiLogging()
        {

            if (isMsiLoggingEnabled) return true;
            try
            {
                var rootKey = Registry.LocalMachine;
                var regKey = rootKey.OpenSubKey(MsiLoggingRegKey, true);

                // Assumes the key exists, and is flipped to false only when the key had to be
                // created.
                isMsiLoggingExists = true;
                if (regKey == null)
                {
                    regKey = rootKey.CreateSubKey(MsiLoggingRegKey);
                    isMsiLoggingExists = false;
                }

                if (regKey != null)
                {
                    // Must be read before the SetValue below overwrites it, or the prior value is
                    // lost.
                    originalMsiLoggingValue = regKey.GetValue("Logging") as string;
                    regKey.SetValue("Logging", "voicewarmup", RegistryValueKind.String);
                    isMsiLoggingEnabled = true;
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            catch (SecurityException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            catch (IOException)
            {
                isMsiLoggingEnabled = false;
                return false;
            }
            // Reached when CreateSubKey returned null, so nothing was written and the saved state
            // is not usable.
            isMsiLoggingEnabled = false;
            return false;
        }

        public static void DisableMsiLogging()
        {
            if (!isMsiLoggingEnabled) return;

            var rootKey = Registry.LocalMachine;
            var regKey = rootKey.OpenSubKey(MsiLoggingRegKey, true);
            // If the key can no longer be opened, the enabled flag stays set and nothing is
            // restored.
            if (regKey != null)
            {
                if (!isMsiLoggingExists)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(MsiLoggingRegKey);
                }
                else if (isMsiLoggingExists && originalMsiLoggingValue == null)
                {
                    regKey.DeleteValue("Logging");
                }
                else
                {
                    regKey.SetValue("Logging", originalMsiLoggingValue, RegistryValueKind.String);
                    originalMsiLoggingValue = null;
                }
                isMsiLoggingEnabled = false;
            }
        }

        /// <summary>
        ///     First determines if the lowest minimum build is met.  Then
        ///     determines if the OS is Server or Client and based off of
        ///     that chooses the appropriate minimum build.
        /// </summary>
        /// <param name="minClientBuild">The minimum client build value</param>
        /// <param name="minServerBuild">The minimum server build value</param>
        public static Boolean ConfirmMinimumOSVersion(int minClientBuild, int minServerBuild)
        {
            int currentBuild;
            
            var currentVersion = Registry.LocalMachine.OpenSubKey(OSVersionRegKey, false);
            
            if (currentVersion == null)
                return false;
            
            var installationType = currentVersion.GetValue("InstallationType")?.ToString();
            
            if (string.IsNullOrWhiteSpace(installationType))
                return false;
            
            var currentBuildValue = currentVersion.GetValue("CurrentBuild")?.ToString();
            
            if (string.IsNullOrWhiteSpace(currentBuildValue))
                return false;
            
            // A build string that is not an integer makes int.Parse throw to the caller.
            currentBuild = int.Parse(currentBuildValue);

            // For example, InstallationType "Client" with CurrentBuild 19045 passes against
            // minClientBuild 17763. "Server Core" with the same build is checked against
            // minServerBuild instead.
            if (string.Compare(installationType, "Client", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return currentBuild >= minClientBuild;
            }

            // Any installation type other than Client or one starting with Server, ignoring case,
            // fails the check.
            return installationType.StartsWith("Server", StringComparison.OrdinalIgnoreCase) &&
                   currentBuild >= minServerBuild;
        }

    }
}
