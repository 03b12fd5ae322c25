/*
 * Builds the paths of a Directory row by walking Parent links up to a standard directory, then
 * maps the result through the machine configuration. MsiPath, TargetPath and AllTargetPaths are
 * computed again on each read, not cached. Only the merge module check and the stripped id are
 * worked out once, in the constructor.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// A row of the Directory table. MsiPath starts at the nearest standard (machine) directory,
    /// e.g. "ProgramFilesFolder\Vendor\App"; TargetPath maps that directory through the machine
    /// configuration. Merge module ids carry the module's package code as a suffix
    /// (".GUID" with underscores), which IdWithoutPackageCode drops.
    /// </summary>
    public class MsiDirectory : IMsiDirectory
    {
        private readonly MachineConfiguration machineConfig;

        public MsiDirectory(string id, MsiDirectory parent, MsiDirectoryName name, MsiParsed msi, MachineConfiguration machineConfig)
        {
            Id = id;
            Parent = parent;
            Name = name;
            this.machineConfig = machineConfig;

            // With no package, or an empty package code, there is no suffix, so no id counts as a
            // merge module id.
            var suffix = msi == null || msi.PackageCode == Guid.Empty
                ? null
                : "." + msi.PackageCode.ToString().ToUpperInvariant().Replace('-', '_');
            // The suffix is matched ignoring case, and on a match exactly its length is cut from
            // the end of the id as written.
            IsMsmDir = suffix != null && id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
            IdWithoutPackageCode = IsMsmDir ? id.Substring(0, id.Length - suffix.Length) : id;
        }

        public string Id { get; private set; }

        public string IdWithoutPackageCode { get; private set; }

        public MsiDirectory Parent { get; private set; }

        IMsiDirectory IMsiDirectory.Parent
        {
            get { return Parent; }
        }

        public MsiDirectoryName Name { get; private set; }

        public bool IsMsmDir { get; private set; }

        public bool IsStandardDir
        {
            // A row without a parent is always standard. Otherwise the machine configuration
            // decides by the stripped id, and without a configuration only root rows count.
            get { return Parent == null || (machineConfig != null && machineConfig.IsCustomDir(IdWithoutPackageCode)); }
        }

        public string MsiPath
        {
            get
            {
                if (IsStandardDir)
                {
                    return IdWithoutPackageCode;
                }
                // A null or "." name adds no segment. For example, parent path
                // "ProgramFilesFolder\Vendor" and name "App" give "ProgramFilesFolder\Vendor\App",
                // while "." gives the parent's path unchanged.
                var name = Name == null ? "." : (string)Name;
                return name == "." ? Parent.MsiPath : Parent.MsiPath + @"\" + name;
            }
        }

        public string TargetPath
        {
            get { return machineConfig == null ? MsiPath : machineConfig.GetTargetPath(MsiPath); }
        }

        public List<string> AllTargetPaths
        {
            // Without a machine configuration the only path is MsiPath, in a new list on each
            // read.
            get { return machineConfig == null ? new List<string> { MsiPath } : machineConfig.GetAllPath(MsiPath); }
        }

        /// <summary>
        /// Nothing in this class sets or reads this value.
        /// </summary>
        public string ResolvedPath { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
