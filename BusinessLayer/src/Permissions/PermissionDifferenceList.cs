/*
 * Holds a capture's file system and registry permission differences and turns them into a security
 * template. The counts and the template consider only rules still marked Include.
 * ExcludePermsForExclResources marks rules as Exclude for paths the capture itself leaves out, so
 * those exclusions reach the template only if applied before InfFile is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// The permission differences of a capture, kept in the diff file as "permissions". InfFile
    /// writes the included rules as a security template (.inf) that secedit applies.
    /// </summary>
    [XmlRoot("permissions")]
    public class PermissionDifferenceList
    {
        public PermissionDifferenceList()
        {
            FilePermissionsDiff = new List<PermissionDifferenceObjectFile>();
            RegistryPermissionsDiff = new List<PermissionDifferenceObjectRegistry>();
        }

        [XmlArray("localdrives")]
        [XmlArrayItem("filedir")]
        public List<PermissionDifferenceObjectFile> FilePermissionsDiff { get; set; }

        [XmlArray("registry")]
        [XmlArrayItem("key")]
        public List<PermissionDifferenceObjectRegistry> RegistryPermissionsDiff { get; set; }

        public uint GetIncludedFileSystemRulesCount()
        {
            // Adds up each file object's count of Include rules.
            return (uint)FilePermissionsDiff.Sum(item => item.GetIncludedRulesCount());
        }

        public uint GetIncludedRulesCount()
        {
            // File system rules plus registry rules that are still included.
            return GetIncludedFileSystemRulesCount() + (uint)RegistryPermissionsDiff.Sum(item => item.GetIncludedRulesCount());
        }

        public string InfFile()
        {
            // The header marks the template as Unicode with the standard signature. The file
            // section is written before the registry section.
            var inf = new StringBuilder();
            inf.AppendLine("[Unicode]");
            inf.AppendLine("Unicode=yes");
            inf.AppendLine("[Version]");
            inf.AppendLine("signature=\"$CHICAGO$\"");
            inf.AppendLine("Revision=1");
            inf.AppendLine("[File Security]");
            // Objects with no included rule are left out rather than written as lines without
            // ACEs.
            foreach (var item in FilePermissionsDiff.Where(item => item.GetIncludedRulesCount() > 0))
            {
                inf.AppendLine(item.InfFileString);
            }
            inf.AppendLine("[Registry Keys]");
            foreach (var item in RegistryPermissionsDiff.Where(item => item.GetIncludedRulesCount() > 0))
            {
                inf.AppendLine(item.InfFileString);
            }
            return inf.ToString();
        }

        /// <summary>
        /// Excludes the rules of every folder, file and key that is itself excluded from the
        /// capture.
        /// </summary>
        public void ExcludePermsForExclResources(IEnumerable<TDirectory> dirs, IEnumerable<TFile> files, IEnumerable<TRegKey> keys)
        {
            // Directory paths lose a trailing backslash, and object paths are trimmed the same
            // way, so "C:\App\" and "C:\App" match. File paths are compared as they are, ignoring
            // case.
            var paths = new HashSet<string>(dirs.Select(dir => dir.FullPath.TrimEnd('\\')).Concat(files.Select(file => file.FullPath)), StringComparer.OrdinalIgnoreCase);
            foreach (var item in FilePermissionsDiff.Where(item => item.Path != null && paths.Contains(item.Path.TrimEnd('\\'))))
            {
                item.Exclude();
            }

            var keyPaths = new HashSet<string>(keys.Select(key => key.FullPath), StringComparer.OrdinalIgnoreCase);
            // Registry paths must match exactly, ignoring case, with no handling of trailing
            // backslashes.
            foreach (var item in RegistryPermissionsDiff.Where(item => item.Path != null && keyPaths.Contains(item.Path)))
            {
                item.Exclude();
            }
        }
    }
}
