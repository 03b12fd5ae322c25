/*
 * Builds an XML-serializable snapshot of access rules by walking every fixed drive and the
 * HKEY_LOCAL_MACHINE hive. Scan runs the file system walk and the registry walk as two parallel
 * tasks, and each clears and refills its own list. Scan waits for both before setting the snapshot
 * state. Both recursive walks share the aborted flag, along with the global abort and selection
 * settings. Once either walk notices a stop, the other returns empty from its next check. Only
 * paths that carry at least one rule are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static BusinessLayer.Common.Configurations.SnapshotConfiguration;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Permissions
{
    [XmlRoot("permissions")]
    public class PermissionList
    {
        /// <summary>
        /// Read once per process. A directory whose full name equals this value, ignoring case, is
        /// skipped along with its whole subtree.
        /// </summary>
        private static readonly string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
        public PermissionList()
        {
            FileSystemPermissions = new List<PermissionObjectFile>();
            RegistryPermissions = new List<PermissionObjectRegistry>();
        }

        [XmlArray("localdrives")]
        [XmlArrayItem("filedir")]
        public List<PermissionObjectFile> FileSystemPermissions { get; set; }

        [XmlArray("registry")]
        [XmlArrayItem("key")]
        public List<PermissionObjectRegistry> RegistryPermissions { get; set; }

        /// <summary>
        /// Either walk sets this when it sees a stop request. Scan clears it before starting and
        /// reads it afterwards to choose Finished or Aborted.
        /// </summary>
        private bool aborted = false;
        public void Scan()
        {
            this.aborted = false;
            PermissionsSnapshot.State = ScanState.Running;
            Task taskFileSystem = Task.Factory.StartNew(ThreadFileSystem);
            Task taskRegistry = Task.Factory.StartNew(ThreadRegistry);
            // Both tasks must end before the state is set, so the lists are either complete or
            // abandoned by the time Scan returns.
            Task.WaitAll(new Task[] { taskFileSystem, taskRegistry });
            if (!SnapshotConfiguration.AbortSnapshoting && !this.aborted)
            {
                PermissionsSnapshot.State = ScanState.Finished;
            }
            else
            {
                PermissionsSnapshot.State = ScanState.Aborted;
            }
        }

        private void ThreadFileSystem()
        {
            FileSystemPermissions.Clear();
            LinkedList<PermissionObjectFile> specialDirs = new LinkedList<PermissionObjectFile>();
            foreach (DriveInfo item in DriveInfo.GetDrives())
            {
                // Only fixed drives are walked; removable, network and optical drives are left
                // out.
                if (item.DriveType == DriveType.Fixed)
                {
                    FileSystemPermissions.AddRange(GetRightsList(item.RootDirectory));
                }
            }
            FileSystemPermissions.AddRange(specialDirs);
        }

        private void ThreadRegistry()
        {
            RegistryPermissions.Clear();
            RegistryPermissions.AddRange(GetRightsList(Microsoft.Win32.Registry.LocalMachine));
        }

        private List<PermissionObjectFile> GetRightsList(DirectoryInfo dir)
        {
            // Deselecting the permissions snapshot is handled the same way as an abort: the flag
            // is set and this subtree contributes nothing.
            if (SnapshotConfiguration.AbortSnapshoting || !SnapshotConfiguration.PermissionsSnapshot.IsSelected || this.aborted)
            {
                this.aborted = true;
                return new List<PermissionObjectFile>();
            }
            if (userProfile.Equals(dir.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return new List<PermissionObjectFile>();
            }

            List<PermissionObjectFile> rights = new List<PermissionObjectFile>();

            PermissionObjectFile dirInstance = GetPermissions.Directory(dir);
            if (dirInstance.FileSystemPermissions.Count > 0)
            {
                rights.Add(dirInstance);
            }

            // An error while listing files is swallowed, and the subdirectories below are still
            // tried.
            try
            {
                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    // Checked for each file so a long directory stops quickly. The rules already
                    // gathered for this directory are dropped, while callers higher up keep
                    // theirs.
                    if (SnapshotConfiguration.AbortSnapshoting || !SnapshotConfiguration.PermissionsSnapshot.IsSelected || this.aborted)
                    {
                        this.aborted = true;
                        return new List<PermissionObjectFile>();
                    }
                    PermissionObjectFile fileInstance = GetPermissions.File(file);
                    if (fileInstance.FileSystemPermissions.Count > 0)
                    {
                        rights.Add(fileInstance);
                    }
                }
            }
            catch { }

            try
            {
                foreach (DirectoryInfo directory in dir.EnumerateDirectories())
                {
                    // Each child walk is guarded on its own, so one unreadable subdirectory does
                    // not stop its siblings.
                    try
                    {
                        rights.AddRange(this.GetRightsList(directory));
                    }
                    catch { }
                }
            }
            catch { }
            return rights;
        }

        private List<PermissionObjectRegistry> GetRightsList(Microsoft.Win32.RegistryKey key)
        {
            if (SnapshotConfiguration.AbortSnapshoting || !SnapshotConfiguration.PermissionsSnapshot.IsSelected || this.aborted)
            {
                this.aborted = true;
                return new List<PermissionObjectRegistry>();
            }

            List<PermissionObjectRegistry> rights = new List<PermissionObjectRegistry>();

            PermissionObjectRegistry keyInstance = GetPermissions.RegKey(key);
            if (keyInstance.RegistryPermissions.Count > 0)
            {
                rights.Add(keyInstance);
            }

            try
            {
                foreach (string childKey in key.GetSubKeyNames())
                {
                    try
                    {
                        // Subkeys are opened read-only for the subtree. A key that fails to open
                        // or list is skipped without ending the walk.
                        rights.AddRange(this.GetRightsList(key.OpenSubKey(childKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree)));
                    }
                    catch { }
                }
            }
            catch { }
            return rights;
        }

    }
}
