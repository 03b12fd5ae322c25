/*
 * Captures the explicit allow rules of a folder, file or registry key as a permission object named
 * by the item's full path, with accounts given as SIDs. Inherited rules and deny rules are
 * dropped. Any failure while reading the access rules is swallowed, and the item is returned with
 * whatever rules were added before the failure.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// Reads the explicit (not inherited) allow rules of a folder, file or registry key. An item
    /// whose rules can't be read gets none.
    /// </summary>
    internal static class GetPermissions
    {
        public static PermissionObjectFile Directory(DirectoryInfo dir)
        {
            var item = new PermissionObjectFile(dir.FullName, PermissonType.Directory);
            try
            {
                // The arguments true and false ask for explicit rules only, without inherited
                // ones, with identities returned as SIDs rather than account names.
                AddRules(item, dir.GetAccessControl(AccessControlSections.Access).GetAccessRules(true, false, typeof(SecurityIdentifier)));
            }
            catch (Exception) { }
            return item;
        }

        public static PermissionObjectFile File(FileInfo file)
        {
            var item = new PermissionObjectFile(file.FullName, PermissonType.File);
            try
            {
                AddRules(item, file.GetAccessControl(AccessControlSections.Access).GetAccessRules(true, false, typeof(SecurityIdentifier)));
            }
            catch (Exception) { }
            return item;
        }

        public static PermissionObjectRegistry RegKey(RegistryKey key)
        {
            // key.Name is the full name with the long root, e.g.
            // "HKEY_LOCAL_MACHINE\SOFTWARE\Vendor".
            var item = new PermissionObjectRegistry(key.Name);
            try
            {
                foreach (RegistryAccessRule rule in key.GetAccessControl(AccessControlSections.Access).GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    if (rule.AccessControlType == AccessControlType.Allow)
                    {
                        item.RegistryPermissions.Add(new PermissionRuleRegistry(rule));
                    }
                }
            }
            catch (Exception) { }
            return item;
        }

        /// <summary>
        /// Shared by Directory and File; only Allow rules become PermissionRuleFile entries.
        /// </summary>
        private static void AddRules(PermissionObjectFile item, AuthorizationRuleCollection rules)
        {
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType == AccessControlType.Allow)
                {
                    item.FileSystemPermissions.Add(new PermissionRuleFile(rule));
                }
            }
        }
    }
}
