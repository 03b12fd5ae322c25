/*
 * Sorts Windows Installer property names into fixed groups. The groups are installer-set values
 * about hardware, system, user and session; the usual installation-directory properties; the root
 * directory properties; standard system folder properties; and INSTALLLEVEL. The static
 * constructor fills each list once and nothing here changes them afterwards. Every check is a
 * linear, case-insensitive ordinal comparison against one group.
 */
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// Helper class that provides functionality for detect excluded properties to gathering info from them.
    /// </summary>
    internal static class PropertiesExclusionsHelper
    {
        /// <summary>
        /// Tested by IsExclusion; it includes values that change between runs, such as Date, Time
        /// and ComputerName.
        /// </summary>
        private static readonly List<string> exclusions;

        /// <summary>
        /// The names IsDirectoryProperty accepts as an installation directory.
        /// </summary>
        private static readonly List<string> directoryProperties;

        /// <summary>
        /// TARGETDIR and SOURCEDIR, reported by IsDirectoryExclusion.
        /// </summary>
        private static readonly List<string> directoryPropertiesToIgnore;

        /// <summary>
        /// Also the name that IsInstallLevelProperty compares against.
        /// </summary>
        public static readonly string InstallLevelPropertyName = "INSTALLLEVEL";

        private static readonly List<string> systemFolderProperties;

        /// <summary>
        /// Runs before any member is first used, so lookups never see an unfilled list.
        /// </summary>
        static PropertiesExclusionsHelper()
        {
            exclusions = new List<string>()
            {
                "Alpha" , "BorderSide" , "BorderTop" , "CaptionHeight" , "ColorBits" , "Intel" , "Intel64" , "Msix64" , "PhysicalMemory" , "ScreenX" , "ScreenY" , "TextHeight" , "VirtualMemory" , "CostingComplete" , "Installed" , "MSICHECKCRCS" , "MsiRestartManagerSessionKey" , "MsiRunningElevated" , "MsiSystemRebootPending" , "MsiUIHideCancel" , "MsiUIProgressOnly" , "MsiUISourceResOnly" , "NOCOMPANYNAME" , "NOUSERNAME" , "OutOfDiskSpace" , "OutOfNoRbDiskSpace" , "Preselected" , "PrimaryVolumePath" , "PrimaryVolumeSpaceAvailable" , "PrimaryVolumeSpaceRemaining" , "PrimaryVolumeSpaceRequired" , "ProductLanguage" , "ReplacedInUseFiles" , "RESUME" , "RollbackDisabled" , "UILevel" , "UpdateStarted" , "UPGRADINGPRODUCTCODE" , "VersionMsi" , "AdminUser" , "ComputerName" , "MsiNetAssemblySupport" , "MsiNTProductType" , "MsiNTSuiteBackOffice" , "MsiNTSuiteDataCenter" , "MsiNTSuiteEnterprise" , "MsiNTSuitePersonal" , "MsiNTSuiteSmallBusiness" , "MsiNTSuiteSmallBusinessRestricted" , "MsiNTSuiteWebServer" , "MsiTabletPC" , "MsiWin32AssemblySupport" , "OLEAdvtSupport" , "RedirectedDllSupport" , "RemoteAdminTS" , "ServicePackLevel" , "ServicePackLevelMinor" , "SharedWindows" , "ShellAdvtSupport" , "SystemLanguageID" , "TerminalServer" , "TTCSupport" , "Version9X" , "VersionDatabase" , "VersionNT" , "VersionNT64" , "WindowsBuild" , "Date" , "Time" , "AdminProperties" , "LogonUser" , "MsiHiddenProperties" , "PIDKEY" , "ProductID" , "UserLanguageID" , "UserSID"
            };

            directoryProperties = new List<string>()
            {
                "INSTALLDIR", "PRIMARYFOLDER", "INSTALLLOCATION"
            };

            systemFolderProperties = new List<string>()
            {
                "AdminToolsFolder", "AppDataFolder", "CommonAppDataFolder", "CommonFiles64Folder", "CommonFilesFolder", "DesktopFolder", "FavoritesFolder", "FontsFolder", "LocalAppDataFolder", "MyPicturesFolder", "NetHoodFolder", "PersonalFolder", "PrintHoodFolder", "ProgramFiles64Folder", "ProgramFilesFolder", "ProgramMenuFolder", "RecentFolder", "SendToFolder", "StartMenuFolder", "StartupFolder", "System16Folder", "System64Folder", "SystemFolder", "TempFolder", "TemplateFolder", "WindowsFolder", "WindowsVolume"
            };

            directoryPropertiesToIgnore = new List<string>()
            {
                "TARGETDIR", "SOURCEDIR"
            };
        }

        /// <summary>
        /// AsReadOnly wraps the same list without copying it, and each access returns a new
        /// wrapper.
        /// </summary>
        public static IReadOnlyList<string> SystemFolderProperties => systemFolderProperties.AsReadOnly();

        public static bool IsExclusion(string propertyName)
        {
            // A null name matches nothing and returns false, because string.Equals with one null
            // argument is false.
            return exclusions.Any(itemToCheck => string.Equals(itemToCheck, propertyName, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsDirectoryExclusion(string propertyName)
        {
            return directoryPropertiesToIgnore.Any(itemToCheck => string.Equals(itemToCheck, propertyName, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsDirectoryProperty(string propertyName)
        {
            return directoryProperties.Any(itemToCheck => string.Equals(itemToCheck, propertyName, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsInstallLevelProperty(string propertyName)
        {
            // Example: both installlevel and INSTALLLEVEL return true.
            return string.Equals(InstallLevelPropertyName, propertyName, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSystemFolderProperty(string propertyName)
        {
            return systemFolderProperties.Any(itemToCheck => string.Equals(itemToCheck, propertyName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
